/*
 * Runs a one-shot WSUS server cleanup from the console, configured either by interactive prompts
 * or by command-line arguments, and appends a record of each run to cleanup_history.txt. Main
 * gathers the server name, SSL choice, port and cleanup options, connects through AdminProxy,
 * stops the local wsusservice, runs the WSUS cleanup manager with the chosen scope, and then
 * restarts the service. Results go to the console, the Application event log and the history file.
 * If requested, it then runs DB_maint.sql against the SUSDB database, using the Windows Internal
 * Database pipe or the SQL server named in the registry. The history file is closed before every
 * return.
 */
using System;
using System.IO;
using System.ServiceProcess;
using Microsoft.UpdateServices.Administration;
using Microsoft.Win32;
using System.Data.SqlClient;
using System.Diagnostics;

namespace WSUS_Cleanup_CL
{
    /// <summary>
    /// Holds only the entry point. All state is in locals of Main, so nothing carries over between
    /// runs.
    /// </summary>
    class WsusCleanup
    {
        /// <summary>
        /// Works in a fixed order: parse input, connect, stop the service, clean up, restart the
        /// service, report, then run optional database maintenance. Any validation or connection
        /// failure returns before the service is touched.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Stays null until the connection attempt succeeds. That attempt's catch block
            // returns, so later uses always see a connected server.
            IUpdateServer wsus = null;
            // No machine name is set, so this controller acts on the local machine even when
            // WSUS_server names a remote host.
            ServiceController sc = new ServiceController();

            // Event source under which all three event-log entries in this method are written. It
            // is registered on demand before each write.
            string eventSource = "WSUS Cleanup";
            string eventLogName = "Application";
            char userInput;
            string resultsMessage;
            string WSUS_server = null;
            bool useSSL = false;
            // Default port, kept when the port prompt is answered with an empty line. Otherwise both
            // input paths overwrite it or exit first.
            int PortNumber = 80;
            // The first six flags feed the CleanupScope constructor in this order. DB_maint is
            // handled separately after the cleanup.
            bool superseded = false;
            bool expired = false;
            bool obsolete = false;
            bool compress = false;
            bool computers = false;
            bool files = false;
            bool DB_maint = false;

