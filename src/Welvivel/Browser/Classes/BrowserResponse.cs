/*
 * Carries a reply for the request with the same Id: its status, a progress value, and either a
 * response or an error code and message.
 */
using System;

namespace Welvivel.Browser.Classes {
    class BrowserResponse {

        public Guid Id { get; }
        public ResponseStatus Status { get; }
        public int Progress { get; }
        public string Response { get; }
        public int ErrorCode { get; }
        public string ErrorMessage { get; }

        /// <summary>
        /// The parameters take errorCode before response, unlike the property order, so callers
        /// must pass them in this order.
        /// </summary>
        public BrowserResponse(Guid id, ResponseStatus status, int progress, int errorCode, string response, string errorMessage) {
            Id = id;
            Status = status;
            Progress = progress;
            Response = response;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }
    }
}
