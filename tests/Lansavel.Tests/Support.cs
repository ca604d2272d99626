using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lansavel.Tests {
    /// <summary>
    /// Points ApplicationData and LocalApplicationData (XDG_CONFIG_HOME and XDG_DATA_HOME under
    /// mono) at folders of this run, starts the subscription stub on them, and drives windows.
    /// </summary>
    static class Support {
        static readonly string Root = Path.Combine(Path.GetTempPath(), "lansavel-tests");
        public static readonly string Config = Path.Combine(Root, "config");
        public static readonly string Data = Path.Combine(Root, "data");
        static readonly Lazy<string> server = new Lazy<string>(StartServer);
        // Held for the whole run: collecting it would close the stub's standard input and stop it.
        static Process stub;

        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        static Support() {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            var ui = new Thread(delegate () { foreach (var step in work.GetConsumingEnumerable()) step(); }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Config);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        }

        /// <summary>Forgets what an earlier test saved.</summary>
        public static void Reset() {
            foreach (var folder in new[] { Config, Data })
                if (Directory.Exists(Path.Combine(folder, "Lansavel"))) Directory.Delete(Path.Combine(folder, "Lansavel"), true);
        }

        public static string Link(string token) { return server.Value + token; }

        static string StartServer() {
            var repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(repo, "stubs", "feed_server.py"))) repo = Path.GetDirectoryName(repo.TrimEnd('/'));
            var feeds = Path.Combine(Root, "feeds");
            Directory.CreateDirectory(feeds);
            File.Copy(Path.Combine(repo, "stubs", "feeds", "demo.json"), Path.Combine(feeds, "demo.json"), true);
            File.WriteAllText(Path.Combine(feeds, "broken.json"), "{\"expires\": \"2030-01-01T00:00:00Z\", \"nodes\": [");
            File.WriteAllText(Path.Combine(feeds, "empty.json"), "{\"expires\": \"2030-01-01T00:00:00Z\", \"nodes\": []}");
            stub = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(repo, "stubs", "feed_server.py") + "\" --port 0 --exit-with-stdin --feeds \"" + feeds + "\"") {
                // The stub stops when this process ends and its standard input closes.
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true
            });
            var ready = stub.StandardOutput.ReadLine();
            if (ready == null || !ready.StartsWith("ready ")) throw new InvalidOperationException("The feed stub did not start.");
            return ready.Substring(6);
        }

        /// <summary>
        /// Runs a window test on the one UI thread of the run: mono's Windows Forms hands every
        /// await continuation to the thread that made its first control.
        /// </summary>
        public static void OnUiThread(Action body) {
            Exception failure = null;
            using (var done = new ManualResetEventSlim()) {
                work.Add(delegate {
                    try { body(); } catch (Exception error) { failure = error; } finally { done.Set(); }
                });
                done.Wait();
            }
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        public static MainWindow Open(MainWindow window, bool idle = true) {
            // The normal window reads the saved access when it is shown; this handler runs after
            // the window's own, so waiting for it and then for idle controls waits for that read.
            var shown = false;
            window.Shown += delegate { shown = true; };
            window.Show();
            Until(window, () => shown && (!idle || Find<Button>(window, "Вставить").Enabled), "the window to become idle");
            return window;
        }

        public static void Until(Control window, Func<bool> done, string what) {
            var watch = Stopwatch.StartNew();
            while (!done()) {
                if (watch.Elapsed > TimeSpan.FromSeconds(40)) throw new TimeoutException("Timed out waiting for " + what + "; the window shows: " + string.Join(" | ", All(window).OfType<Label>().Select(l => l.Text)));
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static IEnumerable<Control> All(Control root) {
            foreach (Control child in root.Controls) {
                yield return child;
                foreach (var inner in All(child)) yield return inner;
            }
        }

        public static T Find<T>(Control root, string text) where T : Control {
            return All(root).OfType<T>().First(control => control.Text == text);
        }

        public static bool Shows(Control root, string text) {
            return All(root).Any(control => control.Text == text && control.Visible);
        }

        /// <summary>Pastes a link into the access box, presses «Добавить» or «Обновить» and waits for the result.</summary>
        public static void AddLink(MainWindow window, string value, string result) {
            All(window).OfType<TextBox>().Single().Text = value;
            All(window).OfType<Button>().First(b => b.Text == "Добавить" || b.Text == "Обновить").PerformClick();
            Until(window, () => Shows(window, result) && Find<Button>(window, "Вставить").Enabled, "«" + result + "»");
        }
    }
}
