using FunctionCore;
using MelsaRa.SafeErase.FunctionNative;

using System;
using System.Globalization;
using System.Threading;

namespace QUALERIO.Function.Engine.Commands
{
    /// <summary>
    /// Class Unerase.
    /// </summary>
    public class Unerase
    {
        private static CultureInfo CurrentCulture { get; } = new CultureInfo(SettingsClass.Language);

        /// <summary>
        /// Occurs when [unerase changed state].
        /// </summary>
        internal static event EventHandler<ExecutionEventArgs> UneraseChangedState;

        /// <summary>
        /// Does the analyze for unerased files.
        /// </summary>
        /// <param name="driveId">The drive id.</param>
        /// <param name="regionId">The region id.</param>
        /// <returns><c>true</c> when the analysis has run.</returns>
        internal static bool DoAnalyzeForUnerasedFiles(uint driveId, uint regionId)
        {
            try
            {
                // Kept in a static field so the delegate stays reachable while native code calls
                // it.
                ServiceInterface._uneraseCallback = new ServiceInterface.UneraseCallback(UneraseCallBack);
                // Blocks until the analysis ends; progress arrives through UneraseCallBack.
                ServiceInterface.UneraseAnalyze(driveId, regionId);
                return true;
            }
            catch (Exception ex)
            {
                Helper.LogException(ex);
                throw;
            }
        }
        /// <summary>
        /// Uneraseds the call back.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <param name="progress">The progress.</param>
        /// <param name="foundFiles">The found files.</param>
        /// <returns>System.Int32.</returns>
        private static int UneraseCallBack(string filename, int progress, ulong foundFiles)
        {
            // The callback may run on a thread the engine did not set up, so the culture is set
            // before localized texts are built.
            if (Thread.CurrentThread.CurrentUICulture != CurrentCulture)
            {
                Thread.CurrentThread.CurrentUICulture = CurrentCulture;
            }
            var args = new ExecutionEventArgs(null) { Result = true, NameOfFileSystemObject = filename, ProgressInPercent = progress };

            UneraseChangedState(null, args);
            // The value is passed back to the native caller on every call.
            return 1;
        }
    }
}
