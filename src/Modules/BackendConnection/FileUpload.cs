
namespace Modules.BackendConnection
{
    /// <summary>
    /// Uploads of the content system, through the backend it was made with.
    /// </summary>
    public class FileUpload
    {
        private readonly BelvoTo.InternalBackend.BackendConnection _backend;

        public FileUpload(BelvoTo.InternalBackend.BackendConnection backend)
        {
            _backend = backend;
        }
    }
}
