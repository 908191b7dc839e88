/*
 * Takes requests from page script and enqueues each one as a BrowserRequest on the shared
 * BrowserForm.BrowserToCADActions queue for later handling.
 */
using CefSharp;
using Welvivel.Browser.UI;
using System.Collections.Concurrent;

namespace Welvivel.Browser.Classes {
    internal class ExternalApplicationBridge {
        public void Request(string request, bool persistent, IJavascriptCallback onSuccess, IJavascriptCallback onProgress, IJavascriptCallback onFailure) {
            BrowserForm.BrowserToCADActions.Enqueue(new BrowserRequest(request, onSuccess, onFailure, onProgress));
        }
    }
}
