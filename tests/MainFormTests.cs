/*
 * These tests run the real program entry point on one shared STA thread, with the XDG desktop and
 * config variables pointed at a fresh temporary folder for each test instance. RunProgram queues a
 * run on that thread and drives the form from a Windows Forms timer: it acts once the form is
 * visible, closes and records any message boxes, and then closes the form. CollectLogs builds on
 * it by setting PATH, planting a stale archive, clicking the collect button twice and reading the
 * resulting zip back from the desktop. The facts check the dialog's appearance, the exit button,
 * and the archive contents with and without stub commands on PATH.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TelviVo.Tests
{
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// This is read once, before any test changes PATH, so the success test can still append
        /// the real system directories after the stubs.
        /// </summary>
        private static readonly string systemPath = Environment.GetEnvironmentVariable("PATH");
        /// <summary>
        /// A random folder name gives each test instance its own tree, which Dispose deletes
        /// recursively.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string desktop;
        private readonly string selbera;

        public MainFormTests()
        {
            desktop = Directory.CreateDirectory(Path.Combine(root, "Desktop")).FullName;
            selbera = Path.Combine(root, "config", "Selbera");
            // The tests expect the program to find its desktop and Selbera config folder through
            // these variables, which is why they seed files under selbera and read the zip from
            // desktop.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        }

        public void Dispose() => Directory.Delete(root, true);

        // Mono posts every await's continuation to the first thread that ran a form, so all runs share one.
        private static readonly BlockingCollection<Action> uiThread = new BlockingCollection<Action>();

        static MainFormTests()
        {
            // The consumer loop never finishes, so the thread is marked as background to keep it
            // from holding the test process open.
            var thread = new Thread(() => { foreach (var run in uiThread.GetConsumingEnumerable()) run(); }) { IsBackground = true };
            // Windows Forms needs a single-threaded apartment, and the apartment state must be set
            // before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        // Runs the program as it starts; once its form is shown, calls act on it, then closes each
        // message box it shows and after that the form. Returns the message boxes' captions.
        private static List<string> RunProgram(Action<MainForm> act)
        {
            var captions = new List<string>();
            var ended = new ManualResetEventSlim();
            uiThread.Add(() =>
            {
                // The timer is created on the UI thread before the entry point starts its message
                // loop, so its ticks run inside that loop.
                var timer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
                bool acted = false;
                timer.Tick += (s, e) =>
                {
                    var forms = Application.OpenForms.Cast<Form>().ToList();
                    var form = forms.OfType<MainForm>().FirstOrDefault();
                    // The first tick that finds the form visible calls act exactly once. Later
                    // ticks treat every other open form as a message box. If no box ever appears,
                    // captions stays empty and the timer never closes the form, so act must close
                    // it itself.
                    if (!acted && form != null && form.Visible)
                    {
                        acted = true;
                        act(form);
                    }
                    else if (forms.Count > 1)
                    {
                        foreach (var box in forms.Where(f => f != form))
                        {
                            captions.Add(box.Text);
                            box.Close();
                        }
                    }
                    else if (captions.Count > 0)
                    {
                        form.Close();
                    }
                };
                // This blocks until the program's message loop ends, and only then does the run
                // signal that it has finished.
                typeof(MainForm).Assembly.EntryPoint.Invoke(null, null);
                timer.Dispose();
                ended.Set();
            });
            // The one-minute limit turns a hung program into a failed assertion instead of a test
            // that never ends.
            Assert.True(ended.Wait(TimeSpan.FromMinutes(1)), "the program did not end");
            return captions;
        }

        private static Button FindButton(Form form, string text) => form.Controls.OfType<Button>().Single(b => b.Text == text);

        // Clicks COLLECT LOGS twice: the second click, while the first collection runs, must start no other.
        private Dictionary<string, string> CollectLogs(string path, string caption)
        {
            Environment.SetEnvironmentVariable("PATH", path);
            // The archive starts as plain text, so opening it as a zip later only succeeds if the
            // program replaced it.
            File.WriteAllText(Path.Combine(desktop, "selbera_app_logs.zip"), "old archive");
            // Expecting exactly one caption shows that the second click produced no second message
            // box.
            Assert.Equal(new[] { caption }, RunProgram(form =>
            {
                FindButton(form, "COLLECT LOGS").PerformClick();
                FindButton(form, "COLLECT LOGS").PerformClick();
            }));
            Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), "SelberaLogs")));
            using (var zip = ZipFile.OpenRead(Path.Combine(desktop, "selbera_app_logs.zip")))
            {
                return zip.Entries.ToDictionary(entry => entry.FullName, entry => new StreamReader(entry.Open()).ReadToEnd());
            }
        }

        [Fact]
        public void StartShowsTheBlackDialogWithItsButtonsAndAHiddenProgressBar()
        {
            string seen = null;
            RunProgram(form =>
            {
                seen = string.Join("|", form.Text, form.FormBorderStyle, form.BackColor.Name,
                    string.Join(",", form.Controls.OfType<Button>().Select(b => b.Text)), form.Controls.OfType<ProgressBar>().Single().Visible);
                form.Close();
            });
            Assert.Equal("TelviVo|FixedDialog|Black|COLLECT LOGS,EXIT|False", seen);
        }

        [Fact]
        public void ExitClosesTheWindowAndEndsTheProgram()
        {
            MainForm shown = null;
            RunProgram(form => FindButton(shown = form, "EXIT").PerformClick());
            Assert.True(shown.IsDisposed);
        }

        [Fact]
        public void CollectLogsZipsSelberaFilesAndCommandOutputsToTheDesktop()
        {
            foreach (var file in new[] { "logs/a.txt", "logs/old/b.txt", "logs/c.log", "miners/xmrig/x.txt", "miners/lolminer/y.txt", "config.json" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(selbera, file)));
                File.WriteAllText(Path.Combine(selbera, file), file);
            }
            // The stubs folder lies four levels above the output directory and is placed first on
            // PATH, so its commands are found before the real ones.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            var console = new StringWriter();
            // Console output is redirected here so the program's progress messages can be checked.
            Console.SetOut(console);

            var zip = CollectLogs(stubs + Path.PathSeparator + systemPath, "Logs successfully collected!");

            // The expected names show that the nested b.txt is flattened, c.log is left out, and
            // the miner subfolders keep their names under the v4 folder.
            Assert.Equal(new[] { "activity.txt", "busy-ports.txt", "config.json", "net-addresses.txt", "nvidia-smi-out.txt",
                "selbera_v4_logs/lolminer/y.txt", "selbera_v4_logs/xmrig/x.txt", "selbera_v5_logs/a.txt", "selbera_v5_logs/b.txt" },
                zip.Keys.OrderBy(name => name, StringComparer.Ordinal));
            Assert.Equal("logs/old/b.txt", zip["selbera_v5_logs/b.txt"]);
            Assert.Equal("miners/xmrig/x.txt", zip["selbera_v4_logs/xmrig/x.txt"]);
            Assert.Equal("config.json", zip["config.json"]);
            Assert.Contains("<nvidia_smi_log>", zip["nvidia-smi-out.txt"]);
            Assert.NotEmpty(zip["busy-ports.txt"]);
            Assert.NotEmpty(zip["net-addresses.txt"]);
            Assert.Contains("Logs successfully collected and zipped.", console.ToString());
            // A single copying line confirms that the second click did not start another copy.
            Assert.Single(console.ToString().Split('\n'), line => line.StartsWith("Copying Selbera v5 logs"));
        }

        [Fact]
        public void CollectLogsLogsWhatIsMissingStillZipsAndReportsTheMissingExplorer()
        {
            // With PATH holding only the empty temporary root and no Selbera files, every step
            // fails, yet the archive still holds activity.txt.
            var activity = CollectLogs(root, "Log collection failed")["activity.txt"];

            Assert.Contains("Folder not found", activity);
            Assert.Contains("Miners folder not found", activity);
            Assert.Contains("File not found", activity);
            Assert.Contains("Error executing", activity);
        }
    }
}
