/*
 * Reads tables of an ESE database file through the ManagedEsent interop API and turns each row
 * into a dictionary from column name to display string. Open must come first: it sets the global
 * page size from the file, starts an instance and a session, attaches and opens the database
 * read-only, and caches the table names. A table is read with OpenTable, then HasRecords and
 * GetRow repeated, then CloseTable. All tables share one cursor and one pair of column maps, so
 * only one table can be read at a time. GetMailFolders and GetMailBoxes map fixed column names
 * onto data model objects, and Close releases the session and instance.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CaldeTia.DataModel.Exchange;
using Microsoft.Isam.Esent.Interop;
using Microsoft.Isam.Esent.Interop.Vista;
using System.Linq;

namespace CaldeTia.Indexing.Readers
{
    public class ESENTExchangeReader : IExchangeDataReader
    {
        /// <summary>
        /// Created in Open and disposed in Close; every other member needs them to be live.
        /// </summary>
        Instance _dbInstance = null;
        Session _dbSession = null;



        /// <summary>
        /// Handle of the database that Open opens read-only.
        /// </summary>
        private JET_DBID _dbID = new JET_DBID();


        /// <summary>
        /// Cursor of the single open table; OpenTable replaces it and CloseTable closes it.
        /// </summary>
        private JET_TABLEID _tableID = new JET_TABLEID();


        /// <summary>
        /// Column name to column id for the open table; GetRow iterates these keys, so every row
        /// has one entry per column.
        /// </summary>
        private IDictionary<string, JET_COLUMNID> _Columns;
        /// <summary>
        /// Column metadata for the open table; GetRow uses its column type to choose a conversion.
        /// </summary>
        private Dictionary<string, JET_COLUMNBASE> _ColumnsBase;

        /// <summary>
        /// Table names read once in Open; GetMailFolders and GetMessages search this list.
        /// </summary>
        private IEnumerable<string> _cachedTables;

        public event ExchangeReaderProgressHanlder ReaderProgressChanged;
        
        
        /// <summary>
        /// The page size is read from the file and set globally before the instance is created,
        /// because an ESE instance must use the database's page size. Recovery is enabled with
        /// circular logging.
        /// </summary>
        public virtual IExchangeDataReader Open(string edbfile, string workfolder, ExchangeVersionType type)
        {
	        int pagesize;
            Api.JetGetDatabaseFileInfo(edbfile, out pagesize, JET_DbInfo.PageSize);
            SystemParameters.DatabasePageSize = pagesize;

            _dbInstance = new Instance("caldetia_dbreader");
            _dbInstance.Parameters.CircularLog = true;
            _dbInstance.Parameters.Recovery = true;
            _dbInstance.Init();
            _dbSession = new Session(_dbInstance);

            //JetAttachDatabase
            Api.JetAttachDatabase(_dbSession, edbfile, AttachDatabaseGrbit.ReadOnly);

            //GetDBID
            Api.JetOpenDatabase(_dbSession, edbfile, null, out _dbID, OpenDatabaseGrbit.ReadOnly);

          
            // Cache tables first....

            _cachedTables = this.GetTables();


            return this;

        }

        public List<string> OpenTable(string tablename)
        {
            // Opening another table overwrites _tableID and both column maps, so the previous
            // table should be closed first.
            Api.JetOpenTable(_dbSession, _dbID, tablename, null, 0, OpenTableGrbit.None, out _tableID);

            List<string> cols = new List<string>();
         

            //Get the columns 
            _Columns = Api.GetColumnDictionary(_dbSession, _tableID);
            _ColumnsBase = new Dictionary<string, JET_COLUMNBASE>();

            foreach (string key in _Columns.Keys)
            {
                JET_COLUMNID colid = _Columns[key];
              
                JET_COLUMNBASE colbase = new JET_COLUMNBASE();
                // Column info is fetched by table and column name to get the column type.
                Api.JetGetColumnInfo(_dbSession, _dbID, tablename, key, out  colbase);

                _ColumnsBase.Add(key, colbase);
                cols.Add(key);
            }

            // Places the cursor before the first row, so the first HasRecords call lands on row
            // one.
            Api.MoveBeforeFirst(_dbSession, _tableID);

            return cols;



        }

        public void CloseTable()
        {
            Api.JetCloseTable(_dbSession, _tableID);
        }
        /// <summary>
        /// The session is disposed before the instance that owns it.
        /// </summary>
        public virtual IExchangeDataReader Close()
        {
            _dbSession.Dispose();
            _dbInstance.Dispose();

            return this;
        }

        /// <summary>
        /// The four system table names are listed first, followed by the tables the database
        /// reports.
        /// </summary>
        public virtual IEnumerable<string> GetTables() 
        {

            List<string> list = new List<string>();
            list.Add("MSysObjects");
            list.Add("MSysObjectsShadow");
            list.Add("MSysLocales");
            list.Add("MSysObjids");
            list.AddRange(Api.GetTableNames(_dbSession, _dbID).ToArray()) ;


            return list;
        }

        /// <summary>
        /// Reading this moves the cursor to the next row and returns false after the last row, so
        /// it must be read exactly once before each GetRow. A table of two rows gives true, true,
        /// false.
        /// </summary>
        public bool HasRecords {
            get
            {
                return Api.TryMoveNext(_dbSession, _tableID);
            }
        }

        /// <summary>
        /// Reads every column of the current row, and a null value becomes an empty string. Numeric
        /// types are decoded from the raw bytes with BitConverter.
        /// </summary>
        public Dictionary<string, string> GetRow()
        {
            Dictionary<string, string> row = new Dictionary<string, string>();
            foreach (string key in _Columns.Keys)
            {
                JET_COLUMNBASE colbase = _ColumnsBase[key];
                JET_COLUMNID colid = _Columns[key];
                string value = string.Empty;

                //Get the raw bytes
                var bytes = Api.RetrieveColumn(_dbSession, _tableID, colid);
                //convert them to a string

                if (bytes == null)
                {
                    row.Add(key, string.Empty);
                    continue;
                }

                switch (colbase.coltyp)
                {
                    case JET_coltyp.Currency:

                        var flt = Api.RetrieveColumnAsInt64(_dbSession, _tableID, colid);
                        if (flt.HasValue)
                        {
                            // Currency is read as a 64-bit integer and formatted with no decimal places.
                            value = flt.Value.ToString();
                        }
                        break;

                    case JET_coltyp.DateTime :

                        var dat = Api.RetrieveColumnAsDateTime(_dbSession, _tableID, colid);
                        // Formatted with the current culture's date and time pattern.
                        if (dat.HasValue) { value = dat.ToString(); }
                        break;

              
                    case JET_coltyp.Bit:
                        // Only the first byte decides the bit.
                        value = (bytes[0] != 0)  ? "1" : "0";
                        break;
                    case JET_coltyp.Long:
                        value = (BitConverter.ToInt32(bytes, 0)).ToString();
                        break;
                    case JET_coltyp.LongBinary :


                        var sb_bytes = new StringBuilder();

						// Data coded in numbers
						if (key == "J1000" || key== "J1009" || key== "J1013" || key == "N67ee"|| key=="N67f2" || bytes.Length % 8 == 0 && bytes.Length < 160  )
						{

							// The listed column names, and any value whose length is a multiple of
							// 8 and under 160 bytes, are shown as digits. Because && binds tighter
							// than ||, the length test is a single alternative. Each byte becomes
							// three decimal digits, with a dash before every eighth byte after the
							// start: bytes 1 to 9 give "001002003004005006007008-009".
							int c = 0;
							foreach (byte b in bytes)
							{
								if (c % 8 == 0 && c != 0) {  sb_bytes.Append("-"); }
								sb_bytes.Append(b.ToString("000"));
								c++;
							}

							value = sb_bytes.ToString();
						}
						else {

							// Other values are summarised by size alone, using the culture's
							// thousands separator: 2,048 bytes give "<BINARY(2,048)>" under an
							// English culture.
							var size = Api.RetrieveColumnSize(_dbSession, _tableID, colid);
							if (size.HasValue) { 
								value = "<BINARY(" + size.Value.ToString("#,###") + ")>"; 
							}
							else
							{		value = "<BINARY(void)>"; }

						}
                        break;
                case JET_coltyp.Short:
                        value = (BitConverter.ToInt16(bytes, 0)).ToString();

                        break;
                    case JET_coltyp.Binary :


                        // Binary columns always use the grouped three-digit form, whatever their
                        // length.
                        var sb_bits = new StringBuilder();

                        int cnn = 0;
                        foreach (byte b in bytes)
                        {
                            if (cnn % 8 == 0 && cnn != 0) { sb_bits.Append("-"); }
                            sb_bits.Append(b.ToString("000"));
                            cnn++;
                        }

                        value = sb_bits.ToString();
                        break;

                    default:
                        // VistaColtyp values are not constants, so they cannot be case labels and
                        // are compared here instead.
                        if (colbase.coltyp == VistaColtyp.UnsignedLong)
                        {
                            var uint32 = BitConverter.ToUInt32(bytes, 0);
                            value = uint32.ToString();
                        }
                        else if (colbase.coltyp == VistaColtyp.LongLong)
                        {
                            var int64 = BitConverter.ToInt64(bytes, 0);
                            value = int64.ToString();
                        }
                        else if (colbase.coltyp == VistaColtyp.GUID)

                        {
                            // A GUID uses the same grouped-digit form, so 16 bytes give two
                            // 24-digit groups joined by a dash.
                            var sb_bits2 = new StringBuilder();

                            int cnn2 = 0;
                            foreach (byte b in bytes)
                            {
                                if (cnn2 % 8 == 0 && cnn2 != 0) { sb_bits2.Append("-"); }
                                sb_bits2.Append(b.ToString("000"));
                                cnn2++;
                            }

                            value = sb_bits2.ToString();

                        }
                        else
                        {
                            // Every remaining type, text included, is read as a string by
                            // GetBestCaseString.
                            value = GetBestCaseString(_dbSession, _tableID, colid);
                        }
                        break;

                }

                row.Add(key, value);
            }
            return row;
        }
        /// <summary>
        /// The parameters shadow the fields of the same names. The value is first read as ASCII. If
        /// it is longer than one character and contains a NUL, it is read again as UTF-16, because
        /// UTF-16 Latin text read as ASCII has a NUL after each character: "AB" reads as "A\0B\0".
        /// </summary>
        private string GetBestCaseString(Session _dbSession, JET_TABLEID _tableID, JET_COLUMNID colid)
        {
            var str = Api.RetrieveColumnAsString(_dbSession, _tableID, colid, Encoding.ASCII);

            if (str.Length > 1 && str.IndexOf('\0') != -1)
            {
                return Api.RetrieveColumnAsString(_dbSession, _tableID, colid, Encoding.Unicode);
            }

 
            return str;
		}


        /// <summary>
        /// Each cached table whose name contains "Folders" (case-sensitive) is read in full. Such a
        /// table must have the Q6748, Q6749, Q6764, S3001 and S3613 columns, or the row lookup
        /// throws KeyNotFoundException.
        /// </summary>
        public virtual List<VMailFolder> GetMailFolders()
        {
            List<VMailFolder> list = new List<VMailFolder>();

            foreach (string tablename in _cachedTables)
            {

                if(tablename.IndexOf("Folders") != -1)
                {
                    var columns = this.OpenTable(tablename);

                    while (this.HasRecords)
                    {
                        var row = this.GetRow();

                        // TableCode drops the "Folders-" prefix, so "Folders-101" gives "101".
                        list.Add(new VMailFolder { Id = row["Q6748"], ParentId = row["Q6749"], ParentMailBoxId = row["Q6764"], Name = row["S3001"], Type = row["S3613"], TableCode = tablename.Replace("Folders-", string.Empty) });
                    }

                    this.CloseTable();
                }
            }

            return list;
        }

        /// <summary>
        /// Reads the table named "MailBox", which must exist and have Q6764 and S3001 columns.
        /// </summary>
        public virtual List<VMailBox> GetMailBoxes()
        {
            List<VMailBox> list = new List<VMailBox>();

            var columns = this.OpenTable("MailBox");

            while (this.HasRecords)
            {
                var row = this.GetRow();
                list.Add(new VMailBox { Id = row["Q6764"],  Name = row["S3001"] });
            }

            this.CloseTable();

            return list;
        }

        public virtual List<VMailMessage> GetMessages(VMailFolder parent)
        {
            List<VMailMessage> results = new List<VMailMessage>();

            //Find exact table match
            foreach (string tablename in _cachedTables)
            {
                if  ( tablename.IndexOf("-" + parent.TableCode) != -1 && tablename.IndexOf("Header") != -1)
                {
                    var columns = this.OpenTable(tablename);

                    while (this.HasRecords)
                    {
                        var row = this.GetRow();
                        if (row["S1a"] == "IPM.Note" && row["Q6748"] == parent.Id)
                        {
                        }
                    }

                    this.CloseTable();

                }
            }


            var bodycols = this.OpenTable("Body-" + parent.TableCode);



            do
            {
               
                
            }
            while (this.HasRecords);


            return results;
        }

        /// <summary>
        /// Reads the table list again instead of using the cache, then scans every table, row and
        /// column for a fixed digit string. Each match prints its record, column and value and
        /// waits for Enter, and so does the end of the run, so it needs an interactive console.
        /// </summary>
        public IExchangeDataReader IndexMessages()
        {
            foreach (string tablename in this.GetTables())
            {
                List<string> cols = this.OpenTable(tablename);

                long recordcounter = 0;

                Console.WriteLine("Scanning table : " + tablename + "....");
                while (this.HasRecords)
                {

                    var row = this.GetRow();

                    for (int columnIndex = 0; columnIndex < cols.Count;columnIndex++)
                    {
                  
                        string currentvalue = string.Empty; ;
                        // cols holds the same names GetRow used as keys, so this lookup finds
                        // every column.
                        row.TryGetValue(cols[columnIndex], out currentvalue);

                        if (currentvalue.IndexOf("096018000000000086165215")  != -1)
                        {

                            Console.WriteLine("----------->>> FOUND at record " + recordcounter.ToString("#,##0") + " of table " + tablename );
                            Console.WriteLine("Column : " + cols[columnIndex]);
                            Console.WriteLine("Value : " + currentvalue);
                            Console.WriteLine(" ");
                            Console.ReadLine();
                        }
                    }

                    recordcounter += 1;

                    // Progress is printed after every 1,000 rows.
                    if (recordcounter % 1000 == 0)
                    {
                        Console.WriteLine(recordcounter.ToString("#,##0") + " so far...");
                        
                    }
                }


                this.CloseTable();
         
            }

            Console.WriteLine("Done.");
            Console.ReadLine();

            return this;
        }
        public int RouteId {
            get;
            set;
        }

        public virtual VMailMessage GetMessageDetails(VMailMessage original)
        {
            throw new NotImplementedException();
        }

        public virtual VMailAttachment GetAttachment(string id, string tablecode)
        {
            throw new NotImplementedException();
        }

        public virtual string ExtractAttachment(string id, string tablecode, string workfolder)
        {
            throw new NotImplementedException();
        }
    }
}
