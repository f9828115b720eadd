// Stands in, until issue "Erase run" brings src/ServiceInterface.cs into the build, for the part of
// ServiceInterface that the engine core (Platform/Eal) calls: the service callback and the log
// lines. It repeats those members of src/ServiceInterface.cs unchanged; that issue deletes this file.
using System;

namespace MelsaRa.SafeErase.Function
{
    public class ServiceInterface
    {
        public static Func<ServiceAction, int, string, int> _interfaceCallback;

        public delegate bool _LogFunc(string s);

        public enum ServiceAction
        {
            ServiceError = 0,
            Logging = 1,
            // Create the boot wim image
            PrepareRecoveryWim = 2,
            MountRecoveryWim = 3,
            CopySafeEraseToRecoveryWim = 4,
            UnmountRecoveryWim = 5,
            // the Recovery Manager completed the wim work and stopped the service.
            RecoveryReady = 6
        }

        public static void WriteToLog(string message) => MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info(message);

        public static void WriteError(string message, Exception exception) => MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Error(exception, message);

        public static void CallServiceCallback(ServiceAction action, int code, string message)
        {
            MelsaRa.Shared.Lib.Base.Logging.Internals.Log?.Info($"ServiceCallback: {action} - Code: {code} - {message}");
            _interfaceCallback?.Invoke(action, code, message);
        }
    }
}
