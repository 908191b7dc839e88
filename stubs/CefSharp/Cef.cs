// Stand-in for CefSharp's start-up: no Chromium runs; Initialize makes the cache folder and says
// what it was given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CefSharp {
    public static class Cef {
        public static bool? IsInitialized { get; private set; }
        public static string ChromiumVersion => "stand-in";
        public static string CefVersion => "stand-in";
        public static string CefSharpVersion => "stand-in";

        /// <summary>
        /// Unlike CefSharp, which starts Chromium here, this stub only creates the cache folder and
        /// prints the settings, and returns false only when that folder can't be made.
        /// </summary>
        public static bool Initialize(CefSettings settings) {
            try {
                Directory.CreateDirectory(settings.CachePath);
            }
            catch (Exception e) {
                Console.WriteLine($"Cef.Initialize: {e.Message}");
                return false;
            }
            var args = string.Join(" ", settings.CefCommandLineArgs.Select(a => $"--{a.Key}={a.Value}"));
            Console.WriteLine($"Cef.Initialize: locale {settings.Locale}, cache {settings.CachePath}, remote debugging port {settings.RemoteDebuggingPort}, args {args}");
            IsInitialized = true;
            return true;
        }

        public static void Shutdown() {
            IsInitialized = false;
        }
    }

    public static class CefSharpSettings {
        public static bool SubprocessExitIfParentProcessClosed { get; set; }
        public static bool WcfEnabled { get; set; }
    }

    public class CefSettings {
        public string CachePath { get; set; }
        public bool PersistSessionCookies { get; set; }
        public string Locale { get; set; }
        public int RemoteDebuggingPort { get; set; }
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }
}
