/*
 * Shared state for simulating backend failures. A mode selects Error or Timeout, and a countdown
 * delays the first failure. Each test method checks the mode first and only then runs the
 * countdown, so calls made while the other mode is active do not consume the countdown. The status
 * code, reason phrase and cache-miss flag are also held here.
 */
using System.Net;
using Synergy.StateManager;

namespace BelvoTo.InternalBackend
{
    public class SimErrorState : StateHolder<SimErrorState>
    {
        public ICallbackHandler CallbackHandler;

        public StateField<SimErrorMode> SimErrorMode = new StateField<SimErrorMode>(InternalBackend.SimErrorMode.Off);
        public StateField<int> FailAfterCalls = new StateField<int>(0);
        public StateField<int> CountDownToFail = new StateField<int>(0);
        public StateField<bool> SimulateCacheMiss = new StateField<bool>(false);

        public StateField<HttpStatusCode> ErrorCode = new StateField<HttpStatusCode>(HttpStatusCode.NotFound);
        public StateField<string> ErrorPhrase = new StateField<string>("Simulated error");


        public bool TestIfCallShouldError()
        {
            return SimErrorMode.Value == InternalBackend.SimErrorMode.Error && DoCountdown();
        }

        public bool TestIfCallShouldTimeout()
        {
            return SimErrorMode.Value == InternalBackend.SimErrorMode.Timeout && DoCountdown();
        }

        /// <summary>
        /// Decrements while positive and reports true once the counter reaches zero. Starting at 2
        /// in Error mode, the first call leaves 1 and returns false, the second leaves 0 and
        /// returns true, and every later call also returns true.
        /// </summary>
        private bool DoCountdown()
        {
            if (CountDownToFail.Value > 0)
            {
                CountDownToFail.Set(CountDownToFail.Value - 1);
            }

            return CountDownToFail <= 0;
        }

        public interface ICallbackHandler
        {
            void ClearCache();
        }
    }
}
