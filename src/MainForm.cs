/*
 * Gathers diagnostic material into one zip on the desktop. A click on the collect button runs
 * CollectLogsAsync, which moves the work onto a thread-pool task. That task copies log folders and
 * single files and saves command output into a temp staging folder, recording each step through
 * Log in an activity file inside that folder. The folder is then zipped, the archive is selected
 * in Explorer, the staging folder is deleted, and the outcome is shown in a message box.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TelviVo
{
    public class MainForm : Form
    {
        /// <summary>
        /// Kept as fields so CollectLogsAsync can switch the button and the progress bar on and off
        /// around a run.
        /// </summary>
        private Button collectLogsButton;
        private Button exitButton;
        private ProgressBar progressBar;

        /// <summary>
        /// Lays out a fixed, non-resizable 400 by 300 window using absolute pixel positions; both
        /// buttons sit at Left 120, and the bar spans from 50 to 350.
        /// </summary>
        public MainForm()
        {
            this.Text = "TelviVo";
            this.Width = 400;
            this.Height = 300;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.Black;

            collectLogsButton = new Button
            {
                Text = "COLLECT LOGS",
                Width = 150,
                Height = 60,
                Font = new Font("Arial", 14, FontStyle.Bold),
                Top = 30,
                Left = 120,
                ForeColor = Color.White,
                BackColor = Color.DarkGray
            };

            exitButton = new Button
            {
                Text = "EXIT",
                Width = 150,
                Height = 60,
                Font = new Font("Arial", 14, FontStyle.Bold),
                Top = 130,
                Left = 120,
                ForeColor = Color.White,
                BackColor = Color.DarkGray
            };
            
            progressBar = new ProgressBar
            {
                Width = 300,
                Height = 20,
                Top = 215,
                Left = 50,
                Visible = false
            };

            // The async lambda lets the click return at once while collection runs, so the window
            // stays responsive.
            collectLogsButton.Click += async (s, e) => await CollectLogsAsync();
            exitButton.Click += (s, e) => Close();
            
            this.Controls.Add(collectLogsButton);
            this.Controls.Add(exitButton);
            this.Controls.Add(progressBar);
        }

        /// <summary>
        /// Shows a marquee bar and disables the collect button while the worker runs, then restores
        /// both and reports either success or the captured error message.
        /// </summary>
        private async Task CollectLogsAsync()
        {
            progressBar.Visible = true;
            progressBar.Style = ProgressBarStyle.Marquee;
            // Disabling the button stops a second run from starting while the first is still
            // filling, and later deleting, the same staging folder.
            collectLogsButton.Enabled = false;

            // Set only by the worker's catch block, and read after the await, which guarantees the
            // task has finished.
            string error = null;
            await Task.Run(() =>
            {
                // The staging folder's whole contents become the archive, and the folder is
                // removed at the end whatever the outcome.
                string tempPath = Path.Combine(Path.GetTempPath(), "SelberaLogs");
                string selberaLogsPath = Path.Combine(tempPath, "selbera_v5_logs");
                string minersLogsPath = Path.Combine(tempPath, "selbera_v4_logs");
                // The archive goes to the desktop, outside the staging folder, so it is not packed
                // into itself.
                string zipPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "selbera_app_logs.zip");
                string activityLog = Path.Combine(tempPath, "activity.txt");
                string mysteriumLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".mysterium", "logs", "mysterium-node.log");
                string selberaLogTxt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Selbera", "log.txt");
                string benchmarkJson = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Selbera", "benchmark.json");
                string cacheJson = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Selbera", "cache.json");
                string configJson = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Selbera", "config.json");
                string selberaDb = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Selbera", "selbera.db");
                string selberaDbWal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Selbera", "selbera.db-wal");
                // Fixed install folder where the GPU utilities are run and their text output is
                // picked up.
                string selberaExePath = "C:\\Program Files\\Selbera";
                
                try
                {
                    Directory.CreateDirectory(tempPath);
                    Directory.CreateDirectory(selberaLogsPath);
                    Directory.CreateDirectory(minersLogsPath);
                    // WriteAllText starts the activity file fresh, replacing any leftover from an
                    // earlier run; every later Log call appends to it.
                    File.WriteAllText(activityLog, "Activity logging started...\n");

                    Log(activityLog, "Copying Selbera v5 logs...");
                    // A missing source folder is only logged, not treated as an error, so
                    // collection continues; the other copy helpers below behave the same way.
                    CopyLogs(activityLog, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Selbera", "logs"), selberaLogsPath);
                    
                    Log(activityLog, "Copying Selbera v4 logs...");
                    CopyMinersLogs(activityLog, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Selbera", "miners"), minersLogsPath);

                    Log(activityLog, "Running NVIDIA-SMI...");
                    // Only this call passes an output file, so only its standard output is
                    // captured by RunCommand; the PowerShell calls write their own files.
                    RunCommand(activityLog, "nvidia-smi -q -x", Path.Combine(tempPath, "nvidia-smi-out.txt"));

                    Log(activityLog, "Running amdgpu-util...");
                    // The redirect inside the PowerShell command writes amd-gpus.txt into the
                    // install folder, and the next line copies it into staging; if the file was
                    // not produced, CopySingleFile only logs it as not found.
                    RunCommand(activityLog, $"powershell -Command \"Set-Location -Path '{selberaExePath}'; .\\amdgpu-util.exe > amd-gpus.txt\"");
                    CopySingleFile(activityLog, Path.Combine(selberaExePath, "amd-gpus.txt"), tempPath);

                    Log(activityLog, "Running intelgpu-util...");
                    RunCommand(activityLog, $"powershell -Command \"Set-Location -Path '{selberaExePath}'; .\\intelgpu-util.exe > intel-gpus.txt\"");
                    CopySingleFile(activityLog, Path.Combine(selberaExePath, "intel-gpus.txt"), tempPath);

                    Log(activityLog, "Copying Mysterium log...");
                    CopySingleFile(activityLog, mysteriumLog, tempPath);

                    Log(activityLog, "Copying Selbera log.txt...");
                    CopySingleFile(activityLog, selberaLogTxt, tempPath);

                    Log(activityLog, "Copying benchmark.json...");
                    CopySingleFile(activityLog, benchmarkJson, tempPath);

                    Log(activityLog, "Copying cache.json...");
                    CopySingleFile(activityLog, cacheJson, tempPath);

                    Log(activityLog, "Copying config.json...");
                    CopySingleFile(activityLog, configJson, tempPath);

                    Log(activityLog, "Copying selbera.db...");
                    CopySingleFile(activityLog, selberaDb, tempPath);

                    Log(activityLog, "Copying selbera.db-wal...");
                    CopySingleFile(activityLog, selberaDbWal, tempPath);

                    Log(activityLog, "Collecting network data...");
                    // Single quotes in the path are doubled so the PowerShell single-quoted string
                    // stays intact; a folder named it's becomes it''s.
                    RunCommand(activityLog, $"powershell -Command \"Get-NetTCPConnection -State Listen | Out-File -Encoding utf8 '{Path.Combine(tempPath, "busy-ports.txt").Replace("'", "''")}'\"");
                    RunCommand(activityLog, $"powershell -Command \"Get-NetIPAddress | Out-File -Encoding utf8 '{Path.Combine(tempPath, "net-addresses.txt").Replace("'", "''")}'\"");

                    Log(activityLog, "Creating archive...");
                    // ZipFile.CreateFromDirectory throws if the target file exists, so an archive
                    // from a previous run is removed first.
                    if (File.Exists(zipPath)) File.Delete(zipPath);
                    // activity.txt is zipped along with everything else, so it holds every step up
                    // to this point; the success line below is written after the archive is made
                    // and is not included.
                    ZipFile.CreateFromDirectory(tempPath, zipPath);
                    
                    Process.Start("explorer.exe", $"/select,\"{zipPath}\"");
                    Log(activityLog, "Logs successfully collected and zipped.");
                }
                catch (Exception ex)
                {
                    // Any exception stops the remaining steps; the message is kept for the UI
                    // because the activity file is deleted in finally.
                    error = ex.Message;
                    Log(activityLog, "Execution error: " + ex.Message);
                }
                finally
                {
                    // The recursive delete clears the staging folder, including activity.txt,
                    // after both success and failure.
                    Directory.Delete(tempPath, true);
                }
            });

            // These lines run back on the UI thread after the await, so touching controls here is
            // allowed.
            progressBar.Visible = false;
            collectLogsButton.Enabled = true;
            if (error != null)
            {
                MessageBox.Show("An error occurred while collecting the logs: " + error,
                                "Log collection failed",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error);
                return;
            }
            MessageBox.Show("The logs have been successfully archived. Please send the archive to Selbera Support.",
                            "Logs successfully collected!",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
        }

        /// <summary>
        /// Copies every .txt file under sourceDir, searching all subfolders, flat into destDir;
        /// files that share a name overwrite one another, and the last one copied remains.
        /// </summary>
        private void CopyLogs(string activityLog, string sourceDir, string destDir)
        {
            if (Directory.Exists(sourceDir))
            {
                foreach (string file in Directory.GetFiles(sourceDir, "*.txt", SearchOption.AllDirectories))
                {
                    string destFile = Path.Combine(destDir, Path.GetFileName(file));
                    File.Copy(file, destFile, true);
                    Log(activityLog, $"Copied: {file} -> {destFile}");
                }
            }
            else
            {
                Log(activityLog, $"Folder not found: {sourceDir}");
            }
        }

        /// <summary>
        /// Mirrors only the first level of sourceDir: each immediate subfolder gets a matching
        /// folder in destDir holding its own top-level .txt files, so same-named logs from
        /// different subfolders stay apart.
        /// </summary>
        private void CopyMinersLogs(string activityLog, string sourceDir, string destDir)
        {
            if (Directory.Exists(sourceDir))
            {
                foreach (string subDir in Directory.GetDirectories(sourceDir))
                {
                    string destSubDir = Path.Combine(destDir, Path.GetFileName(subDir));
                    Directory.CreateDirectory(destSubDir);

                    foreach (string file in Directory.GetFiles(subDir, "*.txt"))
                    {
                        string destFile = Path.Combine(destSubDir, Path.GetFileName(file));
                        File.Copy(file, destFile, true);
                        Log(activityLog, $"Copied: {file} -> {destFile}");
                    }
                }
            }
            else
            {
                Log(activityLog, $"Miners folder not found: {sourceDir}");
            }
        }
        /// <summary>
        /// Copies one file into destDir under its own name, overwriting any existing copy, or logs
        /// that the file is absent.
        /// </summary>
        private void CopySingleFile(string activityLog, string sourceFile, string destDir)
        {
            if (File.Exists(sourceFile))
            {
                string destFile = Path.Combine(destDir, Path.GetFileName(sourceFile));
                File.Copy(sourceFile, destFile, true);
                Log(activityLog, $"Copied: {sourceFile} -> {destFile}");
            }
            else
            {
                Log(activityLog, $"File not found: {sourceFile}");
            }
        }

        /// <summary>
        /// Runs the command through cmd.exe /c with no window. When outputFile is set, standard
        /// output is read in full and saved there; otherwise it is not redirected. Failures are
        /// logged and swallowed, so one failing command does not stop collection.
        /// </summary>
        private void RunCommand(string activityLog, string command, string outputFile = null)
        {
            try
            {
                var processInfo = new ProcessStartInfo("cmd.exe", "/c " + command)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = outputFile != null,
                    CreateNoWindow = true
                };

                using (var process = Process.Start(processInfo))
                {
                    if (outputFile != null)
                    {
                        // Reading to the end before WaitForExit keeps the child process from
                        // blocking on a full output pipe.
                        string output = process.StandardOutput.ReadToEnd();
                        File.WriteAllText(outputFile, output);
                        Log(activityLog, $"Executed: {command}, output saved in {outputFile}");
                    }
                    process.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                Log(activityLog, $"Error executing {command}: {ex.Message}");
            }
        }

        /// <summary>
        /// Echoes the message to the console and appends one line to the activity file, opening and
        /// closing it on each call; the file's folder must already exist.
        /// </summary>
        private void Log(string activityLog, string message)
        {
            Console.WriteLine(message);
            File.AppendAllText(activityLog, message + Environment.NewLine);
        }
    }
}
