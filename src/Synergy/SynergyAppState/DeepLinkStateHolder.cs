/*
 * Holds deep-link state: a callback handler, supplied from outside, for reading query parameters
 * and starting a session from a QR result, plus a string state field.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Synergy.StateManager;

namespace Synergy.SynergyAppState
{

public class DeepLinkStateHolder : StateHolder<DeepLinkStateHolder>
{
    public interface ICallbackHandler
    {
        public Dictionary<string, string> ExtractQueryParameters(string link);
        public bool ContainsRelevantQueryParameters(Dictionary<string, string> queryParameters);
        public Task GetQRCodeResult(string link);
        public Task<bool> StartSessionWithQRResult();
    }
    /// <summary>
    /// Not initialized here, so it stays null until a caller assigns a handler.
    /// </summary>
    public ICallbackHandler CallbackHandler;

    /// <summary>
    /// Being readonly, the StateField instance can't be replaced; only what it holds changes.
    /// </summary>
    public readonly StateField<string> DeepLinkSpaceIdResult = new StateField<string>();
}
}
