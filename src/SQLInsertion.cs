/*
 * Uploads classification records and error records from local cache files into a SQL Server
 * database. Raw text given to SendExchDataToSQL is checked by XML-deserializing each line, saved
 * as a tick-named .exch file in a Success folder, queued, and turned by GetQuery into T-SQL upsert
 * batches. Error records go into an in-memory DataTable that is bulk-copied, or are spilled as
 * <LEP_SEP>-separated text files in a Failed folder. A BackgroundWorker started by the constructor
 * runs a pass every minute that refreshes connection settings, creates the database and tables
 * when the database name changes, and replays leftover files. The path queue and the error table
 * are shared with that worker thread.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Collections;
using System.Threading;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using XMLManager;
using DataAccessLayer;
using System.Net;

namespace DDEngine
{
    
    /// <summary>
    /// Dispose closes m_ObjSqlConnection and disposes the Component field, but it leaves the worker
    /// running. The worker calls Dispose itself at the end of every pass. Stopping the work is done
    /// through StopSQLInsertion.
    /// </summary>
    public class SQLInsertion : IDisposable
    {
        /// <summary>
        /// Schema built by CreateColumnInExchDataTable under the server table name
        /// tblExchangeSensitiveData. InsertExchDataInTable fills its rows. The upload path sends
        /// T-SQL text built from cache files and does not read this table.
        /// </summary>
        DataTable m_ExchDataTable = new DataTable();
        /// <summary>
        /// Buffer of error rows. It is flushed by BulkErrorInfoInsertInMainDB once it holds more
        /// than 50 rows, and also on each worker pass. When the bulk copy fails, DumpFailedData
        /// writes it back to Failed text files, so the rows are retried on a later pass.
        /// </summary>
        DataTable m_ExchFailedDataTable = new DataTable();
        /// <summary>
        /// Loop flag read by the worker loop, by the queue-draining loop in
        /// InsertSuccessExchDataToSQL and by the RunWorkerCompleted restart. Only StopSQLInsertion
        /// clears it. Nothing waits for the current pass, so the worker sees the change only at the
        /// head of its next loop.
        /// </summary>
        bool m_bIsThreadRunning = true;
        string m_DllFolderPath = "";
        /// <summary>
        /// Result of the last MakeSQLConnection call. While it is false, each worker pass tries to
        /// connect again instead of uploading. The constructors check whether the tables exist only
        /// when it is true.
        /// </summary>
        bool m_bIsCentralSQLRunning = false;
        /// <summary>
        /// Opened by MakeSQLConnection and used for the constructors' table checks. It is closed by
        /// Dispose. The upload, bulk-copy and schema methods each open their own short-lived
        /// connection built from m_DBInfo.
        /// </summary>
        SqlConnection m_ObjSqlConnection = new SqlConnection();
        /// <summary>
        /// Only the value "exchange" creates the path queue, the two DataTables and the
        /// Success/Failed folders, and enables uploading in the worker. The name is also part of
        /// the log file name written by WriteErrorLog.
        /// </summary>
        string m_ComponentName = "";

        /// <summary>
        /// Guards m_ExchFailedDataTable while it is bulk-copied, dumped to disk or reloaded from
        /// disk. C# lock is re-entrant on the same thread, so DumpFailedData and
        /// BulkErrorInfoInsertInMainDB can take it again while a caller already holds it.
        /// </summary>
        object Locker_Failed = new object();
        BackgroundWorker _bgWorkerInsertToSql;

        /// <summary>
        /// Folder of pending .exch cache files. Set in the constructor under m_ClassifiedDataPath.
        /// The worker's non-profile branch points it at each profile's folder in turn, so later
        /// uploads in that pass use the folder it was last set to.
        /// </summary>
        string m_ExchSuccessFilePath = "";
        /// <summary>
        /// Folder of error-record .txt files, written by DumpExchError and DumpFailedData and read
        /// back by ReadFailedDumpExchData. It is reassigned per profile in the same way as the
        /// Success folder.
        /// </summary>
        string m_ExchFailedFilePath = "";

        /// <summary>
        /// Cached results of CheckTableExistance. While a flag is false, the worker checks again on
        /// each pass instead of uploading to that table. CreateDestinationDB refreshes both flags
        /// after creating the tables.
        /// </summary>
        bool m_bIsExchFailedTableExist = false;
        bool m_bIsExchSuccessTableExist = false;
        /// <summary>
        /// Search pattern "*.exch" used with GetFiles. With the '*' trimmed it becomes the ".exch"
        /// suffix of new cache files. It stays empty unless the component is "exchange".
        /// </summary>
        string m_Extension = "";
        /// <summary>
        /// Connection settings used to build every connection string here, so a change made by
        /// ReadDBInfo takes effect on the next connection opened. The profile-based ReadDBInfo
        /// replaces the whole instance only after all five values were split out.
        /// </summary>
        DatabaseInfo m_DBInfo = new DatabaseInfo();
        /// <summary>
        /// Database name for which the schema was last set up. The worker compares it with
        /// m_DBInfo.DatabaseName and calls CreateDestinationDB when they differ. The profile
        /// constructor reads the settings before copying the name, so the first pass does not
        /// create anything unless the name changes later.
        /// </summary>
        string m_OldDBName = "";
        /// <summary>
        /// Last-write time of dbinfo.dat or of the profile XML, compared by bIsFileUpdate. The
        /// constructors set it only for the "exchange" component. Otherwise it keeps the default
        /// DateTime, and the first bIsFileUpdate call reports a change.
        /// </summary>
        DateTime m_FileLastUpdateTime = new DateTime();
        string m_LogFolderpath = "";
        /// <summary>
        /// Advanced only by EnumerateResidueDumps. ReadSuccessDumpExchData reads it too. Once it
        /// passes 30, Dispose is called and the count goes back to 0.
        /// </summary>
        int iEnumerateResidueDumpsCount;
        /// <summary>
        /// Disposed inside Dispose(bool) together with the SQL connection.
        /// </summary>
        Component component = new Component();

        /// <summary>
        /// Folder holding the &lt;profile name&gt;.xml files. Only the profile constructor sets it.
        /// The worker rebuilds it from the DLL folder whenever it does not end in "Profiles", for
        /// example while it is still empty after the other constructor.
        /// </summary>
        string m_ProfilePath = "";
        /// <summary>
        /// Root of the cache tree: DDCModule\ExchCache\TempFileServer without a profile, or
        /// DDCModule\ExchCache\&lt;profile name&gt; with one. The non-profile worker branch treats
        /// every subdirectory of it as a profile name.
        /// </summary>
        string m_ClassifiedDataPath = "";

        /// <summary>
        /// Queue of cache file paths waiting to be uploaded. It is created only for the "exchange"
        /// component. Every Enqueue and Dequeue here is done inside a lock on the queue's Value,
        /// because the caller's thread and the worker both use it.
        /// </summary>
        Lazy<WaitingQueue<string>> _insertQueryWaitingList;
       
        /// <summary>
        /// Sets up without a profile. m_DBInfo stays the default instance, so the first connection
        /// uses whatever that holds. m_CallFromDll stays false, which sends the worker into its
        /// branch that scans per-profile subdirectories.
        /// </summary>
        public SQLInsertion(string ComponentName)
        {
            try
            {
                // The folder of the running assembly anchors the log folder, the cache tree,
                // dbinfo.dat and the Profiles folder.
                m_DllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(m_LogFolderpath))
                {
                    m_LogFolderpath = m_DllFolderPath.TrimEnd('\\') + "\\Logs";
                }
                if (!Directory.Exists(m_LogFolderpath))
                {
                    Directory.CreateDirectory(m_LogFolderpath);
                }

                if (string.IsNullOrEmpty(m_ClassifiedDataPath))
                {
                    // m_ObjProfile is not assigned anywhere in this constructor, so this check
                    // always picks the TempFileServer folder.
                    if (m_ObjProfile == null)
                    {
                        m_ClassifiedDataPath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\ExchCache\\TempFileServer";
                    }
                    else
                    {
                        m_ClassifiedDataPath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\ExchCache\\" + m_ObjProfile.Name;
                    }
                }

                if (!Directory.Exists(m_ClassifiedDataPath))
                {
                    Directory.CreateDirectory(m_ClassifiedDataPath);
                }

                // m_CallFromDll is left false, which selects the worker's multi-profile branch.
                m_CallFromExe = true;
                m_OldDBName = m_DBInfo.DatabaseName;
                // A failed connection is logged and leaves the flag false. The worker then tries
                // to connect again on each pass instead of giving up.
                m_bIsCentralSQLRunning = MakeSQLConnection(ref  m_ObjSqlConnection);
                WriteErrorLog(m_LogFolderpath, "Central SQL Running : " + m_bIsCentralSQLRunning.ToString());
                m_ComponentName = ComponentName;

                // The worker reports progress and supports cancellation, and its completion
                // handler starts it again. The rule for that restart is in
                // _bgWorkerInsertToSql_RunWorkerCompleted.
                _bgWorkerInsertToSql = new BackgroundWorker();
                _bgWorkerInsertToSql.WorkerReportsProgress = true;
                _bgWorkerInsertToSql.WorkerSupportsCancellation = true;
                _bgWorkerInsertToSql.DoWork += new DoWorkEventHandler(bgWorkerSqlHelper_DoWork);
                _bgWorkerInsertToSql.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_bgWorkerInsertToSql_RunWorkerCompleted);
                _bgWorkerInsertToSql.RunWorkerAsync();

                // Everything below is set up only for the "exchange" component. The queue, tables
                // and folders it creates are used by SendExchDataToSQL and by the worker's upload
                // steps.
                if (ComponentName == "exchange")
                {
                    m_Extension = "*.exch";
                    _insertQueryWaitingList = new Lazy<WaitingQueue<string>>();

                    CreateColumnInExchDataTable();
                    CreateColumnInExchFailedDataTable();

                    m_ExchSuccessFilePath = m_ClassifiedDataPath.TrimEnd('\\') + "\\Success";
                    if (!Directory.Exists(m_ExchSuccessFilePath))
                    {
                        Directory.CreateDirectory(m_ExchSuccessFilePath);
                    }

                    m_ExchFailedFilePath = m_ClassifiedDataPath.TrimEnd('\\') + "\\Failed";
                    if (!Directory.Exists(m_ExchFailedFilePath))
                    {
                        Directory.CreateDirectory(m_ExchFailedFilePath);
                    }

                    // The tables are checked over the connection just opened. If that connection
                    // failed, both flags stay false, and the worker later checks through its own
                    // short-lived connections.
                    if (m_bIsCentralSQLRunning)
                    {
                        m_bIsExchSuccessTableExist = CheckTableExistance(m_ObjSqlConnection, "tblExchangeSensitiveData");
                        m_bIsExchFailedTableExist = CheckTableExistance(m_ObjSqlConnection, "tblExchErrorInfo");
                    }

                    // Stores the baseline timestamp, so bIsFileUpdate reports only edits made to
                    // dbinfo.dat after this point.
                    FileInfo fi = new FileInfo(m_DllFolderPath + "\\dbinfo.dat");
                    m_FileLastUpdateTime = fi.LastWriteTime;
                }
                WriteErrorLog(m_LogFolderpath, "Component Intialize : ");
            }
            catch (Exception ex)
            {
                // An exception here skips every remaining setup step and is only logged. Depending
                // on where it happened, the worker may already be running while the queue or
                // folders are not set up.
                WriteErrorLog(m_LogFolderpath, "Function Name : SQLInsertion , Error :" + ex.Message);
            }
        }

        /// <summary>
        /// Profile that supplies the connection settings and the cache folder name. The worker
        /// replaces it with a freshly parsed copy when its XML file changes on disk.
        /// </summary>
        XMLManager.Profile m_ObjProfile;

        /// <summary>
        /// With a null profile this behaves like the other constructor, except that m_ProfilePath
        /// is set. With a profile, the connection settings come from it, and m_CallFromDll sends
        /// the worker into its single-profile branch.
        /// </summary>
        public SQLInsertion(string ComponentName, Profile ObjProfile)
        {
            try
            {
                if (ObjProfile == null)
                {
                    m_CallFromExe = true;
                }
                else
                {
                    m_ObjProfile = ObjProfile;
                    // The settings are read before m_OldDBName is copied, so the worker does not
                    // treat the profile's database as a newly changed one.
                    ReadDBInfo(ObjProfile);
                    m_CallFromDll = true;
                }
                m_DllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(m_LogFolderpath))
                {
                    m_LogFolderpath = m_DllFolderPath.TrimEnd('\\') + "\\Logs";
                }
                if (!Directory.Exists(m_LogFolderpath))
                {
                    Directory.CreateDirectory(m_LogFolderpath);
                }

                if (string.IsNullOrEmpty(m_ClassifiedDataPath))
                {
                    if (m_ObjProfile == null)
                    {
                        m_ClassifiedDataPath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\ExchCache\\TempFileServer";
                    }
                    else
                    {
                        m_ClassifiedDataPath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\ExchCache\\" + m_ObjProfile.Name;
                    }
                }
                if (!Directory.Exists(m_ClassifiedDataPath))
                {
                    Directory.CreateDirectory(m_ClassifiedDataPath);
                }

                m_ProfilePath = m_DllFolderPath + "\\Profiles";

                m_OldDBName = m_DBInfo.DatabaseName;
                m_bIsCentralSQLRunning = MakeSQLConnection(ref  m_ObjSqlConnection);
                WriteErrorLog(m_LogFolderpath, "Central SQL Running : " + m_bIsCentralSQLRunning.ToString());
                m_ComponentName = ComponentName;

                _bgWorkerInsertToSql = new BackgroundWorker();
                _bgWorkerInsertToSql.WorkerReportsProgress = true;
                _bgWorkerInsertToSql.WorkerSupportsCancellation = true;
                _bgWorkerInsertToSql.DoWork += new DoWorkEventHandler(bgWorkerSqlHelper_DoWork);
                _bgWorkerInsertToSql.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_bgWorkerInsertToSql_RunWorkerCompleted);
                _bgWorkerInsertToSql.RunWorkerAsync();
                if (ComponentName == "exchange")
                {
                    m_Extension = "*.exch";
                    _insertQueryWaitingList = new Lazy<WaitingQueue<string>>();
                    CreateColumnInExchDataTable();
                    CreateColumnInExchFailedDataTable();

                    m_ExchSuccessFilePath = m_ClassifiedDataPath.TrimEnd('\\') + "\\Success";
                    if (!Directory.Exists(m_ExchSuccessFilePath))
                    {
                        Directory.CreateDirectory(m_ExchSuccessFilePath);
                    }

                    m_ExchFailedFilePath = m_ClassifiedDataPath.TrimEnd('\\') + "\\Failed";
                    if (!Directory.Exists(m_ExchFailedFilePath))
                    {
                        Directory.CreateDirectory(m_ExchFailedFilePath);
                    }

                    if (m_bIsCentralSQLRunning)
                    {
                        m_bIsExchSuccessTableExist = CheckTableExistance(m_ObjSqlConnection, "tblExchangeSensitiveData");
                        m_bIsExchFailedTableExist = CheckTableExistance(m_ObjSqlConnection, "tblExchErrorInfo");
                    }

                    // Uses the same file that bIsFileUpdate will compare against: dbinfo.dat
                    // without a profile, or Profiles\<name>.xml with one.
                    if (ObjProfile == null)
                    {
                        FileInfo fi = new FileInfo(m_DllFolderPath + "\\dbinfo.dat");
                        m_FileLastUpdateTime = fi.LastWriteTime;
                    }
                    else
                    {
                        FileInfo fi = new FileInfo(m_DllFolderPath + "\\Profiles\\" + ObjProfile.Name + ".xml");
                        m_FileLastUpdateTime = fi.LastWriteTime;
                    }
                }
                WriteErrorLog(m_LogFolderpath, "Component Intialize : ");
            }
            catch (Exception ex)
            {
                WriteErrorLog(m_LogFolderpath, "Function Name : SQLInsertion , Error :" + ex.Message);
            }

        }

        #region "Send Exchange Data To SQl"
        /// <summary>
        /// Each line of RawData must deserialize as a PatterExchnCollection. A line that fails
        /// throws, and the catch below logs it, so nothing from that RawData is saved. When at
        /// least one record parsed, the whole text is saved unchanged, its path is queued, and the
        /// queue is drained right away on the caller's thread.
        /// </summary>
        public void SendExchDataToSQL(string RawData)
        {
            try
            {
                // Records are separated by Environment.NewLine. Lines separated only by a
                // different line break stay joined and are parsed as one record.
                string[] ExchDetails = Regex.Split(RawData, Environment.NewLine);
                bool bHasRecords = false;
                foreach (string strExchRec in ExchDetails)
                {
                    XmlSerializer deserializer = new XmlSerializer(typeof(PatterExchnCollection));

                    // Every "&" becomes "&amp;" so that raw ampersands parse. An entity already
                    // present, such as "&lt;", becomes "&amp;lt;" and deserializes as the literal
                    // text "&lt;".
                    var reader = new StringReader(strExchRec.Replace("&", "&amp;"));

                    using (reader)
                    {
                        // Empty elements, such as the one left after a trailing newline, are
                        // skipped. The using block still disposes the reader that was created for
                        // them.
                        if (string.IsNullOrEmpty(strExchRec))
                        {
                            continue;
                        }

                        var Patterns = (PatterExchnCollection)deserializer.Deserialize(reader);


                        // Only whether some record parsed is recorded. The parsed objects are
                        // thrown away here, and GetQuery parses the file again when it builds the
                        // SQL.
                        if (Patterns != null)
                        {
                            bHasRecords = true;
                        }

                    }
                }

                if (bHasRecords)
                {
                    // The file name is the current tick count plus ".exch" (m_Extension with its
                    // '*' trimmed). That gives Success\<ticks>.exch, which the worker's GetFiles
                    // pattern also matches.
                    string strExchSuccessFilePath = m_ExchSuccessFilePath.TrimEnd('\\') + "\\" + DateTime.Now.Ticks.ToString() + m_Extension.TrimStart('*');

                    // The raw, unescaped text is stored, so GetQuery applies the same "&" escaping
                    // again when it reads the file.
                    File.AppendAllText(strExchSuccessFilePath, RawData);
                    lock (_insertQueryWaitingList.Value)
                    {
                        _insertQueryWaitingList.Value.Enqueue(strExchSuccessFilePath);
                    }
                    // Drains the whole queue, including paths the worker queued. A caller can
                    // therefore block here for many files.
                    InsertSuccessExchDataToSQL();
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog(m_LogFolderpath, "Function Name : SendExchDataToSQL , Error :" + ex.Message);
            }
        }
        #endregion

        #region "Create Data Table"

        /// <summary>
        /// Adds 18 columns in a fixed order, typed object except Id, ProfileId (int) and DataOwner
        /// (DateTime). Calling it a second time makes Columns.Add throw on the duplicate name,
        /// which is caught and logged.
        /// </summary>
        private bool CreateColumnInExchDataTable()
        {
            bool IsSuccess = true;
            try
            {
                m_ExchDataTable.TableName = "tblExchangeSensitiveData";

                DataColumn Id = new DataColumn("Id");
                Id.DataType = typeof(int);
                m_ExchDataTable.Columns.Add(Id);

                DataColumn _When = new DataColumn("_When");
                _When.DataType = typeof(object);
                m_ExchDataTable.Columns.Add(_When);

                DataColumn MailPath = new DataColumn("MailPath");
                MailPath.DataType = typeof(object);
                m_ExchDataTable.Columns.Add(MailPath);

                DataColumn ClassificationType = new DataColumn("ClassificationType");
                ClassificationType.DataType = typeof(object);
                m_ExchDataTable.Columns.Add(ClassificationType);

                DataColumn PropertyValue = new DataColumn("PropertyValue");
                PropertyValue.DataType = typeof(object);
                m_ExchDataTable.Columns.Add(PropertyValue);

                DataColumn DataOwner = new DataColumn("DataOwner");
                DataOwner.DataType = typeof(DateTime);
                m_ExchDataTable.Columns.Add(DataOwner);

                DataColumn InsertionTime = new DataColumn("InsertionTime");
                InsertionTime.DataType = typeof(object);
                m_ExchDataTable.Columns.Add(InsertionTime);

                DataColumn ExchangeServer = new DataColumn("ExchangeServer");
                ExchangeServer.DataType = typeof(object);
                m_ExchDataTable.Columns.Add(ExchangeServer);

                DataColumn Confidence = new DataColumn("Confidence");
                Confidence.DataType = typeof(object);
                m_ExchDataTable.Columns.Add(Confidence);

                DataColumn Subject = new DataColumn("Subject");
                Subject.DataType = typeof(object);
                m_ExchDataTable.Columns.Add(Subject);

                DataColumn MailboxName = new DataColumn("MailboxName");
                MailboxName.DataType = typeof(object);
                m_ExchDataTable.Columns.Add(MailboxName);

                DataColumn ProfileId = new DataColumn("ProfileId");
                ProfileId.DataType = typeof(int);
                m_ExchDataTable.Columns.Add(ProfileId);

                DataColumn ItemGUID = new DataColumn("ItemGUID");
                ItemGUID.DataType = typeof(object);
                m_ExchDataTable.Columns.Add(ItemGUID);

                DataColumn LastAccessTime = new DataColumn("LastAccessTime");
                LastAccessTime.DataType = typeof(object);
                m_ExchDataTable.Columns.Add(LastAccessTime);

                DataColumn ReservedStr1 = new DataColumn("ReservedStr1");
                ReservedStr1.DataType = typeof(object);
                m_ExchDataTable.Columns.Add(ReservedStr1);

                DataColumn ReservedStr2 = new DataColumn("ReservedStr2");
                ReservedStr2.DataType = typeof(object);
                m_ExchDataTable.Columns.Add(ReservedStr2);

                DataColumn ReservedInt1 = new DataColumn("ReservedInt1");
                ReservedInt1.DataType = typeof(object);
                m_ExchDataTable.Columns.Add(ReservedInt1);

                DataColumn ReservedInt2 = new DataColumn("ReservedInt2");
                ReservedInt2.DataType = typeof(object);
                m_ExchDataTable.Columns.Add(ReservedInt2);

                IsSuccess = true;
            }
            catch (Exception ex)
            {
                WriteErrorLog(m_LogFolderpath, "Function Name : CreateColumnInExchDataTable , Error :" + ex.Message);
            }
            return IsSuccess;
        }

        /// <summary>
        /// Adds 17 columns in the same order as the CREATE TABLE for tblExchErrorInfo in
        /// CreateDestinationDB. SqlBulkCopy without column mappings matches columns by position, so
        /// reordering either side shifts values into the wrong columns.
        /// </summary>
        private bool CreateColumnInExchFailedDataTable()
        {
            bool IsSuccess = true;
            try
            {
                // The table name is reused as the SqlBulkCopy destination in
                // BulkErrorInfoInsertInMainDB.
                m_ExchFailedDataTable.TableName = "tblExchErrorInfo";

                // SqlBulkCopy ignores source values for the server's identity column unless
                // KeepIdentity is set, so this column can stay empty.
                DataColumn Id = new DataColumn("Id");
                Id.DataType = typeof(int);
                m_ExchFailedDataTable.Columns.Add(Id);

                DataColumn ClassifierType = new DataColumn("ClassifierType");
                ClassifierType.DataType = typeof(object);
                m_ExchFailedDataTable.Columns.Add(ClassifierType);

                DataColumn AgentServer = new DataColumn("AgentServer");
                AgentServer.DataType = typeof(object);
                m_ExchFailedDataTable.Columns.Add(AgentServer);

                DataColumn MailPath = new DataColumn("MailPath");
                MailPath.DataType = typeof(object);
                m_ExchFailedDataTable.Columns.Add(MailPath);

                DataColumn ErrorMessage = new DataColumn("ErrorMessage");
                ErrorMessage.DataType = typeof(object);
                m_ExchFailedDataTable.Columns.Add(ErrorMessage);

                // Typed DateTime, so DumpFailedData can parse it back and write it in the
                // underscore format that ReadFailedDumpExchData expects.
                DataColumn ErrorTime = new DataColumn("ErrorTime");
                ErrorTime.DataType = typeof(DateTime);
                m_ExchFailedDataTable.Columns.Add(ErrorTime);

                DataColumn Criticality = new DataColumn("Criticality");
                Criticality.DataType = typeof(object);
                m_ExchFailedDataTable.Columns.Add(Criticality);

                DataColumn ExchangeServer = new DataColumn("ExchangeServer");
                ExchangeServer.DataType = typeof(object);
                m_ExchFailedDataTable.Columns.Add(ExchangeServer);

                DataColumn ProfileId = new DataColumn("ProfileId");
                ProfileId.DataType = typeof(int);
                m_ExchFailedDataTable.Columns.Add(ProfileId);

                DataColumn ItemGUID = new DataColumn("ItemGUID");
                ItemGUID.DataType = typeof(string);
                m_ExchFailedDataTable.Columns.Add(ItemGUID);

                DataColumn Subject = new DataColumn("Subject");
                Subject.DataType = typeof(string);
                m_ExchFailedDataTable.Columns.Add(Subject);

                DataColumn MailboxName = new DataColumn("MailboxName");
                MailboxName.DataType = typeof(string);
                m_ExchFailedDataTable.Columns.Add(MailboxName);

                DataColumn ReservedInt1 = new DataColumn("ReservedInt1");
                ReservedInt1.DataType = typeof(int);
                m_ExchFailedDataTable.Columns.Add(ReservedInt1);

                DataColumn ReservedInt2 = new DataColumn("ReservedInt2");
                ReservedInt2.DataType = typeof(int);
                m_ExchFailedDataTable.Columns.Add(ReservedInt2);

                DataColumn ReservedStr1 = new DataColumn("ReservedStr1");
                ReservedStr1.DataType = typeof(object);
                m_ExchFailedDataTable.Columns.Add(ReservedStr1);

                DataColumn ReservedStr2 = new DataColumn("ReservedStr2");
                ReservedStr2.DataType = typeof(object);
                m_ExchFailedDataTable.Columns.Add(ReservedStr2);

                DataColumn ReservedDateTime = new DataColumn("ReservedDateTime");
                ReservedDateTime.DataType = typeof(object);
                m_ExchFailedDataTable.Columns.Add(ReservedDateTime);

                IsSuccess = true;
            }
            catch (Exception ex)
            {
                WriteErrorLog(m_LogFolderpath, "Function Name : CreateColumnInExchFailedDataTable , Error :" + ex.Message);
            }
            return IsSuccess;
        }

        #endregion


        #region "Insert Exchange Failed"

        /// <summary>
        /// Adds one error row directly to the in-memory buffer and flushes it once it holds more
        /// than 50 rows. The Reserved* parameters are accepted but not stored. The token
        /// replacements turn "aLEP_SYMLbLEP_SYMG" into "a&lt;b&gt;".
        /// </summary>
        private void InsertExchFailedDataInTable(string ClassifierType, string AgentServer, string MailPath, string ErrorMessage, DateTime ErrorTime, string Criticality, string ExchangeServer, int ProfileId, string ItemGUID, string Subject, string MailboxName,
            int ReservedInt1, int ReservedInt2, string ReservedStr1, string ReservedStr2, DateTime ReservedDateTime)
        {
            try
            {
                DataRow row = m_ExchFailedDataTable.NewRow();

                row["ClassifierType"] = ClassifierType;

                row["AgentServer"] = AgentServer;

                row["MailPath"] = MailPath.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">");

                row["ErrorMessage"] = ErrorMessage;

                row["ErrorTime"] = ErrorTime;

                row["Criticality"] = Criticality;

                row["ExchangeServer"] = ExchangeServer;

                row["ProfileId"] = ProfileId;

                row["ItemGUID"] = ItemGUID;

                row["Subject"] = Subject.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">");

                row["MailboxName"] = MailboxName.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">");

                m_ExchFailedDataTable.Rows.Add(row);


                // The check is "> 50", so the flush happens when the 51st row is added.
                if (m_ExchFailedDataTable.Rows.Count > 50)
                {
                    BulkErrorInfoInsertInMainDB();
                }

            }
            catch (Exception ex)
            {
                WriteErrorLog(m_LogFolderpath, "Function Name : InsertExchFailedDataInTable , Error :" + ex.Message);
            }

        }

        /// <summary>
        /// Writes one error record to its own new Failed\&lt;ticks&gt;.txt file instead of the
        /// in-memory buffer. On a later pass ReadFailedDumpExchData reads it back, loads it into
        /// the DataTable and bulk-copies it. The Reserved* parameters are not written.
        /// </summary>
        public void DumpExchError(string ClassifierType, string AgentServer, string MailPath, string ErrorMessage, DateTime ErrorTime, string Criticality, string ExchangeServer, int ProfileId, string ItemGUID, string Subject, string MailboxName,
           int ReservedInt1, int ReservedInt2, string ReservedStr1, string ReservedStr2, DateTime ReservedDateTime)
        {
            try
            {
                // Encodes the time as yyyy_MM_dd_HH_mm_ss_tt, so 14:05:09 ends in "_14_05_09_PM".
                // The reader uses only the first six parts. HH is already a 24-hour value, so the
                // AM/PM part is not needed to rebuild the time.
                string strErrorTime = ErrorTime.ToString("yyyy") + "_" + ErrorTime.ToString("MM") + "_" + ErrorTime.ToString("dd") + "_" + ErrorTime.ToString("HH") + "_" + ErrorTime.ToString("mm") + "_" + ErrorTime.ToString("ss") + "_" + ErrorTime.ToString("tt");
                // Strips surrounding angle brackets, so "<abc>" is stored as "abc".
                string strItemGUID = ItemGUID.TrimStart('<');
                strItemGUID = strItemGUID.TrimEnd('>');

                // Eleven fields joined by "<LEP_SEP>", one record per line. MailPath and Subject
                // keep their LEP_SYML/LEP_SYMG tokens, which the reader replaces. MailboxName is
                // converted here already.
                string strData = ClassifierType + "<LEP_SEP>" + AgentServer + "<LEP_SEP>" + MailPath + "<LEP_SEP>" + ErrorMessage + "<LEP_SEP>" + strErrorTime + "<LEP_SEP>" + Criticality + "<LEP_SEP>"
                    + ExchangeServer + "<LEP_SEP>" + ProfileId.ToString() + "<LEP_SEP>" + strItemGUID + "<LEP_SEP>" + Subject + "<LEP_SEP>" + MailboxName.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">") + Environment.NewLine;
                File.AppendAllText(m_ExchFailedFilePath + "\\" + DateTime.Now.Ticks.ToString() + ".txt", strData);

            }
            catch (Exception ex)
            {
                WriteErrorLog(m_LogFolderpath, "Function Name : InsertExchFailedDataInTable , Error :" + ex.Message);
            }
        }

        #endregion

        #region "Insert Exchange data"

        /// <summary>
        /// Fills one row of m_ExchDataTable, converting the LEP_SYML/LEP_SYMG tokens in MailPath,
        /// Subject and MailboxName to "&lt;" and "&gt;". Unlike the error buffer, it never flushes.
        /// Any exception is logged and the row is dropped.
        /// </summary>
        private void InsertExchDataInTable(DateTime _When, string MailPath, string ClassificationType, string PropertyValue, string DataOwner, DateTime InsertionTime, string ExchangeServer,
            string Confidence, string Subject, string MailboxName, int ProfileId, string ItemGUID, DateTime LastAccessTime, string ReservedStr1, string ReservedStr2,
            int ReservedInt1, int ReservedInt2, DateTime ReservedDateTime)
        {

            try
            {
                DataRow row = m_ExchDataTable.NewRow();

                row["_When"] = _When;

                row["MailPath"] = MailPath.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">"); ;
                row["ClassificationType"] = ClassificationType;
                row["PropertyValue"] = PropertyValue;
                row["DataOwner"] = DataOwner;
                row["InsertionTime"] = InsertionTime;
                row["ExchangeServer"] = ExchangeServer;
                row["Confidence"] = Confidence;
                row["Subject"] = Subject.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">");
                row["MailboxName"] = MailboxName.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">");
                row["ProfileId"] = ProfileId;
                row["ItemGUID"] = ItemGUID;
                row["LastAccessTime"] = LastAccessTime;
                row["ReservedStr1"] = ReservedStr1;
                row["ReservedStr2"] = ReservedStr2;
                row["ReservedInt1"] = ReservedInt1;
                row["ReservedInt2"] = ReservedInt2;
                row["ReservedDateTime"] = ReservedDateTime;

                m_ExchDataTable.Rows.Add(row);



            }
            catch (Exception ex)
            {
                WriteErrorLog(m_LogFolderpath, "Function Name : InsertExchDataInTable , Error :" + ex.Message);
            }

        }


        #endregion

        #region "Read/Write DBInfo File"
        private bool ReadDBInfo(string DataBaseInfoPath = "")
        {
            bool result = false;
            try
            {
                if (DataBaseInfoPath == "")
                {
                    DataBaseInfoPath = m_DllFolderPath + "\\dbinfo.dat";
                }
                string[] DBInfo = File.ReadAllLines(DataBaseInfoPath,Encoding.Unicode);

                if (DBInfo.Length > 5)
                {
                    m_DBInfo = new DatabaseInfo();
                    m_DBInfo.ServerName = DBInfo[1];
                    m_DBInfo.WindowsAuthentication = true;
                    if (Int32.Parse(DBInfo[2]) == 0)
                    {
                        m_DBInfo.WindowsAuthentication = false;
                        m_DBInfo.UserName = DBInfo[3];
                        m_DBInfo.Password = SysazoEncryption.DecryptString(DBInfo[4]);
                    }
                    m_DBInfo.DatabaseName = DBInfo[5];
                    result = true;
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog(m_LogFolderpath, "Function Name : ReadDBInfo , Error :" + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Pulls five values out of the profile's DBConnectionString by splitting on "&lt;/" and
        /// keeping the text after the last "&gt;" in each piece.
        /// "&lt;S&gt;srv&lt;/S&gt;&lt;D&gt;db&lt;/D&gt;&lt;U&gt;u&lt;/U&gt;&lt;P&gt;p&lt;/P&gt;&lt;I&gt;1&lt;/I&gt;"
        /// gives srv, db, u, p and 1, in the order server, database, user, password,
        /// integrated-security flag.
        /// </summary>
        private bool ReadDBInfo(XMLManager.Profile ObjProfile)
        {
            bool result = false;
            try
            {
                string strDBInfo = ObjProfile.DBConnectionString.ToString();

                string[] DBInfo = Regex.Split(strDBInfo, "</");

                string ServerName = Regex.Split(DBInfo[0], ">").LastOrDefault();

                string DBName = Regex.Split(DBInfo[1], ">").LastOrDefault();

                string MySQLUser = Regex.Split(DBInfo[2], ">").LastOrDefault();

                string MySQLPassword = Regex.Split(DBInfo[3], ">").LastOrDefault();

                // Index 4 is read before the length check below, so a string with fewer than five
                // "</" pieces throws. The empty catch then returns false and leaves m_DBInfo
                // unchanged.
                string IntegratedSecurity = Regex.Split(DBInfo[4], ">").LastOrDefault();

                if (DBInfo.Length > 3)
                {
                    m_DBInfo = new DatabaseInfo();
                    m_DBInfo.ServerName = ServerName;
                    m_DBInfo.WindowsAuthentication = true;
                    // "0" selects SQL login with the decrypted password. Any other number keeps
                    // Windows authentication, and the user and password values are ignored.
                    if (Int32.Parse(IntegratedSecurity) == 0)
                    {
                        m_DBInfo.WindowsAuthentication = false;
                        m_DBInfo.UserName = MySQLUser;
                        m_DBInfo.Password = SysazoEncryption.DecryptString(MySQLPassword);
                    }
                    m_DBInfo.DatabaseName = DBName;
                    result = true;
                }
            }
            catch (Exception)
            {
            }
            return result;
        }
        #endregion

        #region "Check/Make SQL connection"

        /// <summary>
        /// Builds a connection string from m_DBInfo with a 120-second connect timeout, stores a new
        /// SqlConnection through the ref parameter and opens it. It returns true only if Open
        /// succeeds. Failures are logged, and the caller keeps the new but unopened object.
        /// </summary>
        private bool MakeSQLConnection(ref SqlConnection ObjSqlConnection)
        {
            bool result = false;

            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                builder.InitialCatalog = m_DBInfo.DatabaseName;
                builder.DataSource = m_DBInfo.ServerName;
                builder.ConnectTimeout = 120;
                // ServicePointManager settings are process-wide. Because of "|=", each call adds
                // these protocol flags to whatever is already set and removes none.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                if (m_DBInfo.WindowsAuthentication)
                {
                    builder.IntegratedSecurity = m_DBInfo.WindowsAuthentication;
                }
                else
                {
                    builder.UserID = m_DBInfo.UserName;
                    builder.Password = m_DBInfo.Password;
                }
                string connectionString = builder.ConnectionString;
                if (m_DBInfo.WindowsAuthentication)
                {
                    // SqlClient accepts "SSPI" as a value equivalent to True for Integrated
                    // Security. The same replacement recurs wherever a connection string is built
                    // here.
                    connectionString = connectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");
                }

                ObjSqlConnection = new SqlConnection(connectionString);

                ObjSqlConnection.Open();
                result = true;
            }
            catch (Exception ex)
            {
                WriteErrorLog(m_LogFolderpath, "Function Name : MakeSQLConnection , Error :" + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Tests for a table by running SELECT COUNT(*) against it on an already open connection.
        /// Any exception, whether a missing table, a closed connection or missing permission,
        /// counts as "does not exist" and is logged. The table name is concatenated into the SQL,
        /// so only the fixed names used here are passed.
        /// </summary>
        private bool CheckTableExistance(SqlConnection ObjSqlConnection, string TableName)
        {
            bool IsTableExist = false;
            string sql = "SELECT COUNT(*) FROM " + TableName;
            try
            {
                using (SqlCommand ObjSqlCommand = new SqlCommand(sql, ObjSqlConnection))
                {
                    ObjSqlCommand.ExecuteScalar();
                    IsTableExist = true;
                }
            }
            catch
            {
                IsTableExist = false;
                WriteErrorLog(m_LogFolderpath, TableName + "SQL Table ont exist.");
            }
            return IsTableExist;
        }

        /// <summary>
        /// Same test over a fresh connection built from m_DBInfo with a 300-second timeout, for use
        /// when m_ObjSqlConnection cannot be relied on. A failure in Open is not caught here and
        /// reaches the worker's outer catch, which ends that worker run; the completion handler
        /// then restarts it.
        /// </summary>
        private bool CheckTableExistance(string TableName)
        {
            bool IsTableExist = false;

            if (m_DBInfo != null)
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                builder.DataSource = m_DBInfo.ServerName;
                builder.InitialCatalog = m_DBInfo.DatabaseName;
                builder.IntegratedSecurity = m_DBInfo.WindowsAuthentication;
                builder.UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName;
                builder.Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password;

                string conStr = builder.ConnectionString;

                conStr = conStr.Replace("Integrated Security=True", "Integrated Security=SSPI");

                using (SqlConnection connection = new SqlConnection(conStr.TrimEnd(';') + ";" + "Connection TimeOut=300"))
                {
                    if (connection.State.ToString() == "Closed")
                    {
                        connection.Open();
                    }

                    string sql = "SELECT COUNT(*) FROM " + TableName;
                    try
                    {
                        using (SqlCommand ObjSqlCommand = new SqlCommand(sql, connection))
                        {
                            ObjSqlCommand.ExecuteScalar();
                            IsTableExist = true;
                        }
                    }
                    catch
                    {
                        IsTableExist = false;
                        WriteErrorLog(m_LogFolderpath, TableName + "SQL Table ont exist.");
                    }
                }
            }
            return IsTableExist;
        }

        #endregion

        #region "Insert Into DB Failed"

        /// <summary>
        /// Bulk-copies the buffered error rows to tblExchErrorInfo over a fresh connection and
        /// clears the buffer on success. If the copy or the connection fails, DumpFailedData saves
        /// the rows as Failed text files and the buffer is cleared, so ReadFailedDumpExchData
        /// retries them on a later pass. Returns true only after WriteToServer completes.
        /// </summary>
        private bool BulkErrorInfoInsertInMainDB()
        {
            bool result = false;
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
                builder.DataSource = m_DBInfo.ServerName;
                builder.InitialCatalog = m_DBInfo.DatabaseName;
                builder.IntegratedSecurity = m_DBInfo.WindowsAuthentication;
                builder.UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName;
                builder.Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password;

                string conStr = builder.ConnectionString;

                conStr = conStr.Replace("Integrated Security=True", "Integrated Security=SSPI");

                using (SqlConnection connection = new SqlConnection(conStr.TrimEnd(';') + ";" + "Connection TimeOut=300"))
                {
                    if (connection.State.ToString() == "Closed")
                    {
                        connection.Open();
                    }
                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(connection))
                    {
                        bulkCopy.DestinationTableName = m_ExchFailedDataTable.TableName;
                        try
                        {
                            // Holding the lock during the copy keeps DumpFailedData and
                            // ReadFailedDumpExchData from changing the rows while they are sent.
                            lock (Locker_Failed)
                            {
                                bulkCopy.WriteToServer(m_ExchFailedDataTable);
                                result = true;
                                m_ExchFailedDataTable.Clear();
                            }
                        }
                        catch (Exception ex)
                        {
                            lock (Locker_Failed)
                            {
                                DumpFailedData();
                                m_ExchFailedDataTable.Clear();
                            }

                            WriteErrorLog(m_LogFolderpath, "Function Name : BulkErrorInfoInsertInMainDB  , Error 1 :" + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // This path covers a failure to build or open the connection. The rows go to disk
                // just as when the copy itself fails.
                lock (Locker_Failed)
                {
                    DumpFailedData();
                    m_ExchFailedDataTable.Clear();
                }

                WriteErrorLog(m_LogFolderpath, "Function Name : BulkErrorInfoInsertInMainDB , Error 2 :" + ex.Message);

            }
            return result;
        }

        /// <summary>
        /// Drains the path queue over one connection. Each file becomes T-SQL through GetQuery,
        /// which runs full batches of 100 statements itself and returns the rest; that rest runs
        /// here. The file's server name is then added to ExchangeServerDetails if missing. A file
        /// is deleted only if both commands ran without an exception; otherwise it stays for
        /// ReadSuccessDumpExchData to queue again.
        /// </summary>
        private void InsertSuccessExchDataToSQL()
        {
            try
            {
                // Counts files taken from the queue. It is incremented before the check, so the
                // settings file is looked at on the 21st file, then the 42nd, and so on. When that
                // file has changed, the loop stops and leaves the remaining paths queued for the
                // worker.
                int _reConnectCounter = 0;

                string strJoinSqlConnectionString = new SqlConnectionStringBuilder
                {
                    DataSource = m_DBInfo.ServerName,
                    InitialCatalog = m_DBInfo.DatabaseName,
                    IntegratedSecurity = m_DBInfo.WindowsAuthentication,
                    UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName,
                    Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password
                }.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");

                using (SqlConnection connection = new SqlConnection(strJoinSqlConnectionString.TrimEnd(';') + ";" + "Connection TimeOut=300"))
                {
                    WriteErrorLog(m_LogFolderpath, "_insertQueryWaitingList : " + _insertQueryWaitingList.Value.Count().ToString());

                    if (connection.State.ToString() == "Closed")
                    {
                        connection.Open();
                    }

                    while (_insertQueryWaitingList.Value.Count > 0)
                    {
                        _reConnectCounter++;

                        bool IsSQLQueryExecuted = true;

                        using (SqlCommand _Sqlcommand = new SqlCommand())
                        {
                            _Sqlcommand.Connection = connection;
                            _Sqlcommand.CommandTimeout = 180;

                            // Checked before the dequeue, so a stop request leaves the remaining
                            // paths in the queue and their files on disk.
                            if (m_bIsThreadRunning == false)
                            {
                                break;
                            }

                            if (_reConnectCounter > 20)
                            {
                                _reConnectCounter = 0;

                                // bIsFileUpdate also stores the new timestamp, so a change
                                // detected here is not reported again to the worker's own check.
                                if (bIsFileUpdate())
                                {
                                    break;
                                }
                            }

                            // Reopens the connection if a failed command left it closed, so one
                            // bad file does not end the drain.
                            if (connection.State != System.Data.ConnectionState.Open)
                            {
                                connection.Open();
                            }

                            string cacheFilePath = string.Empty;

                            lock (_insertQueryWaitingList.Value)
                            {
                                cacheFilePath = _insertQueryWaitingList.Value.Dequeue();
                            }

                            string serverName = string.Empty;

                           

                            // GetQuery returns null and leaves serverName empty for a path whose
                            // file no longer exists, for example one merged away by
                            // MergeSuccessDumpExchData. Both executes below are then skipped and
                            // nothing is deleted.
                            _Sqlcommand.CommandText = GetQuery(cacheFilePath, _Sqlcommand, ref serverName);

                            try
                            {
                                // Runs the remainder only if a server name was captured and some
                                // text is left. When the statement count was an exact multiple of
                                // 100, GetQuery has already run everything and returns an empty
                                // string.
                                if (!string.IsNullOrEmpty(serverName) && !string.IsNullOrEmpty(_Sqlcommand.CommandText))
                                {
                                    int signal = _Sqlcommand.ExecuteNonQuery();
                                    WriteErrorLog(m_LogFolderpath, "Number of Data Inserted : " + signal.ToString());
                                }
                            }
                            catch (Exception ex)
                            {
                                WriteErrorLog(m_LogFolderpath, "ExecuteNonQuery 1 Catch : Error : " + ex.Message);
                                // The failing SQL text is also logged, but only if the
                                // lass_query_log subfolder exists under the log folder. Creating
                                // that folder turns the extra logging on.
                                if (Directory.Exists(m_LogFolderpath + "\\lass_query_log"))
                                {
                                    WriteErrorLog(m_LogFolderpath + "\\lass_query_log", "Query 1 -> : " + _Sqlcommand.CommandText);
                                }

                                IsSQLQueryExecuted = false;
                            }

                            // Registers the server name if it is missing, passing it as a
                            // parameter rather than splicing it into the SQL. The command is new
                            // for each file, so the parameter is added only once.
                            _Sqlcommand.CommandText = @"if not Exists(select ExchangeServer from ExchangeServerDetails where exchangeServer= @ExchangeServer)
                                                                begin
                                                                insert into ExchangeServerDetails([ExchangeServer]) Values(@ExchangeServer)
                                                                end                                                                
                                                                ";
                            _Sqlcommand.Parameters.AddWithValue("@ExchangeServer", serverName);

                            try
                            {
                                if (!string.IsNullOrEmpty(serverName) && !string.IsNullOrEmpty(_Sqlcommand.CommandText))
                                {
                                    int signal = _Sqlcommand.ExecuteNonQuery();
                                    WriteErrorLog(m_LogFolderpath, "Number of Data Inserted : " + signal.ToString());
                                }
                            }
                            catch (Exception ex)
                            {
                                WriteErrorLog(m_LogFolderpath, "ExecuteNonQuery 2 Catch : Error : " + ex.Message);
                                if (Directory.Exists(m_LogFolderpath + "\\lass_query_log"))
                                {
                                    WriteErrorLog(m_LogFolderpath + "\\lass_query_log", "Query 2 -> : " + _Sqlcommand.CommandText);
                                }

                                IsSQLQueryExecuted = false;
                            }

                            _Sqlcommand.Dispose();

                            // A file whose upload failed is kept on disk and queued again by
                            // ReadSuccessDumpExchData on a later pass. A later retry runs its
                            // statements again, and the exists checks inside each statement keep
                            // that from adding duplicate rows.
                            if (File.Exists(cacheFilePath))
                            {
                                if (IsSQLQueryExecuted)
                                {
                                    File.Delete(cacheFilePath);
                                    WriteErrorLog(m_LogFolderpath, "Processed File Name : " + cacheFilePath);
                                    IsSQLQueryExecuted = true;
                                }
                            }
                            GC.Collect();
                        }
                    }
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog(m_LogFolderpath, "Function Name : InsertSuccessExchDataToSQL , Error :" + ex.Message);
            }
        }

        /// <summary>
        /// Called by the worker before each drain. It first merges small cache files, then queues
        /// every .exch file in the Success folder, oldest first by creation day of year and then
        /// time of day. It stops after the enqueue that takes the queue above 100 entries, so at
        /// most 101 entries are queued and the remaining files wait for a later pass.
        /// </summary>
        private void ReadSuccessDumpExchData()
        {
            try
            {
                WriteErrorLog(m_LogFolderpath, "ReadSuccessDumpExchData : ");
                if (Directory.Exists(m_ExchSuccessFilePath))
                {
                    MergeSuccessDumpExchData();
                    Thread.Sleep(100);

                    DirectoryInfo d = new DirectoryInfo(m_ExchSuccessFilePath);
                    FileInfo[] Files = d.GetFiles(this.m_Extension);

                    var _orderedList = Files
                   .OrderBy(file => file.CreationTime.DayOfYear)
                   .ThenBy(file => file.CreationTime.TimeOfDay).ToList();
                    WriteErrorLog(m_LogFolderpath, "File in Queue : " + _orderedList.Count().ToString());

                    foreach (FileInfo file in _orderedList)
                    {
                        lock (_insertQueryWaitingList.Value)
                        {
                            _insertQueryWaitingList.Value.Enqueue(file.FullName);

                            if (_insertQueryWaitingList.Value.Count() > 100)
                            {
                                break;
                            }
                        }
                    }

                    // The counter checked here is advanced only by EnumerateResidueDumps.
                    if (iEnumerateResidueDumpsCount > 30)
                    {
                        this.Dispose();
                        iEnumerateResidueDumpsCount = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog(m_LogFolderpath, "Function Name : ReadSuccessDumpExchData , Error :" + ex.Message);
            }

        }

        /// <summary>
        /// Combines Success files smaller than 35000 bytes into new tick-named .exch files and
        /// deletes the originals. This reduces the number of files GetQuery must open. The target
        /// files are created after the file list was taken, so they are not merged again until a
        /// later pass.
        /// </summary>
        private void MergeSuccessDumpExchData()
        {
            try
            {
                WriteErrorLog(m_LogFolderpath, "MergeSuccessDumpExchData");
                if (Directory.Exists(m_ExchSuccessFilePath))
                {
                    DirectoryInfo d = new DirectoryInfo(m_ExchSuccessFilePath);
                    FileInfo[] Files = d.GetFiles(this.m_Extension);



                    var _orderedList = Files.OrderBy(file => file.CreationTime.DayOfYear).ThenBy(file => file.CreationTime.TimeOfDay).Where(file => file.Length < 35000).ToList();

                    // Counts files appended to the current target. The first target gets 20 files.
                    // On the 21st the count resets and a new target starts with that file, after
                    // which 20 more are appended. Targets after the first therefore hold 21 files
                    // each.
                    int _filescounter = 0;

                    string targetFilename = DateTime.Now.Ticks.ToString() + ".exch";

                    foreach (FileInfo file in _orderedList)
                    {
                        if (file.Length < 35000)
                        {
                            if (_filescounter < 20)
                            {
                                _filescounter++;
                                string loggerContent = File.ReadAllText(file.FullName);
                                File.AppendAllText(m_ExchSuccessFilePath + "\\" + targetFilename, loggerContent);
                                File.Delete(file.FullName);

                            }
                            else
                            {
                                _filescounter = 0;
                                targetFilename = DateTime.Now.Ticks.ToString() + ".exch";

                                string loggerContent = File.ReadAllText(file.FullName);
                                File.AppendAllText(m_ExchSuccessFilePath + "\\" + targetFilename, loggerContent);
                                File.Delete(file.FullName);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog(m_LogFolderpath, "Function Name : ReadSuccessDumpExchData , Error :" + ex.Message);
            }

        }

        /// <summary>
        /// Reloads every Failed text file into the error buffer, line by line, splitting fields on
        /// "&lt;LEP_SEP&gt;", and bulk-copies whenever the buffer passes 50 rows. A file is deleted
        /// only after all its lines were added. An exception stops the whole scan and leaves that
        /// file and the rest in place.
        /// </summary>
        private void ReadFailedDumpExchData()
        {
            try
            {

                IEnumerable<string> files = Directory.EnumerateFiles(m_ExchFailedFilePath);

                // Held for the whole scan. BulkErrorInfoInsertInMainDB and DumpFailedData take the
                // same lock again on this thread.
                lock (Locker_Failed)
                {
                    foreach (string file in files)
                    {
                        string strData = File.ReadAllText(file);

                        string[] strRecords = Regex.Split(strData, Environment.NewLine);

                        for (int intRecCount = 0; intRecCount < strRecords.Count(); intRecCount++)
                        {
                            if (strRecords[intRecCount] != "")
                            {
                                string[] strColumns = Regex.Split(strRecords[intRecCount], "<LEP_SEP>");
                                if (strColumns.Count() >= 10)
                                {

                                    DataRow row = m_ExchFailedDataTable.NewRow();

                                    row["ClassifierType"] = strColumns[0];

                                    row["AgentServer"] = strColumns[1];

                                    row["MailPath"] = strColumns[2].Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">");

                                    row["ErrorMessage"] = strColumns[3];

                                    // Rebuilds the time from the first six underscore parts. Parts
                                    // Y, M, D, 14, 05 and 09 become "Y-M-D 14:05:09" for
                                    // DateTime.Parse, and the trailing AM/PM part is dropped.
                                    string[] strDateColumns = strColumns[4].Split('_');

                                    string strErrorTime = string.Format("{0}-{1}-{2} {3}:{4}:{5}", strDateColumns[0], strDateColumns[1], strDateColumns[2], strDateColumns[3], strDateColumns[4], strDateColumns[5]);

                                    row["ErrorTime"] = DateTime.Parse(strErrorTime);

                                    row["Criticality"] = strColumns[5];

                                    row["ExchangeServer"] = strColumns[6];

                                    // The string is stored into an int column. The DataTable
                                    // converts numeric text such as "3" to 3, and non-numeric text
                                    // throws.
                                    row["ProfileId"] = strColumns[7];

                                    row["ItemGUID"] = strColumns[8];


                                    row["Subject"] = strColumns[9].Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">");

                                    row["MailboxName"] = strColumns[10].Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">");

                                    // A twelfth field is treated as a reserved time in the same
                                    // underscore format and is stored as text in the object-typed
                                    // column. The writers in this class produce eleven fields.
                                    if (strColumns.Count() == 12)
                                    {
                                        string[] strReservedDateTime = strColumns[11].Split('_');

                                        string strReservedDTTime = string.Format("{0}-{1}-{2} {3}:{4}:{5}", strReservedDateTime[0], strReservedDateTime[1], strReservedDateTime[2], strReservedDateTime[3], strReservedDateTime[4], strReservedDateTime[5]);

                                        row["ReservedDateTime"] = strReservedDTTime;
                                    }

                                    m_ExchFailedDataTable.Rows.Add(row);

                                    if (m_ExchFailedDataTable.Rows.Count > 50)
                                    {
                                        BulkErrorInfoInsertInMainDB();
                                    }
                                }
                            }
                        }
                        File.Delete(file);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog(m_LogFolderpath, "Function Name : ReadFailedDumpExchData , Error :" + ex.Message);
            }
        }

        /// <summary>
        /// Writes every buffered error row to Failed text files in the same line format as
        /// DumpExchError, then clears the buffer. A new file starts after each 101 rows, so 250
        /// rows produce files of 101, 101 and 48 lines. An exception is logged, the method returns
        /// false, and the buffer is not cleared.
        /// </summary>
        private bool DumpFailedData()
        {
            bool result = true;
            try
            {
                int _recordCounter;
                lock (Locker_Failed)
                {
                    _recordCounter = 0;
                    if (m_ExchFailedDataTable.Rows.Count > 0)
                    {
                        string strLoggerContent = "";

                        foreach (DataRow row in m_ExchFailedDataTable.Rows)
                        {
                            _recordCounter++;

                            string ClassifierType = row["ClassifierType"].ToString();

                            string AgentServer = row["AgentServer"].ToString();

                            string MailPath = row["MailPath"].ToString().Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">");

                            string ErrorMessage = row["ErrorMessage"].ToString();

                            // The value goes through ToString and is parsed back, then written in
                            // the underscore format that ReadFailedDumpExchData expects.
                            DateTime ErrorTime = DateTime.Parse(row["ErrorTime"].ToString());

                            string strErrorTime = ErrorTime.ToString("yyyy") + "_" + ErrorTime.ToString("MM") + "_" + ErrorTime.ToString("dd") + "_" + ErrorTime.ToString("HH") + "_" + ErrorTime.ToString("mm") + "_" + ErrorTime.ToString("ss") + "_" + ErrorTime.ToString("tt");

                            string Criticality = row["Criticality"].ToString();

                            string ExchangeServer = row["ExchangeServer"].ToString();

                            int ProfileID = Convert.ToInt32(row["ProfileId"]);

                            string ItemGUID = row["ItemGUID"].ToString();

                            string Subject = row["Subject"].ToString().Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">");

                            string MailboxName = row["MailboxName"].ToString().Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">");

                            strLoggerContent = strLoggerContent + ClassifierType + "<LEP_SEP>" + AgentServer + "<LEP_SEP>" + MailPath + "<LEP_SEP>" + ErrorMessage + "<LEP_SEP>" +
                                    strErrorTime + "<LEP_SEP>" + Criticality + "<LEP_SEP>" + ExchangeServer + "<LEP_SEP>" +
                                    ProfileID.ToString() + "<LEP_SEP>" + ItemGUID + "<LEP_SEP>" + Subject + "<LEP_SEP>" + MailboxName.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">") + Environment.NewLine;

                            if (_recordCounter > 100)
                            {
                                // File names are tick counts. Two writes within the same tick go
                                // to the same file, which AppendAllText extends rather than
                                // overwrites.
                                File.AppendAllText(m_ExchFailedFilePath + "\\" + DateTime.Now.Ticks.ToString() + ".txt", strLoggerContent);
                                strLoggerContent = "";
                                _recordCounter = 0;
                            }
                        }

                        if (!string.IsNullOrEmpty(strLoggerContent))
                        {
                            File.AppendAllText(m_ExchFailedFilePath + "\\" + DateTime.Now.Ticks.ToString() + ".txt", strLoggerContent);
                        }
                    }
                    m_ExchFailedDataTable.Clear();
                }

            }
            catch (Exception ex)
            {
                WriteErrorLog(m_LogFolderpath, "Function Name : DumpFailedData , Error :" + ex.Message);
                result = false;
            }
            return result;
        }

        #endregion


        #region "BackGround worker and It Complete"

        /// <summary>
        /// Loops until StopSQLInsertion clears the flag, running one pass per minute. A pass
        /// creates the database and tables when the database name changes, refreshes the settings,
        /// then for each profile either uploads the Success files and error records, or tries to
        /// connect again and saves buffered error rows to disk. An exception ends this run; the
        /// completion handler then starts a new one straight away, without the one-minute wait.
        /// </summary>
        private void bgWorkerSqlHelper_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                WriteErrorLog(m_LogFolderpath, "Eneter in  : bgWorkerSqlHelper_DoWork ");
                while (m_bIsThreadRunning)
                {
                    if (m_OldDBName != m_DBInfo.DatabaseName)
                    {
                        if (m_CallFromDll && m_ObjProfile != null)
                        {
                            CreateDestinationDB(m_ObjProfile);
                        }
                        else
                        {
                            CreateDestinationDB();
                        }
                        m_OldDBName = m_DBInfo.DatabaseName;


                        WriteErrorLog(m_LogFolderpath, "Central Database IP : " + m_DBInfo.ServerName);
                        WriteErrorLog(m_LogFolderpath, "Central Database Name  : " + m_DBInfo.DatabaseName);
                    }
                    // m_CallFromDll is set only by the profile constructor. That branch handles
                    // one profile. The other branch walks every subdirectory of
                    // m_ClassifiedDataPath.
                    if (m_CallFromDll)
                    { 
                        // Re-parses the profile XML only when its file changed on disk. A parse
                        // that yields null keeps the old profile.
                        if (bIsFileUpdate())
                        {
                            if (m_ProfilePath.EndsWith("Profiles") == false)
                            {
                                m_DllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                                m_ProfilePath = m_DllFolderPath + "\\Profiles";
                            }

                            string XMLPath = m_ProfilePath + "\\" + m_ObjProfile.Name + ".xml";
                            Profile _profile = null;
                            if (File.Exists(XMLPath))
                            {
                                _profile = (Profile)XMLParser.ParseXML(XMLPath, typeof(Profile));
                                if (_profile != null)
                                {
                                    m_ObjProfile = _profile;
                                }
                            }
                        }

                        // Settings are read again on every pass, so the next comparison at the top
                        // of the loop catches a database name changed in the profile.
                        if(m_ObjProfile!=null)
                        {
                            ReadDBInfo(m_ObjProfile);
                        }

                        if (m_ComponentName == "exchange")
                        {
                            if (m_bIsCentralSQLRunning)
                            {
                                if (m_bIsExchSuccessTableExist)
                                {
                                    // Success files are queued first and then drained, so files
                                    // left from earlier passes are uploaded even when
                                    // SendExchDataToSQL is not called.
                                    ReadSuccessDumpExchData();
                                    InsertSuccessExchDataToSQL();
                                }
                                else
                                {
                                    m_bIsExchSuccessTableExist = CheckTableExistance("tblExchangeSensitiveData");
                                }

                                if (m_bIsExchFailedTableExist)
                                {
                                    ReadFailedDumpExchData();
                                    if (m_ExchFailedDataTable.Rows.Count > 0)
                                    {
                                        BulkErrorInfoInsertInMainDB();
                                    }
                                }
                                else
                                {
                                    m_bIsExchFailedTableExist = CheckTableExistance("tblExchErrorInfo");
                                }
                            }
                            else
                            {
                                // While the server cannot be reached, buffered error rows are
                                // written to Failed files so they survive until a later pass can
                                // bulk-copy them.
                                m_bIsCentralSQLRunning = MakeSQLConnection(ref m_ObjSqlConnection);
                                WriteErrorLog(m_LogFolderpath, "Central SQL Running : " + m_bIsCentralSQLRunning.ToString());
                                if (m_ExchFailedDataTable.Rows.Count > 0)
                                {
                                    DumpFailedData();
                                }
                            }
                        }
                    }
                    else
                    {
                        // Each subdirectory name is looked up as Profiles\<name>.xml. A
                        // subdirectory untouched for more than 5 minutes that has no files at any
                        // depth is deleted, even if it still holds empty subfolders. For example,
                        // one last written 6 minutes ago and holding only empty folders is
                        // removed.
                        string[] strTempProfiles = Directory.GetDirectories(m_ClassifiedDataPath);
                        for (int strProfileCounter = 0; strProfileCounter < strTempProfiles.Count(); strProfileCounter++)
                        {
                            XMLManager.Profile _profile = null;
                            // Failures for one directory are ignored, so the remaining profile
                            // directories are still handled on this pass.
                            try
                            {
                                DirectoryInfo diTempProfile = new DirectoryInfo(strTempProfiles[strProfileCounter]);
                                if (m_ProfilePath.EndsWith("Profiles") == false)
                                {
                                    m_DllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                                    m_ProfilePath = m_DllFolderPath + "\\Profiles";
                                }

                                string XMLPath = m_ProfilePath + "\\" + diTempProfile.Name + ".xml";
                                if (File.Exists(XMLPath))
                                {
                                    _profile = (Profile)XMLParser.ParseXML(XMLPath, typeof(Profile));
                                }
                                if ((DateTime.Now - diTempProfile.LastWriteTime).TotalMinutes > 5)
                                {
                                    string[] strFilePaths = Directory.GetFiles(diTempProfile.FullName, "*", SearchOption.AllDirectories);
                                    if (strFilePaths.Count() == 0)
                                    {
                                        Directory.Delete(diTempProfile.FullName, true);
                                    }
                                }
                            }
                            catch (Exception)
                            {

                            }

                            if (_profile != null)
                            {
                                // Switches m_DBInfo to this profile's database for the uploads
                                // below. The connection flag and the table flags are shared by all
                                // profiles.
                                ReadDBInfo(_profile);

                                // m_OldDBName is not updated in this branch, so the comparison at
                                // the top of the next pass can run CreateDestinationDB() again
                                // with the current m_DBInfo.
                                if (m_OldDBName != m_DBInfo.DatabaseName)
                                {
                                    CreateDestinationDB(_profile);
                                }

                                // These folders always sit under TempFileServer\<profile name>,
                                // whatever m_ClassifiedDataPath holds. They overwrite the shared
                                // fields that ReadSuccessDumpExchData and ReadFailedDumpExchData
                                // read.
                                m_ExchSuccessFilePath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\ExchCache\\TempFileServer\\" + _profile.Name + "\\Success";
                                if (!Directory.Exists(m_ExchSuccessFilePath))
                                {
                                    Directory.CreateDirectory(m_ExchSuccessFilePath);
                                }

                                m_ExchFailedFilePath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\ExchCache\\TempFileServer\\" + _profile.Name + "\\Failed";
                                if (!Directory.Exists(m_ExchFailedFilePath))
                                {
                                    Directory.CreateDirectory(m_ExchFailedFilePath);
                                }

                                if (m_ComponentName == "exchange")
                                {
                                    if (m_bIsCentralSQLRunning)
                                    {
                                        if (m_bIsExchSuccessTableExist)
                                        {
                                            ReadSuccessDumpExchData();
                                            InsertSuccessExchDataToSQL();
                                        }
                                        else
                                        {
                                            m_bIsExchSuccessTableExist = CheckTableExistance("tblExchangeSensitiveData");
                                        }

                                        if (m_bIsExchFailedTableExist)
                                        {
                                            ReadFailedDumpExchData();
                                            if (m_ExchFailedDataTable.Rows.Count > 0)
                                            {
                                                BulkErrorInfoInsertInMainDB();
                                            }
                                        }
                                        else
                                        {
                                            m_bIsExchFailedTableExist = CheckTableExistance("tblExchErrorInfo");
                                        }
                                    }
                                    else
                                    {
                                        m_bIsCentralSQLRunning = MakeSQLConnection(ref m_ObjSqlConnection);
                                        WriteErrorLog(m_LogFolderpath, "Central SQL Running : " + m_bIsCentralSQLRunning.ToString());
                                        if (m_ExchFailedDataTable.Rows.Count > 0)
                                        {
                                            DumpFailedData();
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // The first call disposes the Component and closes m_ObjSqlConnection. Later
                    // calls find the disposed flag set and only run the GC calls in Dispose().
                    // Uploads are unaffected because they open their own connections.
                    this.Dispose();
                    WriteErrorLog(m_LogFolderpath, "m_bIsExchSuccessTableExist : " + m_bIsExchSuccessTableExist.ToString());
                    WriteErrorLog(m_LogFolderpath, "Extention : " + this.m_Extension);
                    WriteErrorLog(m_LogFolderpath, "Data Base Name : " + m_DBInfo.DatabaseName);
                    WriteErrorLog(m_LogFolderpath, "wait for 1 Min.");
                    // 60000 ms is one minute. The stop flag is checked only after this sleep, at
                    // the head of the loop.
                    Thread.Sleep(60000);

                }
            }
            catch (Exception ex)
            {
                WriteErrorLog(m_LogFolderpath, "Function Name : bgWorkerSqlHelper_DoWork , Error :" + ex.Message);
            }
        }

        /// <summary>
        /// Queues every file in the given folder that matches m_Extension, oldest first by creation
        /// day of year and time of day. It sleeps one second when none are found. Every 31st call
        /// runs Dispose and resets the count. All exceptions are ignored.
        /// </summary>
        private void EnumerateResidueDumps(string ClassifiedDataPath)
        {
            iEnumerateResidueDumpsCount++;
            try
            {

                if (Directory.Exists(ClassifiedDataPath))
                {
                    DirectoryInfo ClassifiedDataDir = new DirectoryInfo(ClassifiedDataPath);
                    var fileList = ClassifiedDataDir.GetFiles(this.m_Extension);


                    var files = fileList
                   .OrderBy(file => file.CreationTime.DayOfYear)
                   .ThenBy(file => file.CreationTime.TimeOfDay).ToList();


                    foreach (FileInfo file in files)
                    {
                        lock (_insertQueryWaitingList.Value)
                        {
                            _insertQueryWaitingList.Value.Enqueue(file.FullName);
                        }
                    }

                    if (files.Count() == 0)
                    {
                        Thread.Sleep(1000);
                    }

                    if (iEnumerateResidueDumpsCount > 30)
                    {
                        this.Dispose();
                        iEnumerateResidueDumpsCount = 0;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Turns one cache file into SQL, one statement per non-empty line. The server name comes
        /// from the last record parsed. Each time 100 statements have built up (intCounter goes
        /// from 1 to 101), they run on the caller's command and the text is reset. The statements
        /// left over are returned for the caller to run. A failed batch is kept, so it is retried,
        /// larger, after the next statement.
        /// </summary>
        private string GetQuery(string cacheFilePath, SqlCommand sqlComm, ref string serverName)
        {
            if (!File.Exists(cacheFilePath))
            {
                return null;
            }

            string result = string.Empty;
            int intCounter = 1;
            try
            {
                IEnumerable<string> CacheFileLines = File.ReadLines(cacheFilePath);
                foreach (string records in CacheFileLines)
                {
                    XmlSerializer deserializer = new XmlSerializer(typeof(PatterExchnCollection));

                    var reader = new StringReader(records.Replace("&", "&amp;"));

                    using (reader)
                    {
                        if (string.IsNullOrEmpty(records))
                        {
                            continue;
                        }

                        // A line that does not deserialize jumps to the catch below. The text
                        // built so far is logged and returned, and batches that already ran stay
                        // in the database.
                        var Patterns = (PatterExchnCollection)deserializer.Deserialize(reader);

                        if (Patterns != null)
                        {
                            serverName = Patterns.ServerName;

                            foreach (var s in GetQuery(Patterns))
                            {
                                result = result + s + Environment.NewLine;
                                intCounter++;

                                if (intCounter > 100)
                                {
                                    sqlComm.CommandText = result;

                                    try
                                    {
                                        int signal = sqlComm.ExecuteNonQuery();
                                        sqlComm.CommandText = String.Empty;
                                        result = String.Empty;
                                        intCounter = 1;

                                        WriteErrorLog(m_LogFolderpath, "Number of Data Inserted : " + signal.ToString());
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {

                WriteErrorLog(m_LogFolderpath, "Function Name : GetQuery , Error :" + ex.Message);
                WriteErrorLog(m_LogFolderpath, "Function Name : GetQuery , Error :" + result);
            }

            return result;
        }

        /// <summary>
        /// Builds one upsert statement for a record. Count sums the pattern counts; MonetaryValue
        /// sums count × MonatoryLevel; RiskLevel sums count × RiskLevel. Patterns (count 3, level
        /// 2, risk 5) and (count 1, level 10, risk 4) give Count 4, MonetaryValue 16 and RiskLevel
        /// 19. The token replacements below change the passed object itself.
        /// </summary>
        private IEnumerable<string> GetQuery(PatterExchnCollection patterns)
        {
            DateTime dt = DateTime.Now;

            string ClassificationType = "";
            long Count = 0;
            long count_MonatoryLevel = 0;
            long RiskLevel = 0;
            List<string> lstDistinctGUIDs = new List<string>();
            List<string> lstAllGUIDs = new List<string>();

            patterns.MailboxName = patterns.MailboxName.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">");
            patterns.Subject = patterns.Subject.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">");
            patterns.MailPath = patterns.MailPath.Replace("LEP_SYML", "<").Replace("LEP_SYMG", ">");

            foreach (PatternExchDDC pattern in patterns.Patterns)
            {
                Count = Count + pattern.Count;
                count_MonatoryLevel = count_MonatoryLevel + (pattern.Count * Convert.ToInt32(pattern.MonatoryLevel));
                RiskLevel = RiskLevel + (pattern.Count * pattern.RiskLevel);

                // Builds " ; A ; B" for pattern names A and B. The trim further on turns it into
                // "A ; B".
                ClassificationType = ClassificationType + " ; " + pattern.Name;

                // Comma-separated template lists are pooled and de-duplicated in first-seen order,
                // so "g1,g2" and "g2,g3" give the Compliance value "g1 ; g2 ; g3".
                string[] strTempGUIDs = pattern.strTempletesValue.Split(',');
                lstAllGUIDs.AddRange(strTempGUIDs);
            }
            char[] charsToTrim = { ';', ' ' };
            lstDistinctGUIDs.AddRange(lstAllGUIDs.Distinct());
            ClassificationType = ClassificationType.TrimStart(charsToTrim);
            string Compliance = string.Join(" ; ", lstDistinctGUIDs);

            // Produces "yyyyMMdd HH:mm:ss". SQL Server reads the unseparated yyyymmdd date form
            // the same way whatever the session's language or date format.
            string insertionTime = string.Format("{0}{1}{2} {3}:{4}:{5}", dt.Year.ToString(), dt.Month.ToString("00"), dt.Day.ToString("00"), dt.Hour.ToString("00"), dt.Minute.ToString("00"), dt.Second.ToString("00"));

            // The literal "NULL" passes through and is later inserted unquoted as SQL NULL. Any
            // other value must have at least six underscore parts: "A_B_C_D_E_F" becomes "ABC
            // D:E:F". Fewer parts throw out of this iterator into the file-level GetQuery.
            string strLastModDate = patterns.LastModificationTime == "NULL" ? patterns.LastModificationTime : patterns.LastModificationTime.Split('_')[0] + patterns.LastModificationTime.Split('_')[1] + patterns.LastModificationTime.Split('_')[2] + " " +
                            patterns.LastModificationTime.Split('_')[3] + ":" + patterns.LastModificationTime.Split('_')[4] + ":" + patterns.LastModificationTime.Split('_')[5];

            // There is no NULL case here, so LastAccessedTime must always carry six underscore
            // parts.
            string strLastAccessedTime = patterns.LastAccessedTime.Split('_')[0] + patterns.LastAccessedTime.Split('_')[1] + patterns.LastAccessedTime.Split('_')[2] + " " +
                            patterns.LastAccessedTime.Split('_')[3] + ":" + patterns.LastAccessedTime.Split('_')[4] + ":" + patterns.LastAccessedTime.Split('_')[5];

            // If a row already matches on ItemGUID, ClassificationType, MailPath, Subject,
            // LastAccessTime, Count, MonetaryValue and Compliance, it is updated with the new
            // _when, RiskLevel and Confidence unless those already match. If no row matches, a new
            // one is inserted. TRY/CATCH around each change keeps one bad row from aborting the
            // batch. Single quotes are doubled for the N'…' literals.
            yield return String.Format(@"if exists (select ID from tblExchangeSensitiveData where  (ItemGUID  =  N'{11}' and ClassificationType = N'{2}' and MailPath = N'{1}' and Subject = N'{8}' and LastAccessTime = N'{12}'  and Count = {13} and MonetaryValue = {14} and Compliance = N'{15}') )
                        begin
							if not exists 
							(select ID from tblExchangeSensitiveData where  (ItemGUID  =  N'{11}' and ClassificationType = N'{2}' and RiskLevel = N'{3}' and _when = {0} and MailPath = N'{1}' and Subject = N'{8}' and LastAccessTime = N'{12}' and Count = {13} and MonetaryValue = {14} and Compliance = N'{15}') ) 
										begin try
    										update tblExchangeSensitiveData set  _when = {0} , RiskLevel = N'{3}',  Confidence =  N'{7}' where ItemGUID = N'{11}' and ClassificationType = N'{2}' and 
                                                MailPath = N'{1}' and Subject = N'{8}' and LastAccessTime = N'{12}' and Count = {13}  and MonetaryValue = {14} and Compliance = N'{15}'
										end try
										begin catch
										end catch
                        end
                        else
                        begin 
                            begin try
                               Insert Into [tblExchangeSensitiveData] (_When,MailPath,ClassificationType, RiskLevel, DataOwner,InsertionTime,ExchangeServer,Confidence, Subject, MailboxName,ProfileId, ItemGUID, LastAccessTime,Count,MonetaryValue,Compliance)
                                       Values ({0},N'{1}', N'{2}', N'{3}', N'{4}', '{5}', N'{6}',N'{7}',N'{8}',N'{9}',{10},N'{11}','{12}',{13},{14},N'{15}');
                            end try
                            begin catch
                            end catch
                        end",
             strLastModDate == "NULL" ? strLastModDate : "'" + strLastModDate.Replace("'", "''") + "'",
             patterns.MailPath.Replace("'", "''"),
             ClassificationType.Replace("'", "''"),
             RiskLevel.ToString(),
             "",
             insertionTime.Replace("'", "''"),
             patterns.ServerName.Replace("'", "''"),
             "Low",
             patterns.Subject.Replace("'", "''"),
             patterns.MailboxName.Replace("'", "''"),
             patterns.ProfileId,
             patterns.GUID.Replace("'", "''"),
             strLastAccessedTime.Replace("'", "''"),
             Count,
             count_MonatoryLevel,
             Compliance.Replace("'", "''")
             );
        }

        /// <summary>
        /// Restarts the worker whenever a run ends while the stop flag is still set. e.Cancelled is
        /// true only if DoWork sets e.Cancel, which this DoWork does not. A run that ended with an
        /// exception is therefore restarted at once.
        /// </summary>
        private void _bgWorkerInsertToSql_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                WriteErrorLog(m_LogFolderpath, "Enter in RunWorkerCompleted : ");
                if (!e.Cancelled && m_bIsThreadRunning)
                {
                    WriteErrorLog(m_LogFolderpath, "Run in RunWorkerCompleted : ");

                    _bgWorkerInsertToSql.RunWorkerAsync();
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog(m_LogFolderpath, "RunWorkerCompleted Catch : Error : " + ex.Message);
            }
        }

        #endregion


        #region "Stop SQL Insertion - bool CloseSQLConnection"

        /// <summary>
        /// Only clears the flag and returns without waiting. The drain loop stops before its next
        /// file, the worker leaves after its current sleep, and the completion handler then does
        /// not restart it.
        /// </summary>
        public void StopSQLInsertion()
        {
            try
            {
                m_bIsThreadRunning = false;
            }
            catch (Exception ex)
            {
                WriteErrorLog(m_LogFolderpath, "Function Name : StopSQLInsertion , Error :" + ex.Message);
            }
        }

        /// <summary>
        /// Closes and disposes the given connection, logging any exception. It returns true on
        /// every path.
        /// </summary>
        private bool CloseSQLConnection(SqlConnection ObjSqlConnection)
        {
            bool result = true;
            try
            {
                ObjSqlConnection.Close();
                ObjSqlConnection.Dispose();
            }
            catch (Exception ex)
            {
                WriteErrorLog(m_LogFolderpath, "Function Name : CloseSQLConnection , Error :" + ex.Message);
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Set by the profile constructor when a profile is given. It selects the worker's
        /// single-profile branch and the profile-based CreateDestinationDB call.
        /// </summary>
        private bool m_CallFromDll = false;
        private bool m_CallFromExe = false;

        /// <summary>
        /// Reports whether dbinfo.dat (no profile) or Profiles\&lt;name&gt;.xml has a different
        /// last-write time than the stored one, and stores the new time. Each change is therefore
        /// reported only once, to whichever caller asks first. Any exception yields false.
        /// </summary>
        private bool bIsFileUpdate()
        {
            bool result = false;
            try
            {
                if (m_ObjProfile == null)
                {
                    FileInfo fi = new FileInfo(m_DllFolderPath + "\\dbinfo.dat");
                    if (m_FileLastUpdateTime != fi.LastWriteTime)
                    {
                        result = true;
                        m_FileLastUpdateTime = fi.LastWriteTime;
                    }
                }
                else
                {
                    FileInfo fi = new FileInfo(m_DllFolderPath + "\\Profiles\\" + m_ObjProfile.Name + ".xml");
                    if (m_FileLastUpdateTime != fi.LastWriteTime)
                    {
                        result = true;
                        m_FileLastUpdateTime = fi.LastWriteTime;
                    }
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Creates the database and three tables when they are missing. If settings are absent and
        /// a profile is given, they are read from the profile first. The database step connects
        /// without an initial catalog and ignores its own errors. A failure to connect to the
        /// database itself reaches the outer catch and is logged. At the end the two
        /// table-existence flags are refreshed over the same connection.
        /// </summary>
        private void CreateDestinationDB(XMLManager.Profile ObjProfile = null)
        {
            try
            {
                if (m_DBInfo == null || m_DBInfo.ServerName == null)
                {
                    if (ObjProfile != null)
                    {
                        ReadDBInfo(ObjProfile);
                    }
                }
                if (m_DBInfo != null)
                {
                    try
                    {
                        string strCreateDBConnectionString = new SqlConnectionStringBuilder
                        {
                            DataSource = m_DBInfo.ServerName,
                            IntegratedSecurity = m_DBInfo.WindowsAuthentication,
                            UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName,
                            Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password
                        }.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");

                        using (SqlConnection connection = new SqlConnection(strCreateDBConnectionString.TrimEnd(';') + ";" + "Connection TimeOut=300"))
                        {
                            using (SqlCommand command = new SqlCommand())
                            {
                                command.Connection = connection;
                                command.CommandTimeout = 180;
                                if (connection.State != System.Data.ConnectionState.Open)
                                {
                                    connection.Open();

                                    // The name goes in as a parameter for the sys.databases
                                    // lookup. In CREATE DATABASE it appears as a double-quoted
                                    // identifier with any embedded double quote doubled.
                                    command.CommandText = " IF  NOT EXISTS (SELECT * FROM sys.databases ";
                                    command.CommandText += " WHERE name = @DatabaseName)";
                                    command.CommandText += " CREATE DATABASE \"" + m_DBInfo.DatabaseName.Replace("\"", "\"\"") + "\" ;";
                                    command.Parameters.AddWithValue("@DatabaseName", m_DBInfo.DatabaseName);
                                    command.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }

                    string strJoinSqlConnectionString = new SqlConnectionStringBuilder
                    {
                        DataSource = m_DBInfo.ServerName,
                        InitialCatalog = m_DBInfo.DatabaseName,
                        IntegratedSecurity = m_DBInfo.WindowsAuthentication,
                        UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName,
                        Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password
                    }.ConnectionString.Replace("Integrated Security=True", "Integrated Security=SSPI");

                    using (SqlConnection connection = new SqlConnection(strJoinSqlConnectionString.TrimEnd(';') + ";" + "Connection TimeOut=300"))
                    {
                        using (SqlCommand command = new SqlCommand())
                        {
                            command.Connection = connection;
                            command.CommandTimeout = 180;
                            if (connection.State != System.Data.ConnectionState.Open)
                            {
                                connection.Open();

                                string strTableName = "tblExchangeSensitiveData";
                                try
                                {
                                    // Checks dbo.sysobjects for the name with uid 1 (dbo) before
                                    // creating the table. The indexed text columns are
                                    // nvarchar(450) or shorter, which keeps each index key within
                                    // SQL Server's 900-byte limit (450 × 2 bytes).
                                    string strQuery = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + strTableName + "' AND uid = 1 ) " +
                                          "BEGIN " +
                                          "CREATE TABLE [dbo].[" + strTableName + "] ([Id] [int] IDENTITY(1,1) NOT NULL, " +
                                          " [_When][datetime] NULL, " +
                                          "    [MailPath]  [nvarchar](450) NULL, " +
                                          "     [ClassificationType]  [nvarchar](256) NULL, " +
                                          "   [RiskLevel]  bigint NULL , " +
                                          "   [DataOwner] [nvarchar](1024) NULL, " +
                                          "   [InsertionTime]  [datetime] NULL, " +
                                          "   [ExchangeServer]  [nvarchar](512) NULL, " +
                                          "    [Confidence]  [nvarchar](50) NOT NULL, " +
                                          "   [Subject]  [nvarchar](2048) NULL, " +
                                          "   [MailboxName]  [nvarchar](512) NULL, " +
                                          "   [ProfileId] [int] NULL, " +
                                          " [ItemGUID]  [nvarchar](450) NULL, " +
                                          "   [LastAccessTime]  [datetime] NULL, " +
                                          "    [MonetaryValue]  bigint NULL , " +
                                          "   [Count]  [int] NULL, " +
                                          "   [Compliance]  [nvarchar](max) NULL, " +
                                          "   [ReservedStr1] [nvarchar](1024) NULL , " +
                                          "  [ReservedStr2] [nvarchar](400) NULL , " +
                                          "  [ReservedInt1] int NULL , " +
                                          "  [ReservedInt2] bigint NULL , " +
                                          "  [ReservedDateTime] datetime NULL , " +


                                          " CONSTRAINT [PK_" + strTableName + "] PRIMARY KEY CLUSTERED " +
                                          "( " +
                                          "[Id] ASC " +
                                          ") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) " +
                                          ") " +
                                          "CREATE NONCLUSTERED INDEX IX_tblExchangeSensitiveData_ItemGUID ON tblExchangeSensitiveData ([ItemGUID]) " +
                                            "CREATE NONCLUSTERED INDEX IX_tblExchangeSensitiveData_ClassificationType ON tblExchangeSensitiveData ([ClassificationType]) " +
                                            "CREATE NONCLUSTERED INDEX IX_tblExchangeSensitiveData_MailPath ON tblExchangeSensitiveData ([MailPath]) " +
                                          "END " +
                                           "\n\n";
                                    command.CommandText = strQuery;
                                    command.ExecuteNonQuery();
                                }
                                catch (Exception)
                                {
                                }

                                try
                                {
                                    strTableName = "tblExchErrorInfo";
                                    // Column order matches m_ExchFailedDataTable, because the bulk
                                    // copy of error rows maps columns by position.
                                    command.CommandText = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + strTableName + "' AND uid = 1 ) " +
                                        "BEGIN " +
                                        "CREATE TABLE [" + strTableName + "] ([Id] [int] IDENTITY(1,1) NOT NULL, " +
                                        "[ClassifierType] [nvarchar](50) NULL, " +
                                        "[AgentServer] [nvarchar](1024) NULL, " +
                                        "[MailPath] [nvarchar](450) NULL, " +
                                        "[ErrorMessage] [nvarchar](4000) NULL, " +
                                        "[ErrorTime] [datetime] NULL, " +
                                        "[Criticality] [nvarchar](50) NULL, " +
                                        "[ExchangeServer] [nvarchar](1024) NULL, " +
                                        "[ProfileId] [int] NULL, " +
                                        "[ItemGUID]  [nvarchar](450) NULL, " +
                                        "  [Subject]  [nvarchar](2048) NULL, " +
                                        "  [MailboxName]  [nvarchar](512) NULL, " +
                                        "  [ReservedInt1] [int] NULL, " +
                                        "[ReservedInt2] [int] NULL, " +
                                        "[ReservedStr1] [nvarchar](4000) NULL, " +
                                        "[ReservedStr2] [nvarchar](4000) NULL, " +
                                        "[ReservedDateTime] datetime NULL , " +
                                        " CONSTRAINT [PK_" + strTableName + "] PRIMARY KEY CLUSTERED " +
                                        "( " +
                                        "[Id] ASC " +
                                        ") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) " +
                                        ") " +
                                        "CREATE NONCLUSTERED INDEX IX_tblExchErrorInfo_ItemGUID ON tblExchErrorInfo ([ItemGUID])" +
                                         "CREATE NONCLUSTERED INDEX IX_tblExchErrorInfo_MailPath ON tblExchErrorInfo ([MailPath])" +
                                        "END " +
                                        "\n\n";
                                    command.ExecuteNonQuery();
                                }
                                catch (Exception)
                                {
                                }

                                try
                                {
                                    strTableName = "ExchangeServerDetails";
                                    // The table has a single key column that the drain loop fills
                                    // through its insert-if-missing command after each file.
                                    command.CommandText = @" IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'" + strTableName + @"')
	                                begin CREATE TABLE [dbo].[" + strTableName + @"](
	                                [ExchangeServer] [nvarchar](1024) NOT NULL,
 CONSTRAINT [" + "PK_" + strTableName + @"] PRIMARY KEY CLUSTERED 
(
	[ExchangeServer] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]) ON [PRIMARY] End";
                                    command.ExecuteNonQuery();
                                }
                                catch (Exception)
                                {
                                }
                            }

                            // The flags are refreshed even if table creation failed, so the
                            // worker's upload steps run only against tables that answer a query.
                            m_bIsExchSuccessTableExist = CheckTableExistance(connection, "tblExchangeSensitiveData");
                            m_bIsExchFailedTableExist = CheckTableExistance(connection, "tblExchErrorInfo");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog(m_LogFolderpath, "Function Name : CreateDestinationDB , Error :" + ex.Message);
            }

        }

        #region "Write Log"

        /// <summary>
        /// Appends a timestamped line to DDEngine_&lt;component&gt;_SQLInsertion.txt, creating the
        /// folder if needed. It then deletes every .txt file in that folder larger than 1 MB, the
        /// current log included, so the log starts over once it grows past that size. All errors
        /// are ignored.
        /// </summary>
        private void WriteErrorLog(string LogFolderPath, string Error)
        {
            try
            {
                if (!Directory.Exists(LogFolderPath))
                {
                    Directory.CreateDirectory(LogFolderPath);
                }

                File.AppendAllText((LogFolderPath + "\\" + "DDEngine_" + m_ComponentName + "_SQLInsertion.txt"), DateTime.Now.ToString() + "      " + Error + Environment.NewLine);

                IEnumerable<string> files = Directory.EnumerateFiles(LogFolderPath, "*.txt");

                foreach (string file in files)
                {
                    if (File.Exists(file) && GetFileSizeInMB(file) > 1.0)
                    {
                        File.Delete(file);
                    }
                }

            }
            catch (Exception)
            {

            }
        }

        private double GetFileSizeInMB(string str_FilePath)
        {
            double fileSize = 0;
            try
            {
                FileInfo fi = new FileInfo(str_FilePath);
                var size = fi.Length;
                // Bytes divided by 1024 twice gives megabytes: 1,572,864 bytes is 1.5 MB, which
                // exceeds the 1.0 limit and gets the file deleted.
                fileSize = (float)size / 1024 / 1024;
            }
            catch (Exception ex)
            {
                WriteErrorLog(m_LogFolderpath, "Function Name : GetFileSizeInMB , Error :" + ex.Message);
            }
            return fileSize;
        }
        #endregion

        #region "Dispose Object"

        /// <summary>
        /// Disposes managed resources once, then forces a collection and waits for finalizers. The
        /// worker calls this method itself at the end of every pass. It does not stop the worker;
        /// StopSQLInsertion does that.
        /// </summary>
        public void Dispose()
        {
            try
            {
                Dispose(true);
                GC.SuppressFinalize(this);
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            catch
            {

            }
        }

        /// <summary>
        /// The disposed flag makes the resource cleanup run only on the first call. Later calls,
        /// including the worker's calls on each pass, do nothing here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {

                    this.component.Dispose();
                    CloseSQLConnection(m_ObjSqlConnection);
                }

                this.disposed = true;
            }
        }
        #endregion

        /// <summary>
        /// Set by Dispose(bool) on its first run and never reset.
        /// </summary>
        private bool disposed = false;
    }
}
