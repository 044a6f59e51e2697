/*
 * Turns network-outage JSON files left in a payload folder into NetworkOutageDataClass records,
 * and deletes each file once it has been handled. CollectNewDataClasses lists the folder and
 * orders the files oldest first by write time. It reads only files written at or after a cutoff
 * kept in the provider state file; older files are deleted unread. Records whose DisconnectionTime
 * does not exceed the configured minimum are dropped. ReadLastNetworkOutageDatetime loads the
 * cutoff before the loop, and WriteLastNetworkOutageDatetime saves the next one in a finally
 * block, so every scan leaves a new cutoff behind, even one that returns early or fails.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons;
using IXVEVO.TouchpointAnalyticsClient.Commons.Interfaces;
using IXVEVO.TouchpointAnalyticsClient.Commons.LogWrapper;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;
using IXVEVO.TouchpointAnalyticsClient.Commons.Properties;
using IXVEVO.TouchpointAnalyticsClient.Commons.Utils;
using IXVEVO.TouchpointAnalyticsClient.Commons.Wrapper;
using Newtonsoft.Json;

namespace IXVEVO.TouchpointAnalyticsClient.Providers.Network
{
    public class NetworkOutageProvider : Provider
    {
        /// <summary>
        /// Stores the cutoff to whole seconds with a literal T between date and time. Fractional
        /// seconds are dropped, so the stored value is never later than the real start time, and a
        /// file written within that same second still passes the &gt;= check.
        /// </summary>
        private const string Cached_File_DateTime_Format = "yyyyMMdd'T'HHmmss";

        private static readonly ILog LOG = LogManager.GetLogger(typeof(NetworkOutageProvider));
        private static readonly IEventLog _eventLog = EventLogManager.GetEventLogWrapper(typeof(NetworkOutageProvider));

        public override string Name => "NetworkOutage";

        public override Type DataClassType => typeof(NetworkOutageDataClass);
        public override WindowsEventCodes DefaultErrorCode { get { return WindowsEventCodes.NetworkOutageProviderCoreErrorCode; } }
        
        public override void CollectNewDataClasses(ProviderStateFile providerStateFile, IDataClassCollector dataClassCollector)
        {
            // variables
            var outageDataClasses = new System.Collections.Generic.List<NetworkOutageDataClass>();
            // Captured before the folder is listed; this is the cutoff the next scan gets, lowered
            // only by files whose processing throws.
            var nextNetworkOutageDatetime = DateTime.Now;

            try
            {
                var finalPayloadDataFolderPath = new DirectoryInfo(TouchpointAnalyticsClientConstants.NetworkOutageFinalPayloadData);
                var isFolderExists = finalPayloadDataFolderPath != null && finalPayloadDataFolderPath.Exists;
                LOG.Debug(string.Format("'{0}' file found :: [{1}]", finalPayloadDataFolderPath, isFolderExists));
                // Logged before the existence check, so this warning event is raised on every scan
                // whether or not the folder exists.
                _eventLog.LogWindowsEventWarning(string.Format("OutageFpayLoadDir found :: {0}", finalPayloadDataFolderPath), WindowsEventCodes.NetworkOutageFpayLoadDir_Found_Event);
                // Returning here still runs the finally block, so the cutoff moves forward to this
                // scan's start even when there is nothing to read.
                if (!isFolderExists)
                    return;

                // GetFiles is not recursive; only files directly inside the folder are considered.
                var finalPayloadDataFiles = finalPayloadDataFolderPath.GetFiles().ToList();
                LOG.Debug(string.Format("Network-Outage files found :: {0}", finalPayloadDataFiles?.Count() > 0));
                _eventLog.LogWindowsEventWarning(string.Format("Network-Outage files found :: {0}", finalPayloadDataFiles?.Count() > 0), WindowsEventCodes.NetworkOutageFpayLoadDir_Found_Event);
                if (finalPayloadDataFiles.Count() <= 0)
                    return;

                //load the timestamp of the last network outage data sent from the cache file
                var lastNetworkOutageDatetime = ReadLastNetworkOutageDatetime(providerStateFile);

                //order the files by their last write time
                finalPayloadDataFiles = finalPayloadDataFiles.OrderBy(item => item.LastWriteTime).ToList();
                LOG.Debug(string.Format("Network-Outage files found after '{0}' :: {1}", lastNetworkOutageDatetime, finalPayloadDataFiles?.Count() > 0));
                _eventLog.LogWindowsEventWarning(string.Format("Network-Outage files found after '{0} :: {1}", lastNetworkOutageDatetime, finalPayloadDataFiles?.Count() > 0), WindowsEventCodes.NetworkOutageFpayLoadDir_Found_Event);
                if (finalPayloadDataFiles.Count() <= 0)
                    return;

                // load properties
                var properties = PropertiesV1.GetPropertiesV1();
                // read each file
                foreach (var finalPayloadDataFile in finalPayloadDataFiles)
                {
                    // Each file has its own try, so one failing file does not end the loop for the
                    // rest.
                    try
                    {
                        // FileInfo objects from GetFiles hold state captured at listing time;
                        // Refresh rereads it so a file removed since then reports Exists as false
                        // and is skipped.
                        finalPayloadDataFile?.Refresh();
                        var isFileExists = finalPayloadDataFile != null && finalPayloadDataFile.Exists;

                        LOG.Debug(string.Format("Start processing file '{0}'", finalPayloadDataFile));

                        if (!isFileExists)
                            continue;

                        // Files written before the cutoff skip this block but still reach the
                        // Delete below, so they are removed without being read. When no cutoff
                        // could be read, it is DateTime.MinValue and every file is read.
                        if (finalPayloadDataFile.LastWriteTime >= lastNetworkOutageDatetime)
                        {
                            var fileContents = finalPayloadDataFile != null ? FileSystemUtils.ReadLineWithPermission(finalPayloadDataFile, true, true) : null;
                            // A null read is treated like an empty file: it is logged and skipped,
                            // and the continue jumps past Delete, so the file stays on disk for
                            // later scans.
                            fileContents = fileContents ?? string.Empty;
                            var fullLineData = fileContents.Trim();
                            if (string.IsNullOrWhiteSpace(fullLineData))
                            {
                                LOG.Warn(string.Format("No valid data avail in file {0}", finalPayloadDataFile));
                                continue;
                            }

                            // Malformed JSON throws into the per-file catch, which keeps the file
                            // and pulls the next cutoff back to its write time. A literal null
                            // document yields null, and that file is skipped without being
                            // deleted.
                            var networkOutageDataClass = JsonConvert.DeserializeObject<NetworkOutageDataClass>(fullLineData);
                            if (networkOutageDataClass == null)
                                continue;

                            // NOTE: skip values not greater than min
                            if (networkOutageDataClass.DisconnectionTime > properties.MinDisconnectionTime.TotalMilliseconds)
                            {
                                // the caller expects these
                                outageDataClasses.Add(networkOutageDataClass);
                            }
                            else
                            {
                                // Used only for the log message. The comparison above is strict:
                                // with a MinDisconnectionTime of 5 seconds, 5000 ms is dropped and
                                // 5001 ms is kept. Dropped files are still deleted below.
                                var disconnectionTime = TimeSpan.FromMilliseconds(networkOutageDataClass.DisconnectionTime);
                                LOG.Warn(string.Format("[{0}] has DisconnectionTime '{1}' which is less than MinDisconnectionTime '{2}', ignoring file data.", 
                                    finalPayloadDataFile, disconnectionTime, properties.MinDisconnectionTime));
                            }
                        }

                        // delete it
                        finalPayloadDataFile?.Delete();
                    }
                    catch (Exception e)
                    {
                        // A failure here leaves the file in place and keeps the next cutoff at or
                        // before its write time, so it is tried again on the next scan.
                        nextNetworkOutageDatetime = finalPayloadDataFile?.LastWriteTime < nextNetworkOutageDatetime ? finalPayloadDataFile.LastWriteTime : nextNetworkOutageDatetime;
                        // For a null entry the lifted comparison is false, so the cutoff is left
                        // as it was.
                        LOG.Warn(string.Format("Error while processing '{0}' :: {1}", finalPayloadDataFile, e.Message));
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the per-file handling, such as listing the folder.
                // Records gathered before the failure are still handed to the collector after the
                // finally block.
                LOG.Error("Error while scanning finalpayload data :: " + ex.Message);
            }
            finally
            {
                // record when this scan started, so files written during it are read by the next one
                WriteLastNetworkOutageDatetime(providerStateFile, nextNetworkOutageDatetime);
            }

            // send data to collector (unless we didn't find data)
            base.CollectDataClasses<NetworkOutageDataClass>(outageDataClasses, dataClassCollector);
        }

        /// <summary>
        /// Returns the stored cutoff, or default(DateTime), which is DateTime.MinValue, when the
        /// state is empty, unparsable or unreadable. Read failures are logged, not rethrown. The
        /// text must match the format exactly, with a time part such as T140509. AssumeLocal makes
        /// the result a local time, in line with DateTime.Now and FileInfo.LastWriteTime, which it
        /// is compared with.
        /// </summary>
        protected virtual DateTime ReadLastNetworkOutageDatetime(ProviderStateFile providerStateFile)
        {
            var lastNetworkOutageDatetime = default(DateTime);
            try
            {
                var fileContents = providerStateFile.ReadFile();

                // try parsing it, return only in case of success
                if (!String.IsNullOrWhiteSpace(fileContents) && DateTime.TryParseExact(fileContents, Cached_File_DateTime_Format, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out lastNetworkOutageDatetime))
                {
                    return lastNetworkOutageDatetime;
                }
            }
            catch (Exception ex)
            {
                // we really don't expect anything here...
                LOG.Warn("Error in ReadLastNetworkOutageDatetime :: " + ex.Message);
            }

            return lastNetworkOutageDatetime; // this wil return default date time in case of errors above.
        }

        /// <summary>
        /// Writes the cutoff in the format ReadLastNetworkOutageDatetime parses. A null time
        /// becomes the current time and a null state file writes nothing. Write failures are only
        /// logged, so nothing escapes the caller's finally block.
        /// </summary>
        protected virtual void WriteLastNetworkOutageDatetime(ProviderStateFile providerStateFile, DateTime? dateTime)
        {
            try
            {
                dateTime = (dateTime ?? DateTime.Now); // by default: now
                providerStateFile?.WriteToFile(dateTime.Value.ToString(Cached_File_DateTime_Format, CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                // we really don't expect anything here...
                LOG.Warn("Error in WriteLastNetworkOutageDatetime :: " + ex.Message);
            }
        }
    }
}
