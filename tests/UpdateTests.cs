/*
 * Runs EvvoTo.exe through the practice script under the repository's stubs folder, then checks its
 * log file, the rows the release SQL left in each schema, and the service, firewall and report
 * files written under /tmp/evvoto-machine. Other tests call Common's public members directly
 * against the same machine. Every test shares one machine folder and one log file, so parallel
 * runs are disabled. Start and Run delete the log before each run so that a test never reads a
 * previous run's log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;
using static CalneLia_Common.Common;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvvoTo.Tests
{
    //runs of EvvoTo.exe on the stand-in practice machine of stubs/practice, then the rules under them
    public class UpdateTests
    {
        /// <summary>
        /// Four levels above the test output folder, which is taken to be the repository root.
        /// </summary>
        static readonly string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        static readonly string machine = "/tmp/evvoto-machine";
        static readonly string exeFolder = Path.Combine(root, "src/bin/Debug/net48/");
        static readonly string logFile = exeFolder + "CalneLia.log";

        static UpdateTests()
        {
            //members called here use the same stand-ins as EvvoTo.exe
            Environment.SetEnvironmentVariable("PATH", root + "/stubs:" + Environment.GetEnvironmentVariable("PATH"));
            // Common.setting reads the registry, so this points Mono's registry at the machine
            // folder where the practice script writes the settings.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", machine + "/registry");
        }

        //brings the practice machine up for the id and starts EvvoTo.exe on it with the switches
        static Process Start(int id, string switches = "", string updateServer = null)
        {
            File.Delete(logFile);
            var info = new ProcessStartInfo(root + "/stubs/practice", id + " " + switches) { UseShellExecute = false };
            // UPDATE_SERVER is set only when a test wants a different update server; otherwise the
            // practice script's own value is used.
            if (updateServer != null) info.EnvironmentVariables["UPDATE_SERVER"] = updateServer;
            return Process.Start(info);
        }

        static void Up()
        {
            // Prepares the machine for system 27 without running EvvoTo.exe, for tests that call
            // Common's members directly.
            using (Process practice = Process.Start(root + "/stubs/practice", "27 up"))
            {
                practice.WaitForExit();
            }
        }

        static string Run(int id, string switches = "")
        {
            using (Process process = Start(id, switches))
            {
                // Fails the test if EvvoTo.exe is still running after three minutes.
                Assert.True(process.WaitForExit(180 * 1000), "EvvoTo.exe did not end");
            }
            return File.ReadAllText(logFile);
        }

        static string WaitForLog(string text)
        {
            // Polls every 500 ms, up to 240 times (about two minutes), then reads the log whether
            // or not the text appeared, so the caller's assertions report the miss.
            for (int i = 0; i < 240 && !(File.Exists(logFile) && File.ReadAllText(logFile).Contains(text)); i++) Thread.Sleep(500);
            return File.ReadAllText(logFile);
        }

        static void Stop(Process process)
        {
            // Kills every process whose command line contains EvvoTo.exe, since the process that
            // was started is the practice script and not the exe itself.
            Process.Start("pkill", "-f EvvoTo.exe").WaitForExit();
            process.WaitForExit();
        }

        //the rows that the release's SQL files put in the schema, as "release system, ..."
        static string Updates(string schema, int port = 5432)
        {
            // A host starting with a slash makes psql connect through the Unix socket in that
            // folder; -A -t gives one row per line, and the lines are joined with ", ".
            var info = new ProcessStartInfo("psql", "-h " + machine + " -p " + port + " -U postgres -d qms -A -t -c \"select release || ' ' || system from " + schema + ".qms_update\"") { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process psql = Process.Start(info))
            {
                return psql.StandardOutput.ReadToEnd().Trim().Replace("\n", ", ");
            }
        }

        static string Machine(string file) => File.ReadAllText(Path.Combine(machine, file));

        [Fact]
        public void EmisPracticeIsUpdatedAndReported()
        {
            string log = Run(27);

            Assert.Contains("Overall result = SUCCESS", log);
            // The regulator service has to be stopped before the database service.
            Assert.True(log.IndexOf("sc stop: EvmeriaRegulator is STOPPED") < log.IndexOf("sc stop: postgresql is STOPPED"));
            Assert.Equal("live ALL, live EMIS", Updates("emis"));
            Assert.All(new[] { "EvmeriaRegulator", "EvmeriaDataCollection", "EvmeriaGuardian" }, service => Assert.Equal("RUNNING", Machine("services/" + service).Trim()));
            Assert.Contains("localport=5432", Machine("firewall.rules"));
            string report = Machine("reports").Trim();
            // Exactly one delivery report must have been posted during the run.
            Assert.Single(report.Split('\n'));
            Assert.Contains("natCode=A81001&clinSysID=27&", report);
            Assert.EndsWith("&result=true", report);
        }

        [Fact]
        public void TppPracticeRunsTheTppFiles()
        {
            Assert.Contains("Overall result = SUCCESS", Run(22));
            Assert.Equal("live ALL, live TPP", Updates("tpp"));
        }

        [Fact]
        public void InpsPracticeRunsTheInpsFilesOnPort5440()
        {
            Assert.Contains("Overall result = SUCCESS", Run(28));
            Assert.Equal("live ALL, live INPS", Updates("inps", 5440));
            Assert.Contains("localport=5440", Machine("firewall.rules"));
        }

        [Fact]
        public void PghbaConfLetsTheRoleInFromEachAddressOnce()
        {
            Run(27);
            var ips = getMachineIPList().Item1;
            // A second pass over the same addresses after a full run must add nothing, and every
            // rule must appear exactly once in the file.
            var again = updatePghbaConf(ips, "emis");

            Assert.NotEmpty(ips);
            Assert.All(again, entry => Assert.StartsWith("Already in pg_hba.conf", entry.MessageStr));
            var lines = File.ReadAllLines(machine + "/pgdata/pg_hba.conf");
            Assert.All(ips, ip => Assert.Single(lines, "host all emis " + ip + "/32 md5"));
        }

        [Fact]
        public void QaTeamRunsTheQaRelease()
        {
            Assert.Contains("Overall result = SUCCESS", Run(27, "qateam"));
            Assert.Equal("qa ALL, qa EMIS", Updates("emis"));
        }

        [Fact]
        public void ShowUiKeepsTheWindowOpenAfterTheUpdate()
        {
            using (Process process = Start(27, "showui"))
            {
                // With showui the exe keeps running after the update, so the test waits for the
                // result in the log rather than for the process to exit.
                Assert.Contains("Overall result = SUCCESS", WaitForLog("Overall result"));
                Thread.Sleep(2000);
                Assert.False(process.HasExited);
                Stop(process);
            }
        }

        [Fact]
        public void UnsupportedClinicalSystemIsReportedAsFailed()
        {
            string log = Run(5);

            Assert.Contains("ClinSysID 5 is unknown", log);
            Assert.Contains("ERROR: System is unknown - cannot run the IM1 QMS update", log);
            Assert.Contains("Overall result = FAILED", log);
            Assert.Matches("clinSysID=5&.*&result=false", Machine("reports"));
        }

        [Fact]
        public void FailedFirstStepIsMarkedAndListed()
        {
            Up();
            // Deletes the NatCode value from the registry file and runs the exe directly, without
            // the practice script, so the very first step fails.
            string values = machine + "/registry/LocalMachine/software/evmeria/values.xml";
            File.WriteAllLines(values, File.ReadAllLines(values).Where(line => !line.Contains("NatCode")));
            File.Delete(logFile);
            var info = new ProcessStartInfo("xvfb-run", "-a mono " + exeFolder + "EvvoTo.exe") { UseShellExecute = false };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process.Start(info).WaitForExit();

            string log = File.ReadAllText(logFile);
            Assert.Contains("getNatCode: ***FAILED***", log);
            // The failure must appear both where it happened and again in the list that follows
            // "ERRORS listed above".
            Assert.Contains("getNatCode: ***FAILED***", log.Substring(log.IndexOf("ERRORS listed above")));
        }

        [Fact]
        public void MissingConfigStopsNothing()
        {
            // Nothing is served at this address, so loading the config fails, and no service may
            // be stopped because of it.
            using (Process process = Start(27, "", "http://127.0.0.1:18080/nowhere/"))
            {
                string log = WaitForLog("No root elements were found in the config");
                Stop(process);

                Assert.Contains("No root elements were found in the config", log);
                Assert.DoesNotContain("sc stop", log);
                Assert.Equal("RUNNING", Machine("services/EvmeriaRegulator").Trim());
            }
        }

        [Fact]
        public void VersionMissingFromTheConfigIsAnError()
        {
            string server = Path.Combine(Path.GetTempPath(), "evvoto-old-config");
            Directory.CreateDirectory(server + "/EvvoTo");
            File.WriteAllText(server + "/EvvoTo/QMS.xml", "<QMS><Release type=\"live\" version=\"0.9.0.0\" webReference=\"IMKeyDelivery.asmx\" /></QMS>");

            using (Process process = Start(27, "", new Uri(server).AbsoluteUri + "/"))
            {
                string log = WaitForLog("Could not check version");
                Stop(process);

                Assert.Contains("No release for version 1.0.0.0 in the config", log);
                Assert.Contains("ERROR: Could not check version", log);
            }
        }

        [Fact]
        public void ConfigGivesThisVersionsOrTheQaRelease()
        {
            var config = XDocument.Parse("<QMS><Release type=\"live\" version=\"1.0.0.0\" /><Release type=\"qa\" version=\"1.0.0.1\" /></QMS>");
            Assert.Equal("live", checkVersion("1.0.0.0", config, false).Item1);
            // In QA mode the qa release is chosen even though the version passed in matches the
            // live release.
            Assert.Equal("qa", checkVersion("1.0.0.0", config, true).Item1);

            // A null release type matches no release.
            var webReference = getWebReference(config, null);
            Assert.Equal("UNKNOWN", webReference.Item1);
            Assert.False(webReference.Item2.Single().Success);
        }

        [Fact]
        public void StopServiceFailsForAServiceThatIsNotInstalled()
        {
            var log = StopService("NoSuchService", 3, 5000);

            // A service that cannot be queried ends after the first try with one failed entry.
            Assert.False(log.Single().Success);
            Assert.Contains("1060", log.Single().MessageStr);
        }

        [Fact]
        public void RunDownloadedPGSQLFilesReportsAFailedFile()
        {
            Up();
            // Common's download folder is QMS beside the running assembly, so in this test process
            // it is under the test output folder.
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QMS/bad/ALL/01_bad.sql");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "SELECT * FROM no_such_table;");

            var log = runDownloadedPGSQLFiles(XDocument.Parse("<QMS><Release type=\"bad\"><File system=\"ALL\">bad/ALL/01_bad.sql</File></Release></QMS>"), "bad", "EMIS", 27, false, 5432);

            // One failed entry is expected, with psql's output in the message because the file
            // failed.
            Assert.False(log.Single().Success);
            Assert.Contains("no_such_table", log.Single().MessageStr);
        }

        [Fact]
        public void IMKeyDeliverySuccessFailsWhenTheWebServiceIsUnreachable()
        {
            // The connection failure is an exception that run catches, giving false and a single
            // failed entry.
            var delivered = IMKeyDeliverySuccess("A81001", 27, "1.0.0.0", "message", true, "http://127.0.0.1:1/IMKeyDelivery.asmx");

            Assert.False(delivered.Item1);
            Assert.False(delivered.Item2.Single().Success);
        }
    }
}
