/*
 * Builds the list of disks, partitions and unpartitioned regions offered for selection. It
 * refreshes drive data through ServiceInterface, then fetches the objects from ManagedMethods,
 * passing the policy settings for drive and volume erase as exclusion flags. Each entry is then
 * marked: disabled when its size is 0 or when it is a disk with an unerasable entry, labelled as a
 * system region or as SSD-capable where that applies, and given a size text in GB or MB.
 */
using MelsaRa.Erase.FunctionNano;
using MelsaRa.SafeErase.FunctionNano.Configuration;
using MelsaRa.SafeErase.Resources.Properties;
using System.Collections.ObjectModel;
using System.Linq;

namespace MelsaRa.SafeErase.FunctionNano
{
    public class PartitionModel
    {
        public static ObservableCollection<XmlFileSystemObject> GetPartitionCollection(bool excludeRawPartitions, bool excludeUnpartitionedAreas)
        {
            ErrorReport.Breadcrumb("RefreshDrives");
            ServiceInterface.RefreshDrives();

            ObservableCollection<XmlFileSystemObject> partitions = new ObservableCollection<XmlFileSystemObject>();
            // The policies are inverted: when a policy does not allow drive erase or volume erase,
            // the third or fourth argument passed is true.
            var _partitions = ManagedMethods.GetDrivesAndRegions(excludeRawPartitions, excludeUnpartitionedAreas, !MelsaRa.SafeErase.FunctionNano.Configuration.Settings.GlobalSettings.Policy_AllowDriveErase, !MelsaRa.SafeErase.FunctionNano.Configuration.Settings.GlobalSettings.Policy_AllowVolumeErase);

            foreach (XmlFileSystemObject partition in _partitions)
            {
                partitions.Add(partition);
            }
            




            foreach (var partition in partitions)
            {

                // Zero-size entries stay in the list but are disabled.
                if (partition.Size == 0)
                {
                    partition.ObjectIsDisabled = true;
                }

                // The lambda looks for an entry for this same disk that is marked unerasable.
                if (partition.ObjectType == XmlFileSystemObjectType.Disk && partitions.Any(d => d.ObjectPath == partition.ObjectPath && d.ObjectType == XmlFileSystemObjectType.Disk&& d.IsUneraseable))
                {
                    partition.ObjectIsDisabled = true;
                    partition.CommentText = Strings.RegionsWithBootOrSystemExistWarning;

                }
                bool isRegion= partition.ObjectType == XmlFileSystemObjectType.Region;
                if (isRegion)
                {
                    if (partition.IsSystemDrive || partition.IsActiv || partition.IsPageFileDrive)
                    {
                        partition.CommentText = Strings.SystemRegion;
                    }
                }
               
                // Uses integer division, so only sizes of at least 1073741824 bytes (1 GiB) show
                // in GB. For example, 536870912 bytes divides down to 0 and falls through to MB.
                if (partition.Size / 1024 / 1024 / 1024 > 0)
                {
                    partition.ReadableSizeString = Helper.ConvertSize(partition.Size,"GB") + " GB";
                }
                else
                {
                    partition.ReadableSizeString = Helper.ConvertSize(partition.Size, "MB").ToString() + " MB";
                }
                
                // Unerasable regions are disabled with a warning unless SharedConfig.IsBlueCon or
                // IsFortressMode is set. The warning replaces any system-region comment set above.
                if (isRegion && partition.IsUneraseable && !MelsaRa.SafeErase.FunctionNano.Configuration.SharedConfig.IsBlueCon&&!MelsaRa.SafeErase.FunctionNano.Configuration.SharedConfig.IsFortressMode)
                {
                    partition.ObjectIsDisabled = true;
                    partition.CommentText = Strings.UnerasablePartitionWarning;
                }

                // Only SSD entries that are not regions and are erasable get this comment, and it
                // replaces any comment text set above.
                if (partition.DiskType == XmlDiskType.SSD)
                {
                    if(!isRegion)
                    {
                        if(!partition.IsUneraseable)
                        {
                            partition.CommentText = Strings.SolidEraseSupported;
                        }
                    }
                    
                }
            }
            return partitions;
        }
       

    }
}
