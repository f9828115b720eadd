using System.Collections.ObjectModel;
using System.Linq;
using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;

namespace MelsaRa.SafeErase.WinApp.UI.Controls.Support
{
    /// <summary>
    ///     Represents a collection of DiskImagePartition that support multiple selection as tree.
    /// </summary>
    /// <remarks>
    ///     Items added to this collection via the <see cref="Init" /> method hold either a <see cref="DiskTarget" />
    ///     or a <see cref="PartitionTarget" />. Items holding a <see cref="DiskTarget" /> get the partitions of that
    ///     disk as children, items holding a <see cref="PartitionTarget" /> have no children.
    /// </remarks>
    public class DiskImagePartitionCollection : ObservableCollection<DiskPartition>
    {
        /// <summary>
        ///     Shortcut to check whether any DiskImagePartition is selected.
        /// </summary>
        /// <returns>A bool stating wheter any DiskImagePartition is selected.</returns>
        public bool AnySelected => this.Any(p => p.Selected ?? false);

        /// <summary>
        ///     Represents the value of the selected state of the DiskImagePartition.
        /// </summary>
        /// <returns>A ISelectable.Selected type member value.</returns>
        public bool? Selected
        {
            // Null when the partitions' states are mixed, false when the collection is empty.
            get => AllChildrenSelected;
            set
            {
                // Every item gets the same value, disk entries and partition entries alike.
                for (var i = 0; i < Count; i++)
                {
                    this[i].Selected = value;
                }
            }
        }

        /// <summary>
        ///     Returns a selected state based on the states of all its child items.
        /// </summary>
        /// <returns>A ISelectable.Selected type member value.</returns>
        private bool? AllChildrenSelected
        {
            get
            {
                // An empty collection counts as not selected rather than undetermined.
                if (Count == 0)
                {
                    return false;
                }

                // Children whose state is null are skipped. If every child is null, the result
                // stays null.
                bool? allSelected = null;
                for (var i = 0; i < Count; i++)
                {
                    var child = this[i];
                    if (!child.Selected.HasValue)
                    {
                        continue;
                    }

                    // The first definite state becomes the reference. Any later child that differs
                    // makes the result null.
                    if (!allSelected.HasValue)
                    {
                        allSelected = child.Selected;
                    }
                    else if (allSelected != child.Selected)
                    {
                        return null;
                    }
                }

                return allSelected;
            }
        }

        /// <summary>
        /// Static, so every instance of this collection shares one lock.
        /// </summary>
        private static readonly object _syncLock = new();

        /// <summary>
        ///     Initializes the collection and populates it with the given Parition collection.
        /// </summary>
        /// <param name="partitions">A <see cref="EraseTarget" /> array.</param>
        /// <param name="allowSystemDrives">Whether system drives may be selected.</param>
        public void Init(ObservableCollection<EraseTarget> partitions, bool allowSystemDrives = true)
        {
            // A null source leaves the current items in place, because Clear is not reached.
            if (partitions == null)
            {
                return;
            }

            Clear();
            foreach (var partition in partitions)
            {
                // Entries with these display names are left out entirely, whatever their type.
                if (partition.DisplayName == @"X:\(Boot)" || partition.DisplayName.Contains("Microsoft Corporation RamDisk"))
                {
                    continue;
                }

                // Only disks create top-level entries. Partitions are picked up by the inner scan
                // below, so a partition whose disk is absent never appears.
                if (partition is not DiskTarget par)
                {
                    continue;
                }

                // With allowSystemDrives false, a disk is enabled only when it can be erased
                // online.
                var collTempHDD = new DiskPartition
                {
                    Item = par,
                    IsDrive = true,
                    Children = new DiskImagePartitionCollection(),
                    Enabled = allowSystemDrives || !par.IsOnlyDestructableOffline
                };
                
                // The disk is added before its partitions, so the flat list reads disk, then its
                // partitions, then the next disk.
                lock (_syncLock) Add(collTempHDD);

                // Scans the whole source again for each disk, so the cost grows with disks times
                // entries.
                foreach (var partition2 in partitions)
                {
                    if (partition2 is not PartitionTarget child)
                    {
                        continue;
                    }

                    if (child.DiskId != par.DiskId)
                    {
                        continue;
                    }

                    // A partition shows a warning only when it has a comment other than the
                    // supported message. A null comment gives no warning.
                    var warningImage = false;

                    if (child.Comment != null && child.Comment != Resources.Properties.Strings.SolidEraseSupported)
                    {
                        warningImage = true;
                    }

                    if (child.Comment != null && child.Comment == Resources.Properties.Strings.SolidEraseSupported)
                    {
                        warningImage = false;
                    }

                    // With allowSystemDrives false, a system partition or one that needs offline
                    // erasure is disabled.
                    var collTemp = new DiskPartition
                    {
                        ParentDisk = collTempHDD,
                        Item = child,
                        WarningImage = warningImage,
                        Enabled = allowSystemDrives || (!child.IsOnlyDestructableOffline && !child.IsSystemDrive)
                    };

         
                    collTempHDD.Children.Add(collTemp);
                    // Each partition is both a child of its disk and a flat entry in this
                    // collection.
                    lock (_syncLock) Add(collTemp);
                }
                
                // If system drives are not allowed, disable the drive when all of its partitions are disabled
                if (!allowSystemDrives && collTempHDD.Children.Count > 0 && collTempHDD.Children.All(c => !c.Enabled))
                {
                    // A disk without partitions keeps the enabled state set above.
                    collTempHDD.Enabled = false;
                }
            }
        }
    }
}
