/*
 * Tracks a request's progress by Id. Percent starts at 0 and is the only value that can change
 * later.
 */
using CefSharp;
using System;

namespace Welvivel.Browser.Classes {
    class RequestProgress {
        public Guid Id { get; }
        public int Percent { get; set; }
        public IJavascriptCallback OnProgress { get; }

        public RequestProgress(Guid id, IJavascriptCallback onProgress) {
            Id = id;
            Percent = 0;
            OnProgress = onProgress;
        }
    }
}
