/*
 * Shows a preview avatar through a dedicated camera that renders into a render texture, with the
 * avatar held either in this box or under a caller-given local parent. CameraBoxSettings carries
 * the options for one opening. OpenAvatarCamera applies the camera settings, places AvatarHolder,
 * moves the avatar and its hand trackers into the holders with optional offsets, and subscribes to
 * the avatar's load state to toggle a loading symbol. CloseAvatarCamera reverses this: it clears
 * the subscriptions, destroys the avatar and hand children, releases and destroys the target
 * texture and hides the box. GetTexture creates render textures in the first supported blendable
 * format.
 */
using System;
using Microsoft.MixedReality.Toolkit;
using Synergy.Common.Multiplayer.Avatars;
using Synergy.StateManager;
using UnityEngine;

namespace Synergy.Common.Multiplayer
{

    public class CameraBoxSettings
    {
        public RenderTexture AvatarTexture;
        /// <summary>
        /// When set, the box runs in local mode: the holder moves under this parent and the box
        /// model and halo are left unchanged.
        /// </summary>
        public Transform LocalHolderParent;
        public bool ShowHands;
        public bool TransparentBackground;
        public bool ShowHalo;
        /// <summary>
        /// Orthographic size of the avatar camera.
        /// </summary>
        public float CameraSize = 0.5f;
        public Vector2 HaloSize;
        public Vector3 LocalHeadOffset;
        public Vector3 LocalHandPosOffset;
        public Vector3 LocalHandRotOffset;
        public Vector3 LocalShoesOffset;
        /// <summary>
        /// A value of 0 leaves the avatar's scale unchanged.
        /// </summary>
        public float LocalScaleFactor;
    }

    public class AvatarCameraBox : MonoBehaviour
    {
        public Transform AvatarHolder;
        public Transform RightHandHolder;
        public Transform LeftHandHolder;
        public RectTransform HaloImage;
        public GameObject BoxModel;
        public GameObject HaloCanvas;
        public Camera AvatarCamera;

        [SerializeField]
        private GameObject _loadSymbol;

        private SynergyAvatar _previewAvatar;
        /// <summary>
        /// Marker created once to record where AvatarHolder sat originally, so box mode can return
        /// it there.
        /// </summary>
        private Transform _originalHolderPos;

        private CameraBoxSettings _settings;


        public SynergyAvatar PreviewAvatar => _previewAvatar;

        private void OnAvatarLoadStateChanged()
        {
            if (_previewAvatar == null || _loadSymbol == null)
            {
                // Initialization isn't finished yet, or was revoked already
                return;
            }

            // Loading and LoadingOver both show the symbol and Ready hides it; any other state
            // leaves both as they are.
            switch (_previewAvatar.State.LoadState.Value)
            {
                case SynergyAvatar.LoadingState.Loading:
                    _previewAvatar.gameObject.SetActive(true);
                    _loadSymbol.SetActive(true);
                    break;

                case SynergyAvatar.LoadingState.LoadingOver:
                    _previewAvatar.gameObject.SetActive(true);
                    _loadSymbol.SetActive(true);
                    break;

                case SynergyAvatar.LoadingState.Ready:
                    _previewAvatar.gameObject.SetActive(true);
                    _loadSymbol.SetActive(false);
                    break;
            }
        }

