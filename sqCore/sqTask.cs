using System;
using System.Collections.Generic;
using System.IO;
using MongoDB.Bson;

namespace sqCore
{
    /// <summary>
    /// A scheduled task of the TaskList collection: it exports the documents of a collection that match
    /// Query, in the DB named DBName, to a JSON file, every NextValue NextType-units.
    /// </summary>
    public class sqTask
    {
        public ObjectId Id { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public bool IsOk { get; set; }
        public DateTime NextRunTime { get; set; }
        public string DBName { get; set; }
        public string Collection { get; set; }
        public BsonDocument Query { get; set; }
        public sqHelpper.NextType NextType { get; set; }
        public int NextValue { get; set; }

        /// <summary>The folder the result files go to.</summary>
        public static string FilesDirectory { get; set; }

        /// <summary>The program's own DB, whose DBList holds the DB each task reads.</summary>
        public static sqDB SqlADB { get; set; }

        public void changeTaskActiveState()
        {
            this.IsActive = !this.IsActive;
        }

        /// <summary>
        /// Moves NextRunTime on by whole periods until it is after now, so a late task keeps its time of
        /// day and skips the runs it missed.
        /// </summary>
        public void next()
        {
            DateTime Next = this.NextRunTime.ToLocalTime();
            int Units = Math.Max(this.NextValue, 1);
            do
            {
                if (this.NextType == sqHelpper.NextType.mins)
                    Next = Next.AddMinutes(Units);
                else if (this.NextType == sqHelpper.NextType.hours)
                    Next = Next.AddHours(Units);
                else
                    Next = Next.AddDays(Units);
            }
            while (Next <= DateTime.Now);
            this.NextRunTime = Next;
        }

        /// <summary>NextRunTime becomes now, cut to the whole Unit.</summary>
        public void nextToNow(sqHelpper.NextType Unit)
        {
            DateTime Now = DateTime.Now;
            this.NextRunTime = Unit == sqHelpper.NextType.days ? Now.Date
                : Now.Date.AddHours(Now.Hour).AddMinutes(Unit == sqHelpper.NextType.mins ? Now.Minute : 0);
        }

        /// <summary>
        /// Writes the matching documents to a new file in FilesDirectory. It never throws: a failure sets
        /// IsOk false and is logged. Unless RunNow, the task then moves on to its next run time.
        /// </summary>
        public void runTask(bool RunNow = false)
        {
            try
            {
                sqMongoQueryJob<sqDB> DBQuery = new sqMongoQueryJob<sqDB>(SqlADB, "DBList", new BsonDocument("Name", this.DBName));
                DBQuery.executeJob(1, 0, null, sqHelpper.SortType.Ascending);
                if (DBQuery.QueryResult.Params.Count == 0)
                    throw new InvalidOperationException("The DB list has no DB named '" + this.DBName + "'.");
                sqMongoQueryJob<BsonDocument> TaskQuery = new sqMongoQueryJob<BsonDocument>(DBQuery.QueryResult.Params[0],
                    this.Collection, this.Query);
                TaskQuery.executeJob(0, 0, null, sqHelpper.SortType.Ascending);
                Directory.CreateDirectory(FilesDirectory);
                string FilePath = Path.Combine(FilesDirectory, this.Name + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".json");
                File.WriteAllText(FilePath, new BsonArray(TaskQuery.QueryResult.Params).ToJson());
                this.IsOk = true;
                sqLogger.writeLog("The task has run.", this.Name, FilePath);
            }
            catch (Exception e)
            {
                this.IsOk = false;
                sqLogger.writeLog("The task failed to run.", this.Name, null, new List<string> { e.ToString() }, 0, true);
            }
            if (!RunNow)
                this.next();
        }

        public override bool Equals(object obj)
        {
            return obj is sqTask && ((sqTask)obj).Id == this.Id;
        }

        public override int GetHashCode()
        {
            return this.Id.GetHashCode();
        }
    }
}
