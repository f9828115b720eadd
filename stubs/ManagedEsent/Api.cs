// Stands in for the ManagedEsent package (Microsoft.Isam.Esent.Interop), which no registry here
// serves: the few calls of the ESENT database engine (esent.dll, Windows only) that the WebCache
// cleaning (003 Browser/WebCache/ESentHelper.cs) makes, declared from the Windows SDK's esent.h.
using System.Runtime.InteropServices;

namespace Microsoft.Isam.Esent.Interop;

public struct JET_INSTANCE { public nint Value; public static readonly JET_INSTANCE Nil = default; }
public struct JET_SESID { public nint Value; public static readonly JET_SESID Nil = default; }
public struct JET_DBID { public uint Value; public static readonly JET_DBID Nil = new() { Value = 0xFFFFFFFF }; }
public struct JET_TABLEID { public nint Value; }

public enum JET_DbInfo { PageSize = 17 }
public enum JET_param { DatabasePageSize = 64 }
public enum AttachDatabaseGrbit { None = 0 }
public enum OpenDatabaseGrbit { None = 0, Exclusive = 2 }
public enum CommitTransactionGrbit { None = 0, LazyFlush = 1 }
public enum EndSessionGrbit { None = 0 }

/// <summary>An ESENT call returned an error code.</summary>
public class EsentErrorException(int error) : Exception($"ESENT error {error}")
{
    public int Error { get; } = error;
}

public static class Api
{
    private const int JET_errNoCurrentRecord = -1603;
    private const uint JET_ObjInfoListNoStats = 1;
    private const uint JET_objtypTable = 1;
    private const int JET_MoveFirst = int.MinValue;
    private const int JET_MoveNext = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct JET_OBJECTLIST
    {
        public uint cbStruct;
        public nint tableid;
        public uint cRecord;
        public uint columnidcontainername;
        public uint columnidobjectname;
        public uint columnidobjtyp;
        public uint columniddtCreate;
        public uint columniddtUpdate;
        public uint columnidgrbit;
        public uint columnidflags;
        public uint columnidcRecord;
        public uint columnidcPage;
    }

    private static void Check(int err)
    {
        if (err < 0) throw new EsentErrorException(err);
    }

    public static void JetGetDatabaseFileInfo(string databaseName, out int value, JET_DbInfo infoLevel)
    {
        Check(NativeMethods.JetGetDatabaseFileInfoW(databaseName, out value, sizeof(int), (uint)infoLevel));
    }

    public static void JetSetSystemParameter(JET_INSTANCE instance, JET_SESID sesid, JET_param paramid, int paramValue, string? paramString)
    {
        var inst = instance.Value;
        Check(NativeMethods.JetSetSystemParameterW(ref inst, sesid.Value, (uint)paramid, paramValue, paramString));
    }

    public static void JetCreateInstance(out JET_INSTANCE instance, string name)
    {
        Check(NativeMethods.JetCreateInstanceW(out var inst, name));
        instance = new JET_INSTANCE { Value = inst };
    }

    public static void JetInit(ref JET_INSTANCE instance)
    {
        var inst = instance.Value;
        Check(NativeMethods.JetInit(ref inst));
        instance.Value = inst;
    }

    public static void JetBeginSession(JET_INSTANCE instance, out JET_SESID sesid, string? username, string? password)
    {
        Check(NativeMethods.JetBeginSessionW(instance.Value, out var session, username, password));
        sesid = new JET_SESID { Value = session };
    }

    public static void JetAttachDatabase(JET_SESID sesid, string database, AttachDatabaseGrbit grbit)
        => Check(NativeMethods.JetAttachDatabaseW(sesid.Value, database, (uint)grbit));

    public static void JetOpenDatabase(JET_SESID sesid, string database, string? connect, out JET_DBID dbid, OpenDatabaseGrbit grbit)
    {
        Check(NativeMethods.JetOpenDatabaseW(sesid.Value, database, connect, out var id, (uint)grbit));
        dbid = new JET_DBID { Value = id };
    }

