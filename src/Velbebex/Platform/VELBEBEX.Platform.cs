/*
 * Starts a cloud storage backup through CLIB and wraps the returned value in a Task.
 */
namespace Velbebex.Platform
{
    public class CloudStorageService
    {
        public static Task StartNewBackup()
        {
            return new Task(CLIB.ppf_CloudStorage_StartNewBackup());
        }
    }
}
