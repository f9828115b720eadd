namespace MelsaRa.SafeErase.Function.Browser.Configuration.Models {
    using System;
    using System.Xml.Serialization;
    using System.Collections.Generic;
    using MelsaRa.SafeErase.Function.Browser.Configuration.EraseTargets;
    
    
    /// <summary>
    /// The supported-programs catalog (the embedded SupportedPrograms_v2.xml). Resolving its
    /// placeholders is PathResolutionService's work, finding the installed programs
    /// BrowserDiscoveryService's, and turning it into tasks TaskConversionService's.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://tempuri.org/XmlPrograms.xsd")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://tempuri.org/XmlPrograms.xsd", IsNullable=false)]
    public class XmlPrograms {
        
        private List<XmlProgram> xmlProgramField = new List<XmlProgram>();
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("XmlProgram")]
        public List<XmlProgram> Programs {
            get {
                return this.xmlProgramField;
            }
            set {
                this.xmlProgramField = value;
            }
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
        private List<XmlTask> xmlTaskField = new List<XmlTask>();
        private string processNameField;
        private string executableNameField;
        private bool onlyShowIfInstalledField;
        private string uninstallRegistryNameField;
        private string uninstallRegistryPublisherField;
        private string additionalConfigFileField;

        /// <summary>
        /// The catalog's key of the program (e.g. "Chrome"); the tasks' ProgramKey.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// The program's name without a version, used for the display name of a detected build.
        /// </summary>
        public string DisplayName { get; set; }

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
        public int[] SupportedMajorVersions {
            get {
                return this.majorVersionNumberField;
            }
            set {
                this.majorVersionNumberField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("XmlTask")]
        public List<XmlTask> Tasks {
            get {
                return this.xmlTaskField;
            }
            set {
                this.xmlTaskField = value;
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

        /// <summary>
        /// The uninstall key name of the program, where it has a fixed one.
        /// </summary>
        public string UninstallRegistryKey { get; set; }

        /// <summary>
        /// Folders (with environment variables) where the program is looked for when its uninstall
        /// entry doesn't tell.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("InstallFolder")]
        public List<string> InstallFolders { get; set; } = new List<string>();

        /// <summary>
        /// The executable looked for in the install folders; the first of ExecutableNames if unset.
        /// </summary>
        public string FallbackExecutableName {
            get {
                return this.fallbackExecutableNameField ?? (this.ExecutableNames.Count > 0 ? this.ExecutableNames[0] : null);
            }
            set {
                this.fallbackExecutableNameField = value;
            }
        }
        private string fallbackExecutableNameField;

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
        
        private List<EraseTarget> objectsToDeleteField;
        
        private List<XmlSqLiteToModifyObject> sqLiteToModifyField;
        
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
        public List<EraseTarget> EraseTargets {
            get {
                return this.objectsToDeleteField;
            }
            set {
                this.objectsToDeleteField = value;
            }
        }
        
        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("SqLiteToModify")]
        public List<XmlSqLiteToModifyObject> SqLiteToModify {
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
        
        /// <summary>
        /// The privacy category (History, Cookies, Cache, …) the Privacy screen files the task under.
        /// </summary>
        public XmlPrivacyCategory PrivacyCategory { get; set; }

        /// <remarks/>
        [System.Xml.Serialization.XmlElementAttribute("id")]
        public string Id {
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
