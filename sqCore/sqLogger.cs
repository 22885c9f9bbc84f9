using System;
using System.Collections.Generic;

namespace sqCore
{
    public static class sqLogger
    {
        public static bool DebugMode { get; set; }

        /// <summary>
        /// The DB whose "Logs" collection the entries go to.
        /// </summary>
        public static sqDB LogDB { get; set; }

        /// <summary>
        /// Writes an entry to LogDB's Logs collection; an IsDebug entry only in DebugMode. A write that
        /// fails is dropped, because this is called from catch blocks.
        /// </summary>
        public static void writeLog(string LogMessage, string TaskName = null, string Params = null, List<string> Debug = null,
            int Level = 0, bool IsError = false, bool IsDebug = false, bool DisplayMessage = false)
        {
            if (!IsDebug || DebugMode)
            {
                try
                {
                    sqLog Log = new sqLog { Time = DateTime.Now, TaskName = TaskName, LogMessage = LogMessage, Params = Params,
                        Debug = Debug, Level = Level, IsError = IsError };
                    new sqMongoNonQueryJob(LogDB, sqHelpper.MongoCommand.insert, "Logs", null, Log).executeJob<sqLog>();
                }
                catch
                {
                }
            }
#if NET48
            if (DisplayMessage)
                System.Windows.MessageBox.Show(LogMessage);
#endif
        }
    }
}
