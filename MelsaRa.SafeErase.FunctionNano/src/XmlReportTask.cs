using System.Xml.Serialization;

namespace MelsaRa.SafeErase.FunctionNano
{
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.eraseware.example/")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class XmlReportTask
    {

        private string nameField;

        private XmlReportDeletedObject[] xmlReportDeletedObjectField;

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

        [System.Xml.Serialization.XmlElementAttribute("XmlReportDeletedObject")]
        public XmlReportDeletedObject[] XmlReportDeletedObject
        {
            get
            {
                return this.xmlReportDeletedObjectField;
            }
            set
            {
                this.xmlReportDeletedObjectField = value;
            }
        }
    }
}
