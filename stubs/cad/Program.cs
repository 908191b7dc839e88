// Stand-in for the CAD program: it starts Welvivel.Browser.exe for a window handle of its own,
// prints what the program sends to that handle, and passes its standard input on: a line
// `pipe <CadRequest JSON>` to the program's pipe, a line `reply <BrowserResponse JSON>` to the
// program's window as WM_COPYDATA. It has no X window, so it reads and writes the user32
// stand-in's datagrams itself.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Mono.Unix;
using Newtonsoft.Json.Linq;

namespace Cad {
    /// <summary>
    /// The CAD's window as the user32 stand-in sees it: a handle and the datagram socket named
    /// after it. A datagram is dwData and wParam (8 bytes each), then the message bytes.
    /// </summary>
    public class CadWindow : IDisposable {
        private readonly Socket socket = new Socket(AddressFamily.Unix, SocketType.Dgram, ProtocolType.Unspecified);

        public int Handle { get; }

        public CadWindow(int handle) {
            Handle = handle;
            File.Delete(SocketPath(handle));
            socket.Bind(new UnixEndPoint(SocketPath(handle)));
        }

        public static string SocketPath(long hwnd) => $"/tmp/user32-{hwnd}.sock";

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int RegisterWindowMessage(string lpString);

        /// <summary>
        /// The next message sent to this window, or null when none comes within the timeout.
        /// </summary>
        public string Receive(int timeoutMilliseconds) {
            var buffer = new byte[16 + 65536];
            socket.ReceiveTimeout = timeoutMilliseconds;
            try {
                var length = socket.Receive(buffer);
                return Encoding.UTF8.GetString(buffer, 16, length - 16);
            }
            catch (SocketException) {
                return null;
            }
        }

        /// <summary>
        /// Sends the message to window hwnd as WM_COPYDATA with the given dwData.
        /// </summary>
        public void Send(long hwnd, long dwData, string message) {
            var datagram = BitConverter.GetBytes(dwData).Concat(BitConverter.GetBytes((long)Handle)).Concat(Encoding.UTF8.GetBytes(message)).ToArray();
            socket.SendTo(datagram, new UnixEndPoint(SocketPath(hwnd)));
        }

        public void Dispose() {
            socket.Dispose();
            File.Delete(SocketPath(Handle));
        }
    }

    internal static class Program {
        private static int Main(string[] args) {
            var pid = Process.GetCurrentProcess().Id;
            var bridgeName = "WelvivelCadBridge_" + pid;
            using (var window = new CadWindow(pid)) {
                var browserExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Welvivel.Browser.exe");
                var browserArgs = $"\"{browserExe}\" --handle={window.Handle} --parentPid={window.Handle} --bridgeName={bridgeName} "
                    + string.Join(" ", args.Select(a => $"\"{a}\""));
                Process.Start(new ProcessStartInfo("mono", browserArgs) { UseShellExecute = false });

                long browserHandle = 0;
                var ended = false;
                var receiver = new Thread(() => {
                    while (!ended) {
                        var message = window.Receive(500);
                        if (message == null) {
                            continue;
                        }
                        Console.WriteLine($"CAD received: {message}");
                        var json = JObject.Parse(message);
                        if ((string)json["request"] == "connect") {
                            browserHandle = long.Parse((string)json["param"]["handle"]);
                        }
                    }
                });
                receiver.Start();

                using (var pipe = new NamedPipeClientStream(".", bridgeName, PipeDirection.Out)) {
                    pipe.Connect(30000);
                    var writer = new StreamWriter(pipe) { AutoFlush = true };
                    string line;
                    while ((line = Console.ReadLine()) != null) {
                        if (line.StartsWith("pipe ")) {
                            writer.WriteLine(line.Substring(5));
                        }
                        else if (line.StartsWith("reply ")) {
                            window.Send(browserHandle, CadWindow.RegisterWindowMessage(bridgeName), line.Substring(6));
                        }
                        else {
                            Console.WriteLine("CAD: a line is `pipe <CadRequest JSON>` or `reply <BrowserResponse JSON>`");
                        }
                    }
                }
                ended = true;
                receiver.Join();
            }
            return 0;
        }
    }
}
