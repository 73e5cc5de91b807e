using Synergy.SynergyAppState;
using Synergy.StateManager;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.UnityUtil;

namespace Synergy.Common.Multiplayer
{
    /// <summary>
    /// Keeps model animation play state, clip, wrap mode, progress and direction the same across
    /// the session, with the host's state taking priority.
    /// </summary>
    [RequireComponent(typeof(ViewerRoot))]
    public class NetworkedModelAnimationController : MonoBehaviour, ModelAnimationState.ICallbackHandler
    {
        private MultiplayerManager _multiplayerManager;
        private MultiplayerStateManager _multiplayerStateManager;
        private ViewerRoot _root;
        private ModelViewer _modelViewer;
        private ModelAnimationState _modelAnimationState;

        /// <summary>
        /// Set while a remote state is being applied, so the change callbacks it causes are not
        /// sent back out, which would cause an echo loop.
        /// </summary>
        private bool _receivingUpdate;
        /// <summary>
        /// Set while subscribing, in case subscribing fires the callback at once. Without it, a
        /// client would send its default state before it receives the host's.
        /// </summary>
        private bool _skipBroadcastOnSubscribe;

        void Awake()
        {
            // Get MultiplayerStateManager Instance. Will have no effect in single user sessions
            _multiplayerStateManager = MultiplayerStateManager.Instance;
            _multiplayerManager = MultiplayerStateManager.MultiplayerManager;

            _root = GetComponent<ViewerRoot>();
            _root.OnMediaContentLoaded += OnMediaContentLoaded;
        }

        private void OnMediaContentLoaded(ContentType type)
        {
            // Check if we have a model viewer
            if (!InitializeReferences()) return;

            // The subscription has to happen before the host request, so the reply arrives to an
            // animation state that is already wired up.
            SubscribeToAnimationStateHolder();

            // Only get the host state, if we are not the host
            if (!_multiplayerManager.IsHost())
            {
                GetHostState();
            }
        }

        private bool InitializeReferences()
        {
            _modelViewer = _root.Viewer as ModelViewer;

            // Reached only when the load produced a model viewer. Any other content disables this
            // component until the next load.
            if (_modelViewer != null)
                return true;

            // we don't have a model viewer, stop this script from running, it will be enabled when a new object is loaded
            base.enabled = false;
            return false;
        }

        private void SubscribeToAnimationStateHolder()
        {
            _skipBroadcastOnSubscribe = true;

            _modelAnimationState = _modelViewer.ModelAnimationState;
            _modelAnimationState.CallbackHandler = this;

            // OnRequestAnimationControllerState runs when play state, clip or wrap mode change.
            // Progress and reverse are not watched here and are sent through BroadcastProgress.
            SynergyStateManager.Subscribe(this, OnRequestAnimationControllerState,
                _modelAnimationState.PlayState,
                _modelAnimationState.Clip,
                _modelAnimationState.WrapMode);

            _skipBroadcastOnSubscribe = false;
        }

        private void OnDisable()
        {
            // Disabling removes the subscriptions, and the next content load adds them again.
            SynergyStateManager.ClearAllSubscriptions(this);
        }

        public void SetAnimationControllerState(string animationUiState)
        {
            if (_modelViewer == null || _modelAnimationState == null)
            {
                return;
            }

            // The flag is not reset if parsing or applying throws, and in that case later local
            // changes would stop being sent.
            _receivingUpdate = true;

            // deserialize
            ModelAnimationSerializationClass receivedAnimationUiState =
                JsonHelper.FromJson<ModelAnimationSerializationClass>(animationUiState);

            // apply
            SynergyStateManager.CallbackAsOne(() =>
            {
                // Every field is set inside CallbackAsOne, so subscribers see one combined change
                // and not five separate ones.
                _modelAnimationState.PlayState.Set(receivedAnimationUiState.PlayState);
                _modelAnimationState.Progress.Set(receivedAnimationUiState.Progress);
                _modelAnimationState.Reverse.Set(receivedAnimationUiState.Reverse);
                _modelAnimationState.Clip.Set(receivedAnimationUiState.Clip);
                _modelAnimationState.WrapMode.Set(receivedAnimationUiState.WrapMode);
            });

            _receivingUpdate = false;
        }

        private void GetHostState()
        {
            if (_multiplayerStateManager == null)
            {
                return;
            }

            _multiplayerStateManager.GetAnimationControllerStateFromHost(_root);
        }

        // State is only broadcast from the host, otherwise clients recursively update each other's animation state
        // The client is polling the host here, to make sure their animation state is synced
        public void OnRequestAnimationControllerState()
        {
            // null check
            if (_modelViewer == null)
            {
                return;
            }

            // More null checks
            if (_multiplayerStateManager == null)
            {
                return;
            }

            // Stop sending broadcast if we are receiving an update to prevent recursion
            if (_receivingUpdate)
            {
                return;
            }

            // Skip broadcast while subscribing, so we do not overwrite other host states.
            if (_skipBroadcastOnSubscribe)
            {
                return;
            }

            string animationState =
                JsonHelper.ToJson(_modelAnimationState.ToSerializationClass());

            _multiplayerStateManager.UpdateAnimationState(_root, animationState);
        }

        /// <summary>
        /// A public entry point for progress changes, which the subscription does not track.
        /// </summary>
        public void BroadcastProgress()
        {
            OnRequestAnimationControllerState();
        }
    }
}
