/*
 * Starts the browser process: it reads options from the command line, turns them into Chromium
 * settings and runs one BrowserForm until it closes. Each option has a default that a non-empty
 * argument replaces, and the language name is mapped to a Chromium locale. CEF is initialized
 * before the form is created; if that fails, a message box is shown and the process returns 1.
 * When the form's message loop ends, the cache folder is deleted and the process returns 0.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CefSharp;
using CefSharp.DevTools;
using CefSharp.WinForms;
using Welvivel.Browser.Classes;
using Welvivel.Browser.UI;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;

namespace Welvivel.Browser
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // Arguments become key/value pairs, and the provider accepts forms such as
            // --url=value, /url value or url=value. Keys are matched without regard to case.
            var builder = new ConfigurationBuilder();
            builder.AddCommandLine(args);
            var configuration = builder.Build();

            // Defaults for missing or empty arguments. A zero handle makes BrowserForm close
            // normally instead of sending a close request to the CAD window.
            var CAD_HWND = IntPtr.Zero;
            var url = "http://start-page.example";
            // A fresh GUID gives each run its own cache folder unless cacheFolder overrides it.
            var cacheFolder = Guid.NewGuid().ToString();
            var bridgeName = "WelvivelApplicationBridge_10";
            var language = "en-US";
            var debug = false;
            var disableCache = false;
            var parentPid = 0;

            if (!string.IsNullOrEmpty(configuration["handle"]))
            {
                // The value must be a decimal integer that fits in an int; int.Parse throws on
                // anything else, which ends Main before any window exists.
                CAD_HWND = new IntPtr(int.Parse(configuration["handle"]));
            }

            if (!string.IsNullOrEmpty(configuration["url"]))
            {
                url = configuration["url"];
            }

            if (!string.IsNullOrEmpty(configuration["bridgeName"]))
            {
                bridgeName = configuration["bridgeName"];
            }

            if (!string.IsNullOrEmpty(configuration["parentPid"]))
            {
                // A positive parentPid makes the form check that process on each timer tick and
                // close once it is gone; 0 turns the check off.
                parentPid = int.Parse(configuration["parentPid"]);
            }

            // The default path is a GUID folder under the local application data cache folder. A
            // cacheFolder argument replaces the whole path, not just its last segment.
            var cachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Welvivel", "Cache", cacheFolder);
            if (!string.IsNullOrEmpty(configuration["cacheFolder"]))
            {
                cachePath = configuration["cacheFolder"];
            }

            if (!string.IsNullOrEmpty(configuration["language"]))
            {
                // Maps a language enum member name to a Chromium locale: for example,
                // language=Chinese_Traditional gives zh-TW. Unknown, or a name that isn't listed,
                // leaves en-US.
                switch (configuration["language"])
                {
                    case nameof(Localization.Language.Unknown):
                        language = "en-US";
                        break;
                    case nameof(Localization.Language.English_USA):
                        language = "en-US";
                        break;
                    case nameof(Localization.Language.German):
                        language = "de";
                        break;
                    case nameof(Localization.Language.Spanish):
                        language = "es";
                        break;
                    case nameof(Localization.Language.French):
                        language = "fr";
                        break;
                    case nameof(Localization.Language.Italian):
                        language = "it";
                        break;
                    case nameof(Localization.Language.Dutch):
                        language = "nl";
                        break;
                    case nameof(Localization.Language.Chinese_Simplified):
                        language = "zh-CN";
                        break;
                    case nameof(Localization.Language.Chinese_Traditional):
                        language = "zh-TW";
                        break;
                    case nameof(Localization.Language.Japanese):
                        language = "ja";
                        break;
                    case nameof(Localization.Language.Korean):
                        language = "ko";
                        break;
                    case nameof(Localization.Language.Russian):
                        language = "ru";
                        break;
                    case nameof(Localization.Language.Czech):
                        language = "cs";
                        break;
                    case nameof(Localization.Language.Polish):
                        language = "pl";
                        break;
                    case nameof(Localization.Language.Hungarian):
                        language = "hu";
                        break;
                    case nameof(Localization.Language.Brazilian_Portuguese):
                        language = "pt-BR";
                        break;
                    case nameof(Localization.Language.English_GB):
                        language = "en-GB";
                        break;
                }
            }

            // Only the exact value 1 turns debug on, so true or 2 leave it off; disableCache below
            // follows the same rule.
            if (!string.IsNullOrEmpty(configuration["debug"]) && configuration["debug"] == "1")
                debug = true;

            if (!string.IsNullOrEmpty(configuration["disableCache"]) && configuration["disableCache"] == "1")
                disableCache = true;

            Application.EnableVisualStyles();

            // Set before Cef.Initialize so that Chromium's helper subprocesses exit when this
            // process does.
            CefSharpSettings.SubprocessExitIfParentProcessClosed = true;

            // PersistSessionCookies stores cookies that have no expiry in the cache path, so they
            // last as long as that folder does.
            var settings = new CefSettings { CachePath = cachePath, PersistSessionCookies = true};
            settings.CefCommandLineArgs.Add("enable-media-stream", "1");
            settings.CefCommandLineArgs.Add("enable-3d-apis", "1");
            settings.CefCommandLineArgs.Add("enable-webgl-draft-extensions", "1");
            settings.CefCommandLineArgs.Add("enable-gpu", "1");
            settings.CefCommandLineArgs.Add("enable-webgl", "1");
            settings.CefCommandLineArgs.Add("disable-features", "MediaRouter");
            settings.Locale = language;

            if (debug)
            {
                settings.RemoteDebuggingPort = 33333;
            }

            if (disableCache)
            {
                settings.CefCommandLineArgs.Add("disable-application-cache", "1");
            }

            // Both null and false lead to initialization; true skips it.
            if (!Cef.IsInitialized.HasValue || !Cef.IsInitialized.Value)
            {
                if (!Cef.Initialize(settings))
                {
                    MessageBox.Show("Cef.Initialized failed, check the log file for more details.");
                    return 1;
                }
            }

            // Blocks until the form's message loop ends.
            Application.Run(new BrowserForm(CAD_HWND, url, bridgeName, debug, disableCache, parentPid));

            // Deletes the cache folder with all its contents, whether it is the per-run GUID
            // folder or a path given by cacheFolder.
            if (Directory.Exists(cachePath))
            {
                Directory.Delete(cachePath, true);
            }

            return 0;
        }
    }
}
