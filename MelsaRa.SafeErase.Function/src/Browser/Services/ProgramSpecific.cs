/*
 * Expands Firefox profile placeholders in a path pattern into one concrete path per profile listed
 * in an ini file. ReplaceFirefoxProfilePath first resolves known tags in the ini path, then calls
 * the roaming and local readers. Each reader scans the file for "[Profile" sections. The readers
 * differ only in the base folder for relative entries: the ini file's own directory for roaming,
 * and Mozilla\FireFox under local application data for local.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace MelsaRa.SafeErase.Function.Browser.Services
{
    public class ProgramSpecific
    {
        /// <summary>
        /// Placeholder tokens in path patterns; the first is filled with roaming profile folders,
        /// the second with local ones.
        /// </summary>
        public const string FirefoxProfilePath = "%FIREFOXPROFILE%";
        public const string FirefoxLocalProfilePath = "%FIREFOXLOCALPROFILE%";

        /// <summary>
        /// Throws FileNotFoundException when the ini file is absent, so callers get an exception
        /// instead of an empty array.
        /// </summary>
        public static string[] GetLocalProfilePathFolders(string pathToIniFileWithProfiles)
        {
            var returnProfileFiles = new List<string>();
            if (!File.Exists(pathToIniFileWithProfiles))
            {
                throw new FileNotFoundException("ProfileFileNotFound");
            }
            var lines = File.ReadAllLines(pathToIniFileWithProfiles);
            for (var i = 0; i < lines.Length - 1; i++)
            {
                if (!lines[i].Contains("[Profile"))
                    continue;
                // Fields are read by fixed offset from the header: the second line after it is the
                // relative flag, true if it contains "1" anywhere, and the third holds the path.
                var isRelative = lines[i + 2].Contains("1");
                // Drops the first five characters, so "Path=Profiles/ab12" becomes
                // "Profiles/ab12", then forward slashes become backslashes.
                var pathToProfile = lines[i + 3].Remove(0, 5);
                pathToProfile = pathToProfile.Replace("/", "\\");
                if (isRelative)
                {
                    var pathToFirefoxRaumingFolder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        @"Mozilla\FireFox");
                    returnProfileFiles.Add(Path.Combine(pathToFirefoxRaumingFolder, pathToProfile));
                }
                else
                {
                    returnProfileFiles.Add(pathToProfile);
                }
            }
            return returnProfileFiles.ToArray();
        }

        public static string[] GetRoamingProfilePathFolders(string pathToIniFileWithProfiles)
        {
            var returnProfileFiles = new List<string>();
            if (!File.Exists(pathToIniFileWithProfiles))
            {
                throw new FileNotFoundException("ProfileFileNotFound");
            }

            var lines = File.ReadAllLines(pathToIniFileWithProfiles);
            for (var i = 0; i < lines.Length - 1; i++)
            {
                if (!lines[i].Contains("[Profile"))
                    continue;
                var isRelative = lines[i + 2].Contains("1");
                var pathToProfile = lines[i + 3].Remove(0, 5);
                pathToProfile = pathToProfile.Replace("/", "\\");
                if (isRelative)
                {
                    // A relative entry is resolved against the ini file's folder, e.g.
                    // C:\Data\profiles.ini with Profiles\x gives C:\Data\Profiles\x.
                    returnProfileFiles.Add(Path.Combine(Path.GetDirectoryName(pathToIniFileWithProfiles), pathToProfile));
                    
                }
                else
                {
                    returnProfileFiles.Add(pathToProfile);
                }
            }
            return returnProfileFiles.ToArray();
        }

        internal static string[] ReplaceFirefoxProfilePath(string pathToIniFileWithProfiles, string whereToReplace)
        {
            // A pattern with neither token is returned unchanged as a single element, and the ini
            // file is not read.
            if (!whereToReplace.Contains(FirefoxProfilePath) && !whereToReplace.Contains(FirefoxLocalProfilePath))
            {
                return new[] { whereToReplace };
            }
            // Each known tag found in the ini path is replaced by its mapped value before the file
            // is opened.
            foreach (var xmlTag in PathResolutionService.BasicKnownXmlTags.Keys)
            {
                var replaceValue = PathResolutionService.BasicKnownXmlTags[xmlTag];
                if (pathToIniFileWithProfiles?.Contains(xmlTag) == true)
                {
                    pathToIniFileWithProfiles = pathToIniFileWithProfiles.Replace(xmlTag, replaceValue);
                }
            }
            //ini file with path
            var returnPath = new List<string>();
            // Each profile yields one entry, so a pattern holding the roaming token with two
            // profiles gives two paths; the local entries are appended after these.
            var roamingProfilePaths = GetRoamingProfilePathFolders(pathToIniFileWithProfiles);
            foreach (var roamingProfilePath in roamingProfilePaths)
            {
                if (whereToReplace.Contains(FirefoxProfilePath))
                {
                    returnPath.Add(whereToReplace.Replace(FirefoxProfilePath, roamingProfilePath));
                }
                
            }
            var localProfilePaths = GetLocalProfilePathFolders(pathToIniFileWithProfiles);
            foreach (var localProfilePath in localProfilePaths)
            {
                if (whereToReplace.Contains(FirefoxLocalProfilePath))
                {
                    returnPath.Add(whereToReplace.Replace(FirefoxLocalProfilePath, localProfilePath));
                }
            }
            return returnPath.ToArray();
        }
    }
}
