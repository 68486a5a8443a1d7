/*
 * Writes timestamped SDK log lines, either appended to a file or printed to the console. init sets
 * the minimum level and tries to open the file. logMsg then sends each line, under a lock on the
 * logger object, to log2File while a writer is open, or to log2Console otherwise. An IOException
 * during a write closes and drops the writer, so later lines go to the console. cleanup closes the
 * writer under the same lock, and getLogLevel turns a level name into the numeric level that init
 * takes.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;

namespace com.calvidor.safe.tcplink.api
{
    /// Logger for SDK
    public class ApiLogger
    {
        /// <summary>
        /// Indexed by the numeric level, so entry 0 pairs with LOG_LEVEL_DEFAULT and entry 5 with
        /// LOG_LEVEL_FATAL. A level outside 0–5 makes both formatters throw
        /// IndexOutOfRangeException.
        /// </summary>
        static internal String[] LOG_LEVEL_DESC = { "None", "DEBUG", "INFO", "WARN", "ERROR", "FATAL" };

        internal const int LOG_LEVEL_DEFAULT = 0;
        internal const int LOG_LEVEL_DEBUG = 1;
        internal const int LOG_LEVEL_INFO = 2;
        internal const int LOG_LEVEL_WARN = 3;
        internal const int LOG_LEVEL_ERROR = 4;
        internal const int LOG_LEVEL_FATAL = 5;
        /// <summary>
        /// Short aliases for the levels above; LOG has the same value as INFO (2).
        /// </summary>
        internal const int LOG = LOG_LEVEL_INFO;
        internal const int DEBUG = LOG_LEVEL_DEBUG;
        internal const int WARN = LOG_LEVEL_WARN;
        internal const int FATAL = LOG_LEVEL_FATAL;

        private String mFileName = null;
        private StreamWriter mFileWriter = null;
        /// <summary>
        /// Minimum level that gets written: a line passes when its level is at least this value.
        /// The default 0 lets every level through.
        /// </summary>
        private int mLogLevel = LOG_LEVEL_DEFAULT;
        /// <summary>
        /// HH is a 24-hour clock, so 01:00 and 13:00 print apart.
        /// </summary>
        private const String DATE_FORMAT = "yyyy-MM-dd HH:mm:ss.fff";

        /// TCP by SPNetTunnel APIs logger initialization
        /// @param fname  log file name. if it is null, use standard output
        /// @param level  log level
        public void init(String fname, int level)
        {
            // Level and name are stored before the open is tried, so a failed open still leaves
            // the filter set and the name kept for later error lines.
            mLogLevel = level;
            mFileName = fname;
            if (fname != null)
            {
                try
                {
                    // The true argument appends to an existing file instead of truncating it. If
                    // an IOException is caught, the writer stays null and logMsg writes to the
                    // console.
                    mFileWriter = new StreamWriter(fname, true);
                }
                catch (IOException e)
                {
                    // This error line still passes through the level filter stored just above, so
                    // with level 5 (FATAL) this level-4 line is not printed.
                    log2Console(LOG_LEVEL_ERROR, "Open file failed: fname=" + fname + "  msg=" + e.Message);
                }
            }
        }

        // Log on console if no log file is open
        public void logMsg(int level, String msg)
        {
            // Console output is used whenever the file was never opened, failed to open, or was
            // closed after a write error. One thread at a time uses the file writer.
            lock (this)
            {
                if (mFileWriter == null)
                {
                    log2Console(level, msg);
                }
                else
                {
                    log2File(level, msg);
                }
            }
        }

        private void log2Console(int level, String msg)
        {
            // Example: with mLogLevel 3 (WARN), a level-2 INFO line is dropped and a level-4 line
            // prints as [TcpLinkApi][ERROR][timestamp][thread id] msg.
            if (level >= mLogLevel)
            {
                StringBuilder sb = new StringBuilder("[TcpLinkApi][");
                sb.Append(LOG_LEVEL_DESC[level]).Append("][");
                sb.Append(System.DateTime.Now.ToString(DATE_FORMAT)).Append("][");
                sb.Append(System.Threading.Thread.CurrentThread.ManagedThreadId).Append("] ").Append(msg);
                System.Console.WriteLine(sb.ToString());
            }
        }

        private void log2File(int level, String msg)
        {
            if (level >= mLogLevel)
            {
                try
                {
                    // Same layout as the console line. Flush after each WriteLine puts the line
                    // into the file at once instead of leaving it in the writer's buffer.
                    StringBuilder sb = new StringBuilder("[TcpLinkApi][");
                    sb.Append(LOG_LEVEL_DESC[level]).Append("][");
                    sb.Append(System.DateTime.Now.ToString(DATE_FORMAT)).Append("][");
                    sb.Append(System.Threading.Thread.CurrentThread.ManagedThreadId).Append("] ").Append(msg);
                    mFileWriter.WriteLine(sb.ToString());
                    mFileWriter.Flush();
                }
                catch (IOException e)
                {
                    // Only IOException is caught here. The failure is reported on the console,
                    // then the writer is closed and dropped.
                    log2Console(LOG_LEVEL_ERROR, "Write to log file failed: fname=" + mFileName + "  msg=" + e.Message);
                    try
                    {
                        mFileWriter.Close();
                    }
                    catch (IOException e2)
                    {
                        log2Console(LOG_LEVEL_DEBUG, "Close log file failed: msg=" + e2.Message);
                    }// end of try-catch
                    // Set to null even when Close failed, which is what makes logMsg switch to
                    // console output for every later line.
                    mFileWriter = null;
                } // end of try-catch
            } // end of if
        }

        /// TCP by SPNetTunnel APIs logger termination
        public void cleanup()
        {
            // Uses the same lock as logMsg, so the writer is not closed while another thread is
            // writing a line.
            lock (this)
            {
                if (mFileWriter != null)
                {
                    try
                    {
                        mFileWriter.Close();
                    }
                    catch (IOException ex)
                    {
                        log2Console(LOG_LEVEL_DEBUG, "Close log file failed: msg=" + ex.Message);
                    }
                }
                mFileWriter = null;
            }
        }

        /// @param level log level as string
        /// @return log level as int
        internal static int getLogLevel(String level)
        {
            // A null name yields 0, the level that lets every line through. Names match without
            // regard to case, so "warn" gives 3; any other name throws SafeTcpLinkApiException.
            int loglevel = LOG_LEVEL_DEFAULT;
            if (level != null)
            {
                if ("DEBUG".Equals(level, StringComparison.InvariantCultureIgnoreCase))
                {
                    loglevel = LOG_LEVEL_DEBUG;
                }
                else if ("INFO".Equals(level, StringComparison.InvariantCultureIgnoreCase))
                {
                    loglevel = LOG_LEVEL_INFO;
                }
                else if ("WARN".Equals(level, StringComparison.InvariantCultureIgnoreCase))
                {
                    loglevel = LOG_LEVEL_WARN;
                }
                else if ("ERROR".Equals(level, StringComparison.InvariantCultureIgnoreCase))
                {
                    loglevel = LOG_LEVEL_ERROR;
                }
                else if ("FATAL".Equals(level, StringComparison.InvariantCultureIgnoreCase))
                {
                    loglevel = LOG_LEVEL_FATAL;
                }
                else
                {
                    throw new SafeTcpLinkApiException("Invalid log level specified(DEBUG, INFO, WARN, ERROR, FATAL): level=" + level);
                }
            }
            return loglevel;
        }
    }
}
