using System;
using System.Globalization;
using System.IO;
using System.Text;
using MelsaRa.SafeErase.Function.Configuration;
using static MelsaRa.SafeErase.Function.Orchestration.Controller;
using MelsaRa.SafeErase.Function.Reporting.Xml;
using MelsaRa.SafeErase.Function.Utilities;

namespace MelsaRa.SafeErase.Function.Orchestration;

/// <summary>
/// Streams every erase log entry straight to a CSV file as it happens.
/// This holds no data in memory, so a disk of any size can build up a
/// complete object-by-object log without filling up RAM.
/// </summary>
public sealed class EraseLogSink:IDisposable
{
	/// <summary>
	/// Parts roll over once about 200 MiB (200 * 1024 * 1024 = 209,715,200 bytes) have been counted
	/// for the current file.
	/// </summary>
	private const long DefaultMaxBytesPerFile=200L*1024*1024;
	/// <summary>
	/// Flushing every 64 lines bounds how many lines a crash can lose without paying for a flush on
	/// every entry.
	/// </summary>
	private const int FlushEveryLines=64;
	private const string ColumnHeader="Timestamp,Result,Task,DiskId,Message";

	private readonly object _lock=new object();
	private readonly string _folder;
	private readonly string _baseNameWithoutExt;
	private readonly long _maxBytesPerFile;
	private readonly bool _anonymize;
	private StreamWriter _writer;
	private long _bytesInCurrentFile;
	private int _linesSinceFlush;
	private bool _disposed;

	private string _currentPath=string.Empty;
	private int _part=1;

	public string PrimaryPath { get; private set; }=string.Empty;

	/// <summary>
	/// Opens the first file right away, so a sink that was built always has a writer until it fails
	/// or is disposed.
	/// </summary>
	private EraseLogSink(string folder,string baseNameWithoutExt,long maxBytesPerFile,bool anonymize)
	{
		_folder=folder;
		_baseNameWithoutExt=baseNameWithoutExt;
		_maxBytesPerFile=maxBytesPerFile;
		_anonymize=anonymize;

		OpenNextFile(firstFile:true);
	}

	/// <summary>
	/// Creates a log sink writing plain CSV into the given folder.
	/// Returns null if the folder is empty or the file could not be created.
	/// </summary>
	public static EraseLogSink TryCreate(string folder,string timeStamp,long maxBytesPerFile=DefaultMaxBytesPerFile)
	{
		try
		{
			if(string.IsNullOrWhiteSpace(folder))
				return null;

			// Creating the folder here means a missing log folder is not an error; any failure to
			// create it or the file yields null instead.
			Directory.CreateDirectory(folder);
			bool anonymize=SharedConfig.UserSettings.AnonymizeReports;
			return new EraseLogSink(folder,$"OOSafeErase_Log_{timeStamp}",maxBytesPerFile,anonymize);
		}
		catch(Exception ex)
		{
			Helper.LogException(ex);
			return null;
		}
	}

	public void WriteHeader(XmlReport report)
	{
		lock(_lock)
		{
			if(_disposed||_writer==null)
				return;

			try
			{
				WriteComment("O&O SafeErase - complete erase log");
				if(report!=null)
				{
					WriteComment("Product: "+report.ProductName+" "+report.ProductVersion);
					WriteComment("Method: "+report.DeleteMethod);
					WriteComment("User: "+report.Username+"  Computer: "+report.ComputerName);
					WriteComment("Start: "+report.StartTime);
				}
				WriteRaw(ColumnHeader);
				_writer.Flush();
			}
			catch(Exception ex)
			{
				DisableAfterFailure(ex);
			}
		}
	}

