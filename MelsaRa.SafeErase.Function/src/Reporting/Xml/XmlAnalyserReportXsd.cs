namespace MelsaRa.SafeErase.Function.Reporting.Xml
{
    #region Report

    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.vendor.example/")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace="http://www.vendor.example/", IsNullable=false)]
    public partial class XmlAnalyserReport
    {
        
        private string productVersionField;
        
        private string usernameField;
        
        private string deleteMethodField;
        
        private string deleteMethodBriefDescriptionField;
        
        private string analyzeOnlyWarningField;
        
        private string startTimeField;
        
        private string endTimeField;
        
        private XmlAnalyserReportStatus statusField;
        
        private string productNameField;
        
        private XmlAnalyserReportTask[] xmlAnalyserReportTaskField;
        
        private string statusStringField;

        private bool showLocationAndSignatureField;
        
        private string computerNameField;

        private string additionalErrorMessageField;
        
        public string ProductVersion
        {
            get
            {
                return this.productVersionField;
            }
            set
            {
                this.productVersionField = value;
            }
        }
        
        public string Username
        {
            get
            {
                return this.usernameField;
            }
            set
            {
                this.usernameField = value;
            }
        }
        
        public string DeleteMethod
        {
            get
            {
                return this.deleteMethodField;
            }
            set
            {
                this.deleteMethodField = value;
            }
        }
        
        public string DeleteMethodBriefDescription
        {
            get
            {
                return this.deleteMethodBriefDescriptionField;
            }
            set
            {
                this.deleteMethodBriefDescriptionField = value;
            }
        }
        
        public string AnalyzeOnlyWarning
        {
            get
            {
                return this.analyzeOnlyWarningField;
            }
            set
            {
                this.analyzeOnlyWarningField = value;
            }
        }
        
        public string StartTime
        {
            get
            {
                return this.startTimeField;
            }
            set
            {
                this.startTimeField = value;
            }
        }
        
        public string EndTime
        {
            get
            {
                return this.endTimeField;
            }
            set
            {
                this.endTimeField = value;
            }
        }
        
        public XmlAnalyserReportStatus Status
        {
            get
            {
                return this.statusField;
            }
            set
            {
                this.statusField = value;
            }
        }

        public string ProductName
        {
            get
            {
                return this.productNameField;
            }
            set
            {
                this.productNameField = value;
            }
        }
        
        [System.Xml.Serialization.XmlElementAttribute("XmlAnalyserReportTask")]
        public XmlAnalyserReportTask[] XmlAnalyserReportTask
        {
            get
            {
                return this.xmlAnalyserReportTaskField;
            }
            set
            {
                this.xmlAnalyserReportTaskField = value;
            }
        }
        
        public string StatusString
        {
            get
            {
                return this.statusStringField;
            }
            set
            {
                this.statusStringField = value;
            }
        }

        public bool ShowLocationAndSignature
        {
            get
            {
                return this.showLocationAndSignatureField;
            }
            set
            {
                this.showLocationAndSignatureField = value;
            }
        }

        public string ComputerName
        {
            get
            {
                return this.computerNameField;
            }
            set
            {
                this.computerNameField = value;
            }
        }

        public string AdditionalErrorMessage
        {
            get
            {
                return this.additionalErrorMessageField;
            }
            set
            {
                this.additionalErrorMessageField = value;
            }
        }
    }

    #endregion
}
