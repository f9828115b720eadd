using System;
using System.IO;

namespace MelsaRa.SafeErase.Function.Browser.Configuration.Models
{
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://tempuri.org/XmlPrograms.xsd")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    public class XmlSqLiteToModifyObject
    {
        public string Path { get; set; }

        public string Script { get; set; }
    }
}
