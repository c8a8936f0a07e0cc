/*
 * Runs an unattended database and service update while the form loads. It reads command-line
 * switches, gathers site and machine details and loads an XML config. If the config has a root and
 * a release type is found, it stops services and PostgreSQL, rewrites access settings, restarts
 * PostgreSQL, and downloads and runs SQL files chosen by ClinSysID. Each Common helper returns a
 * value plus a collection of log entries, which LoggingCol passes to Logging one by one. Logging
 * builds returnMessage, errorMessages and Result, and WebServiceUpdate then reports these to a web
 * service.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using CalneLia_Common;
using static CalneLia_Common.Common;

namespace EvvoTo
{
    public partial class Update : Form
    {
        string LogLMISessionName = "unknown";
        string releaseType = "unknown";
        /// <summary>
        /// Only ever changed to false, by Logging on any unsuccessful entry, so a single failure
        /// marks the whole run as failed.
        /// </summary>
        bool Result = true; //True = success, False = failed.
        /// <summary>
        /// Set by any argument containing showui; when it stays false, the form is hidden and
        /// closes itself at the end of Update_Load.
        /// </summary>
        bool showUI = false; //allows developer debugging
        string NatCode = "unknown";
        bool ranAsAdmin = false;
        string userName = "unknown";
        string machineName = "unknown";
        string machineIP = "unknown";
        string InstallerVersion = "version unknown";
        string ClinSysName = "unknown";
        string webReference = "UNKNOWN";
        /// <summary>
        /// Replaced by the number in a retries=N argument.
        /// </summary>
        int retries = 10; //set default to 10
        /// <summary>
        /// Switched to 5440 when ClinSysID is 28, and passed to the schema listing, the firewall
        /// rule and the SQL runs.
        /// </summary>
        int pgPort = 5432;
        List<string> machineIPList;
        int ClinSysID;
        /// <summary>
        /// Starts null and grows only through Logging entries marked returnToDash; WebServiceUpdate
        /// removes its apostrophes and line breaks before sending it.
        /// </summary>
        string returnMessage;
        /// <summary>
        /// Collects the text of every failed entry, each preceded by a newline and a dashed
        /// separator, for the summary that WebServiceUpdate logs when Result is false.
        /// </summary>
        string errorMessages;
        bool QA = false;
        /// <summary>
        /// Loaded once in Update_Load; a missing root skips the version check, the database work
        /// and the service restarts.
        /// </summary>
        XDocument Config;
        public Update()
        {
            InitializeComponent();
        }

        /// <summary>
        /// All work runs inside the Load event, before the form is shown, so without showui the
        /// form closes before it ever appears; the ObjectDisposedException catch in Main handles
        /// that.
        /// </summary>
        private void Update_Load(object sender, EventArgs e)
        {
            // Remove old log file
            removeLogFile(Application.StartupPath);

            //run commands to see if arg included to show UI, this is used on upgrade and can be sent either as /showui as shortcut is in installer or showui if manually updated
            string processArgs = "";
            // Every argument, including the executable path, is checked by case-insensitive
            // substring, so /showui and showui both match; an argument holding several keywords
            // sets only the first in the order showui, qateam, retries.
            foreach (string s in Environment.GetCommandLineArgs())
            {
                processArgs += s;
                if (s.ToLower().Contains("showui"))
                {
                    showUI = true;
                }
                else if (s.ToLower().Contains("qateam"))
                {
                    QA = true;
                }
                else if (s.ToLower().Contains("retries"))
                {
                    try
                    {
                        // For "/retries=5" this leaves "/5", which fails to parse. The catch then
                        // strips the whole "/retries=" prefix, leaving "5"; no number keeps the default.
                        retries = int.Parse(s.ToLower().Replace("retries=", ""));
                    }
                    catch
                    {
                        if (int.TryParse(s.ToLower().Replace("/retries=", ""), out int parsed))
                        {
                            retries = parsed;
                        }
                    }
                }
            }

            //trim UI and make dataupdater hide or show based on switch
            if (showUI == false)
            {
                // Hides and minimises the form so the update runs without a visible window.
                Visible = false;
                ShowIcon = false;
                WindowState = FormWindowState.Minimized;
            }
            else
            {
                ShowInTaskbar = true;
                ShowIcon = true;
                WindowState = FormWindowState.Normal;
            }
            Refresh();

            // Each lookup replaces an "unknown" default and sends its entries straight to the log;
            // ClinSysID must be read before getClinSysName, which takes it as input.
            var rtnValgetNatCode = getNatCode(true);
            NatCode = rtnValgetNatCode.Item1;
            LoggingCol(rtnValgetNatCode.Item2);

            var rtnValgetClinSysID = getClinSysID(true);
            ClinSysID = rtnValgetClinSysID.Item1;
            LoggingCol(rtnValgetClinSysID.Item2);

            var rtnValgetClinSysName = getClinSysName(ClinSysID);
            ClinSysName = rtnValgetClinSysName.Item1;
            LoggingCol(rtnValgetClinSysName.Item2);

            var rtnValgetUserName = getUserName();
            userName = rtnValgetUserName.Item1;
            LoggingCol(rtnValgetUserName.Item2);

            var rtnValgetMachineName = getMachineName();
            machineName = rtnValgetMachineName.Item1;
            LoggingCol(rtnValgetMachineName.Item2);

            var rtnVallogLMISessionName = LogLMISessionID();
            LogLMISessionName = rtnVallogLMISessionName.Item1;
            LoggingCol(rtnVallogLMISessionName.Item2);

            var rtnValranAsAdmin = Common.ranAsAdmin();
            ranAsAdmin = rtnValranAsAdmin.Item1;
            LoggingCol(rtnValranAsAdmin.Item2);

            var rtnValgetMachineIP = getMachineIP();
            machineIP = rtnValgetMachineIP.Item1;
            LoggingCol(rtnValgetMachineIP.Item2);

            var rtnValgetMachineIPList = getMachineIPList();
            machineIPList = rtnValgetMachineIPList.Item1;
            LoggingCol(rtnValgetMachineIPList.Item2);

            ///Start of tasks
            ///
            //set out the installed version for running log:
            InstallerVersion = Application.ProductVersion + " - IM QMS update";

            //Load the CONFIG
            var rtnValreadXMLconfig = readXMLconfig(Application.ProductName, "QMS");
            Config = rtnValreadXMLconfig.Item1;
            LoggingCol(rtnValreadXMLconfig.Item2);

            // Without a root element only an error is logged here, but WebServiceUpdate still runs
            // afterwards and reports the failure.
            if (Config.Root != null)
            {
                //Check versions:
                var rtnValcheckVersion = checkVersion(Application.ProductVersion, Config, QA);
                // An empty release type means the version check failed, so the database work below
                // is skipped, although the services are still started.
                releaseType = rtnValcheckVersion.Item1;
                LoggingCol(rtnValcheckVersion.Item2);

                //Set the proper webservice to use:
                var rtnValgetWebReference = Common.getWebReference(Config, releaseType);
                // Picked from the config by release type; WebServiceUpdate uses it as the endpoint
                // for the final report.
                webReference = rtnValgetWebReference.Item1;
                LoggingCol(rtnValgetWebReference.Item2);

                //did we get the version?
                if (!String.IsNullOrEmpty(rtnValcheckVersion.Item1))
                { 

                    ///Start of update: 
                    ///

                    //INPS uses a different PG port.
                    if (ClinSysID == 28)
                    {
                        // Must be set before the firewall rule, the schema listing and the SQL
                        // runs, all of which take pgPort.
                        pgPort = 5440;
                    }

                    //Stop Regulator so Guardian doesn't restart PG
                    LoggingCol(StopService("EvmeriaRegulator", 3, 5 * 1000));
                    LoggingCol(checkServiceStatus("EvmeriaRegulator", 3));

                    //Stop PostGres
                    LoggingCol(stopPostGres());

                    //get schema name:
                    string pgschema = getPgSchemaName(ClinSysID);

                    //Write pg_hba.conf
                    LoggingCol(updatePghbaConf(machineIPList, pgschema));

                    //firewall rule for postgres
                    LoggingCol(firewallRulePostgres(pgPort));

                    //Start PG
                    LoggingCol(startPostGres());

                    //list Schemas to confirm PG working
                    LoggingCol(runPostGresSQLcmdWithResultSchemas("select schema_name from information_schema.schemata;", "List schemas", ClinSysID, "qms", pgPort).Item2);

                    //*****Process PostGres.sql Database Updates********* 
                    Logging("downloadFiles", "Downloading files for all systems", true, true);
                    // The shared file set is always downloaded first; the branch below then
                    // downloads its own set and runs the downloaded PostgreSQL scripts with the
                    // lower-cased release type.
                    LoggingCol(downloadFiles(Config, releaseType.ToLower(), "ALL"));

                    //*****Process PostGres.sql Database Updates********* 
                    //download files for subscribers:
                    if (ClinSysID == 27)
                    {
                        // The three branches differ only in the file-set name passed to
                        // downloadFiles and runDownloadedPGSQLFiles; each logs a start entry and
                        // an end entry.
                        Logging("Clinical System", "Running events for " + ClinSysName, true, true);
                        Logging("downloadFiles", "Downloading files for EMIS only", true, true);
                        LoggingCol(downloadFiles(Config, releaseType.ToLower(), "EMIS"));
                        LoggingCol(runDownloadedPGSQLFiles(Config, releaseType.ToLower(), "EMIS", ClinSysID, QA, pgPort));
                        Logging("Clinical System", "Running events for " + ClinSysName + " complete", true, true);
                    }
                    else if (ClinSysID == 19 || ClinSysID == 22 || ClinSysID == 23)
                    {
                        Logging("Clinical System", "Running events for " + ClinSysName, true, true);
                        Logging("downloadFiles", "Downloading files for TPP only", true, true);
                        LoggingCol(downloadFiles(Config, releaseType.ToLower(), "TPP"));
                        LoggingCol(runDownloadedPGSQLFiles(Config, releaseType.ToLower(), "TPP", ClinSysID, QA, pgPort));
                        Logging("Clinical System", "Running events for " + ClinSysName + " complete", true, true);
                    }
                    else if (ClinSysID == 28)
                    {
                        Logging("Clinical System", "Running events for " + ClinSysName, true, true);
                        Logging("downloadFiles", "Downloading files for INPS only", true, true);
                        LoggingCol(downloadFiles(Config, releaseType.ToLower(), "INPS"));
                        LoggingCol(runDownloadedPGSQLFiles(Config, releaseType.ToLower(), "INPS", ClinSysID, QA, pgPort));
                        Logging("Clinical System", "Running events for " + ClinSysName + " complete", true, true);
                    }
                    else
                    {
                        // Any other ClinSysID gets a failed entry, which sets Result to false and
                        // is sent back to the dashboard, while the services are still restarted.
                        Logging("Clinical System", "ERROR: System is " + ClinSysName + " - cannot run the IM1 QMS update", false, true);
                    }                   
                }
                else
                {
                    Logging("rtnValcheckVersion", "ERROR: Could not check version - returned item is null", false, true);
                }

                ///Start Services*********************
                ///
                LoggingCol(StartService("EvmeriaRegulator", 3, 60 * 1000));
                // The services are started whatever happened in the SQL steps, beginning with the
                // Regulator that was stopped earlier.
                LoggingCol(StartService("EvmeriaDataCollection", 3, 60 * 1000));
                LoggingCol(StartService("EvmeriaGuardian", 3, 60 * 1000));

                /*START - check and report services status to install log*/
                LoggingCol(checkServiceStatusFinal("EvmeriaRegulator", 3, 60000));

                /*CHECK *A3 Autheticate** works before updating webservice*/
                LoggingCol(checkA3Status());
            }
            else
            {
                // A failed entry that is sent back, so Result becomes false for the report.
                Logging("ConfigXml", "No root elements were found in the config", false, true);
            }

            ///update Webservice
            ///
            WebServiceUpdate();
            //End program
            if (!showUI)
            {
                // Without showui the program exits once reporting is done; with it the form stays
                // open so the log can be read.
                Application.Exit();
                this.Close();
            }
        }

        /// <summary>
        /// Reports the run's outcome and sets the window title; any exception is logged as a
        /// failure and closes the form.
        /// </summary>
        void WebServiceUpdate()
        {
            try
            {
                //update Web Service
                bool isWebSuccess = false;
                int webRetries = 3;
                // Up to three attempts with a 30-second pause after each failure, the last
                // included, so three failures add about 90 seconds of waiting.
                while (!isWebSuccess && webRetries > 0)
                {
                    // Apostrophes are removed and line breaks become " | ", then " END." is
                    // appended, so the whole log summary is sent as one line.
                    var rtnValIMKeyDeliverySuccess = IMKeyDeliverySuccess(NatCode, ClinSysID, InstallerVersion, returnMessage.Replace("'", "").Replace(Environment.NewLine, " | ") + " END.", Result, webReference);
                    isWebSuccess = rtnValIMKeyDeliverySuccess.Item1;
                    LoggingCol(rtnValIMKeyDeliverySuccess.Item2);
                    webRetries--;
                    if (!isWebSuccess)
                    {
                        Thread.Sleep(30 * 1000);
                    }
                }

                //end commands:
                Logging("COMPLETE!", "Overall result = " + Result.ToString().Replace("True", "SUCCESS").Replace("False", "FAILED check log"), true, false);
                // The success title is set first and is overwritten only when Result is false.
                Text = Application.ProductName + " - Update completed successfully!";
                if (Result == false)
                {
                    Logging("ERRORS listed above are as follows", errorMessages, true, false);
                    Text = "QMS - Update completed with ERRORS!";
                }
            }
            catch(Exception ex)
            {
                // Any exception during reporting is logged as a failure and ends the program.
                Logging("WebServiceUpdate", "ERROR: " + ex.Message, false, false);
                Application.Exit();
                this.Close();
            }
        }

        //basic logging into the admin form
        void Logging(string eventStr, string messageStr, bool success, bool returnToDash)
        {
            // Appends the entry and scrolls to it; Refresh repaints because all the work runs on
            // the UI thread during Load.
            textBoxDetails.Text += DateTime.Now + " - " + eventStr + ": " + messageStr + Environment.NewLine;
            textBoxDetails.SelectionStart = textBoxDetails.TextLength;
            textBoxDetails.ScrollToCaret();
            Refresh(); //allow for updates in the log

            //To a file:
            try
            {
                // The log sits next to the executable, in the same folder whose old log file is
                // removed at the start of Update_Load.
                string path = Application.StartupPath + @"\CalneLia.log";

                // This text is added only once to the file.
                if (!File.Exists(path))
                {
                    // Create a file to write to.
                    using (StreamWriter sw = File.CreateText(path))
                    {
                        // The header line is written only when the file does not yet exist.
                        sw.WriteLine(DateTime.Now + " - Log started");
                    }
                }

                // Every entry, the first included, is appended, making the file longer over time
                // if it is not deleted.
                using (StreamWriter sw = File.AppendText(path))
                {
                    // Successful entries are written plain; failed ones get a ***FAILED*** marker
                    // and are also copied into errorMessages.
                    if (success)
                    {
                        sw.WriteLine(DateTime.Now + " - " + eventStr + ": " + messageStr);
                    }
                    else
                    {
                        sw.WriteLine(DateTime.Now + " - " + eventStr + ": ***FAILED*** " + messageStr);
                        errorMessages += Environment.NewLine + "-------------------------------------" + DateTime.Now + " - " + eventStr + ": ***FAILED*** " + messageStr;
                    }
                }
            }
            catch { }

            //what we send back
            if (returnToDash)
            {
                // A message longer than 201 characters keeps its first 200 plus "...", so a
                // 250-character message adds 203 characters; each entry ends with " | ".
                if (messageStr.Length > 201)
                {
                    messageStr = messageStr.Substring(0, 200) + "...";
                }
                returnMessage += eventStr + ": " + messageStr + " | ";

                if (messageStr.Length > 3980)
                {
                    messageStr = messageStr.Substring(0, 3980);
                }

            }

            //what we return to show or not to install:
            if (success == false)
            {
                // Any failed entry, whether or not it is sent back, marks the whole run as failed.
                Result = false;
            }
        }

        void LoggingCol(Common.LoggingObjCollection loggingCol)
        {
            // Entries are logged in collection order, with a repaint after each one so progress
            // stays visible.
            foreach (Common.LoggingObj loggingObj in loggingCol.ToList())
            {
                Logging(loggingObj.EventStr, loggingObj.MessageStr, loggingObj.Success, loggingObj.ReturnToDash);
                Refresh(); //allow for updates in the log
            }
        }

    }
}
