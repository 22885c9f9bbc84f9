/*
 * These tests cover sqTask: running a task, scheduling it, and storing it. NewTask points the
 * static sqTask.SqlADB and sqLogger.LogDB at a fresh database and picks an empty temp
 * FilesDirectory. It also registers a "Sales" database in DBList and fills its Orders collection,
 * then returns a due task that exports the orders from the north. The tests check the exported
 * file, the logs, and IsOk. They also check the sorting of the task list, writing tasks back by
 * Id, the JSON round trip, and the arithmetic that next and nextToNow use for the next run time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using sqCore;
using Xunit;

namespace SqlAServer.Tests
{
    public class TaskTests
    {
        // A fresh SqlA DB whose DBList holds "Sales", whose Orders hold four documents, two from the north.
        private static sqTask NewTask()
        {
            // Both settings are static and shared by every sqTask, so each test calls NewTask
            // first, even when it discards the task.
            sqTask.SqlADB = sqLogger.LogDB = TestServer.NewDB();
            // A new directory name per test means GetFiles sees only this run's output, and a
            // failed run can be shown to create nothing.
            sqTask.FilesDirectory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // The task finds its database by this name in DBList; the FailedRun test shows that a
            // name missing from DBList fails the run.
            sqDB Sales = TestServer.NewDB("Sales");
            new sqMongoNonQueryJob(sqTask.SqlADB, sqHelpper.MongoCommand.insert, "DBList", null, Sales).executeJob<sqDB>();
            foreach (string Region in new[] { "north", "south", "north", "east" })
                new sqMongoNonQueryJob(Sales, sqHelpper.MongoCommand.insert, "Orders", null, new BsonDocument("Region", Region))
                    .executeJob<BsonDocument>();
            // NextRunTime is five minutes in the past, so the task is due. With hours and 1, a
            // scheduled run moves it to about 55 minutes from now.
            return new sqTask { Id = ObjectId.GenerateNewId(), Name = "Export", IsActive = true, IsOk = true, DBName = "Sales",
                Collection = "Orders", Query = new BsonDocument("Region", "north"), NextType = sqHelpper.NextType.hours,
                NextValue = 1, NextRunTime = DateTime.Now.AddMinutes(-5) };
        }

        private static List<sqTask> loadTaskList(sqDB SqlADB, BsonDocument Query = null, int Limit = 0, params string[] SortBy)
        {
            sqMongoQueryJob<sqTask> TaskListQuery = new sqMongoQueryJob<sqTask>(SqlADB, "TaskList", Query);
            TaskListQuery.executeJob(Limit, 0, SortBy, sqHelpper.SortType.Ascending);
            return TaskListQuery.QueryResult.Params;
        }

        private static void InsertTask(sqTask Task)
        {
            new sqMongoNonQueryJob(sqTask.SqlADB, sqHelpper.MongoCommand.insert, "TaskList", null, Task).executeJob<sqTask>();
        }

        // As MainWindow.ChangeTask writes a task back.
        private static sqTask ChangeTask(sqTask Task)
        {
            new sqMongoNonQueryJob(sqTask.SqlADB, sqHelpper.MongoCommand.update, "TaskList", new QueryDocument("_id", Task.Id), Task)
                .executeJob<sqTask>();
            // The task is read back from the database, so callers assert on what was stored rather
            // than on the object they changed.
            return loadTaskList(sqTask.SqlADB).Single(Stored => Stored.Id == Task.Id);
        }

        [Fact]
        public void RoundRun_WritesTheMatchingDocumentsToAFile_LogsIt_AndMovesTheTaskOn()
        {
            sqTask Task = NewTask();
            // IsOk starts false so the test can show that a successful run sets it to true.
            Task.IsOk = false;

            Task.runTask();

            // The exported file name starts with the task name, and there must be exactly one such
            // file.
            string FilePath = Assert.Single(Directory.GetFiles(sqTask.FilesDirectory, "Export_*.json"));
            BsonArray Exported = BsonSerializer.Deserialize<BsonArray>(File.ReadAllText(FilePath));
            Assert.Equal(new[] { "north", "north" }, Exported.Select(Document => Document["Region"].AsString));
            Assert.True(Task.IsOk);
            // A scheduled run moves NextRunTime into the future; the RunNow test below shows that
            // a forced run does not.
            Assert.True(Task.NextRunTime > DateTime.Now);
            sqLog Log = Assert.Single(TestServer.Logs("Export"));
            // The log's Params holds the path of the file that was written.
            Assert.Equal(new[] { "The task has run.", FilePath }, new[] { Log.LogMessage, Log.Params });
        }

        [Fact]
        public void RunNow_LeavesTheScheduleAlone()
        {
            sqTask Task = NewTask();
            InsertTask(Task);
            // As MainWindow.RunTaskNow finds the selected task in a reloaded list.
            List<sqTask> TaskList = loadTaskList(sqTask.SqlADB);
            // IndexOf relies on sqTask equality matching the copy that was read back with the
            // original task object.
            sqTask Entry = TaskList[TaskList.IndexOf(Task)];
            DateTime Before = Entry.NextRunTime;

            // Passing true runs the task now; the task still succeeds, but its schedule must stay
            // unchanged.
            Entry.runTask(true);

            Assert.True(Entry.IsOk);
            Assert.Equal(Before, Entry.NextRunTime);
        }

        [Fact]
        public void FailedRun_SetsIsOkFalse_AndLogsTheError()
        {
            sqTask Task = NewTask();
            // "Missing" is not in DBList, so the run fails before it exports anything.
            Task.DBName = "Missing";

            Task.runTask();

            Assert.False(Task.IsOk);
            sqLog Log = Assert.Single(TestServer.Logs("Export"));
            Assert.True(Log.IsError);
            // The error log has a single Debug entry, and that entry names the database that could
            // not be found.
            Assert.Contains("Missing", Assert.Single(Log.Debug));
            Assert.False(Directory.Exists(sqTask.FilesDirectory));
        }

        [Fact]
        public void TaskList_IsSortedOnIsActiveNextRunTimeName_AndTheNextTaskTimeIsTheEarliestThatIsOk()
        {
            NewTask();
            DateTime At8 = new DateTime(2030, 1, 1, 8, 0, 0, DateTimeKind.Utc);
            InsertTask(new sqTask { Id = ObjectId.GenerateNewId(), Name = "B", IsActive = true, IsOk = true, NextRunTime = At8 });
            InsertTask(new sqTask { Id = ObjectId.GenerateNewId(), Name = "D", IsActive = true, IsOk = false, NextRunTime = At8.AddHours(-1) });
            InsertTask(new sqTask { Id = ObjectId.GenerateNewId(), Name = "A", IsActive = true, IsOk = true, NextRunTime = At8 });
            InsertTask(new sqTask { Id = ObjectId.GenerateNewId(), Name = "C", IsActive = false, IsOk = true, NextRunTime = At8.AddHours(2) });

            // Sorted ascending: inactive C comes first because false sorts before true. D at 7:00
            // comes next. A and B share 8:00, so Name breaks the tie and A comes before B.
            List<sqTask> TaskList = loadTaskList(sqTask.SqlADB, null, 0, "IsActive", "NextRunTime", "Name");
            // As MainWindow.GetNextTaskTime asks for it.
            sqTask Next = Assert.Single(loadTaskList(sqTask.SqlADB, new QueryDocument("IsOk", true), 1, "NextRunTime"));

            Assert.Equal(new[] { "C", "D", "A", "B" }, TaskList.Select(Task => Task.Name));
            Assert.Equal(At8, Next.NextRunTime);
        }

        [Fact]
        public void ActiveInactive_Next_AndNextToNow_AreWrittenBackByIdAndReadBack()
        {
            sqTask Task = NewTask();
            InsertTask(Task);
            InsertTask(new sqTask { Id = ObjectId.GenerateNewId(), Name = "Other", IsActive = true });

            // The task starts active, so this toggle should be stored as inactive.
            Task.changeTaskActiveState();
            Assert.False(ChangeTask(Task).IsActive);

            Task.next();
            // The driver reads dates back in UTC with millisecond precision, so the local time is
            // converted and compared within 1 ms.
            Assert.Equal(Task.NextRunTime.ToUniversalTime(), ChangeTask(Task).NextRunTime, TimeSpan.FromMilliseconds(1));

            Task.nextToNow(sqHelpper.NextType.mins);
            // No tolerance is needed here, because nextToNow lands on a whole minute with zero
            // seconds, as the next line checks.
            Assert.Equal(Task.NextRunTime.ToUniversalTime(), ChangeTask(Task).NextRunTime);
            Assert.Equal(0, Task.NextRunTime.Second);
            // Every write-back matched the task's own _id, so the other task must still be active.
            Assert.True(loadTaskList(sqTask.SqlADB).Single(Stored => Stored.Name == "Other").IsActive);
        }

        [Fact]
        public void TaskJson_ReadsBackIntoTheSameTask()
        {
            sqTask Task = NewTask();
            InsertTask(Task);
            sqTask Stored = loadTaskList(sqTask.SqlADB).Single();

            // The pretty JSON must deserialize back into a task; comparing BSON documents checks
            // every stored field at once.
            sqTask ReadBack = BsonSerializer.Deserialize<sqTask>(sqHelpper.GetTaskJsonPreaty(Stored));

            Assert.Equal(Stored.ToBsonDocument(), ReadBack.ToBsonDocument());
            Assert.Equal(Task.Id, ReadBack.Id);
        }

        [Fact]
        public void Next_SkipsMissedRuns_KeepsTheTimeOfDay_AndTakesAtLeastOneUnit()
        {
            DateTime Now = DateTime.Now;
            // From -310 minutes, steps of one hour skip the missed runs: adding 6 hours (360
            // minutes) gives +50, the first future time.
            sqTask Hours = new sqTask { NextType = sqHelpper.NextType.hours, NextValue = 1, NextRunTime = Now.AddMinutes(-310) };
            // Steps of 2 days: -3d+1h becomes -1d+1h, which is still past, and then +1d+1h, which
            // keeps the time of day.
            sqTask Days = new sqTask { NextType = sqHelpper.NextType.days, NextValue = 2, NextRunTime = Now.AddDays(-3).AddHours(1) };
            // Even with NextValue 0 and a time already in the future, next adds one minute, so +10
            // becomes +11.
            sqTask Zero = new sqTask { NextType = sqHelpper.NextType.mins, NextValue = 0, NextRunTime = Now.AddMinutes(10) };

            Hours.next();
            Days.next();
            Zero.next();

            Assert.Equal(Now.AddMinutes(50), Hours.NextRunTime);
            Assert.Equal(Now.AddDays(1).AddHours(1), Days.NextRunTime);
            Assert.Equal(Now.AddMinutes(11), Zero.NextRunTime);

            // nextToNow cuts the time back to the start of the current unit: the current hour for
            // hours, and today's midnight for days.
            Hours.nextToNow(sqHelpper.NextType.hours);
            Days.nextToNow(sqHelpper.NextType.days);
            Assert.Equal(DateTime.Now.Date.AddHours(DateTime.Now.Hour), Hours.NextRunTime);
            Assert.Equal(DateTime.Now.Date, Days.NextRunTime);
        }
    }
}
