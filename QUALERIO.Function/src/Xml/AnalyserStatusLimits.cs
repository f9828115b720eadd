namespace QUALERIO.Function.Xml {
    using System;
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.IO;
    using System.Xml;
    using System.Xml.Serialization;

    using FunctionCore;

    /// <remarks/>
    [GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [Serializable()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace = "http://schemas.example/AnalyserStatusLimits.xsd")]
    [XmlRootAttribute(Namespace = "http://schemas.example/AnalyserStatusLimits.xsd", IsNullable = false)]
    public class AnalyserStatusLimits
    {
        /// <remarks/>
        public static AnalyserStatusLimits ToObject(string xmlData)
        {
            StringReader sr = null;
            XmlTextReader tr = null;
            
            try
            {
                XmlSerializer xmlObject = new XmlSerializer(typeof(AnalyserStatusLimits));
                sr = new StringReader(xmlData);
                tr = new XmlTextReader(sr);
                tr.XmlResolver = null;
                return (AnalyserStatusLimits)xmlObject.Deserialize(tr);
            }
            catch (Exception e)
            {
                Helper.LogException(e);
                return null;
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                }
                if (tr != null)
                {
                    tr.Close();
                }
            }
        }
        private AnalyserStatusLimit warningLevelZeroField;

        private AnalyserStatusLimit warningLevelOneField;

        private AnalyserStatusLimit warningLevelTwoField;

        private AnalyserStatusLimit warningLevelThreeField;

        private AnalyserStatusLimit warningLevelFourField;

        /// <remarks/>
        public AnalyserStatusLimit WarningLevelZero
        {
            get
            {
                return this.warningLevelZeroField;
            }
            set
            {
                this.warningLevelZeroField = value;
            }
        }

        /// <remarks/>
        public AnalyserStatusLimit WarningLevelOne
        {
            get
            {
                return this.warningLevelOneField;
            }
            set
            {
                this.warningLevelOneField = value;
            }
        }

        /// <remarks/>
        public AnalyserStatusLimit WarningLevelTwo
        {
            get
            {
                return this.warningLevelTwoField;
            }
            set
            {
                this.warningLevelTwoField = value;
            }
        }

        /// <remarks/>
        public AnalyserStatusLimit WarningLevelThree
        {
            get
            {
                return this.warningLevelThreeField;
            }
            set
            {
                this.warningLevelThreeField = value;
            }
        }

        /// <remarks/>
        public AnalyserStatusLimit WarningLevelFour
        {
            get
            {
                return this.warningLevelFourField;
            }
            set
            {
                this.warningLevelFourField = value;
            }
        }
    }
}
