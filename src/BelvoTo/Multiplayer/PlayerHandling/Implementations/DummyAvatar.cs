/*
 * Mirrors a player's head and two hands from network transform packages and reports its own pose
 * back in the same format. UpdateTransformValues places the root object as the head and the two
 * hand transforms, hiding any part whose incoming position is zero or NaN. GetTransformValues
 * reads world poses back, leaving a hand at zero while its local position stays at zero. Wand
 * pointers found on the hand objects in Awake are switched each frame from the hand position and
 * the show flags set by ControllerPointerDisplayUpdated. One color is shared by both wands, the
 * avatar mesh material and the nametag background, applied in Start and again on every SetColor.
 */
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.Multiplayer.Utilities;
using TMPro;
using System;
namespace BelvoTo.Multiplayer.PlayerHandling.Implementations
{
    public class DummyAvatar : MonoBehaviour, IPlayerAvatar
    {
        /// <summary>
        /// Optional hand transforms; each null check below skips that hand, and Awake looks for a
        /// WandPointerNetworked on each assigned hand.
        /// </summary>
        [SerializeField] private Transform _leftHandTransform;
        [SerializeField] private Transform _rightHandTransform;

        [SerializeField] private Text _usernameText;
        [SerializeField] private TextMeshProUGUI _tmpUsernameText;
        [SerializeField] private Color _pointerColor;
        [SerializeField] private Image _nametagBackgroundImage;

        /// <summary>
        /// GetScaledPosition divides outgoing positions by this and multiplies incoming ones;
        /// nothing shown changes it from 1, so both directions currently pass positions through
        /// unchanged.
        /// </summary>
        float _scaleFactor = 1f;
        [SerializeField] private Renderer _avatarMesh;
        [SerializeField] private int _materialMeshIndex;

        /// <summary>
        /// Local hand positions cached by GetTransformValues. They only matter when a hand is now
        /// at local zero: a non-zero cached value makes that call report the hand once more before
        /// it is left at zero.
        /// </summary>
        Vector3 _previousLeftHandPosition;
        Vector3 _previousRightHandPosition;

        WandPointerNetworked _leftWandPointer;
        WandPointerNetworked _rightWandPointer;

        bool _showLeftWandPointer;
        bool _showRightWandPointer;

        /// <summary>
        /// Pointers are looked up once here, before Start's ApplyColor and the first Update write
        /// to them; a hand without the component leaves its pointer field null.
        /// </summary>
        void Awake()
        {
            if (_leftHandTransform != null)
                _leftWandPointer = _leftHandTransform.GetComponent<WandPointerNetworked>();

            if (_rightHandTransform != null)
                _rightWandPointer = _rightHandTransform.GetComponent<WandPointerNetworked>();
        }

        void Start()
        {
            ApplyColor();
        }

        /// <summary>
        /// Each pointer is shown only while its hand sits away from local zero and its show flag is
        /// set. For example, a hand at local (0,0,0) keeps its pointer off even with the flag on.
        /// </summary>
        void Update()
        {
            if (_leftHandTransform != null)
                _leftWandPointer.State = _leftHandTransform.localPosition != Vector3.zero && _showLeftWandPointer;

            if (_rightHandTransform != null)
                _rightWandPointer.State = _rightHandTransform.localPosition != Vector3.zero && _showRightWandPointer;
        }

        /// <summary>
        /// The head values drive this component's own transform, so a zero or NaN head position
        /// makes SetTransform deactivate the avatar's own GameObject.
        /// </summary>
        public void UpdateTransformValues(TransformPackage newTransformValues)
        {
            SetTransform(transform, newTransformValues.HeadPosition, newTransformValues.HeadRotation);

            if (_leftHandTransform != null)
                SetTransform(_leftHandTransform.transform, newTransformValues.LeftHandPosition, newTransformValues.LeftHandRotation);

            if (_rightHandTransform != null)
                SetTransform(_rightHandTransform.transform, newTransformValues.RightHandPosition, newTransformValues.RightHandRotation);
        }