        //sets the avatarcamera texture correctly
        public void OpenAvatarCamera(SynergyAvatar avatar, CameraBoxSettings settings)
        {
            _settings = settings;
            AvatarCamera.orthographicSize = settings.CameraSize;
            // The box takes over this texture: CloseAvatarCamera releases and destroys whatever
            // texture the camera targets.
            AvatarCamera.targetTexture = settings.AvatarTexture;
            HaloImage.sizeDelta = settings.HaloSize;

            UpdateAvatarHolderPlacement(settings);

            // Now configure new avatar
            _previewAvatar = avatar;
            // Each opening adds a subscription; CloseAvatarCamera clears all of them for this box.
            SynergyStateManager.Subscribe<AvatarCameraBox>(this, OnAvatarLoadStateChanged, avatar.State.LoadState);

            // worldPositionStays false keeps the avatar's local pose, now relative to the holder.
            avatar.transform.SetParent(AvatarHolder, false);

            if (settings.LocalScaleFactor != 0)
            {
                // Multiplies the current scale, e.g. a scale of 1 with factor 0.5 becomes 0.5.
                avatar.transform.localScale *= settings.LocalScaleFactor;
            }


            if (settings.LocalHeadOffset != Vector3.zero)
            {
                avatar.transform.localPosition += settings.LocalHeadOffset;
            }

            avatar.RightHandTrackerObject.transform.SetParent(RightHandHolder, false);
            // The chained assignment zeroes both trackers; the left one is reset before its own
            // reparenting, which keeps local values, so it also ends at its holder's origin.
            avatar.RightHandTrackerObject.transform.localPosition = avatar.LeftHandTrackerObject.transform.localPosition = Vector3.zero;
            avatar.LeftHandTrackerObject.transform.localRotation = avatar.RightHandTrackerObject.transform.localRotation = Quaternion.identity;
            avatar.LeftHandTrackerObject.transform.SetParent(LeftHandHolder, false);

            if (settings.LocalHandPosOffset != Vector3.zero ||
                settings.LocalHandRotOffset != Vector3.zero)
            {
                avatar.RightHandTrackerObject.transform.SetLocalPositionAndRotation(settings.LocalHandPosOffset, Quaternion.Euler(settings.LocalHandRotOffset));
                // The left hand mirrors the x offset: (0.1, 0, 0.2) on the right gives (-0.1, 0,
                // 0.2) on the left, with the same rotation.
                avatar.LeftHandTrackerObject.transform.SetLocalPositionAndRotation(new Vector3(-settings.LocalHandPosOffset.x, settings.LocalHandPosOffset.y, settings.LocalHandPosOffset.z), Quaternion.Euler(settings.LocalHandRotOffset));
            }

            if (settings.LocalShoesOffset != Vector3.zero)
            {
                avatar.ShoeParent.transform.localPosition += settings.LocalShoesOffset;
            }


            avatar.RightHandTrackerObject.SetActive(settings.ShowHands);
            avatar.RightHandTrackerObject.GetComponentInChildren<AvatarHand>().SetHandVisibility(settings.ShowHands, false);
            avatar.LeftHandTrackerObject.SetActive(settings.ShowHands);
            avatar.LeftHandTrackerObject.GetComponentInChildren<AvatarHand>().SetHandVisibility(settings.ShowHands, false);

            gameObject.SetActive(true);

            // Local mode returns before the box model and halo toggles below.
            if (settings.LocalHolderParent != null)
            {
                // Nothing more needed for local box
                return;
            }

            // A transparent background hides the box model so only the avatar renders.
            BoxModel.SetActive(!settings.TransparentBackground);
            HaloCanvas.SetActive(settings.ShowHalo);
        }

