using System;
using System.Collections.Generic;
using System.IO;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Utilities.Common;

namespace MelsaRa.SafeErase.Function.Browser.Services;

/// <summary>
/// Expands the placeholders of the supported-programs catalog (%LOCALAPPDATA%, %PROGRAMINSTALLPATH%,
/// the browser folder groups, the Firefox profiles, wildcards) into the paths on this machine
/// (004's XmlPrograms.ReplaceKnownXMLTags).
/// </summary>
public class PathResolutionService
{
    private const string ProgramInstallPathXmlTag = "%PROGRAMINSTALLPATH%";

    private readonly IReadOnlyDictionary<string, string>? _knownXmlTags;

    /// <summary>
    /// With <paramref name="snapshotKnownTags"/> the known folders are read once, so every path of
    /// one conversion resolves against the same folders; otherwise they are read for each path.
    /// </summary>
    public PathResolutionService(bool snapshotKnownTags)
        : this(snapshotKnownTags ? BasicKnownXmlTags : null)
    {
    }

    /// <summary>
    /// Lets the known folders be given (for tests).
    /// </summary>
    internal PathResolutionService(IReadOnlyDictionary<string, string>? knownXmlTags)
    {
        _knownXmlTags = knownXmlTags;
    }

    /// <summary>
    /// Tags which are already known
    /// </summary>
    public static Dictionary<string, string> BasicKnownXmlTags
    {
        get
        {
            return new Dictionary<string, string>()
            {
                { "%COOKIES%", Environment.GetFolderPath(Environment.SpecialFolder.Cookies) },
                { "%FAVORITES%", Environment.GetFolderPath(Environment.SpecialFolder.Favorites) },
                { "%INTERNETCACHE%", Environment.GetFolderPath(Environment.SpecialFolder.InternetCache) },
                { "%HISTORY%", Environment.GetFolderPath(Environment.SpecialFolder.History) },
                { "%APPDATA%", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) },
                { "%LOCALAPPDATA%", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) },
                { "%LOCALAPPDATALOW%", GetLocalLow() },
                { "%USERPROFILE%", Environment.GetEnvironmentVariable("USERPROFILE") ?? string.Empty },
            };
        }
    }

    private static string GetLocalLow()
    {
        try
        {
            return Path.Combine(Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))!.FullName, "LocalLow");
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Replace all known xml tags with physical path.
    /// </summary>
    /// <param name="toParse">Path containing xml tags</param>
    /// <returns>Replaced tag as string</returns>
    public List<string> ReplaceKnownXMLTags(string toParse, XmlFileSystemObjectType targetType, string? programInstallationPath, string? additionalConfigFilePath, XmlProgram? program)
    {
        var allFolder = new List<string>();
        var knownXmlTags = _knownXmlTags ?? BasicKnownXmlTags;

        foreach (var singleFolder in GetAllBaseFolder(toParse))
        {
            var replaced = singleFolder;

            foreach (var existingKnownKey in knownXmlTags.Keys)
            {
                if (replaced.Contains(existingKnownKey))
                {
                    replaced = replaced.Replace(existingKnownKey, knownXmlTags[existingKnownKey]);
                }
            }

            //special case for innosetup etc.
            try
            {
                replaced = ReplaceProgramInstallationPath(replaced, programInstallationPath);
            }
            catch (DirectoryNotFoundException)
            {
                return allFolder;
            }

            // The catalog writes Windows paths; elsewhere its separators become the system's.
            replaced = replaced.Replace('\\', Path.DirectorySeparatorChar);

            // special case for firefox installation
            try
            {
                var profileFolders = ProgramSpecific.ReplaceFirefoxProfilePath(additionalConfigFilePath!, replaced);
                allFolder.AddRange(profileFolders);
            }
            catch (Exception)
            {
                return allFolder;
            }
            // Path works further with wildcards, so we have to dig deeper
            while (allFolder.FindIndex(FindByAsteriskOrQuestionMark) > -1)
            {
                var index = allFolder.FindIndex(FindByAsteriskOrQuestionMark);

                var pathFolder = allFolder[index];
                allFolder.RemoveAt(index); //Überholter Pfad

                try
                {
                    if (targetType == XmlFileSystemObjectType.File)
                    {
                        allFolder.AddRange(GetFilePaths(pathFolder));
                    }
                    else
                    {
                        if (targetType == XmlFileSystemObjectType.Folder)
                        {
                            allFolder.AddRange(GetDirectoies(pathFolder));
                        }
                    }
                }
                catch (DirectoryNotFoundException)
                {
                }
                catch (FileNotFoundException)
                {
                }
                catch (Exception e)
                {
                    ServiceInterface.WriteError($"Browser {program?.Key}: resolving {pathFolder} failed", e);
                }
            }
        }

        return allFolder;
    }

    private static IEnumerable<string> GetAllBaseFolder(string path)
    {
        List<string> result = new List<string>();

        if (path.StartsWith("%EDGECHROMIUMFOLDERS%"))
        {
            result.AddRange(GetAllBaseFolder(path.Replace("%EDGECHROMIUMFOLDERS%", "%LOCALAPPDATA%\\Microsoft\\Edge Beta")));
            result.AddRange(GetAllBaseFolder(path.Replace("%EDGECHROMIUMFOLDERS%", "%LOCALAPPDATA%\\Microsoft\\Edge")));

            return result;
        }

        if (path.StartsWith("%EDGEUSERFOLDERS%"))
        {
            return GetAllBaseFolder(path.Replace("%EDGEUSERFOLDERS%", "%EDGEFOLDERS%\\User\\Default"));
        }

        if (path.StartsWith("%EDGEFOLDERS%"))
        {
            result.AddRange(GetAllBaseFolder(path.Replace("%EDGEFOLDERS%", "%LOCALAPPDATA%\\Packages\\Microsoft.MicrosoftEdge_?????????????\\AC")));
            result.AddRange(GetAllBaseFolder(path.Replace("%EDGEFOLDERS%", "%LOCALAPPDATA%\\Packages\\Microsoft.MicrosoftEdge_?????????????\\AC\\MicrosoftEdge")));
            result.AddRange(GetAllBaseFolder(path.Replace("%EDGEFOLDERS%", "%LOCALAPPDATA%\\Packages\\Microsoft.MicrosoftEdge_?????????????\\AC\\#!???")));
            result.AddRange(GetAllBaseFolder(path.Replace("%EDGEFOLDERS%", "%LOCALAPPDATA%\\Packages\\Microsoft.MicrosoftEdge_?????????????\\AC\\#!???\\MicrosoftEdge")));
            return result;
        }

        if (path.StartsWith("%IEFOLDERS%"))
        {
            result.AddRange(GetAllBaseFolder(path.Replace("%IEFOLDERS%", "%ALLAPPDATA%\\Microsoft\\Windows")));
            result.AddRange(GetAllBaseFolder(path.Replace("%IEFOLDERS%", "%ALLAPPDATA%\\Microsoft\\Internet Explorer")));
            result.AddRange(GetAllBaseFolder(path.Replace("%IEFOLDERS%", "%ALLAPPDATA%\\Packages\\windows_ie_ac_001\\AC")));
            result.AddRange(GetAllBaseFolder(path.Replace("%IEFOLDERS%", "%ALLAPPDATA%\\Packages\\windows_ie_ac_001\\AC\\Microsoft\\Internet Explorer")));
            return result;
        }

        if (path.StartsWith("%GOOGLECHROMEFOLDERS%"))
        {
            result.AddRange(GetAllBaseFolder(path.Replace("%GOOGLECHROMEFOLDERS%", "%LOCALAPPDATA%\\Google\\Chrome")));
            result.AddRange(GetAllBaseFolder(path.Replace("%GOOGLECHROMEFOLDERS%", "%LOCALAPPDATA%\\Google\\Chrome Beta")));
            return result;
        }

        if (path.StartsWith("%ALLAPPDATA%"))
        {
            result.AddRange(GetAllBaseFolder(path.Replace("%ALLAPPDATA%", "%APPDATA%")));
            result.AddRange(GetAllBaseFolder(path.Replace("%ALLAPPDATA%", "%LOCALAPPDATA%")));
            result.AddRange(GetAllBaseFolder(path.Replace("%ALLAPPDATA%", "%LOCALAPPDATALOW%")));
            return result;
        }

        result.Add(path);
        return result;
    }

    private static IEnumerable<string> GetDirectoies_Internal(string basePath, IList<string> pathSplit, int index)
    {
        var split = pathSplit[index];
        var nextIndex = index + 1;

        if (pathSplit.Count - 1 == index)
        {
            if (!split.Contains("*") && !split.Contains("?"))
            {
                return Directory.Exists(Path.Combine(basePath, split)) ? new List<string> { Path.Combine(basePath, split) } : new List<string>();
            }
            else
            {
                var result = new List<string>();
                foreach (var cU in Directory.GetDirectories(basePath, split, SearchOption.TopDirectoryOnly))
                {
                    result.Add(cU);
                }
                return result;
            }
        }

        if (!split.Contains("*") && !split.Contains("?"))
        {
            return GetDirectoies_Internal(Path.Combine(basePath, split + Path.DirectorySeparatorChar), pathSplit, nextIndex);
        }
        else
        {
            var result = new List<string>();
            foreach (var dir in Directory.GetDirectories(basePath, split, SearchOption.TopDirectoryOnly))
            {
                result.AddRange(GetDirectoies_Internal(dir, pathSplit, nextIndex));
            }
            return result;
        }
    }

    public static IEnumerable<string> GetDirectoies(string path)
    {
        if (!path.Contains("*") && !path.Contains("?"))
        {
            return Directory.Exists(path) ? new List<string> { path } : new List<string>();
        }

        return GetDirectoies_Internal(string.Empty, path.Split(Path.DirectorySeparatorChar), 0);
    }

    public static IEnumerable<string> GetFilePaths(string path)
    {
        var result = new List<string>();

        if (!path.Contains("*") && !path.Contains("?"))
        {
            if (!File.Exists(path))
            {
                result.Add(path);
            }

            return result;
        }

        var lastDirectorySeperator = path.LastIndexOf(Path.DirectorySeparatorChar);
        var subPath = path.Substring(0, lastDirectorySeperator);
        var filePath = path.Substring(lastDirectorySeperator + 1, path.Length - (lastDirectorySeperator + 1));

        if (!subPath.Contains("*") && !subPath.Contains("?") && Directory.Exists(subPath))
        {
            foreach (var foundFile in Directory.GetFiles(subPath, filePath))
            {
                if (File.Exists(foundFile))
                {
                    result.Add(foundFile);
                }
            }

            return result;
        }

        var filePathWildCard = filePath.Contains("*") || filePath.Contains("?");
        foreach (var foundSubFolder in GetDirectoies(subPath))
        {
            if (filePathWildCard)
            {
                try
                {
                    foreach (var foundFile in Directory.GetFiles(foundSubFolder, filePath))
                    {
                        if (File.Exists(foundFile))
                        {
                            result.Add(foundFile);
                        }
                    }
                }
                catch (FileNotFoundException)
                {
                    continue;
                }
                catch (DirectoryNotFoundException)
                {
                    continue;
                }
                catch (Exception e)
                {
                    CommonUtilities.LogException(e);
                    continue;
                }
            }
            else
            {
                path = Path.Combine(foundSubFolder, filePath);
                if (File.Exists(path))
                {
                    result.Add(path);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Replace "%PROGRAMINSTALLPATH%"
    /// </summary>
    /// <param name="whereToReplace">toReplace or additionalConfigFile</param>
    /// <returns>toReplace with filled installPath or additionalConfigFile with filled installpath</returns>
    private static string ReplaceProgramInstallationPath(string whereToReplace, string? programInstallationPath)
    {
        if (!whereToReplace.Contains(ProgramInstallPathXmlTag))
        {
            return whereToReplace;
        }

        if (!string.IsNullOrEmpty(programInstallationPath))
        {
            return whereToReplace.Replace(ProgramInstallPathXmlTag, Path.GetDirectoryName(programInstallationPath));
        }
        throw new DirectoryNotFoundException("ProgramNotFound");
    }

    private static bool FindByAsteriskOrQuestionMark(string a)
    {
        return a.Contains("*") || a.Contains("?");
    }
}
