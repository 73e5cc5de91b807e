// Stand-in for the VELBEBEX headset platform SDK (Velbebex.Platform): its native calls (CLIB) and the
// Task handle of a request. No headset service here: a request gets handle 0 and nothing follows.
namespace Velbebex.Platform
{
    public class Task
    {
        public Task(ulong taskId) { }
    }

    public static class CLIB
    {
        public static ulong ppf_CloudStorage_StartNewBackup() => 0;
    }
}
