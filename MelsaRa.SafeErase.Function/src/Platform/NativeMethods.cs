namespace MelsaRa.SafeErase.Function.Platform
{
    /// <summary>
    /// Types of the engine's user prompt: the engine asks through ServiceInterface._userPrompt and
    /// goes on as the answer says.
    /// </summary>
    public static class NativeMethods
    {
        public enum ESafeErasePrompt
        {
            sepForceDismount = 0,
            sepSecuremoveFileExisting = 1,
            sepSecuremoveReadonly = 2,
            sepSecuremoveSystemfile = 3
        }

        public enum ESafeErasePromptAnswer
        {
            sepaUnknown = 0,
            sepaAllow = 1,
            sepaAllowAllways = 2,
            sepaContinue = 3,
            sepaIgnore = 4,
            sepaRetry = 5
        }

        /// <summary>
        /// What a prompt is about: the reason, the disk and region it concerns, or the file.
        /// </summary>
        public struct PROMPT_CALLBACK
        {
            public ESafeErasePrompt iPromptReason;
            public int iDiskId;
            public int iRegionId;
            public string szFilepath;
        }
    }
}
