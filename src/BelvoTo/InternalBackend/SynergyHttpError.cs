/*
 * Wraps a failed backend call as a status plus error text. ErrorUtilities derives a normalized
 * status, an error category and a user-facing message from it, and GetHighLevelDownloadError maps
 * the status to a title and message for download failures. BuildSynergyHttpErrorAsync creates one
 * from an HttpResponseMessage, appending any body text to the reason phrase. An
 * ErrorAnalyticsEvent is constructed from ToString unless the caller opts out.
 */
namespace BelvoTo.InternalBackend {
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using UnityEngine;
    using BelvoTo.InternalBackend.Analytics;

    public class SynergyHttpError {
        public SynergyErrorStatus StatusCode;
        /// <summary>
        /// StatusCode keeps the raw value; GetHighLevelDownloadError switches on this normalized
        /// form.
        /// </summary>
        public SynergyErrorStatus ErrorStatus => ErrorUtilities.GetErrorStatus(StatusCode);
        public ErrorUtilities.HttpErrorType ErrorType => ErrorUtilities.GetErrorType(StatusCode);
        /// <summary>
        /// The fallback embeds ErrorText, for example "Unknown error: Bad Gateway".
        /// </summary>
        public string UserMessage => ErrorUtilities.GetUserMessage(StatusCode, "Unknown error: " + ErrorText);
        public string ErrorText;

        private const string TimeoutTitle = "Load timed out";
        private const string TimeoutMessage = "Please try again";

        private const string NotEnoughMemoryTitle = "Load failed";
        private const string NotEnoughMemoryMsg = "This device does not have sufficient memory to perform this operation";

        private const string FileUnavailableTitle = "Load failed";
        private const string FileUnavailableMsg = "The file (or space) you are trying to load could not be found";

        private const string DefaultErrorTitle = "Load failed";
        private const string DefaultErrorMsg = "Please try again";

        /// <summary>
        /// A null errorText is replaced by ErrorUtilities' message for the status before the
        /// analytics event is built, so the event's text includes that message.
        /// </summary>
        public SynergyHttpError(SynergyErrorStatus statusCode, string errorText = null, bool reportAnalytic = true) {
            StatusCode = statusCode;
            if (errorText == null)
                errorText = ErrorUtilities.GetUserMessage(statusCode);
            ErrorText = errorText;
            if(reportAnalytic)
                new ErrorAnalyticsEvent("HttpError_Occurred", this.ToString());
        }
        
        /// <summary>
        /// Casts the numeric HTTP code directly, so 404 becomes whichever SynergyErrorStatus member
        /// has the value 404.
        /// </summary>
        public SynergyHttpError(HttpStatusCode httpCode, string errorMsg, bool reportAnalytics = true) : this((SynergyErrorStatus)httpCode, errorMsg, reportAnalytics) { }

        /// <summary>
        /// Analytics are suppressed at construction and the event is raised only after the body is
        /// appended, so it carries the full text once. A null response gives Other with no event.
        /// </summary>
        public static async Task<SynergyHttpError> BuildSynergyHttpErrorAsync(HttpResponseMessage message) {
            if (message == null)
                return new SynergyHttpError(SynergyErrorStatus.Other, "Unknown error", false);
            
            var err = new SynergyHttpError(message.StatusCode, message.ReasonPhrase, false);
            
            //Try to read the error message from the content
            if (message.Content != null) {
                try {
                    var content = await USBackendTools.UnpackResponseString(message);
                    if (!string.IsNullOrEmpty(content)) {
                        // For a 404 with body text, ErrorText becomes "Not Found - " followed by
                        // that text; an empty body leaves the reason phrase alone.
                        err.ErrorText += " - " + content;
                    }
                } catch (Exception e) {
                    Debug.LogWarning("Unable to read error response content. " + e);
                }
            }

            new ErrorAnalyticsEvent("HttpError_Occurred", err.ToString());
            return err;
        }

        public override string ToString() {
            return $"{StatusCode} - {ErrorText}";
        }

        /// <summary>
        /// Forbidden shares the timeout title and message; any unlisted status gets the default
        /// pair.
        /// </summary>
        public (string title, string msg) GetHighLevelDownloadError() {
            string title = "";
            string msg = "";
            switch (ErrorStatus) {
                case SynergyErrorStatus.Forbidden:
                case SynergyErrorStatus.Timeout:
                    title = TimeoutTitle;
                    msg = TimeoutMessage;
                    break;
                case SynergyErrorStatus.NotEnoughMemory:
                    title = NotEnoughMemoryTitle;
                    msg = NotEnoughMemoryMsg;
                    break;
                case SynergyErrorStatus.NotFound:
                    title = FileUnavailableTitle;
                    msg = FileUnavailableMsg;
                    break;
                default:
                    title = DefaultErrorTitle;
                    msg = DefaultErrorMsg;
                    break;
            }

            return (title, msg);
        }
    }
}
