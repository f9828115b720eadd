using System;
using System.CodeDom.Compiler;
using System.Xml.Serialization;

namespace MelsaRa.SafeErase.Function.Reporting.Xml
{
    /// <summary>
    /// The overall status of an execution.
    /// <remarks>If set to warning or error the details property will contain a user displayable reason.</remarks>
    /// </summary>
    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.1432")]
    [XmlType(Namespace = "http://www.reports-vendor.example/")]
    public enum XmlReportStatus
    {
        /// <summary>
        /// A value for Success
        /// </summary>
        Success,
        /// <summary>
        /// A value for Error
        /// </summary>
        Error,
        /// <summary>
        /// A value for Warning
        /// </summary>
        Warning,
        /// <summary>
        /// A value for Aborted
        /// </summary>
        Aborted
    }
    /// <summary>
    /// The overall status of an RSA execution..
    /// <remarks>If set to warning or error the details property will contain a user displayable reason.</remarks>
    /// </summary>
    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.1432")]
    [XmlType(Namespace = "http://www.reports-vendor.example/")]
    public enum XmlAnalyserReportStatus
    {
        /// <summary>
        /// A value for Success
        /// </summary>
        Success,
        /// <summary>
        /// A value for Error
        /// </summary>
        Error,
        /// <summary>
        /// A value for Warning
        /// </summary>
        Warning,
        /// <summary>
        /// A value for Aborted
        /// </summary>
        Aborted
    }
    /// <summary>
    /// The overall task of an RSA execution..
    /// </summary>
    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.1432")]
    [XmlType(Namespace = "http://www.vendor.example/")]
    public enum XmlAnalyserReportTaskType
    {
        /// <summary>
        /// A value for Internet
        /// </summary>
        Internet,
        /// <summary>
        /// A value for Windows
        /// </summary>
        Windows,
        /// <summary>
        /// A value for UnsafeDeletedFiles
        /// </summary>
        UnsafeDeletedFiles,
        /// <summary>
        /// A value for AdditionalErrors
        /// </summary>
        AdditionalErrors
    }
}
