/*
 * Moves audit events from JSON files, queued in subdirectories of a source directory, into a
 * database. MoveData builds a parser and a database connection, seeds a list of recent events used
 * to drop duplicates, and starts a self-rescheduling timer that merges operation names from the
 * database into a text file. It then loops until StopProcess is set; each pass may start a
 * background XMLToDBMover over the temp storage folder, then calls MoveDataOnce. MoveDataOnce
 * saves each file's new events to the database or, failing that, to temp storage, and deletes
 * files and directories once handled. MoveDataDelayed runs a single pass that builds its duplicate
 * list from a time window instead.
 */
using System;
using System.Timers;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ParserInterfaces;
using Errors;
using DataAccessLayer;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Reflection;
using ComponentParserFactory;

namespace DataMover
{
    public class FilesToDBMover
    {
        #region Member Variables

        /// <summary>
        /// File-based log kept in an ErrorLogs folder beside the source directory, inside the
        /// source's parent.
        /// </summary>
        IErrorHandler errorHandler;
        string sourceDirectory;
        /// <summary>
        /// dbDal is rebuilt by CreateRepository and MoveDataDelayed; tempDal is built once in the
        /// constructor over tempStorageDir and receives batches the database refused.
        /// </summary>
        IDalEvents dbDal, tempDal;
        /// <summary>
        /// Events that new batches are compared against to drop duplicates: seeded with the 100
        /// newest database events, replaced by each stored batch, or loaded per directory from a
        /// time window in delayed mode.
        /// </summary>
        IEnumerable<AuditEvent> auditEventsPrevious;
        /// <summary>
        /// Only one temp-to-database thread runs at a time; StartTempToDBMove checks IsAlive before
        /// starting another.
        /// </summary>
        Thread threadTempToDB;
        string tempStorageDir;
        #endregion

        #region Properties
        public DatabaseInfo DestinationDB { set; get; }
        /// <summary>
        /// MoveData reads this only after a full pass, so a stop takes effect once the current pass
        /// finishes.
        /// </summary>
        public bool StopProcess { set; get; }
        public event Action<string> StopNotification;
        public string ComponentName { set; get; }
        /// <summary>
        /// On the delayed-insertion path this receives each filtered batch after the save attempt,
        /// whether or not either save succeeded.
        /// </summary>
        public Action<IEnumerable<AuditEvent>> FillList { get; set; }
        #endregion

        #region Constructors

