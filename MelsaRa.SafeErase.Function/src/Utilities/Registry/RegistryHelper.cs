/*
 * Finds a program's install folder and version in the registry and reports whether its major
 * version is in a caller's list. RetrieveAppInfosViaExecutableName matches an App Paths subkey by
 * executable name, takes its Path value, and reads the version from the file, or from IEHelper for
 * iexplore.exe. RetrieveProductInstallPathFromRegistry scans Uninstall entries for a DisplayName
 * and Publisher match and takes DisplayVersion and InstallLocation. Both look in HKLM, its
 * WoW6432Node view on 64-bit Windows, then HKCU likewise. The App Paths search stops at the first
 * location found; the Uninstall search goes on while the location is empty or the version
 * unsupported.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using MelsaRa.SafeErase.Function.Browser.WebCache;

namespace MelsaRa.SafeErase.Function.Utilities.Registry
{
    using System;
    
    /// <summary>
    /// Represents a helper class for accessing and validating the windows registry
    /// </summary>
    public class RegistryHelper
    {
        /// <summary>
        /// Retrieves the install location and version info for a certain product
        /// </summary>
        /// <param name="executableName"></param>
        /// <param name="supportedMajorVersions"></param>
        /// <param name="installLocation"></param>
        /// <param name="installedVersion"></param>
        /// <param name="versionIsSupported"></param>
        public static void RetrieveAppInfosViaExecutableName(
            string executableName, ICollection<int> supportedMajorVersions, 
            out string installLocation, out System.Version installedVersion, out bool versionIsSupported)
        {
            // These defaults are what callers see for anything not reached before an exception;
            // the catch logs it and keeps whatever was already assigned.
            installLocation = string.Empty;
            versionIsSupported = false;
            installedVersion = null;
            try
            {
                const string strKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";
                const string strNode = @"SOFTWARE\WoW6432Node\Microsoft\Windows\CurrentVersion\App Paths";
                
                var hkeyProgam = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strKey);
                installLocation = GetProgramPathFromAppRegistryPath(hkeyProgam, executableName);

                // Each later location is tried only while installLocation is still empty, so the
                // first hit wins in the order HKLM, HKLM WoW6432Node, HKCU, HKCU WoW6432Node; both
                // WoW6432Node views are skipped on 32-bit Windows.
                if(Environment.Is64BitOperatingSystem && string.IsNullOrEmpty(installLocation))
                {
                    var hkeyProgamX32 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(strNode);
                    installLocation = GetProgramPathFromAppRegistryPath(hkeyProgamX32, executableName);
                }
                if(string.IsNullOrEmpty(installLocation))
                {
                    hkeyProgam = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(strKey);
                    installLocation = GetProgramPathFromAppRegistryPath(hkeyProgam, executableName);
                }
                if(Environment.Is64BitOperatingSystem && string.IsNullOrEmpty(installLocation))
                {
                    var hkeyProgamX32 = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(strNode);
                    installLocation = GetProgramPathFromAppRegistryPath(hkeyProgamX32, executableName);
                }

                // For iexplore.exe the folder found is not used for the version; IEHelper's
                // registry value decides, and its 0.0 fallback counts as supported only if 0 is in
                // supportedMajorVersions.
                if (executableName.Equals("iexplore.exe", StringComparison.OrdinalIgnoreCase))
                {
                    installedVersion = IEHelper.RetrieveIEVersion();
                }
                else
                {
                    // If the file is missing, GetVersionInfo throws FileNotFoundException, so the
                    // catch logs it, installedVersion stays null and versionIsSupported false,
                    // while installLocation keeps the folder found.
                    var fileInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.IO.Path.Combine(installLocation, executableName));
                    installedVersion = new System.Version(fileInfo.FileMajorPart, fileInfo.FileMinorPart, fileInfo.FileBuildPart, fileInfo.FilePrivatePart);
                }
                // Only Major is compared: 11.0.19041.1 with supportedMajorVersions {10, 11} gives
                // true, 9.0 gives false.
                versionIsSupported = supportedMajorVersions.Contains(installedVersion.Major);
            }
            catch (Exception ex)
            {
                ServiceInterface.WriteToLog(ex.ToString());
                return;
            }
        }

        /// <summary>
        /// Returns the install location of a product, determined from a product registry path
        /// </summary>
        /// <param name="rk"></param>
        /// <param name="executableNameToSearch"></param>
        /// <returns></returns>
        private static string GetProgramPathFromAppRegistryPath(RegistryKey rk, string executableNameToSearch)
        {
            // A null key, from a path that does not exist, gives an empty string, which the caller
            // reads as not found.
            if (rk == null) 
                return string.Empty;

            foreach (var sk in rk.GetSubKeyNames())
            {
                // An exception while opening or reading one subkey is swallowed and the scan moves
                // on to the next name.
                try
                {
                    // Names are compared ignoring case; a matching subkey without a Path value, or
                    // with an empty one, is passed over rather than ending the search.
                    if (!sk.Equals(executableNameToSearch, StringComparison.InvariantCultureIgnoreCase))
                        continue;
                    var progKey = rk.OpenSubKey(sk);
                    if (progKey == null)
                        continue;

                    var installLocation = progKey.GetValue("Path")?.ToString();

                    // Is there a install location found ?
                    if (string.IsNullOrEmpty(installLocation))
                        continue;

                    //Trim("For Example" 'C:\Program Files\EMC NetWorker\nsr;)
                    installLocation = installLocation.Trim(';');
                    return installLocation;
                }
                catch (Exception)
                {
                    // ignored
                }
            }
            return string.Empty;
        }
        
        /// <summary>
        /// Retrieves the install location and version info for a certain product
        /// </summary>
        /// <param name="productName"></param>
        /// <param name="supportedMajorVersions"></param>
        /// <param name="publisher"></param>
        /// <param name="installLocation"></param>
        /// <param name="installedVersion"></param>
        /// <param name="versionIsSupported"></param>
        public static void RetrieveProductInstallPathFromRegistry(
            string productName, ICollection<int> supportedMajorVersions, string publisher, 
            out string installLocation, out System.Version installedVersion, out bool versionIsSupported)
        {
            // Reset so an early exit returns empty, null and false; the empty catch at the end
            // swallows any exception without logging, keeping whatever was merged by then.
            installLocation = string.Empty;
            versionIsSupported = false;
            installedVersion = null;

            try
            {
                const string productListRegKeyName = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                const string productListRegKeyNode = @"SOFTWARE\WoW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
                // The HKLM result is written straight into the outs; each later round merges into
                // them.
                GetProgramInfosFromRegistryPath(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(productListRegKeyName), productName, supportedMajorVersions, publisher, out installLocation, out installedVersion, out versionIsSupported);

                // find the wanted application in both 
                // install directories and version info
                if (System.Environment.Is64BitOperatingSystem && (string.IsNullOrEmpty(installLocation) || !versionIsSupported))
                {
                    // Merge rule, repeated for each later round: a supported hit replaces the
                    // location and sets supported; otherwise a new location fills only an empty
                    // one; any version with Major above 0 replaces installedVersion even when the
                    // location is kept, so the two can come from different entries. With supported
                    // {10}, HKLM giving C:\A 9.0 and this round giving C:\B 10.0, the result is
                    // C:\B, 10.0, true.
                    GetProgramInfosFromRegistryPath(Microsoft.Win32.Registry.LocalMachine.OpenSubKey(productListRegKeyNode), productName, supportedMajorVersions, publisher, out var installLocationTemp, out var installedVersionTemp, out var versionIsSupportedTemp);
                    if (versionIsSupportedTemp)
                    {
                        installLocation = installLocationTemp;
                        versionIsSupported = true;
                    }
                    else if (string.IsNullOrEmpty(installLocation) && !string.IsNullOrEmpty(installLocationTemp))
                    {
                        installLocation = installLocationTemp;
                    }
                    if (installedVersionTemp != null && installedVersionTemp.Major > 0)
                    {
                        installedVersion = installedVersionTemp;
                    }
                }

                //if install location is still not found or not supported version -> do another round in other directory
                if (string.IsNullOrEmpty(installLocation) || !versionIsSupported)
                {
                    // Runs on 32-bit Windows too; skipped once a location is set and its version
                    // is supported.
                    GetProgramInfosFromRegistryPath(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(productListRegKeyName), 
                        productName, supportedMajorVersions, publisher, 
                        out var installLocationTemp, out var installedVersionTemp, out var versionIsSupportedTemp);
                    if (versionIsSupportedTemp)
                    {
                        installLocation = installLocationTemp;
                        versionIsSupported = true;
                    }
                    else if (string.IsNullOrEmpty(installLocation) && !string.IsNullOrEmpty(installLocationTemp))
                    {
                        installLocation = installLocationTemp;
                    }

                    if (installedVersionTemp != null && installedVersionTemp.Major > 0)
                    {
                        installedVersion = installedVersionTemp;
                    }
                }

                //if still not found try once more in another directory
                if (Environment.Is64BitOperatingSystem)
                {
                    if (string.IsNullOrEmpty(installLocation) || !versionIsSupported)
                    {
                        GetProgramInfosFromRegistryPath(Microsoft.Win32.Registry.CurrentUser.OpenSubKey(productListRegKeyNode), 
                            productName, supportedMajorVersions, publisher, 
                            out var installLocationTemp, out var installedVersionTemp, out var versionIsSupportedTemp);
                        if (versionIsSupportedTemp)
                        {
                            installLocation = installLocationTemp;
                            versionIsSupported = true;
                        }
                        else if (string.IsNullOrEmpty(installLocation) && !string.IsNullOrEmpty(installLocationTemp))
                        {
                            installLocation = installLocationTemp;
                        }

                        if (installedVersionTemp != null && installedVersionTemp.Major > 0)
                        {
                            installedVersion = installedVersionTemp;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the install location and version info for a product, determined from a product registry path
        /// </summary>
        /// <param name="rk"></param>
        /// <param name="productNameToSearch"></param>
        /// <param name="supportedMajorVersions"></param>
        /// <param name="publisherToSearch"></param>
        /// <param name="installLocation"></param>
        /// <param name="installedVersion"></param>
        /// <param name="versionIsSupported"></param>
        private static void GetProgramInfosFromRegistryPath(
            RegistryKey rk, string productNameToSearch, ICollection<int> supportedMajorVersions, string publisherToSearch, 
            out string installLocation, out System.Version installedVersion, out bool versionIsSupported)
        {
            // Starts from empty, null and false, which is also the result for a null key or when
            // no entry matches.
            installLocation = string.Empty;
            versionIsSupported = false;
            installedVersion = null;

            if (rk == null)
                return;

            // Each subkey is one candidate; one that fails to open, lacks a required value name,
            // has a DisplayVersion that System.Version cannot parse, or throws while being read,
            // is skipped.
            foreach (var sk in rk.GetSubKeyNames())
            {
                try
                {
                    var progKey = rk.OpenSubKey(sk);

                    if (progKey == null)
                        continue;

                    var validKey = ValidateProductRegistryKey(progKey);
                    if (!validKey)
                        continue;

                    var displayName = progKey.GetValue("DisplayName")?.ToString();
                    // Non-breaking spaces (U+00A0) become plain spaces so the name compares equal
                    // to one written with ordinary spaces.
                    displayName = displayName?.Replace("\u00A0", " ");
	

                    System.Version displayVersion = null;
                    try
                    {
                        // Parsing needs two to four numeric parts: 124.0.6367.91 parses, while 7
                        // or 1.0 beta throws and the entry is skipped.
                        displayVersion = new System.Version(progKey.GetValue("DisplayVersion").ToString());
                    }
                    catch
                    {
                        continue;
                    }

                    var progInstallLocation = progKey.GetValue("InstallLocation")?.ToString();
                    var publisher = progKey.GetValue("Publisher")?.ToString();

                    // ValidateProductRegistryKey only checks that InstallLocation exists, so it
                    // may be empty or blank here; for a DisplayName containing this browser name a
                    // fixed folder is used instead.
                    if(displayName?.Contains("Google Chrome") == true && string.IsNullOrWhiteSpace(progInstallLocation))
                    {
                        progInstallLocation = @"C:\Program Files\Google\Chrome\Application";
                    }

                    // preparing variables for decision 
                    var searchTermHasWildchars = productNameToSearch.Contains("%");
                    // first check if the App that we are looking for is installed
                    var appIsInstalled = !searchTermHasWildchars && displayName == productNameToSearch;
                    // if name contains "%" then check if it contains application name w/o "%"
                    var appIsInstalledWithWildchars = 
                        searchTermHasWildchars && 
                        (displayName?.Contains(productNameToSearch.Replace("%", "")) ?? false);

                    // then check if the right publisher of this App is found 
                    var correctProgramFound = publisher?.Contains(publisherToSearch);
                    // When both are true then we got our wanted App info infos
                    if ((appIsInstalled | appIsInstalledWithWildchars) & (correctProgramFound ?? false))
                    {
                        // A match needs the name test and a Publisher containing
                        // publisherToSearch; a missing Publisher fails. With % in the search name,
                        // every % is removed and DisplayName must contain the rest, so %Viewer
                        // matches Photo Viewer 2; without %, DisplayName must equal it exactly,
                        // case included.
                        installedVersion = displayVersion;
                        // A supported version ends the scan; an unsupported match is recorded and
                        // the scan goes on, so a later match overwrites it and, with none
                        // supported, the last matching entry is returned.
                        if (supportedMajorVersions.Contains(installedVersion.Major))
                        {
                            installLocation = progInstallLocation;
                            versionIsSupported = true;
                            break;
                        }

                        installLocation = progInstallLocation;
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Requires the value names DisplayName, DisplayVersion and InstallLocation, compared
        /// case-sensitively by Array.Find; their contents are not checked, so empty values pass.
        /// </summary>
        private static bool ValidateProductRegistryKey(RegistryKey rk)
        {
            if (rk == null)
                return false;

            // is there a name given ?
            if (Array.Find(rk.GetValueNames(), q => q.Equals("DisplayName")) == null)
                return false;

            // is there a version number given ?
            if(Array.Find(rk.GetValueNames(), q => q.Equals("DisplayVersion")) == null)
                return false;

            // is there a install location given ?
            if (Array.Find(rk.GetValueNames(), q => q.Equals("InstallLocation")) == null)
                return false;

            return true;
        }
    }
}