        /// <summary>
        /// Positions are world space divided by the scale factor. The package comes from the
        /// default constructor rather than TransformPackage.CreateNew, so its scale fields stay 0,
        /// no invalid flags are set and an unreported hand keeps position zero.
        /// </summary>
        public TransformPackage GetTransformValues()
        {
            TransformPackage package = new TransformPackage();

            package.HeadPosition = GetScaledPosition(transform.position, false);
            package.HeadRotation = transform.rotation;

            package.LeftHandRotation = Quaternion.identity;
            package.RightHandRotation = Quaternion.identity;

            // Hand position is filled when local position changed since the last call or is
            // non-zero; otherwise it stays zero, which receivers treat as untracked and hide.
            if (_leftHandTransform != null)
            {
                // check if has changed
                if (_previousLeftHandPosition != _leftHandTransform.localPosition || _leftHandTransform.localPosition != Vector3.zero)
                {
                    package.LeftHandPosition = GetScaledPosition(_leftHandTransform.position, false);
                    // Cached local position is kept for the next change comparison.
                    _previousLeftHandPosition = _leftHandTransform.localPosition;
                }
                package.LeftHandRotation = _leftHandTransform.rotation;
            }

            // Same rule as the left hand: the right hand is left at position zero only if it is at
            // local zero now and was at local zero on the last call. Its rotation is sent either
            // way.
            if (_rightHandTransform != null)
            {
                // check if has changed
                if (_previousRightHandPosition != _rightHandTransform.localPosition || _rightHandTransform.localPosition != Vector3.zero)
                {
                    package.RightHandPosition = GetScaledPosition(_rightHandTransform.position, false);
                    _previousRightHandPosition = _rightHandTransform.localPosition;
                }
                package.RightHandRotation = _rightHandTransform.rotation;
            }

            return package;
        }

        public Transform GetTransform()
        {
            return transform;
        }

        /// <summary>
        /// Writes to whichever name label is assigned: the UI Text, the TextMeshPro one, or both.
        /// </summary>
        public void SetPlayerName(string playerName)
        {
            if (_usernameText != null)
                _usernameText.text = playerName;

            if (_tmpUsernameText != null)
                _tmpUsernameText.text = playerName;
        }

        public GameObject CurrentInstantiatedAvatarModel { get; private set; }
        public event Action<GameObject> OnAvatarModelSet;

        /// <summary>
        /// The previous model is destroyed before the new one is parented, so the avatar holds one
        /// current model.
        /// </summary>
        public void SetNewAvatarModel(GameObject model)
        {
            // Delete old local avatar model
            if (CurrentInstantiatedAvatarModel != null)
                Destroy(CurrentInstantiatedAvatarModel);

            // With worldPositionStays false, the model keeps its local position, rotation and
            // scale relative to the avatar instead of its world pose.
            model.transform.SetParent(transform, false);
            CurrentInstantiatedAvatarModel = model;
            // Listeners run after CurrentInstantiatedAvatarModel is updated, so the property
            // already returns the new model.
            OnAvatarModelSet?.Invoke(model);
        }

        public GameObject HeadTrackerObject => gameObject;
        public GameObject LeftHandTrackerObject => _leftHandTransform.gameObject;
        public GameObject RightHandTrackerObject => _rightHandTransform.gameObject;

        public void SetColor(Color color)
        {
            _pointerColor = color;
            ApplyColor();
        }

        /// <summary>
        /// Only stores the flag for a hand that exists. The networked player argument is ignored
        /// here, and the pointer changes on the next Update.
        /// </summary>
        public void ControllerPointerDisplayUpdated(bool right, bool show, NetworkedPlayer networkedPlayer = null)
        {
            if (right && _rightHandTransform != null)
                _showRightWandPointer = show;
            else if (!right && _leftHandTransform != null)
                _showLeftWandPointer = show;
        }

        /// <summary>
        /// Pointers, mesh material and nametag receive the same color; a null hand transform,
        /// renderer or image skips that target.
        /// </summary>
        private void ApplyColor()
        {
            if (_leftHandTransform != null)
                _leftWandPointer.Color = _pointerColor;

            if (_rightHandTransform != null)
                _rightWandPointer.Color = _pointerColor;

            // The color goes to the "_Color" property of the material at _materialMeshIndex among
            // the renderer's materials.
            if (_avatarMesh != null)
                _avatarMesh.materials[_materialMeshIndex].SetColor("_Color", _pointerColor);

            if (_nametagBackgroundImage != null)
                _nametagBackgroundImage.GetComponent<Image>().color = _pointerColor;
        }
        /// <summary>
        /// Positions exactly at the origin count as invalid along with NaN components, since zero
        /// is what GetTransformValues sends for an unreported hand. An invalid part is deactivated
        /// and keeps its last pose.
        /// </summary>
        private void SetTransform(Transform oTransform, Vector3 position, Quaternion rotation)
        {
            // check for invalid transform data
            if (position != Vector3.zero && !float.IsNaN(position.x) && !float.IsNaN(position.y) && !float.IsNaN(position.z))
            {
                oTransform.position = GetScaledPosition(position, true);
                oTransform.rotation = rotation;
                oTransform.gameObject.SetActive(true);
            }
            else
            {
                oTransform.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Passing true multiplies (incoming) and false divides (outgoing), so a round trip
        /// restores the position. With a factor of 2, (4,0,0) is sent as (2,0,0) and placed back at
        /// (4,0,0).
        /// </summary>
        private Vector3 GetScaledPosition(Vector3 inputPosition, bool scale)
        {
            if (!scale)
                return inputPosition / _scaleFactor;
            else
                return inputPosition * _scaleFactor;
        }
    }
}
