using System;

namespace BelvoTo.InternalBackend
{
    public static class ErrorUtilities
    {
        public enum HttpErrorType
        {
            ClientError,    // 4xx errors. These are user errors that the programmer should generally recover from or tell the user about.
            ServerError,    // 5xx errors. These are errors caused by the server, and suggests the server needs attention from their admins, with details from the error message.
            NetworkError,   // 1xx errors. These are errors caused by the client's ISP or network (including ping timeout... stuff.... Many different meanings).
            Other,          // Catch-all. If you find this, something's wrong.
            InternalError,  // Negative codes. Used for disconnected errors, and anything else that should be dealt with by programmers.
        }

        public const string DefaultError = "Unknown error.";

        /// <summary>
        /// Maps values outside the enum to Other.
        /// </summary>
        public static SynergyErrorStatus GetErrorStatus(SynergyErrorStatus errorCode)
        {
            if (!Enum.IsDefined(typeof(SynergyErrorStatus), errorCode))
                return SynergyErrorStatus.Other;
            return errorCode;
        }

        public static HttpErrorType GetErrorType(SynergyErrorStatus errorCode)
        {
            // Classified by the first character of the decimal code, so 404 is ClientError, 503
            // ServerError and -1 InternalError.
            var fError = ((int)errorCode).ToString();
            // The UnityWebRequest errors have several possible meanings, depending on the first digit. 
            if (fError[0] == '1')
                return HttpErrorType.NetworkError;

            // Otherwise, we have HTTP errors! Yay! The first digit of http errors translate as follows: 
            // https://developer.mozilla.org/en-US/docs/Web/HTTP/Status
            if (fError[0] == '4')
                return HttpErrorType.ClientError;
            if (fError[0] == '5')
                return HttpErrorType.ServerError;
            if (fError[0] == '-')
                return HttpErrorType.InternalError;

            return HttpErrorType.Other;
        }


        /// <summary>
        /// Uses the enum member's UserMessage attribute; without one, or with an empty message,
        /// returns fallback or DefaultError.
        /// </summary>
        public static string GetUserMessage(SynergyErrorStatus errorCode, string fallback = null)
        {
            var fAttribute = errorCode.GetAttribute<UserMessageAttribute>();
            if (fAttribute == null || string.IsNullOrEmpty(fAttribute.Message))
                return fallback ?? DefaultError;
            return fAttribute.Message;
        }

    }

    class UserMessageAttribute : Attribute
    {
        public string Message = "";

        public UserMessageAttribute(string message)
        {
            Message = message;
        }
    }
}