            //create a log writer for the history file
            StreamWriter sw_logFile = new StreamWriter("cleanup_history.txt",true);
            // The writer opens in append mode in the current directory, so each run adds a
            // timestamped block to the earlier history.
            sw_logFile.WriteLine(DateTime.Now.ToString());
            sw_logFile.WriteLine("=======================================");
            sw_logFile.WriteLine();
            //get command line input parameters
            if (args.Length == 0)
            {
                //get user input if no parameters are used.
                Console.WriteLine("Server name(if using SSL make sure you enter the matching subject name): ");
                // The server name is used as typed, with no validation. A bad name only shows up
                // when the connection is attempted.
                WSUS_server = Console.ReadLine();

                Console.WriteLine("Use SSL? 'y' or 'n': ");
                // Console.Read returns a single character. The rest of the typed line, including
                // the newline, stays in the input buffer.
                userInput = (char)Console.Read();
                // Only lowercase 'y' and 'n' are recognised. Any other answer falls back to no SSL
                // and continues, unlike the command-line path, which exits on a bad SSL value.
                if (userInput == 'y')
                {
                    useSSL = true;
                }
                else if (userInput == 'n')
                {
                    useSSL = false;
                }
                else
                {
                    Console.WriteLine("That is not a valid selection.  Not using SSL.");
                    useSSL = false;
                }
                Console.WriteLine("Port Number to use if not using port 80: ");
                // Discards the remainder of the SSL answer line. Without it, typing "y" then Enter
                // would leave the newline buffered, the next ReadLine would return "", and the
                // port would always stay 80.
                Console.ReadLine();
                try
                {
                    string portInput = Console.ReadLine();
                    // Examples: "8530" gives 8530, an empty line keeps 80, and "abc" throws
                    // FormatException, which ends the run.
                    if (portInput != "") { PortNumber = Convert.ToInt32(portInput); }
                }
                catch (FormatException)
                {
                    Console.WriteLine("Input string is not a sequence of digits.");

                    // The prompt is printed, but the method returns right after. The user must
                    // start the tool again to enter a port.
                    Console.WriteLine("Port Number to use (default is port 80): ");
                    sw_logFile.Close();
                    return;
                }

                // The interactive path has no option prompts, so it always enables all seven
                // operations, including database maintenance.
                superseded = true;
                expired = true;
                obsolete = true;
                compress = true;
                computers = true;
                files = true;
                DB_maint = true;
            }
            else
            {
                // At least three arguments (server, SSL, port) are required. With one or two, the
                // help text is shown and the run ends.
                if (args.Length > 2)
                {
                    // The raw arguments are echoed before any validation, so these lines also
                    // appear when help or a validation error follows.
                    Console.WriteLine("Running with the following parameters: ");
                    Console.WriteLine("Server Name: " + args[0]);
                    Console.WriteLine("Using SSL: " + args[1]);
                    Console.WriteLine("Using Port: " + args[2]);
                    int nU_Args = args.Length;
                    // Starts at index 1, so "?" in the server position is taken as a server name.
                    // At any later position, help is printed and the run ends before options are
                    // parsed.
                    for (int i = 1; i < nU_Args; i++)
                    {
                        if (args[i] == "?")
                        {
                            Console.WriteLine("Help menu.");
                            Console.WriteLine();
                            Console.WriteLine("WSUS_Cleanup_CL.exe Server SSL Port [Parameter List]");
                            Console.WriteLine();
                            Console.WriteLine("server = WSUS server name.");
                            Console.WriteLine("SSL = 't' if using SSL otherwise 'f'.");
                            Console.WriteLine("Port = port number WSUS is listening on.  Default is '80' otherwise '8530'.");
                            Console.WriteLine();
                            Console.WriteLine("Parameters: ");
                            Console.WriteLine("superseded = cleanup all superseded updates that are no longer needed.");
                            Console.WriteLine("expired = cleanup all expired unapproved updates.");
                            Console.WriteLine("obsolete = cleanup all expired updates regardless of their approval.");
                            Console.WriteLine("compress = cleanup previous revision of updates that are no longer deployable.");
                            Console.WriteLine("computers = cleanup computers that have not contacted the server in over 30 days.");
                            Console.WriteLine("files = cleanup unneeded content files.");
                            Console.WriteLine("DB = runs the database maintenance script (make sure the DB_maint.sql file is present).");
                            Console.WriteLine();
                            Console.WriteLine("all = if all is used all cleanup options above will be run.");
                            Console.WriteLine();
                            Console.WriteLine("Sample commands:");
                            Console.WriteLine("WSUS_Cleanup_CL.exe");
                            Console.WriteLine("             The above command will prompt you to input the server name, SSL configuration and port number WSUS is listening on.  This can be run against a local or a remote server and runs ALL cleanup options.");
                            Console.WriteLine();
                            Console.WriteLine("WSUS_Cleanup_CL.exe SomeServer t 8530 all");
                            Console.WriteLine("             The above command will connect to SomeServer on port 8530, use SSL and cleanup with all options.");
                            Console.WriteLine();
                            Console.WriteLine("WSUS_Cleanup_CL.exe SomeServer f 80 computers superseded");
                            Console.WriteLine("             The above command will connect to SomeServer on port 80, it will not use SSL and cleanup will only run the computers and superseded options (no other cleanup options will run).");
                            Console.WriteLine();
                            Console.WriteLine();
                            sw_logFile.Close();
                            return;
                        }
                    }

                    // Each keyword scan checks every argument from index 0 with an exact,
                    // case-sensitive match. Unrecognised words are ignored. For example,
                    // "SomeServer f 80 computers superseded" sets only computers and superseded.
                    for (int i = 0; i < nU_Args; i++)
                    {
                        if (args[i] == "superseded") { superseded = true; }
                    }
                    for (int i = 0; i < nU_Args; i++)
                    {
                        if (args[i] == "expired") { expired = true; }
                    }
                    for (int i = 0; i < nU_Args; i++)
                    {
                        if (args[i] == "obsolete") { obsolete = true; }
                    }
                    for (int i = 0; i < nU_Args; i++)
                    {
                        if (args[i] == "compress") { compress = true; }
                    }
                    for (int i = 0; i < nU_Args; i++)
                    {
                        if (args[i] == "computers") { computers = true; }
                    }
                    for (int i = 0; i < nU_Args; i++)
                    {
                        if (args[i] == "files") { files = true; }
                    }
                    for (int i = 0; i < nU_Args; i++)
                    {
                        if (args[i] == "DB") { DB_maint = true; }
                    }
                    for (int i = 0; i < nU_Args; i++)
                    {
                        // Flags are only ever set to true, never cleared, so "all" enables
                        // everything no matter where it appears among the other options.
                        if (args[i] == "all")
                        {
                            superseded = true;
                            expired = true;
                            obsolete = true;
                            compress = true;
                            computers = true;
                            files = true;
                            DB_maint = true;
                        }
                    }

                    WSUS_server = args[0];
                    // ToLower makes "T" and "F" valid here. Any other value prints an error and
                    // ends the run, with the service untouched.
                    if (args[1].ToLower() == "t")
                    {
                        useSSL = true;
                    }
                    else if (args[1].ToLower() == "f")
                    {
                        useSSL = false;
                    }
                    else
                    {
                        Console.WriteLine("Not a valid SSL option.  Use 't' or 'f'.");
                        sw_logFile.Close();
                        return;
                    }
                    try
                    {
                        // "8530" converts to 8530. Text such as "80x" throws, and the catch below
                        // takes any exception, prints its message and ends the run.
                        PortNumber = Convert.ToInt32(args[2]);
                    }

                    catch (Exception exi)
                    {
                        Console.WriteLine("The third parameter is not a integer!");
                        Console.WriteLine();
                        Console.WriteLine(exi.Message);
                        sw_logFile.Close();
                        return;
                    }
                }
                else
                {
                    // Reached only with one or two arguments. The text matches the help printed
                    // for "?".
                    Console.WriteLine("Help menu.");
                    Console.WriteLine();
                    Console.WriteLine("WSUS_Cleanup_CL.exe Server SSL Port [Parameter List]");
                    Console.WriteLine();
                    Console.WriteLine("server = WSUS server name.");
                    Console.WriteLine("SSL = 't' if using SSL otherwise 'f'.");
                    Console.WriteLine("Port = port number WSUS is listening on.  Default is '80' otherwise '8530'.");
                    Console.WriteLine();
                    Console.WriteLine("Parameters: ");
                    Console.WriteLine("superseded = cleanup all superseded updates that are no longer needed.");
                    Console.WriteLine("expired = cleanup all expired unapproved updates.");
                    Console.WriteLine("obsolete = cleanup all expired updates regardless of their approval.");
                    Console.WriteLine("compress = cleanup previous revision of updates that are no longer deployable.");
                    Console.WriteLine("computers = cleanup computers that have not contacted the server in over 30 days.");
                    Console.WriteLine("files = cleanup unneeded content files.");
                    Console.WriteLine("DB = runs the database maintenance script (make sure the DB_maint.sql file is present).");
                    Console.WriteLine();
                    Console.WriteLine("all = if all is used all cleanup options above will be run.");
                    Console.WriteLine();
                    Console.WriteLine("Sample commands:");
                    Console.WriteLine("WSUS_Cleanup_CL.exe");
                    Console.WriteLine("             The above command will prompt you to input the server name, SSL configuration and port number WSUS is listening on.  This can be run against a local or a remote server and runs ALL cleanup options.");
                    Console.WriteLine();
                    Console.WriteLine("WSUS_Cleanup_CL.exe SomeServer t 8530 all");
                    Console.WriteLine("             The above command will connect to SomeServer on port 8530, use SSL and cleanup with all options.");
                    Console.WriteLine();
                    Console.WriteLine("WSUS_Cleanup_CL.exe SomeServer f 80 computers superseded");
                    Console.WriteLine("             The above command will connect to SomeServer on port 80, it will not use SSL and cleanup will only run the computers and superseded options (no other cleanup options will run).");
                    Console.WriteLine();
                    Console.WriteLine();
                    sw_logFile.Close();
                    return;
                }
            }


