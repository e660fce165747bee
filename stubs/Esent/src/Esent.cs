// Plain stand-in for Microsoft.Isam.Esent.Interop (ManagedEsent), the binding to Windows' database
// engine ESE, which this OS does not have. It keeps the calls the Exchange reader makes: an instance
// and a session open, a database file is attached when it exists, and its catalog holds no tables
// (ESE's page format is not read), so opening a named table fails as a missing table does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Microsoft.Isam.Esent.Interop
{
    public enum JET_coltyp
    {
        Nil = 0,
        Bit = 1,
        UnsignedByte = 2,
        Short = 3,
        Long = 4,
        Currency = 5,
        IEEESingle = 6,
        IEEEDouble = 7,
        DateTime = 8,
        Binary = 9,
        Text = 10,
        LongBinary = 11,
        LongText = 12
    }

    public enum JET_DbInfo
    {
        PageSize = 17
    }

    [Flags]
    public enum AttachDatabaseGrbit
    {
        None = 0,
        ReadOnly = 1
    }

    [Flags]
    public enum OpenDatabaseGrbit
    {
        None = 0,
        ReadOnly = 1
    }

    [Flags]
    public enum OpenTableGrbit
    {
        None = 0,
        ReadOnly = 4
    }

    public struct JET_DBID
    {
        internal string File;
    }

    public struct JET_TABLEID
    {
        internal string Name;
    }

    public struct JET_COLUMNID
    {
        internal int Id;
    }

    public class JET_COLUMNBASE
    {
        public JET_coltyp coltyp;
    }

    public class EsentErrorException : Exception
    {
        public EsentErrorException(string message) : base(message) { }
    }

    public static class SystemParameters
    {
        public static int DatabasePageSize { get; set; }
    }

    public class InstanceParameters
    {
        public bool CircularLog { get; set; }
        public bool Recovery { get; set; }
    }

    public class Instance : IDisposable
    {
        public Instance(string name)
        {
            Name = name;
            Parameters = new InstanceParameters();
        }

        public string Name { get; private set; }
        public InstanceParameters Parameters { get; private set; }

        /// <summary>
        /// Does nothing here, while ManagedEsent starts an ESE engine instance at this call.
        /// </summary>
        public void Init() { }

        public void Dispose() { }
    }

    public class Session : IDisposable
    {
        internal readonly List<string> Attached = new List<string>();

        public Session(Instance instance) { }

        public void Dispose()
        {
            Attached.Clear();
        }
    }

    public static class Api
    {
        /// <summary>
        /// The file is only checked to exist, and every request gives 8192 whatever info names,
        /// while ManagedEsent reads the value from the database file's header.
        /// </summary>
        public static void JetGetDatabaseFileInfo(string file, out int value, JET_DbInfo info)
        {
            CheckFile(file);
            value = 8192;
        }

        /// <summary>
        /// Only records the path on the session and ignores grbit, while ESE really attaches the
        /// database and checks its state.
        /// </summary>
        public static void JetAttachDatabase(Session session, string file, AttachDatabaseGrbit grbit)
        {
            CheckFile(file);
            session.Attached.Add(file);
        }

        public static void JetOpenDatabase(Session session, string file, string connect, out JET_DBID dbid, OpenDatabaseGrbit grbit)
        {
            if (!session.Attached.Contains(file))
                throw new EsentErrorException("Database not attached: " + file);
            dbid = new JET_DBID { File = file };
        }

        public static IEnumerable<string> GetTableNames(Session session, JET_DBID dbid)
        {
            return new string[0];
        }

        /// <summary>
        /// Every table name fails here, as a missing table would, even one the database file really
        /// holds.
        /// </summary>
        public static void JetOpenTable(Session session, JET_DBID dbid, string table, byte[] parameters, int length, OpenTableGrbit grbit, out JET_TABLEID tableid)
        {
            throw new EsentErrorException("Object not found: table " + table);
        }

        public static void JetCloseTable(Session session, JET_TABLEID tableid) { }

        public static IDictionary<string, JET_COLUMNID> GetColumnDictionary(Session session, JET_TABLEID tableid)
        {
            return new Dictionary<string, JET_COLUMNID>();
        }

        public static void JetGetColumnInfo(Session session, JET_DBID dbid, string table, string column, out JET_COLUMNBASE columnbase)
        {
            throw new EsentErrorException("Column not found: " + column);
        }

        public static void MoveBeforeFirst(Session session, JET_TABLEID tableid) { }

        public static bool TryMoveNext(Session session, JET_TABLEID tableid)
        {
            return false;
        }

        public static byte[] RetrieveColumn(Session session, JET_TABLEID tableid, JET_COLUMNID columnid)
        {
            return null;
        }

        public static int? RetrieveColumnSize(Session session, JET_TABLEID tableid, JET_COLUMNID columnid)
        {
            return null;
        }

        public static float? RetrieveColumnAsFloat(Session session, JET_TABLEID tableid, JET_COLUMNID columnid)
        {
            return null;
        }

        public static long? RetrieveColumnAsInt64(Session session, JET_TABLEID tableid, JET_COLUMNID columnid)
        {
            return null;
        }

        public static DateTime? RetrieveColumnAsDateTime(Session session, JET_TABLEID tableid, JET_COLUMNID columnid)
        {
            return null;
        }

        public static string RetrieveColumnAsString(Session session, JET_TABLEID tableid, JET_COLUMNID columnid, Encoding encoding)
        {
            return null;
        }

        private static void CheckFile(string file)
        {
            if (!File.Exists(file))
                throw new EsentErrorException("File not found: " + file);
        }
    }
}

namespace Microsoft.Isam.Esent.Interop.Vista
{
    public static class VistaColtyp
    {
        public const JET_coltyp UnsignedLong = (JET_coltyp)14;
        public const JET_coltyp LongLong = (JET_coltyp)15;
        public const JET_coltyp GUID = (JET_coltyp)16;
    }
}
