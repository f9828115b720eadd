namespace MelsaRa.SafeErase.FunctionNano
{
	using System.Xml.Serialization;
	using System;
	
	
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
	[System.SerializableAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.vendor.example/AnalyserStatusLimits.xsd")]
	[System.Xml.Serialization.XmlRootAttribute(Namespace="http://schemas.vendor.example/AnalyserStatusLimits.xsd", IsNullable=false)]
	public class AnalyserStatusLimits
	{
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
		
		public static AnalyserStatusLimits ToObject(string xmlData)
		{
			System.IO.StringReader strReader = null;
			System.Xml.XmlTextReader xmlReader = null;
			
			try
			{
				XmlSerializer ser = new XmlSerializer(typeof(AnalyserStatusLimits));
				strReader = new System.IO.StringReader(xmlData);
				xmlReader = new System.Xml.XmlTextReader(strReader);
				xmlReader.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
				xmlReader.XmlResolver = null;
				return (AnalyserStatusLimits)(ser.Deserialize(xmlReader));
			}
			catch (Exception e)
			{
				Helper.LogException(e);
				return null;
			}
			finally
			{
				if (strReader != null)
				{
					strReader.Close();
				}
				if (xmlReader != null)
				{
					xmlReader.Close();
				}
			}
		}
	}
	
	/// <remarks/>
	[System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.1432")]
	[System.SerializableAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace="http://schemas.vendor.example/AnalyserStatusLimits.xsd")]
	public class AnalyserStatusLimit
	{
		
		private long foundInternetFilesThresholdField;
		
		private long foundWindowsFilesThresholdField;
		
		private long foundNotProperlyDeletedFilesThresholdField;
		
		private int timeThresholdField;
		
		/// <remarks/>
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
		
		/// <remarks/>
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
		
		/// <remarks/>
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
		
		/// <remarks/>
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
