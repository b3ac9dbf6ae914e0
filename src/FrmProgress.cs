/*
 * Collects diagnostic data into one zip archive while a modal, topmost dialog shows progress. On
 * load the form checks for the destination folder or creates it, then starts a worker thread on
 * ProcessClientInformation. That method makes a random temp folder, adds per-product subfolders
 * based on registry install flags, and exports 48 hours of Application and System events to CSV.
 * It then optionally writes mini dumps of running product processes, copies product data and log
 * files, writes the accumulated activity log and zips everything. The worker touches the UI only
 * through UpdateInfo, UpdateProcess and SetResult, which marshal to the form thread with Invoke.
 * Cancel aborts the worker, and the abort passes up through the catch blocks that rethrow
 * ThreadAbortException, so the temp folder gets deleted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Ionic.Zip;
using Microsoft.Win32;
using SC.Client.SCComm;
using SC.Common;

namespace SC.Client.Tools.CollectLog
{
    /// <summary>
    /// Modal progress dialog. A worker thread gathers event logs, product files and optional dumps
    /// into a temp folder, zips them into the chosen folder and closes with OK. If the user
    /// declines the folder or cancels, or the collection fails, it closes with Cancel.
    /// </summary>
    public class FrmProgress : Form
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName,
            string lpWindowName);

        /// <summary>
        /// The Win32 value -1 given as hWndInsertAfter to SetWindowPos places the window above all
        /// non-topmost windows.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        /// <summary>
        /// Combined in FrmProgress_Load so that SetWindowPos changes only the z-order and shows the
        /// window, leaving its size and position alone.
        /// </summary>
        private const uint SWP_SHOWWINDOW = 0x0040;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
    int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// Signatures match UpdateInfo, UpdateProcess and SetResult, so each of them can pass
        /// itself to Invoke when called off the form thread.
        /// </summary>
        private delegate void SetTitleCallback(string value);
        private delegate void SetValueCallback(Double value);
        private delegate void SetResultCallback(DialogResult value);

        /// <summary>
        /// Worker running ProcessClientInformation, started at the end of FrmProgress_Load and
        /// aborted by the Cancel button.
        /// </summary>
        private Thread thread;
        #region Designer Settings
        private IContainer components;
        private ProgressBar progressBar;
        private Label lblInfo;
        private Button btnCancel;
        #endregion

        /// <summary>
        /// The client's registry key, which holds the install flags. Also the caption of the
        /// message boxes.
        /// </summary>
        const string managedClientRegistryKey = "Draberia' Managed Client";
        /// <summary>
        /// Stores a StringBuilder object for logging activity
        /// </summary>
        StringBuilder logBuilder = new StringBuilder();

        /// <summary>
        /// Filled in the constructor with every AlertProducts value set to true when dumps are
        /// requested, otherwise left empty. ProcessClientInformation keeps only the true entries,
        /// so an empty dictionary means no dump phase.
        /// </summary>
        Dictionary<AlertProducts, bool> miniDumpsToCollect = new Dictionary<AlertProducts, bool>();

        /// <summary>
        /// The machine-wide application data folder, which is the base of the product data paths
        /// built in GetProductFilesToExport.
        /// </summary>
        readonly string programDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        /// <summary>
        /// Archive file name, taken from the constructor's clientLog argument; Zip joins it to
        /// zipFilePath.
        /// </summary>
        string zipFileName = string.Empty;
        string zipFilePath = string.Empty;

        /// <summary>
        /// zipFilePath is the folder that receives the archive, and clientLog becomes the archive's
        /// file name rather than its content. collectDumpFiles decides whether every product is
        /// queued for mini dumps.
        /// </summary>
        public FrmProgress(string zipFilePath, bool collectDumpFiles, string clientLog)
        {
            this.InitializeComponent();

            this.zipFilePath = zipFilePath;

            if (collectDumpFiles)
            {
                foreach (AlertProducts prod in Enum.GetValues(typeof(AlertProducts)))
                {
                    this.miniDumpsToCollect.Add(prod, true);
                }
            }

            this.zipFileName = clientLog;
            this.logBuilder = new StringBuilder();
        }

        /// <summary>
        /// The button's designer DialogResult is also Cancel. Aborting raises ThreadAbortException
        /// in the worker, whose handler in ProcessClientInformation removes the temp folder.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.lblInfo.Text = "Cancelling, please wait...";
            this.thread.Abort();
            this.DialogResult = DialogResult.Cancel;
        }

        /// <summary>
        /// Runs before the dialog appears. Setting DialogResult here and returning closes the modal
        /// dialog before any worker starts, so a missing folder that is declined or cannot be
        /// created yields Cancel without collecting anything.
        /// </summary>
        private void FrmProgress_Load(object sender, EventArgs e)
        {
            // Reasserts topmost z-order through Win32 once the handle exists, in addition to the
            // designer's TopMost setting.
            SetWindowPos(this.Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_SHOWWINDOW | SWP_NOSIZE | SWP_NOMOVE);

            if (!Directory.Exists(this.zipFilePath))
            {
                // A YesNo box can only return Yes or No, so these two cases cover every answer.
                switch (MessageBox.Show(this, string.Format("Unable to locate the path {0}, would you like to create it?", this.zipFilePath), managedClientRegistryKey, MessageBoxButtons.YesNo, MessageBoxIcon.Warning))
                {
                    case DialogResult.Yes:
                        try
                        {
                            Directory.CreateDirectory(this.zipFilePath);
                        }
                        catch
                        {
                            MessageBox.Show(this, "Unable to create path, it may be inaccessible or you do not have access to it", managedClientRegistryKey
                                , MessageBoxButtons.OK, MessageBoxIcon.Error);
                            this.DialogResult = DialogResult.Cancel;
                            return;
                        }
                        break;
                    case DialogResult.No:
                        this.DialogResult = DialogResult.Cancel;
                        return;
                }
            }

            // A new Thread is a foreground thread by default, so it keeps running until it
            // finishes or is aborted.
            this.thread = new Thread(new ThreadStart(this.ProcessClientInformation));
            this.thread.Start();
        }

        /// <summary>
        /// Maps a product to the process names, without extension, that Process.GetProcessesByName
        /// expects. A product with no case returns an empty array, so CreateMiniDumps writes no
        /// dumps for it.
        /// </summary>
        private string[] AlertProductProcessName(AlertProducts product)
        {
            this.Log(string.Format("Get process names for {0}", product), false);
            var lst = new List<string>();

            switch (product)
            {
                case AlertProducts.MBAM:
                    lst.Add("mbamgui");
                    lst.Add("mbamscheduler");
                    lst.Add("mbamservice");
                    break;
                case AlertProducts.MBAE:
                    lst.Add("mbae");
                    lst.Add("mbae64");
                    lst.Add("mbae-svc");
                    break;
                case AlertProducts.CbRansomware:
                    lst.Add("mbarw");
                    lst.Add("mb3service");
                    break;
                case AlertProducts.ClientCommunicator:
                    lst.Add("sccomm");
                    break;
            }

            return lst.ToArray();
        }
        /// <summary>
        /// Copis files from source directory to a destination directory
        /// </summary>
        private void CopyFiles(FileInfo[] sourceFiles, string destinationDirectory, string searchPattern = "*.*")
        {
            // searchPattern is only used in log text; the files were already filtered when
            // GetFilesToCopy built the array.
            try
            {
                // GetFilesToCopy returns an empty array for a missing folder or a failed listing,
                // so such sources end here after a logged notice.
                if (sourceFiles == null || !sourceFiles.Any())
                {
                    this.Log("No files to copy", true);
                    Thread.Sleep(500); // It was getting a bit too quick... give a little time for the message to update
                    return;
                }

                if (string.IsNullOrEmpty(destinationDirectory))
                {
                    this.Log("Destination directory is not supplied", true);
                    Thread.Sleep(500); // It was getting a bit too quick... give a little time for the message to update
                    return;
                }

                // Reports the first file's folder as the source; this holds for the whole array
                // because GetFilesToCopy lists a single folder without subfolders.
                this.Log(string.Format("Copying files \"{0}\" from \"{1}\" to \"{2}\"", searchPattern, sourceFiles[0].DirectoryName, destinationDirectory), true);

                if (!Directory.Exists(destinationDirectory))
                {
                    Directory.CreateDirectory(destinationDirectory);
                }

                var count = sourceFiles.Length;
                for (var i = 0; i < count; i++)
                {
                    // Progress is set before each copy, for example 4 files give 25%, 50%, 75% and
                    // 100%.
                    this.UpdateProcess(((double)(i + 1) / count));

                    var file = sourceFiles[i];
                    try
                    {
                        this.Log(string.Format("Copying file \"{0}\" to \"{1}\"", file.FullName, destinationDirectory), true);
                        // Overwrite is on because several tuples can target the same folder. For
                        // the MBAE product both the data root and the uninstall log go to the
                        // product folder, and a later file with the same name replaces an earlier
                        // one.
                        file.CopyTo(Path.Combine(destinationDirectory, file.Name), true);
                    }
                    catch (ThreadAbortException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        var filePath = file == null ? (ex.GetType() == typeof(IndexOutOfRangeException) ? "<Index out of range>" : "NULL") : file.FullName;
                        // A single failed file is only logged, and the loop goes on with the next
                        // one.
                        this.Log(string.Format("An error occurred while copying \"{0}\" to \"{1}\"", filePath, destinationDirectory), false);
                    }
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                this.Log(string.Format("An error occurred while copying files. {0}", ex), false);
            }

            this.Log(string.Format("Completed file copy \"{0}\" from \"{1}\" to \"{2}\"", searchPattern, sourceFiles[0].DirectoryName, destinationDirectory), true);
        }
        /// <summary>
        /// Creates directories for installed products
        /// </summary>
        private Dictionary<AlertProducts, string> CreateDirectoriesForInstalledProducts(string rootDirectory)
        {
            // AlertProducts.ClientCommunicator always gets an "sccomm" folder, and the other
            // products get a folder named after the enum value only when their registry flag is
            // true. The result drives both the dump and the file export phases; on an error,
            // folders already added are still returned.
            Dictionary<AlertProducts, string> directories = new Dictionary<AlertProducts, string>();
            try
            {
                this.Log(string.Format("Creating directories for installed products in {0}", rootDirectory), false);

                foreach (AlertProducts product in Enum.GetValues(typeof(AlertProducts)))
                {
                    string productDirectory = null;
                    if (product == AlertProducts.ClientCommunicator)
                    {
                        productDirectory = Path.Combine(rootDirectory, "sccomm");
                    }
                    else if (this.GetIsProductInstalled(product))
                    {
                        productDirectory = Path.Combine(rootDirectory, product.ToString());
                    }

                    if (productDirectory != null)
                    {
                        if (!Directory.Exists(productDirectory))
                        {
                            Directory.CreateDirectory(productDirectory);
                        }
                        directories.Add(product, productDirectory);
                    }
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                this.Log(string.Format("An error occurred while creating product directories. {0}", ex), false);
            }

            return directories;
        }

        /// <summary>
        /// Writes dump files of every running process of each requested product into a "minidumps"
        /// folder under that product's temp folder, or under the temp root for products not in
        /// installedProducts.
        /// </summary>
        private void CreateMiniDumps(DirectoryInfo tempDirectory, Dictionary<AlertProducts, bool> miniDumpsToCollect
            , Dictionary<AlertProducts, string> installedProducts)
        {
            // Each product gets an equal share of the bar, for example 4 products give 0.25 each.
            // The caller only gets here when the dictionary is not empty, so the count is never
            // zero.
            double processPercent = (1D / miniDumpsToCollect.Count);
            double complete = 0D;

            try
            {
                foreach (var product in miniDumpsToCollect.Keys)
                {
                    string productName = product == AlertProducts.ClientCommunicator ? "SCCOMM" : product.ToString();
                    this.UpdateInfo(string.Format("Creating mini dump for {0}", productName));

                    string localDirectory;
                    // A product without a folder still gets its dumps attempted, and they land in
                    // the temp root.
                    if (!installedProducts.Where(w => w.Key == product).Any())
                    {
                        this.UpdateInfo(string.Format("Dump file requested for {0}; the product is not flagged as installed,", product)
                            + " will attempt to collect the dumps any way");
                        localDirectory = tempDirectory.FullName;
                    }
                    else
                    {
                        localDirectory = installedProducts.Where(w => w.Key == product).First().Value;
                    }

                    // Number of process names for the product, used as the divisor in the progress
                    // step below.
                    double miniDumpPercent = this.AlertProductProcessName(product).Length;

                    foreach (string processName in this.AlertProductProcessName(product))
                    {
                        string productProcessName = product == AlertProducts.ClientCommunicator ? "sccomm" : product.ToString();
                        this.Log(string.Format("Collecting mini dump for {0} process: {1}", productProcessName, processName), false);

                        var destinationDirectory = Path.Combine(localDirectory, "minidumps");
                        if (!Directory.Exists(destinationDirectory))
                        {
                            Directory.CreateDirectory(destinationDirectory);
                        }

                        // Returns an empty array when no process with that name runs, so the inner
                        // loop then does nothing.
                        var processes = Process.GetProcessesByName(processName);
                        for (var i = 0; i < processes.Length; i++)
                        {
                            Process proc = processes[i];
                            try
                            {
                                // File names join product, process name and PID, for example
                                // "sccomm.sccomm.1234.dmp", so several instances of one process do
                                // not collide.
                                Utility.CreateMiniDump(proc, Path.Combine(destinationDirectory, string.Format("{0}.{1}.{2}.dmp", productProcessName, processName, proc.Id)));
                            }
                            catch (ThreadAbortException)
                            {
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // A failure on one process is logged and shown, and the remaining
                                // processes are still tried.
                                this.Log(string.Format("An error occurred while getting a mini dump for {0}. {1}", proc.ProcessName, ex), true);
                            }

                            // With 3 process names and a 0.25 share, the first instance adds
                            // (1/3)*0.25 and the second adds (2/3)*0.25. UpdateProcess clamps
                            // anything above 1.
                            complete += ((i + 1) / miniDumpPercent) * processPercent;
                            this.UpdateProcess(complete);
                        }

                    }
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                this.Log(string.Format("An error occurred while creating mini dumps. {0}", ex), false);
            }
        }

        /// <summary>
        /// Exports Event logs from the past x hours
        /// </summary>
        /// <param name="destinationDirectory">Folder the exported logs are written to</param>
        /// <param name="timeSpan">How far back to export</param>
        private void ExportEventLogs(string destinationDirectory, TimeSpan timeSpan)
        {
            // Each log gets its own EventLog instance and its own CSV, Application first and then
            // System. An error in one is logged inside the inner overload, so the other is still
            // exported.
            this.Log(string.Format("Exporting event logs for the past {0} hours", timeSpan.TotalHours), true);

            using (EventLog log = new EventLog("Application"))
            {
                this.ExportEventLogs(destinationDirectory, log, timeSpan);
                log.Close();
            }

            using (EventLog log = new EventLog("System"))
            {
                this.ExportEventLogs(destinationDirectory, log, timeSpan);
                log.Close();
            }

            this.Log("Exporting event logs complete", true);
        }

        /// <summary>
        /// Exports Event logs from the past x hours
        /// </summary>
        private void ExportEventLogs(string outputFolder, EventLog evtLog, TimeSpan timeSpan)
        {
            try
            {
                // "." is the local machine.
                evtLog.MachineName = ".";

                // TimeGenerated is in local time, so the threshold is computed from DateTime.Now
                // as well.
                DateTime threshold = DateTime.Now - timeSpan;

                // Reads every entry of the log and keeps those at or after the threshold, newest
                // first.
                var entries = (from e in evtLog.Entries.Cast<EventLogEntry>()
                               where e.TimeGenerated >= threshold
                               orderby e.TimeGenerated descending
                               select e).ToList();

                var directory = Path.Combine(outputFolder, "Events");
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Creates or overwrites Events\<log name>.csv, for example Events\Application.csv.
                using (StreamWriter sw = File.CreateText(Path.Combine(directory, string.Format("{0}.csv", evtLog.Log))))
                {
                    sw.WriteLine("TimeGenerated, Type, EventId, Machine, Source, Message");

                    double count = entries.Count;
                    double step = 0;

                    this.Log(string.Format("Exporting {0} log", evtLog.LogDisplayName), true);
                    this.Log(string.Format("Found a total of {0} entries", count), false);

                    foreach (var item in entries)
                    {
                        // Keeps each entry on one CSV row: quotes are doubled, commas become
                        // spaces and line breaks become '|', so "a,b\r\nc" is written as "a b||c".
                        // Only the message column is quoted.
                        var message = (item.Message ?? "").Replace("\"", "\"\"").Replace(",", " ").Replace("\r", "|").Replace("\n", "|");
                        sw.WriteLine(string.Format("{0}, {1}, {2}, {3}, {4}, \"{5}\"", item.TimeGenerated, item.EntryType, item.InstanceId, item.MachineName,
                            item.Source, message));

                        // Fraction of entries written, for example entry 50 of 200 gives 0.25. An
                        // empty log never enters the loop, so there is no division by zero.
                        double pos = (++step) / count;
                        this.UpdateProcess(pos);
                    }

                    sw.Close();
                }
                this.Log(string.Format("Completed processing {0} Logs", evtLog.LogDisplayName), true);
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                this.Log(string.Format("An error occurred while exporting the {0} Logs. {1}", evtLog.LogDisplayName, ex), false);
            }
        }

        /// <summary>
        /// Gets a list of files from a directory
        /// </summary>
        private FileInfo[] GetFilesToCopy(string sourceDirectory, string searchPattern = "*.*")
        {
            // Empty by default, so a missing folder or a failed listing still gives callers a
            // non-null, empty array.
            var files = new FileInfo[0];

            try
            {

                this.Log(string.Format("Getting files to copy from {0} with pattern {1}", sourceDirectory, searchPattern), false);

                if (Directory.Exists(sourceDirectory))
                {
                    DirectoryInfo info = new DirectoryInfo(sourceDirectory);
                    // Subfolders such as Logs are not searched here; GetProductFilesToExport
                    // requests them with separate calls.
                    files = info.GetFiles(searchPattern, SearchOption.TopDirectoryOnly);
                }
                else
                {
                    this.Log(string.Format("Cannot get files from {0}, the directory does not exist", sourceDirectory), true);
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                this.Log(string.Format("An error occurred while getting files to copy. {0}", ex), false);
            }

            return files;
        }
        /// <summary>
        /// Checks to see If a product is installed
        /// </summary>
        private bool GetIsProductInstalled(AlertProducts product)
        {
            // A missing registry value means not installed.
            this.Log(string.Format("Chcecking if {0} is installed", product), false);
            bool isProductInstalled = false;

            object value = this.GetRegistryValue(managedClientRegistryKey, product.ToString());
            if (value != null)
            {
                // Convert.ToBoolean accepts "True"/"False" strings and numbers, where any nonzero
                // number is true. Other strings throw FormatException, which
                // CreateDirectoriesForInstalledProducts catches and logs.
                isProductInstalled = Convert.ToBoolean(value);
            }
            return isProductInstalled;
        }
        /// <summary>
        /// Gets a value from the registry
        /// </summary>
        private object GetRegistryValue(string keyName, string valueName)
        {
            // When Utility.Is32OS returns true this reads HKLM\SOFTWARE directly, otherwise the
            // Wow6432Node view. The default is null, so a missing key or value both come back as
            // null.
            return Registry.GetValue(Utility.Is32OS()
                ? string.Format(@"HKEY_LOCAL_MACHINE\SOFTWARE\{0}", keyName)
                : string.Format(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\{0}", keyName)
                    , valueName, null);
        }

        /// <summary>
        /// Gets a string path value from the registry
        /// </summary>
        private string GetProductInstallLocation(string productRegKeyName, string pathRegValueName)
        {
            // Returns an empty string when the value is absent. Directory.Exists("") is false, so
            // GetFilesToCopy then logs and returns an empty array.
            var path = string.Empty;
            object value = this.GetRegistryValue(productRegKeyName, pathRegValueName);
            if (value != null)
            {
                path = value.ToString();
            }
            return path;
        }


        /// <summary>
        /// Gets export information for a product
        /// </summary>
        private List<TupleNET35<string, FileInfo[]>> GetProductFilesToExport(AlertProducts product, string productTempDirectory)
        {
            // Each tuple pairs a destination folder (Item1) with the files to copy there (Item2).
            // ProcessClientInformation passes every pair to CopyFiles after all products are
            // listed.
            var returnValues = new List<TupleNET35<string, FileInfo[]>>();

            string sourceDirectory;

            switch (product)
            {
                case AlertProducts.MBAE:
                    sourceDirectory = Path.Combine(this.programDataDirectory, "Draberia Anti-Exploit");

                    returnValues.Add(new TupleNET35<string, FileInfo[]>(productTempDirectory, this.GetFilesToCopy(sourceDirectory, "*.*")));
                    returnValues.Add(new TupleNET35<string, FileInfo[]>(Path.Combine(productTempDirectory, "Logs"),
                        this.GetFilesToCopy(Path.Combine(sourceDirectory, "Logs"), "*.*")));
                    // From the install location read in the registry, only the uninstall log is
                    // taken.
                    returnValues.Add(new TupleNET35<string, FileInfo[]>(productTempDirectory, this.GetFilesToCopy(
                        this.GetProductInstallLocation("Draberia Anti-Exploit", "path")
                        , "mbae-uninstall.log")));

                    break;
                case AlertProducts.MBAM:
                    sourceDirectory = Path.Combine(this.programDataDirectory, @"Draberia\Draberia' Anti-Malware");

                    returnValues.Add(new TupleNET35<string, FileInfo[]>(productTempDirectory, this.GetFilesToCopy(sourceDirectory, "*.*")));
                    returnValues.Add(new TupleNET35<string, FileInfo[]>(Path.Combine(productTempDirectory, "Configuration"),
                        this.GetFilesToCopy(Path.Combine(sourceDirectory, "Configuration"), "*.*")));
                    returnValues.Add(new TupleNET35<string, FileInfo[]>(Path.Combine(productTempDirectory, "Logs"),
                        this.GetFilesToCopy(Path.Combine(sourceDirectory, "Logs"), "*.*")));

                    break;
                case AlertProducts.CbRansomware:
                    sourceDirectory = Path.Combine(this.programDataDirectory, @"Draberia\MB3Service");
                    // From config, only .json files are collected, into a "config" subfolder.
                    returnValues.Add(new TupleNET35<string, FileInfo[]>(Path.Combine(productTempDirectory, "config"),
                        this.GetFilesToCopy(Path.Combine(sourceDirectory, "config"), "*.json")));
                    returnValues.Add(new TupleNET35<string, FileInfo[]>(Path.Combine(productTempDirectory, "logs"),
                        this.GetFilesToCopy(Path.Combine(sourceDirectory, "logs"), "*.*")));
                    // Install-folder .json files go to a separate "ServiceConfiguration" subfolder
                    // so they cannot overwrite the config files above.
                    returnValues.Add(new TupleNET35<string, FileInfo[]>(Path.Combine(productTempDirectory, "ServiceConfiguration"), 
                        this.GetFilesToCopy(GetProductInstallLocation("Draberia Anti-Ransomware", "InstallPath"),"*.json")));
                    break;
                case AlertProducts.ClientCommunicator:
                    sourceDirectory = Path.Combine(this.programDataDirectory, "sccomm");
                    returnValues.Add(new TupleNET35<string, FileInfo[]>(productTempDirectory, this.GetFilesToCopy(sourceDirectory, "*.*")));
                    // The data root is copied whole, but only .txt files from its logs subfolder.
                    returnValues.Add(new TupleNET35<string, FileInfo[]>(Path.Combine(productTempDirectory, "logs"),
                        this.GetFilesToCopy(Path.Combine(sourceDirectory, "logs"), "*.txt")));
                    break;
                default:
                    // No tuples are added, so nothing is copied for this product.
                    this.UpdateInfo("Unrecognized product type selected");
                    break;
            }
            return returnValues;
        }
        /// <summary>
        /// Gets the temp directory
        /// </summary>
        /// <param name="create">Whether the directory is created on disk</param>
        private DirectoryInfo GetTempDirectory(bool create = true)
        {
            // Picks "ccltmp" plus a random number from 1 to 9998 (the upper bound of Next is
            // exclusive) and retries until the name is not taken. With create false the path is
            // returned without being made on disk.
            string path = null;
            string tempPath = Path.GetTempPath();

            this.Log("Creating temp directory", true);

            do
            {
                path = Path.Combine(tempPath, string.Concat("ccltmp", new Random().Next(1, 9999)));
            } while (Directory.Exists(path));

            if (create)
            {
                Directory.CreateDirectory(path);
            }
            return new DirectoryInfo(path);
        }

        /// <summary>
        /// Logs information to a StringBuilder
        /// </summary>
        private void Log(string message, bool updateUI = false)
        {
            // Each line is a timestamp, a tab and the message. The buffer is written to
            // CollectLog.log just before zipping, so later messages are not in that file.
            this.logBuilder.AppendLine(string.Format("{0}\t{1}", DateTime.Now, message));

            if (updateUI)
            {
                this.UpdateInfo(message);
            }
        }

        /// <summary>
        /// Order matters: folders first, because dumps and file export use them; the log file is
        /// written last so that it records every earlier step and ends up inside the archive.
        /// </summary>
        internal void ProcessClientInformation()
        {
            this.Log("Beginning client log processing", false);
            // Created outside the try, so a failure here is not covered by the cleanup handlers
            // below.
            var tempDirectory = this.GetTempDirectory(true);
            try
            {
                // Keeps only products flagged true; this local copy shadows the field.
                var miniDumpsToCollect = this.miniDumpsToCollect.Where(w => w.Value).ToDictionary(k => k.Key, v => v.Value);

                var installedProducts = this.CreateDirectoriesForInstalledProducts(tempDirectory.FullName);

                // Collect 48 hours of event logs
                this.ExportEventLogs(tempDirectory.FullName, new TimeSpan(48, 0, 0));


                if (miniDumpsToCollect.Any())
                {
                    // The bar goes back to zero before each phase, since every phase reports its
                    // own fraction from 0 to 1.
                    this.UpdateProcess(0);
                    this.UpdateInfo("Collecting mini dumps");
                    this.CreateMiniDumps(tempDirectory, miniDumpsToCollect, installedProducts);
                    this.UpdateInfo("Collection of mini dumps completed");
                }

                // Copy required log information out to temp folder
                this.UpdateProcess(0);

                var tupleList = new List<TupleNET35<string, FileInfo[]>>();
                foreach (var prods in installedProducts)
                {
                    tupleList.AddRange(this.GetProductFilesToExport(prods.Key, prods.Value));
                }

                foreach (var dir in tupleList)
                {
                    this.CopyFiles(dir.Item2, dir.Item1, "*.*");
                }

                this.UpdateProcess(0);
                // Written into the temp folder so that AddDirectory in Zip includes it in the
                // archive.
                using (StreamWriter outputFile = new StreamWriter(Path.Combine(tempDirectory.FullName, "CollectLog.log")))
                {
                    outputFile.Write(this.logBuilder.ToString());
                }
                // The archive is moved out before the temp folder is deleted recursively; OK is
                // set only after both succeed.
                this.Zip(tempDirectory.FullName);
                tempDirectory.Delete(true);
                this.SetResult(DialogResult.OK);
            }
            catch (ThreadAbortException)
            {
                // On cancel the partial temp folder is removed and no result is set here, because
                // btnCancel_Click already set Cancel.
                if (tempDirectory != null)
                {
                    if (tempDirectory.Exists)
                    {
                        tempDirectory.Delete(true);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed step, such as an archive that cannot be saved or moved, removes the temp
                // folder too. In silent mode the caller reports the error; the dialog shows it and
                // closes with Cancel.
                if (tempDirectory.Exists)
                {
                    tempDirectory.Delete(true);
                }
                if (!this.progressBar.InvokeRequired)
                {
                    throw;
                }
                this.Invoke(new MethodInvoker(() => MessageBox.Show(this, string.Format("Error in collecting client logs: {0}", ex.Message),
                    managedClientRegistryKey, MessageBoxButtons.OK, MessageBoxIcon.Error)));
                this.SetResult(DialogResult.Cancel);
            }
        }
        /// <summary>
        /// Update the text information on the progress window
        /// </summary>
        /// <param name="infoMessage">Text shown in the window</param>
        public void UpdateInfo(string infoMessage)
        {
            // The progress bar belongs to the form's thread, so its InvokeRequired tells whether
            // the caller is the worker. Invoke blocks the worker until the UI thread has run the
            // call.
            if (this.progressBar.InvokeRequired)
            {
                SetTitleCallback stc = new SetTitleCallback(this.UpdateInfo);
                this.Invoke(stc, new object[] { infoMessage });
            }
            else
            {
                this.lblInfo.Text = infoMessage;
            }
        }
        /// <summary>
        /// Closes the dialog with the result, on the form's thread
        /// </summary>
        public void SetResult(DialogResult result)
        {
            if (this.progressBar.InvokeRequired)
            {
                SetResultCallback src = new SetResultCallback(this.SetResult);
                this.Invoke(src, new object[] { result });
            }
            else
            {
                this.DialogResult = result;
            }
        }
        /// <summary>
        /// Updates the progress bar for the process
        /// </summary>
        /// <param name="pos">Progress as a fraction between 0 and 1</param>
        public void UpdateProcess(double pos)
        {
            // Converts a fraction to a percent, truncating and clamping: 0.256 gives 25, 1.3 gives
            // 100 and -0.2 gives 0.
            var value = (int)(pos * 100);
            if (value > 100)
            {
                value = 100;
            }
            else if (value < 0)
            {
                value = 0;
            }

            if (this.progressBar.InvokeRequired)
            {
                SetValueCallback svc = new SetValueCallback(this.UpdateProcess);
                // Passes the raw fraction, so the UI-thread call recomputes and clamps it again.
                this.Invoke(svc, new object[] { pos });
            }
            else
            {
                this.progressBar.Value = value;
            }
        }
        /// <summary>
        /// Compresses and saves out the zip file with all of the log information
        /// </summary>
        private void Zip(string tempDirectory)
        {
            this.UpdateInfo(GlobalStrings.CompressingClientInformationLogs_Message);
            this.UpdateProcess(0);

            // An existing archive with the same name in the destination folder is replaced.
            var destinationZip = Path.Combine(this.zipFilePath, this.zipFileName);
            if (File.Exists(destinationZip))
            {
                File.Delete(destinationZip);
            }

            // The archive is first saved inside the temp folder under the final name, then moved
            // to the destination.
            var outputZip = Path.Combine(tempDirectory, this.zipFileName);
            using (ZipFile zip = new ZipFile(outputZip))
            {
                zip.AddDirectory(tempDirectory);
                zip.SaveProgress += new EventHandler<SaveProgressEventArgs>(this.ZipFileSaveProgress);
                zip.Save();
            }

            // File.Move fails if the target exists, which is why the destination was cleared
            // above.
            File.Move(outputZip, destinationZip);
            if(File.Exists(outputZip))
            {
                File.Delete(outputZip);
            }
        }
        /// <summary>
        /// Updates progress status during Zip
        /// </summary>
        private void ZipFileSaveProgress(object sender, SaveProgressEventArgs e)
        {
            // The bar shows 10% at start, then 10% plus 80% of the entries saved, and 100% at the
            // end; for example 5 of 20 entries give 0.1 + 0.8 * 0.25 = 0.3.
            if (e.EventType == ZipProgressEventType.Saving_Started)
            {
                this.UpdateProcess(0.1);
            }
            else if (e.EventType == ZipProgressEventType.Saving_AfterWriteEntry)
            {
                this.UpdateProcess(0.1 + (0.8 * ((double)e.EntriesSaved / e.EntriesTotal)));
            }
            else if (e.EventType == ZipProgressEventType.Saving_Completed)
            {
                this.UpdateProcess(1);
            }
        }
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.lblInfo = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // progressBar
            // 
            this.progressBar.Location = new System.Drawing.Point(12, 73);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(351, 23);
            this.progressBar.TabIndex = 4;
            // 
            // lblInfo
            // 
            this.lblInfo.AutoSize = true;
            this.lblInfo.Location = new System.Drawing.Point(12, 30);
            this.lblInfo.MaximumSize = new System.Drawing.Size(480, 0);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new System.Drawing.Size(208, 13);
            this.lblInfo.TabIndex = 5;
            this.lblInfo.Text = "Compressing client information and logs...";
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(378, 73);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(85, 25);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // FrmProgress
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(475, 130);
            this.ControlBox = false;
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.lblInfo);
            this.Controls.Add(this.btnCancel);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "FrmProgress";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Please Wait...";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.FrmProgress_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