            try
            {
                // Uses the server, SSL flag and port from whichever input path ran. If anything
                // here throws, the error is reported to the console, the event log and the history
                // file, and the run ends before the service is stopped.
                wsus = AdminProxy.GetUpdateServer(WSUS_server, useSSL, PortNumber);
            }

            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                Console.WriteLine();

                // Creating an event source needs administrative rights, so running without them
                // can make this reporting step fail.
                if (!EventLog.SourceExists(eventSource))
                    EventLog.CreateEventSource(eventSource, eventLogName);
                // Event ID 886 marks both failure events, connection and service stop. The results
                // entry uses 996.
                EventLog.WriteEntry(eventSource, "Could Not Connect to the WSUS server!", EventLogEntryType.Error, 886);
                Console.WriteLine();
                sw_logFile.WriteLine("Could Not Connect to the WSUS server!");
                sw_logFile.WriteLine();
                sw_logFile.Close();
                return;
            }

            sc.ServiceName = "wsusservice";
            Console.WriteLine();
            Console.WriteLine("Stopping the wsusservice");
            // The service is stopped only if it is currently Running. In any other state the run
            // continues, and "Ok, stopped" is printed either way. A service that is not installed
            // here ends the run as one that would not stop.
            try
            {
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    sc.Stop();
                    // WaitForStatus has no timeout here. A service that never reaches Stopped
                    // holds the run at this line indefinitely.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped);

                }
            }

            catch (Exception excc)
            {
                Console.WriteLine(excc.Message);
                Console.WriteLine();
                if (!EventLog.SourceExists(eventSource))
                    EventLog.CreateEventSource(eventSource, eventLogName);
                EventLog.WriteEntry(eventSource, "Could not stop the wsusservice!", EventLogEntryType.Error, 886);
                sw_logFile.WriteLine("Could not stop the wsusservice!");
                sw_logFile.WriteLine();
                sw_logFile.Close();
                return;
            }
            Console.WriteLine("Ok, stopped");
            Console.WriteLine();

            Console.WriteLine("Working. This may take a while. An event will be entered ");
            Console.WriteLine("in the Application Event log when the utility completes.");
            Console.WriteLine();
            sw_logFile.WriteLine("Running server cleanup now.  A cleanup report will be added once cleanup is done.");
            sw_logFile.WriteLine();

            // The cleanup runs while wsusservice is stopped, between the stop above and the
            // restart below.
            ICleanupManager cm = wsus.GetCleanupManager();
            // If the command line had no option keywords, every flag is false. The cleanup is
            // still called with this empty scope, and the service is still stopped and restarted.
            CleanupScope cleanupScope = new CleanupScope(superseded, expired, obsolete, compress, computers, files);
            CleanupResults cleanupResults = cm.PerformCleanup(cleanupScope);

            // Counts are turned into strings once, so the event-log message and the history file
            // report the same values.
            string supersededDeclined = cleanupResults.SupersededUpdatesDeclined.ToString();
            string expiredDeclined = cleanupResults.ExpiredUpdatesDeclined.ToString();
            string obsoleteDeleted = cleanupResults.ObsoleteUpdatesDeleted.ToString();
            string computersDeleted = cleanupResults.ObsoleteComputersDeleted.ToString();
            string updatesCompressed = cleanupResults.UpdatesCompressed.ToString();
            // DiskSpaceFreed is a byte count and is reported in bytes, with no unit conversion.
            string diskSpaceFreed = cleanupResults.DiskSpaceFreed.ToString();

            // Starts the service again and blocks with no timeout until it reports Running.
            sc.Start();
            sc.WaitForStatus(ServiceControllerStatus.Running);
            // The status is read after the wait, so this normally prints Running.
            Console.WriteLine("The wsusservice is now " + sc.Status.ToString());
            Console.WriteLine();

            // Uses "\n" line breaks for the event log. The history-file copy below uses
            // Environment.NewLine with the same wording.
            resultsMessage = ("Cleanup Results:\n\n" + diskSpaceFreed + "byte(s) removed from the WSUS Content directory.\n" + expiredDeclined + " expired update(s) were declined in WSUS.\n" + computersDeleted + " computer(s) were removed from WSUS.\n" + obsoleteDeleted + " obsolete update(s) were removed from WSUS.\n" + supersededDeclined + " superseded update(s) were declined in WSUS.\n" + updatesCompressed + " Unneeded revision(s) were removed from WSUS.");

            if (!EventLog.SourceExists(eventSource))
                EventLog.CreateEventSource(eventSource, eventLogName);
            // The results are recorded before database maintenance, so they survive a failure in
            // the SQL step.
            EventLog.WriteEntry(eventSource, resultsMessage, EventLogEntryType.Information, 996);
            sw_logFile.Write("Cleanup Results:" + Environment.NewLine + Environment.NewLine + diskSpaceFreed + "byte(s) removed from the WSUS Content directory." + Environment.NewLine + expiredDeclined + " expired update(s) were declined in WSUS." + Environment.NewLine + computersDeleted + " computer(s) were removed from WSUS." + Environment.NewLine + obsoleteDeleted + " obsolete update(s) were removed from WSUS." + Environment.NewLine + supersededDeclined + " superseded update(s) were declined in WSUS." + Environment.NewLine + updatesCompressed + " Unneeded revision(s) were removed from WSUS." + Environment.NewLine);
            sw_logFile.WriteLine();
            // Maintenance runs only after the cleanup and after the service is back up. In
            // interactive mode it always runs, because DB_maint is set true there.
            if (DB_maint)
            {
                // The relative file name is resolved against the process's current directory, the
                // same base as the history file.
                FileInfo fi = new FileInfo("DB_maint.sql");
                if (fi.Exists)
                {
                    // The whole file goes to the server as one command text. GO batch separators,
                    // which are a client-tool convention, are not processed.
                    string script = File.ReadAllText(fi.FullName);
                    RegistryKey rk = Registry.LocalMachine;
                    // This reads the local machine's registry, so the database server name comes
                    // from the computer running this tool, whatever WSUS_server names.
                    rk = rk.OpenSubKey("SOFTWARE\\Microsoft\\Update Services\\Server\\Setup");
                    Object sqlServerName = rk.GetValue("SqlServerName");
                    Console.WriteLine("SQL server name is: " + sqlServerName.ToString());
                    string machineName = Environment.MachineName;
                    // Builds the Windows Internal Database instance name from the local machine
                    // name, for example "SRV01" gives "SRV01\MICROSOFT##SSEE".
                    string WID_server = machineName + "\\MICROSOFT##SSEE";
                    sw_logFile.WriteLine("Running the SQL maintenance script now...");
                    sw_logFile.WriteLine();

                    // An exact, case-sensitive string comparison. Only a registry value matching
                    // the built WID name selects the pipe connection; anything else is treated as
                    // full SQL Server.
                    if (sqlServerName.ToString() == WID_server)
                    {
                        Console.WriteLine("Using the Windows Internal Database");
                        // Connection Timeout is in seconds, so 6000 allows about 100 minutes to
                        // connect. The command itself has no timeout (CommandTimeout 0), as the
                        // maintenance script often runs far longer than the default 30 seconds.
                        string connectionString =
                        ("server=np:\\\\.\\pipe\\MSSQL$MICROSOFT##SSEE\\sql\\query\\;Integrated Security=SSPI;database=SUSDB;Connection Timeout=6000"); //Windows Internal Database

                        try
                        {
                            Console.WriteLine("Running the database maintenance script now...");
                            Console.WriteLine();
                            // The connection is opened only after the command is fully set up,
                            // including its unlimited timeout.
                            SqlConnection connection = new SqlConnection(connectionString);
                            SqlCommand sc_DB_maint = new SqlCommand(script);
                            sc_DB_maint.Connection = connection;
                            sc_DB_maint.CommandTimeout = 0;
                            connection.Open();
                            sc_DB_maint.ExecuteNonQuery();
                            connection.Close();
                        }

                        catch (Exception exx)
                        {
                            Console.WriteLine(exx.Message);
                            sw_logFile.WriteLine(exx.Message);
                            sw_logFile.WriteLine();
                            sw_logFile.Close();
                            // A database failure is logged and ends the run here. The closing
                            // "finished" lines are skipped, but the cleanup results were already
                            // written to the event log and the history file.
                            return;
                        }
                    }
                    else

                    {
                        // The registry value is used directly as the data source, for example a
                        // "HOST\INSTANCE" name, with the same database, authentication and connect
                        // timeout as the WID path.
                        string connectionString1 = ("Data Source=" + sqlServerName.ToString() + ";Integrated Security=SSPI;database=SUSDB;Connection Timeout=6000");
                        Console.WriteLine("Using full SQL");
                        try
                        {
                            Console.WriteLine("Running the database maintenance script now...");
                            Console.WriteLine();
                            SqlConnection connection = new SqlConnection(connectionString1);
                            SqlCommand sc_DB_maint = new SqlCommand(script);
                            sc_DB_maint.Connection = connection;
                            sc_DB_maint.CommandTimeout = 0;
                            connection.Open();
                            sc_DB_maint.ExecuteNonQuery();
                            connection.Close();
                        }

                        catch (Exception exz)
                        {
                            // Same handling as the WID branch: print, log, close the history file
                            // and return.
                            Console.WriteLine(exz.Message);
                            sw_logFile.WriteLine(exz.Message);
                            sw_logFile.WriteLine();
                            sw_logFile.Close();
                            return;
                        }
                    }
                }
                else
                {
                    // A missing script is not fatal. The message is printed and logged, and the
                    // run goes on to its normal finish.
                    Console.WriteLine("The maintenance script (DB_maint.sql) was not found.  Make sure the sql file (DB_maint.sql) is in the same directory as WSUS_Cleanup_CL.exe if you want the SQL maintenance script to run.");
                    Console.WriteLine();
                    sw_logFile.WriteLine("The maintenance script (DB_maint.sql) was not found.  Make sure the sql file (DB_maint.sql) is in the same directory as WSUS_Cleanup_CL.exe if you want the SQL maintenance script to run.");
                    sw_logFile.WriteLine();
                }
            }

            // Reached after a completed cleanup, whether maintenance ran, was skipped or found no
            // script.
            Console.WriteLine("Done.  Please check the Application Event log for the cleanup results.");

            // The three blank lines that follow separate this run's block from the next appended
            // run in the history file.
            sw_logFile.WriteLine("WSUS Cleanup Finished.  The Application Event log also stores cleanup results");
            sw_logFile.WriteLine();
            sw_logFile.WriteLine();
            sw_logFile.WriteLine();
            sw_logFile.Close();
        }
    }
}
