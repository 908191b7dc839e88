/*
 * Bundles one request string with its success, failure and progress callbacks, tagged with a fresh
 * Id so that later responses and progress can be matched to it.
 */
using CefSharp;
using System;

namespace Welvivel.Browser.Classes {
    class BrowserRequest {

        public Guid Id { get; }
        public string Request { get; }
        public IJavascriptCallback OnSuccess { get; }
        public IJavascriptCallback OnFailure { get; }
        public IJavascriptCallback OnProgress { get; }

        public BrowserRequest(string request, IJavascriptCallback onSuccess, IJavascriptCallback onFailure, IJavascriptCallback onProgress) {
            // A new random Guid for each instance keeps two identical request strings apart.
            Id = Guid.NewGuid();
            Request = request;
            OnSuccess = onSuccess;
            OnFailure = onFailure;
            OnProgress = onProgress;
        }
    }
}
