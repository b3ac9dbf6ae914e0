/*
 * Collects client diagnostic information into a zip file, either silently from the command line or
 * interactively through dialogs. When a first argument is given, it is used as the save folder,
 * and a "collectDump" argument anywhere turns on dump collection.
 * FrmProgress.ProcessClientInformation then runs directly, and the process exits with code 0 or 1.
 * Without arguments, Main checks for another running instance, asks for a folder and whether to
 * collect a dump, then shows FrmProgress as a dialog and offers to open the resulting zip. Both
 * modes share clientLogName, which is completed once at the start of Main, so the zip that is
 * written and the path opened afterwards are the same.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using SC.Common;
using System.Runtime.InteropServices;
using System.Globalization;

namespace SC.Client.Tools.CollectLog
{
    static class Program
    {
        /// <summary>
        /// Array.IndexOf compares this exactly, case included, against every argument, including
        /// the executable path and the folder, so its position among the arguments doesn't matter.
        /// </summary>
        const string STR_COLLECT_DUMP_COMMAND = "collectDump";

        /// <summary>
        /// The window in the foreground at startup is wrapped and passed as owner to each message
        /// box and the folder dialog.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr GetForegroundWindow();
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The timestamp is formatted with a fixed culture so the zip name is the same on any
            // locale, e.g. "PELMEZA_Client_Diagnosis_Info_2024_03_05_142209.zip"; both modes use
            // this one name.
            clientLogName = clientLogName + DateTime.Now.ToString("yyyy_MM_dd_HHmmss", CultureInfo.GetCultureInfo("en-US")) + ".zip";
            string strSaveFolder = string.Empty;
            // Index 0 holds the executable path, so a folder argument makes the length at least 2.
            string[] commandLines = Environment.GetCommandLineArgs();
            if (null != commandLines && commandLines.Length >= 2 && null != commandLines[1])
            {
                try
                {
                    strSaveFolder = commandLines[1];
                    // For example, the arguments "tool.exe C:\out collectDump" give the folder
                    // C:\out with dump collection on.
                    bool bCollectDump = Array.IndexOf(commandLines, STR_COLLECT_DUMP_COMMAND) > -1;
                    FrmProgress frmProgress = new FrmProgress(strSaveFolder, bCollectDump, clientLogName);
                    frmProgress.ProcessClientInformation();

                    // The exit code is 0 only when collection returns normally; any exception is
                    // printed to the console and gives exit code 1, so a calling process can tell
                    // the two apart.
                    Environment.Exit(0);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error in collecting client logs: {0}", e.ToString());
                    Environment.Exit(1);
                }
            }
            else
            {
                // Both settings must be applied before the first window is created.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                IntPtr parent = GetForegroundWindow();
                try
                {
                    // If Utility reports this process name as already running, the user is warned
                    // and the tool stops.
                    if (Utility.IsRunningProcess(Process.GetCurrentProcess().ProcessName, true))
                    {
                        MessageBox.Show(new WindowWrapper(parent), "The collect client information tool is already running.", "Draberia' Managed Client", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        return;
                    }

                    FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
                    folderBrowserDialog.Description = "Diagnosis data will be saved in a zip file. Please select a folder.";
                    folderBrowserDialog.ShowNewFolderButton = true;
                    if (folderBrowserDialog.ShowDialog(new WindowWrapper(parent)) == DialogResult.OK)
                    {
                        strSaveFolder = folderBrowserDialog.SelectedPath;
                        // An unusable folder ends the run before the dump question is asked.
                        if (!Utility.DirectoryIsValid(strSaveFolder))
                        {
                            MessageBox.Show(new WindowWrapper(parent), string.Format("Access to the path \"{0}\" is failed.", strSaveFolder), "Draberia' Managed Client", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            return;
                        }

                        bool bCollectDump = false;
                        if (MessageBox.Show(new WindowWrapper(parent), "Would you like to collect the dump file?", "Draberia' Managed Client", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            bCollectDump = true;
                        }

                        FrmProgress frmProgress = new FrmProgress(strSaveFolder, bCollectDump, clientLogName);
                        // Because && short-circuits, the open-file question appears only when the
                        // progress form closes with OK.
                        if (frmProgress.ShowDialog() == DialogResult.OK && MessageBox.Show(new WindowWrapper(parent), "Client information and logs have been collected successfully. Would you like to open the data file?", "Draberia' Managed Client", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            string strDataFile = Path.Combine(strSaveFolder, clientLogName);
                            if (!File.Exists(strDataFile))
                            {
                                MessageBox.Show(new WindowWrapper(parent), "The system cannot find the file specified.", "Draberia' Managed Client", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                                return;
                            }
                            // Process.Start on a file path opens the zip with the shell's
                            // associated program.
                            Process.Start(strDataFile);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in the interactive path is shown in full to the user instead
                    // of ending the process unhandled.
                    MessageBox.Show(new WindowWrapper(parent), ex.ToString(), "Draberia' Managed Client", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
        }

        /// <summary>
        /// This is only the prefix; Main appends the timestamp and ".zip" once, before either mode
        /// reads it.
        /// </summary>
        static string clientLogName = "PELMEZA_Client_Diagnosis_Info_";
    }
}
