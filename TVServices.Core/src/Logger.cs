/*
 * Writes timestamped, levelled lines to one log file under the data directory and, if enabled, the
 * bare message to the console. The file is opened on the first message of any level, so
 * SetLogFileName only affects the file if called before that. Every failure inside logging is
 * swallowed, so logging never throws to its caller.
 */
using System;
using System.IO;
using System.Threading;

namespace TVServices.Core
{
    public class Logger
    {
        private static StreamWriter writer;
        private static bool initialised = false;
        private static bool doConsoleOutput = false;
        private static string logFileName = "logs\\log.txt";
        private static readonly object openLock = new object();

        private Logger()
        {
        }

        public static void SetLogFileName(string name)
        {
            logFileName = name;
        }

        public static void EnableConsoleOutput()
        {
            doConsoleOutput = true;
        }

        private static void WriteMessage(string level, string message)
        {
            try
            {
                // The flag is set before opening, so a failed open is never retried and all later
                // messages reach only the console, if that is enabled. The lock makes a thread that
                // logs at the same moment wait for the open instead of finding no writer.
                lock (openLock)
                {
                    if (!initialised)
                    {
                        initialised = true;
                        try
                        {
                            // Under a host process whose name contains vhost no file is opened,
                            // leaving only console output.
                            if (AppDomain.CurrentDomain.FriendlyName.ToLower().Contains("vhost"))
                            {
                                return;
                            }
                            SystemSettings settings = SystemSettings.GetInstance();
                            // The data directory and file name are joined by plain concatenation,
                            // and File.CreateText replaces any file already there, so each run
                            // starts a fresh log.
                            writer = File.CreateText(settings.GetDataDirectory() + logFileName);
                        }
                        catch (Exception) 
                        { 
                        }
                    }
                }

                if (writer != null)
                {
                    DateTime now = DateTime.Now;
                    string logTime = now.ToString("yyyy-MM-dd HH:mm:ss") + "." + now.Millisecond.ToString("000");
                    // Locking the writer keeps each line and its flush whole when threads log at
                    // once; flushing every line keeps the file current if the process ends
                    // abruptly.
                    lock (writer)
                    {
                        writer.WriteLine(logTime + "\t[" + level + "][" + Thread.CurrentThread.ManagedThreadId + "]\t" + message);
                        writer.Flush();
                    }
                }
                if (doConsoleOutput)
                {
                    Console.WriteLine(message);
                }
            }
            catch (Exception)
            {
                // do nothing!
            }
        }

        public static void Debug(string message)
        {
            WriteMessage("DEBUG", message);
        }

        public static void Info(string message)
        {
            WriteMessage("INFO", message);
        }

        public static void Error(string message)
        {
            WriteMessage("ERROR", message);
        }

    }
}
