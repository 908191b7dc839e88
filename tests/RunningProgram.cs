using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welvivel.Browser.Tests {
    /// <summary>
    /// Welvivel.Browser.exe run as its own process with the given options, its parent a process
    /// that EndParent ends. Its window is reached through X, as a user would.
    /// </summary>
    sealed class RunningProgram : IDisposable {
        private static readonly string Exe = Path.Combine(Path.GetDirectoryName(typeof(RunningProgram).Assembly.Location), "Welvivel.Browser.exe");
        private readonly Process parent = Process.Start(new ProcessStartInfo("sleep", "600") { UseShellExecute = false });
        private readonly Process program;
        private readonly StringBuilder output = new StringBuilder();

        public RunningProgram(params string[] options) {
            var arguments = $"\"{Exe}\" --parentPid={parent.Id} " + string.Join(" ", options.Select(o => $"\"{o}\""));
            var startInfo = new ProcessStartInfo("mono", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Folder };
            program = new Process { StartInfo = startInfo };
            DataReceivedEventHandler append = (sender, e) => {
                lock (output) {
                    output.AppendLine(e.Data);
                }
            };
            program.OutputDataReceived += append;
            program.ErrorDataReceived += append;
            program.Start();
            program.BeginOutputReadLine();
            program.BeginErrorReadLine();
            Assert.True(WaitFor("Waiting for client connection...", 30000), Output);
        }

        /// <summary>
        /// The program's working folder, new for each run.
        /// </summary>
        public string Folder { get; } = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public string Output {
            get {
                lock (output) {
                    return output.ToString();
                }
            }
        }

        public int ExitCode => program.ExitCode;

        public bool HasExited => program.HasExited;

        /// <summary>
        /// Waits until the program has printed the text, as many times as given.
        /// </summary>
        public bool WaitFor(string text, int milliseconds = 10000, int times = 1) {
            var watch = Stopwatch.StartNew();
            while (Regex.Matches(Output, Regex.Escape(text)).Count < times) {
                if (watch.ElapsedMilliseconds > milliseconds) {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Clicks into the browser's console line at the bottom of the window, types the line
        /// and presses Enter.
        /// </summary>
        public void Type(string line) {
            var window = Window();
            var height = int.Parse(Xdotool($"getwindowgeometry --shell {window}").Split('\n').First(l => l.StartsWith("HEIGHT=")).Substring(7));
            Xdotool($"mousemove --sync --window {window} 100 {height - 12} click 1");
            Xdotool($"type --delay 1 '{line}'");
            Xdotool("key Return");
        }

        /// <summary>
        /// The X id of the program's window.
        /// </summary>
        private static string Window() => Xdotool("search --sync --name ^BrowserForm$").Trim();

        private static string Xdotool(string arguments) {
            using (var xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true })) {
                var text = xdotool.StandardOutput.ReadToEnd();
                xdotool.WaitForExit();
                return text;
            }
        }

        /// <summary>
        /// Asks the window to close as a window manager does for the user: WM_DELETE_WINDOW.
        /// </summary>
        public void UserClose() {
            var window = new IntPtr(long.Parse(Window()));
            var display = XOpenDisplay(IntPtr.Zero);
            // An XClientMessageEvent as 64-bit words: type, serial, send_event, display, window,
            // message_type, format, data.l[0] (the protocol), data.l[1] (the time).
            var clientMessage = new long[24];
            clientMessage[0] = 33;
            clientMessage[4] = window.ToInt64();
            clientMessage[5] = XInternAtom(display, "WM_PROTOCOLS", false).ToInt64();
            clientMessage[6] = 32;
            clientMessage[7] = XInternAtom(display, "WM_DELETE_WINDOW", false).ToInt64();
            XSendEvent(display, window, false, IntPtr.Zero, clientMessage);
            XCloseDisplay(display);
        }

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);

        [DllImport("libX11.so.6")]
        private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, long[] xevent);

        [DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr display);

        /// <summary>
        /// Ends the parent and waits for the program to exit.
        /// </summary>
        public bool EndParent() {
            if (!parent.HasExited) {
                parent.Kill();
            }
            return program.WaitForExit(10000);
        }

        public void Dispose() {
            if (!EndParent()) {
                program.Kill();
            }
            program.Dispose();
            parent.Dispose();
        }
    }
}
