using System;
using System.Xml.Serialization;

namespace MelsaRa.SafeErase.Function.Reporting.Xml
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.vendor.example/")]
    public class XmlAnalyserReportTask
    {
        
        private string nameField;

        private XmlAnalyserReportTaskType xmlAnalyserReportTaskTypeField;
        
        private string[] XMLAnalyserReportObjectField;
        
        public string Name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }
        
        public XmlAnalyserReportTaskType XmlAnalyserReportTaskType
        {
            get
            {
                return this.xmlAnalyserReportTaskTypeField;
            }
            set
            {
                this.xmlAnalyserReportTaskTypeField = value;
            }
        }

        [System.Xml.Serialization.XmlElementAttribute("XMLAnalyserReportObject")]
        public string[] XMLAnalyserReportObject
        {
            get
            {
                return this.XMLAnalyserReportObjectField;
            }
            set
            {
                this.XMLAnalyserReportObjectField = value;
            }
        }
    }
}
