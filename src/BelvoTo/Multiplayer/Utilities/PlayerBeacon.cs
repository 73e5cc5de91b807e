/*
 * Shows a beacon object when either the local P key is held or a remote signal is active, and
 * hides it only when both are off. Two flags record the two sources separately, so releasing one
 * does not hide a beacon the other still wants. When billboarding is on, the beacon turns each
 * frame to face the head given to Initialize, rotating about the vertical axis only.
 */
using UnityEngine;

namespace BelvoTo.Multiplayer.Utilities
{
    public class PlayerBeacon : MonoBehaviour
    {
        [SerializeField] private bool _billboard = true;
        [SerializeField] private GameObject _beaconObject = default;

        private Transform _playerHead;
        private MeshRenderer _beaconRenderer;
        private bool _localActivation;
        private bool _remoteActivation;

        private void Awake()
        {
            // Includes inactive children, so the renderer is found even while the beacon is
            // hidden.
            _beaconRenderer = _beaconObject.GetComponentInChildren<MeshRenderer>(true);
        }

        public void Initialize( Transform playerHead )
        {
            _playerHead = playerHead;
        }

        private void OnDisable()
        {
            CancelInvoke();
        }

        void Update()
        {
            // Only the frames where P goes down or comes up change anything; holding the key does
            // nothing more.
            if (Input.GetKeyDown(KeyCode.P) && _beaconObject != null)
            {
                SetBeaconActiveLocal(true);
            }
            else if (Input.GetKeyUp(KeyCode.P)&& _beaconObject != null)
            {
                SetBeaconActiveLocal(false);
            }
            
            if(_billboard)
                faceUser();
        }

        public void SetBeaconMaterial( Material newMaterial )
        {
            _beaconRenderer.material = newMaterial;
        }
        
        public void SetBeaconActive( bool active )
        {
            
            if (_beaconObject == null) return; 
            
            // The remote flag is stored first. Turning it on always shows the beacon, while
            // turning it off hides the beacon only if the local key is not held.
            _remoteActivation = active;
            
            if(_remoteActivation)
            {
                _beaconObject.SetActive(true);
            }
            else if (!_remoteActivation && !_localActivation)
            {
                _beaconObject.SetActive(false);
            }
                
        }
        
        /// <summary>
        /// Keyboard counterpart of SetBeaconActive; releasing the key keeps the beacon visible
        /// while a remote signal is still on.
        /// </summary>
        public void SetBeaconActiveLocal( bool active )
        {
                if( active )
                {
                    _localActivation = true;
                    _beaconObject.SetActive(true);
                }
                else
                {
                    _localActivation = false;
                    if(!_remoteActivation)
                        _beaconObject.SetActive(false);
                }
        }

        #region Local Procedural Animations

        private void faceUser()
        {
            if(_playerHead == null) return;

            Vector3 toPos = transform.position;
            Vector3 fromPos = _playerHead.position;

            // Flattening both heights keeps the rotation to yaw only, so the beacon stays upright
            // however high the head is.
            toPos.y = 0;
            fromPos.y = 0;
            
            var direction = fromPos - toPos;
            
            // LookRotation has no defined result for a zero vector, so the rotation is left as it
            // is when the head is directly above or below.
            if( direction != Vector3.zero )
            {
                var rotation = Quaternion.LookRotation( direction, Vector3.up );
                transform.rotation = rotation;
            }
        }
        
        #endregion
    }
}