        /// <summary>
        /// The source directory must have a parent: for a source of Root\Queue the logs go to
        /// Root\ErrorLogs and fallback events to Root\TempStorage.
        /// </summary>
        public FilesToDBMover(string source, DatabaseInfo destination)
        {
            sourceDirectory = source;
            DestinationDB = destination;
            StopProcess = false;
            DirectoryInfo sourceInfo = new DirectoryInfo(sourceDirectory);
            errorHandler = FileErrorHandler.GetErrorHandler($"{sourceInfo.Parent.FullName}\\ErrorLogs");
            tempStorageDir = $"{sourceInfo.Parent.FullName}\\TempStorage";
            tempDal = new TempStorageDal(tempStorageDir);
            // Created up front so that fallback saves in MoveDataOnce have a repository to write
            // to.
            tempDal.CreateRepository();
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Fired once per timer, because AutoReset is false; the task is not awaited, and the fetch
        /// logs its own errors and arms the next timer.
        /// </summary>
        private void checkForTime_Elapsed(object sender, ElapsedEventArgs e)
        {
            FetchOperationsAsync().ConfigureAwait(false);
        }

        private async Task FetchOperationsAsync_Old()
        {
            await Task.Delay(1);

            // Names are written under a path without an extension and moved to the .txt name only
            // after the writer is closed, so the .txt file only ever appears complete.
            string opFilePath = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\UA" + "\\UAOperationsDB";
            string opFilePathFinal = opFilePath + ".txt";
            if (File.Exists(opFilePathFinal))
                System.IO.File.Delete(opFilePathFinal);
            if (!File.Exists(opFilePathFinal))
            {
                IDal<SampleTable> dal = new OperationDal(ConnectionStringBuilder.BuildWithDatabase(DestinationDB));
                var alltables = dal.Search().Distinct().ToList();

                StreamWriter file = new StreamWriter(opFilePath);

                foreach (var row in alltables)
                {
                    file.WriteLine(row.Name);
                }
                file.Close();
                System.IO.File.Move(opFilePath, opFilePathFinal);
            }
            System.Timers.Timer checkForTime = new System.Timers.Timer(30000);
            checkForTime.Elapsed += new ElapsedEventHandler(checkForTime_Elapsed);
            checkForTime.Enabled = true;
            checkForTime.AutoReset = false;
        }

        /// <summary>
        /// Static, so every mover in the process serializes access to the shared operations file.
        /// </summary>
        static readonly object lockOperationsFile = new Object();
        /// <summary>
        /// Appends operation names found in the database to a text file beside the entry assembly
        /// and schedules its next run through a one-shot timer: after two hours on success, or
        /// after 30 seconds if anything threw.
        /// </summary>
        private async Task FetchOperationsAsync()
        {
            // Yielding here lets MoveData continue without waiting for the database query; the
            // remaining work runs as a continuation.
            await Task.Delay(1);

            // 2 × 60 × 60 × 1000 = 7,200,000 ms, which is two hours.
            double interval = 2 * 60 * 60 * 1000;
            try
            {
                var opFilePath = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\UA" + "\\UAOperations.txt";
                lock (lockOperationsFile)
                {
                    List<string> operationsList = new List<string>();
                    if (File.Exists(opFilePath))
                    {
                        operationsList = File.ReadAllLines(opFilePath).ToList();
                    }
                    IDal<SampleTable> dal = new OperationDal(ConnectionStringBuilder.BuildWithDatabase(DestinationDB));
                    // Only names not already in the file are kept, so the existing order is
                    // preserved: a file holding A and B plus a database with B and C is written as
                    // A, B, C.
                    var newOperations = dal.Search().Distinct().Select(row => row.Name).Where(operation => !operationsList.Contains(operation)).ToList();
                    if (newOperations.Count() > 0)
                    {
                        operationsList.AddRange(newOperations);
                        // The file is rewritten only when new names exist, and in UTF-16 because
                        // of Encoding.Unicode.
                        File.WriteAllLines(opFilePath, operationsList, Encoding.Unicode);
                    }
                }
            }
            catch (Exception ex)
            {
                errorHandler.HandleError(ex.ToString());
                interval = 30000;

            }
            System.Timers.Timer checkForTime = new System.Timers.Timer(interval);
            checkForTime.Elapsed += new ElapsedEventHandler(checkForTime_Elapsed);
            checkForTime.Enabled = true;
            checkForTime.AutoReset = false;
            checkForTime.Start();
            GC.Collect();
        }

        /// <summary>
        /// Unlike FetchOperationsAsync, this leaves the file alone when it does not exist yet; its
        /// timer calls checkForTime_Elapsed, so later refreshes go through FetchOperationsAsync.
        /// </summary>
        private void FetchOperations()
        {
            double interval = 2 * 60 * 60 * 1000;
            try
            {
                var operationsFile = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\UA" + "\\UAOperations.txt";
                List<string> operationsList = new List<string>();
                if (File.Exists(operationsFile))
                {
                    operationsList = File.ReadAllLines(operationsFile).ToList();
                    IDal<SampleTable> operationDal = new OperationDal(ConnectionStringBuilder.BuildWithDatabase(DestinationDB));
                    var newOperations = operationDal.Search().Distinct().Select(row => row.Name).Where(operation => !operationsList.Contains(operation)).ToList();
                    if (newOperations.Count() > 0)
                    {
                        operationsList.AddRange(newOperations);
                        File.WriteAllLines(operationsFile, operationsList, Encoding.Unicode);
                    }
                }
            }
            catch (Exception ex)
            {
                errorHandler.HandleError(ex.ToString());
                interval = 30000;
            }
            System.Timers.Timer refreshTimer = new System.Timers.Timer(interval);
            refreshTimer.Elapsed += new ElapsedEventHandler(checkForTime_Elapsed);
            refreshTimer.Enabled = true;
            refreshTimer.AutoReset = false;
        }

        /// <summary>
        /// Replaces dbDal with a new connection from the current DestinationDB; MoveData calls it
        /// at startup and MoveDataOnce calls it again whenever DestinationDB.InfoUpdated is set.
        /// </summary>
        private void CreateRepository()
        {
            dbDal = new DalEvents(DestinationDB);
            dbDal.CreateRepository();
        }

        /// <summary>
        /// Starts the temp-storage import only if no import thread is alive and the folder has at
        /// least one file; the thread gets DestinationDB.Clone() rather than the instance this
        /// mover updates.
        /// </summary>
        private void StartTempToDBMove(string compType)
        {
            if (threadTempToDB == null || !threadTempToDB.IsAlive)
            {
                if (Directory.EnumerateFiles(tempStorageDir).Any())
                {
                    XMLToDBMover tempToDBMover = new XMLToDBMover(tempStorageDir, (DatabaseInfo)DestinationDB.Clone());
                    tempToDBMover.ComponentName = ComponentName;
                    // The thread argument is ignored; compType is captured by the delegate.
                    ParameterizedThreadStart pts = new ParameterizedThreadStart(delegate { tempToDBMover.MoveData(compType); });
                    threadTempToDB = new Thread(pts);
                    threadTempToDB.Start();
                }
            }
        }

        /// <summary>
        /// Returns an unmaterialized query, so callers apply their ordering or time filter before
        /// calling ToList.
        /// </summary>
        private IQueryable<AuditEvent> GetRecordsFromDB()
        {
            IDal<AuditEvent> dal = new AuditEventDal(ConnectionStringBuilder.BuildWithDatabase(DestinationDB));
            return dal.Search();
        }

        private IParser GetParser(string compType)
        {
            ParserFactory parserFactory = new ParserFactory();
            return parserFactory.GetParser(compType, ComponentName);
        }
        /// <summary>
        /// Returns true only when the source has no subdirectories once the pass ends.
        /// dirCollection is a deferred query, so the final Count re-enumerates it, and directories
        /// deleted during the pass no longer count.
        /// </summary>
        private bool MoveDataOnce(string compType, IParser objParser, bool delayedEvents = false)
        {
            DirectoryInfo sourceInfo = new DirectoryInfo(sourceDirectory);
            // Oldest directories and files are processed first, by creation time.
            var dirCollection = from dir in sourceInfo.EnumerateDirectories()
                                orderby dir.CreationTime
                                select dir.FullName;

            // Stays true only if no directory kept a non-JSON file or a JSON file; otherwise the
            // pass ends with a 30-second wait.
            bool isQueueEmpty = true;
            foreach (var dirName in dirCollection)
            {
                Thread.Sleep(100);
                DirectoryInfo dirInfo = new DirectoryInfo(dirName);
                var fileNames = from file in dirInfo.EnumerateFiles()
                                orderby file.CreationTime
                                select file.FullName;
                // An empty directory is removed and skipped; the non-recursive Delete would fail
                // on a non-empty one.
                if (fileNames.Count() == 0)
                {
                    dirInfo.Delete();
                    continue;
                }
                FileInfo timeFile = null;
                // The default window covers the last 65 minutes up to now. TimeFile.txt overrides
                // it only if it has at least two lines, and a line that fails TryParse leaves that
                // bound at DateTime.MinValue.
                if (delayedEvents)
                {
                    if (fileNames.Count() > 0)
                    {
                        DateTime timeEnd = DateTime.Now;
                        DateTime timeStart = timeEnd.AddMinutes(-65);
                        var timeFilePath = dirInfo.FullName + "\\TimeFile.txt";
                        if (File.Exists(timeFilePath))
                        {
                            timeFile = new FileInfo(timeFilePath);
                            var timestamps = File.ReadAllLines(timeFilePath);
                            if (timestamps.Length > 1)
                            {
                                DateTime.TryParse(timestamps[0], out timeStart);
                                DateTime.TryParse(timestamps[1], out timeEnd);
                            }
                        }
                        // Replaces the duplicate list for this directory with every database event
                        // inside the window.
                        auditEventsPrevious = GetRecordsFromDB().Where(evt => (evt.When >= timeStart && evt.When <= timeEnd)).ToList();
                    }
                }
                bool dirContainsJsonFiles = true;
                FileInfo flagFile = null;
                foreach (string fileName in fileNames)
                {

                    FileInfo fileInfo = new FileInfo(fileName);
                    // The flag file is remembered rather than processed; only its presence lets
                    // the directory itself be deleted after the loop.
                    if (fileInfo.Name == "DeleteFlag.txt")
                    {
                        flagFile = fileInfo;
                        continue;
                    }


                    // Other files are left in place and keep the queue marked non-empty;
                    // TimeFile.txt also lands here.
                    if (fileInfo.Extension != ".json")
                    {

                        isQueueEmpty = false;
                        continue;
                    }

                    // isSaved means the database accepted the batch, isContinue means no save was
                    // needed or temp storage accepted it, and isError means processing threw; any
                    // of the three lets the file be deleted.
                    bool isSaved = false, isContinue = false, isError = false;
                    try
                    {
                        //Compare temp file data
                        var auditEvents = objParser.ParseEvents(fileName);
                        // A null parse result removes the file at once; continue skips the delete
                        // block below.
                        if (auditEvents == null)
                        {
                            fileInfo.Delete();
                            continue;
                        }
                        if (auditEventsPrevious != null)
                        {
                            var comparer = new EqualityComparerAuditEvent();
                            // Enumerable.Contains with a comparer scans auditEventsPrevious and
                            // calls its Equals, so events matching on When, ObjectName,
                            // ObjectType, Operation and Who are dropped.
                            auditEvents = auditEvents.Where(evt => !auditEventsPrevious.Contains(evt, comparer)).ToList();
                        }
                        else
                        {
                            // Materialized so the later Count, save calls and FillList all see the
                            // same list.
                            auditEvents = auditEvents.ToList();
                        }



                        // When the parser returns false, nothing is stored, isContinue stays true
                        // and the file is deleted unsaved.
                        var delayedInsertion = objParser.FlagForDataInsertion();

                        isContinue = true;

                        // If every event was a duplicate, isContinue is still true, so the file is
                        // deleted.
                        if (auditEvents.Count() > 0)
                        {
                            //Check for config update flag
                            if (delayedInsertion)
                            {
                                isContinue = false;
                                try
                                {
                                    if (DestinationDB.InfoUpdated)
                                    {
                                        CreateRepository();
                                        DestinationDB.InfoUpdated = false;
                                    }
                                    isSaved = dbDal.SaveData(auditEvents);
                                }
                                catch (SysazoCustomException)
                                {

                                    string error = @"Data insertion failed. please make sure the SQL server is available and the database is accessible";
                                    RegErrorHandler regErrorHandler = new RegErrorHandler(@"SysazoAuditor Suite\SysazoAuditor Suite\ActLogs\" + ComponentName + @"\Universal\DT_INST");
                                    string dateTimeToProcess = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
                                    string dataInsertionError = "Data Insertion failed on : " + dateTimeToProcess + ".\n Reason : " + error;
                                    regErrorHandler.HandleError(dataInsertionError);
                                }
                                // If temp storage also refuses, isContinue stays false, so the
                                // file stays for the next pass and its directory is kept.
                                if (!isSaved)
                                    isContinue = tempDal.SaveData(auditEvents);
                                // Only the filtered, stored batch becomes the comparison set for
                                // the next file.
                                if (isSaved || isContinue)
                                    auditEventsPrevious = auditEvents;
                                if (FillList != null)
                                    FillList(auditEvents);
                            }

                        }

                    }
                    catch (SysazoCustomException ex)
                    {
                        // A file whose processing throws is still deleted, since isError allows
                        // it.
                        isError = true;
                        errorHandler.HandleError("Data saving to main db faild...\r\n" + ex.ToString());
                    }
                    catch (Exception ex)
                    {
                        isError = true;
                        errorHandler.HandleError(ex.ToString());
                    }
                    //Delete File
                    try
                    {
                        //if file contains multiple components data then, delete only if all the component data is processed
                        if (isSaved || isContinue || isError)
                        {
                            fileInfo.Delete();
                        }
                        else
                        {
                            // One kept JSON file blocks removal of the time file, the flag file
                            // and the directory below.
                            dirContainsJsonFiles = false;
                        }
                        var delayedInsertion = objParser.FlagForDataInsertion();
                        // A success entry is written only after a database save on the
                        // delayed-insertion path, timestamped as year/month/day hour:minute:second
                        // with two-digit fields.
                        if (isSaved)
                        {
                            if (delayedInsertion)
                            {
                                RegErrorHandler regErrorHandler = new RegErrorHandler(@"SysazoAuditor Suite\SysazoAuditor Suite\ActLogs\" + ComponentName + @"\Universal\DT_INST");

                                DateTime dateTimeToProcess = DateTime.Now;
                                var dt = string.Format("{0}/{1}/{2} {3}:{4}:{5}",
                                                    dateTimeToProcess.Year.ToString(),
                                                    dateTimeToProcess.Month.ToString("00"),
                                                    dateTimeToProcess.Day.ToString("00"),
                                                    dateTimeToProcess.Hour.ToString("00"),
                                                    dateTimeToProcess.Minute.ToString("00"),
                                                    dateTimeToProcess.Second.ToString("00"));
                                var dataInsertionSuccessful = "Data Insertion Successful on : " + dt;
                                regErrorHandler.HandleError(dataInsertionSuccessful);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        errorHandler.HandleError(ex.ToString());
                    }
                }
                // Reached only if no JSON file was kept. The directory is removed only when
                // DeleteFlag.txt was seen, and the non-recursive Delete throws, and is logged, if
                // non-JSON files remain.
                if (dirContainsJsonFiles)
                {
                    try
                    {
                        //delete time file if exist
                        if (timeFile != null)
                        {
                            timeFile.Delete();
                        }
                        //delete flag file
                        if (flagFile != null)
                        {
                            flagFile.Delete();
                            dirInfo.Delete();
                        }
                    }
                    catch (Exception ex)
                    {
                        errorHandler.HandleError(ex.ToString());
                    }
                }
                isQueueEmpty = isQueueEmpty && dirContainsJsonFiles;
            }
            if (!isQueueEmpty)
            {
                // Back off 30 seconds when work was left behind, so leftover files are not retried
                // in a tight loop.
                Thread.Sleep(30000);
            }
            return 0 == dirCollection.Count();
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Blocks the calling thread: sets up parser, connection and duplicate list, waits for the
        /// source directory to exist, then runs passes until StopProcess is set, and finally raises
        /// StopNotification.
        /// </summary>
        public void MoveData(string compType)
        {
            IParser objParser = null;
            try
            {
                objParser = GetParser(compType);
                CreateRepository();

                // Seeded only on the first call, with the 100 events having the latest When.
                if (auditEventsPrevious == null)
                {
                    try
                    {
                        auditEventsPrevious = GetRecordsFromDB().OrderByDescending(evt => evt.When).Take(100).ToList();
                    }
                    catch (SysazoCustomException ex)
                    {
                        errorHandler.HandleError(ex.Message + " : " + ex.InnerException.Message);
                    }
                    catch (Exception ex)
                    {
                        errorHandler.HandleError(ex.ToString());
                    }
                }
                // Starts the operations-file refresh chain, which keeps rescheduling itself
                // through its own timers.
                FetchOperationsAsync().ConfigureAwait(false);
            }
            catch (SysazoCustomException ex)
            {
                errorHandler.HandleError(ex.Message + " : " + ex.InnerException.Message);
            }
            catch (Exception ex)
            {
                errorHandler.HandleError(ex.ToString());
            }
            finally
            {
                // Polls every 30 seconds until the source directory exists, even when setup
                // failed.
                while (!Directory.Exists(sourceDirectory))
                {
                    Thread.Sleep(30000);
                }
            }
            do
            {
                try
                {
                    // A new temp-storage import is attempted before every pass, so events saved to
                    // temp storage by earlier passes are picked up.
                    StartTempToDBMove(compType);
                    var isQueueEmpty = MoveDataOnce(compType, objParser);
                    if (StopProcess)
                        break;
                    // An empty source means nothing to do, so wait 30 seconds; a non-empty one
                    // already waited inside MoveDataOnce if work remained.
                    if (isQueueEmpty)
                        Thread.Sleep(30000);
                }
                catch (SysazoCustomException ex)
                {
                    errorHandler.HandleError(ex.Message + " : " + ex.InnerException.Message);
                    errorHandler.HandleError("Data saving to main db faild...\r\n" + ex.ToString());
                    // Any error in a pass is logged and followed by a 30-second pause before the
                    // next attempt.
                    Thread.Sleep(30000);
                }
                catch (Exception ex)
                {
                    errorHandler.HandleError(ex.ToString());
                    Thread.Sleep(30000);
                }
            } while (!StopProcess);
            if (StopNotification != null)
                StopNotification(ComponentName);
        }

        /// <summary>
        /// Runs one pass in time-window mode on the calling thread; the duplicate list comes from
        /// each directory's window, and dbDal is built without calling CreateRepository.
        /// </summary>
        public void MoveDataDelayed(string compType)
        {
            try
            {
                var objParser = GetParser(compType);
                dbDal = new DalEvents(DestinationDB);
                MoveDataOnce(compType, objParser, true);
            }
            catch (SysazoCustomException ex)
            {
                errorHandler.HandleError(ex.Message + " : " + ex.InnerException.Message);
            }
            catch (Exception ex)
            {
                errorHandler.HandleError(ex.ToString());
            }
        }

        #endregion
    }
    /// <summary>
    /// Treats two events as the same when When, ObjectName, ObjectType, Operation and Who all
    /// match; MoveDataOnce uses it through Enumerable.Contains, which calls only Equals.
    /// </summary>
    public class EqualityComparerAuditEvent : IEqualityComparer<AuditEvent>
    {
        public bool Equals(AuditEvent x, AuditEvent y)
        {
            bool isEqual = false;
            if (x.When == y.When && x.ObjectName == y.ObjectName && x.ObjectType == y.ObjectType && x.Operation == y.Operation && x.Who == y.Who)
            {
                isEqual = true;
            }
            return isEqual;
        }

        public int GetHashCode(AuditEvent obj)
        {
            return obj.GetHashCode();
        }
    }
}
