namespace MelsaRa.SafeErase.Function.Platform
{
    public static class NativeTypes
    {
        /// <summary>
        /// Flags of kernel32 SetThreadExecutionState.
        /// </summary>
        [Flags]
        public enum EXECUTION_STATE : uint
        {
            ES_SYSTEM_REQUIRED = 0x00000001,
            ES_DISPLAY_REQUIRED = 0x00000002,
            ES_CONTINUOUS = 0x80000000
        }

        /// <summary>
        /// Where an invalid parameter was detected (the CRT's invalid parameter handler arguments),
        /// passed to ServiceInterface._exceptionCallback.
        /// </summary>
        public struct InvalidParameterHandlerData
        {
            public string szExpression;
            public string szFunction;
            public string szFile;
            public uint dwLine;
        }
    }
}
