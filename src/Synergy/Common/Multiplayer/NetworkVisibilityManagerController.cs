/*
 * Keeps the model layer visibility UI in step between players. When the parent viewer root
 * finishes loading media, it finds the networked layer UI among the root's UI objects and
 * subscribes to that UI's entry-toggle event, forwarding each local toggle to the state manager. A
 * client that is not the host then asks for the host's full visibility model. Calls coming in from
 * the state manager either apply a single entry or replace the whole model from bytes. Both kinds
 * of call are ignored until the layer UI has been found.
 */
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.UI;
using BelvoTo.ContentSystem.Viewers;

namespace Synergy.Common.Multiplayer
{
    /// <summary>
    ///  This class handles the received and sent information through the multiplayerManagers. For example the visibilityModel
    ///  from the FileSceneContents.cs class
    /// </summary>
    public class NetworkVisibilityManagerController: MonoBehaviour
    {
        private MultiplayerManager _multiplayerManager;
        private MultiplayerStateManager _multiplayerStateManager;
        private ViewerRoot _root;
        private ModelViewer _modelViewer;
        /// <summary>
        /// Stays null until a media load finds a matching UI object, and every public entry point
        /// returns early while it is null.
        /// </summary>
        private ModelLayerUiNetworkedInterface _modelLayerUi;
        private void Awake()
        {
            _multiplayerStateManager = MultiplayerStateManager.Instance;
            _multiplayerManager = MultiplayerStateManager.MultiplayerManager;
            
            //Init Viewer
            _root = GetComponentInParent<ViewerRoot>();
            // The rest of this class hangs off this event: without it the layer UI is never looked
            // up and no visibility traffic starts.
            _root.OnMediaContentLoaded += OnMediaContentLoaded;
        }

        private void OnMediaContentLoaded(ContentType contentType)
        {
            if (_modelLayerUi == null)
            {
                GetModelLayerUiInstance();
            }
            if (!_multiplayerManager.IsHost())
            {
                // The client sends its own actor number. On the answering side,
                // OnRequestVisibilityModelUpdate receives an actor number and hands it, with the
                // serialized model, to ReturnRequestVisibilityModel.
                GetHostVisibilityModel(_multiplayerManager.GetUserActorNumber());
            }
        }

        private void GetHostVisibilityModel(int actorNumber)
        {
            _multiplayerStateManager.GetVisibilityModelFromActor(_root, actorNumber);
        }

        // property callback from client
        public void OnRequestVisibilityModelUpdate(int actorNumber)
        {
            if (_modelLayerUi == null)
            {
                return;
            }
            byte[] vim = _modelLayerUi.VisibilityModelToByteArray();
            _multiplayerStateManager.ReturnRequestVisibilityModel(_root, vim, actorNumber);
        }

        private void GetModelLayerUiInstance()
        {
            if (_modelLayerUi != null)
            {
                return;
            }

            // Takes the first UI object that is a ModelLayerUiNetworkedInterface. The early return
            // keeps the toggle handler from being subscribed more than once.
            foreach (IContentUI uiObject in _root.UIObjects)
            {
                _modelLayerUi = uiObject as ModelLayerUiNetworkedInterface;
                if (_modelLayerUi != null)
                {
                    _modelLayerUi.UpdateModelLayerDisplayEntry += OnUpdateVisibilityDisplayEntry;
                    return;
                }
            }
        }
        
        private void OnUpdateVisibilityDisplayEntry(string id, bool toggled)
        {
            Debug.Log("Sending Visibility entry update...");
            _multiplayerStateManager.UpdateVisibilityEntryState(_root, id, toggled);
        }
        
        // update visibility state
        public void UpdateVisibilityModelEntry(string entryId, bool toggled)
        {
            Debug.Log("Received visibility entry update...");
            if (_modelLayerUi == null)
            {
                return;
            }
            // Only the entry named by entryId changes, and the rest of the model is left as it is.
            _modelLayerUi. UpdateMeshModelLayerEntry(entryId, toggled, false);
        }
        
        // update entire model
        public void SetVisibilityModel(byte[] visibilityModelBytes)
        {
            if (_modelLayerUi == null)
            {
                return;
            }
            // The layer UI both writes and reads this byte form, so the bytes must come from
            // VisibilityModelToByteArray as called in OnRequestVisibilityModelUpdate.
            object newVisibilityModel = _modelLayerUi.VisibilityModelFromByteArray(visibilityModelBytes);

            _modelLayerUi.UpdateMeshModelLayerModel(newVisibilityModel);
        }
    }
}
