namespace QUALERIO.Function.Xml {
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Xml.Serialization;

    /// <remarks/>
    [GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [Serializable()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="http://schemas.example/AnalyserStatusLimits.xsd")]
    public class AnalyserStatusLimit {
        
        private long foundInternetFilesThresholdField;
        
        private long foundWindowsFilesThresholdField;
        
        private long foundNotProperlyDeletedFilesThresholdField;
        
        private int timeThresholdField;
        
        /// <remarks/>
        public long FoundInternetFilesThreshold {
            get {
                return this.foundInternetFilesThresholdField;
            }
            set {
                this.foundInternetFilesThresholdField = value;
            }
        }
        
        #region Public Properties
        /// <remarks/>
        public long FoundWindowsFilesThreshold {
            get {
                return this.foundWindowsFilesThresholdField;
            }
            set {
                this.foundWindowsFilesThresholdField = value;
            }
        }
        #endregion

        /// <remarks/>
        public long FoundNotProperlyDeletedFilesThreshold {
            get {
                return this.foundNotProperlyDeletedFilesThresholdField;
            }
            set {
                this.foundNotProperlyDeletedFilesThresholdField = value;
            }
        }
        
        /// <remarks/>
        public int TimeThreshold {
            get {
                return this.timeThresholdField;
            }
            set {
                this.timeThresholdField = value;
            }
        }
    }
}
