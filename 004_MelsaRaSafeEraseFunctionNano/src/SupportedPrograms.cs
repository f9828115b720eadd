namespace MelsaRa.SafeErase.FunctionNano {
    using System;
    using System.Xml.Serialization;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Management;
    using System.Threading;
    using System.Globalization;
    using System.Xml;
    using System.Xml.Linq;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/XmlPrograms.xsd")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://tempuri.org/XmlPrograms.xsd", IsNullable=false)]
    public class XmlPrograms {
        
        private XmlProgram[] xmlProgramField;
        private const string ProgramInstallPathXmlTag = "%PROGRAMINSTALLPATH%";
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("XmlProgram")]
        public XmlProgram[] XmlProgram {
            get {
                return this.xmlProgramField;
            }
            set {
                this.xmlProgramField = value;
            }
        }
        /// <summary>
        /// Tags which are already known
        /// </summary>
        public static Dictionary<string, string> BasicKnownXmlTags {
            get {
                return new Dictionary<string, string>()
                {
                    { "%COOKIES%", Environment.GetFolderPath(Environment.SpecialFolder.Cookies) },
                    { "%FAVORITES%", Environment.GetFolderPath(Environment.SpecialFolder.Favorites) },
                    { "%INTERNETCACHE%", Environment.GetFolderPath(Environment.SpecialFolder.InternetCache) },
                    { "%HISTORY%", Environment.GetFolderPath(Environment.SpecialFolder.History) },
                    { "%APPDATA%", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) },
                    { "%LOCALAPPDATA%", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) },
                    { "%LOCALAPPDATALOW%", GetLocalLow() },
                    { "%USERPROFILE%", Environment.GetEnvironmentVariable("USERPROFILE") },
                };
            }
        }

        private static string GetLocalLow() {
            try {
                return Path.Combine(Directory.GetParent(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)).FullName, "LocalLow");
            }
            catch (Exception) {
                return string.Empty;
            }
        }

        /// <summary>
        /// Replace all known xml tags with physical path.
        /// </summary>
        /// <param name="toParse">Path containing xml tags</param>
        /// <returns>Replaced tag as string</returns>
        public static List<string> ReplaceKnownXMLTags(string toParse, XmlFileSystemObjectType targetType, string programInstallationPath, string additionalConfigFilePath) {
            var allFolder = new List<string>();

            foreach (var singleFolder in GetAllBaseFolder(toParse)) {
                    var replaced = string.Copy(singleFolder);

                    foreach (var existingKnownKey in BasicKnownXmlTags.Keys) {
                        if (replaced.Contains(existingKnownKey)) {
                            replaced = replaced.Replace(existingKnownKey, BasicKnownXmlTags[existingKnownKey]);
                        }
                    }

                    //special case for innosetup etc.
                    try {
                        replaced = ReplaceProgramInstallationPath(replaced, programInstallationPath);
                    }
                    catch (DirectoryNotFoundException) {
                        return allFolder;
                    }

                    // special case for firefox installation
                    try {
                        var profileFolders = ProgramSpecific.ReplaceFirefoxProfilePath(additionalConfigFilePath, replaced);
                        allFolder.AddRange(profileFolders);
                    }
                    catch (Exception) {
                        return allFolder;
                    }
                    // Path works further with wildcards, so we have to dig deeper
                    while (allFolder.FindIndex(FindByAsteriskOrQuestionMark) > -1) {
                        var index = allFolder.FindIndex(FindByAsteriskOrQuestionMark);

                        var pathFolder = allFolder[index];
                        allFolder.RemoveAt(index); //Überholter Pfad

                        try {
                            if (targetType == XmlFileSystemObjectType.File) {
                                allFolder.AddRange(GetFilePaths(pathFolder));
                            }
                            else {
                                if (targetType == XmlFileSystemObjectType.Folder) {
                                    allFolder.AddRange(GetDirectoies(pathFolder));
                                }
                            }
                        }
                        catch (DirectoryNotFoundException) {
                        }
                        catch (FileNotFoundException) {
                        }
                        catch (Exception e) {
                            Helper.LogException(e);
                        }
                    }
                }

            return allFolder;
        }

        private static IEnumerable<string> GetAllBaseFolder(string path) {
            List<string> result = new List<string>();

            if (path.StartsWith("%EDGECHROMIUMFOLDERS%")) {
                result.AddRange(GetAllBaseFolder(path.Replace("%EDGECHROMIUMFOLDERS%","%LOCALAPPDATA%\\Microsoft\\Edge Beta")));
                result.AddRange(GetAllBaseFolder(path.Replace("%EDGECHROMIUMFOLDERS%", "%LOCALAPPDATA%\\Microsoft\\Edge")));

                return result;
            }

            if (path.StartsWith("%EDGEUSERFOLDERS%")) {
                return GetAllBaseFolder(path.Replace("%EDGEUSERFOLDERS%", "%EDGEFOLDERS%\\User\\Default"));
            }

            if (path.StartsWith("%EDGEFOLDERS%")) {
                result.AddRange(GetAllBaseFolder(path.Replace("%EDGEFOLDERS%", "%LOCALAPPDATA%\\Packages\\Microsoft.MicrosoftEdge_?????????????\\AC")));
                result.AddRange(GetAllBaseFolder(path.Replace("%EDGEFOLDERS%", "%LOCALAPPDATA%\\Packages\\Microsoft.MicrosoftEdge_?????????????\\AC\\MicrosoftEdge")));
                result.AddRange(GetAllBaseFolder(path.Replace("%EDGEFOLDERS%", "%LOCALAPPDATA%\\Packages\\Microsoft.MicrosoftEdge_?????????????\\AC\\#!???")));
                result.AddRange(GetAllBaseFolder(path.Replace("%EDGEFOLDERS%", "%LOCALAPPDATA%\\Packages\\Microsoft.MicrosoftEdge_?????????????\\AC\\#!???\\MicrosoftEdge")));
                return result;
            }

            if (path.StartsWith("%IEFOLDERS%")) {
                result.AddRange(GetAllBaseFolder(path.Replace("%IEFOLDERS%", "%ALLAPPDATA%\\Microsoft\\Windows")));
                result.AddRange(GetAllBaseFolder(path.Replace("%IEFOLDERS%", "%ALLAPPDATA%\\Microsoft\\Internet Explorer")));
                result.AddRange(GetAllBaseFolder(path.Replace("%IEFOLDERS%", "%ALLAPPDATA%\\Packages\\windows_ie_ac_001\\AC")));
                result.AddRange(GetAllBaseFolder(path.Replace("%IEFOLDERS%", "%ALLAPPDATA%\\Packages\\windows_ie_ac_001\\AC\\Microsoft\\Internet Explorer")));
                return result;
            }

            if (path.StartsWith("%GOOGLECHROMEFOLDERS%")) {
                result.AddRange(GetAllBaseFolder(path.Replace("%GOOGLECHROMEFOLDERS%", "%LOCALAPPDATA%\\Google\\Chrome")));
                result.AddRange(GetAllBaseFolder(path.Replace("%GOOGLECHROMEFOLDERS%", "%LOCALAPPDATA%\\Google\\Chrome Beta")));
                return result;
            }

            if (path.StartsWith("%ALLAPPDATA%")) {
                result.AddRange(GetAllBaseFolder(path.Replace("%ALLAPPDATA%", "%APPDATA%")));
                result.AddRange(GetAllBaseFolder(path.Replace("%ALLAPPDATA%", "%LOCALAPPDATA%")));
                result.AddRange(GetAllBaseFolder(path.Replace("%ALLAPPDATA%", "%LOCALAPPDATALOW%")));
                return result;
            }

            result.Add(path);
            return result;
            
        }

        private static IEnumerable<string> GetDirectoies_Internal(string basePath, IList<string> pathSplit, int index) {
            var split = pathSplit[index];
            var nextIndex = index + 1;

            if (pathSplit.Count - 1 == index) {
                if (!split.Contains("*") && !split.Contains("?")) {
                    return Directory.Exists(Path.Combine(basePath, split)) ? new List<string> { Path.Combine(basePath, split) } : new List<string>();
                }
                else {
                    var result = new List<string>();
                    foreach (var cU in Directory.GetDirectories(basePath, split, SearchOption.TopDirectoryOnly)) {
                        result.Add(cU);
                    }
                    return result;
                }
            }

            if (!split.Contains("*") && !split.Contains("?")) {
                return GetDirectoies_Internal(Path.Combine(basePath, split + Path.DirectorySeparatorChar), pathSplit, nextIndex);
            }
            else {
                var result = new List<string>();
                foreach (var dir in Directory.GetDirectories(basePath, split, SearchOption.TopDirectoryOnly)) {
                    result.AddRange(GetDirectoies_Internal(dir, pathSplit, nextIndex));
                }
                return result;
            }
        }

        public static IEnumerable<string> GetDirectoies(string path) {
            if (!path.Contains("*") && !path.Contains("?")) {
                return Directory.Exists(path) ? new List<string> { path } : new List<string>();
            }

            return GetDirectoies_Internal(string.Empty, path.Split(Path.DirectorySeparatorChar), 0);
        }

        public static IEnumerable<string> GetFilePaths(string path) {
            var result = new List<string>();

            if (!path.Contains("*") && !path.Contains("?")) {
                if (!File.Exists(path)) {
                    result.Add(path);
                }

                return result;
            }

            var lastDirectorySeperator = path.LastIndexOf(Path.DirectorySeparatorChar);
            var subPath = path.Substring(0, lastDirectorySeperator);
            var filePath = path.Substring(lastDirectorySeperator + 1, path.Length - (lastDirectorySeperator + 1));

            if (!subPath.Contains("*") && !subPath.Contains("?") && Directory.Exists(subPath)) {
                foreach (var foundFile in Directory.GetFiles(subPath, filePath)) {
                    if (File.Exists(foundFile)) {
                        result.Add(foundFile);
                    }
                }

                return result;
            }

            var filePathWildCard = filePath.Contains("*") || filePath.Contains("?");
            foreach (var foundSubFolder in GetDirectoies(subPath)) {
                if (filePathWildCard) {
                    try {
                        foreach (var foundFile in Directory.GetFiles(foundSubFolder, filePath)) {
                            if (File.Exists(foundFile)) {
                                result.Add(foundFile);
                            }
                        }
                    }
                    catch (FileNotFoundException) {
                        continue;
                    }
                    catch (DirectoryNotFoundException) {
                        continue;
                    }
                    catch (Exception e) {
                        Helper.LogException(e);
                        continue;
                    }
                }
                else {
                    path = Path.Combine(foundSubFolder, filePath);
                    if (File.Exists(path)) {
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
        private static string ReplaceProgramInstallationPath(string whereToReplace, string programInstallationPath) {
            if (!whereToReplace.Contains(ProgramInstallPathXmlTag)) {
                return whereToReplace;
            }

            if (!string.IsNullOrEmpty(programInstallationPath)) {
                return whereToReplace.Replace(ProgramInstallPathXmlTag, Path.GetDirectoryName(programInstallationPath));
            }
            throw new DirectoryNotFoundException("ProgramNotFound");
        }

        private static string LoadSupportedProgramsFromResources() {
            using (var programStream = Assembly.GetCallingAssembly().GetManifestResourceStream("MelsaRa.SafeErase.FunctionNano.Xml.SupportedPrograms.xml")) {
                var streamReader = new StreamReader(programStream);
                return streamReader.ReadToEnd();
            }
        }

        public static List<BaseTask> ToTaskList() {
            var allXmlProgramms = GetAllXmlPrograms(LoadSupportedProgramsFromResources());
            var result = new List<BaseTask>();

            foreach (var program in allXmlProgramms.XmlProgram) {
                string programInstallLocation = null;
                var programIsInstalled = false;
                Version programVersion = null;
                string programNameWithDependingVersionNumber = null;
                string resultAppDirectory = null;
                var isBeta = false;
                var isBetaEdge = false;
                if (program.ExecutableName.ToUpper().Contains("CHROME")) {
                    var searchPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Google";
                    isBeta = (searchPath + "\\Chrome Beta").ToLower().Contains(searchPath.ToLower());
                    var searchpath_x86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\Google";
                    isBetaEdge = (searchpath_x86 + "\\Chrome Beta").ToLower().Contains(searchpath_x86.ToLower());
                }
                else {
                    var searchPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\Microsoft";
                    isBeta = (searchPath + "\\Edge Beta").ToLower().Contains(searchPath.ToLower());
                    var searchpath_x86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) + "\\Microsoft";
                    isBetaEdge = (searchpath_x86 + "\\Edge Beta").ToLower().Contains(searchpath_x86.ToLower());
                }
                var IsBetaEdgeExecutable = false;
                foreach (var executableName in program.ExecutableNames) {
                    if (executableName.ToUpper().Contains(Config.GlobalsBrowser.BrowserBetaTag) && (isBeta || isBetaEdge)) {
                        GetProgramInstallationFolder(program.UninstallRegistryName + " Beta", executableName, program.MajorVersionNumber, program.UninstallRegistryPublisher, out resultAppDirectory, out programVersion, out programIsInstalled);
                    }
                    else if (executableName.ToUpper().Contains(Config.GlobalsBrowser.BrowserMicrosoftEdgeBetaExecutable) && (isBeta || isBetaEdge)) {
                        if(!IsBetaEdgeExecutable) { 
                            GetProgramInstallationFolder(program.UninstallRegistryName, executableName, program.MajorVersionNumber, program.UninstallRegistryPublisher, out resultAppDirectory, out programVersion, out programIsInstalled);
                            IsBetaEdgeExecutable = true;
                        } else { 
                            GetProgramInstallationFolder(program.UninstallRegistryName + " Beta", executableName, program.MajorVersionNumber, program.UninstallRegistryPublisher, out resultAppDirectory, out programVersion, out programIsInstalled);
                        }
                    }
                    else {
                        GetProgramInstallationFolder(program.UninstallRegistryName, executableName, program.MajorVersionNumber, program.UninstallRegistryPublisher, out resultAppDirectory, out programVersion, out programIsInstalled);
                    }

                    if (programIsInstalled && executableName.ToUpper().Contains(Config.GlobalsBrowser.BrowserMicrosoftEdgeExecutable)) {
                        programNameWithDependingVersionNumber = string.Format(BrowserTexts.BrowserNameVersionTemplate, BrowserTexts.BrowserEdgeName, programVersion);
                        programInstallLocation = resultAppDirectory;
                    }
                    else if (programIsInstalled && executableName.ToUpper().Contains(Config.GlobalsBrowser.BrowserInternetExplorerExecutable)) {
                        if (string.IsNullOrEmpty(programNameWithDependingVersionNumber)) {
                            programNameWithDependingVersionNumber = string.Format(BrowserTexts.BrowserNameVersionTemplate, BrowserTexts.BrowserInternetExplorerName, programVersion);
                        } else {
                            programNameWithDependingVersionNumber = string.Format(BrowserTexts.BrowserNameVersionAddTemplate, programNameWithDependingVersionNumber, string.Format(BrowserTexts.BrowserNameVersionTemplate, BrowserTexts.BrowserInternetExplorerName, programVersion));
                        }
                        programInstallLocation = resultAppDirectory;
                    }
                    else if (programIsInstalled && executableName.ToUpper().Contains(Config.GlobalsBrowser.BrowserMicrosoftEdgeBetaExecutable) && resultAppDirectory?.ToUpper().Contains(Config.GlobalsBrowser.BrowserBetaTag) == true) {
                        if (string.IsNullOrEmpty(programNameWithDependingVersionNumber)) {
                            programNameWithDependingVersionNumber = string.Format(BrowserTexts.BrowserNameVersionTemplate, BrowserTexts.BrowserEdgeBetaName, programVersion);
                        }
                        else {
                            programNameWithDependingVersionNumber = string.Format(BrowserTexts.BrowserNameVersionAddTemplate, programNameWithDependingVersionNumber, string.Format(BrowserTexts.BrowserNameVersionTemplate, BrowserTexts.BrowserEdgeBetaName, programVersion));
                        }
                        programInstallLocation = resultAppDirectory;
                    }
                    else if (programIsInstalled && executableName.ToUpper().Contains(Config.GlobalsBrowser.BrowserMicrosoftEdgeBetaExecutable)) {
                        if (string.IsNullOrEmpty(programNameWithDependingVersionNumber)) {
                            programNameWithDependingVersionNumber = string.Format(BrowserTexts.BrowserNameVersionTemplate, BrowserTexts.BrowserEdgeName, programVersion);
                        } else {
                            programNameWithDependingVersionNumber = string.Format(BrowserTexts.BrowserNameVersionAddTemplate, programNameWithDependingVersionNumber, string.Format(BrowserTexts.BrowserNameVersionTemplate, BrowserTexts.BrowserEdgeName, programVersion));
                        }
                        programInstallLocation = resultAppDirectory;
                    }

                    if (programIsInstalled && executableName.ToUpper().Contains(Config.GlobalsBrowser.BrowserGoogleChromeExecutable)) {
                        programNameWithDependingVersionNumber = string.Format(BrowserTexts.BrowserNameVersionTemplate, BrowserTexts.BrowserChromeName, programVersion);
                        programInstallLocation = resultAppDirectory;
                    }
                    else if (programIsInstalled && executableName.ToUpper().Contains(Config.GlobalsBrowser.BrowserGoogleChromeBetaExecutable)) {
                        if (string.IsNullOrEmpty(programNameWithDependingVersionNumber)) {
                            programNameWithDependingVersionNumber = string.Format(BrowserTexts.BrowserNameVersionTemplate, BrowserTexts.BrowserChromeBetaName, programVersion);
                        } else {
                            programNameWithDependingVersionNumber = string.Format(BrowserTexts.BrowserNameVersionAddTemplate, programNameWithDependingVersionNumber, string.Format(BrowserTexts.BrowserNameVersionTemplate, BrowserTexts.BrowserChromeBetaName, programVersion));;
                        }
                        programInstallLocation = resultAppDirectory;
                    }

                    if (programIsInstalled && executableName.ToUpper().Contains(Config.GlobalsBrowser.BrowserMozillaFirefoxExecutable)) {
                        programNameWithDependingVersionNumber = string.Format(BrowserTexts.BrowserNameVersionTemplate, BrowserTexts.BrowserFirefoxName, programVersion);
                        programInstallLocation = resultAppDirectory;
                    }
                }

                if (!string.IsNullOrEmpty(programNameWithDependingVersionNumber)) {
                    program.Name = programNameWithDependingVersionNumber;
                    programVersion = null;
                    programIsInstalled = true;
                    resultAppDirectory = programInstallLocation;
                }

                foreach (var task in program.XmlTask) {
                    var xmlTask = new BaseTask() {
                        ProgramName = program.Name,
                        Id = new Guid(task.id),
                        Name = GetPropertytByUiCulture(task.Name),
                        NameForAnalyser = GetPropertytByUiCulture(task.NameForAnalyser),
                        Description = GetPropertytByUiCulture(task.Description),
                        InstalledProgramMajorVersionIsSupported = programIsInstalled,
                        Enabled = programIsInstalled,
                        InstalledVersion = programVersion
                    };

                    try {
                        xmlTask.IgnoreId = (BaseTask.IgnoreID)task.IgnoreId;
                    }
                    catch (Exception) {
                        xmlTask.IgnoreId = BaseTask.IgnoreID.Default;
                    }

                    xmlTask.AdditionalConfigFile = program.AdditionalConfigFile;
                    xmlTask.ProgramInstallationFolder = resultAppDirectory;

                    if (task.ObjectsToDelete != null) {
                        var objectsToDelete = xmlTask.ReplaceKnownXMLTags(task.ObjectsToDelete);
                        xmlTask.PredefinedFileSystemObjects?.AddRange(objectsToDelete);
                    }

                    var sqLiteObjectsToModify = new List<XmlSqLiteToModifyObject>();
                    if (task.SqLiteToModify != null) {
                        foreach (var objectToModify in task.SqLiteToModify) {
                            foreach (var path in ReplaceKnownXMLTags(objectToModify.Path, XmlFileSystemObjectType.File, xmlTask.ProgramInstallationFolder, xmlTask.AdditionalConfigFile)) {
                                sqLiteObjectsToModify.Add(new XmlSqLiteToModifyObject {
                                    Path = path,
                                    Script = objectToModify.Script
                                });
                            }
                        }

                        xmlTask.SqLiteModifikationObjects = sqLiteObjectsToModify;
                    }

                    xmlTask.ProcessNames = new List<string>(program.ProcessName.Split(';'));
                    xmlTask.UninstallRegistryName = program.UninstallRegistryName;
                    xmlTask.UninstallRegistryPublisher = program.UninstallRegistryPublisher;
                    xmlTask.OnlyShowIfInstalled = program.OnlyShowIfInstalled;
                    xmlTask.InternetFileType = task.InternetFileType;

                    //Because we want to check this by filesystem specific class, e.g. FileSystem, NoneNTFS, NTFSWithBackupTask
                    xmlTask.AllDeletableObjectsContainedOnSameDisk = xmlTask.AllDeletableObjectsContainedOnSameDisk;

                    if ((xmlTask.ProgramIsInstalled || !xmlTask.OnlyShowIfInstalled)) {
                        BaseTask.AllTasks.Add(xmlTask.Id, xmlTask);
                        result.Add(xmlTask);
                    }
                }
            }

            return result;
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
        internal static void GetProgramInstallationFolder(string name, string executableName, int[] majorVersionNumbers, string uninstallRegistryPublisher, out string installLocation, out Version installedVersion, out bool versionIsSupported) {
            installLocation = string.Empty;
            versionIsSupported = false;
            installedVersion = null;

            ServiceInterface.WriteToLog("GetProgramInstallationFolder");
            // Installed and version supported?
            var windowsVersion = FileVersionInfo.GetVersionInfo(Path.Combine(Environment.SystemDirectory, "ntdll.dll"));

            if (executableName.ToUpper().Contains(Config.GlobalsBrowser.BrowserMicrosoftEdgeExecutable)) {
                if (windowsVersion.ProductMajorPart == 10) {
                    ServiceInterface.WriteToLog("windowsVersion.ProductMajorPart == 10");
                }

                if (File.Exists(@"C:\Windows\SystemApps\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\MICROSOFTEDGE.EXE")) {
                    ServiceInterface.WriteToLog("File.Exists(MICROSOFTEDGE.EXE)");
                }

                if(File.Exists(@"C:\Windows\SystemApps\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AppxManifest.xml")) {
                    ServiceInterface.WriteToLog("File.Exists(AppxManifest.xml)");
                }

                if (windowsVersion.ProductMajorPart == 10 && File.Exists(@"C:\Windows\SystemApps\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\MICROSOFTEDGE.EXE") && File.Exists(@"C:\Windows\SystemApps\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AppxManifest.xml")) {
                    var manifest = XElement.Parse(File.ReadAllText(@"C:\Windows\SystemApps\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AppxManifest.xml"));
                    installedVersion = new Version(XElement.Parse(manifest.FirstNode.ToString()).Attributes().First(q => q.Name == "Version").Value);
                    ServiceInterface.WriteToLog("installedVersion = " + installedVersion?.ToString());
                    installLocation = @"C:\Windows\SystemApps\Microsoft.MicrosoftEdge_8wekyb3d8bbwe";

                    if (majorVersionNumbers.Contains(installedVersion.Major)) {
                        versionIsSupported = true;
                        ServiceInterface.WriteToLog("versionIsSupported");
                    }
                }
            }
            else if (executableName.ToUpper().Contains(Config.GlobalsBrowser.BrowserInternetExplorerExecutable)) {
                RegistryHelper.RetrieveAppInfosViaExecutableName(Config.GlobalsBrowser.BrowserInternetExplorerExecutable, new List<int>(majorVersionNumbers), out installLocation, out installedVersion, out versionIsSupported);
            }
            else if (!string.IsNullOrEmpty(uninstallRegistryPublisher)) {
                RegistryHelper.RetrieveProductInstallPathFromRegistry(name, new List<int>(majorVersionNumbers), uninstallRegistryPublisher, out installLocation, out installedVersion, out versionIsSupported);
            }
        }

        /// <summary>
        /// Deserialize Xml File
        /// </summary>
        /// <param name="xmlData">XML string you can load from a file (File.ReadAllText("./test.xml")) or from any other source</param>
        private static XmlPrograms GetAllXmlPrograms(string xmlData) {

            StringReader stringReader = null;
            XmlTextReader xmlReader = null;
            try {
                var x = new XmlSerializer(typeof(XmlPrograms));
                stringReader = new StringReader(xmlData);
                xmlReader = new XmlTextReader(stringReader);
                xmlReader.XmlResolver = null;

                return (XmlPrograms)x.Deserialize(xmlReader);
            } catch (Exception ex) {
                Helper.LogException(ex);
                throw;
            }
            finally {
                if (stringReader != null) { stringReader.Close(); }
                if (xmlReader != null) { xmlReader.Close(); }
            }
        }

        private static bool FindByAsteriskOrQuestionMark(string a) {
            return a.Contains("*") || a.Contains("?");
        }

        /// <summary>
        /// Retrieve property by UICulture
        /// </summary>
        /// <param name="ofObject">object to read property wit name «UICulture.TwoLetterISOLanguageName»</param>
        /// <returns>task description or name as string</returns>
        private static string GetPropertytByUiCulture(object ofObject) {
            if (ofObject == null) {
                return string.Empty;
            }

            // Retrieve 2-Char ISO-Language-Name of the current culture
            CultureInfo uiCulture = Thread.CurrentThread.CurrentUICulture; // Language of the current user

            //could produce null reference, which is our wanted result
            var result = ofObject.GetType().InvokeMember(uiCulture.TwoLetterISOLanguageName, BindingFlags.GetProperty, null, ofObject, new object[] { });

            if (result == null) {
                return string.Empty;
            }

            return result.ToString();
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/XmlPrograms.xsd")]
    public class XmlProgram {
        private string nameField;
        private int[] majorVersionNumberField;
        private XmlTask[] xmlTaskField;
        private XmlProgramType programTypeField;
        private string processNameField;
        private string executableNameField;
        private bool onlyShowIfInstalledField;
        private string uninstallRegistryNameField;
        private string uninstallRegistryPublisherField;
        private string additionalConfigFileField;

        /// <remarks/>
        public string Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("MajorVersionNumber")]
        public int[] MajorVersionNumber {
            get {
                return this.majorVersionNumberField;
            }
            set {
                this.majorVersionNumberField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("XmlTask")]
        public XmlTask[] XmlTask {
            get {
                return this.xmlTaskField;
            }
            set {
                this.xmlTaskField = value;
            }
        }
        
        /// <remarks/>
        public XmlProgramType ProgramType {
            get {
                return this.programTypeField;
            }
            set {
                this.programTypeField = value;
            }
        }
        
        /// <remarks/>
        public string ProcessName {
            get {
                return this.processNameField;
            }
            set {
                this.processNameField = value;
            }
        }
        
        /// <remarks/>
        public string ExecutableName {
            get {
                return this.executableNameField;
            }
            set {
                this.executableNameField = value;
            }
        }

        /// <remarks/>
        public bool OnlyShowIfInstalled {
            get {
                return this.onlyShowIfInstalledField;
            }
            set {
                this.onlyShowIfInstalledField = value;
            }
        }

        /// <remarks/>
        public string UninstallRegistryName {
            get {
                return this.uninstallRegistryNameField;
            }
            set {
                this.uninstallRegistryNameField = value;
            }
        }

        /// <remarks/>
        public string UninstallRegistryPublisher {
            get {
                return this.uninstallRegistryPublisherField;
            }
            set {
                this.uninstallRegistryPublisherField = value;
            }
        }

        public string AdditionalConfigFile {
            get {
                return this.additionalConfigFileField;
            }
            set {
                this.additionalConfigFileField = value;
            }
        }

        public List<string> ExecutableNames {
            get {
                if (this.ExecutableName != null) {
                    return new List<string>(this.ExecutableName.Split(';'));
                }

                return new List<string>();
            }
        }
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/XmlPrograms.xsd")]
    public class XmlTask {
        
        private XmlInternationalizedObject nameField;
        
        private XmlFileSystemObject[] objectsToDeleteField;
        
        private XmlSqLiteToModifyObject[] sqLiteToModifyField;
        
        private XmlInternationalizedObject descriptionField;
        
        private XmlInternationalizedObject nameForAnalyserField;
        
        private XmlInternetFileType internetFileTypeField;
        
        private string idField;
        
        private int ignoreIdField;
        
        /// <remarks/>
        public XmlInternationalizedObject Name {
            get {
                return this.nameField;
            }
            set {
                this.nameField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("ObjectsToDelete")]
        public XmlFileSystemObject[] ObjectsToDelete {
            get {
                return this.objectsToDeleteField;
            }
            set {
                this.objectsToDeleteField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("SqLiteToModify")]
        public XmlSqLiteToModifyObject[] SqLiteToModify {
            get {
                return this.sqLiteToModifyField;
            }
            set {
                this.sqLiteToModifyField = value;
            }
        }
        
        /// <remarks/>
        public XmlInternationalizedObject Description {
            get {
                return this.descriptionField;
            }
            set {
                this.descriptionField = value;
            }
        }
        
        /// <remarks/>
        public XmlInternationalizedObject NameForAnalyser {
            get {
                return this.nameForAnalyserField;
            }
            set {
                this.nameForAnalyserField = value;
            }
        }
        
        /// <remarks/>
        public XmlInternetFileType InternetFileType {
            get {
                return this.internetFileTypeField;
            }
            set {
                this.internetFileTypeField = value;
            }
        }
        
        /// <remarks/>
        public string id {
            get {
                return this.idField;
            }
            set {
                this.idField = value;
            }
        }
        
        /// <remarks/>
        public int IgnoreId {
            get {
                return this.ignoreIdField;
            }
            set {
                this.ignoreIdField = value;
            }
        }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/XmlPrograms.xsd")]
    public class XmlInternationalizedObject {
        
        private string enField;
        
        private string deField;
        
        private string frField;
        
        private string jaField;
        
        /// <remarks/>
        public string en {
            get {
                return this.enField;
            }
            set {
                this.enField = value;
            }
        }
        
        /// <remarks/>
        public string de {
            get {
                return this.deField;
            }
            set {
                this.deField = value;
            }
        }
        
        /// <remarks/>
        public string fr {
            get {
                return this.frField;
            }
            set {
                this.frField = value;
            }
        }
        
        /// <remarks/>
        public string ja {
            get {
                return this.jaField;
            }
            set {
                this.jaField = value;
            }
        }
    }
}
