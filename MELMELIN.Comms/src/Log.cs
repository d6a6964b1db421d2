/*
 * Appends lines to a UTF-8 log file, opening it in append mode at construction and creating its
 * folder when the path names one. Write, WriteNoTimeStamp, Flush and Close share one lock and act
 * only while the open flag is set, so a failed open or an earlier Close turns them into silent
 * no-ops. Every I/O error is swallowed rather than thrown to callers. Text waits in the writer's
 * buffer until Flush or Close, and the finalizer also closes the writer and its file handle.
 */
using System;
using System.IO;



namespace MELMELIN.Comms
{
    public class Log
    {
        /// <summary>
        /// Path as passed in, kept even when opening fails so callers can still report it.
        /// </summary>
        private string logFile;
        private FileStream fsLog;
        private StreamWriter swLog;
        private bool isLogFileOpen;

        // Object to lock Log File Locks.
        private readonly object lockWriteLog = new object();

        public Log(string logFileName)
        {
            try
            {
                logFile = logFileName;
                // Log Directory location and name
                string strLogDirectory = System.IO.Path.GetDirectoryName(logFileName);

                // Create Log file
                if (!string.IsNullOrEmpty(strLogDirectory))
                {
                    // Creates every missing folder on the path and does nothing if it already
                    // exists.
                    System.IO.Directory.CreateDirectory(strLogDirectory);
                }

                // Append mode keeps earlier log content, and the large buffer means text reaches
                // disk only on Flush or Close.
                swLog = new System.IO.StreamWriter(logFileName, true, System.Text.Encoding.UTF8, 65563); // 64k buffer

                if (swLog.BaseStream is FileStream)
                {
                    fsLog = (FileStream)swLog.BaseStream;

                    // So that it does not get closed if it goes out of scope
                    if (fsLog != null)
                    {
                        GC.SuppressFinalize(fsLog);
                        GC.SuppressFinalize(fsLog.SafeFileHandle);
                    }
                }

                isLogFileOpen = true;
            }
            catch (IOException ex) when ((ex.HResult & 0xFFFF) == 32)
            {
                // Low word 32 is the Windows sharing-violation code. The open flag keeps its
                // default false here, so every later write is dropped.
                Console.WriteLine("Log file sharing violation. file is most likel;y already open");
            }
            catch (System.Exception)
            {
                // Any other failure also leaves the log closed, so writes become no-ops instead of
                // throwing.
                isLogFileOpen = false;
            }
        }

        /// <summary>
        /// Runs only at garbage collection and swallows all errors.
        /// </summary>
        ~Log()
        {
            try
            {
                if (swLog != null)
                {
                    swLog.Close();

                    if (fsLog != null)
                    {
                        if (fsLog.SafeFileHandle != null)
                        {
                            fsLog.SafeFileHandle.Close();
                        }
                    }
                    swLog = null;
                }
            }
            catch (System.Exception)
            {
            }
        }

        public bool IsLogFileOpen
        {
            get { return isLogFileOpen; }
        }

        public string LogFile
        {
            get { return logFile; }
        }

        internal string GetTimeStamp(DateTime dt)
        {
            // The format ends in a space so Write can join the stamp straight to the message.
            return dt.ToString("dd/MM/yy HH:mm:ss.fff ");
        }

        internal string GetTimeStamp()
        {
            return DateTime.Now.ToString("dd/MM/yy HH:mm:ss.fff ");
        }

        internal void Write(string str)
        {
            lock (lockWriteLog)
            {
                if (isLogFileOpen)
                {
                    try
                    {
                        // Uses the current local time. Failures are ignored, so a lost line is
                        // never reported.
                        swLog.WriteLine(GetTimeStamp() + str);
                    }
                    catch (System.Exception)
                    {
                    }
                }
            } // end of lock
        }

        internal void WriteNoTimeStamp(string str)
        {
            lock (lockWriteLog)
            {
                if (isLogFileOpen)
                {
                    try
                    {
                        swLog.WriteLine(str);
                    }
                    catch (System.Exception)
                    {
                    }
                }
            } // end of lock
        }

        public void Flush()
        {
            lock (lockWriteLog)
            {
                if (isLogFileOpen)
                {
                    try
                    {
                        swLog.Flush();
                    }
                    catch (System.Exception)
                    {
                    }
                }
            } // end of lock
        }

        public void Close()
        {
            lock (lockWriteLog)
            {
                if (isLogFileOpen)
                {
                    try
                    {
                        // Clearing the flag afterwards makes repeated Close calls and any later
                        // writes no-ops.
                        swLog.Close();
                    }
                    catch (System.Exception)
                    {
                    }
                    isLogFileOpen = false;
                }
            } // end of lock
        }

    }
}
