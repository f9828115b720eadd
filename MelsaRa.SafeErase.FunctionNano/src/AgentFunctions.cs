/*
 * Builds a WinPE boot image out of the Windows recovery image so the eraser can start outside the
 * installed system, and connects managed callers to a native erasing engine.
 * PrepareBootEnvironment runs the image steps in a fixed order: discard stale mounts, copy
 * winre.wim to a work folder, mount it with DISM, copy in the runtime, product folder, registry
 * exports and startup scripts, commit, then add a ramdisk boot entry with bcdedit. The engine
 * wrappers hand native calls a static callback that unmarshals a progress struct and forwards it
 * to a ServiceInterface delegate, blocking while _pauseEngine is set. Two static flags,
 * _pauseEngine and CancelPePrepare, are shared by every caller in the process, and further methods
 * write or remove logging settings in HKLM.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using MelsaRa.SafeErase.FunctionNano;
using MelsaRa.SafeErase.FunctionNative;

namespace MelsaRa.SafeErase.FunctionNano
{
    /// <summary>
    /// All members are static, so the two flags below hold one value for the whole process and
    /// every thread that calls in.
    /// </summary>
    public static class AgentFunctions
    {
        /// <summary>
        /// Set by PauseEngine and cleared by ContinueEngine. While it is true, every engine
        /// callback sleeps in 500 ms steps, which holds the native thread that made the call inside
        /// the callback until the flag clears.
        /// </summary>
        public static bool _pauseEngine;
        /// <summary>
        /// Set by CancelBootEnvironmentPrepare and checked between the steps of
        /// PrepareBootEnvironment, whose finally block resets it. A request made while no
        /// preparation is running stays set, so the next run stops at its first check.
        /// </summary>
        private static bool CancelPePrepare;

        /// <summary>
        /// Fills FirmwareType with a FIRMWARE_TYPE value, where 1 is BIOS and 2 is UEFI, and
        /// returns false if the call fails.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool GetFirmwareType(ref uint FirmwareType);

        /// <summary>
        /// Points paths inside both exported .reg files in the mounted image away from the
        /// installed product folder and at X:\ plus productShort, where the copied folder sits
        /// after boot. Both files must already exist, so the two export methods have to run first;
        /// a missing file makes ReadAllText throw to the caller. It returns true whenever it gets
        /// to the end.
        /// </summary>
        public static bool FixupRegFiles(string wimmountdir, string safeerasedir, string productShort)
        {
            string product = File.ReadAllText(Path.Combine(wimmountdir, "product.reg"));
            // A .reg file stores string values with every backslash doubled, so the search text is
            // doubled here to match the text in the file.
            safeerasedir = safeerasedir.Replace(@"\", @"\\");
            // The trailing separator is kept only if the source path had one. For example,
            // "C:\Tools\" becomes "C:\\Tools\\" and is replaced by "x:\\QUALERIO\\". X: is the
            // drive letter WinPE gives its boot ramdisk, and line 737 copies the product folder
            // there.
            product = product.Replace(safeerasedir,
                (safeerasedir.Last()) == '\\' ? @"x:\\" + productShort + @"\\" : @"x:\\" + productShort);
            File.WriteAllText(Path.Combine(wimmountdir, "product.reg"), product);

            // The second export gets the same replacement, using the search text that was already
            // escaped above.
            string product2 = File.ReadAllText(Path.Combine(wimmountdir, "QUALERIO".ToLower() + ".reg"));
            product2 = product2.Replace(safeerasedir,
                (safeerasedir.Last()) == '\\' ? @"x:\\" + productShort + @"\\" : @"x:\\" + productShort);
            File.WriteAllText(Path.Combine(wimmountdir, "QUALERIO".ToLower() + ".reg"), product2);

            return true;
        }

        /// <summary>
        /// Writes start.cmd to the image root, which becomes X:\ once WinPE has booted. Both
        /// registry files are imported before the program starts, so it finds its settings in the
        /// RAM registry. start /wait blocks until the program exits, and pause then keeps the
        /// console open.
        /// </summary>
        public static bool WriteStartCMD(string wimmountdir)
        {
            string cmd = @"REG IMPORT X:\product.reg" + Environment.NewLine +
                         @"REG IMPORT X:\" + "QUALERIO".ToLower() + ".reg" + Environment.NewLine +
                         @"START /MIN" + Environment.NewLine +
                         @"start /wait x:\" + "QUALERIO" + @"\OOSafeErase.exe" + Environment.NewLine + @"pause";
            File.WriteAllText(Path.Combine(wimmountdir, @"start.cmd"), cmd);
            return true;
        }

        /// <summary>
        /// winpeshl.ini in System32 replaces the default WinPE shell: its [LaunchApp] AppPath entry
        /// runs start.cmd through cmd /c at boot.
        /// </summary>
        public static bool WriteWinpeshlINI(string wimmountdir)
        {
            string ini = @"[LaunchApp]" + Environment.NewLine + @"AppPath=cmd /c X:\start.cmd" + Environment.NewLine;

            string pathToIni = Path.Combine(wimmountdir, @"windows\system32", @"winpeshl.ini");
            if (!File.Exists(pathToIni))
            {
                File.WriteAllText(pathToIni, ini);
                return true;
            }

            // The attributes are cleared first because File.Delete fails on a read-only file.
            File.SetAttributes(pathToIni, FileAttributes.Normal);
            File.Delete(pathToIni);
            File.WriteAllText(pathToIni, ini);
            return true;
        }

        /// <summary>
        /// Exports the registry key to product.reg at the image root and returns false if reg.exe
        /// cannot be started or exits with a nonzero code. Any old file is deleted first because
        /// reg export asks before it overwrites an existing file, and that prompt would block
        /// WaitForExit.
        /// </summary>
        public static bool ExportProductRegistry(string wimmountdir)
        {
            string regfile = Path.Combine(wimmountdir, @"product.reg");
            if (File.Exists(regfile))
                File.Delete(regfile);

            string regkey = "HKLM\\Software\\ALRITRA\\ALRITRA SafeErase\"";
            // The key string ends with an escaped quote that closes the quote opened in the
            // argument, so the key is passed to reg.exe quoted as one argument despite the space
            // in it.
            var regProcess = Process.Start("reg.exe", @"export """ + regkey + @" " + regfile);
            if (regProcess == null)
                return false;

            regProcess.WaitForExit();
            if (regProcess.ExitCode != 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Passes the same key path as ExportProductRegistry. Only the target file differs,
        /// qualerio.reg, so both files hold the same export.
        /// </summary>
        public static bool ExportSafeEraseRegistry(string wimmountdir)
        {
            string regfile = Path.Combine(wimmountdir, @"QUALERIO".ToLower() + ".reg");
            if (File.Exists(regfile))
                File.Delete(regfile);

            var regProcess = Process.Start("reg.exe", @"export ""HKLM\Software\ALRITRA\ALRITRA SafeErase"" " + regfile);
            if (regProcess == null)
                return false;

            regProcess.WaitForExit();
            if (regProcess.ExitCode != 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Finds the recovery folder from the WinreLocation element in reagent.xml. It matches the
        /// guid and id attributes to a disk, then the offset attribute to a partition on that disk,
        /// and returns a GLOBALROOT device path. It returns null if any of the four attributes is
        /// missing or nothing matches. Read, parse and conversion errors are not caught here.
        /// </summary>
        public static string GetRecoveryImagePath()
        {
            var xmlDocument = new XmlDocument();
            var text = File.ReadAllText(@"c:\windows\system32\recovery\reagent.xml");
            xmlDocument.LoadXml(text);

            var elementsByTagName = xmlDocument.GetElementsByTagName("WinreLocation");
            if (elementsByTagName.Count == 0)
                return null;

            var xmlNode = elementsByTagName[0];
            if (xmlNode == null)
                return null;

            if (xmlNode.Attributes == null)
                return null;

            var offsetString = xmlNode.Attributes["offset"]?.Value;
            var guidString = xmlNode.Attributes["guid"]?.Value;
            var path = xmlNode.Attributes["path"]?.Value;
            var idString = xmlNode.Attributes["id"]?.Value;
            if (offsetString == default || guidString == default || path == default || idString == default)
                return null;

            // Convert and Guid.Parse throw on malformed attribute text. That exception reaches
            // PrepareRecoveryWim's catch, as a missing reagent.xml does.
            var offset = Convert.ToUInt64(offsetString);
            var guid = Guid.Parse(guidString);
            var id = Convert.ToUInt32(idString);

            uint? disk = default;
            // When a disk reports a Guid, it must equal the guid attribute. Every disk must also
            // have a Signature equal to id. The first disk that passes both checks is used.
            foreach (var diskInstance in Disk.GetInstances())
            {
                if (diskInstance.Guid != default)
                {
                    var diskGuid = Guid.Parse(diskInstance.Guid);
                    if (!diskGuid.Equals(guid))
                        continue;
                }

                if (diskInstance.Signature != id)
                    continue;

                disk = diskInstance.Number;
                break;
            }
            if (!disk.HasValue)
                return null;

            uint? partition = default;
            foreach (var partitionInstance in Partition.GetInstances())
            {
                // Only a partition on the matched disk whose Offset equals the offset attribute
                // qualifies; the first one found wins.
                if ((partitionInstance.DiskNumber == disk.GetValueOrDefault()) & disk.HasValue && offset == partitionInstance.Offset)
                {
                    partition = partitionInstance.PartitionNumber;
                    break;
                }
            }
            if (!partition.HasValue)
                return null;

            // The path attribute is appended with no separator, so it needs its own leading
            // backslash. For example, disk 0, partition 4 and "\Recovery\WindowsRE" give
            // "\\.\GLOBALROOT\device\harddisk0\partition4\Recovery\WindowsRE".
            return string.Format(@"\\.\GLOBALROOT\device\harddisk{0}\partition{1}{2}", disk, partition, path);
        }

        /// <summary>
        /// Copies the recovery image to a fresh work folder on the system drive and reports the
        /// work file and mount folder through the out parameters. It returns false and logs if
        /// anything throws, leaving both out values empty or partly set.
        /// </summary>
        public static bool PrepareRecoveryWim(out string wimMountDir, out string wimFile, ref bool cancel)
        {
            wimMountDir = "";
            wimFile = "";
            try
            {
                var systemDirectory = Environment.SystemDirectory;
                // When GetRecoveryImagePath returns null, the concatenation yields just
                // "\winre.wim", so the System32\Recovery copy is normally used instead. If
                // GetRecoveryImagePath throws, the catch below returns false without trying that
                // fallback.
                var recoveryImagePath = GetRecoveryImagePath() + @"\winre.wim";
                var originWim = Path.Combine(systemDirectory, @"recovery", @"winre.wim");
                var driveLetter = systemDirectory[0];

                if (!File.Exists(recoveryImagePath))
                {
                    recoveryImagePath = originWim;
                }

                if (!File.Exists(recoveryImagePath))
                    throw new FileNotFoundException(@"Recovery wim");

                // Read-only, hidden and system attributes on the source would come along with
                // File.Copy. Clearing them keeps the work copy writable for the DISM commit.
                File.SetAttributes(recoveryImagePath, FileAttributes.Normal);

                var workDirectory = string.Format(@"{0}:\", driveLetter) + "QUALERIO";
                var workWim = Path.Combine(workDirectory, "QUALERIO".ToLower() + ".wim");

                // The work folder is wiped on every run because File.Copy below does not
                // overwrite, and a leftover image would make it throw.
                if (Directory.Exists(workDirectory))
                {
                    Directory.Delete(workDirectory, true);
                }
                Directory.CreateDirectory(workDirectory);
                File.Copy(recoveryImagePath, workWim);

                // The mount folder is not created here; MountRecoveryWim creates it. It is the
                // same path that MakeSystemConsistent discards.
                wimMountDir = driveLetter + @":\" + "mount";
                wimFile = workWim;
                return true;
            }
            catch (Exception ex)
            {
                LogClass.WriteToLog(ex.ToString());
            }

            return false;
        }

        /// <summary>
        /// Runs bcdedit with the given arguments, waits for it to finish, logs the command line
        /// with its exit code and returns that code.
        /// </summary>
        public static int BcdEdit(string arguments)
        {
            var bcdProcess = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "bcdedit.exe",
                    Arguments = arguments
                }
            };

            bcdProcess.Start();
            bcdProcess.WaitForExit();
            LogClass.WriteToLog(string.Format("\"bcdedit {0}\" returns {1}", arguments, bcdProcess.ExitCode));
            return bcdProcess.ExitCode;
        }

        /// <summary>
        /// Returns 0 (unknown) when the API call fails, so IsWindowsUEFI then picks the BIOS
        /// loader.
        /// </summary>
        public static uint GetFirmwareType()
        {
            uint FirmwareType = 0u;
            if (GetFirmwareType(ref FirmwareType))
                return FirmwareType;
            return 0u;
        }

        public static bool IsWindowsUEFI()
        {
            return GetFirmwareType() == 2u;
        }

        /// <summary>
        /// Adds a boot entry that loads the work image from a RAM disk, makes it the default with a
        /// 5 second menu timeout, and returns its new GUID. Every bcdedit exit code is only logged,
        /// so a failing command does not stop the remaining ones.
        /// </summary>
        public static Guid PrepareWinRE()
        {
            var backgroundImageGuid = Guid.NewGuid();

            // The boot.sdi ramdisk template is copied next to the work image, where the
            // {ramdiskoptions} object created below points.
            var safeEraseBootMedia = "c:\\" + "QUALERIO".ToLower() + "\\boot.sdi";
            File.Copy(@"C:\Windows\Boot\DVD\EFI\boot.sdi",
                safeEraseBootMedia, true);

            // In string.Format, doubled braces stand for literal braces, so "{{{0}}}" writes the
            // GUID in braces, for example "/create {<guid>} /d ...".
            BcdEdit(string.Format(@"/create {{{0}}} /d ""{1}"" -application osloader", backgroundImageGuid,
                "ALRITRA SafeErase"));
            // The device is [C:]\qualerio\qualerio.wim, which names the work image
            // PrepareRecoveryWim writes when the system drive is C:. Case does not matter in
            // Windows paths.
            BcdEdit(string.Format(@"/set {{{0}}} device ramdisk=[C:]\" + "QUALERIO".ToLower() + "\\" + "QUALERIO".ToLower() + ".wim" + @",{{ramdiskoptions}}", backgroundImageGuid));

            // UEFI firmware needs winload.efi and BIOS firmware needs winload.exe. Any other
            // firmware value takes the BIOS branch.
            if (IsWindowsUEFI())
            {
                BcdEdit(string.Format(@"/set {{{0}}} path \windows\system32\winload.efi",
                    backgroundImageGuid));
            }
            else
            {
                BcdEdit(string.Format(@"/set {{{0}}} path \windows\system32\winload.exe",
                    backgroundImageGuid));
            }

            BcdEdit(string.Format(@"/set {{{0}}} osdevice ramdisk=[C:]\" + "QUALERIO".ToLower() + "\\" + "QUALERIO".ToLower() + ".wim" + @",{{ramdiskoptions}}", backgroundImageGuid));
            BcdEdit(string.Format(@"/set {{{0}}} systemroot \windows", backgroundImageGuid));
            BcdEdit(string.Format(@"/set {{{0}}} winpe yes", backgroundImageGuid));
            BcdEdit(string.Format(@"/set {{{0}}} nx optin", backgroundImageGuid));
            BcdEdit(string.Format(@"/set {{{0}}} detecthal yes", backgroundImageGuid));
            // These three commands are plain strings, not format strings, so their single braces
            // reach bcdedit as written. The object they set up is the one that device and osdevice
            // above refer to.
            BcdEdit(@"/create {ramdiskoptions}");
            BcdEdit(@"/set {ramdiskoptions} ramdisksdidevice partition=C:");
            BcdEdit(@"/set {ramdiskoptions} ramdisksdipath \" + "QUALERIO".ToLower() + @"\boot.sdi");
            BcdEdit(string.Format("/displayorder {{{0}}} /addlast", backgroundImageGuid));
            // Once this entry is the default, "{default}" in the last command resolves to it, so
            // the legacy boot menu policy is set on the new entry.
            BcdEdit(string.Format("/default {{{0}}}", backgroundImageGuid));
            BcdEdit("/timeout 5");
            BcdEdit("/set {default} bootmenupolicy legacy");

            return backgroundImageGuid;
        }

        /// <summary>
        /// Creates the mount folder, since DISM needs an existing one, then mounts image index 1 of
        /// the work image. Any failure is logged and returns false.
        /// </summary>
        public static bool MountRecoveryWim(string wimMountDir, string wimFile)
        {
            try
            {
                Directory.CreateDirectory(wimMountDir);

                var arguments = @"/mount-wim " +
                                "/wimfile:" + wimFile + @" " +
                                "/index:1" + @" " +
                                "/mountdir:" + wimMountDir;

                var processStart = Process.Start("dism.exe", arguments);

                if (processStart == null)
                    throw new Exception("Cannot execute dism!");

                processStart.WaitForExit();

                if (processStart.ExitCode != 0)
                    throw new Exception("Execute dism failed! Error: " + processStart.ExitCode);
            }
            catch (Exception ex)
            {
                LogClass.WriteToLog(ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Commits changes in the mount folder back into the image file and unmounts it, returning
        /// true only on exit code 0. The finally block always tries a non-recursive delete of the
        /// folder. That delete succeeds only once the folder is empty after the unmount, and
        /// otherwise it is just logged.
        /// </summary>
        public static bool UnmountRecoveryWim(string wimMountDir)
        {
            try
            {
                var arguments = @"/unmount-wim " +
                                "/mountdir:" + wimMountDir + @" " +
                                "/commit";
                var processStart = Process.Start("dism.exe", arguments);
                if (processStart == null)
                    throw new Exception("Cannot execute dism!");

                processStart.WaitForExit();

                if (processStart.ExitCode != 0)
                    throw new Exception("Execute dism failed! Error: " + processStart.ExitCode);
            }
            catch (Exception ex)
            {
                LogClass.WriteToLog(ex.ToString());
                return false;
            }
            finally
            {
                try
                {
                    Directory.Delete(wimMountDir);
                }
                catch (Exception ex)
                {
                    LogClass.WriteToLog(ex.ToString());
                }
            }
            return true;
        }

        /// <summary>
        /// Recursively copies files and subfolders into destFolder, creating folders as needed and
        /// replacing files already there. Each recursion level logs and rethrows, so an error three
        /// folders deep is logged three times before it reaches the caller.
        /// </summary>
        public static void CopyFolder(string sourceFolder, string destFolder)
        {
            try
            {
                if (!Directory.Exists(destFolder))
                {
                    Directory.CreateDirectory(destFolder);
                }

                var existingFiles = Directory.GetFiles(sourceFolder);
                foreach (var copyFile in existingFiles)
                {
                    var filename = Path.GetFileName(copyFile);
                    if (filename != null)
                    {
                        var dstFilename = Path.Combine(destFolder, filename);
                        // File.Copy with overwrite fails on a read-only target, so the old file's
                        // attributes are cleared and the file is deleted first.
                        if (File.Exists(dstFilename))
                        {
                            File.SetAttributes(dstFilename, FileAttributes.Normal);
                            File.Delete(dstFilename);
                        }

                        File.Copy(copyFile, dstFilename, true);
                    }
                }

                var folders = Directory.GetDirectories(sourceFolder);
                foreach (var folder in folders)
                {
                    var name = Path.GetFileName(folder);
                    if (name != null)
                    {
                        var dest = Path.Combine(destFolder, name);
                        CopyFolder(folder, dest);
                    }
                }
            }
            catch (Exception ex)
            {
                LogClass.WriteToLog(ex.ToString());
                throw;
            }
        }

        private static void CopyOptionalFile(string source, string destination)
        {
            try
            {
                File.Copy(source, destination, true);
            }
            catch
            {
                // if the file can not be copied this is not a problem, it just means that we can not boot from start menu, the file is "just" an optional one
            }
        }

        /// <summary>
        /// Copies five DLLs from the running system's System32 into the image's System32.
        /// CopyOptionalFile swallows every copy error, so the catch here only sees failures outside
        /// those copies.
        /// </summary>
        public static bool CopyAdditionalSystemDlls(string wimMountDir)
        {
            try
            {
                var systemDirectory = Environment.SystemDirectory;
                var wimSystem = Path.Combine(wimMountDir, "windows", "system32");

                CopyOptionalFile(Path.Combine(systemDirectory, "bcp47langs.dll"), Path.Combine(wimSystem, "bcp47langs.dll"));
                CopyOptionalFile(Path.Combine(systemDirectory, "mscms.dll"), Path.Combine(wimSystem, "mscms.dll"));
                CopyOptionalFile(Path.Combine(systemDirectory, "oledlg.dll"), Path.Combine(wimSystem, "oledlg.dll"));
                CopyOptionalFile(Path.Combine(systemDirectory, "coloradapterclient.dll"), Path.Combine(wimSystem, "coloradapterclient.dll"));
                CopyOptionalFile(Path.Combine(systemDirectory, "windowscodecsext.dll"), Path.Combine(wimSystem, "windowscodecsext.dll"));
            }
            catch (Exception ex)
            {
                LogClass.WriteToLog(ex.ToString());
                LogClass.WriteToLog(ex.InnerException.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Discards, without saving, anything left mounted at the fixed mount folder from an
        /// earlier run, then runs /cleanup-wim for stale mount state. The cancel flag is checked
        /// between the two calls. If Process.Start returns null, that call is skipped without
        /// waiting.
        /// </summary>
        public static void MakeSystemConsistent(ref bool cancel)
        {
            var systemDirectory = Environment.SystemDirectory;
            var driveLetter = systemDirectory[0];

            Process.Start("dism.exe", string.Format(@"/unmount-wim /mountdir:{0}:\" + "mount" + @" /discard",
                driveLetter))?.WaitForExit();

            if (cancel)
            {
                throw new OperationCanceledException();
            }

            Process.Start("dism.exe", @"/cleanup-wim")?.WaitForExit();
        }

        /// <summary>
        /// This and the next two methods forward directly to the native engine and return its
        /// results unchanged.
        /// </summary>
        internal static void RefreshDrives()
        {
            NativeMethods.RefreshDrivesIntern();
        }

        internal static uint GetDriveCount()
        {
            return NativeMethods.GetDriveCountIntern();
        }

        internal static uint GetDriveRegionsCount(uint diskId)
        {
            return NativeMethods.GetDriveRegionsCountIntern(diskId);
        }

        /// <summary>
        /// Copies the struct the native call allocated into a managed value. DestroyStructure frees
        /// memory that the struct's fields point to, not the block itself. A failed call or a null
        /// pointer gives an all-default struct, while GetRegionProperty gives null in those cases.
        /// </summary>
        internal static NativeMethods.DRIVE_PROPERTY GetDriveProperty(uint driveNumber)
        {
            var ptr = IntPtr.Zero;
            try
            {
                if (!NativeMethods.GetDrivePropertyIntern(driveNumber, ref ptr) || ptr == IntPtr.Zero)
                {
                    return default;
                }

                var driveProperty = (NativeMethods.DRIVE_PROPERTY)Marshal.PtrToStructure(ptr, typeof(NativeMethods.DRIVE_PROPERTY));
                return driveProperty;
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(ptr, typeof(NativeMethods.DRIVE_PROPERTY));
                }
            }
        }

        /// <summary>
        /// Returns null when the native call fails or hands back a null pointer; otherwise returns
        /// a managed copy of the region struct.
        /// </summary>
        internal static NativeMethods.REGION_PROPERTY? GetRegionProperty(uint diskId, uint regionNumber)
        {
            var ptr = IntPtr.Zero;
            try
            {
                if (!NativeMethods.GetRegionPropertyIntern(diskId, regionNumber, ref ptr))
                {
                    return default;
                }

                if (ptr == IntPtr.Zero)
                {
                    return default;
                }

                var regionProperty = (NativeMethods.REGION_PROPERTY)Marshal.PtrToStructure(ptr, typeof(NativeMethods.REGION_PROPERTY));
                return regionProperty;
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(ptr, typeof(NativeMethods.REGION_PROPERTY));
                }
            }
        }

        /// <summary>
        /// The native call returns an array of fileCount pointers to UTF-16 strings. A null result
        /// gives an empty array.
        /// </summary>
        internal static string[] ListTrashFiles(string userSid, bool getRecycleBinFolderPerDrive)
        {
            var list = new List<string>();
            list.Clear();

            var buffer = IntPtr.Zero;
            var fileCount = 0u;
            LogClass.WriteToLog("try List NativeMethods.ListTrashFiles");
            var ptr = NativeMethods.ListTrashFiles(userSid, ref buffer, ref fileCount, getRecycleBinFolderPerDrive);
            LogClass.WriteToLog("successfully listed Trashfiles");
            if (ptr == IntPtr.Zero)
            {
                return new string[0];
            }

            LogClass.WriteToLog("res contains trashfiles");

            // With fileCount 3, three pointers are copied into source, and each is read as a
            // Unicode string into list.
            var source = new IntPtr[fileCount];
            LogClass.WriteToLog("try Marshal.copy");
            Marshal.Copy(ptr, source, 0, (int)fileCount);
            LogClass.WriteToLog("successfully copied from unmanaged pointer to managed pointer");
            for (var i = 0; (long)i < fileCount; i++)
            {
                list.Add(Marshal.PtrToStringUni(source[i]));
            }
            LogClass.WriteToLog("successfully added all trashfiles to list");
            LogClass.WriteToLog("try NativeMethods.FreeTrashFiles");
            // The native array is freed only after every string has been copied into managed
            // memory, because the strings come from that memory.
            NativeMethods.FreeTrashFiles(ptr, fileCount);
            LogClass.WriteToLog("successfully freed Trashfiles");

            return list.ToArray();
        }

        /// <summary>
        /// Runs a callback core and turns any exception into an error report plus a return of 1, so
        /// no managed exception is thrown back across the native call.
        /// </summary>
        private static int GuardEngineCallback(Func<IntPtr, int> callback, IntPtr param0, string name)
        {
            try
            {
                return callback(param0);
            }
            catch (Exception ex)
            {
                ErrorReport.Write(ex, name, false, true);
                return 1;
            }
        }

        private static int UneraseCallback(IntPtr param0)
        {
            // Passed to the native analyze call so that every progress report goes through the
            // exception guard.
            return GuardEngineCallback(UneraseCallbackCore, param0, nameof(UneraseCallback));
        }

        /// <summary>
        /// Passes the file name, progress and found count from an analyze report to the subscriber.
        /// It returns 0 only when the subscriber returns 0, and 1 on a null pointer, a missing
        /// subscriber or any other reply.
        /// </summary>
        private static int UneraseCallbackCore(IntPtr param0)
        {
            // Blocks here for as long as the engine is paused, polling every 500 ms. No report is
            // read until the pause ends.
            if (_pauseEngine)
                while (_pauseEngine)
                {
                    Thread.Sleep(500);
                }

            if (param0 == IntPtr.Zero)
            {
                return 1;
            }

            var analyzeData = (NativeMethods.ANALYZE_CALLBACK)Marshal.PtrToStructure(param0, typeof(NativeMethods.ANALYZE_CALLBACK));
            try
            {
                if (ServiceInterface._uneraseCallback?.Invoke(analyzeData.szFilename, analyzeData.iProgress, analyzeData.ullFoundCount) == 0)
                {
                    return 0;
                }
            }
            catch
            {
                // If the subscriber throws on the raw file name, it is retried with the name
                // HTML-encoded; HtmlEncode returns null for a null name, which becomes "N/A".
                try
                {
                    if (ServiceInterface._uneraseCallback?.Invoke(WebUtility.HtmlEncode(analyzeData.szFilename) ?? "N/A", analyzeData.iProgress, analyzeData.ullFoundCount) == 0)
                    {
                        return 0;
                    }
                }
                catch
                {
                    // A last attempt sends "N/A" instead of the name. An exception here propagates
                    // to GuardEngineCallback.
                    if (ServiceInterface._uneraseCallback?.Invoke("N/A", analyzeData.iProgress, analyzeData.ullFoundCount) == 0)
                    {
                        return 0;
                    }
                }
            }

            return 1;
        }

        internal static bool UneraseAnalyze(uint driveId, uint regionNumber)
        {
            return NativeMethods.UneraseAnalyze(driveId, regionNumber, UneraseCallback);
        }

        private static int ListCallback(IntPtr param0)
        {
            return GuardEngineCallback(ListCallbackCore, param0, nameof(ListCallback));
        }

        /// <summary>
        /// Converts the native list-erase report into ListEventArgs field by field. It is shared by
        /// ProcessTrash and RunList, and it returns 0 only when the subscriber returns 0.
        /// </summary>
        private static int ListCallbackCore(IntPtr param0)
        {
            if (_pauseEngine)
                while (_pauseEngine)
                {
                    Thread.Sleep(500);
                }

            if (param0 == IntPtr.Zero)
            {
                return 1;
            }

            var listData = (NativeMethods.LISTEARSE_CALLBACK)Marshal.PtrToStructure(param0, typeof(NativeMethods.LISTEARSE_CALLBACK));

            var arg = new ServiceInterface.ListEventArgs
            {
                itemDoneSize = listData.llItemDoneSize,
                processStep = listData.eProcessStep,
                win32Error = listData.dwWin32Error,
                passCurrent = listData.iPassCurr,
                itemCurrent = listData.iItemCurr,
                progress = listData.iProgress,
                isItemFound = listData.bIsItemFound,
                isItemDone = listData.bIsItemDone,
                isErrorOccured = listData.bIsErrorOccurred,
                checkForCancelOnly = listData.bCheckForCancelOnly,
                isItemErase = listData.bIsItemErase,
                isStepChange = listData.bIsStepChange,
                itemName = listData.szItemName,
                itemTotal = listData.iItemTotal,
                passTotal = listData.iPassTotal,
                timeRemain = listData.iTimeRemain,
                totalBytesA = listData.llTotalBytesA
            };

            if (ServiceInterface._listCallback?.Invoke(arg) == 0)
            {
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Runs the native trash routine for the given user SID, with progress reported through
        /// ListCallback.
        /// </summary>
        internal static bool ProcessTrash(string userSid, NativeMethods.ESafeEraseMethode sem, bool analyzeOnly, bool ignoreSSD)
        {
            return NativeMethods.ProcessTrash(userSid, sem, analyzeOnly, ListCallback, ignoreSSD);
        }

        /// <summary>
        /// Starts a hidden process, waits for it and returns its exit code, or -2 if it cannot be
        /// started. WinPERoot and OSCDImgRoot are added to the child's environment only when they
        /// are not blank.
        /// </summary>
        public static int ExecuteProcess(string command, string parameter, string winPERoot, string oscdImgRoot)
        {
            var psi = new ProcessStartInfo(command, parameter)
            {
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false
            };

            // EnvironmentVariables applies only with UseShellExecute false, which the initializer
            // above sets.
            if (!string.IsNullOrWhiteSpace(winPERoot))
                psi.EnvironmentVariables["WinPERoot"] = winPERoot;

            if (!string.IsNullOrWhiteSpace(oscdImgRoot))
                psi.EnvironmentVariables["OSCDImgRoot"] = oscdImgRoot;

            try
            {
                var process = new Process
                {
                    StartInfo = psi
                };
                process.Start();
                process.WaitForExit();
                return process.ExitCode;
            }
            catch (Exception ex)
            {
                LogClass.WriteToLog(ex.Message);
                return -2;
            }
        }

        /// <summary>
        /// Builds the boot image end to end and reports progress through the interface callback
        /// between steps. A step returning false or any exception, cancellation included, ends the
        /// run with false. Success ends with a RecoveryReady notice.
        /// </summary>
        internal static bool PrepareBootEnvironment(string productDirectory)
        {
            var mountedImage = "";
            var workingWim = "";

            try
            {
                ServiceInterface._interfaceCallback?.Invoke(ServiceInterface.ServiceAction.PrepareRecoveryWim, 0,
                    @"PrepareBootEnvironment2");

                // The flag is passed by ref so that a cancel arriving while DISM runs is seen by
                // the check inside MakeSystemConsistent.
                MakeSystemConsistent(ref CancelPePrepare);
                if (CancelPePrepare)
                {
                    throw new OperationCanceledException();
                }

                ServiceInterface._interfaceCallback?.Invoke(ServiceInterface.ServiceAction.PrepareRecoveryWim, 0,
                    @"PrepareBootEnvironment2");
                // The empty message only sends a failed preparation into the catch below, which
                // returns false.
                if (!PrepareRecoveryWim(out mountedImage, out workingWim, ref CancelPePrepare))
                    throw new Exception("");

                if (CancelPePrepare)
                {
                    throw new OperationCanceledException();
                }

                ServiceInterface._interfaceCallback?.Invoke(ServiceInterface.ServiceAction.MountRecoveryWim, 0,
                    @"PrepareBootEnvironment4");
                if (!MountRecoveryWim(mountedImage, workingWim))
                    return false;

                if (CancelPePrepare)
                    throw new OperationCanceledException();

                // The extra DLLs are optional, so a failure here is logged and preparation carries
                // on.
                if (!CopyAdditionalSystemDlls(mountedImage))
                    LogClass.WriteToLog("Can not copy additional system dlls");
                if (CancelPePrepare)
                    throw new OperationCanceledException();

                ServiceInterface._interfaceCallback?.Invoke(ServiceInterface.ServiceAction.CopySafeEraseToRecoveryWim, 0,
                    @"PrepareBootEnvironment6");

                //Copy runtime
                CopyFolder(@"c:\Program Files\dotnet", Path.Combine(mountedImage, "program files", "dotnet"));

                // The product folder becomes X:\QUALERIO after boot, the path start.cmd launches
                // and FixupRegFiles writes into the registry files.
                CopyFolder(productDirectory, Path.Combine(mountedImage, "QUALERIO"));

                if (CancelPePrepare)
                    throw new OperationCanceledException();

                // Both exports must come before FixupRegFiles, which reads the two files they
                // create.
                if (!ExportSafeEraseRegistry(mountedImage))
                    return false;
                if (!ExportProductRegistry(mountedImage))
                    return false;
                if (!FixupRegFiles(mountedImage, productDirectory, "QUALERIO"))
                    return false;
                if (!WriteStartCMD(mountedImage))
                    return false;
                if (!WriteWinpeshlINI(mountedImage))
                    return false;

                if (CancelPePrepare)
                    throw new OperationCanceledException();

                ServiceInterface._interfaceCallback?.Invoke(ServiceInterface.ServiceAction.UnmountRecoveryWim, 0,
                    @"PrepareBootEnvironment7");
                // The commit writes all the changes above into the work image before the boot
                // entry that loads it is created.
                if (!UnmountRecoveryWim(mountedImage))
                    return false;

                if (CancelPePrepare)
                    throw new OperationCanceledException();

                // The returned entry GUID is not kept.
                PrepareWinRE();

                ServiceInterface._interfaceCallback?.Invoke(ServiceInterface.ServiceAction.RecoveryReady, 0,
                    @"PrepareBootEnvironment9");

                return true;
            }
            catch (Exception ex)
            {
                LogClass.WriteToLog(ex.ToString());
                return false;
            }
            finally
            {
                // The flag is cleared on every exit path. The unmount runs whenever
                // PrepareRecoveryWim set mountedImage, so a failure after mounting still commits
                // and releases the image.
                CancelPePrepare = false;
                if (!string.IsNullOrWhiteSpace(mountedImage))
                    UnmountRecoveryWim(mountedImage);
            }
        }

        /// <summary>
        /// Only sets the flag. The running preparation stops at its next check, not at once.
        /// </summary>
        internal static bool CancelBootEnvironmentPrepare()
        {
            CancelPePrepare = true;
            return true;
        }

        private static int EraseFreespaceCallback(IntPtr param0)
        {
            // Passed to the native free-space routine so that its reports go through the exception
            // guard.
            return GuardEngineCallback(EraseFreespaceCallbackCore, param0, nameof(EraseFreespaceCallback));
        }
        /// <summary>
        /// Converts the native free-space report into FreespaceWipingEventArgs and returns 0 only
        /// when the subscriber returns 0.
        /// </summary>
        private static int EraseFreespaceCallbackCore(IntPtr param0)
        {

            if (_pauseEngine)
                while (_pauseEngine)
                {
                    Thread.Sleep(500);
                }

            if (param0 == IntPtr.Zero)
            {
                return 1;
            }

            var freespaceData = (NativeMethods.FREESPACEWIPING_CALLBACK)Marshal.PtrToStructure(param0, typeof(NativeMethods.FREESPACEWIPING_CALLBACK));
            var arg = new ServiceInterface.FreespaceWipingEventArgs
            {
                win32Error = freespaceData.dwWin32Error,
                progress = freespaceData.iProgress,
                passCurrent = freespaceData.iPassCurr,
                diskId = freespaceData.iDiskId,
                eProcessStep = freespaceData.eProcessStep,
                isStepChange = freespaceData.bIsStepChange,
                timeRemain = freespaceData.iTimeRemain,
                checkForCancelOnly = freespaceData.bCheckForCancelOnly,
                passTotal = freespaceData.iPassTotal,
                FSRecordTotal = freespaceData.llFSRecordTotal,
                clusterTipFileCurr = freespaceData.llClusterTipFileCurr,
                clusterTipFileName = freespaceData.szClusterTipFileName,
                clusterTipFileTotal = freespaceData.llClusterTipFileTotal,
                freeClusterTotalBytesE = freespaceData.llFreeClsuterTotalBytesE,
                freeFSRecordCurr = freespaceData.llFreeFSRecordCurr,
                freeFSRecordTotal = freespaceData.llFreeFSRecordTotal,
                freeFSTotalBytesE = freespaceData.llFreeFSTotalBytesE,
                freeSpaceClusterCurr = freespaceData.llFreeSpaceClusterCurr,
                freeSpaceClusterTotal = freespaceData.llFreeSpaceClusterTotal,
                isErrorOccurred = freespaceData.bIsErrorOccurred,
                regionId = freespaceData.iRegionId,
                seError = freespaceData.dwSeError,
                totalBytesA = freespaceData.llTotalBytesA,
                totalBytesE = freespaceData.llTotalBytesE
            };
            if (ServiceInterface._freespaceWipingCallback?.Invoke(arg) == 0)
            {
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// Packs the options and the callback into the native parameter struct, which is passed by
        /// reference with ignoreSSD as a separate argument.
        /// </summary>
        internal static bool EraseFreespace(uint diskId, uint regionNumber, bool analyzeOnly, bool doClusterTips, bool doFsRecords, bool doFreeSpace, NativeMethods.ESafeEraseMethode sem, bool ignoreSSD)
        {
            var eraseParam = new NativeMethods._ERASEFREESPACE_PARAM
            {
                sem = sem,
                dwRegionNumber = regionNumber,
                bAnalyzeOnly = analyzeOnly,
                bIsDoClusterTips = doClusterTips,
                bIsDoFreeSpace = doFreeSpace,
                bIsDoFsRecords = doFsRecords,
                cb = EraseFreespaceCallback,
                dwDiskId = diskId
            };

            return NativeMethods.EraseFreespace(ref eraseParam, ignoreSSD);
        }

        /// <summary>
        /// Runs the native list routine on szList, reporting through the same ListCallback that
        /// ProcessTrash uses.
        /// </summary>
        internal static bool RunList(string szList, NativeMethods.ESafeEraseMethode sem, bool bAnalyzeOnly, bool ignoreSSD)
        {
            return NativeMethods.RunList(szList, sem, bAnalyzeOnly, ListCallback, ignoreSSD);
        }

        private static int MoveFilesCallback(IntPtr param0)
        {
            // Passed to the native move routine so that its reports go through the exception
            // guard.
            return GuardEngineCallback(MoveFilesCallbackCore, param0, nameof(MoveFilesCallback));
        }
        /// <summary>
        /// Unlike the list and free-space callbacks, this passes the unmarshalled native struct to
        /// the subscriber as it is.
        /// </summary>
        private static int MoveFilesCallbackCore(IntPtr param0)
        {

            if (_pauseEngine)
                while (_pauseEngine)
                {
                    Thread.Sleep(500);
                }

            if (param0 == IntPtr.Zero)
            {
                return 1;
            }

            var moveData = (NativeMethods._LISTMOVE_CALLBACK)Marshal.PtrToStructure(param0, typeof(NativeMethods._LISTMOVE_CALLBACK));
            if (ServiceInterface._listMoveCallback?.Invoke(moveData) == 0)
            {
                return 0;
            }

            return 1;
        }

        internal static bool MoveFiles(string szList, string szTarget, NativeMethods.ESafeEraseMethode sem, bool ignoreSSD)
        {
            return NativeMethods.MoveFiles(szList, szTarget, sem, MoveFilesCallback, ignoreSSD);
        }

        /// <summary>
        /// One callback serves both EraseRegion and EraseDisk, and it passes the disk-erase struct
        /// straight to the subscriber.
        /// </summary>
        private static int EraseRegionCallback(IntPtr param0)
        {
            return GuardEngineCallback(EraseRegionCallbackCore, param0, nameof(EraseRegionCallback));
        }
        private static int EraseRegionCallbackCore(IntPtr param0)
        {

            if (_pauseEngine)
                while (_pauseEngine)
                {
                    Thread.Sleep(500);
                }

            if (param0 == IntPtr.Zero)
            {
                return 1;
            }

            var diskEraseData = (NativeMethods._DISKEARSE_CALLBACK)Marshal.PtrToStructure(param0, typeof(NativeMethods._DISKEARSE_CALLBACK));
            if (ServiceInterface._eraseDiskCallback?.Invoke(diskEraseData) == 0)
            {
                return 0;
            }

            return 1;
        }

        internal static bool EraseRegion(uint dwDriveId, uint dwRegionNumber, NativeMethods.ESafeEraseMethode sem, bool bAnalyzeOnly, string szReportPath, bool ignoreSSD)
        {
            return NativeMethods.EraseRegion(dwDriveId, dwRegionNumber, sem, bAnalyzeOnly, szReportPath, EraseRegionCallback, ignoreSSD);
        }

        /// <summary>
        /// Erases a whole drive, reporting through the same callback as a region erase.
        /// </summary>
        internal static bool EraseDisk(uint dwDriveId, NativeMethods.ESafeEraseMethode sem, bool bAnalyzeOnly, bool ignoreSSD)
        {
            return NativeMethods.EraseDisk(dwDriveId, sem, bAnalyzeOnly, EraseRegionCallback, ignoreSSD);
        }

        /// <summary>
        /// Times how long it takes to fill a 1 GiB buffer with random bytes and write it through to
        /// tempfile, then deletes the file. It returns the elapsed milliseconds, or -1 if any step
        /// throws. The random fill is inside the timed span.
        /// </summary>
        internal static long GetMillisecondsForGigabyteDeletion(string tempfile)
        {
            try
            {
// 1073741824 is 1024 × 1024 × 1024 bytes, one GiB, used both as the buffer length and as the
// FileStream buffer size.
const int bufferSize = 1073741824;
                var bytes = new byte[bufferSize];
                var stopwatch = new Stopwatch();
                stopwatch.Start();

                //generate random bytes
                new Random(DateTime.Now.GetHashCode()).NextBytes(bytes);
                // WriteThrough asks the system to write through its cache to the disk, so the
                // timing includes the disk write.
                var file = File.Create(tempfile, bufferSize, FileOptions.WriteThrough);
                file.Write(bytes, 0, bufferSize);
                file.Close();

                stopwatch.Stop();
                File.Delete(tempfile);
                return stopwatch.ElapsedMilliseconds;
            }
            catch
            {
                return -1;
            }
            finally
            {
                // Forces a collection so the 1 GiB array is released right away instead of at some
                // later collection.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        internal static bool PauseEngine()
        {
            _pauseEngine = true;
            return true;
        }

        internal static bool ContinueEngine()
        {
            _pauseEngine = false;
            return true;
        }

        /// <summary>
        /// Sets the static logging options on LogClass; the engine log setup methods below read
        /// LogDirectory from there.
        /// </summary>
        internal static bool SetLogging(bool guiLog, string logDirectory)
        {
            LogClass.LogGui = guiLog;
            LogClass.LogDirectory = logDirectory;
            return true;
        }

        internal static bool WriteToLog(string logEntry)
        {
            LogClass.WriteToLog(logEntry);
            return true;
        }

        /// <summary>
        /// Sets ProcessRegistryBaseKey for this process only, then stores the DI_Engine.log path as
        /// LogFile under HKLM. It returns false if the registry write throws, for example without
        /// write access to HKLM.
        /// </summary>
        internal static bool InitDiskImageBaseLog()
        {
            Environment.SetEnvironmentVariable("ProcessRegistryBaseKey",
                @"SOFTWARE\ALRITRA\ALRITRA SafeErase\" + Constants.MajorVersion, EnvironmentVariableTarget.Process);
            try
            {
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ALRITRA\ALRITRA SafeErase\" + Constants.MajorAssemblyVersion.ToString()).SetValue(@"LogFile",
                    Path.Combine(LogClass.LogDirectory, @"DI_Engine.log"));
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes six logging values under the versioned key in HKLM, with the log file in
        /// LogClass.LogDirectory. The numeric values are written as given, and any registry error
        /// returns false.
        /// </summary>
        internal static bool InitQUALERIOEngineLog()
        {
            Environment.SetEnvironmentVariable("ProcessRegistryBaseKey",
                @"SOFTWARE\ALRITRA\ALRITRA SafeErase\" + Constants.MajorVersion, EnvironmentVariableTarget.Process);
            // The date comes from the moment of the call, so the file name does not change until
            // the method is called again.
            var str = "Engine_" + $"{DateTime.Today:yyyy-MM-dd}" + ".log";
            try
            {
                RegistryKey localMachine = Registry.LocalMachine;
                localMachine.CreateSubKey(@"SOFTWARE\ALRITRA\ALRITRA SafeErase\" + Constants.MajorVersion).SetValue(@"__LogFile__",
                    Path.Combine(LogClass.LogDirectory, str));
                localMachine.CreateSubKey(@"SOFTWARE\ALRITRA\ALRITRA SafeErase\" + Constants.MajorVersion).SetValue(@"__LogLevel__", 15,
                    RegistryValueKind.DWord);
                localMachine.CreateSubKey(@"SOFTWARE\ALRITRA\ALRITRA SafeErase\" + Constants.MajorVersion).SetValue(@"__LogNoEncrypt_@@__",
                    1298);
                localMachine.CreateSubKey(@"SOFTWARE\ALRITRA\ALRITRA SafeErase\" + Constants.MajorVersion).SetValue(@"__LogToFile__", 1);
                localMachine.CreateSubKey(@"SOFTWARE\ALRITRA\ALRITRA SafeErase\" + Constants.MajorVersion).SetValue(@"__NoFlush__", 0);
                localMachine.CreateSubKey(@"SOFTWARE\ALRITRA\ALRITRA SafeErase\" + Constants.MajorVersion).SetValue(@"__OpenConsole__", 0);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same as InitDiskImageBaseLog, but the log folder comes from path instead of
        /// LogClass.LogDirectory.
        /// </summary>
        internal static bool InitDiskImageBaseLog2(string path)
        {
            Environment.SetEnvironmentVariable("ProcessRegistryBaseKey",
                @"SOFTWARE\ALRITRA\ALRITRA SafeErase\" + Constants.MajorVersion, EnvironmentVariableTarget.Process);
            try
            {
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\ALRITRA\ALRITRA SafeErase\" + Constants.MajorVersion).SetValue("LogFile",
                    Path.Combine(path, @"DI_Engine.log"));
            }
            catch
            {
                return false;
            }

            return true;
        }


        internal static bool InitQUALERIOEngineLog2(string path)
        {
            Environment.SetEnvironmentVariable("ProcessRegistryBaseKey",
                @"SOFTWARE\ALRITRA\ALRITRA SafeErase\" + Constants.MajorVersion, EnvironmentVariableTarget.Process);
            var str = "Engine_" + $"{DateTime.Today:yyyy-MM-dd}" + ".log";
            try
            {
                RegistryKey localMachine = Registry.LocalMachine;
                localMachine.CreateSubKey(@"SOFTWARE\ALRITRA\ALRITRA SafeErase\" + Constants.MajorVersion).SetValue(@"__LogFile__",
                    Path.Combine(path, str));
                localMachine.CreateSubKey(@"SOFTWARE\ALRITRA\ALRITRA SafeErase\" + Constants.MajorVersion).SetValue(@"__LogLevel__", 15,
                    RegistryValueKind.DWord);
                localMachine.CreateSubKey(@"SOFTWARE\ALRITRA\ALRITRA SafeErase\" + Constants.MajorVersion).SetValue(@"__LogNoEncrypt_@@__",
                    1298);
                localMachine.CreateSubKey(@"SOFTWARE\ALRITRA\ALRITRA SafeErase\" + Constants.MajorVersion).SetValue(@"__LogToFile__", 1);
                // This differs from InitQUALERIOEngineLog only in the log folder passed in and
                // __NoFlush__ being 1.
                localMachine.CreateSubKey(@"SOFTWARE\ALRITRA\ALRITRA SafeErase\" + Constants.MajorVersion).SetValue(@"__NoFlush__", 1);
                localMachine.CreateSubKey(@"SOFTWARE\ALRITRA\ALRITRA SafeErase\" + Constants.MajorVersion).SetValue(@"__OpenConsole__", 0);
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes the LogFile value if it exists. A missing key leaves nothing to do, because the
        /// null-conditional check is then false.
        /// </summary>
        internal static bool DeInitDiskImageBaseLog()
        {
            try
            {
                var registryKey =
                    Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ALRITRA\ALRITRA SafeErase\" + Constants.MajorVersion,
                        true);
                if (registryKey?.GetValue(@"LogFile") != null)
                    registryKey.DeleteValue(@"LogFile");
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes the six values InitQUALERIOEngineLog writes. Each is checked first because
        /// DeleteValue throws when a value is missing.
        /// </summary>
        internal static bool DeInitQUALERIOEngineLog()
        {
            try
            {
                var registryKey =
                    Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ALRITRA\ALRITRA SafeErase\" + Constants.MajorVersion,
                        true);
                if (registryKey?.GetValue(@"__LogFile__") != null)
                    registryKey.DeleteValue(@"__LogFile__");
                if (registryKey?.GetValue(@"__LogLevel__") != null)
                    registryKey.DeleteValue(@"__LogLevel__");
                if (registryKey?.GetValue(@"__LogNoEncrypt_@@__") != null)
                    registryKey.DeleteValue(@"__LogNoEncrypt_@@__");
                if (registryKey?.GetValue(@"__LogToFile__") != null)
                    registryKey.DeleteValue(@"__LogToFile__");
                if (registryKey?.GetValue(@"__NoFlush__") != null)
                    registryKey.DeleteValue(@"__NoFlush__");
                if (registryKey?.GetValue(@"__OpenConsole__") != null)
                    registryKey.DeleteValue(@"__OpenConsole__");
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Chooses the web-cache cleanup by the exact, case-sensitive word history, cache or
        /// cookies, passing WriteToLog as the log sink. Any other word, or an exception, returns 1.
        /// </summary>
        internal static int DelFromWebcacheV01(string path, string toDelete)
        {
            try
            {
                if (toDelete == @"history")
                {
                    return IEHelper.DelHistoryFromWebCacheV01(path, WriteToLog);
                }

                if (toDelete == @"cache")
                {
                    return IEHelper.DelCacheFromWebCacheV01(path, WriteToLog);
                }

                if (toDelete == @"cookies")
                {
                    return IEHelper.DelCookiesFromWebCacheV01(path, WriteToLog);
                }

                return 1;
            }
            catch (Exception ex)
            {
                WriteToLog(ex.ToString());
                return 1;
            }
        }

        internal static List<string> WhoIsLocking(string path)
        {
            return FileUtil.WhoIsLocking(path);
        }

        /// <summary>
        /// Replaces target with a copy of tempfile and returns false, after logging, on any error.
        /// </summary>
        internal static bool CopyTempfileToTarget(string tempfile, string target)
        {
            try
            {
                // A missing or locked temp file fails here, before the old target is removed.
                using (File.OpenRead(tempfile)) { }

                if (File.Exists(target))
                {
                    // The old target is deleted first, so if the copy fails afterwards the target
                    // is gone.
                    File.Delete(target);
                }

                File.Copy(tempfile, target, true);
                return true;
            }
            catch (Exception ex)
            {
                LogClass.WriteToLog(ex.ToString());
                return false;
            }
        }

        internal static int GetMaxActionsPossible()
        {
            return NativeMethods.GetMaxActionPossible();
        }

        internal static bool SetUpdateInterval(int interval)
        {
            NativeMethods.SetUpdateInterval(interval);
            return true;
        }

        /// <summary>
        /// Returns true if the named user belongs, directly or through nested groups, to one of
        /// four well-known administrator groups. A missing user or any lookup error gives false.
        /// </summary>
        internal static bool IsAdministratorNoCache(string username)
        {
            try
            {
                PrincipalContext pc;
                try
                {
                    // This throws ActiveDirectoryObjectNotFoundException when the computer is not
                    // in a domain, and the local machine context is then used. An unreachable
                    // domain controller also falls back to the machine context.
                    System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain();
                    try
                    {
                        pc = new PrincipalContext(ContextType.Domain);
                    }
                    catch (PrincipalServerDownException)
                    {
                        pc = new PrincipalContext(ContextType.Machine);
                    }
                }
                catch (System.DirectoryServices.ActiveDirectory.ActiveDirectoryObjectNotFoundException)
                {
                    pc = new PrincipalContext(ContextType.Machine);
                }

                var user = UserPrincipal.FindByIdentity(pc, username);

                if (user != null)
                {
                    // Any single match among the four well-known SIDs is enough for true.
                    return user.GetAuthorizationGroups().Any(principal =>
                        principal.Sid.IsWellKnown(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid) ||
                        principal.Sid.IsWellKnown(System.Security.Principal.WellKnownSidType.AccountDomainAdminsSid) ||
                        principal.Sid.IsWellKnown(System.Security.Principal.WellKnownSidType.AccountAdministratorSid) ||
                        principal.Sid.IsWellKnown(System.Security.Principal.WellKnownSidType.AccountEnterpriseAdminsSid));
                }
            }
            catch (Exception)
            {

            }

            return false;
        }

        /// <summary>
        /// Always returns true; the native initializer's outcome is not checked.
        /// </summary>
        internal static bool InitEal()
        {
            NativeMethods.InitEalIntern();
            return true;
        }
    }
}
