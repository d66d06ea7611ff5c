/*
 * Imports audit events from XML files in one directory into the database, oldest file first, in a
 * single pass. FilesToDBMover runs MoveData on a background thread over its temp storage folder.
 * Each file is deleted once its events are stored or once it parses to an empty list; files that
 * fail to parse or save stay for a later run. Each successful save is recorded through
 * RegErrorHandler.
 */
using System;
using System.IO;
using ParserInterfaces;
using Errors;
using DataAccessLayer;
using System.Linq;

namespace DataMover
{
    public class XMLToDBMover
    {
        #region Member Variables
        /// <summary>
        /// Logs to an ErrorLogs folder beside the source directory, inside its parent, so the
        /// source must have a parent.
        /// </summary>
        IErrorHandler errorHandler;
        string sourceDirectory;
        IDalEvents dbDal;
        /// <summary>
        /// Only used to build the RegErrorHandler path for success entries.
        /// </summary>
        public string ComponentName;

        #endregion

        #region Properties
        public DatabaseInfo DestinationDB { set; get; }
        #endregion

        public XMLToDBMover(string source, DatabaseInfo destination)
        {
            sourceDirectory = source;
            DestinationDB = destination;
            DirectoryInfo sourceInfo = new DirectoryInfo(sourceDirectory);
            errorHandler = FileErrorHandler.GetErrorHandler($"{sourceInfo.Parent.FullName}\\ErrorLogs");
        }

        /// <summary>
        /// A fresh connection is made on every call; files without the .xml extension are skipped
        /// and left untouched.
        /// </summary>
        public void MoveData(string compType)
        {
            dbDal = new DalEvents(DestinationDB);
            XMLManager.XMLParser parser = new XMLManager.XMLParser();
            try
            {
                DirectoryInfo sourceInfo = new DirectoryInfo(sourceDirectory);
                var fileNames = from file in sourceInfo.EnumerateFiles()
                                orderby file.CreationTime
                                select file.FullName;

                foreach (string fileName in fileNames)
                {
                    FileInfo fileInfo = new FileInfo(fileName);
                    if (fileInfo.Extension != ".xml")
                    {
                        continue;
                    }
                    bool isSaved = false, isError = false;

                    try
                    {
                        // ParseXML is told the target type and its result is cast to a sequence of
                        // AuditEvent.
                        var auditEvents = (System.Collections.Generic.IEnumerable<AuditEvent>)parser.ParseXML(fileName, typeof(System.Collections.Generic.List<AuditEvent>));
                        // Set before the count so an empty list gets its file deleted. If parsing
                        // or saving throws, isError and isSaved both stay false and the file is
                        // kept for retry.
                        isError = true;
                        if (auditEvents.Count() > 0)
                        {
                            isError = false;
                            // The flag belongs to the DatabaseInfo this mover was given, so it is
                            // cleared there once the connection is rebuilt.
                            if (DestinationDB.InfoUpdated)
                            {
                                dbDal = new DalEvents(DestinationDB);
                                dbDal.CreateRepository();
                                DestinationDB.InfoUpdated = false;
                            }

                            isSaved = dbDal.SaveData(auditEvents);
                        }
                    }
                    catch (SysazoCustomException ex)
                    {
                        errorHandler.HandleError(ex.Message + " : " + ex.InnerException.Message);
                    }
                    catch (Exception ex)
                    {
                        errorHandler.HandleError(ex.ToString());
                    }
                    try
                    {
                        //Delete File
                        if (isSaved || isError)
                        {
                            fileInfo.Delete();
                        }
                        // Writes a success entry timestamped as year/month/day hour:minute:second
                        // with two-digit fields.
                        if (isSaved)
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
                    catch (Exception ex)
                    {
                        errorHandler.HandleError(ex.ToString());
                    }
                }
            }
            catch (SysazoCustomException ex)
            {
                // Catches failures outside the per-file handling, such as enumerating a missing
                // source directory, so the pass just ends after logging.
                errorHandler.HandleError(ex.Message + " : " + ex.InnerException.Message);
            }
            catch (Exception ex)
            {
                errorHandler.HandleError(ex.ToString());
            }
        }
    }
}