	/// <summary>
	/// Entries without a log message are dropped before the lock is taken, so callers may pass
	/// every progress event.
	/// </summary>
	public void Write(EngineProgressEventArgs.EngineProgress e)
	{
		if(e==null||string.IsNullOrEmpty(e.DataGridLogMessage))
			return;

		lock(_lock)
		{
			if(_disposed||_writer==null)
				return;

			try
			{
				string message=e.DataGridLogMessage??string.Empty;
				if(_anonymize)
					message=Anonymize(message);

				// The sentinel disk id becomes an empty field, so non-disk entries leave the
				// DiskId column blank.
				string diskIdField=e.DiskId!=Constants.DISKID_NOT_DEFINED
					?e.DiskId.ToString(CultureInfo.InvariantCulture)
					:string.Empty;

				string line=string.Join(
					",",
					Csv(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff",CultureInfo.InvariantCulture)),
					Csv(e.Result?"OK":"ERROR"),
					Csv(e.CurrentTaskName??string.Empty),
					Csv(diskIdField),
					Csv(message));

				WriteRaw(line);

				// The count survives across calls and is reset by every flush and by each new
				// part.
				if(++_linesSinceFlush>=FlushEveryLines)
				{
					_writer.Flush();
					_linesSinceFlush=0;
				}

				// Start a fresh part instead of letting one file grow without bound on an enormous disk.
				if(_bytesInCurrentFile>=_maxBytesPerFile)
				{
					_part++;
					OpenNextFile(firstFile:false);
				}
			}
			catch(Exception ex)
			{
				DisableAfterFailure(ex);
			}
		}
	}

	public void WriteFooter(XmlReport report)
	{
		lock(_lock)
		{
			if(_disposed||_writer==null)
				return;

			try
			{
				if(report!=null)
				{
					WriteComment("End: "+report.EndTime);
					WriteComment($"Status: {report.Status}");
				}
				WriteComment("End of log");
				_writer.Flush();
			}
			catch(Exception ex)
			{
				DisableAfterFailure(ex);
			}
		}
	}

	/// <summary>
	/// After any write failure the sink stops for good; later calls see _disposed and return, so
	/// logging can never break the erase run.
	/// </summary>
	private void DisableAfterFailure(Exception ex)
	{
		Helper.LogException(ex);
		_disposed=true;
		try
		{
			_writer?.Dispose();
		}
		catch
		{
		}
		_writer=null;
	}

	/// <summary>
	/// The base name with ".part2", ".part3" and so on marks each later part, while part 1 has no
	/// suffix, so PrimaryPath always names the first file.
	/// </summary>
	private void OpenNextFile(bool firstFile)
	{
		_writer?.Flush();
		_writer?.Dispose();

		string suffix=_part==1
			?string.Empty
			:$".part{_part}";

		_currentPath=Path.Combine(_folder,$"{_baseNameWithoutExt}{suffix}.csv");
		// FileShare.Read lets the log be opened for viewing while it is still being written;
		// FileMode.Create overwrites a file of the same name.
		_writer=new StreamWriter(new FileStream(_currentPath,FileMode.Create,FileAccess.Write,FileShare.Read),new UTF8Encoding(true));
		_bytesInCurrentFile=0;
		_linesSinceFlush=0;

		if(firstFile)
		{
			PrimaryPath=_currentPath;
		}
		else
		{
			// Each later part repeats the column header so it can be read as CSV on its own.
			WriteComment($"continued (part {_part})");
			WriteRaw(ColumnHeader);
		}
	}

	/// <summary>
	/// Line breaks are turned into spaces so a comment can never spill into a data row.
	/// </summary>
	private void WriteComment(string text)=>WriteRaw("# "+text.Replace('\r',' ').Replace('\n',' '));

	private void WriteRaw(string line)
	{
		if(_writer==null)
			return;
		_writer.WriteLine(line);
		// Tracks UTF-8 bytes rather than characters, so the rollover limit matches size on disk;
		// the BOM is not counted.
		_bytesInCurrentFile+=Encoding.UTF8.GetByteCount(line)+Environment.NewLine.Length;
	}

	private static string Csv(string field)
	{
		if(string.IsNullOrEmpty(field))
			return string.Empty;

		// Spreadsheet programs will read a field starting with =, +, - or @ as a formula, so prefix one
		// with an apostrophe to keep it as plain text instead of something that could run as code.
		char c=field[0];
		if(c=='='||c=='+'||c=='-'||c=='@'||c=='\t')
			field="'"+field;

		// Quoting follows the common CSV rule: a field holding a comma, quote or line break is
		// wrapped in quotes, with inner quotes doubled.
		bool needsQuotes=field.IndexOfAny(new[] { ',','"','\r','\n' })>=0;
		string escaped=field.Replace("\"","\"\"");
		return needsQuotes?"\""+escaped+"\"":escaped;
	}

	private static string Anonymize(string message)
	{
		try
		{
			// Each path segment after a backslash, up to the next backslash or dot, becomes "\*";
			// for "C:\Users\Bob\a.txt" that gives "C:\*\*\*.txt".
			return System.Text.RegularExpressions.Regex.Replace(message,@"\\[^\\\.]+","\\*");
		}
		catch
		{
			return message;
		}
	}

	public void Dispose()
	{
		lock(_lock)
		{
			if(_disposed)
				return;
			_disposed=true;

			try
			{
				_writer?.Flush();
				_writer?.Dispose();
			}
			catch(Exception ex)
			{
				Helper.LogException(ex);
			}
			finally
			{
				_writer=null;
			}
		}
	}
}
