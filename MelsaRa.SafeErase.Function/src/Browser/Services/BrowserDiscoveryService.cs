using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MelsaRa.SafeErase.Function.Browser.Configuration;
using MelsaRa.SafeErase.Function.Browser.Configuration.Models;
using MelsaRa.SafeErase.Function.Utilities.Registry;

namespace MelsaRa.SafeErase.Function.Browser.Services;

/// <summary>
/// Finds the installed build of a catalog program: its folder, version and whether that major
/// version is supported, and the name it is shown with (004's XmlPrograms.GetProgramInstallationFolder
/// and the naming part of its ToTaskList).
/// </summary>
public static class BrowserDiscoveryService
{
    private const string EdgeLegacyFolder = @"C:\Windows\SystemApps\Microsoft.MicrosoftEdge_8wekyb3d8bbwe";

    /// <summary>
    /// Whether the beta build of the program (Chrome Beta for Chrome, else Edge Beta) sits in the
    /// 64-bit or the 32-bit Program Files folder.
    /// </summary>
    public static void CheckBrowserInProgramFiles(string? executableName, out bool isInProgramFilesx86, out bool isInProgramFiles)
    {
        var betaFolder = executableName?.ToUpper().Contains("CHROME") == true ? @"Google\Chrome Beta" : @"Microsoft\Edge Beta";
        isInProgramFiles = Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), betaFolder));
        isInProgramFilesx86 = Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), betaFolder));
    }

    /// <summary>
    /// Get entry by registry name
    /// </summary>
    /// <param name="name">name</param>
    /// <param name="executableName">executable name</param>
    /// <param name="majorVersionNumbers">major versions</param>
    /// <param name="uninstallRegistryPublisher">uninstall registry publisher name</param>
    /// <param name="installLocation">[out] registry entry install location</param>
    /// <param name="installedVersion">[out] registry entry install version</param>
    /// <param name="versionIsSupported">[out] true if version is supported</param>
    /// <param name="uninstallRegistry">the uninstall entries searched</param>
    public static void GetProgramInstallationFolder(string name, string executableName, int[]? majorVersionNumbers, string? uninstallRegistryPublisher,
        out string? installLocation, out Version? installedVersion, out bool versionIsSupported, UninstallRegistry uninstallRegistry)
    {
        installLocation = string.Empty;
        versionIsSupported = false;
        installedVersion = null;
        majorVersionNumbers ??= [];

        if (executableName.ToUpper().Contains(GlobalsBrowser.BrowserMicrosoftEdgeExecutable))
        {
            // Installed and version supported?
            var windowsVersion = FileVersionInfo.GetVersionInfo(Path.Combine(Environment.SystemDirectory, "ntdll.dll"));
            var manifestPath = Path.Combine(EdgeLegacyFolder, "AppxManifest.xml");
            if (windowsVersion.ProductMajorPart == 10 && File.Exists(Path.Combine(EdgeLegacyFolder, "MICROSOFTEDGE.EXE")) && File.Exists(manifestPath))
            {
                var manifest = XElement.Parse(File.ReadAllText(manifestPath));
                installedVersion = new Version(XElement.Parse(manifest.FirstNode!.ToString()).Attributes().First(q => q.Name == "Version").Value);
                ServiceInterface.WriteToLog("installedVersion = " + installedVersion);
                installLocation = EdgeLegacyFolder;
                versionIsSupported = majorVersionNumbers.Contains(installedVersion.Major);
            }
        }
        else if (executableName.ToUpper().Contains(GlobalsBrowser.BrowserInternetExplorerExecutable))
        {
            RegistryHelper.RetrieveAppInfosViaExecutableName(GlobalsBrowser.BrowserInternetExplorerExecutable, new List<int>(majorVersionNumbers), out installLocation, out installedVersion, out versionIsSupported);
        }
        else if (!string.IsNullOrEmpty(uninstallRegistryPublisher))
        {
            // The hives are searched in order until a supported build is found; a later hive's
            // unsupported find fills in only what is still missing.
            foreach (var hive in Enum.GetValues<UninstallHive>())
            {
                FindInUninstallEntries(uninstallRegistry.GetProducts(hive), name, majorVersionNumbers, uninstallRegistryPublisher,
                    out var hiveLocation, out var hiveVersion, out var hiveSupported);
                if (hiveSupported)
                {
                    installLocation = hiveLocation;
                    versionIsSupported = true;
                }
                else if (string.IsNullOrEmpty(installLocation) && !string.IsNullOrEmpty(hiveLocation))
                {
                    installLocation = hiveLocation;
                }

                if (hiveVersion != null && hiveVersion.Major > 0)
                {
                    installedVersion = hiveVersion;
                }

                if (!string.IsNullOrEmpty(installLocation) && versionIsSupported)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// A name with "%" matches every entry whose name contains it without the "%", otherwise the
    /// name must be equal; the publisher must contain the catalog's publisher.
    /// </summary>
    private static void FindInUninstallEntries(IEnumerable<UninstallRegistry.Product> products, string productNameToSearch, int[] supportedMajorVersions,
        string publisherToSearch, out string? installLocation, out Version? installedVersion, out bool versionIsSupported)
    {
        installLocation = string.Empty;
        versionIsSupported = false;
        installedVersion = null;
        var searchTermHasWildchars = productNameToSearch.Contains('%');
        foreach (var product in products)
        {
            var appIsInstalled = searchTermHasWildchars
                ? product.DisplayName?.Contains(productNameToSearch.Replace("%", "")) ?? false
                : product.DisplayName == productNameToSearch;
            if (!appIsInstalled || !(product.Publisher?.Contains(publisherToSearch) ?? false))
            {
                continue;
            }

            installedVersion = product.Version;
            installLocation = product.InstallLocation;
            if (supportedMajorVersions.Contains(installedVersion.Major))
            {
                versionIsSupported = true;
                break;
            }
        }
    }

    /// <summary>
    /// The name a detected build is shown with, e.g. "Chrome 120.0.6099.71"; a second build of the
    /// same program (a beta, or Internet Explorer beside Edge) is added to <paramref name="previousName"/>.
    /// </summary>
    public static string GetBrowserDisplayName(string executableName, string? displayName, Version? installedVersion, string? installFolder, string? previousName)
    {
        var executable = executableName.ToUpper();
        string? name;
        var addToPrevious = false;
        if (executable.Contains(GlobalsBrowser.BrowserMicrosoftEdgeExecutable))
        {
            name = BrowserTexts.BrowserEdgeName;
        }
        else if (executable.Contains(GlobalsBrowser.BrowserInternetExplorerExecutable))
        {
            name = BrowserTexts.BrowserInternetExplorerName;
            addToPrevious = true;
        }
        else if (executable.Contains(GlobalsBrowser.BrowserMicrosoftEdgeBetaExecutable))
        {
            name = installFolder?.ToUpper().Contains(GlobalsBrowser.BrowserBetaTag) == true ? BrowserTexts.BrowserEdgeBetaName : BrowserTexts.BrowserEdgeName;
            addToPrevious = true;
        }
        else if (executable.Contains(GlobalsBrowser.BrowserGoogleChromeBetaExecutable))
        {
            name = BrowserTexts.BrowserChromeBetaName;
            addToPrevious = true;
        }
        else if (executable.Contains(GlobalsBrowser.BrowserGoogleChromeExecutable))
        {
            name = BrowserTexts.BrowserChromeName;
        }
        else if (executable.Contains(GlobalsBrowser.BrowserMozillaFirefoxExecutable))
        {
            name = BrowserTexts.BrowserFirefoxName;
        }
        else
        {
            name = null;
        }

        // The texts are set by the program at start; without them the catalog's name is shown.
        var template = BrowserTexts.BrowserNameVersionTemplate ?? "{0} {1}";
        var current = string.Format(template, name ?? displayName, installedVersion).Trim();
        if (addToPrevious && !string.IsNullOrEmpty(previousName))
        {
            return string.Format(BrowserTexts.BrowserNameVersionAddTemplate ?? "{0}, {1}", previousName, current);
        }
        return current;
    }

    /// <summary>
    /// Last resort when the uninstall entries tell nothing: the program's own uninstall key, else its
    /// executable in one of the catalog's install folders.
    /// </summary>
    public static bool FindProgramInstallationFolderFallback(XmlProgram program, UninstallRegistry uninstallRegistry, ProgramFileProbe programFiles,
        out string? installFolder, out Version? installedVersion, out bool versionIsSupported)
    {
        installFolder = null;
        installedVersion = null;
        versionIsSupported = false;
        var supported = program.SupportedMajorVersions ?? [];

        if (!string.IsNullOrEmpty(program.UninstallRegistryKey))
        {
            var product = Enum.GetValues<UninstallHive>()
                .SelectMany(uninstallRegistry.GetProducts)
                .FirstOrDefault(entry => string.Equals(entry.KeyName, program.UninstallRegistryKey, StringComparison.OrdinalIgnoreCase)
                                         && !string.IsNullOrEmpty(entry.InstallLocation));
            if (product != null)
            {
                installFolder = product.InstallLocation;
                installedVersion = product.Version;
                versionIsSupported = supported.Contains(product.Version.Major);
                return true;
            }
        }

        if (!programFiles.TryFind(program.InstallFolders, program.FallbackExecutableName ?? string.Empty, out installFolder, out installedVersion))
        {
            return false;
        }
        versionIsSupported = installedVersion != null && supported.Contains(installedVersion.Major);
        return true;
    }
}
