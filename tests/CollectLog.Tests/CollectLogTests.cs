/*
 * Runs the CollectLog tool as a mono child process and drives its FrmProgress dialog inside the
 * test process, then checks the zip archive each run leaves. CollectEnvironment is a class fixture
 * that xUnit builds once for all tests in CollectLogTests. It points Mono's registry and event log
 * at a temp root, writes install flags and product files, and deletes them in Dispose. Because
 * tests share that state, each test writes into its own NewFolder, and the cancel test removes the
 * extra logs it adds. Silent runs are judged by exit code, stdout and archive entries; dialog runs
 * by DialogResult, with a timer that acts on open forms.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Ionic.Zip;
using Microsoft.Win32;
using SC.Client.Tools.CollectLog;
using Xunit;

namespace CollectLog.Tests
{
    /// <summary>
    /// Sets up, for the whole run, Mono's file registry and file event log in a temp folder and
    /// the communicator's and one product's files under CommonApplicationData (/usr/share).
    /// </summary>
    public class CollectEnvironment : IDisposable
    {
        public const string EventMessage = "collect, \"test\"\nentry";

        /// <summary>
        /// The GUID name keeps each run's registry, event log, output folders and child temp
        /// folders in a root of its own.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "collectlog-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string ProgramData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        public CollectEnvironment()
        {
            // Set before the first registry or EventLog access. The ProcessStartInfo in
            // RunCollectLog copies this environment, so the mono child sees the same registry and
            // event log.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(this.Root, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(this.Root, "eventlog"));
            // Lets Mono resolve Windows-style backslash paths and case-mismatched names on a
            // case-sensitive file system.
            Environment.SetEnvironmentVariable("MONO_IOMAP", "all");

            // Registering a source on System as well creates that log with no entries, so its
            // export should be the CSV header alone.
            EventLog.CreateEventSource("CollectLogTests", "Application");
            EventLog.CreateEventSource("CollectLogTestsSystem", "System");
            EventLog.WriteEntry("CollectLogTests", EventMessage);

            // On a 64-bit OS the flags go under Wow6432Node, the 32-bit registry view. The flag
            // names match AlertProducts: MBAM and CbRansomware are set to 1 and MBAE to 0, so the
            // archive should have no MBAE folder.
            string flags = Environment.Is64BitOperatingSystem ? @"SOFTWARE\Wow6432Node\Draberia' Managed Client" : @"SOFTWARE\Draberia' Managed Client";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(flags))
            {
                key.SetValue("MBAM", 1);
                key.SetValue("MBAE", 0);
                key.SetValue("CbRansomware", 1);
            }

            // Each file's content is its own relative path, so a test can compare an archive entry
            // with that string.
            this.WriteFile(@"sccomm\settings.xml");
            this.WriteFile(@"sccomm\logs\comm.txt");
            this.WriteFile(@"sccomm\logs\trace.log");
            this.WriteFile(@"Draberia\Draberia' Anti-Malware\Logs\scan.xml");
            this.WriteFile(@"Draberia\MB3Service\config\settings.json");
            this.WriteFile(@"Draberia\MB3Service\logs\service.log");
        }

        public void WriteFile(string relativePath)
        {
            // Turns the Windows-style relative path into a native one before combining it under
            // ProgramData.
            string path = Path.Combine(this.ProgramData, relativePath.Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, relativePath);
        }

        public string NewFolder()
        {
            // A fresh folder per test lets the test expect exactly one file in it, the archive.
            return Directory.CreateDirectory(Path.Combine(this.Root, Guid.NewGuid().ToString("N"))).FullName;
        }

        public void Dispose()
        {
            // Deletes the product trees recursively, including files a failed test left behind.
            Directory.Delete(Path.Combine(this.ProgramData, "sccomm"), true);
            Directory.Delete(Path.Combine(this.ProgramData, "Draberia"), true);
            Directory.Delete(this.Root, true);
        }
    }

    public class CollectLogTests : IClassFixture<CollectEnvironment>
    {
        const string ArchiveName = "PELMEZA_Client_Diagnosis_Info_test.zip";

        readonly CollectEnvironment environment;

        public CollectLogTests(CollectEnvironment environment)
        {
            this.environment = environment;
        }

        int RunCollectLog(string arguments, out string output)
        {
            // Runs the assembly that holds FrmProgress under mono. The path is quoted; the
            // arguments are appended as given.
            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", typeof(FrmProgress).Assembly.Location, arguments))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // Temp folders go under the test's root, where a test can check that none is left.
            start.EnvironmentVariables["TMPDIR"] = this.environment.Root;
            using (Process process = Process.Start(start))
            {
                // Reads stdout to the end before WaitForExit so a full pipe cannot block the
                // child.
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        static ZipFile OpenArchive(string folder)
        {
            // Single throws unless exactly one matching archive is in the folder.
            return ZipFile.Read(Directory.GetFiles(folder, "PELMEZA_Client_Diagnosis_Info_*.zip").Single());
        }

        static string ReadEntry(ZipFile zip, string name)
        {
            using (var stream = new MemoryStream())
            {
                // The indexer returns null for an absent entry, so the tests check absence with
                // Assert.Null on zip[name] instead of calling this method.
                zip[name].Extract(stream);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        [Fact]
        public void SilentCollectionWritesTheArchive()
        {
            string folder = this.environment.NewFolder();
            string output;

            // The only argument is the quoted output folder, and exit code 0 is expected.
            Assert.Equal(0, this.RunCollectLog(string.Format("\"{0}\"", folder), out output));

            string name = Path.GetFileName(Directory.GetFiles(folder).Single());
            // The name is year, month, day and a six-digit time, each separated by an underscore.
            Assert.Matches(@"^PELMEZA_Client_Diagnosis_Info_\d{4}_\d{2}_\d{2}_\d{6}\.zip$", name);
            using (ZipFile zip = OpenArchive(folder))
            {
                // The entry is traced from EventMessage: it is quoted as a field, the comma
                // becomes a space, the quotes become "", and the newline becomes |.
                Assert.Contains("\"collect  \"\"test\"\"|entry\"", ReadEntry(zip, "Events/Application.csv"));
                Assert.StartsWith("TimeGenerated, Type, EventId, Machine, Source, Message", ReadEntry(zip, "Events/System.csv"));
                Assert.Equal(@"sccomm\settings.xml", ReadEntry(zip, "sccomm/settings.xml"));
                Assert.Equal(@"sccomm\logs\comm.txt", ReadEntry(zip, "sccomm/logs/comm.txt"));
                // The .txt log is expected in the archive, but trace.log from the same folder is
                // not.
                Assert.Null(zip["sccomm/logs/trace.log"]);
                Assert.NotNull(zip["MBAM/Logs/scan.xml"]);
                // The CbRansomware folder should hold service.log from the service's logs folder,
                // but not settings.json from its config folder.
                Assert.NotNull(zip["CbRansomware/logs/service.log"]);
                Assert.Null(zip["CbRansomware/logs/settings.json"]);
                Assert.DoesNotContain(zip.EntryFileNames, e => e.StartsWith("MBAE"));
                Assert.Contains("Beginning client log processing", ReadEntry(zip, "CollectLog.log"));
            }
        }

        [Fact]
        public void SilentCollectionIntoMissingFolderFails()
        {
            string output;

            // With a missing target folder, the run is expected to exit with 1 and print the error
            // to stdout. Since TMPDIR is Root, no ccltmp temp folder may remain there.
            Assert.Equal(1, this.RunCollectLog(string.Format("\"{0}\"", Path.Combine(this.environment.Root, "missing")), out output));
            Assert.StartsWith("Error in collecting client logs", output);
            Assert.Empty(Directory.GetDirectories(this.environment.Root, "ccltmp*"));
        }

        [Fact]
        public void CollectDumpAddsDumpsOfRunningProductProcesses()
        {
            string folder = this.environment.NewFolder();
            string sccomm = Path.Combine(folder, "sccomm");
            // A copy of sleep named sccomm gives the tool a running process with that name. The
            // argument 60 keeps it alive through the collection, and the finally block kills it.
            File.Copy("/bin/sleep", sccomm);
            string output;
            int id;

            using (Process process = Process.Start(sccomm, "60"))
            {
                id = process.Id;
                try
                {
                    Assert.Equal(0, this.RunCollectLog(string.Format("\"{0}\" collectDump", folder), out output));
                }
                finally
                {
                    process.Kill();
                }
            }

            using (ZipFile zip = OpenArchive(folder))
            {
                // Minidump files begin with the MDMP signature. The entry name joins the folder
                // name, the process name and the process id.
                Assert.StartsWith("MDMP", ReadEntry(zip, string.Format("sccomm/minidumps/sccomm.sccomm.{0}.dmp", id)));
            }
        }

        [Fact]
        public void ProgressDialogClosesWithOkAfterWritingTheArchive()
        {
            string folder = this.environment.NewFolder();

            using (var form = new FrmProgress(folder, false, ArchiveName))
            {
                Assert.Equal(DialogResult.OK, form.ShowDialog());
            }

            Assert.True(File.Exists(Path.Combine(folder, ArchiveName)));
        }

        [Fact]
        public void ProgressDialogShowsAFailedArchiveAndClosesWithCancel()
        {
            string folder = this.environment.NewFolder();
            // A folder of the archive's name stops the move of the archive.
            Directory.CreateDirectory(Path.Combine(folder, ArchiveName));
            string shown = null;

            using (var form = new FrmProgress(folder, false, ArchiveName))
            using (var timer = new Timer { Interval = 50 })
            {
                // Closes the error box, the one other form that is open.
                timer.Tick += (sender, e) =>
                {
                    // The error box is taken to be any open form other than the progress form; its
                    // title is recorded before it is closed.
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                    if (box != null)
                    {
                        shown = box.Text;
                        box.Close();
                    }
                };
                timer.Start();

                Assert.Equal(DialogResult.Cancel, form.ShowDialog());
            }

            Assert.Equal("Draberia' Managed Client", shown);
        }

        [Fact]
        public void CancelStopsTheWorkerAndLeavesNoArchive()
        {
            string folder = this.environment.NewFolder();
            // Takes a snapshot of the existing temp folders, because the in-process dialog uses
            // this process's temp path, not Root.
            string[] tempFolders = Directory.GetDirectories(Path.GetTempPath(), "ccltmp*");
            // A thousand extra logs make the copy step last long enough for the timer to see it.
            for (int i = 0; i < 1000; i++)
            {
                this.environment.WriteFile(string.Format(@"sccomm\logs\cancel{0}.txt", i));
            }

            try
            {
                using (var form = new FrmProgress(folder, false, ArchiveName))
                using (var timer = new Timer { Interval = 50 })
                {
                    // Cancels once the worker is copying the communicator's logs.
                    timer.Tick += (sender, e) =>
                    {
                        // Stopping the timer first makes the cancel click happen only once.
                        if (form.Controls["lblInfo"].Text.StartsWith("Copying file"))
                        {
                            timer.Stop();
                            ((Button)form.Controls["btnCancel"]).PerformClick();
                        }
                    };
                    timer.Start();

                    Assert.Equal(DialogResult.Cancel, form.ShowDialog());
                }

                // The aborted worker deletes its temp folder on its own thread.
                Func<string[]> newTempFolders = () => Directory.GetDirectories(Path.GetTempPath(), "ccltmp*").Except(tempFolders).ToArray();
                var waited = Stopwatch.StartNew();
                // Polls every 100 ms for up to 10 seconds for the worker's cleanup.
                while (newTempFolders().Any() && waited.Elapsed.TotalSeconds < 10)
                {
                    System.Threading.Thread.Sleep(100);
                }

                Assert.Empty(newTempFolders());
                Assert.Empty(Directory.GetFiles(folder));
            }
            finally
            {
                // Removes the extra logs so they don't show up in archives made by later tests of
                // the shared fixture.
                foreach (string file in Directory.GetFiles(Path.Combine(this.environment.ProgramData, "sccomm", "logs"), "cancel*.txt"))
                {
                    File.Delete(file);
                }
            }
        }
    }
}
