using System;
using System.Windows.Forms;

namespace Lansavel {
    public static class Program {
        /// <summary>
        /// Starts the client. "--preview STATE" opens the window in preview mode with one of the
        /// states that SetPreviewState knows, and touches no network or disk.
        /// </summary>
        [STAThread]
        public static void Main(string[] args) {
            Application.EnableVisualStyles();
            if (args.Length == 2 && args[0] == "--preview") {
                var window = new MainWindow(true);
                window.SetPreviewState(args[1]);
                Application.Run(window);
            } else {
                Application.Run(new MainWindow());
            }
        }
    }
}
