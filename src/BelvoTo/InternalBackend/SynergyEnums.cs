/*
 * Shared enums for backend work: error statuses with user-facing messages, user roles, a
 * simulated-error switch and the priority scale used to order and filter cache operations.
 */
using System;
using Newtonsoft.Json;

namespace BelvoTo.InternalBackend
{
    /// <summary>
    /// Non-negative values equal HTTP status codes, with 0 for no connection; negative values are
    /// client-side conditions. UserMessage gives each value its display text, except Other, which
    /// has none.
    /// </summary>
    [Serializable]
    public enum SynergyErrorStatus
    {
        [UserMessage("Offline Mode")] OfflineMode = -9,
        [UserMessage("Cancelled")] Cancelled = -8,
        [UserMessage("Json decode error")] JsonDecodeFail = -7,
        Other = -6,
        [UserMessage("Model dimensions too big for room")]
        ModelSizeOutOfBounds = -5,
        [UserMessage("Not enough memory.")]
        NotEnoughMemory = -4,
        [UserMessage("File content is inconsistent.")]
        FileContentInconsistent = -3,
        [UserMessage("File is no longer on backend.")]
        FileHasBeenDeleted = -2,
        [UserMessage("Could not read file.")]
        CouldNotReadFile = -1,
        [UserMessage("No internet connection.")]
        NoInternet = 0,
        [UserMessage("No content")] NoContent = 204,
        [UserMessage("Invalid request")] BadRequest = 400,
        [UserMessage("Authorization error")] Unauthorized = 401,
        [UserMessage("Server down for maintenance.")]
        Forbidden = 403,
        [UserMessage("File not found.")]
        NotFound = 404,
        [UserMessage("Server not responding.")]
        Timeout = 408,
        [UserMessage("File caching failed.")]
        Conflict = 409,
        [UserMessage("Resource no longer available.")]
        Gone = 410,
        [UserMessage("Precondition Failed.")]
        PreconditionFailed = 412,
        [UserMessage("New version available, please update now.")]
        VersionObsolete = 426,
        [UserMessage("Server error.")]
        InternalServerError = 500,
        [UserMessage("Server down for maintenance.")]
        ServiceUnavailable = 503
    }

    /// <summary>
    /// Has no explicit values, so Viewer is 0 through None at 4, and reordering the members changes
    /// their numbers.
    /// </summary>
    public enum SynergyRole
    {
        Viewer,
        Author,
        Admin,
        Guest,
        None
    }

    [Serializable]
    public enum SimErrorMode
    {
        Off,
        Error,
        Timeout
    }

    /// <summary>
    /// The numeric order matters: CacheLoader compares operations by this value and starts one only
    /// at or above the minimum priority. Background (0) is the default minimum, and LoadFirst (7)
    /// is the highest.
    /// </summary>
    public enum OperationPriority
    {
        Background = 0,
        Lower = 1,
        Low = 2,
        Medium = 3,
        High = 4,
        Higher = 5,
        Immediate = 6,
        LoadFirst = 7
    }
}
