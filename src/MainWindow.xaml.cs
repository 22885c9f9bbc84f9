/*
 * Runs a local mongod process and a task scheduler behind a WPF window that shows two grids, one
 * of stored database connections and one of scheduled tasks. Moving the State slider above zero
 * starts SqlAStart on a new thread. It launches mongod, loads both lists, turns the state label
 * green, and then loops in SqlARun: it runs every active task that is due in parallel, writes each
 * one back, sleeps until the next due time (clamped to between 2 minutes and 2 hours), and reloads
 * the tasks. The button handlers act on SelectionObject, the last row double-clicked, only while
 * isSqlAOn is true; each writes through a sqMongoNonQueryJob and then reloads the matching list.
 * Work off the UI thread reaches controls only through Dispatcher.Invoke.
 */
using sqCore;
using System;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Data;
using MongoDB.Driver;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using System.Security.Cryptography;
using System.Windows.Documents;



namespace SqlAServer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs SqlAStart and then SqlARun's endless round loop; SqlAsStop aborts it, which also
        /// breaks out of a round's Sleep.
        /// </summary>
        Thread SqlAThread;
        /// <summary>
        /// Set true only once startup has loaded both lists, and false by SqlAsStop; it ends the
        /// round loop and gates every button handler.
        /// </summary>
        bool isSqlAOn;
        /// <summary>
        /// Connection settings for the local store; every query job takes it, and the constructor
        /// also hands it to the static sqLogger and sqTask members.
        /// </summary>
        sqDB SqlADB;
        /// <summary>
        /// Opened in RefreshDataFromSqlADB and disconnected once both lists have loaded; SqlAsStop
        /// disconnects it if it is still connected.
        /// </summary>
        MongoDatabase SqlADBConnection;
        /// <summary>
        /// The mongod process started by MongoDBServerlisten; SqlAsStop kills it.
        /// </summary>
        Process SqlADBProcess;
        /// <summary>
        /// The tasks from the last loadTaskList; each load replaces the whole list, and both the
        /// round loop and RunTaskNow read it.
        /// </summary>
        List<sqTask> TaskList;
        /// <summary>
        /// The sqTask or sqDB last double-clicked in a grid; the handlers check its runtime type to
        /// decide whether a button applies.
        /// </summary>
        Object SelectionObject;
        /// <summary>
        /// Index of SelectionObject in its grid, as found by FindSelectionObject; it is -1 when the
        /// object is not in that grid.
        /// </summary>
        public int SelectedIndex;
        /// <summary>
        /// The grid row currently painted as selected, so that the next selection can restore its
        /// background.
        /// </summary>
        DataGridRow SelectionRow;
        
        
        /// <summary>
        /// Builds the window and its state, then points the shared static logger and task settings
        /// at the window's store.
        /// </summary>
        public MainWindow()
        {
            this.InitializeComponent();
            // Must run before the lines below, because they hand out this.SqlADB, which
            // InitializeParams creates.
            InitializeParams();
            MinimizeToTray.Enable(this);
            this.Closed += new EventHandler(MainWindow_Closed);
            sqCore.sqLogger.DebugMode = SqlAServer.Properties.Settings.Default.DebugMode;
            sqCore.sqLogger.LogDB = this.SqlADB;
            // Environment variables in the configured repository path are expanded, so a path such
            // as %APPDATA%\Repo becomes an absolute folder.
            sqCore.sqTask.FilesDirectory = Environment.ExpandEnvironmentVariables(SqlAServer.Properties.Settings.Default.RepositoryPath);
            sqCore.sqTask.SqlADB = this.SqlADB;
        }

        /// <summary>
        /// Closing the window while the server is on shuts it down, so mongod and the scheduling
        /// thread do not outlive the window.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            
            if (isSqlAOn)
                this.SqlAsStop();
        }

        /// <summary>
        /// Resets the scheduler to off with empty lists and no selection.
        /// </summary>
        private void InitializeParams()
        {
            this.isSqlAOn = false;
            // In the argument order used by ChangeDBClicked, this is name SqlADB, host localhost,
            // service name SqlA, type Mongo and port 27017, which is MongoDB's default port. The
            // mongod started later is given no --port, so it listens there.
            this.SqlADB = new sqDB("SqlADB", "localhost", "SqlA", "Mongo", "27017", Properties.Settings.Default.SqlADBUser, Properties.Settings.Default.SqlADBPassword);            
            this.TaskList = new List<sqTask>();
            // A plain Object, not null, so the GetType checks in the button handlers simply fail
            // until a row has been double-clicked.
            this.SelectionObject = new Object();
            this.SelectionRow = null;    
          
        }
        /// <summary>
        /// Switches the progress bar between animated and idle; it goes through Dispatcher.Invoke
        /// so that background tasks can call it too.
        /// </summary>
        private void ChangeWorkingBar(Boolean ToWork)
        {
            
            if (ToWork)
                this.Dispatcher.Invoke(() =>
                {
                    WorkingBar.IsIndeterminate = true;
                });
            if (!ToWork)
                this.Dispatcher.Invoke(() =>
                {
                    WorkingBar.IsIndeterminate = false;
                });
        }
        /// <summary>
        /// Any positive slider value starts the server on a new thread, so startup never blocks the
        /// UI; a value of zero or less stops it.
        /// </summary>
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            
            if (this.State.Value > 0)
            {
                this.ChangeWorkingBar(true);                
                this.SqlAThread = new Thread(SqlAStart);
                this.SqlAThread.Start();
            }
            else
            {
                
                this.SqlAsStop();
            }


        }

        /// <summary>
        /// Startup sequence on SqlAThread. mongod is launched first and the lists are loaded
        /// second, because the loads need a running store. The method then enters the round loop
        /// and never returns while the server is on.
        /// </summary>
        private void SqlAStart()
        {
            

            sqLogger.writeLog("SqlAServer starting up.", null, null, null, 0, false, true);

            // Each step is started as a Task and waited on at once, so the steps run strictly in
            // order while SqlAThread blocks.
            Task MongoDBServerlistenTsk = new Task(MongoDBServerlisten);
            MongoDBServerlistenTsk.Start();
            MongoDBServerlistenTsk.Wait();
            Task RefreshDataFromSqlADBTsk = new Task(RefreshDataFromSqlADB);
            RefreshDataFromSqlADBTsk.Start();
            RefreshDataFromSqlADBTsk.Wait();
            // The label belongs to the UI thread, and this method runs on SqlAThread, so the
            // change has to be marshalled.
            this.Dispatcher.Invoke(new Action(() =>
            {
                StateLable.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("LightGreen"));


            }));
            // Set only after both lists have loaded, so the buttons stay inactive during startup;
            // SqlARun also needs it true to enter its loop.
            this.isSqlAOn = true;
            this.ChangeWorkingBar(false);
            this.SqlARun();

        }

        /// <summary>
        /// Tears down in the opposite order to startup: the store process, the scheduling thread
        /// and the connection, then the UI state. It runs on the UI thread from the slider or from
        /// Closed.
        /// </summary>
        private void SqlAsStop()
        {
            sqLogger.writeLog("SqlAServer shoutdown started.", null, null, null, 0, false, true);
            // SqlADBProcess and SqlADBConnection are assigned only as the start goes on, so a stop
            // during startup finds them still null.
            if (this.SqlADBProcess != null && !(this.SqlADBProcess.HasExited))
                this.SqlADBProcess.Kill();
            // Aborting stops a round in progress or a sleep, so no further tasks start after the
            // stop.
            if (this.SqlAThread.IsAlive)
                this.SqlAThread.Abort();
            if (this.SqlADBConnection != null && this.SqlADBConnection.Server.State == MongoServerState.Connected)
                this.SqlADBConnection.Server.Disconnect();
            StateLable.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("Red"));
            // Emptying both grids and the edit boxes leaves nothing from the stopped store on
            // screen to edit.
            DBTable.ItemsSource = null;
            TaskListTable.Items.Clear();
            ClearDBBoxs();
            this.isSqlAOn = false;
            sqLogger.writeLog("SqlAServer is off.", null, null, null, 0, false, true);
        }   

        /// <summary>
        /// Starts mongod in a hidden window over the DB folder inside the configured SqlA path. It
        /// returns as soon as the process is launched, without waiting for the server to accept
        /// connections.
        /// </summary>
        private void MongoDBServerlisten()
        {
            string sqlaPath = Environment.ExpandEnvironmentVariables(Properties.Settings.Default.SqlADBPath);

            try
            {
                // A lock file left behind by a mongod that did not shut down cleanly can stop the
                // next mongod from starting over the same folder. Failures are logged as debug,
                // and startup carries on.
                File.Delete(sqlaPath + "\\DB\\mongod.lock");
                sqLogger.writeLog("mongod.lock file has been removed.", null, null, null, 0, true, true);
            }
            catch (Exception e)
            {
                string Message = "mongod.lock file is not exists.";
                Boolean IsDebug = true;
                sqLogger.writeLog(Message, null, e.ToJson(),null, 0, false, IsDebug);
            }
            // Both the executable path and the --dbpath value are quoted, so an expanded path that
            // contains spaces still reaches mongod as one argument.
            ProcessStartInfo pinfo = new ProcessStartInfo('"' + sqlaPath + "\\Mongo\\bin\\mongod.exe" + '"', "--dbpath \"" + sqlaPath + "\\DB\"");
            pinfo.WindowStyle = ProcessWindowStyle.Hidden;            
            this.SqlADBProcess = Process.Start(pinfo);

        }

        /// <summary>
        /// Opens the store connection, loads both lists in parallel, waits for both, and then
        /// disconnects.
        /// </summary>
        private void RefreshDataFromSqlADB()
        {
            this.SqlADBConnection = this.SqlADB.makeMongoConnection();
            // The two loads are independent, so both start before either is awaited.
            Task LoadDBListTSK = new Task(loadDBList);
            LoadDBListTSK.Start();
            Task LoadTaskListTSK = new Task(loadTaskList);
            LoadTaskListTSK.Start();
            LoadDBListTSK.Wait();
            LoadTaskListTSK.Wait();            
            // Reached only after both Waits, so neither load loses the connection part way
            // through.
            this.SqlADBConnection.Server.Disconnect();
        }

        /// <summary>
        /// Reads TaskList from the store, replaces this.TaskList and rebuilds the task grid. A
        /// failed query is logged and leaves the old list and grid in place.
        /// </summary>
        private void loadTaskList()
        {
            sqMongoQueryJob<sqTask> TaskListQuery = new sqMongoQueryJob<sqTask>(this.SqlADB, "TaskList");

            /*
            * Executing Query -> TaskList                              
            */

            try
            {
                // Sorted ascending on IsActive, then NextRunTime, then Name, which sets the order
                // of the rows in the grid.
                TaskListQuery.executeJob(0, 0, new string[] { "IsActive", "NextRunTime", "Name" }, sqHelpper.SortType.Ascending
                    );                
                // The reference is swapped rather than the list edited in place, so a round that
                // has already read the old list keeps its own copy.
                this.TaskList = TaskListQuery.QueryResult.Params;
                try
                {
                    // Invoke blocks this worker until the grid is rebuilt. Each Add raises
                    // LoadingRow, which puts the selection highlight back on the reloaded row.
                    this.Dispatcher.Invoke(() =>
                    {
                        this.TaskListTable.Items.Clear();
                        foreach (sqTask task in TaskList)
                            this.TaskListTable.Items.Add(task);
                    }
                    );
                }
                catch
                {
                    // Reached when the Invoke itself throws, for example once the window's
                    // dispatcher has shut down; the list is still replaced.
                    sqLogger.writeLog("The Gui terminated, Cannot display TaskList", null, null, null, 0, true, false);
                }
            }
            catch (Exception e)
            {
                //Printing The System Faild
                string Message = "The system failed to exeute the job.";
                Boolean IsError = true;
                List<string> Debug = new List<string>();
                Debug.Add(e.ToString());
                Debug.Add(TaskListQuery.ToJson());
                sqLogger.writeLog(Message, null, null, Debug, 0, IsError, false);


            }
        }

        /// <summary>
        /// Reads DBList from the store and binds the DB grid to a fresh view of it. A failed query
        /// is logged, and the grid keeps its old source.
        /// </summary>
        private void loadDBList()
        {
            sqMongoQueryJob<sqDB> DBListQuery = new sqMongoQueryJob<sqDB>(this.SqlADB, "DBList");
            /*
            * Executing Query -> DBList                              
            */
            try
            {
                DBListQuery.executeJob(0, 0, null, sqHelpper.SortType.Descending);
                List<sqDB> DBList = DBListQuery.QueryResult.Params;
                try
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        // A new view is bound on every load, so the grid always shows the latest
                        // query result and not an edited copy.
                        DBTable.ItemsSource = CollectionViewSource.GetDefaultView(DBList);
                    }
                    );
                }
                catch
                {
                    sqLogger.writeLog("The Gui terminated, Cannot display DBList", null, null, null, 0, true, false);
                }
                
            }
            catch (Exception e)
            {
                //Printing The System Faild
                string Message = "The system failed to exeute the job.";
                Boolean IsError = true;
                List<string> Debug = new List<string>();
                Debug.Add(e.ToString());
                Debug.Add(DBListQuery.ToJson());
                sqLogger.writeLog(Message, null, null, Debug, 0, IsError, false);


            }
        }

        /// <summary>
        /// The scheduler loop. It runs each due task, writes it back, sleeps until the next due
        /// time and reloads the list. It repeats until isSqlAOn is false or the thread is aborted.
        /// </summary>
        private void SqlARun()
        {
            sqLogger.writeLog("SqlAServer is Running.", null, null, null, 0, false, true);
            while (this.isSqlAOn)
            {
                // Read once per round, so every task in the round is compared against the same
                // instant.
                DateTime Now = DateTime.Now;
                sqLogger.writeLog("SqlAServer Starting Tasks round.", null, Now.ToString(), null, 0, false, true);
                // The query is lazy; the ToArray below starts the tasks. The array holds the
                // write-back continuations rather than the run tasks, so waiting on it covers
                // both. Times are compared in UTC, so local and UTC values compare correctly.
                var Tasks = from task in this.TaskList
                            where (task.NextRunTime.ToUniversalTime() <= Now.ToUniversalTime()) && (task.IsActive == true)
                            select Task.Factory.StartNew(() => { task.runTask(); }).
                            ContinueWith(t => { this.ChangeTask(task, task); }, TaskContinuationOptions.NotOnFaulted);
                var TasksToWaitFor = Tasks.ToArray();
                // The round blocks until every due task and its write-back have finished, so a
                // long task delays every later round. A task that faults cancels its write-back,
                // and WaitAll then throws once all have finished.
                try
                {
                    Task.WaitAll(TasksToWaitFor);
                }
                catch (AggregateException e)
                {
                    sqLogger.writeLog("A task failed to run and was not saved.", null, null, new List<string> { e.ToString() }, 0, true, false);
                }
                sqLogger.writeLog("All tasks finish.", null, null, null, 0, false, true);
                // The sleep lasts between 2 minutes and 2 hours, as set by GetNextTaskTime; tasks
                // that fall due in the meantime wait for the next round.
                Thread.Sleep(this.GetNextTaskTime());
                sqLogger.writeLog("SqlAServer try to refresh the TaskList.", null, null, null, 0, false, true);
                // The reload picks up tasks that were added, edited or rescheduled in the store
                // during the sleep before the next round filters them.
                Task LoadTaskListTSK = new Task(loadTaskList);
                LoadTaskListTSK.Start();
                LoadTaskListTSK.Wait();
            }
        }

        /// <summary>
        /// Returns how many milliseconds to sleep before the next round: the time until the
        /// earliest NextRunTime, clamped to between 120,000 and 7,200,000. Any failure gives
        /// 7,200,000.
        /// </summary>
        private int GetNextTaskTime()
        {
            try
            {

                // The filter is on IsOk, while the round itself selects tasks by IsActive.
                sqMongoQueryJob<sqTask> GetNextTaskTimeQuery = new sqMongoQueryJob<sqTask>(this.SqlADB, "TaskList",
                    new QueryDocument("IsOk", true));
                // Sorted ascending on NextRunTime, so the first result is the earliest run time
                // among the matching tasks.
                GetNextTaskTimeQuery.executeJob(1, 0, new string[] { "NextRunTime" }, sqHelpper.SortType.Ascending);
                // When no task matches, indexing the empty result throws, and the catch returns
                // the two-hour wait.
                DateTime nextruntime = GetNextTaskTimeQuery.QueryResult.Params[0].NextRunTime;
                // Positive when the next run is in the future. A run 30 minutes ahead gives
                // 1,800,000; a run already past gives a negative value, which the lower clamp
                // below raises.
                int miliseconds = (int)nextruntime.ToUniversalTime().Subtract(DateTime.Now.ToUniversalTime()).TotalMilliseconds;
                sqLogger.writeLog(DateTime.Now.ToUniversalTime().ToString() + "||" +
                    nextruntime.ToUniversalTime().ToString() + "||" +
                    (DateTime.Now.ToUniversalTime() - nextruntime.ToUniversalTime()).TotalMilliseconds.ToString(),

                    null, null, null, 0, false, true);
                // A run 3 hours ahead gives 10,800,000, which becomes 7,200,000, so the loop still
                // wakes at least every 2 hours to reload the list.
                if (miliseconds > 7200000)
                    miliseconds = 7200000;
                // A run 10 seconds ahead gives 10,000 and a run already past gives a negative
                // value; both become 120,000, so rounds are at least 2 minutes apart.
                if (miliseconds < 120000)
                    miliseconds = 120000;
                string Message = "Next round in:" + miliseconds.ToString();
                Boolean IsDebugMassage = true;
                sqLogger.writeLog(Message, null, miliseconds.ToString(), null, 0, false, IsDebugMassage);
                return miliseconds;
            }
            catch (Exception e)
            {
                string Message = "Failed calculating time remaining to the next round. Decided to wait 2 hours.";
                Boolean IsError = true;
                sqLogger.writeLog(Message, null, e.ToString(), null, 0, IsError, false);
                return 7200000;
            }
        }

        /// <summary>
        /// Marks the double-clicked task as the selection, highlights its row and clears the DB
        /// edit boxes, which apply only to DB entries.
        /// </summary>
        private void TaskListTable_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double click that hits no row leaves the selection as it was.
            if (this.TaskListTable.CurrentItem == null)
                return;
            // If the row has no generated container, row is null, and ChangeSelectionRow repaints
            // the previously selected row.
            DataGridRow row = this.TaskListTable.ItemContainerGenerator.ContainerFromItem(this.TaskListTable.CurrentItem) as DataGridRow;
            this.ChangeSelectionRow(row);
            SelectionObject = (sqTask)((DataGrid)sender).CurrentItem;
            ClearDBBoxs();
        }

        /// <summary>
        /// Empties every DB edit box. It is used when a task is selected and when the server stops.
        /// </summary>
        private void ClearDBBoxs()
        {
            NameBox.Text = "";
            HostBox.Text = "";
            PortBox.Text = "";
            ServiceNameBox.Text = "";
            PassBox.Text = "";
            UserNameBox.Text = "";
            TypeCBox.Text = "";
        }

        /// <summary>
        /// Marks the double-clicked DB entry as the selection, highlights its row and copies its
        /// fields into the edit boxes for editing.
        /// </summary>
        private void DBTable_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (this.DBTable.CurrentItem == null)
                return;
            DataGridRow row = this.DBTable.ItemContainerGenerator.ContainerFromItem(this.DBTable.CurrentItem) as DataGridRow;
            this.ChangeSelectionRow(row);
            SelectionObject = (sqDB)((DataGrid)sender).CurrentItem;            
            setDBBoxs((sqDB)SelectionObject);
        }

        /// <summary>
        /// Copies the entry's fields into the edit boxes. The Change and Add buttons read these
        /// same boxes back in the constructor's argument order.
        /// </summary>
        private void setDBBoxs(sqDB DB)
        {
            NameBox.Text = DB.Name;
            HostBox.Text = DB.Host;
            PortBox.Text = DB.Port;
            ServiceNameBox.Text = DB.ServiceName;
            PassBox.Text = DB.Password;
            UserNameBox.Text = DB.UserName;
            TypeCBox.Text = DB.DBType.ToString();
        }

        /// <summary>
        /// Moves the highlight: the old selected row gets the fixed background brush, and the new
        /// row gets the highlight. Passing null repaints the current row.
        /// </summary>
        private void ChangeSelectionRow(DataGridRow row = null)
        {
            // With no row given, the old row and the new row are the same, so it ends up
            // highlighted again.
            if (row == null)
                row = this.SelectionRow;

            if (this.SelectionRow != null)
                this.SelectionRow.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFAAA6A6"));
            if (row != null)
                row.Background = Brushes.LightGoldenrodYellow;
            this.SelectionRow = row;            
        }

        /// <summary>
        /// Builds the edited entry from the boxes on the UI thread, because WPF controls can be
        /// read only there, and then saves it on a background task.
        /// </summary>
        private void ChangeDBClicked(object sender, RoutedEventArgs e)
        {
            
            // Does nothing until a DB row has been selected and the server is on.
            if (SelectionObject.GetType() == typeof(sqDB) && this.isSqlAOn)
            {
                sqDB dbtemp = new sqDB(this.NameBox.Text, this.HostBox.Text, this.ServiceNameBox.Text, this.TypeCBox.Text,
                    this.PortBox.Text, this.UserNameBox.Text, this.PassBox.Text);
                // The update is matched on this Id, taken from the selected entry, so the edits
                // replace that stored document.
                dbtemp.Id = ((sqDB)SelectionObject).Id;                
                Task ChangeDBTask = new Task(() =>
                {
                    ChangeDB((sqDB)SelectionObject, dbtemp);
                }
                );
                ChangeDBTask.Start();                
            }            
        }

        /// <summary>
        /// Checks that the edited connection works before saving it. On failure it shows a message
        /// and leaves the store and the grid unchanged; on success it updates the document with
        /// NewDB's Id and reloads the DB list.
        /// </summary>
        private void ChangeDB(sqDB OldDB , sqDB NewDB)
        {
            this.ChangeWorkingBar(true);
            // A failed connection check skips both the update and the list reload; only the
            // progress bar is reset.
            if( !(NewDB.checkConnection()) )
            {
                string Message = "The system failed to connect to the DB, Check the DB params and try again.";
                Boolean DisplayMessage = true;
                sqLogger.writeLog(Message,null, null, new List<string> { NewDB.getDBParams().ToJson() },
                    0, true, false, DisplayMessage);
            }
            else
            { 
                try
                {
                    sqLogger.writeLog("debug1", null, null, null, 0, false, true);
                    sqMongoNonQueryJob UpdateDB = new sqMongoNonQueryJob(this.SqlADB, sqHelpper.MongoCommand.update, "DBList",
                    new QueryDocument("_id", NewDB.Id), NewDB);
                    sqLogger.writeLog("debug2", null, null, null, 0, false, true);
                    UpdateDB.executeJob<sqDB>();
                    string Message = "The DB has been update.";
                    sqLogger.writeLog(Message, null, null, new List<string> { NewDB.Name }, 0, false, true);
                }
                catch (Exception e)
                {
                    string Message = "The system failed to connect to SqlA DataBase. Try again.";
                    sqLogger.writeLog(Message, null, null, new List<string> { e.ToString(), NewDB.ToJson() },0, true, false,true);
                }

                // The list reloads even when the update threw, so the grid matches whatever the
                // store now holds.
                Task LoadDBListTSK = new Task(loadDBList);
                LoadDBListTSK.Start();
                LoadDBListTSK.Wait();
            }
            //Change to Normal
            this.ChangeWorkingBar(false);
        }

        /// <summary>
        /// Deletes the selected DB entry on a background task. The progress bar is started here and
        /// reset by RemoveDB.
        /// </summary>
        private void RemoveDBClicked(object sender, RoutedEventArgs e)
        {
            
            if (SelectionObject.GetType() == typeof(sqDB) && this.isSqlAOn)
            {
                this.ChangeWorkingBar(true);
                Task RemoveDBNowTask = new Task(() =>
                {
                    RemoveDB((sqDB)SelectionObject);
                }
                );
                RemoveDBNowTask.Start();
                
            }
        }

        /// <summary>
        /// Deletes the stored document whose _id matches the entry, then reloads the DB list
        /// whether or not the delete succeeded.
        /// </summary>
        private void RemoveDB(sqDB DB)
        {
            try
            {
                sqMongoNonQueryJob RemoveDB = new sqMongoNonQueryJob(this.SqlADB, sqHelpper.MongoCommand.delete, "DBList",
                    new QueryDocument("_id", DB.Id));
                RemoveDB.executeJob<sqDB>();
                string Message = "The DB has been removed.";
                sqLogger.writeLog(Message, null, null, new List<string> { DB.Name }, 0, false, false);


            }
            catch(Exception e)
            {
                string Message = "Failed to remove the DB.";
                Boolean DisplayMessage = true;
                sqLogger.writeLog(Message, null, null, new List<string> { e.ToString(), DB.Name }, 0, true,false,DisplayMessage);

            }
            Task LoadDBListTSK = new Task(loadDBList);
            LoadDBListTSK.Start();
            LoadDBListTSK.Wait();

            //Change to Normal

            this.ChangeWorkingBar(false);
        }

        /// <summary>
        /// Builds a new entry from the edit boxes on the UI thread and adds it on a background
        /// task; no row needs to be selected.
        /// </summary>
        private void AddNewDBClicked(object sender, RoutedEventArgs e)
        {
            if (this.isSqlAOn)
            {
                this.ChangeWorkingBar(true);
                sqDB dbtemp = new sqDB(this.NameBox.Text, this.HostBox.Text, this.ServiceNameBox.Text, this.TypeCBox.Text,
                    this.PortBox.Text, this.UserNameBox.Text, this.PassBox.Text);
                Task AddNewDBTask = new Task(() =>
                {
                    AddNewDB(dbtemp);

                }
                );
                AddNewDBTask.Start();
                
            }            
        }

        private void AddNewDB(sqDB DB)
        {
            // A new connection is stored only if it connects; a failed connection resets the
            // progress bar and returns.
            if (!(DB.checkConnection()))
            {
                string Message = "The system failed to connect to the DB, Check the DB params and try again.";
                Boolean DisplayMessage = true;
                sqLogger.writeLog(Message, null, null, new List<string> { DB.getDBParams().ToJson() },
                    0, true, false, DisplayMessage);
                this.ChangeWorkingBar(false);
                return;
            }
            try
            {
                // An insert takes no filter, so null is passed where the update and delete pass an
                // _id query.
                sqMongoNonQueryJob AddNewDB = new sqMongoNonQueryJob(this.SqlADB, sqHelpper.MongoCommand.insert, "DBList", null,
                    DB);                
                AddNewDB.executeJob<sqDB>();
                string Message = "The DB has been added.";
                sqLogger.writeLog(Message, null, null, new List<string> { DB.Name }, 0, false, false);
            }
            catch(Exception e)
            {
                //Printing The System Faild
                string Message = "The system failed to connect to SqlA DataBase. Try again.";
                Boolean DisplayMessage = true;
                sqLogger.writeLog(Message, null, null, new List<string> { e.ToString() }, 0, true, false, DisplayMessage);

            }

            //refresh DB List
            Task LoadDBListTSK = new Task(loadDBList);
            LoadDBListTSK.Start();
            LoadDBListTSK.Wait();

            //Change to Normal               
            this.ChangeWorkingBar(false);
        }

        /// <summary>
        /// Replaces the stored task whose _id matches OldTask with NewTask and logs which field was
        /// changed. The round loop calls it with the same object for both arguments.
        /// </summary>
        private void ChangeTask(sqTask OldTask, sqTask NewTask, string paramChanged = null)
        {

            ChangeWorkingBar(true);
            try
            {
                // Every caller in this window passes the same object as both tasks, so the filter
                // uses the Id that the object carries.
                sqMongoNonQueryJob UpdateDB = new sqMongoNonQueryJob(this.SqlADB, sqHelpper.MongoCommand.update, "TaskList",
                    new QueryDocument("_id", OldTask.Id), NewTask);
                UpdateDB.executeJob<sqTask>();

                string Message = "The Task has been update.";
                sqLogger.writeLog(Message, null, null, new List<string> { NewTask.Name, paramChanged.ToJson() }, 0, false, false);
            }
            catch (Exception e)
            {
                string Message = "The system faild connect to SqlA DataBase. Try again.";
                sqLogger.writeLog(Message, null, null, new List<string> { e.ToString(),NewTask.ToJson() }, 0, true, false);
            }
            // Refresh the task list.
            Task LoadTaskTSK = new Task(loadTaskList);
            // The reload is started but not awaited, so this method returns, and resets the
            // progress bar, before the grid refreshes.
            LoadTaskTSK.Start();
            ChangeWorkingBar(false);
        }

        private void TaskActiveChangeClicked(object sender, RoutedEventArgs e)
        {
            if (SelectionObject.GetType() == typeof(sqTask) && this.isSqlAOn)
            {
                this.ChangeTaskActiveState((sqTask)SelectionObject);
                               
            }
        }

        /// <summary>
        /// Flips the task's active flag in memory and then saves the whole task; the next round's
        /// IsActive filter sees the new value.
        /// </summary>
        private void ChangeTaskActiveState(sqTask Task)
        {
            Task.changeTaskActiveState();
            this.ChangeTask(Task, Task, "isActive");
        }


        /// <summary>
        /// Runs the selected task at once on a thread pool task. SelectionObject is read when that
        /// task starts, not at the click.
        /// </summary>
        private void RunNowClicked(object sender, RoutedEventArgs e)
        {
            if (SelectionObject.GetType() == typeof(sqTask) && this.isSqlAOn)
            {
                Task.Factory.StartNew(() =>
                {
                    RunTaskNow((sqTask)SelectionObject);


                }
                );
            }
        }

        /// <summary>
        /// Runs the matching entry in the current TaskList, not the selected object itself. If the
        /// task is no longer in the list, IndexOf gives -1, the indexer throws and the failure
        /// message is shown. The task is not written back afterwards.
        /// </summary>
        private void RunTaskNow(sqTask Task)
        {
            this.ChangeWorkingBar(true);
            try
            {
                // Runs the entry in TaskList equal to the selected object; tasks are equal by Id, so
                // after a reload IndexOf finds the reloaded instance.
                this.TaskList[this.TaskList.IndexOf(Task)].runTask(true);
                string Message = "The task Run successfully.";
                Boolean DisplayMessage = true;
                sqLogger.writeLog(Message, null, null, null, 0, false, true, DisplayMessage);
            }
            catch (Exception e)
            {
                string Message = "Faild to run the Task.";
                Boolean DisplayMessage = true;
                sqLogger.writeLog(Message, null, null, new List<string> { e.ToString(), Task.ToJson() }, 0, true, false, DisplayMessage);
            }
            //Change to Normal
            this.ChangeWorkingBar(false);
        }

        private void NextClicked(object sender, RoutedEventArgs e)
        {
            if (SelectionObject.GetType() == typeof(sqTask) && this.isSqlAOn)
            {
                this.TaskNext((sqTask)SelectionObject);
                 

            }
        }

        /// <summary>
        /// Moves the task's next run time with Task.next and saves it; this runs on the UI thread,
        /// and ChangeTask blocks on the update.
        /// </summary>
        private void TaskNext(sqTask Task)
        {
            this.ChangeWorkingBar(true);
            Task.next();
            this.ChangeTask(Task, Task, "NextRunTime");                       
            sqLogger.writeLog("The 'Task.Next'.", Task.Name);
            this.ChangeWorkingBar(false);
        }

        private void NextToNowClicked(object sender, RoutedEventArgs e)
        {
            if (SelectionObject.GetType() == typeof(sqTask) && this.isSqlAOn)
            {
                this.TaskNextToNow((sqTask)SelectionObject);
            }
        }

        /// <summary>
        /// Resets the task's next run time through nextToNow with the mins setting and saves it, so
        /// the new time takes part in the next round.
        /// </summary>
        public void TaskNextToNow(sqTask Task)
        {
            this.ChangeWorkingBar(true);
            Task.nextToNow(sqHelpper.NextType.mins);
            this.ChangeTask(Task, Task, "nextRunTime");            
            sqLogger.writeLog("The task time set to NowTime'.", Task.Name);
            this.ChangeWorkingBar(false);
        }

        /// <summary>
        /// Opens a non-modal editor holding the task as formatted JSON; its Save and Reload buttons
        /// are handled by this window.
        /// </summary>
        private void TaskEditJsonClicked(object sender, RoutedEventArgs e)
        {
            if (SelectionObject.GetType() == typeof(sqTask) && this.isSqlAOn)
            {
                string result = sqHelpper.GetTaskJsonPreaty((sqTask)SelectionObject);
                Dialog TaskDialog = new Dialog();
                TaskDialog.DTextBox.Document.Blocks.Clear();
                TaskDialog.DTextBox.AppendText(result);
                // Keeps the original text on the dialog so that Reload can throw away the edits.
                TaskDialog.text = result;
                TaskDialog.ReloadPB.Click += new RoutedEventHandler(this.DialogWindowReloadPBClicked);
                TaskDialog.SavePB.Click += new RoutedEventHandler(this.DialogWindowSavePBClicked);
                TaskDialog.Show();

            }
            
        }

        /// <summary>
        /// Reads the whole editor text, parses it into a task and saves it. The update matches the
        /// _id in the parsed text, so editing that field changes which stored task is replaced.
        /// </summary>
        private void DialogWindowSavePBClicked(object sender, RoutedEventArgs e)
        {
            Dialog win = (Dialog)Window.GetWindow((Button)sender);
            // A TextRange over the whole document turns the rich text box's content into one plain
            // string.
            string JsonTask = new TextRange(win.DTextBox.Document.ContentStart, win.DTextBox.Document.ContentEnd).Text;
            // The edited text is read back as a task; text that does not parse is logged with a
            // message and the dialog stays open.
            sqTask Task;
            try
            {
                Task = BsonSerializer.Deserialize<sqTask>(JsonTask);
            }
            catch (Exception ex)
            {
                string Message = "The task JSON could not be read, check it and try again.";
                Boolean DisplayMessage = true;
                sqLogger.writeLog(Message, null, null, new List<string> { ex.ToString(), JsonTask }, 0, true, false, DisplayMessage);
                return;
            }
            // Reached only when the parse succeeded; the dialog closes after the update.
            ChangeTask(Task, Task);
            win.Close();
        }

        /// <summary>
        /// Puts the text that the dialog opened with back into the editor, discarding any edits.
        /// </summary>
        private void DialogWindowReloadPBClicked(object sender, RoutedEventArgs e)
        {
            Dialog win = (Dialog)Window.GetWindow((Button)sender);
            win.Dispatcher.Invoke(new Action(() =>
            {
                win.DTextBox.Document.Blocks.Clear();
                win.DTextBox.AppendText(win.text);
            }));
        }

        /// <summary>
        /// Shows up to the latest logs of the selected task in a table window, or an error message
        /// when there are none. The query runs on the UI thread.
        /// </summary>
        private void TaskGetLogsClicked(object sender, RoutedEventArgs e)
        {
            if (SelectionObject.GetType() == typeof(sqTask) && this.isSqlAOn)
            {
                this.ChangeWorkingBar(true);
                List<sqLog> Logs = TaskGetLogs((sqTask)SelectionObject);
                // With no logs, the progress bar is reset before returning, so it does not keep
                // spinning.
                if (Logs.Count() <= 0)
                {
                    string Message = "The task has'nt logs yet.";
                    Boolean IsError = true, DisplayMessage = true;
                    sqLogger.writeLog(Message, null, ((sqTask)SelectionObject).Name,null, 0, IsError, false, DisplayMessage);
                    this.ChangeWorkingBar(false);
                    return;
                }
                TableDialog win = new TableDialog();
                this.InitializeLogsTableDialog(win);
                ICollectionView view = CollectionViewSource.GetDefaultView(Logs);
                win.Table.ItemsSource = view;
                this.ChangeWorkingBar(false);
                win.Show();
            }
        }
        
        /// <summary>
        /// Fetches the Logs documents whose TaskName equals the task's name, newest first.
        /// </summary>
        private List<sqLog> TaskGetLogs(sqTask Task)
        {
            sqMongoQueryJob<sqLog> GetLogsQuery = new sqMongoQueryJob<sqLog>(this.SqlADB, "Logs",
                new QueryDocument("TaskName", Task.Name));
            // Sorted descending on Time, so the most recent logs come first in the table.
            GetLogsQuery.executeJob(100, 0, new string [] { "Time"}, sqHelpper.SortType.Descending);
            return GetLogsQuery.QueryResult.Params;
        }

        /// <summary>
        /// Adds three equal-width columns bound to the Time, LogMessage and Params properties of
        /// each sqLog row.
        /// </summary>
        private void InitializeLogsTableDialog(TableDialog win)
        {
            DataGridTextColumn DataTimeTB = new DataGridTextColumn();
            DataGridTextColumn LogsMessageTB = new DataGridTextColumn();
            DataGridTextColumn ParamsTB = new DataGridTextColumn();

            win.Table.Columns.Add(DataTimeTB);
            win.Table.Columns.Add(LogsMessageTB);
            win.Table.Columns.Add(ParamsTB);
            DataTimeTB.Header = "Time";
            LogsMessageTB.Header = "Message";
            ParamsTB.Header = "Params";
            DataTimeTB.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
            LogsMessageTB.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
            ParamsTB.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
            DataTimeTB.Binding = new Binding("Time");
            LogsMessageTB.Binding = new Binding("LogMessage");
            ParamsTB.Binding = new Binding("Params");

        }


        /// <summary>
        /// Runs as each task row is created, so the highlight follows the selected task after the
        /// grid is rebuilt.
        /// </summary>
        private void TaskListTable_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            this.FindSelectionObject();
            
        }

        private void DBTable_LoadingRow(object sender, DataGridRowEventArgs e)
        {
           this.FindSelectionObject();
        }

        /// <summary>
        /// Finds the selected object's row in its grid and highlights it. It runs on the UI thread
        /// from LoadingRow, so the Invoke executes at once.
        /// </summary>
        private void FindSelectionObject()
        {

            
            try
            {
            this.Dispatcher.Invoke(()=>
                { 
                // With no task or DB selected, this new row, which is not in any grid, is what
                // gets painted and stored as SelectionRow.
                DataGridRow row = new DataGridRow();
                if (SelectionObject.GetType() == typeof(sqTask))
                {                    
                    // Relies on item equality; a reloaded list holds new objects, and IndexOf
                    // finds the one equal to the selection.
                    this.SelectedIndex = this.TaskListTable.Items.IndexOf(SelectionObject);
                    row = this.TaskListTable.ItemContainerGenerator.ContainerFromIndex(this.SelectedIndex) as DataGridRow;
                }
                else if (SelectionObject.GetType() == typeof(sqDB))
                {
                    this.SelectedIndex = this.DBTable.Items.IndexOf(SelectionObject);
                    row = this.DBTable.ItemContainerGenerator.ContainerFromIndex(this.SelectedIndex) as DataGridRow;
                }
                // If the object is not in the grid, or its row has no container yet, row is null.
                // The assignment then throws, the empty catch swallows it, and the highlight is
                // left as it was.
                row.Background = Brushes.LightGoldenrodYellow;
                this.SelectionRow = row;
        }
        );
            }
            catch
            {
            }
           
            return;
        }


    }



}
