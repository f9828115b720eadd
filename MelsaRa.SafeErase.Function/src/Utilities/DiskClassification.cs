using MelsaRa.SafeErase.Function.Core;
using static MelsaRa.SafeErase.Function.Platform.Eal;

namespace MelsaRa.SafeErase.Function.Utilities
{
    #region Classification

    ///<summary>Connection class of a physical disk — the handling it is owed in Total Erase.</summary>
    public static class DiskClassification
    {
        // STORAGE_BUS_TYPE values, named once.
        internal const int BusType1394 = 4; // _BusTypeIEEE1394
        /// <summary>
        /// These values match the Windows STORAGE_BUS_TYPE enumeration. Values not listed here,
        /// such as SATA or NVMe, fall through to the enumeration's BusType.
        /// </summary>
        internal const int BusTypeFibre = 6; // _BusTypeFibre
        internal const int BusTypeUsb = 7; // _BusTypeUsb
        internal const int BusTypeIScsi = 9; // _BusTypeiScsi
        internal const int BusTypeSd = 12; // _BusTypeSd
        internal const int BusTypeMmc = 13; // _BusTypeMmc
        internal const int BusTypeVirtual = 14; // _BusTypeVirtual
        internal const int BusTypeFileBackedVirtual = 15; // _BusTypeFileBackedVirtual

        ///<summary>Combines the STORAGE_BUS_TYPE reported at erasure time (authoritative) with the
        ///enumeration's BusType — peripheral memory cards at least show through the latter's MMC —
        ///and the MEDIA_REMOVABLE descriptor bit (external USB enclosures report fixed media).
        ///A reporting miss degrades to today's handling: Internal, therefore mandatory.</summary>
        public static DiskConnection Classify(int storageBusType, BusType busType, bool removableMedia)
        {
            // A listed storage bus type always wins. For example, 7 gives Usb even when busType
            // reports something else. Only an unlisted value consults busType, and anything
            // unmatched there is Internal. The removable-media bit afterwards upgrades only
            // Internal to External, so Usb, MemoryCard, Virtual and Network stay as classified.
            var connection = storageBusType switch
            {
                BusTypeUsb => DiskConnection.Usb,

                // SD/MMC readers
                BusTypeSd or BusTypeMmc => DiskConnection.MemoryCard,

                BusTypeVirtual or BusTypeFileBackedVirtual => DiskConnection.Virtual,

                // fixed-block targets, not logs holders — best effort
                BusTypeIScsi or BusTypeFibre => DiskConnection.Network,

                // FireWire disks are external media
                BusType1394 => DiskConnection.External,

                _ => busType == MelsaRa.SafeErase.Function.Platform.Eal.BusType.USB
                        ? DiskConnection.Usb
                        : busType is MelsaRa.SafeErase.Function.Platform.Eal.BusType.Sd or MelsaRa.SafeErase.Function.Platform.Eal.BusType.Mmc
                            ? DiskConnection.MemoryCard
                            : busType == MelsaRa.SafeErase.Function.Platform.Eal.BusType.FileBackedVirtual
                                ? DiskConnection.Virtual
                                : DiskConnection.Internal
            };

            // fixed media on an external enclosure is still external media
            return connection == DiskConnection.Internal && removableMedia ? DiskConnection.External : connection;
        }

        ///<summary>Optional by default in Total Erase — everything except internal disks, which stay
        ///mandatory.</summary>
        public static bool IsOptionalInTotalErase(DiskConnection connection) => connection != DiskConnection.Internal;

        ///<summary>May the user turn it OFF? Optional disks always; internal disks only after a
        ///plug-in.</summary>
        public static bool IsDeselectableInTotalErase(DiskConnection connection, bool hotplug)
            => IsOptionalInTotalErase(connection) || hotplug;

        ///<summary>The one predicate behind both sides of the contract (creation option and
        ///destruction disk list) — unselected optional disks are NEVER processed.</summary>
        public static bool TotalEraseSelection(DiskConnection connection, bool requested)
            => requested || !IsOptionalInTotalErase(connection);

        ///<summary>Run-time form: a disk that can't be deselected is always processed.</summary>
        public static bool TotalEraseSelection(DiskConnection connection, bool hotplug, bool requested)
            => requested || !IsDeselectableInTotalErase(connection, hotplug);

        ///<summary>The default state of a newly shown option: internal → selected, optional → unselected.</summary>
        public static bool InitialTotalEraseSelection(DiskConnection connection) => !IsOptionalInTotalErase(connection);

        ///<summary>Whether the disk can take the Logs service content.</summary>
        public static bool CanHoldLogs(DiskConnection connection) => connection is DiskConnection.Usb or DiskConnection.External or DiskConnection.Network;
    }

    #endregion
}
