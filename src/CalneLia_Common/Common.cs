/*
 * Reads machine settings from the registry, inspects the local machine and network, fetches a
 * release config from the update server, and drives external tools (sc, psql, netsh) to stop
 * services, apply SQL release files, open the firewall and restart services. Every public member
 * returns a LoggingObjCollection, alone or paired with its value in a Tuple, so the caller can
 * merge each step's log into one. Most members route their work through run, which turns any
 * exception into a failed log entry plus a fallback value instead of letting it escape.
 * readXMLconfig supplies the XDocument that checkVersion, getWebReference, downloadFiles and
 * runDownloadedPGSQLFiles read, and the SQL files must have been downloaded into the QMS folder
 * before runDownloadedPGSQLFiles can run them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;

namespace CalneLia_Common
{
    public static class Common
    {
        /// <summary>
        /// One step's log entry: the event name, its message, whether it worked, and whether the
        /// run should go back to the dash afterwards.
        /// </summary>
        public class LoggingObj
        {
            public string EventStr;
            public string MessageStr;
            public bool Success;
            public bool ReturnToDash;
        }

        public class LoggingObjCollection : List<LoggingObj>
        {
            //failures always go back to the dash
            internal void Add(string eventStr, string messageStr, bool success = true, bool returnToDash = false)
            {
                // Because of the OR, success false always gives ReturnToDash true, whatever the
                // caller passed; success true keeps the caller's flag.
                Add(new LoggingObj { EventStr = eventStr, MessageStr = messageStr, Success = success, ReturnToDash = returnToDash || !success });
            }
        }

        //settings are written by the Evmeria install
        const string settingsKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Evmeria";
        //the release's files are downloaded beside the exe
        static readonly string downloadFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QMS");

        /// <summary>
        /// Any error, including a missing file or folder, is swallowed, so this never throws and
        /// never reports whether a file was removed.
        /// </summary>
        public static void removeLogFile(string path)
        {
            try
            {
                File.Delete(path + @"\CalneLia.log");
            }
            catch { }
        }

        /// <summary>
        /// A missing NatCode value makes setting throw, and run then returns "unknown" with one
        /// failed entry.
        /// </summary>
        public static Tuple<string, LoggingObjCollection> getNatCode(bool returnToDash)
        {
            return run("getNatCode", "unknown", log =>
            {
                string natCode = setting("NatCode");
                log.Add("getNatCode", "NatCode = " + natCode, true, returnToDash);
                return natCode;
            });
        }

        /// <summary>
        /// A missing or non-numeric ClinSysID makes setting or int.Parse throw, so the result falls
        /// back to 0, which getPgSchemaName maps to an empty schema.
        /// </summary>
        public static Tuple<int, LoggingObjCollection> getClinSysID(bool returnToDash)
        {
            return run("getClinSysID", 0, log =>
            {
                int clinSysID = int.Parse(setting("ClinSysID"));
                log.Add("getClinSysID", "ClinSysID = " + clinSysID, true, returnToDash);
                return clinSysID;
            });
        }

        /// <summary>
        /// Not wrapped in run because getPgSchemaName cannot throw; the name is the schema
        /// upper-cased, or "unknown" with a failed entry when the ID has no schema. Either way the
        /// entry is marked to return to the dash.
        /// </summary>
        public static Tuple<string, LoggingObjCollection> getClinSysName(int clinSysID)
        {
            var log = new LoggingObjCollection();
            string schema = getPgSchemaName(clinSysID);
            string name = schema == "" ? "unknown" : schema.ToUpper();
            log.Add("getClinSysName", "ClinSysID " + clinSysID + " is " + name, schema != "", true);
            return Tuple.Create(name, log);
        }

        public static Tuple<string, LoggingObjCollection> getUserName()
        {
            return run("getUserName", "unknown", log => logged(log, "getUserName", WindowsIdentity.GetCurrent().Name));
        }

        public static Tuple<string, LoggingObjCollection> getMachineName()
        {
            return run("getMachineName", "unknown", log => logged(log, "getMachineName", Environment.MachineName));
        }

        /// <summary>
        /// Prefers the SESSIONNAME environment variable and falls back to the process's session
        /// number when it is unset.
        /// </summary>
        public static Tuple<string, LoggingObjCollection> LogLMISessionID()
        {
            return run("LogLMISessionID", "unknown", log => logged(log, "LogLMISessionID",
                Environment.GetEnvironmentVariable("SESSIONNAME") ?? Process.GetCurrentProcess().SessionId.ToString()));
        }

        public static Tuple<bool, LoggingObjCollection> ranAsAdmin()
        {
            return run("ranAsAdmin", false, log =>
            {
                bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
                log.Add("ranAsAdmin", "Ran as admin = " + admin);
                return admin;
            });
        }

        /// <summary>
        /// OrderBy is stable and false sorts before true, so the first non-loopback IPv4 address in
        /// interface order wins and a 127.x address is used only when there is nothing else. With
        /// no IPv4 address at all, First throws and the result is "unknown".
        /// </summary>
        public static Tuple<string, LoggingObjCollection> getMachineIP()
        {
            return run("getMachineIP", "unknown", log => logged(log, "getMachineIP", machineIPs().OrderBy(ip => ip.StartsWith("127.")).First()));
        }

        public static Tuple<List<string>, LoggingObjCollection> getMachineIPList()
        {
            return run("getMachineIPList", new List<string>(), log =>
            {
                List<string> ips = machineIPs();
                logged(log, "getMachineIPList", String.Join(", ", ips));
                return ips;
            });
        }

        public static Tuple<XDocument, LoggingObjCollection> readXMLconfig(string appName, string configName)
        {
            return run("readXMLconfig", new XDocument(), log =>
            {
                string url = setting("UpdateServer") + appName + "/" + configName + ".xml";
                XDocument config = XDocument.Load(url);
                log.Add("readXMLconfig", "Loaded " + url);
                return config;
            });
        }

        /// <summary>
        /// With QA set, the first "qa" release is taken whatever its version; otherwise the version
        /// attribute must equal productVersion exactly. The result is that release's type
        /// attribute, or null when no release matches.
        /// </summary>
        public static Tuple<string, LoggingObjCollection> checkVersion(string productVersion, XDocument config, bool QA)
        {
            return run("checkVersion", null, log =>
            {
                XElement release = QA ? findRelease(config, "qa") : config.Root.Elements("Release").FirstOrDefault(r => (string)r.Attribute("version") == productVersion);
                if (release == null)
                {
                    log.Add("checkVersion", "No " + (QA ? "qa release" : "release for version " + productVersion) + " in the config", false);
                    return null;
                }
                return logged(log, "checkVersion", (string)release.Attribute("type"));
            });
        }

        /// <summary>
        /// findRelease compares against the lower-cased type attribute, so releaseType must be
        /// lower case to match, and a null releaseType never matches and gives "UNKNOWN" with one
        /// failed entry.
        /// </summary>
        public static Tuple<string, LoggingObjCollection> getWebReference(XDocument config, string releaseType)
        {
            return run("getWebReference", "UNKNOWN", log =>
            {
                XElement release = findRelease(config, releaseType);
                if (release == null)
                {
                    log.Add("getWebReference", "No " + (releaseType ?? "null") + " release in the config", false);
                    return "UNKNOWN";
                }
                // The release's webReference attribute is relative to the update server, which is
                // prepended here.
                return logged(log, "getWebReference", setting("UpdateServer") + (string)release.Attribute("webReference"));
            });
        }

        /// <summary>
        /// Maps a clinical system ID to its PostgreSQL schema name: 27 and 28 each have their own
        /// schema, 19, 22 and 23 share one, and every other ID gives the empty string, which
        /// getClinSysName and updatePghbaConf treat as unsupported.
        /// </summary>
        public static string getPgSchemaName(int clinSysID)
        {
            if (clinSysID == 27) return "emis";
            if (clinSysID == 19 || clinSysID == 22 || clinSysID == 23) return "tpp";
            if (clinSysID == 28) return "inps";
            return "";
        }

        public static LoggingObjCollection StopService(string serviceName, int retries, int timeoutMs)
        {
            return setService("stop", serviceName, "STOPPED", retries, timeoutMs);
        }

        public static LoggingObjCollection StartService(string serviceName, int retries, int timeoutMs)
        {
            return setService("start", serviceName, "RUNNING", retries, timeoutMs);
        }

        /// <summary>
        /// Waits a fixed second between queries and only requires the service to report some state,
        /// not a running one.
        /// </summary>
        public static LoggingObjCollection checkServiceStatus(string serviceName, int retries)
        {
            return checkService(serviceName, retries, 1000, false);
        }

        /// <summary>
        /// Unlike checkServiceStatus, this one keeps polling until the service is RUNNING and
        /// records a failure if it never gets there.
        /// </summary>
        public static LoggingObjCollection checkServiceStatusFinal(string serviceName, int retries, int waitMs)
        {
            return checkService(serviceName, retries, waitMs, true);
        }

        public static LoggingObjCollection stopPostGres()
        {
            // Allows up to 3 sc stop commands, each followed by up to 60 s of polling, so this can
            // block for about three minutes.
            return run("stopPostGres", log => log.AddRange(StopService(setting("PgService"), 3, 60 * 1000)));
        }

        public static LoggingObjCollection startPostGres()
        {
            return run("startPostGres", log => log.AddRange(StartService(setting("PgService"), 3, 60 * 1000)));
        }

        /// <summary>
        /// Adds one md5 rule per address for the schema's role, skipping rules already present.
        /// Existing lines have their runs of spaces and tabs collapsed to single spaces first, so a
        /// rule written with different spacing still counts as present.
        /// </summary>
        public static LoggingObjCollection updatePghbaConf(List<string> ips, string schema)
        {
            return run("updatePghbaConf", log =>
            {
                if (String.IsNullOrEmpty(schema))
                {
                    log.Add("updatePghbaConf", "No schema for this clinical system - pg_hba.conf left as it is", false);
                    return;
                }
                string path = Path.Combine(setting("PgData"), "pg_hba.conf");
                List<string> lines = File.ReadAllLines(path).Select(l => String.Join(" ", l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))).ToList();
                foreach (string ip in ips)
                {
                    string line = "host all " + schema + " " + ip + "/32 md5";
                    if (lines.Contains(line))
                    {
                        log.Add("updatePghbaConf", "Already in pg_hba.conf: " + line);
                        continue;
                    }
                    File.AppendAllText(path, line + Environment.NewLine);
                    // Adding the new rule to the in-memory list keeps a repeated address in ips
                    // from being appended twice.
                    lines.Add(line);
                    log.Add("updatePghbaConf", "Added to pg_hba.conf: " + line);
                }
            });
        }

        public static LoggingObjCollection firewallRulePostgres(int port)
        {
            return run("firewallRulePostgres", log =>
            {
                // Every call adds a rule named after the port, and only netsh's exit code decides
                // success; its output goes into the message.
                var netsh = runCmd("netsh", "advfirewall firewall add rule name=\"PostgreSQL " + port + "\" dir=in action=allow protocol=TCP localport=" + port);
                log.Add("firewallRulePostgres", "TCP " + port + " in: " + netsh.Item2, netsh.Item1 == 0);
            });
        }

        public static Tuple<List<string>, LoggingObjCollection> runPostGresSQLcmdWithResultSchemas(string sql, string description, int clinSysID, string database, int port)
        {
            return run("runPostGresSQLcmdWithResultSchemas", new List<string>(), log =>
            {
                // -A and -t make psql print unaligned rows with no headers or footer, so each
                // non-empty output line is one row.
                var psql = runPsql("-A -t -c \"" + sql + "\"", clinSysID, database, port);
                List<string> rows = psql.Item2.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                log.Add(description, psql.Item1 == 0 ? String.Join(", ", rows) : psql.Item2, psql.Item1 == 0);
                return rows;
            });
        }

        public static LoggingObjCollection downloadFiles(XDocument config, string releaseType, string system)
        {
            // Each File element's text is a relative path, used both under the update server URL
            // and under the local QMS folder beside the exe. A failed download throws and ends the
            // loop, so later files are skipped.
            return run("downloadFiles", log =>
            {
                using (var client = new WebClient())
                {
                    foreach (XElement file in releaseFiles(config, releaseType, system))
                    {
                        string local = Path.Combine(downloadFolder, file.Value);
                        Directory.CreateDirectory(Path.GetDirectoryName(local));
                        client.DownloadFile(setting("UpdateServer") + file.Value, local);
                        log.Add("downloadFiles", "Downloaded " + file.Value);
                    }
                }
            });
        }

        /// <summary>
        /// Runs the release's "ALL" files before the system's own, each in document order, against
        /// the "qms" database. A release type not in the config makes findRelease return null and
        /// ends the run with one error entry.
        /// </summary>
        public static LoggingObjCollection runDownloadedPGSQLFiles(XDocument config, string releaseType, string system, int clinSysID, bool QA, int port)
        {
            return run("runDownloadedPGSQLFiles", log =>
            {
                foreach (XElement file in releaseFiles(config, releaseType, "ALL").Concat(releaseFiles(config, releaseType, system)))
                {
                    // ON_ERROR_STOP=1 makes psql stop at the first failing statement in a file and
                    // exit non-zero, which is what marks that file as failed here; later files are
                    // still run.
                    var psql = runPsql("-v ON_ERROR_STOP=1 -f \"" + Path.Combine(downloadFolder, file.Value) + "\"", clinSysID, "qms", port);
                    // psql's output is logged only in QA runs or for a failed file, and every
                    // entry is marked to return to the dash.
                    log.Add("runDownloadedPGSQLFiles", (psql.Item1 == 0 ? "Ran " : "ERROR running ") + file.Value + (QA || psql.Item1 != 0 ? ": " + psql.Item2 : ""), psql.Item1 == 0, true);
                }
            });
        }

        public static LoggingObjCollection checkA3Status()
        {
            return run("checkA3Status", log =>
            {
                string url = setting("A3Url");
                // A status that GetResponse reports as an error raises a WebException, which run
                // records as a failure, so only 200 counts as success here.
                using (var response = (HttpWebResponse)WebRequest.Create(url).GetResponse())
                {
                    log.Add("checkA3Status", url + " answered " + (int)response.StatusCode, response.StatusCode == HttpStatusCode.OK, true);
                }
            });
        }

        public static Tuple<bool, LoggingObjCollection> IMKeyDeliverySuccess(string natCode, int clinSysID, string version, string message, bool result, string webReference)
        {
            return run("IMKeyDeliverySuccess", false, log =>
            {
                // The result is sent lower-cased, so the fields read "true" or "false".
                var fields = new NameValueCollection { { "natCode", natCode }, { "clinSysID", clinSysID.ToString() }, { "version", version }, { "message", message }, { "result", result.ToString().ToLower() } };
                using (var client = new WebClient())
                {
                    string answer = client.Encoding.GetString(client.UploadValues(webReference + "/IMKeyDeliverySuccess", fields));
                    // The answer must be XML whose root text, trimmed, is exactly "true"; any
                    // other answer counts as not delivered, and an unreachable service or
                    // unparseable answer throws and gives false.
                    bool delivered = XDocument.Parse(answer).Root.Value.Trim() == "true";
                    log.Add("IMKeyDeliverySuccess", "Reported to " + webReference + ": " + delivered, delivered);
                    return delivered;
                }
            });
        }

        //runs a member's work, logging any exception as a failed entry
        static Tuple<T, LoggingObjCollection> run<T>(string eventStr, T failedValue, Func<LoggingObjCollection, T> work)
        {
            // Entries that work added before an exception stay in the log, and the error entry is
            // appended after them.
            var log = new LoggingObjCollection();
            try
            {
                return Tuple.Create(work(log), log);
            }
            catch (Exception ex)
            {
                log.Add(eventStr, "ERROR: " + ex.Message, false);
                return Tuple.Create(failedValue, log);
            }
        }

        static LoggingObjCollection run(string eventStr, Action<LoggingObjCollection> work)
        {
            // Adapts a step with no result to the generic run and keeps only its log.
            return run(eventStr, true, log => { work(log); return true; }).Item2;
        }

        /// <summary>
        /// Logs a value as a successful entry and hands it back, so a lambda can log and return in
        /// one expression.
        /// </summary>
        static string logged(LoggingObjCollection log, string eventStr, string value)
        {
            log.Add(eventStr, value);
            return value;
        }

        static string setting(string name)
        {
            // With null as the default, a missing value and a missing key both reach the throw
            // below, which reports the name and key.
            object value = Registry.GetValue(settingsKey, name, null);
            if (value == null)
            {
                throw new Exception(name + " is not set in " + settingsKey);
            }
            return value.ToString();
        }

        static List<string> machineIPs()
        {
            // IPv4 unicast addresses from every interface, loopback included, with duplicates
            // removed.
            return NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork).Select(a => a.Address.ToString()).Distinct().ToList();
        }

        static XElement findRelease(XDocument config, string releaseType)
        {
            // A release with no type attribute is compared as "", so it is never matched by a
            // non-empty type.
            return config.Root.Elements("Release").FirstOrDefault(r => ((string)r.Attribute("type") ?? "").ToLower() == releaseType);
        }

        static IEnumerable<XElement> releaseFiles(XDocument config, string releaseType, string system)
        {
            // A release type that is not found returns null, so calling Elements on it throws;
            // callers rely on run to catch that.
            return findRelease(config, releaseType).Elements("File").Where(f => (string)f.Attribute("system") == system);
        }

        //sc start|stop, then sc query until the wanted state, up to retries tries
        static LoggingObjCollection setService(string action, string serviceName, string wantedState, int retries, int timeoutMs)
        {
            // Example: retries 3 and timeoutMs 60000 sends the sc command up to three times,
            // polling every 500 ms for up to a minute after each. A query with no state word ends
            // the loop at once as a failure, since the service cannot be queried.
            return run("sc " + action, log =>
            {
                for (int attempt = 1; attempt <= retries; attempt++)
                {
                    runCmd("sc", action + " " + serviceName);
                    var timer = Stopwatch.StartNew();
                    var state = serviceState(serviceName);
                    while (state.Item1 != wantedState && state.Item1 != "" && timer.ElapsedMilliseconds < timeoutMs)
                    {
                        Thread.Sleep(500);
                        state = serviceState(serviceName);
                    }
                    if (state.Item1 == wantedState || state.Item1 == "")
                    {
                        log.Add("sc " + action, state.Item2, state.Item1 == wantedState, true);
                        return;
                    }
                    // A try that times out is logged as a success so that only the final entry
                    // below marks the step as failed.
                    log.Add("sc " + action, state.Item2 + " after try " + attempt);
                }
                log.Add("sc " + action, serviceName + " is not " + wantedState + " after " + retries + " tries", false);
            });
        }

        static LoggingObjCollection checkService(string serviceName, int retries, int waitMs, bool mustRun)
        {
            return run("checkServiceStatus", log =>
            {
                var state = serviceState(serviceName);
                // Queries at most retries times in total: the first query above counts as the
                // first try. With mustRun false it waits only while sc reports no state at all.
                for (int attempt = 1; attempt < retries && (mustRun ? state.Item1 != "RUNNING" : state.Item1 == ""); attempt++)
                {
                    Thread.Sleep(waitMs);
                    state = serviceState(serviceName);
                }
                log.Add("checkServiceStatus", state.Item2, mustRun ? state.Item1 == "RUNNING" : state.Item1 != "", mustRun);
            });
        }

        //the state word of "sc query" (RUNNING, STOPPED, ...), empty when it has none, and a message for the log
        static Tuple<string, string> serviceState(string serviceName)
        {
            // Finds the first line whose trimmed text starts with STATE and takes its last
            // space-separated word; if sc prints no such line, for example for a service that does
            // not exist, the state is empty and sc's whole output becomes the message.
            string output = runCmd("sc", "query " + serviceName).Item2;
            string stateLine = output.Split('\n').FirstOrDefault(l => l.Trim().StartsWith("STATE"));
            string state = stateLine == null ? "" : stateLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Last();
            return Tuple.Create(state, state == "" ? serviceName + ": " + output : serviceName + " is " + state);
        }

        //psql on localhost, as PgUser, with the clinical system's schema as search_path
        static Tuple<int, string> runPsql(string arguments, int clinSysID, string database, int port)
        {
            // The password goes to psql through PGPASSWORD and the schema through PGOPTIONS as the
            // search_path, so SQL files can name tables without a schema; an unsupported ID leaves
            // search_path empty.
            return runCmd("psql", "-h localhost -p " + port + " -U " + setting("PgUser") + " -d " + database + " " + arguments, new Dictionary<string, string>
            {
                { "PGPASSWORD", setting("PgPassword") },
                { "PGOPTIONS", "-c search_path=" + getPgSchemaName(clinSysID) }
            });
        }

        //runs a command and returns its exit code with what it wrote
        static Tuple<int, string> runCmd(string fileName, string arguments, Dictionary<string, string> environment = null)
        {
            // Process.Start throws when the program cannot be found; callers are inside run, which
            // records that as a failure.
            var info = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var variable in environment ?? new Dictionary<string, string>())
            {
                info.EnvironmentVariables[variable.Key] = variable.Value;
            }
            using (Process process = Process.Start(info))
            {
                // Standard error is read in the background while standard output is read to its
                // end, so a child that fills one pipe cannot block waiting on the other. The
                // output is stdout followed by stderr, trimmed.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output.Trim());
            }
        }
    }
}
