/*
 * Shared static helpers: picking a .NET runtime folder from the registry, converting between byte
 * counts, unit codes and readable size strings, formatting remaining time, measuring and listing
 * folders, and logging exceptions. Several file-system helpers catch their own exceptions and pass
 * them to LogException, which formats the inner-exception chain through GetFormatedException and
 * writes it with ServiceInterface.WriteToLog, then return 0 or an empty array.
 * GetFilesOfFoldersRecursive is built from GetFoldersOfFolder, GetFilesOfFolder, GetFileSize and
 * GetDirectorySize. The only mutable state is the cached administrator check.
 */
#region

using Microsoft.Win32;
using MelsaRa.Shared.Lib.Base.Security;
using MelsaRa.SafeErase.Resources.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

#endregion

namespace MelsaRa.SafeErase.FunctionNano
{
	public class Helper
	{
		#region "Private Member"

		/// <summary>
		/// Null until IsStartedAsAdministrator first runs; after that the cached answer is returned
		/// without querying the identity again.
		/// </summary>
		private static bool? _IsStartedAsAdministrator;

		private const long TeraByteToBytesMultiplicator = 1099511627776;
		private const long GigaByteToBytesMultiplicator = 1073741824;
		private const long MegaByteToBytesMultiplicator = 1048576;
		private const long KiloByteToBytesMultiplicator = 1024;

		/// <summary>
		/// Thresholds for GetFormatedTimeString: from 10 minutes seconds are dropped, and above 3
		/// hours only a whole hour count is shown.
		/// </summary>
		private const long CutSecondsIfMoreMinutesAs = 10;
		private const long CutMinutesAndSecondsIfMoreHoursAs = 3;

		/// <summary>
		/// Keeps the highest version name under sharedfx\component that starts with majorVersion
		/// plus a dot, so 6 matches 6.0.5 but not 60.1. For 6.0.5 and 6.0.25 it picks 6.0.25,
		/// giving &lt;InstallLocation&gt;\shared\&lt;component&gt;\6.0.25 and
		/// &lt;InstallLocation&gt;\host\fxr\6.0.25\hostfxr.dll. Returns false with both outs null
		/// when the install folder, the component key or any matching version is missing.
		/// </summary>
		public static bool GetPathOfMostRecentNetCore(string component, string majorVersion, out string componentPath, out string hostFxrPath)
		{
			componentPath = null;
			hostFxrPath = null;
			var hklm = Registry.LocalMachine;
			var rootKey = @"SOFTWARE\WOW6432Node\dotnet\Setup\InstalledVersions\x64";
			var prg = hklm.OpenSubKey(rootKey)?.GetValue("InstallLocation") as string;
			if(prg == null)
				return false;

			var netCoreProg = rootKey + $@"\sharedfx\{component}";
			var versions = hklm.OpenSubKey(netCoreProg)?.GetValueNames();
			if(versions == null) 
				return false;

			Version resVersion = null;
			foreach(var vst in versions)
			{
				if(!vst.StartsWith($"{majorVersion}."))
					continue;

				var ver = new Version(vst);
				// !(resVersion >= ver) holds only when ver is greater, so the loop keeps the
				// maximum; versions compare part by part, so 6.0.25 beats 6.0.5.
				if(resVersion == null)
					resVersion = ver;
				else if(!(resVersion >= ver))
					resVersion = ver;
			}
			if(resVersion == null) 
				return false;

			componentPath = System.IO.Path.Combine(prg, "shared", component, resVersion.ToString());
			hostFxrPath = System.IO.Path.Combine(prg, "host", "fxr", resVersion.ToString(), "hostfxr.dll");
			return true;
		}
		
