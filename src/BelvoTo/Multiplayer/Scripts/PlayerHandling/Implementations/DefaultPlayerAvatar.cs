/*
 * Moves an avatar with keyboard and mouse and reports its head and hand poses in a
 * TransformPackage. Each frame, W, A, S and D shift the root along its own axes, and the mouse
 * turns the root around its vertical axis and tilts the head. SetNewAvatarModel replaces the
 * parented model and raises OnAvatarModelSet. Names, colors, pointer updates and received packages
 * are ignored.
 */
using System;
using UnityEngine;
using BelvoTo.Multiplayer.PlayerHandling;

namespace BelvoTo.Multiplayer.Scripts.PlayerHandling.Implementations
{
        #region OLD
    public class DefaultPlayerAvatar : MonoBehaviour, IPlayerAvatar
    {
        [SerializeField] GameObject _head;
        [SerializeField] GameObject _leftHand;
        [SerializeField] GameObject _rightHand;

        void Update()
        {
            // Directions are summed without normalizing, so speed is one unit per second on one
            // key and about 1.41 diagonally, and opposite keys cancel. For example, W and D over a
            // 0.02 s frame move about 0.028 units.
            Vector3 walkingDirection = Vector3.zero;

            if (Input.GetKey(KeyCode.W))
            {
                walkingDirection = walkingDirection + transform.forward;
            }
            if (Input.GetKey(KeyCode.S))
            {
                walkingDirection = walkingDirection - transform.forward;
            }
            if (Input.GetKey(KeyCode.A))
            {
                walkingDirection = walkingDirection - transform.right;
            }
            if (Input.GetKey(KeyCode.D))
            {
                walkingDirection = walkingDirection + transform.right;
            }
            transform.position = transform.position + (walkingDirection * Time.deltaTime);

            // Yaw goes on the root and pitch on the head, so the root's forward, and with it
            // walking, ignores pitch. Mouse Y is negated so that moving the mouse up tilts the
            // head up.
            float mouseX = Input.GetAxis("Mouse X");
            float mouseY = Input.GetAxis("Mouse Y");

            transform.Rotate(0,mouseX, 0);
            _head.transform.Rotate(-mouseY, 0, 0);
        }

        public void UpdateTransformValues(TransformPackage newTransformValues)
        {
        }

        /// <summary>
        /// Hands are reported only while active in the hierarchy; any missing part keeps
        /// CreateNew's zero position and identity rotation.
        /// </summary>
        public TransformPackage GetTransformValues()
        {
            TransformPackage package = TransformPackage.CreateNew();

            if (_head != null)
            {
                package.HeadPosition = _head.transform.position;
                package.HeadRotation = _head.transform.rotation;
            }

            if (_leftHand != null && _leftHand.activeInHierarchy)
            {
                package.LeftHandPosition = _leftHand.transform.position;
                package.LeftHandRotation = _leftHand.transform.rotation;
            }

            if (_rightHand != null && _rightHand.activeInHierarchy)
            {
                package.RightHandPosition = _rightHand.transform.position;
                package.RightHandRotation = _rightHand.transform.rotation;
            }

            return package;
        }

        public Transform GetTransform()
        {
            return transform;
        }

        public void SetPlayerName(string name)
        {
        }

        public GameObject CurrentInstantiatedAvatarModel { get; private set; }
        /// <summary>
        /// Destroys any previous model, parents the new one keeping its local pose, then notifies
        /// listeners.
        /// </summary>
        public void SetNewAvatarModel(GameObject model)
        {
            // Delete old local avatar model
            if (CurrentInstantiatedAvatarModel != null)
                Destroy(CurrentInstantiatedAvatarModel);

            model.transform.SetParent(transform, false);
            CurrentInstantiatedAvatarModel = model;
            OnAvatarModelSet?.Invoke(model);
        }
        public event Action<GameObject> OnAvatarModelSet;

        public GameObject HeadTrackerObject => _head;
        public GameObject LeftHandTrackerObject => _leftHand;
        public GameObject RightHandTrackerObject => _rightHand;

        public void SetColor(Color color) { }

        public void ControllerPointerDisplayUpdated(bool right, bool show, NetworkedPlayer networkedPlayer = null) { }
    }

    #endregion
}
