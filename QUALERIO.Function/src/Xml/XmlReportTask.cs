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
    public class XmlReportTask {
        
        private string nameField;
        
        private XmlReportDeletedObject[] xmlReportDeletedObjectField;
        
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
        [XmlElementAttribute("XmlReportDeletedObject")]
        public XmlReportDeletedObject[] XmlReportDeletedObject {
            get {
                return this.xmlReportDeletedObjectField;
            }
            set {
                this.xmlReportDeletedObjectField = value;
            }
        }
    }
}