		/// <summary>
		/// Rounds up after dividing by 1024, 1024² or 1024³ for KB, MB or GB; BY and any other code
		/// only round bytes up. For example, 1,500,000 bytes as MB is 1,500,000 / 1,048,576 ≈ 1.43,
		/// giving 2.
		/// </summary>
		public static double ConvertSize(double bytes, string type)
        {
			try
            {
                switch (type)
                {
					case "BY": // Byte
						return Math.Ceiling(bytes);
					case "KB": // Kilobyte
						return Math.Ceiling(bytes / KiloByteToBytesMultiplicator);
					case "MB": // Megabyte
						return Math.Ceiling(bytes / CalculateSquare(Convert.ToInt32(KiloByteToBytesMultiplicator)));
					case "GB": // Gigabyte
						return Math.Ceiling(bytes / CalculateCube(Convert.ToInt32(KiloByteToBytesMultiplicator)));
					default:
						return Math.Ceiling(bytes);
				}
			}
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 0;
            }
        }

		public static double CalculateSquare(int number)
		{
			return Math.Pow(number, 2);
		}

		public static double CalculateCube(int number)
		{
			return Math.Pow(number, 3);
		}

		/// <summary>
		/// Each level adds message, a dashed rule, type name and stack trace, then recurses into
		/// InnerException under a starred banner, so a chain of three exceptions yields three
		/// blocks, outermost first.
		/// </summary>
		static string GetFormatedException(Exception ex)
        {
			if (ex is null)
				return null;

			var exText = ex.Message + Environment.NewLine;
			exText += ("-----------------------------" + Environment.NewLine);
			exText += ex.GetType()?.ToString() + Environment.NewLine;
			exText += ex.StackTrace + Environment.NewLine;
			exText += Environment.NewLine;
			exText += Environment.NewLine;
			if (ex.InnerException is null)
				return exText;

			exText += ("**********************************" + Environment.NewLine);
			exText += ("*****     InnerException     *****" + Environment.NewLine);
			exText += ("**********************************" + Environment.NewLine);
			exText += Environment.NewLine;
			exText += GetFormatedException(ex.InnerException);

			return exText;
		}

        #endregion

        #region "Public Member"

        public static bool UserIsAdministrator => UserRole.IsAdministrator;

		/// <summary>
		/// A missing path gives 0, and with doNotResolveReparsePointTarget set any reparse point,
		/// at the top or deeper, counts as 0. Each recursive call catches its own errors, so a
		/// failing subfolder adds 0 to its parent, while a failure at this level, such as a file
		/// removed before its length is read, makes this whole level return 0.
		/// </summary>
		public static long GetDirectorySize(string path, bool doNotResolveReparsePointTarget)
		{
			try
			{
				if (!Directory.Exists(path))
					return 0;

				var di = new DirectoryInfo(path);
				if (di.Attributes.HasFlag(FileAttributes.ReparsePoint) & doNotResolveReparsePointTarget)
					return 0;

				var files = Directory.GetFiles(path, "*.*", SearchOption.TopDirectoryOnly);
				long fileSizeCount = 0;
				foreach (var file in files)
				{
					var fileInfo = new FileInfo(file);
					fileSizeCount += fileInfo.Length;
				}
				foreach (var dir in di.GetDirectories("*.*", SearchOption.TopDirectoryOnly))
				{
					fileSizeCount += GetDirectorySize(dir.FullName, doNotResolveReparsePointTarget);
				}

				return fileSizeCount;
			}
			catch (DirectoryNotFoundException)
			{
				return 0;
			}
			catch (FileNotFoundException)
			{
				return 0;
			}
            catch (Exception ex)
            {
                LogException(ex);
                return 0;
            }
        }

