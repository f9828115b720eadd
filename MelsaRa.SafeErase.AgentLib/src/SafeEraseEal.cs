/*
 * Exposes native drive and region enumeration as a per-session service. Native initialization is
 * started once on a background MTA thread. IsEalReady polls a static event to find out whether
 * initialization has finished. The property getters copy native structs into managed values.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using MelsaRa.SafeErase.FunctionNative;
using MelsaRa.SafeErase.FunctionNano.ServiceInterface;

namespace MelsaRa.SafeErase.AgentLib
{
    [ServiceBehaviorAttribute(IncludeExceptionDetailInFaults = false,
        InstanceContextMode = InstanceContextMode.PerSession,
        ConcurrencyMode = ConcurrencyMode.Reentrant,
        AddressFilterMode = AddressFilterMode.Any)]
    public class SafeEraseEal : ISafeEraseEAL
    {
        /// <summary>
        /// Static, so every session shares one initialization state. It is set once InitEalIntern
        /// returns, and DeinitEal does not reset it.
        /// </summary>
        private static readonly ManualResetEvent InitEvent = new ManualResetEvent(false);
        private static bool _initStarted = false;

        private static void InitializeEAL()
        {
            NativeMethods.InitEalIntern();
            InitEvent.Set();
            _initStarted = false;
        }

        public static bool DeinitEal()
        {
            return NativeMethods.DeinitEalIntern();
        }

        /// <summary>
        /// The first call starts the thread and returns true. A call made while initialization is
        /// running returns false, and a call made after it finishes returns true. _initStarted is
        /// cleared once the event is set, so it only marks a run that is still in progress.
        /// </summary>
        public static bool InitEal()
        {
            if (InitEvent.WaitOne(0))
                return true;
            if (_initStarted)
                return false;

            var initThread = new Thread(InitializeEAL) { IsBackground = true };
            initThread.SetApartmentState(ApartmentState.MTA);
            initThread.Start();

            _initStarted = true;
            return true;
        }

        public bool IsEalReady()
        {
            return InitEvent.WaitOne(0);
        }

        public void RefreshDrives()
        {
            NativeMethods.RefreshDrivesIntern();
        }

        public uint GetDriveCount()
        {
            return NativeMethods.GetDriveCountIntern();
        }

        public uint GetDriveRegionsCount(uint diskId)
        {
            return NativeMethods.GetDriveRegionsCountIntern(diskId);
        }

        /// <summary>
        /// Returns a default struct when the native call fails or yields a null pointer. Otherwise
        /// it copies the struct, and the finally block releases the unmanaged memory its fields
        /// point to.
        /// </summary>
        public NativeMethods.DRIVE_PROPERTY GetDriveProperty(uint driveNumber)
        {
            var pProperty = new IntPtr();
            try
            {
                if (!NativeMethods.GetDrivePropertyIntern(driveNumber, ref pProperty) || pProperty == IntPtr.Zero)
                    return new NativeMethods.DRIVE_PROPERTY();
                return (NativeMethods.DRIVE_PROPERTY) Marshal.PtrToStructure(pProperty,
                    typeof(NativeMethods.DRIVE_PROPERTY));
            }
            finally
            {
                if (pProperty != IntPtr.Zero)
                    Marshal.DestroyStructure(pProperty, typeof(NativeMethods.DRIVE_PROPERTY));
            }
        }

        /// <summary>
        /// Uses the same copy-then-release pattern as GetDriveProperty, applied to one region of a
        /// disk.
        /// </summary>
        public NativeMethods.REGION_PROPERTY GetRegionProperty(uint diskId, uint regionNumber)
        {
            var pProperty = new IntPtr();
            try
            {
                if (!NativeMethods.GetRegionPropertyIntern(diskId, regionNumber, ref pProperty) || pProperty ==
                    IntPtr.Zero)
                    return new NativeMethods.REGION_PROPERTY();
                return (NativeMethods.REGION_PROPERTY) Marshal.PtrToStructure(pProperty,
                    typeof(NativeMethods.REGION_PROPERTY));
            }
            finally
            {
                if (pProperty != IntPtr.Zero)
                    Marshal.DestroyStructure(pProperty, typeof(NativeMethods.REGION_PROPERTY));
            }
        }
    }
}
