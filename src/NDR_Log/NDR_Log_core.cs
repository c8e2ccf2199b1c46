/*
 * Appends formatted log lines to files under the shared MediaPortal log folder, one file per log
 * type, though the only public entry point writes Debug. Each write is serialized by a lock on the
 * class type. It then passes a shared five-line cache that suppresses a line once it has been seen
 * five times in a row. Next, a size check empties a file past the limit. Finally, the line is
 * appended with a timestamp and the calling thread's name and id.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;

namespace NDR_Log
{

    public class NDR_Log_core
    {
        /// <summary>
        /// Recent non-empty log lines, oldest first, shared by every log type and every instance;
        /// CacheLogLine keeps it at no more than _maxRepetitions entries.
        /// </summary>
        static private List<string> _lastLogLines = new List<string>(_maxRepetitions);
        /// <summary>
        /// Decimal megabytes: CheckLogPrepared compares the file length against 100 * 1000 * 1000 =
        /// 100,000,000 bytes.
        /// </summary>
        const int _maxLogSizeMb = 100;
        const int _maxRepetitions = 5;
        enum LogType
        {
            Debug,
            Info,
            Error,
            Epg
        }
        /// <summary>
        /// Creating any instance clears the static cache, so the next lines are written even if
        /// they repeat earlier ones.
        /// </summary>
        public NDR_Log_core()
        {
            _lastLogLines.Clear();
        }

        public static void Debug(string format, params object[] arg)
        {
            WriteToFile(LogType.Debug, format, arg);
        }

        public static string GetPathName()
        {
            return String.Format(@"{0}\{1}\{2}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Team MediaPortal", "MediaPortal");
        }

        private static string GetFileName(LogType logType)
        {
            string pathName = NDR_Log_core.GetPathName();
            // Debug goes to this program's own file; the other types share general log files in
            // the same log folder.
            switch (logType)
            {
                case LogType.Debug:
                    return String.Format(@"{0}\log\NetDriveReconnector_Debug.log", pathName);
                case LogType.Info:
                    return String.Format(@"{0}\log\tv.log", pathName);
                case LogType.Error:
                    return String.Format(@"{0}\log\error.log", pathName);
                case LogType.Epg:
                    return String.Format(@"{0}\log\epg.log", pathName);

            }
            return String.Format(@"{0}\log\tv.log", pathName);

        }

        private static void CreateBlankFile(string aFileName)
        {
            try
            {
                // File.CreateText overwrites an existing file, so this empties the log; if it
                // fails, the file is left as it was and the error is swallowed.
                using (StreamWriter writer = File.CreateText(aFileName))
                {
                    writer.Close();

                    try
                    {
                        File.SetCreationTime(aFileName, DateTime.Now);
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            catch (Exception)
            {

            }// end try
        } // end method

        /// <summary>
        /// Returns true only when the cache is full and every cached line equals aLogLine. Example:
        /// logging the same line seven times in a row writes the first five, since the cache fills
        /// only with the fifth, and skips the sixth and seventh; any different line breaks the run.
        /// </summary>
        private static bool IsRepetition(IComparable<string> aLogLine)
        {
            bool result = true;
            if (_lastLogLines.Count == _maxRepetitions)
            {
                foreach (string lastLogLine in _lastLogLines)
                {
                    if (aLogLine.CompareTo(lastLogLine) != 0)
                    {
                        result = false;
                        break;
                    } // end if
                } // end foreach
            } // end if
            else
            {
                result = false;
            }

            return result;
        } // end method

        /// <summary>
        /// Null or empty lines are never cached; once full, the oldest entry is dropped before
        /// adding the new one.
        /// </summary>
        private static void CacheLogLine(string aLogLine)
        {
            if (!String.IsNullOrEmpty(aLogLine))
            {
                if (_lastLogLines.Count == _maxRepetitions)
                {
                    _lastLogLines.RemoveAt(0);
                }

                _lastLogLines.Add(aLogLine);
            }
        } // end method

        /// <summary>
        /// Creates the log directory if needed and empties the file once it exceeds the size limit;
        /// errors from either step are swallowed and the result stays true, so WriteToFile still
        /// tries to append.
        /// </summary>
        private static bool CheckLogPrepared(string aLogFileName)
        {
            bool result = true;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(aLogFileName));
                if (File.Exists(aLogFileName))
                {
                    DateTime creationTime = DateTime.Now;
                    try
                    {
                        FileInfo logFileInfo = new FileInfo(aLogFileName);
                        logFileInfo.Refresh();
                        creationTime = logFileInfo.CreationTime;

                        if (logFileInfo.Length > (_maxLogSizeMb * 1000 * 1000))
                        {
                            CreateBlankFile(aLogFileName);
                        }
                    }
                    catch (Exception)
                    {
                        // can not access creaion time or file length
                    }
                }


            }
            catch (Exception)
            {

                // problem to create directoy, MP may not be installed
            }

            return result;
        }

        private static void WriteToFile(LogType logType, string format, params object[] arg)
        {
            // The lock spans the cache check and the file write, so concurrent callers neither
            // interleave lines nor race on the shared cache.
            lock (typeof(NDR_Log_core))
            {
                try
                {

                    // Any exception in this block, such as a format string whose placeholders
                    // don't match arg, is caught below and the line is dropped silently.
                    string logFileName = GetFileName(logType);


                    // prepare log line content
                    string logLine = string.Format(format, arg);
                    // test for repetition
                    if (IsRepetition(logLine)) return;

                    // Caching comes before the write, so a line whose write fails still counts
                    // toward a repetition run.
                    CacheLogLine(logLine);

                    if (CheckLogPrepared(logFileName))
                    {
                        using (StreamWriter writer = new StreamWriter(logFileName, true, Encoding.UTF8))
                        {
                            // read current thread for info
                            String threadName = Thread.CurrentThread.Name;
                            int threadNumber = Thread.CurrentThread.ManagedThreadId;

                            // seek to end - otherwise it would overwrite lines ;-)
                            writer.BaseStream.Seek(0, SeekOrigin.End);
                            // write line
                            writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss.ffffff} [{1}({2})]: {3}", DateTime.Now, threadName, threadNumber, logLine);
                            writer.Close();
                        } // end writer
                    }

                }
                catch (Exception)
                {
                }

            } // end lock

        } // end method


    }

}