        public static string[] GetFilesOfFolder(string folderPath)
        {
            try
            {
                return Directory.GetFiles(folderPath);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            return new string[0];
        }

        public static DirectoryInfo[] GetFoldersOfFolder(DirectoryInfo parentDir)
        {
            try
            {
                return parentDir.GetDirectories();
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
            return new DirectoryInfo[0];
        }

        /// <summary>
        /// Treats code as a Unicode code point: 67 gives C:\. Zero gives an empty string; a value
        /// that is not a valid code point, such as a surrogate or anything above 0x10FFFF, is
        /// logged and also gives empty.
        /// </summary>
        public static string GetDriveLetterFromCharCode(int code)
        {
            if (code == 0)
                return string.Empty;

            try
            {
                return char.ConvertFromUtf32(code) + @":\";
            }
            catch (ArgumentOutOfRangeException ex)
            {
                LogException(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Null is ignored; otherwise the chain is wrapped in a starred header and an Exception END
        /// trailer and logged as one string.
        /// </summary>
        public static void LogException(Exception ex)
        {
			if (ex is null)
				return;

			var exText = "*****************************" + Environment.NewLine;
			exText += "*****     Exception     *****" + Environment.NewLine;
			exText += "*****************************" + Environment.NewLine;
			exText += GetFormatedException(ex);
			exText += "Exception END";
			ServiceInterface.WriteToLog(exText);
		}

		public static bool IsStartedAsAdministrator
		{
			get
			{
				if(_IsStartedAsAdministrator != null) 
					return _IsStartedAsAdministrator.GetValueOrDefault();

				var principle = new WindowsPrincipal(WindowsIdentity.GetCurrent());
				_IsStartedAsAdministrator = principle.IsInRole(WindowsBuiltInRole.Administrator);
				return _IsStartedAsAdministrator.GetValueOrDefault();
			}
		}

		/// <summary>
		/// Only full root names HKEY_LOCAL_MACHINE and HKEY_CURRENT_USER are handled, in that
		/// order; the root name and one separator character are cut from the start, so
		/// HKEY_CURRENT_USER\Software\X opens Software\X under HKCU. Any other root, null or empty
		/// gives false.
		/// </summary>
		public static bool CheckIfRegKeyExists(string keyName)
		{
			if (string.IsNullOrEmpty(keyName))
				return false;

			if (keyName.Contains("HKEY_LOCAL_MACHINE"))
			{
				var subKey3 = keyName.Remove(0, "HKEY_LOCAL_MACHINE".Length + 1);
				var key3 = Registry.LocalMachine.OpenSubKey(subKey3);
				return key3 != null;
			}
			else
			{
				if (keyName.Contains("HKEY_CURRENT_USER") == false)
					return false;

				var subKey2 = keyName.Remove(0, "HKEY_CURRENT_USER".Length + 1);
				var key2 = Registry.CurrentUser.OpenSubKey(subKey2);
				return key2 != null;
			}
		}

        /// <summary>
        /// Names go to GetProcessesByName, which matches names without the .exe extension; returns
        /// true at the first name with a running process, skips null or empty entries, and any
        /// exception ends the search with false.
        /// </summary>
        public static bool ProcessesFound(List<string> processNames)
        {
            // prüfen, ob eins der unterstützten Apps gestartet ist
			if (processNames is null || processNames.Count == 0)
				return false;
	        
			try
            {
                foreach (var prcName in processNames)
                {
                    if(string.IsNullOrEmpty(prcName))
                        continue;
                    var prc = Process.GetProcessesByName(prcName);
                    if (prc.Length > 0)
                        return true;
                }
            }
            catch (Exception)
            {
                // Exception unterdrücken
            }

            return false;
        }

		public static long GetFileSize(string fileName)
        {
            try
            {
                var file = new FileInfo(fileName);
                return file.Length;
            }
            catch(Exception)
            {
				//none further code needed
            }
            return 0;
        }

		/// <summary>
		/// Uses the largest unit the count reaches, formatted with ##.##, which drops trailing
		/// zeros: 1,536 bytes gives 1.5 and 1,048,576 gives 1, each followed by the unit
		/// abbreviation from resources. Zero or negative counts give 0 with the bytes abbreviation.
		/// </summary>
		public static string GetReadableFileSize(long byteCount)
        {
			var size = "0 " + Strings.BytesAbbreviation;
            if (byteCount >= Convert.ToInt64(TeraByteToBytesMultiplicator))
			{
				var terraByte = (float)byteCount / Convert.ToInt64(TeraByteToBytesMultiplicator);
				size = $"{terraByte:##.##} {Strings.TerabytesAbbreviation}";
			}
			else if (byteCount >= Convert.ToInt64(GigaByteToBytesMultiplicator))
			{
				var gigaByte = (float)byteCount / Convert.ToInt64(GigaByteToBytesMultiplicator);
				size = $"{gigaByte:##.##} {Strings.GigabytesAbbreviation}";
			}
			else if (byteCount >= Convert.ToInt64(MegaByteToBytesMultiplicator))
			{
				var megaByte = (float)byteCount / Convert.ToInt64(MegaByteToBytesMultiplicator);
				size = $"{megaByte:##.##} {Strings.MegabytesAbbreviation}";
			}
			else if (byteCount >= Convert.ToInt64(KiloByteToBytesMultiplicator))
			{
				var kiloByte = (float)byteCount / Convert.ToInt64(KiloByteToBytesMultiplicator);
				size = $"{kiloByte:##.##} {Strings.KilobytesAbbreviation}";
			}
			else if (byteCount > 0 && byteCount < Convert.ToInt64(KiloByteToBytesMultiplicator))
			{
				size = $"{byteCount} {Strings.BytesAbbreviation}";
			}
			return size;
        }

		/// <summary>
		/// Converts given sizeString to Bytes
		/// </summary>
		/// <param name="sizeString">The sizeString to be converted. If it contains no known unit, 0 is returned</param>
		public static long ConvertToBytes(string sizeString)
		{
			// Units are tested from terabytes down; the number is everything before the first
			// character occurring anywhere in the matched abbreviation, trimmed and parsed with
			// the current culture. For example, 1.5 with the gigabytes abbreviation gives 1.5 ×
			// 1,073,741,824 = 1,610,612,736, and Convert.ToInt64 rounds to the nearest whole
			// number.
			double size = 0.0;
            if (sizeString.Contains(Strings.TerabytesAbbreviation))
			{
				sizeString = sizeString.Remove(sizeString.IndexOfAny(Strings.TerabytesAbbreviation.ToCharArray()));
				sizeString = sizeString.Trim();
				size = Convert.ToDouble(sizeString);
				size = (size * TeraByteToBytesMultiplicator);
			}
            else if (sizeString.Contains(Strings.GigabytesAbbreviation))
			{
				sizeString = sizeString.Remove(sizeString.IndexOfAny(Strings.GigabytesAbbreviation.ToCharArray()));
				sizeString = sizeString.Trim();
				size = Convert.ToDouble(sizeString);
				size = (size * GigaByteToBytesMultiplicator);
			}
            else if (sizeString.Contains(Strings.MegabytesAbbreviation))
			{
				sizeString = sizeString.Remove(sizeString.IndexOfAny(Strings.MegabytesAbbreviation.ToCharArray()));
				sizeString = sizeString.Trim();
				size = Convert.ToDouble(sizeString);
				size = size * MegaByteToBytesMultiplicator;
			}
            else if (sizeString.Contains(Strings.KilobytesAbbreviation))
			{
				sizeString = sizeString.Remove(sizeString.IndexOfAny(Strings.KilobytesAbbreviation.ToCharArray()));
				sizeString = sizeString.Trim();
				size = Convert.ToDouble(sizeString);
				size = size * KiloByteToBytesMultiplicator;
			}
            else if (sizeString.Contains(Strings.BytesAbbreviation))
			{
				sizeString = sizeString.Remove(sizeString.IndexOfAny(Strings.BytesAbbreviation.ToCharArray()));
				sizeString = sizeString.Trim();
				size = Convert.ToDouble(sizeString);
			}
			return Convert.ToInt64(size);
		}

		public static string GetFormatedTimeString(TimeSpan time)
		{
			// Negative spans give the calculating text. Above 3 hours only total hours show, so 1
			// day 2:30 gives 26 via Days * 24 + Hours; from 1 up to 3 hours, hours and minutes, so
			// 1:00:30 shows just one hour; from 10 minutes, minutes only; from 1 minute, minutes
			// and seconds; below that, seconds, or empty for zero.
			string retVal = string.Empty;
            if (time.Ticks < 0)
			{
                return Strings.CalculatingRemainingTime;
			}
            else if (time > new TimeSpan(Convert.ToInt32(CutMinutesAndSecondsIfMoreHoursAs), 0, 0))
			{
				// > 3 Stunden
				return String.Format(Strings.MoreAsHours, time.Days * 24 + time.Hours);
			}
            else if (time >= new TimeSpan(1, 0, 0))
			{
				// >= 1 Stunden aber <= 3 Stunden
				retVal += AddHours(time);
				retVal += AddMinutes(time);
				return retVal.Trim();
			}
            else if (time >= new TimeSpan(0, Convert.ToInt32(CutSecondsIfMoreMinutesAs), 0) && time.Minutes > 0)
			{
				// > 10 Minuten und volle Minute
				retVal = AddMinutes(time);
				return retVal.Trim();
			}
            else if (time >= new TimeSpan(0, 1, 0) && time.Minutes > 0)
			{
				// >= 1 Minute und z.B. 1 Minute 30 Sekunden
				retVal += AddMinutes(time);
				retVal += AddSeconds(time);
				return retVal.Trim();
			}
            else
			{
                // < 1 Minute
                if (time.Seconds > 0)
                    retVal = AddSeconds(time);
				return retVal.Trim();
			}
        }

		/// <summary>
		/// AddMinutes, AddSeconds and AddHours each give the singular text for 1, the plural format
		/// with the count for 2 or more, and empty for 0; callers concatenate and Trim the results.
		/// </summary>
		private static string AddMinutes(TimeSpan ts)
		{
			var retVal = string.Empty;
			if (ts.Minutes > 0)
				retVal = ts.Minutes > 1
					? string.Format(Strings.MoreMinutesTimeFormat, ts.Minutes)
					: Strings.OneMinuteTimeFormat;

			return retVal;
		}

		private static string AddSeconds(TimeSpan ts)
		{
			var retVal = string.Empty;
			if (ts.Seconds > 0)
				retVal = ts.Seconds > 1
					? string.Format(Strings.MoreSecondsTimeFormat, ts.Seconds)
					: Strings.OneSecondTimeFormat;
			return retVal;
		}

		private static string AddHours(TimeSpan ts)
		{
			var retVal = string.Empty;
			if (ts.Hours > 0)
				retVal = ts.Hours > 1
					? string.Format(Strings.MoreHoursTimeFormat, ts.Hours)
					: Strings.OneHourTimeFormat;
			return retVal;
		}

		/// <summary>
		/// For each visited folder, entries for its subfolders' contents come first, then its own
		/// files with sizes, then, when includeFolder is set, the folder itself with its
		/// GetDirectorySize total and reparse flag. Recursive calls set includeFolder and clear
		/// resolveReparsePoints, and subfolders that are reparse points are not visited, so only
		/// the root can be a followed reparse point. The folder total passes false, so it counts
		/// reparse-point contents the listing leaves out.
		/// </summary>
		public static List<XmlFileSystemObject> GetFilesOfFoldersRecursive(string folderName, bool includeFolder, bool resolveReparsePoints)
		{
			var retVal = new List<XmlFileSystemObject>();

			var root = new DirectoryInfo(folderName);
			
			// The | operator evaluates both sides; the listing runs when the root is not a reparse
			// point or resolveReparsePoints is set, otherwise only the folder entry, if requested,
			// is returned.
			if ((root.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint | resolveReparsePoints)
			{
				foreach (var folder in Helper.GetFoldersOfFolder(root))
				{
					if ((folder.Attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint)
					{
						retVal.AddRange(GetFilesOfFoldersRecursive(folder.FullName, true, false));
					}
				}
				foreach (var file in Helper.GetFilesOfFolder(folderName))
				{
					var fileInfo = new XmlFileSystemObject(file,
						XmlFileSystemObjectType.File, Helper.GetFileSize(file));
					retVal.Add(fileInfo);
				}
			}
			if (includeFolder)
			{
				var dirInfo = new XmlFileSystemObject(folderName,
					XmlFileSystemObjectType.Folder, Helper.GetDirectorySize(folderName, false))
				              	{IsReparsePoint = (root.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint};
				
				retVal.Add(dirInfo);
			}
			return retVal;
		}
		#endregion
	}
}
