using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Xml.Serialization;

namespace MelsaRa.SafeErase.Function.Reporting.Xml
{
    [GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [SerializableAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="http://www.vendor.example/AnalyserStatusLimits.xsd")]
    [XmlRootAttribute(Namespace="http://www.vendor.example/AnalyserStatusLimits.xsd", IsNullable=false)]
    public class AnalyserStatusLimits 
    {
        private AnalyserStatusLimit warningLevelZeroField;

        private AnalyserStatusLimit warningLevelOneField;

        private AnalyserStatusLimit warningLevelTwoField;

        private AnalyserStatusLimit warningLevelThreeField;

        private AnalyserStatusLimit warningLevelFourField;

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

    [GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
    [SerializableAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace="http://www.vendor.example/AnalyserStatusLimits.xsd")]
    public class AnalyserStatusLimit 
    {
        
        private long foundInternetFilesThresholdField;
        
        private long foundWindowsFilesThresholdField;
        
        private long foundNotProperlyDeletedFilesThresholdField;
        
        private int timeThresholdField;
        
        public long FoundInternetFilesThreshold
        {
            get
            {
                return this.foundInternetFilesThresholdField;
            }
            set
            {
                this.foundInternetFilesThresholdField = value;
            }
        }
        
        public long FoundWindowsFilesThreshold
        {
            get
            {
                return this.foundWindowsFilesThresholdField;
            }
            set
            {
                this.foundWindowsFilesThresholdField = value;
            }
        }
        
        public long FoundNotProperlyDeletedFilesThreshold
        {
            get
            {
                return this.foundNotProperlyDeletedFilesThresholdField;
            }
            set
            {
                this.foundNotProperlyDeletedFilesThresholdField = value;
            }
        }
        
        public int TimeThreshold
        {
            get
            {
                return this.timeThresholdField;
            }
            set
            {
                this.timeThresholdField = value;
            }
        }
    }
}
