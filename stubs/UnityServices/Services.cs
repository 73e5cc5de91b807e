// Stand-in for Unity Gaming Services (Unity.Services.Core, Unity.Services.Analytics): initialization
// completes at once; analytics sends nothing anywhere.
using System.Threading.Tasks;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initializing, Initialized }

    public static partial class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }

        /// <summary>
        /// Goes straight to Initialized and can never fail, unlike Unity's, which passes through
        /// Initializing and can throw.
        /// </summary>
        public static Task InitializeAsync()
        {
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }
    }
}

namespace Unity.Services.Analytics
{
    public partial class AnalyticsService
    {
        public static AnalyticsService Instance { get; } = new AnalyticsService();
        public void StartDataCollection() { }
        public void StopDataCollection() { }
        public void RequestDataDeletion() { }
    }
}
