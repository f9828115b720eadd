namespace QUALERIO.Function.Xml {
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Xml.Serialization;

    /// <remarks/>
    [GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [Serializable()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="http://schemas.example/")]
    public class XmlAnalyserReportTask {
        
        private string nameField;
        
        private XmlAnalyserReportTaskType xmlAnalyserReportTaskTypeField;
        
        private string[] XMLAnalyserReportObjectField;
        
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
        public XmlAnalyserReportTaskType XmlAnalyserReportTaskType {
            get {
                return this.xmlAnalyserReportTaskTypeField;
            }
            set {
                this.xmlAnalyserReportTaskTypeField = value;
            }
        }
        
        /// <remarks/>
        [XmlElementAttribute("XMLAnalyserReportObject")]
        public string[] XMLAnalyserReportObject {
            get {
                return this.XMLAnalyserReportObjectField;
            }
            set {
                this.XMLAnalyserReportObjectField = value;
            }
        }
    }
}