    /// <summary>The names of the database's tables, read from its object list.</summary>
    public static IEnumerable<string> GetTableNames(JET_SESID sesid, JET_DBID dbid)
    {
        var list = new JET_OBJECTLIST { cbStruct = (uint)Marshal.SizeOf<JET_OBJECTLIST>() };
        Check(NativeMethods.JetGetObjectInfoW(sesid.Value, dbid.Value, JET_objtypTable, null, null, ref list, list.cbStruct, JET_ObjInfoListNoStats));
        var names = new List<string>();
        try
        {
            var buffer = new byte[1024];
            int err = NativeMethods.JetMove(sesid.Value, list.tableid, JET_MoveFirst, 0);
            while (err >= 0)
            {
                Check(NativeMethods.JetRetrieveColumn(sesid.Value, list.tableid, list.columnidobjectname, buffer, (uint)buffer.Length, out uint actual, 0, 0));
                names.Add(System.Text.Encoding.Unicode.GetString(buffer, 0, (int)Math.Min(actual, (uint)buffer.Length)).TrimEnd('\0'));
                err = NativeMethods.JetMove(sesid.Value, list.tableid, JET_MoveNext, 0);
            }
            if (err != JET_errNoCurrentRecord) Check(err);
        }
        finally
        {
            NativeMethods.JetCloseTable(sesid.Value, list.tableid);
        }
        return names;
    }

    public static void JetBeginTransaction(JET_SESID sesid) => Check(NativeMethods.JetBeginTransaction(sesid.Value));

    public static void JetDeleteTable(JET_SESID sesid, JET_DBID dbid, string table)
        => Check(NativeMethods.JetDeleteTableW(sesid.Value, dbid.Value, table));

    public static void JetCommitTransaction(JET_SESID sesid, CommitTransactionGrbit grbit)
        => Check(NativeMethods.JetCommitTransaction(sesid.Value, (uint)grbit));

    public static void JetEndSession(JET_SESID sesid, EndSessionGrbit grbit)
        => Check(NativeMethods.JetEndSession(sesid.Value, (uint)grbit));

    public static void JetTerm(JET_INSTANCE instance) => Check(NativeMethods.JetTerm(instance.Value));

    private static class NativeMethods
    {
        private const string Esent = "esent.dll";

        [DllImport(Esent, CharSet = CharSet.Unicode)]
        public static extern int JetGetDatabaseFileInfoW(string szDatabaseName, out int pvResult, uint cbMax, uint InfoLevel);
        [DllImport(Esent, CharSet = CharSet.Unicode)]
        public static extern int JetSetSystemParameterW(ref nint pinstance, nint sesid, uint paramid, nint lParam, string? szParam);
        [DllImport(Esent, CharSet = CharSet.Unicode)]
        public static extern int JetCreateInstanceW(out nint pinstance, string szInstanceName);
        [DllImport(Esent)]
        public static extern int JetInit(ref nint pinstance);
        [DllImport(Esent, CharSet = CharSet.Unicode)]
        public static extern int JetBeginSessionW(nint instance, out nint psesid, string? szUserName, string? szPassword);
        [DllImport(Esent, CharSet = CharSet.Unicode)]
        public static extern int JetAttachDatabaseW(nint sesid, string szFilename, uint grbit);
        [DllImport(Esent, CharSet = CharSet.Unicode)]
        public static extern int JetOpenDatabaseW(nint sesid, string szFilename, string? szConnect, out uint pdbid, uint grbit);
        [DllImport(Esent, CharSet = CharSet.Unicode)]
        public static extern int JetGetObjectInfoW(nint sesid, uint dbid, uint objtyp, string? szContainerName, string? szObjectName, ref JET_OBJECTLIST pvResult, uint cbMax, uint InfoLevel);
        [DllImport(Esent)]
        public static extern int JetMove(nint sesid, nint tableid, int cRow, uint grbit);
        [DllImport(Esent)]
        public static extern int JetRetrieveColumn(nint sesid, nint tableid, uint columnid, byte[] pvData, uint cbData, out uint pcbActual, uint grbit, nint pretinfo);
        [DllImport(Esent)]
        public static extern int JetCloseTable(nint sesid, nint tableid);
        [DllImport(Esent)]
        public static extern int JetBeginTransaction(nint sesid);
        [DllImport(Esent, CharSet = CharSet.Unicode)]
        public static extern int JetDeleteTableW(nint sesid, uint dbid, string szTableName);
        [DllImport(Esent)]
        public static extern int JetCommitTransaction(nint sesid, uint grbit);
        [DllImport(Esent)]
        public static extern int JetEndSession(nint sesid, uint grbit);
        [DllImport(Esent)]
        public static extern int JetTerm(nint instance);
    }
}