        /// <summary>
        /// This method updates the placement of the _avatarHolder dependent on if the avatarCameraBox is in the scene (not running locally), or running locally. 
        /// If we are in a scene, then the avatar is moved to the camera box, otherwise it is moved to the preferred holder parent in the prefab of the avatarCameraBox
        /// </summary>
        /// <param name="settings"></param>
        private void UpdateAvatarHolderPlacement(CameraBoxSettings settings)
        {
            if (_originalHolderPos == null)
            {
                //obtain the original placement
                _originalHolderPos = new GameObject("originalHolderPos").transform;
                // Parenting with false puts the marker exactly on the holder's pose; reparenting
                // to the holder's parent with true keeps that world pose, leaving the marker as a
                // sibling at the original spot.
                _originalHolderPos.SetParent(AvatarHolder, false);
                _originalHolderPos.SetParent(AvatarHolder.parent, true);
            }

            if (settings.LocalHolderParent != null)
            {
                AvatarHolder.SetParent(settings.LocalHolderParent, false);
                if(_loadSymbol != null)
                {
                    // In local mode the loading symbol faces the main camera and its canvas sorts
                    // on its own; in box mode it faces AvatarCamera.
                    _loadSymbol.EnsureComponent<FaceCameraAroundParentY>().CamT = Camera.main.transform;
                    Canvas uiCanvas = _loadSymbol.GetComponent<Canvas>();
                    if(uiCanvas != null)
                    {
                        uiCanvas.overrideSorting = true;
                    }
                }

            }
            else
            {
                AvatarHolder.SetParent(_originalHolderPos, false);       
                if(_loadSymbol != null)
                {
                    _loadSymbol.EnsureComponent<FaceCameraAroundParentY>().CamT = AvatarCamera.transform;
                }             
            }

            // Resets the holder's pose under its new parent, clearing any earlier SetAvatarAngle
            // rotation.
            AvatarHolder.localPosition = Vector3.zero;
            AvatarHolder.localRotation = Quaternion.identity;
            AvatarHolder.localScale = Vector3.one;

            // In box mode the holder goes back under its original parent, keeping the marker's
            // world pose.
            if (settings.LocalHolderParent == null) AvatarHolder.SetParent(_originalHolderPos.parent, true);
        }

        public void CloseAvatarCamera()
        {
            SynergyStateManager.ClearAllSubscriptions<AvatarCameraBox>(this);

            if (_previewAvatar != null)
            {
                // Detaching first takes the avatar out of the holder now, since Destroy only takes
                // effect at the end of the frame.
                _previewAvatar.transform.SetParent(null);
                Destroy(_previewAvatar.gameObject);
                DestroyChildrenOf(RightHandHolder);
                DestroyChildrenOf(LeftHandHolder);
                _previewAvatar = null;

            }

            RenderTexture oldTexture = AvatarCamera.targetTexture;
            if (oldTexture != null)
            {
                AvatarCamera.targetTexture = null;
                oldTexture.Release();
                Destroy(oldTexture);
            }

            gameObject.SetActive(false);
        }

        public RenderTexture GetAvatarTexture()
        {
            return AvatarCamera.targetTexture;
        }

        public void SetAvatarAngle(float dragAngle)
        {
            // Sets local yaw, while GetAvatarAngle reads world yaw in 0–360; with unrotated
            // parents, SetAvatarAngle(-30) reads back as 330.
            AvatarHolder.localRotation = Quaternion.Euler(0, dragAngle, 0);
        }

        public float GetAvatarAngle()
        {
            return AvatarHolder.rotation.eulerAngles.y;
        }

        private void DestroyChildrenOf(Transform childHolder)
        {
            while (childHolder.childCount > 0)
            {
                Transform childTransf = childHolder.GetChild(0);
                // Destroy is deferred, so without detaching childCount would not drop and this
                // loop would never end.
                childTransf.SetParent(null);
                Destroy(childTransf.gameObject);
            }
        }

        public static RenderTexture GetTexture(int width, int height)
        {
            RenderTextureFormat avatarRenderTextureFormat = RenderTextureFormat.Default;
            // ARGBHalf is tried first, then ARGB32; if neither supports blending, Default is used,
            // always with a 24-bit depth buffer and sRGB.
            RenderTextureFormat[] preferredFormats = new RenderTextureFormat[] { RenderTextureFormat.ARGBHalf, RenderTextureFormat.ARGB32 };
            foreach (RenderTextureFormat format in preferredFormats)
            {
                if (SystemInfo.SupportsRenderTextureFormat(format) && SystemInfo.SupportsBlendingOnRenderTextureFormat(format))
                {
                    avatarRenderTextureFormat = format;
                    break;
                }
            }

            return new RenderTexture(width, height, 24, avatarRenderTextureFormat, RenderTextureReadWrite.sRGB);
        }
    }
}
