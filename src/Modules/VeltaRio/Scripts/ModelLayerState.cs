/*
 * Holds a HasBuiltModel flag beside a handler that supplies a compressed model as a byte array and
 * a string-to-bool dictionary of model layers.
 */
using System.Collections.Generic;
using Synergy.StateManager;

namespace Modules.VeltaRio.Scripts {
    public class ModelLayerState : StateHolder<ModelLayerState> {
        public interface ICallbackHandler {
            byte[] GetCompressedModelLayerModel();
            Dictionary<string, bool> GetModelLayerDictionary();
        }

        public ICallbackHandler CallbackHandler;

        public StateField<bool> HasBuiltModel = new StateField<bool>();
    }
}
