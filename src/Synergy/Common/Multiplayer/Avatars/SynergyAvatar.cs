/*
 * Drives one rigged avatar. It places the hands and head from trackers, recolours skin and hair,
 * runs the floating name UI, and rebuilds the worn parts from content files. Initialize must run
 * first: it registers with the manager, captures the base renderers, unifies the eye materials and
 * shows gray placeholder materials. After that, SetAvatarSettings, UpdateAvatar or UpdateEquipment
 * store id lists and run UpdateComponents. Under a semaphore, that call fetches file infos, keeps
 * one file per category tag, loads models, drops blocked or disallowed types, resets the rig and
 * clones each renderer onto the avatar's bones. Scale bones, disabled objects, saved bone poses
 * and the queue of models to destroy are shared state that tie the reset, equip and cleanup steps
 * together, while LoadState reports progress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using Synergy.SynergyAppState.Avatars;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.InternalBackend;
using BelvoTo.Utilities;
using BelvoTo.utilities;
using BelvoTo.CSharpUtil;

namespace Synergy.Common.Multiplayer.Avatars
{
    public class SynergyAvatar : MonoBehaviour
    {
        /// <summary>
        /// Shader keyword switched on by MakeMaterialTransparent together with the blend properties
        /// below.
        /// </summary>
        private const string k_SURFACE_TYPE_TRANSPARENT = "_SURFACE_TYPE_TRANSPARENT";
        /// <summary>
        /// A tag with this prefix names a category slot. The full tag is the key for
        /// EquipmentEntryFromTag and infosByCategory. The text after the prefix is matched against
        /// renderer names when one file fills several categories.
        /// </summary>
        private const string AvatarCategoryTagPrefix = "|milarex|avatar|";

        [SerializeField]
        private Gender _gender;
        [SerializeField]
        private Sprite _thumbnail;
        private int _hairIndex;
        [SerializeField]
        private ClothesType _clothesType;

        /// <summary>
        /// Both hands are parented under these tracker objects by SetLeftHandTransform and
        /// SetRightHandTransform. Update polls their activeSelf each frame to show or hide the
        /// tracker visuals on the hands.
        /// </summary>
        [Header("Tracker References")]
        [SerializeField]
        private GameObject _rightHandTracker;
        [SerializeField]
        private GameObject _leftHandTracker;
        /// <summary>
        /// When set, Shoes clones attach here instead of to the bone matching their source parent's
        /// name.
        /// </summary>
        [SerializeField]
        private Transform _shoeParent;

        [Header("Rig References")]
        [SerializeField]
        private GameObject _avatarModel;
        [SerializeField]
        private Transform _head;
        [SerializeField]
        private AvatarHand _rightHand;
        [SerializeField]
        private AvatarHand _leftHand;

        /// <summary>
        /// These four pointers move to equipped clones in UpdatePointers and are copied back from
        /// the _original fields on every reset. The colour setters act on whichever renderer each
        /// one points to at the time of the call.
        /// </summary>
        [Header("Renderer references")]
        [SerializeField]
        private Renderer _clothingVisuals;
        [SerializeField]
        private Renderer _headVisuals;
        [SerializeField]
        private Renderer _hairVisuals;
        [SerializeField]
        private Renderer _beardVisuals;

        /// <summary>
        /// Filled once by RememberOriginalVisuals, so later equips cannot overwrite them.
        /// _originalClothBones is set only when the base clothing is a SkinnedMeshRenderer.
        /// </summary>
        private Renderer _originalClothingVisuals;
        private Transform[] _originalClothBones;
        private Renderer _originalHeadVisuals;
        private Renderer _originalHairVisuals;
        private Renderer _originalBeardVisuals;

        [SerializeField]
        private GameObject[] _hairTypes;

        [Header("UI References")]
        [SerializeField]
        private CanvasGroup _uiCanvas;
        [SerializeField]
        private TextMeshProUGUI _nameField;
        [SerializeField]
        private TextMeshProUGUI _titleField;
        [SerializeField]
        private Image _logoField;
        [SerializeField]
        private Transform _iconParent;

        /// <summary>
        /// Set only by PutStubbleOnHeadClone and cleared on every reset, so SetHairColor tints
        /// stubble only while a stubble item is worn.
        /// </summary>
        private Material _stubbleMaterial;
        /// <summary>
        /// _eyeMaterial is the one material that all eye renderers share. _eyeTexture is the
        /// texture taken from the latest Eyes item. A reset returns both to the originals captured
        /// by UnifyEyeMaterials.
        /// </summary>
        private Material _eyeMaterial;
        private Texture _eyeTexture;
        private Texture _originalEyeTexture;
        private Material _originalEyeMaterial;
        /// <summary>
        /// Starts as the base hand texture and is reset to it at the start of each rebuild. It
        /// changes only when a Head item brings its own head renderer. SetSkinTone passes it to
        /// both hands.
        /// </summary>
        private Texture _faceTexture;
        private Texture _originalHandTexture;

        /// <summary>
        /// Created in Awake, so it is null for any caller that reads it before Awake has run.
        /// </summary>
        public AvatarLoadState State;

        /// <summary>
        /// Last head rotation requested through SetHeadLocalRotation before clamping. Awake seeds
        /// it from the rig's current local rotation.
        /// </summary>
        private Quaternion _unclampedHeadRotation;
        /// <summary>
        /// Kept so that EnableUI can stop a running fade before it starts the next one.
        /// </summary>
        private IEnumerator _uiFadeAnimationCoroutine;
        /// <summary>
        /// Set by Initialize. Loading, equipping and OnDestroy all dereference it, so Initialize
        /// must run before any of them.
        /// </summary>
        private SynergyAvatarManager _avatarManager;
        /// <summary>
        /// A null list means no filter. Included tags need at least one overlap with a file's tags
        /// to keep it, and excluded tags drop it on any overlap.
        /// </summary>
        private List<string> _includedTags;
        private List<string> _excludedTags;
        /// <summary>
        /// A null array allows every equipment type. A non-null array drops every component whose
        /// type it lacks, so an empty array drops all of them.
        /// </summary>
        private EquipmentType[] _allowedEquipment;
        /// <summary>
        /// Built lazily by the first gray pass from every renderer under the model, including
        /// inactive ones. It stays null when no gray material is assigned, and
        /// RestoreOriginalMaterials then does nothing.
        /// </summary>
        private Dictionary<Renderer, Material> _originalMaterials;

        [SerializeField]
        private Material _grayMaterial;

        /// <summary>
        /// Reapplied at the end of every rebuild, so skin and hair colours reach the newly cloned
        /// renderers.
        /// </summary>
        private AvatarSettings _latestSettings;
        /// <summary>
        /// Called once per equipped component with its fresh clones. SetFinalModifications replaces
        /// it, and null turns it off.
        /// </summary>
        private Action<AvatarComponent, List<GameObject>> _finalModificationCallback;

        /// <summary>
        /// Local hand offsets relative to the tracker. A remote avatar uses the side-specific
        /// offset plus any extra offset it is given. The local avatar uses only
        /// _localHandPositionOffset and ignores the extra position.
        /// </summary>
        private readonly Vector3 _remoteLeftHandPositionOffset = new Vector3(-0.01f, -0.03f, -0.07f);
        private readonly Vector3 _remoteRightHandPositionOffset = new Vector3(0.01f, -0.03f, -0.07f);
        private readonly Vector3 _localHandPositionOffset = new Vector3(0f, 0f, -0.07f);
        /// <summary>
        /// The left and right rotation offsets differ only in the sign of Y and Z, which mirrors
        /// one hand onto the other.
        /// </summary>
        private readonly Vector3 _leftHandRotationOffset = new Vector3(17.93f, 80.878f, 79.583f);
        private readonly Vector3 _rightHandRotationOffset = new Vector3(17.93f, -80.878f, -79.583f);

        /// <summary>
        /// Per-axis limits in degrees, applied after the angles are remapped into -180..180. Pitch
        /// may go from -50 to 70, yaw from -90 to 90 and roll from -30 to 30.
        /// </summary>
        [SerializeField]
        private Vector3 _minHeadRotation = new Vector3(-50f, -90f, -30f);
        [SerializeField]
        private Vector3 _maxHeadRotation = new Vector3(70f, 90f, 30f);
        /// <summary>
        /// When false, SetAvatarSettings ignores all settings. Direct UpdateAvatar and
        /// UpdateEquipment calls still work.
        /// </summary>
        [SerializeField]
        public bool ChooseableByUser = true;

        /// <summary>
        /// Both are captured in Awake and read by DecomposeRotation. _headOffset is in root space
        /// and _headToEyeOffset is in head space.
        /// </summary>
        private Vector3 _headOffset = Vector3.zero;
        private Vector3 _headToEyeOffset = Vector3.zero;
        /// <summary>
        /// Starts true, so Awake applies the local hand offset. SetIsLocal(false) re-applies the
        /// remote offsets.
        /// </summary>
        private bool _isLocalAvatar = true;
        private VisibilityState _visibilityState = VisibilityState.FullyVisible;
        /// <summary>
        /// Keyed by file id. UpdateFades replaces the whole map, so an id that is no longer
        /// equipped loses its remembered start time.
        /// </summary>
        private Dictionary<string, FadeState> _currentFadeStates = new Dictionary<string, FadeState>();
        /// <summary>
        /// Each entry pairs a component with the clones made for it. InternalClearAllEquipment
        /// destroys those clones and queues the component's model for destruction.
        /// </summary>
        private List<(AvatarComponent, List<GameObject>)> _currentlyEquipped = new List<(AvatarComponent, List<GameObject>)>();
        private List<Texture2D> _currentImages = new List<Texture2D>();
        /// <summary>
        /// Base objects hidden by equips: blocked renderers and replaced hand meshes.
        /// InternalResetAvatarWithoutEquipment re-activates them and then clears the list.
        /// </summary>
        private List<GameObject> _currentlyDisabled = new List<GameObject>();

        /// <summary>
        /// Added to the negated eye offset in head space in DecomposeRotation. The default moves
        /// the head pivot 0.05 along the head's local Z.
        /// </summary>
        [SerializeField]
        private Vector3 _eyeAdjustment = new Vector3(0f, 0f, 0.05f);

        /// <summary>
        /// Holds the first-seen local pose of each bone that CopyHeadBones overwrote. Entries are
        /// never removed, so a restore always returns to the rig's base pose.
        /// </summary>
        private Dictionary<Transform, (Vector3, Quaternion, Vector3)> _originalBonePos = new Dictionary<Transform, (Vector3, Quaternion, Vector3)>();
        /// <summary>
        /// Applied to every shirt scale bone by UpdateScaleBones. A reset sets the large values,
        /// and Head items choose small or large.
        /// </summary>
        private Vector3 _shirtScale = Vector3.one;
        private Vector3 _shirtOffset = Vector3.zero;
        /// <summary>
        /// Each map links an original bone to the child bone inserted under it for that item type.
        /// </summary>
        private Dictionary<Transform, Transform> _shirtScaleBones = new Dictionary<Transform, Transform>();
        private Vector3 _maskOffset = Vector3.zero;
        private Dictionary<Transform, Transform> _beardScaleBones = new Dictionary<Transform, Transform>();
        private Dictionary<Transform, Transform> _maskScaleBones = new Dictionary<Transform, Transform>();
        /// <summary>
        /// The avatar ids and equipment ids are the two caller-supplied id sources. The rebuild
        /// always combines them in the order avatar, equipment, procedure.
        /// </summary>
        private List<string> _avatarIds = new List<string>();
        private List<string> _equipmentIds = new List<string>();
        private Color _currentHairColor = Color.clear;
        /// <summary>
        /// Its initial count of 1 lets only one rebuild or reset run at a time. UpdateComponents
        /// and UserResetWithoutEquipment both take it.
        /// </summary>
        private SemaphoreSlim _componentMutex = new SemaphoreSlim(1);
        /// <summary>
        /// The full id list of the last request that got past the duplicate check. Clearing it
        /// forces the next request to rebuild.
        /// </summary>
        private List<string> _latestRequestedIds = new List<string>();
        /// <summary>
        /// Components whose loaded models FinalModelCleanup will destroy. The destruction waits
        /// until the new parts are equipped.
        /// </summary>
        private List<AvatarComponent> _componentsToDestroy = new List<AvatarComponent>();

        /// <summary>
        /// Shader property ids are looked up once and reused for every material call.
        /// </summary>
        private static readonly int BaseColorShaderProperty = Shader.PropertyToID("_BaseColor");
        private static readonly int BaseTextureShaderProperty = Shader.PropertyToID("_BaseMap");
        private static readonly int p_DstBlend = Shader.PropertyToID("_DstBlend");
        private static readonly int p_DstBlendAlpha = Shader.PropertyToID("_DstBlendAlpha");
        private static readonly int p_SrcBlend = Shader.PropertyToID("_SrcBlend");
        private static readonly int p_SrcBlendAlpha = Shader.PropertyToID("_SrcBlendAlpha");
        private static readonly int p_Surface = Shader.PropertyToID("_Surface");
        private static readonly int p_ZWrite = Shader.PropertyToID("_ZWrite");

        public Gender Gender => _gender;

        public Sprite Thumbnail => _thumbnail;

        public ClothesType ClothesType => _clothesType;

        /// <summary>
        /// Returns this avatar's own GameObject rather than a separate tracker object.
        /// </summary>
        public GameObject HeadTrackerObject => gameObject;

        public GameObject LeftHandTrackerObject => _leftHandTracker;

        public GameObject RightHandTrackerObject => _rightHandTracker;

        public Transform ShoeParent => _shoeParent;

        public AvatarHand LeftHand => _leftHand;

        public AvatarHand RightHand => _rightHand;

        /// <summary>
        /// Reset to the manager's BaseBeardOffset on each rebuild. Head and Beard items then add to
        /// it in UpdateAdjustments.
        /// </summary>
        private Vector3 _beardOffset { get; set; } = Vector3.zero;

        public Transform IconParent => _iconParent;

        public Texture FaceTexture => _faceTexture;

        /// <summary>
        /// Read during a rebuild. It pushes SelfBack items back by SelfBackOffset and runs
        /// UpdateFades. Changing it has no effect until the next rebuild.
        /// </summary>
        public bool SelfMode { get; set; }

        public bool LeftHandEnabled { get; private set; } = true;

        public bool RightHandEnabled { get; private set; } = true;

        /// <summary>
        /// The cached tracker activity that Update compares against. It starts true, so a tracker
        /// that is inactive at start hides its tracker visuals on the first Update.
        /// </summary>
        public bool leftHandTrackerActive { get; private set; } = true;

        public bool rightHandTrackerActive { get; private set; } = true;

        /// <summary>
        /// Offsets are captured from the rig's bind pose before any pose is applied.
        /// </summary>
        private void Awake()
        {
            // _headOffset is the head position in root-local space. _headToEyeOffset is the
            // estimated eye point in head-local space.
            _headOffset = transform.InverseTransformPoint(_head.position);
            _headToEyeOffset = _head.InverseTransformPoint(EstimateEyePos());
            Debug.Log("HeadToEyeOffset " + _headToEyeOffset.ToString());
            Debug.Log("HeadOffset " + _headOffset.ToString());
            _originalEyeMaterial = null;
            // _isLocalAvatar is still true here, so both hands get the local offset until
            // SetIsLocal(false) re-applies the remote ones.
            SetRightHandTransform(Vector3.zero, Vector3.zero);
            SetLeftHandTransform(Vector3.zero, Vector3.zero);
            // Seeds the unclamped rotation, so GetUnclampedHeadLocalRotation has a value before
            // any head pose arrives.
            _unclampedHeadRotation = GetHeadLocalRotation();
            State = new AvatarLoadState();
            State.Publish(false);
        }

        /// <summary>
        /// This is the mean of all head descendants whose name contains "eye" but not "end". With
        /// no match, it returns the world origin.
        /// </summary>
        private Vector3 EstimateEyePos()
        {
            // GetComponentsInChildren also returns _head itself, so the head bone counts too if
            // its name matches.
            Transform[] headChildren = _head.GetComponentsInChildren<Transform>();
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (Transform child in headChildren)
            {
                string lowerName = child.name.ToLower();
                // Example: eye bones at (0.03, 1.6, 0.1) and (-0.03, 1.6, 0.1) average to (0, 1.6,
                // 0.1). Bones whose names also contain "end" are left out of the mean.
                if (lowerName.Contains("eye") && !lowerName.Contains("end"))
                {
                    sum += child.position;
                    count++;
                }
            }
            // The guard avoids dividing by zero. With no match, the sum stays at zero.
            if (count != 0)
            {
                sum *= 1f / count;
            }
            return sum;
        }

        /// <summary>
        /// Skipped on app quit, when the manager and loaded models may already be gone.
        /// </summary>
        private void OnDestroy()
        {
            if (PlatformState.IsQuitting)
            {
                return;
            }
            // Clearing equipment queues every worn model, the cleanup then destroys the queue, and
            // only after that is the avatar unregistered.
            InternalClearAllEquipment();
            FinalModelCleanup();
            _avatarManager.UnRegisterAvatar(this);
        }

        private void SetRightHandTransform(Vector3 remotePositionOffset, Vector3 eulerAnglesOffset)
        {
            if (_rightHand != null)
            {
                Transform handTransform = _rightHand.transform;
                // The hand is re-parented first, then its local position and rotation are set
                // explicitly, so its earlier world pose does not matter.
                handTransform.SetParent(_rightHandTracker.transform);
                // The ternary binds after the addition. A local avatar therefore ignores
                // remotePositionOffset. Example: a remote right hand with the tablet offset (0,
                // -0.08, 0.02) sits at (0.01, -0.11, -0.05).
                handTransform.localPosition = _isLocalAvatar ? _localHandPositionOffset : _remoteRightHandPositionOffset + remotePositionOffset;
                handTransform.localRotation = Quaternion.Euler(_rightHandRotationOffset + eulerAnglesOffset);
            }
        }

        private void SetLeftHandTransform(Vector3 remotePositionOffset, Vector3 eulerAnglesOffset)
        {
            if (_leftHand != null)
            {
                Transform handTransform = _leftHand.transform;
                handTransform.SetParent(_leftHandTracker.transform);
                // Same rule as the right hand, but with the left remote offset and the mirrored
                // rotation.
                handTransform.localPosition = _isLocalAvatar ? _localHandPositionOffset : _remoteLeftHandPositionOffset + remotePositionOffset;
                handTransform.localRotation = Quaternion.Euler(_leftHandRotationOffset + eulerAnglesOffset);
            }
        }

        public void Initialize(SynergyAvatarManager avatarManager)
        {
            // The order matters. Originals must be remembered before any equip replaces the
            // renderer pointers, and the gray pass needs the model's materials as they are now.
            _avatarManager = avatarManager;
            _avatarManager.RegisterAvatar(this);
            RememberOriginalVisuals();
            UnifyEyeMaterials();
            InitHands();
            SetGrayVisuals();
        }

        private void RememberOriginalVisuals()
        {
            _originalBeardVisuals = _beardVisuals;
            _originalHairVisuals = _hairVisuals;
            _originalHeadVisuals = _headVisuals;
            // Reads the right hand unconditionally, so _rightHand and its visuals must be
            // assigned. Reading .material gives that renderer its own material instance.
            _originalHandTexture = _rightHand.AvatarHandVisuals.HandRenderer.material.GetTexture(BaseTextureShaderProperty);
            _faceTexture = _originalHandTexture;
            _originalClothingVisuals = _clothingVisuals;
            // The base clothing's bones are saved so that each reset can rebind the shirt to them
            // before inserting scale bones.
            SkinnedMeshRenderer skinnedClothing = _originalClothingVisuals as SkinnedMeshRenderer;
            if (skinnedClothing != null)
            {
                _originalClothBones = skinnedClothing.bones;
            }
        }

        /// <summary>
        /// All eye renderers are made to share the first eye's material, so that a single texture
        /// swap recolours both eyes.
        /// </summary>
        private void UnifyEyeMaterials()
        {
            // Searches the head renderer's parent, including the head renderer itself, and matches
            // names containing "eye" case-insensitively.
            foreach (Renderer childRenderer in _headVisuals.transform.parent.GetComponentsInChildren<Renderer>())
            {
                if (childRenderer.name.ToLower().Contains("eye"))
                {
                    // The first match keeps its own material instance, and its texture becomes the
                    // original eye texture that resets restore.
                    if (_originalEyeMaterial == null)
                    {
                        _originalEyeMaterial = childRenderer.material;
                        _originalEyeTexture = _originalEyeMaterial.GetTexture(BaseTextureShaderProperty);
                    }
                    else
                    {
                        childRenderer.material = _originalEyeMaterial;
                    }
                }
            }
        }

        private void InitHands()
        {
            if (_rightHand != null)
            {
                _rightHand.Setup(false);
            }
            if (_leftHand != null)
            {
                _leftHand.Setup(true);
            }
        }

        /// <summary>
        /// The original materials are captured only once, so a later gray pass can never record
        /// gray as the original.
        /// </summary>
        private void SetGrayVisuals()
        {
            if (_grayMaterial == null)
            {
                return;
            }
            if (_originalMaterials == null)
            {
                // Passing true includes inactive renderers, so parts hidden now are also grayed
                // and restored later.
                Renderer[] renderers = _avatarModel.GetComponentsInChildren<Renderer>(true);
                _originalMaterials = new Dictionary<Renderer, Material>();
                foreach (Renderer modelRenderer in renderers)
                {
                    _originalMaterials.Add(modelRenderer, modelRenderer.material);
                }
            }
            // Only renderers captured in the first pass are grayed. Clones added later by equips
            // are never included.
            foreach (KeyValuePair<Renderer, Material> entry in _originalMaterials)
            {
                entry.Key.material = _grayMaterial;
            }
        }

        private void RestoreOriginalMaterials()
        {
            // Every rebuild resets through this method, so the gray set at the start of a first
            // load lasts only until the equip pass.
            if (_originalMaterials != null)
            {
                foreach (KeyValuePair<Renderer, Material> entry in _originalMaterials)
                {
                    entry.Key.material = entry.Value;
                }
            }
        }

        public async void SetAvatarSettings(AvatarSettings settings)
        {
            if (ChooseableByUser)
            {
                _latestSettings = settings;
                // Null settings request an empty avatar id list. They also store null, so the
                // rebuild reapplies no colours.
                List<string> ids = settings != null ? settings.GetObjectIds() : new List<string>();
                // This is async void, so the caller cannot await it. Errors inside the rebuild are
                // logged by UpdateComponents.
                await UpdateAvatar(ids);
            }
        }

        public void UpdateColors(AvatarSettings settings)
        {
            // The settings must not be null. Skin goes to the head and hands, and hair colour goes
            // to hair, beard and stubble.
            SetSkinTone(settings.SkinTone);
            SetHairColor(settings.HairColor);
        }

        public void SetVisibility(VisibilityState visibilityState)
        {
            switch (visibilityState)
            {
                // Deactivating this object also stops Update, so tracker visibility is not polled
                // while hidden.
                case VisibilityState.Hidden:
                    gameObject.SetActive(false);
                    _avatarModel.SetActive(false);
                    break;
                // The UI stays active while the body model is hidden.
                case VisibilityState.OnlyInfoVisible:
                    gameObject.SetActive(true);
                    _avatarModel.SetActive(false);
                    break;
                case VisibilityState.FullyVisible:
                    gameObject.SetActive(true);
                    _avatarModel.SetActive(true);
                    break;
            }
        }

        public void SetTabletVisibility(bool visible)
        {
            // The tablet is shown or hidden on each hand, and then both hand poses are re-applied
            // with or without the tablet pose.
            LeftHand?.SetTabletVisibility(visible);
            RightHand?.SetTabletVisibility(visible);
            if (visible)
            {
                // For a remote avatar the hands drop 0.08 and move 0.02 forward. For the local
                // avatar only the roll changes, by -47 on the left and +47 on the right.
                Vector3 offset = Vector3.down * 0.08f + Vector3.forward * 0.02f;
                SetLeftHandTransform(offset, new Vector3(0f, 0f, -47f));
                SetRightHandTransform(offset, new Vector3(0f, 0f, 47f));
                return;
            }
            SetLeftHandTransform(Vector3.zero, Vector3.zero);
            SetRightHandTransform(Vector3.zero, Vector3.zero);
        }

        public void SetHeadLocalRotation(Quaternion targetRotation)
        {
            // The raw request is kept for GetUnclampedHeadLocalRotation before clamping limits
            // what the rig shows.
            _unclampedHeadRotation = targetRotation;
            // Euler angles from Unity lie in 0..360, so they are shifted into -180..180 first.
            // Without that, a small downward tilt such as 350 would clamp to the maximum rather
            // than to -10.
            Vector3 clamped = VectorExtensions.Clamp(RemapRotationBetweenNegative180ToPositive180(targetRotation.eulerAngles), _minHeadRotation, _maxHeadRotation);
            _head.localRotation = Quaternion.Euler(clamped);
        }

        /// <summary>
        /// Splits a tracked eye pose into a body (base) rotation plus offset and a head pitch. Only
        /// the clamped X (pitch) goes to the head, and the rest of the rotation, including yaw and
        /// roll, goes to the base. The base offset is expressed in the eye's local frame.
        /// </summary>
        public void DecomposeRotation(Vector3 targetEyePosition, Quaternion targetEyeRotation, out Quaternion baseRotation, out Vector3 baseOffset, out Quaternion localHeadRotation)
        {
            Vector3 clamped = VectorExtensions.Clamp(RemapRotationBetweenNegative180ToPositive180(targetEyeRotation.eulerAngles), _minHeadRotation, _maxHeadRotation);
            // Example: a pure 80 degree pitch clamps to 70 for the head, so the base keeps the
            // remaining 10 degrees of pitch.
            localHeadRotation = Quaternion.Euler(clamped.x, 0f, 0f);
            Quaternion inverseHeadRotation = Quaternion.Inverse(localHeadRotation);
            baseRotation = targetEyeRotation * inverseHeadRotation;
            Vector3 rotatedHeadOffset = inverseHeadRotation * _headOffset;
            Quaternion headRotation = baseRotation * localHeadRotation;
            // The head pivot sits _headToEyeOffset behind the eye, nudged by _eyeAdjustment and
            // rotated into world space.
            Vector3 headPosition = headRotation * (-_headToEyeOffset + _eyeAdjustment) + targetEyePosition;
            // The body origin is found by undoing the head's offset from the avatar root, measured
            // in the frame before the pitch.
            Vector3 basePosition = headRotation * -rotatedHeadOffset + headPosition;
            // Draws short axis crosses for one frame in the Scene view: eye in blue, head in red,
            // base in cyan.
            DebugPosition(targetEyePosition, Color.blue, 0.05f);
            DebugPosition(headPosition, Color.red, 0.05f);
            DebugPosition(basePosition, Color.cyan, 0.05f);
            // Adding targetEyeRotation * baseOffset to targetEyePosition gives basePosition back,
            // so the offset stays valid as the eye moves.
            baseOffset = Quaternion.Inverse(targetEyeRotation) * (basePosition - targetEyePosition);
        }

        private void DebugPosition(Vector3 worldHeadPosition, Color color, float size = 0.05f)
        {
            Debug.DrawLine(worldHeadPosition, worldHeadPosition + size * Vector3.right, color);
            Debug.DrawLine(worldHeadPosition, worldHeadPosition + size * Vector3.up, color);
            Debug.DrawLine(worldHeadPosition, worldHeadPosition + size * Vector3.forward, color);
        }

        internal void SetHeadRotation(Quaternion headRotation)
        {
            // Sets the world rotation directly. It bypasses the head limits and leaves
            // _unclampedHeadRotation unchanged.
            _head.rotation = headRotation;
        }

        private void Update()
        {
            // Reacts only when a tracker's active state changes, so SetTrackerVisible is not
            // called every frame.
            if (_leftHandTracker != null && _leftHandTracker.activeSelf != leftHandTrackerActive)
            {
                leftHandTrackerActive = _leftHandTracker.activeSelf;
                if (_leftHand != null)
                {
                    _leftHand.SetTrackerVisible(leftHandTrackerActive);
                }
            }
            if (_rightHandTracker != null && _rightHandTracker.activeSelf != rightHandTrackerActive)
            {
                rightHandTrackerActive = _rightHandTracker.activeSelf;
                if (_rightHand != null)
                {
                    _rightHand.SetTrackerVisible(rightHandTrackerActive);
                }
            }
        }

        public void SetIsLocal(bool isLocal)
        {
            _isLocalAvatar = isLocal;
            // Only the switch to remote re-applies the hand poses. A switch back to local keeps
            // the current offsets until the next hand transform call.
            if (!isLocal)
            {
                SetRightHandTransform(Vector3.zero, Vector3.zero);
                SetLeftHandTransform(Vector3.zero, Vector3.zero);
            }
        }

        public Quaternion GetHeadLocalRotation()
        {
            return _head.localRotation;
        }

        public Transform GetHeadTransform()
        {
            return _head;
        }

        public Quaternion GetUnclampedHeadLocalRotation()
        {
            return _unclampedHeadRotation;
        }

        public void DisableAllRenderers()
        {
            // GetComponentsInChildren without arguments skips inactive children, so their
            // renderers keep their state.
            foreach (Renderer childRenderer in transform.GetComponentsInChildren<Renderer>())
            {
                childRenderer.enabled = false;
            }
        }

        public void EnableHands(bool enable)
        {
            SetLeftHandEnabled(enable);
            SetRightHandEnabled(enable);
        }

        public void SetLeftHandEnabled(bool enable)
        {
            LeftHandEnabled = enable;
            if (_leftHand != null && _leftHand.AvatarHandVisuals != null)
            {
                // The tracker is toggled as well, and Update picks up that change and updates the
                // tracker visuals.
                _leftHand.AvatarHandVisuals.SetVisualsEnabled(enable);
            }
            _leftHandTracker.gameObject.SetActive(enable);
        }

        public void SetRightHandEnabled(bool enable)
        {
            RightHandEnabled = enable;
            if (_rightHand != null && _rightHand.AvatarHandVisuals != null)
            {
                _rightHand.AvatarHandVisuals.SetVisualsEnabled(enable);
            }
            _rightHandTracker.gameObject.SetActive(enable);
        }

        public void SetSkinTone(Color color)
        {
            if (_headVisuals != null)
            {
                // Writes to the head's material instance. The hands then get the same colour
                // together with the current face texture.
                _headVisuals.material.SetColor(BaseColorShaderProperty, color);
            }
            // After a Head item has been equipped, _faceTexture is that head's texture, so the
            // hands get the head's texture too.
            SetHandsSkinTone(color, _faceTexture);
        }

        public void SetHandsSkinTone(Color color, Texture faceTexture)
        {
            if (_leftHand != null && _leftHand.AvatarHandVisuals != null)
            {
                _leftHand.AvatarHandVisuals.SetSkinTone(color, faceTexture);
            }
            if (_rightHand != null && _rightHand.AvatarHandVisuals != null)
            {
                _rightHand.AvatarHandVisuals.SetSkinTone(color, faceTexture);
            }
        }

        public void SetHairColor(Color color)
        {
            _currentHairColor = color;
            SetHairOrBeardColor(_hairVisuals, color);
            // Stubble keeps its texture and is only tinted, unlike hair and beard, whose textures
            // are cleared.
            SetHairOrBeardColor(_beardVisuals, color);
            if (_stubbleMaterial != null)
            {
                _stubbleMaterial.SetColor(BaseColorShaderProperty, color);
            }
        }

        /// <summary>
        /// The texture is cleared so that the colour alone defines the hair.
        /// </summary>
        private void SetHairOrBeardColor(Renderer targetRenderer, Color color)
        {
            if (targetRenderer != null)
            {
                targetRenderer.material.SetColor(BaseColorShaderProperty, color);
                targetRenderer.material.SetTexture(BaseTextureShaderProperty, null);
            }
        }

        public void SetName(string newName)
        {
            _nameField.text = newName;
        }

        public void SetTitle(string newTitle)
        {
            _titleField.text = newTitle;
        }

        public void SetLogo(Sprite logoSprite)
        {
            _logoField.sprite = logoSprite;
        }

        public void SetLogoVisible(bool visible)
        {
            _logoField.gameObject.SetActive(visible);
        }

        public void EnableUI(bool enable)
        {
            if (_uiFadeAnimationCoroutine != null)
            {
                // Stopping the old coroutine keeps two fades from fighting over the alpha.
                StopCoroutine(_uiFadeAnimationCoroutine);
            }
            _uiFadeAnimationCoroutine = CanvasGroupFadeAnimation(enable ? 1 : 0);
            StartCoroutine(_uiFadeAnimationCoroutine);
        }

        /// <summary>
        /// Fades for 0.1 s from the current alpha, so an interrupted fade continues smoothly.
        /// </summary>
        private IEnumerator CanvasGroupFadeAnimation(float targetAlpha)
        {
            float startAlpha = _uiCanvas.alpha;
            float duration = 0.1f;
            float t = 0f;
            if (duration > 0f)
            {
                while (t < 1f)
                {
                    // Example: at 60 fps, t grows by about 0.167 per frame, so the fade takes
                    // about six frames.
                    t += Time.deltaTime / duration;
                    _uiCanvas.alpha = Mathf.Lerp(startAlpha, targetAlpha, t);
                    yield return null;
                }
            }
            // Sets the exact target after the loop, whatever value the last step reached.
            _uiCanvas.alpha = targetAlpha;
        }

        /// <summary>
        /// Maps each axis from 0..360 into (-180, 180]. Example: 270 becomes -90 and 180 stays 180.
        /// Inputs are assumed to be non-negative, as eulerAngles returns.
        /// </summary>
        private Vector3 RemapRotationBetweenNegative180ToPositive180(Vector3 rotation)
        {
            Vector3 remapped = rotation;
            for (int axis = 0; axis < 3; axis++)
            {
                if (remapped[axis] > 180f)
                {
                    remapped[axis] -= 360f;
                }
            }
            return remapped;
        }

        public void LimitToEquipment(params EquipmentType[] allowedEquipment)
        {
            // Type filter and tag filter are both set. Neither triggers a rebuild, so they apply
            // from the next UpdateComponents.
            _allowedEquipment = allowedEquipment;
            LimitToTags(_avatarManager.TagsFromEquipmentType(_allowedEquipment));
        }

        public void LimitToTags(List<string> includedTags)
        {
            // Stores the list by reference, so later changes to the caller's list affect
            // filtering. Null removes the filter.
            _includedTags = includedTags;
        }

        public void ExcludeTags(List<string> excludedTags)
        {
            _excludedTags = excludedTags;
            string excludedText = _excludedTags != null ? ListExtensions.ToStringList(_excludedTags) : null;
            Debug.Log("excluded " + (excludedText ?? "NULL"));
        }

        public void ExcludeTags(params string[] excludedTags)
        {
            // The params overload copies the strings into a new list, so the stored filter does
            // not follow later edits to the array.
            ExcludeTags(new List<string>(excludedTags));
        }

        public async Task UpdateEquipment(List<string> ids)
        {
            // Both id lists are stored by reference and read again at the next rebuild. Two quick
            // calls may be served by a single rebuild that sees both lists.
            _equipmentIds = ids;
            Debug.Log("UpdateEquipment " + ListExtensions.ToStringList(ids));
            await UpdateComponents();
        }

        public async Task UpdateAvatar(List<string> ids)
        {
            _avatarIds = ids;
            Debug.Log("Avatar Ids " + ListExtensions.ToStringList(_avatarIds));
            await UpdateComponents();
        }

        /// <summary>
        /// Serialises updates through the semaphore so that overlapping avatar and equipment
        /// changes never interleave their teardown and rebuild. Exceptions are logged rather than
        /// rethrown so that the release always runs.
        /// </summary>
        public async Task UpdateComponents()
        {
            // WaitAsync queues the call until the running rebuild or reset releases the semaphore.
            await _componentMutex.WaitAsync();
            try
            {
                await UpdateComponentsBody();
            }
            catch (Exception e)
            {
                Debug.LogError("Failed to update components " + e?.ToString());
            }
            _componentMutex.Release();
        }

        /// <summary>
        /// Rebuilds the full equipped set from avatar ids, equipment ids and procedure ids. The
        /// request is skipped if it matches the last one, and an empty request is never treated as
        /// a repeat.
        /// </summary>
        private async Task UpdateComponentsBody()
        {
            if (PlatformState.IsQuitting)
            {
                return;
            }

            // Avatar ids come first, then equipment ids, then procedure ids. Since the last id
            // wins each category, equipment overrides avatar parts of the same category.
            List<string> ids = new List<string>(_avatarIds);
            ids.AddRange(_equipmentIds);
            // Procedure ids are appended after this copy, so only the backend-stored ids are sent
            // to the server.
            List<string> backendIds = new List<string>(ids);
            ids.AddRange(_avatarManager.GetProcedureIds());

            if (ids.SequenceEqual(_latestRequestedIds) && _latestRequestedIds.Count != 0)
            {
                return;
            }
            // The ids are recorded before loading. A later identical request is therefore skipped
            // even if this one fails on a backend error below.
            _latestRequestedIds = new List<string>(ids);

            // An avatar that has already loaded goes to LoadingOver and keeps its current visuals.
            // Only a first load shows the gray placeholder.
            if (State.LoadState.Value == LoadingState.Ready)
            {
                State.LoadState.Set(LoadingState.LoadingOver, false);
            }
            else
            {
                State.LoadState.Set(LoadingState.Loading, false);
            }
            if (State.LoadState.Value == LoadingState.Loading)
            {
                SetGrayVisuals();
            }
            // The face texture is reset here so that only a Head item in this request can supply a
            // new one.
            _faceTexture = _originalHandTexture;

            Debug.Log("UpdateComponents " + name + ":" + GetInstanceID().ToString() + " " + ListExtensions.ToStringList(ids)
                + " included tags " + (_includedTags != null ? ListExtensions.ToStringList(_includedTags) : "NULL")
                + " excluded tags " + (_excludedTags != null ? ListExtensions.ToStringList(_excludedTags) : "NULL"));

            LoadingSystem loader = _avatarManager.Loader;
            List<AvatarComponent> components = new List<AvatarComponent>();

            // An empty id list skips loading, so the pass below removes all worn parts and still
            // ends in Ready.
            if (ids.Count != 0)
            {
                (List<BackendFileInfo> infos, SynergyHttpError error) = await ((BackendConnection)loader.StorageManager).RunRefreshMultipleInfoRequest(backendIds, OperationPriority.High, null, true);
                // On a backend error it returns without reaching Ready, so the state stays Loading
                // or LoadingOver.
                if (error != null)
                {
                    Debug.LogError(error);
                    return;
                }

                // Procedure infos are not fetched from the backend. They are merged in here, and
                // an info with a repeated id replaces the earlier one in infosById.
                infos.AddRange(_avatarManager.GetProcedureInfos());
                Dictionary<string, BackendFileInfo> infosById = new Dictionary<string, BackendFileInfo>();
                Dictionary<string, BackendFileInfo> infosByCategory = new Dictionary<string, BackendFileInfo>();
                foreach (BackendFileInfo info in infos)
                {
                    infosById[info.id] = info;
                }

                Debug.Log("Got infos " + ListExtensions.ToStringList(infos));
                Debug.Log("Running through ids " + ListExtensions.ToStringList(ids));

                foreach (string id in ids)
                {
                    // Ids the backend did not return are skipped without failing the rebuild.
                    if (!infosById.TryGetValue(id, out BackendFileInfo info))
                    {
                        Debug.Log("id " + id + " not found in info list");
                        continue;
                    }

                    // Tag filters apply per file, before any category is assigned.
                    if (_includedTags != null)
                    {
                        if (!info.tags.Intersect(_includedTags).Any())
                        {
                            continue;
                        }
                        Debug.Log("Found overlap between " + ListExtensions.ToStringList(_includedTags) + " and " + ListExtensions.ToStringList(info.tags));
                    }

                    if (_excludedTags != null && info.tags.Intersect(_excludedTags).Any())
                    {
                        Debug.Log("Tag overlap with excluded _tags " + ListExtensions.ToStringList(_excludedTags));
                        continue;
                    }

                    Debug.Log("Allowed tags " + ListExtensions.ToStringList(info.tags));
                    bool categoryFound = false;
                    // One file can carry several category tags and so fill several slots. A later
                    // id with the same category tag replaces an earlier one, so the last id in the
                    // list wins each category.
                    foreach (string tag in info.tags)
                    {
                        if (tag.StartsWith(AvatarCategoryTagPrefix))
                        {
                            Debug.Log("Setting category " + tag + " to " + info.id + " : " + info.GetDisplayTitle());
                            infosByCategory[tag] = info;
                            categoryFound = true;
                        }
                    }
                    if (!categoryFound)
                    {
                        Debug.LogWarning("No category found for id " + id + " name " + info.GetDisplayTitle());
                    }
                }

                HashSet<string> processedFiles = new HashSet<string>();
                Debug.Log("Category count " + name + ":" + GetInstanceID().ToString() + infosByCategory.Count.ToString());
                // Files are visited in the dictionary's enumeration order and loaded one after
                // another, each awaited in turn.
                foreach (KeyValuePair<string, BackendFileInfo> categoryEntry in infosByCategory)
                {
                    BackendFileInfo info = categoryEntry.Value;
                    // A multi-category file appears once per category but must be loaded only
                    // once.
                    if (processedFiles.Contains(info.id))
                    {
                        continue;
                    }
                    processedFiles.Add(info.id);
                    if (info.IsSpecialProcedureInfo)
                    {
                        // Procedure models come from the manager instead of the loader.
                        GameObject procedureModel = _avatarManager.GetProcedureModel(info);
                        AddWinningComponents(components, GetComponentsFromModel(info, procedureModel), info, infosByCategory);
                    }
                    else
                    {
                        List<AvatarComponent> loaded = await LoadFromBackend(loader, info, _avatarManager);
                        AddWinningComponents(components, loaded, info, infosByCategory);
                    }
                }
            }

            Debug.Log("Components after loading " + name + ":" + GetInstanceID().ToString() + ListExtensions.ToStringList(components));

            // An item's Overshadowed list hides every component of those equipment types,
            // including the item's own type if that type is listed.
            HashSet<EquipmentType> blockedEquipment = new HashSet<EquipmentType>();
            // Example: a Head item whose Overshadowed list holds Hair removes every Hair
            // component, including one from a different file.
            foreach (AvatarComponent component in components)
            {
                foreach (EquipmentType overshadowed in component.Entry.Overshadowed)
                {
                    blockedEquipment.Add(overshadowed);
                }
            }

            // These components are removed before the equip pass; their loaded models are
            // destroyed at once.
            List<AvatarComponent> toDeleteEarly = components.Where(comp =>
                comp.Entry == null
                || blockedEquipment.Contains(comp.EType)
                || (_allowedEquipment != null && !_allowedEquipment.Contains(comp.EType))).ToList();
            // ParseComponentFromTags always assigns an Entry, so the null test above does not fire
            // for components built by GetComponentsFromModel.
            components = components.Where(comp => !toDeleteEarly.Contains(comp)).ToList();

            Debug.Log("ToDelete " + name + ":" + GetInstanceID().ToString() + ListExtensions.ToStringList(toDeleteEarly));
            foreach (AvatarComponent component in toDeleteEarly)
            {
                // DestroyComponent only destroys a component's own Model, and child components
                // have none, so only models owned by their first component are destroyed here.
                DestroyComponent(component);
            }

            Debug.Log("Before updateComp " + name + ":" + GetInstanceID().ToString());
            // Equips synchronously after all loads finish, so the swap from old to new parts
            // happens within a single frame.
            UpdateComponents(components);
            // Colours are applied after the equip pass, so they land on the new hair, beard, head
            // and stubble renderers.
            if (_latestSettings != null)
            {
                UpdateColors(_latestSettings);
            }
            if (SelfMode)
            {
                UpdateFades();
            }
            // Reached only when no backend error occurred. UI waiting on Ready sees the new parts
            // already in place.
            State.LoadState.Set(LoadingState.Ready, false);
        }

        private void AddWinningComponents(List<AvatarComponent> target, List<AvatarComponent> fileComponents, BackendFileInfo info, Dictionary<string, BackendFileInfo> infosByCategory)
        {
            // The category tags come out in the same order as in GetComponentsFromModel, so index
            // i pairs each component with its own tag.
            List<string> categoryTags = info.tags.Where(s => s.StartsWith(AvatarCategoryTagPrefix)).ToList();
            for (int i = 0; i < fileComponents.Count; i++)
            {
                // Example: file A tags hair and beard, and a later file B tags beard. A's hair
                // component is kept and its beard component is dropped.
                if (infosByCategory[categoryTags[i]].id == info.id)
                {
                    target.Add(fileComponents[i]);
                }
                else if (fileComponents[i].Parent == null)
                {
                    _componentsToDestroy.Add(fileComponents[i]);
                }
            }
        }

        private void DestroyComponent(AvatarComponent comp)
        {
            if (comp.Model != null)
            {
                Destroy(comp.Model);
                // Clearing Model makes a second call for the same component do nothing.
                comp.Model = null;
            }
        }

        /// <summary>
        /// Re-applies layers to every equipped item and starts fades for FadeOutOnSelf items. A
        /// fade keeps its start time across rebuilds when the id was already fading. Avatar-visual
        /// items start at -100, so they appear already faded.
        /// </summary>
        private void UpdateFades()
        {
            Dictionary<string, FadeState> newFadeStates = new Dictionary<string, FadeState>();
            foreach ((AvatarComponent component, List<GameObject> objects) in _currentlyEquipped)
            {
                List<Renderer> renderers = GetRenderersFromObjects(objects);
                // Each equipped renderer is moved to the NearCameraObjects layer or back to
                // Default according to its entry.
                int layer = component.Entry.NearCameraObject ? LayerMask.NameToLayer("NearCameraObjects") : LayerMask.NameToLayer("Default");
                foreach (Renderer objectRenderer in renderers)
                {
                    if (objectRenderer.gameObject.layer != layer)
                    {
                        objectRenderer.gameObject.layer = layer;
                    }
                }

                if (component.Entry.FadeOutOnSelf)
                {
                    // A child component has no Info of its own, so the fade is keyed by its parent
                    // file's id.
                    BackendFileInfo info = component.Info ?? component.Parent?.Info;
                    string id = info.id;
                    if (!_currentFadeStates.TryGetValue(id, out FadeState fadeState))
                    {
                        fadeState = new FadeState();
                        fadeState.Id = id;
                        if (info?.tags != null && info.tags.Contains("|milarex|avatarvisual"))
                        {
                            // Example: with a manager FadeEnd below 100, Time.time is already past
                            // -100 + FadeEnd on the first frame, so alpha goes straight to zero.
                            fadeState.FadeStart = -100f;
                        }
                        else
                        {
                            fadeState.FadeStart = Time.time;
                        }
                    }
                    newFadeStates[id] = fadeState;
                    // A new coroutine starts on each rebuild. Because the start time is kept,
                    // alpha continues from where the fade had reached.
                    StartCoroutine(FadeObjects(renderers, fadeState));
                }
            }
            _currentFadeStates = newFadeStates;
        }

        private List<Renderer> GetRenderersFromObjects(List<GameObject> gos)
        {
            List<Renderer> renderers = new List<Renderer>();
            foreach (GameObject go in gos)
            {
                renderers.AddRange(go.GetComponentsInChildren<Renderer>());
            }
            return renderers;
        }

        /// <summary>
        /// Alpha falls as the square of the remaining progress between the manager's fade start and
        /// end. Example: halfway through, the factor is 0.25. Materials are made transparent per
        /// instance first.
        /// </summary>
        private IEnumerator FadeObjects(List<Renderer> renderers, FadeState fadeState)
        {
            List<Material> materials = new List<Material>();
            foreach (Renderer objectRenderer in renderers)
            {
                // Renderer.materials returns per-renderer instances, and writing the array back
                // keeps the transparent changes on this renderer only.
                Material[] rendererMaterials = objectRenderer.materials;
                for (int i = 0; i < rendererMaterials.Length; i++)
                {
                    Material material = rendererMaterials[i];
                    MakeMaterialTransparent(material);
                    rendererMaterials[i] = material;
                    materials.Add(material);
                }
                objectRenderer.materials = rendererMaterials;
            }

            // Base colours are captured once, so each frame scales the original alpha rather than
            // compounding on the last frame.
            Color[] cols = new Color[materials.Count];
            for (int i = 0; i < materials.Count; i++)
            {
                cols[i] = materials[i].GetColor("_BaseColor");
            }

            float baseTime = fadeState.FadeStart;
            float fadeStart = baseTime + _avatarManager.FadeStart;
            float fadeEnd = baseTime + _avatarManager.FadeEnd;
            while (true)
            {
                // Example: with fade start 1 and end 3 after the base time, at 2.5 s progress is
                // 0.75 and the factor is 0.0625.
                float progress = Mathf.Clamp01(Mathf.InverseLerp(fadeStart, fadeEnd, Time.time));
                float alphaFactor = 1f - progress;
                alphaFactor *= alphaFactor;
                for (int i = 0; i < materials.Count; i++)
                {
                    Color color = cols[i];
                    color.a *= alphaFactor;
                    materials[i].SetColor("_BaseColor", color);
                }
                // The coroutine ends at full progress and leaves each alpha at zero.
                if (progress == 1f)
                {
                    yield break;
                }
                yield return null;
            }
        }

        /// <summary>
        /// Switches a URP Lit material to transparent alpha blending (SrcAlpha / OneMinusSrcAlpha,
        /// transparent queue, no depth write).
        /// </summary>
        private void MakeMaterialTransparent(Material mat)
        {
            mat.EnableKeyword(k_SURFACE_TYPE_TRANSPARENT);
            mat.renderQueue = 3000;
            mat.SetInt(p_DstBlend, 10);
            mat.SetInt(p_DstBlendAlpha, 10);
            mat.SetInt(p_SrcBlend, 5);
            mat.SetInt(p_SrcBlendAlpha, 5);
            mat.SetInt(p_Surface, 1);
            mat.SetInt(p_ZWrite, 0);
        }

        private async Task<List<AvatarComponent>> LoadFromBackend(LoadingSystem loader, BackendFileInfo info, SynergyAvatarManager avatarManager)
        {
            // The TaskCompletionSource turns the loader's success and error callbacks into one
            // awaitable result.
            TaskCompletionSource<ContentSetup> completion = new TaskCompletionSource<ContentSetup>();
            ContentSetup request = new ContentSetup { File = info };
            Debug.Log("Loading from backend " + name + ":" + GetInstanceID().ToString() + " : " + info.fileName);
            loader.GetContent(request, OperationPriority.High,
                (ContentSetup setup) =>
                {
                    // The loaded model is deactivated as soon as it arrives, so it never shows at
                    // its own position. Only the clones are activated.
                    setup.Model.SetActive(false);
                    completion.SetResult(setup);
                },
                (SynergyHttpError err) =>
                {
                    Debug.LogError(err);
                    // An error completes the task with null, so the await does not hang and the
                    // file yields no components.
                    completion.SetResult(null);
                },
                null, null);
            Debug.Log("waiting for load " + name + ":" + GetInstanceID().ToString() + " : " + info.fileName);
            ContentSetup result = await completion.Task;
            Debug.Log("load completed " + name + ":" + GetInstanceID().ToString() + " : " + info.fileName);
            if (result != null && result.Model != null)
            {
                return GetComponentsFromModel(info, result.Model);
            }
            // A missing model gives an empty list, so AddWinningComponents adds nothing for this
            // file.
            return GetComponentsFromModel(info, null);
        }

        /// <summary>
        /// The first category tag owns the loaded model. Each further category reuses that model
        /// but points RootGo at the first renderer whose name contains the category. Once a second
        /// category exists, the first component's RootGo is cleared and it contributes no renderers
        /// of its own.
        /// </summary>
        private List<AvatarComponent> GetComponentsFromModel(BackendFileInfo info, GameObject model)
        {
            List<AvatarComponent> result = new List<AvatarComponent>();
            if (model == null)
            {
                return result;
            }

            // One component is built per category tag, in tag order. A file with no category tag
            // gives an empty list.
            List<string> categoryTags = info.tags.Where(s => s.StartsWith(AvatarCategoryTagPrefix)).ToList();
            AvatarComponent firstComponent = null;
            foreach (string categoryTag in categoryTags)
            {
                // Example: the prefix followed by "beard" leaves "beard", which is then searched
                // for in the model's renderer names.
                string category = categoryTag.Substring(AvatarCategoryTagPrefix.Length);
                AvatarComponent component = new AvatarComponent();
                if (firstComponent == null)
                {
                    firstComponent = component;
                    component.Info = info;
                    component.Model = model;
                    component.RootGo = model;
                }
                else
                {
                    component.Parent = firstComponent;
                    // If no renderer name contains the category, RootGo stays null and the
                    // component is equipped with no objects.
                    component.RootGo = firstComponent.Model?.transform?.GetComponentsInChildren<Renderer>()?
                        .FirstOrDefault(r => r.name.ToLower().Contains(category))?.gameObject;
                    component.Parent.RootGo = null;
                }
                ParseComponentFromTags(component, categoryTag, info.tags);
                result.Add(component);
            }
            return result;
        }

        private void ParseComponentFromTags(AvatarComponent comp, string categoryTag, List<string> infoTags)
        {
            comp.Entry = _avatarManager.EquipmentEntryFromTag(categoryTag);
            // Flags are read from the whole file's tags, so every category of a multi-category
            // file gets the same flags.
            comp.Small = infoTags.Contains("|milarex|avatarsmall");
            comp.Chin = infoTags.Contains("|milarex|avatarchin");
            comp.HalfChin = infoTags.Contains("|milarex|avatarhalfchin");
            comp.HalfUnChin = infoTags.Contains("|milarex|avatarhalfunchin");
            comp.Nose = infoTags.Contains("|milarex|avatarnose");
            comp.UpLip = infoTags.Contains("|milarex|avataruplip");
            comp.HalfLip = infoTags.Contains("|milarex|avatarhalflip");
            comp.SelfBack = infoTags.Contains("|milarex|avatarselfmoveback");
            // Unknown categories get an empty entry, so later code can read comp.Entry without a
            // null check.
            comp.EType = comp.Entry == null ? EquipmentType.Undefined : comp.Entry.EType;
            if (comp.EType == EquipmentType.Undefined)
            {
                comp.Entry = new SynergyAvatarManager.EquipmentEntry();
            }
        }

        /// <summary>
        /// The order matters. The avatar is reset to its base, the beard offset is reset before
        /// adjustments accumulate, all components are applied, and only then are scale bones
        /// positioned and old models destroyed.
        /// </summary>
        public void UpdateComponents(List<AvatarComponent> eqList)
        {
            // The beard offset is reset here because UpdateAdjustments only adds to it.
            _beardOffset = _avatarManager.BaseBeardOffset;
            InternalResetAvatarWithoutEquipment();
            foreach (AvatarComponent component in eqList)
            {
                UpdateComponent(component);
            }
            UpdateScaleBones();
            // Queued old models are destroyed only after the new parts exist, which avoids a frame
            // with nothing worn.
            FinalModelCleanup();
            Debug.Log("CurrentlyEquipped added " + name + ":" + GetInstanceID().ToString() + ListExtensions.ToStringList(_currentlyEquipped));
        }

        private void InternalClearAllEquipment()
        {
            Debug.Log("CurrentlyEquipped to delete " + name + ":" + GetInstanceID().ToString() + ListExtensions.ToStringList(_currentlyEquipped));
            foreach ((AvatarComponent component, List<GameObject> objects) in _currentlyEquipped)
            {
                foreach (GameObject go in objects)
                {
                    Debug.Log("Destroying go " + go.name);
                    // Destroy takes effect at the end of the frame. Unparenting first takes the
                    // clone out of the avatar's hierarchy at once, so lookups later in the same
                    // pass no longer find it.
                    go.transform.SetParent(null);
                    Destroy(go);
                }
                // Every equipped component is queued, including ones with no clones, so their
                // loaded models are destroyed on the next cleanup.
                _componentsToDestroy.Add(component);
            }
            _currentlyEquipped.Clear();
        }

        private void FinalModelCleanup()
        {
            foreach (AvatarComponent component in _componentsToDestroy)
            {
                DestroyComponent(component);
            }
            _componentsToDestroy.Clear();
        }

        public async void UserResetWithoutEquipment()
        {
            Debug.Log("UserResetWithoutEquipment procedureids " + GetInstanceID().ToString());
            await _componentMutex.WaitAsync();
            try
            {
                // Clearing the last request makes the next UpdateComponents rebuild even with the
                // same ids. The stored id lists and LoadState are left unchanged.
                _latestRequestedIds.Clear();
                InternalResetAvatarWithoutEquipment();
                FinalModelCleanup();
            }
            catch (Exception e)
            {
                Debug.LogError("Failed to reset equipment " + e?.ToString());
            }
            _componentMutex.Release();
        }

        /// <summary>
        /// Returns the rig to its base state: equipped clones are destroyed, disabled renderers are
        /// re-enabled, original materials and renderer pointers are restored, and copied head bones
        /// are put back in place.
        /// </summary>
        public void InternalResetAvatarWithoutEquipment()
        {
            InternalClearAllEquipment();
            // Only objects that equips actually deactivated are re-activated. Anything already
            // inactive was never recorded.
            foreach (GameObject disabled in _currentlyDisabled)
            {
                disabled.SetActive(true);
            }
            _currentlyDisabled.Clear();
            RestoreOriginalMaterials();

            _beardVisuals = _originalBeardVisuals;
            _hairVisuals = _originalHairVisuals;
            _headVisuals = _originalHeadVisuals;
            _clothingVisuals = _originalClothingVisuals;

            // The base clothing is rebound to its saved bones before new scale bones are looked
            // up, so a reset starts from the original skeleton.
            SkinnedMeshRenderer skinnedClothing = _clothingVisuals as SkinnedMeshRenderer;
            if (skinnedClothing != null)
            {
                skinnedClothing.bones = _originalClothBones;
                // The base shirt is rebound to scale bones so that a later Head item can resize
                // it. The large scale is stored here, but UpdateScaleBones applies it only after
                // the clothing has been replaced.
                SetupScaleBones(_originalClothBones, skinnedClothing.rootBone.parent, out Transform[] scaledBones, EquipmentType.Shirts);
                _shirtOffset = _avatarManager.LargeOffset;
                _shirtScale = _avatarManager.LargeScale;
                skinnedClothing.bones = scaledBones;
            }
            // With the base clothing restored, UpdateScaleBones puts the shirt bones back to
            // identity and applies the current beard and mask offsets.
            UpdateScaleBones();

            // This undoes CopyHeadBones using the first-seen pose of each bone.
            foreach (KeyValuePair<Transform, (Vector3, Quaternion, Vector3)> entry in _originalBonePos)
            {
                Transform bone = entry.Key;
                (Vector3 position, Quaternion rotation, Vector3 scale) = entry.Value;
                bone.localPosition = position;
                bone.localRotation = rotation;
                bone.localScale = scale;
            }

            // The shared eye material gets its original texture back, which undoes any Eyes item.
            _eyeMaterial = _originalEyeMaterial;
            _eyeTexture = _originalEyeTexture;
            _stubbleMaterial = null;
            if (_eyeMaterial != null)
            {
                _eyeMaterial.SetTexture(BaseTextureShaderProperty, _originalEyeTexture);
            }
        }

        public void UpdateComponent(AvatarComponent comp)
        {
            UpdateComponentModel(comp);
        }

        /// <summary>
        /// A component with no RootGo is still recorded as equipped with no objects, so that its
        /// model is destroyed on the next clear.
        /// </summary>
        private void UpdateComponentModel(AvatarComponent comp)
        {
            // Child components whose category matched no renderer, and first components of
            // multi-category files, arrive here without RootGo.
            if (comp.RootGo == null)
            {
                _currentlyEquipped.Add((comp, new List<GameObject>()));
                Debug.Log("No RootGo for " + comp.EType.ToString());
                return;
            }

            Debug.Log("Ready to update component " + comp.EType.ToString());
            // A child component clones from its parent's model, because only the first component
            // holds the loaded model.
            GameObject sourceGo = comp.Parent != null ? comp.Parent.Model : comp.Model;
            Transform root = comp.RootGo.transform;
            // Base renderers blocked by this entry are hidden and tracked so that a reset
            // re-enables them.
            DisableOldRendererersByName(transform, comp.Entry.BlockedRenderers);

            List<GameObject> addedObjects = new List<GameObject>();
            foreach (Renderer sourceRenderer in root.GetComponentsInChildren<Renderer>())
            {
                // Each renderer under RootGo, including inactive ones from the deactivated model,
                // is cloned onto the avatar.
                UpdateSourceToDest(comp, sourceGo, sourceRenderer, ref addedObjects);
            }
            // Flags are applied after cloning, but offsets reach the scale bones only in
            // UpdateScaleBones once all components are equipped.
            UpdateAdjustments(comp);

            Debug.Log("AddedObjects: " + name + ":" + GetInstanceID().ToString() + ListExtensions.ToStringList(addedObjects));
            // Pointers are updated after cloning, so colour setters and stubble target the new
            // renderers.
            UpdatePointers(comp, addedObjects);
            // The external callback runs before bounds fixing and registration, so it sees the raw
            // clones.
            _finalModificationCallback?.Invoke(comp, addedObjects);
            // Skinned clones get updateWhenOffscreen, so their bounds follow the pose on the
            // avatar's bones rather than the source mesh.
            FixBounds(addedObjects);
            _currentlyEquipped.Add((comp, addedObjects));
        }

        /// <summary>
        /// Head items decide shirt size and mask offset and add chin and lip shifts to the beard
        /// offset. Beard items add their own chin shift. The offsets accumulate from
        /// BaseBeardOffset in list order.
        /// </summary>
        private void UpdateAdjustments(AvatarComponent eq)
        {
            if (eq.EType == EquipmentType.Head)
            {
                // Example: a small Head item sets SmallScale and SmallOffset, which
                // UpdateScaleBones applies only if the shirt is a replaced one.
                if (eq.Small)
                {
                    _shirtScale = _avatarManager.SmallScale;
                    _shirtOffset = _avatarManager.SmallOffset;
                }
                else
                {
                    _shirtScale = _avatarManager.LargeScale;
                    _shirtOffset = _avatarManager.LargeOffset;
                }
                if (eq.Chin)
                {
                    // Example: starting from base b, a Head item with Chin and HalfLip gives b +
                    // ChinOffset + 0.5 * UpLipOffset.
                    _beardOffset += _avatarManager.ChinOffset;
                }
                if (eq.HalfChin)
                {
                    _beardOffset += _avatarManager.ChinOffset * 0.5f;
                }
                if (eq.HalfUnChin)
                {
                    _beardOffset -= _avatarManager.ChinOffset * 0.5f;
                }
                if (eq.UpLip)
                {
                    _beardOffset += _avatarManager.UpLipOffset;
                }
                if (eq.HalfLip)
                {
                    _beardOffset += _avatarManager.UpLipOffset * 0.5f;
                }
                // The mask offset is written only by Head items, so without a Head item it keeps
                // its last value.
                if (eq.Nose)
                {
                    _maskOffset = _avatarManager.MaskOffset;
                }
                else
                {
                    _maskOffset = _avatarManager.BaseMaskOffset;
                }
            }
            if (eq.EType == EquipmentType.Beard)
            {
                // A Beard item with HalfChin adds 0.5 * BeardBigChinOffset on top of whatever the
                // Head item added earlier in the list.
                if (eq.Chin)
                {
                    _beardOffset += _avatarManager.BeardBigChinOffset;
                }
                if (eq.HalfChin)
                {
                    _beardOffset += _avatarManager.BeardBigChinOffset * 0.5f;
                }
            }
        }

        private void FixBounds(List<GameObject> addedObjects)
        {
            foreach (GameObject added in addedObjects)
            {
                // Only objects whose own Renderer is skinned are changed. Plain mesh renderers
                // keep their bounds.
                SkinnedMeshRenderer skinned = added.GetComponent<Renderer>() as SkinnedMeshRenderer;
                if (skinned != null)
                {
                    skinned.updateWhenOffscreen = true;
                }
            }
        }

        /// <summary>
        /// Hair, beard and shirt take the first added object, and keep their renderer when none was added.
        /// Head items split their objects into a head renderer, which supplies the face texture,
        /// and eye renderers that share one eye material. Eyes items contribute only a texture and
        /// then hide themselves.
        /// </summary>
        private void UpdatePointers(AvatarComponent eq, List<GameObject> addedObjects)
        {
            switch (eq.EType)
            {
                case EquipmentType.Hair:
                    // Takes the first clone's renderer. With no clones the pointer stays as it
                    // was, so the hair colour still reaches the previous renderer.
                    _hairVisuals = addedObjects.Count > 0 ? addedObjects[0].GetComponent<Renderer>() : _hairVisuals;
                    break;
                case EquipmentType.Beard:
                    _beardVisuals = addedObjects.Count > 0 ? addedObjects[0].GetComponent<Renderer>() : _beardVisuals;
                    break;
                case EquipmentType.Shirts:
                    _clothingVisuals = addedObjects.Count > 0 ? addedObjects[0].GetComponent<Renderer>() : _clothingVisuals;
                    break;
                case EquipmentType.Head:
                    foreach (GameObject added in addedObjects)
                    {
                        // The object whose name contains "head", compared in lowercase, becomes
                        // the head renderer. Every other object of a Head item is treated as an
                        // eye.
                        if (added.name.ToLower().Contains("head"))
                        {
                            _headVisuals = added.GetComponent<Renderer>();
                            if (_headVisuals != null)
                            {
                                _faceTexture = _headVisuals.material.GetTexture(BaseTextureShaderProperty);
                            }
                        }
                        else
                        {
                            Renderer eyeRenderer = added.GetComponent<Renderer>();
                            // The first eye renderer's material becomes the shared one, and each
                            // later eye renderer is switched to it.
                            if (_eyeMaterial == null)
                            {
                                _eyeMaterial = eyeRenderer.material;
                            }
                            else
                            {
                                eyeRenderer.material = _eyeMaterial;
                            }
                            // Eyes and Head may come in either order. An Eyes item seen first
                            // leaves its texture in _eyeTexture, which is applied here when the
                            // Head item arrives.
                            if (_eyeTexture != null)
                            {
                                _eyeMaterial.SetTexture(BaseTextureShaderProperty, _eyeTexture);
                            }
                        }
                    }
                    break;
                case EquipmentType.Eyes:
                    foreach (GameObject added in addedObjects)
                    {
                        Renderer eyeRenderer = added.GetComponent<Renderer>();
                        if (eyeRenderer == null)
                        {
                            continue;
                        }
                        // Reading .material creates an instance for that renderer. Only its
                        // texture is kept before the object is hidden.
                        if (eyeRenderer.material != null)
                        {
                            _eyeTexture = eyeRenderer.material.GetTexture(BaseTextureShaderProperty);
                        }
                        if (_eyeMaterial != null)
                        {
                            _eyeMaterial.SetTexture(BaseTextureShaderProperty, _eyeTexture);
                        }
                        added.SetActive(false);
                    }
                    break;
            }
        }

        private void UpdateSourceToDest(AvatarComponent eq, GameObject sourceGo, Renderer source, ref List<GameObject> addedObjects)
        {
            // Stubble never clones its own source. It only borrows the source's texture.
            if (eq.EType == EquipmentType.Stubble)
            {
                PutStubbleOnHeadClone(eq, source, ref addedObjects);
                return;
            }

            SkinnedMeshRenderer skinnedSource = source as SkinnedMeshRenderer;
            if (skinnedSource != null)
            {
                // Gloves replace the bare hand mesh, while UnderGlove passes false and is added
                // alongside it.
                if (eq.EType == EquipmentType.Gloves || eq.EType == EquipmentType.UnderGlove)
                {
                    AddOrReplaceSkinnedGloves(skinnedSource, sourceGo, addedObjects, eq.EType != EquipmentType.UnderGlove);
                    return;
                }

                // The cloned skinned mesh is rebound to the avatar's own bones by name, under
                // Hips. Bones with no match become null in the bones array.
                SkinnedMeshRenderer clone = Instantiate(skinnedSource, _avatarModel.transform);
                addedObjects.Add(clone.gameObject);
                Transform[] sourceBones = skinnedSource.bones;
                Transform sourceRoot = skinnedSource.rootBone;
                // The target root is looked up by the name Hips anywhere under the avatar root.
                Transform targetRoot = TransformExtension.FindRecursive(transform, "Hips");
                if (targetRoot == null)
                {
                    Debug.LogError("No target root found");
                    return;
                }
                // A head mesh also copies its skeleton's local bone poses below Neck onto the
                // avatar, so that the face proportions match.
                if (eq.EType == EquipmentType.Head)
                {
                    CopyHeadBones(sourceRoot, targetRoot);
                }
                // Each source bone is matched by name under Hips. A missing name leaves null in
                // the array, and shirts, beards and masks get their scale bone instead.
                SetupScaleBones(sourceBones, targetRoot, out Transform[] destBones, eq.EType);
                clone.bones = destBones;
                clone.enabled = true;
                clone.gameObject.SetActive(true);
                return;
            }

            // A non-skinned renderer attaches to the avatar bone whose name matches its own parent
            // in the source model.
            Transform hips = TransformExtension.FindRecursive(transform, "Hips");
            Transform sourceTransform = source.transform;
            if (sourceTransform.parent == null)
            {
                Debug.Log("Could not find parent for " + sourceGo.name);
                return;
            }

            string parentName = sourceTransform.parent.name;
            Transform destParent = TransformExtension.FindRecursive(hips, parentName);
            // The scale bone is taken before the null check, and GetScaleBoneIfNeeded returns null
            // for a null bone.
            destParent = GetScaleBoneIfNeeded(destParent, eq.EType);
            if (destParent == null)
            {
                Debug.Log("Could not find destination parent for " + sourceGo.name + " named " + parentName);
                return;
            }
            // Shoes ignore the bone match and attach to the dedicated shoe parent when one is set.
            if (eq.EType == EquipmentType.Shoes && _shoeParent != null)
            {
                destParent = _shoeParent;
            }

            Renderer rendererClone = Instantiate(source, destParent);
            addedObjects.Add(rendererClone.gameObject);
            Transform cloneTransform = rendererClone.transform;
            // Copying the local pose keeps the item's offset relative to that bone exactly as it
            // was in the source model.
            cloneTransform.localPosition = sourceTransform.localPosition;
            // In self view the item is pushed by SelfBackOffset.
            if (SelfMode && eq.SelfBack)
            {
                cloneTransform.localPosition += _avatarManager.SelfBackOffset;
            }
            cloneTransform.localRotation = sourceTransform.localRotation;
            cloneTransform.localScale = sourceTransform.localScale;
            rendererClone.enabled = true;
            rendererClone.gameObject.SetActive(true);
        }

        /// <summary>
        /// Stubble is not a mesh of its own. It is a transparent clone of the current head renderer
        /// carrying the stubble texture, so it needs an equipped head first and follows the head's
        /// skinning.
        /// </summary>
        private void PutStubbleOnHeadClone(AvatarComponent eq, Renderer source, ref List<GameObject> addedObjects)
        {
            Texture stubbleTexture = GetTextureFromRenderer(source);
            if (stubbleTexture == null)
            {
                return;
            }
            // mipMapBias is set on the texture object itself, so every user of that texture is
            // affected.
            stubbleTexture.mipMapBias = _avatarManager.StubbleMipmapBias;
            // _headVisuals is the base head or a Head item equipped earlier in the same pass.
            // Stubble processed before a Head item lands on the old head.
            if (_headVisuals == null)
            {
                return;
            }
            Debug.Log("PutStubbleOnHeadClone found tex " + stubbleTexture.name + " put on clone of " + _headVisuals.name);
            Renderer stubble = CloneRenderer(_headVisuals);
            stubble.name = "stubble";
            Material stubbleMaterial = stubble.material;
            MakeMaterialTransparent(stubbleMaterial);
            stubbleMaterial.SetTexture(BaseTextureShaderProperty, stubbleTexture);
            _stubbleMaterial = stubbleMaterial;
            addedObjects.Add(stubble.gameObject);
        }

        private Renderer CloneRenderer(Renderer source)
        {
            Transform parent = source.transform.parent;
            // worldPositionStays keeps the clone exactly over the head.
            return Instantiate(source, parent, true);
        }

        private Texture GetTextureFromRenderer(Renderer source)
        {
            // sharedMaterials is read so that no material instances are created. The first
            // material with a base map wins.
            foreach (Material material in source.sharedMaterials)
            {
                Texture texture = material.GetTexture(BaseTextureShaderProperty);
                if (texture != null)
                {
                    return texture;
                }
            }
            return null;
        }

        private void SetupScaleBones(Transform[] sourceBones, Transform destRoot, out Transform[] destBones, EquipmentType eType)
        {
            destBones = new Transform[sourceBones.Length];
            for (int i = 0; i < sourceBones.Length; i++)
            {
                // The recursive name lookup returns the first bone with that name under destRoot,
                // so names must be unique in the rig.
                Transform destBone = TransformExtension.FindRecursive(destRoot, sourceBones[i].name);
                destBones[i] = GetScaleBoneIfNeeded(destBone, eType);
            }
        }

        /// <summary>
        /// For shirts, beards and masks, an extra child bone is inserted so the item can be offset
        /// or scaled as a group without moving the skeleton.
        /// </summary>
        private Transform GetScaleBoneIfNeeded(Transform destBone, EquipmentType eType)
        {
            if (destBone != null)
            {
                if (eType == EquipmentType.Shirts)
                {
                    destBone = GetScaleBone(destBone, "shirtScale_", ref _shirtScaleBones);
                }
                if (eType == EquipmentType.Beard)
                {
                    destBone = GetScaleBone(destBone, "beardScale_", ref _beardScaleBones);
                }
                if (eType == EquipmentType.FaceMasks)
                {
                    destBone = GetScaleBone(destBone, "maskScale_", ref _maskScaleBones);
                }
            }
            return destBone;
        }

        /// <summary>
        /// Shirt scale is applied only when clothing differs from the base mesh; otherwise the
        /// bones are reset to identity.
        /// </summary>
        private void UpdateScaleBones()
        {
            bool clothingReplaced = _clothingVisuals != _originalClothingVisuals;
            foreach (KeyValuePair<Transform, Transform> entry in _shirtScaleBones)
            {
                Transform scaleBone = entry.Value;
                // Example: the base shirt after a reset gets scale one and offset zero, while a
                // replaced shirt under a small Head gets SmallScale.
                scaleBone.localScale = clothingReplaced ? _shirtScale : Vector3.one;
                scaleBone.localPosition = clothingReplaced ? _shirtOffset : Vector3.zero;
            }
            foreach (KeyValuePair<Transform, Transform> entry in _beardScaleBones)
            {
                // Every beard scale bone gets the same accumulated offset.
                entry.Value.localPosition = _beardOffset;
            }
            foreach (KeyValuePair<Transform, Transform> entry in _maskScaleBones)
            {
                entry.Value.localPosition = _maskOffset;
            }
        }

        /// <summary>
        /// There is one scale bone per original bone and type, created lazily and reused on later
        /// equips. These bones are never removed.
        /// </summary>
        private Transform GetScaleBone(Transform oldBone, string boneName, ref Dictionary<Transform, Transform> scaleBones)
        {
            if (scaleBones.TryGetValue(oldBone, out Transform scaleBone))
            {
                return scaleBone;
            }
            scaleBone = new GameObject(boneName + oldBone.name).transform;
            // Parenting with worldPositionStays false and zeroed local values places the new bone
            // exactly on the original bone, so nothing moves until an offset is applied.
            scaleBone.SetParent(oldBone, false);
            scaleBone.localPosition = Vector3.zero;
            scaleBone.localRotation = Quaternion.identity;
            scaleBone.localScale = Vector3.one;
            scaleBones[oldBone] = scaleBone;
            return scaleBone;
        }

        private void CopyHeadBones(Transform sourceRoot, Transform destRoot)
        {
            // Both skeletons are searched for a bone named Neck. Without one on either side, no
            // bones are copied.
            Transform sourceNeck = sourceRoot != null ? TransformExtension.FindRecursive(sourceRoot, "Neck") : null;
            Transform destNeck = destRoot != null ? TransformExtension.FindRecursive(destRoot, "Neck") : null;
            if (sourceNeck == null)
            {
                Debug.LogWarning("No Source Root");
                return;
            }
            if (destNeck == null)
            {
                Debug.LogWarning(" No dest root");
                return;
            }
            CopyBonesRecursive(sourceNeck, destNeck);
        }

        private void CopyBonesRecursive(Transform neckSource, Transform neckDest)
        {
            foreach (Transform sourceBone in neckSource)
            {
                // Transform.Find looks only at direct children, so the source and avatar
                // hierarchies below Neck must mirror each other. An unmatched child's whole
                // subtree is skipped.
                Transform destBone = neckDest.Find(sourceBone.name);
                if (destBone == null)
                {
                    Debug.Log("Could not find dest bone " + sourceBone.name);
                    continue;
                }
                // Only the first-seen pose is stored, so a second Head item cannot replace the
                // base pose that resets restore.
                if (!_originalBonePos.ContainsKey(destBone))
                {
                    _originalBonePos[destBone] = (destBone.localPosition, destBone.localRotation, destBone.localScale);
                }
                destBone.localPosition = sourceBone.localPosition;
                destBone.localRotation = sourceBone.localRotation;
                destBone.localScale = sourceBone.localScale;
                CopyBonesRecursive(sourceBone, destBone);
            }
        }

        /// <summary>
        /// Both hands are built from the right-hand mesh and bound by name to each hand's existing
        /// bones. Under-gloves are added on top of the bare hand; other gloves replace it.
        /// </summary>
        private void AddOrReplaceSkinnedGloves(SkinnedMeshRenderer skinnedSource, GameObject sourceGo, List<GameObject> addedObjects, bool replace)
        {
            Debug.Log("Gloves special handling");
            _ = MonoSingleton<ContentSpaceManager>.Instance.Loader;
            // Only the right renderer is used below. It comes from a cached or newly made clone
            // inside the loaded model.
            GetOrCreateHandMeshes(sourceGo, skinnedSource.name, out SkinnedMeshRenderer rightRenderer, out SkinnedMeshRenderer leftRenderer, out bool remapPoses);
            if (rightRenderer == null)
            {
                Debug.LogError("Could find no right hand in model");
                return;
            }

            SkinnedMeshRenderer hand = AddOrReplaceHand(rightRenderer, RightHand, replace);
            if (hand != null)
            {
                hand.enabled = true;
                hand.gameObject.SetActive(true);
                addedObjects.Add(hand.gameObject);
            }

            // The left hand is also built from the right-hand mesh. Its bones are matched by name
            // on the left hand's rig.
            hand = AddOrReplaceHand(rightRenderer, LeftHand, replace);
            if (hand != null)
            {
                hand.enabled = true;
                hand.gameObject.SetActive(true);
                addedObjects.Add(hand.gameObject);
            }
        }

        /// <summary>
        /// Returns a cached "right_" clone next to the source if one exists. Otherwise it creates
        /// the clone and enlarges the shared mesh bounds to a box centred on the origin. Example:
        /// with a largest component of 0.1, the box size is 0.4 per axis.
        /// </summary>
        private void GetOrCreateHandMeshes(GameObject prefabObject, string sourceName, out SkinnedMeshRenderer rightRenderer, out SkinnedMeshRenderer leftRenderer, out bool remapPoses)
        {
            remapPoses = false;
            if (prefabObject == null)
            {
                Debug.LogError("Prefab object not found");
                leftRenderer = null;
                rightRenderer = null;
                return;
            }
            if (TransformExtension.FindRecursive(prefabObject.transform, sourceName) == null)
            {
                Debug.LogError("Could not find " + sourceName + " in " + prefabObject.name + prefabObject.GetInstanceID().ToString());
                leftRenderer = null;
                rightRenderer = null;
                return;
            }

            SkinnedMeshRenderer sourceRenderer = TransformExtension.FindRecursive(prefabObject.transform, sourceName).GetComponent<SkinnedMeshRenderer>();
            Mesh sourceMesh = sourceRenderer.sharedMesh;
            Transform parent = sourceRenderer.transform.parent;
            // The cache is keyed by name next to the source, so a model that was already processed
            // returns its existing right clone.
            Transform rightTransform = parent.Find("right_" + sourceName);
            Transform leftTransform = parent.Find("left_" + sourceName);
            rightRenderer = rightTransform?.GetComponent<SkinnedMeshRenderer>();
            leftRenderer = leftTransform?.GetComponent<SkinnedMeshRenderer>();
            if (rightRenderer != null)
            {
                return;
            }

            rightRenderer = Instantiate(sourceRenderer, parent);
            rightRenderer.name = "right_" + sourceName;
            // Recalculating and replacing bounds changes the shared mesh asset, so every renderer
            // using that mesh sees the larger bounds.
            sourceMesh.RecalculateBounds();
            Bounds bounds = sourceMesh.bounds;
            bounds.Encapsulate(Vector3.zero);
            // Encapsulating the origin makes every max component at least zero, so Vector3.Max
            // returns max and only the positive side sets the size. Example: min -0.3 and max 0.2
            // on X gives extent 0.2 if no other axis is larger.
            float extent = VectorExtensions.MaxComponentAbsolute(Vector3.Max(bounds.max, bounds.min));
            bounds = new Bounds(Vector3.zero, Vector3.one * extent * 4f);
            sourceMesh.bounds = bounds;
        }

        private void AddUniformUvs(Mesh mesh, Vector2 uniformUv)
        {
            // Every vertex gets the same UV, and the array length matches vertexCount as Unity
            // requires.
            Vector2[] uvs = new Vector2[mesh.vertexCount];
            for (int i = 0; i < uvs.Length; i++)
            {
                uvs[i] = uniformUv;
            }
            mesh.uv = uvs;
        }

        private Mesh CloneMesh(Mesh sourceMesh)
        {
            // Instantiate returns an independent copy, so edits to it leave the source asset
            // untouched.
            return Instantiate(sourceMesh);
        }

        /// <summary>
        /// Builds a mesh holding only the triangles whose three corners all pass validVert, with
        /// vertices renumbered densely. A vertex shared by kept triangles is emitted once. The
        /// submesh count is preserved, so a submesh with no kept triangles ends up empty.
        /// </summary>
        private Mesh GetPartOfOldMesh(Mesh oldMesh, Func<Vector3, bool> validVert, SkinnedMeshRenderer boneHolder = null)
        {
            Mesh newMesh = new Mesh();
            List<Vector3> vertices = new List<Vector3>();
            oldMesh.GetVertices(vertices);
            List<int> neededIndices = new List<int>();
            // newIndexOf maps each old vertex index to its new index, and -1 means not yet used.
            // Example: a kept triangle (4, 9, 2) becomes (0, 1, 2), and a later one (9, 5, 4)
            // becomes (1, 3, 0).
            List<int> newIndexOf = new List<int>();
            for (int i = 0; i < vertices.Count; i++)
            {
                newIndexOf.Add(-1);
            }

            List<List<int>> subMeshIndices = new List<List<int>>();
            for (int subMesh = 0; subMesh < oldMesh.subMeshCount; subMesh++)
            {
                List<int> oldIndices = new List<int>();
                oldMesh.GetIndices(oldIndices, subMesh);
                List<int> newIndices = new List<int>();
                // Walks whole triangles; a trailing index count that is not a multiple of three is
                // ignored.
                for (int tri = 0; tri < oldIndices.Count - 2; tri += 3)
                {
                    bool allValid = true;
                    for (int corner = 0; corner < 3; corner++)
                    {
                        // The predicate sees the vertex position only, so a triangle is dropped as
                        // soon as one corner fails.
                        if (!validVert(vertices[oldIndices[tri + corner]]))
                        {
                            allValid = false;
                        }
                    }
                    if (allValid)
                    {
                        for (int corner = 0; corner < 3; corner++)
                        {
                            int oldIndex = oldIndices[tri + corner];
                            if (newIndexOf[oldIndex] == -1)
                            {
                                newIndexOf[oldIndex] = neededIndices.Count;
                                neededIndices.Add(oldIndex);
                            }
                            newIndices.Add(newIndexOf[oldIndex]);
                        }
                    }
                }
                subMeshIndices.Add(newIndices);
            }

            // Vertices must be assigned before the other channels, because Unity checks channel
            // lengths against the vertex count.
            newMesh.vertices = RemapArray(oldMesh.vertices, neededIndices);
            newMesh.uv = RemapArray(oldMesh.uv, neededIndices);
            newMesh.uv2 = RemapArray(oldMesh.uv2, neededIndices);
            newMesh.normals = RemapArray(oldMesh.normals, neededIndices);
            newMesh.tangents = RemapArray(oldMesh.tangents, neededIndices);
            newMesh.colors = RemapArray(oldMesh.colors, neededIndices);
            newMesh.colors32 = RemapArray(oldMesh.colors32, neededIndices);
            Debug.Log("vertices reduced from " + newIndexOf.Count.ToString() + " to " + neededIndices.Count.ToString());

            // Weights are remapped with the vertices. When a bone holder is given, ReduceBones
            // then compacts the bone indices and the bind poses to match.
            BoneWeight[] boneWeights = RemapArray(oldMesh.boneWeights, neededIndices);
            if (boneHolder != null)
            {
                Matrix4x4[] oldPoses = oldMesh.bindposes;
                Debug.Log("Poses: " + oldPoses.Length.ToString() + " bones: " + boneHolder.bones.Length.ToString());
                ReduceBones(ref boneWeights, ref boneHolder, oldPoses, out Matrix4x4[] newPoses);
                newMesh.bindposes = newPoses;
            }
            newMesh.boneWeights = boneWeights;

            // Indices are set last, after every vertex channel, so that each index refers to an
            // existing vertex.
            for (int subMesh = 0; subMesh < oldMesh.subMeshCount; subMesh++)
            {
                newMesh.SetIndices(subMeshIndices[subMesh], MeshTopology.Triangles, subMesh, true, 0);
            }
            return newMesh;
        }

        /// <summary>
        /// Compacts the skeleton to only the bones the weights reference, in first-use order, and
        /// rewrites the weights and bind poses to match. Example: if weights touch old bones 7 and
        /// 2 in that order, they become bones 0 and 1. Indices outside the old bone range are
        /// passed through unchanged. The bone holder's bones array is replaced, so the renderer
        /// must use the returned poses together with these weights.
        /// </summary>
        private void ReduceBones(ref BoneWeight[] boneWeights, ref SkinnedMeshRenderer boneHolder, Matrix4x4[] oldPoses, out Matrix4x4[] newPoses)
        {
            newPoses = oldPoses;
            if (boneHolder == null)
            {
                return;
            }

            Transform[] oldBones = boneHolder.bones;
            List<Transform> newBones = new List<Transform>();
            List<Matrix4x4> newPoseList = new List<Matrix4x4>();
            int[] boneIndexMapping = new int[oldBones.Length];

            // Assigns a new slot the first time an old index is seen; the bone and its bind pose
            // are appended in the same step so the two lists stay index-aligned.
            int RemapBoneIndex(int oldIndex)
            {
                if (oldIndex < 0 || oldIndex >= boneIndexMapping.Length)
                {
                    return oldIndex;
                }
                int newIndex = boneIndexMapping[oldIndex];
                if (newIndex == -1)
                {
                    newIndex = newBones.Count;
                    boneIndexMapping[oldIndex] = newIndex;
                    newBones.Add(oldBones[oldIndex]);
                    newPoseList.Add(oldPoses[oldIndex]);
                    Debug.Log("Moved bone " + oldBones[oldIndex].name + " from index " + oldIndex.ToString() + " to " + newIndex.ToString());
                }
                return newIndex;
            }

            // -1 marks "not yet mapped"; it must be set before any remapping runs.
            for (int i = 0; i < boneIndexMapping.Length; i++)
            {
                boneIndexMapping[i] = -1;
            }
            for (int i = 0; i < boneWeights.Length; i++)
            {
                BoneWeight weight = boneWeights[i];
                // All four indices are remapped even when their weight is zero, so a zero-weight
                // index still claims a slot in the new bone list.
                weight.boneIndex0 = RemapBoneIndex(weight.boneIndex0);
                weight.boneIndex1 = RemapBoneIndex(weight.boneIndex1);
                weight.boneIndex2 = RemapBoneIndex(weight.boneIndex2);
                weight.boneIndex3 = RemapBoneIndex(weight.boneIndex3);
                boneWeights[i] = weight;
            }
            Debug.Log("Bones reduced from " + oldBones.Length.ToString() + " to " + newBones.Count.ToString());
            boneHolder.bones = newBones.ToArray();
            newPoses = newPoseList.ToArray();
        }

        /// <summary>
        /// Picks oldArray entries in neededIndices order. It returns null when the source channel
        /// is missing or shorter than the kept count, which Unity treats as "no data" for that
        /// channel.
        /// </summary>
        private T[] RemapArray<T>(T[] oldArray, List<int> neededIndices)
        {
            if (oldArray == null || oldArray.Length < neededIndices.Count)
            {
                return null;
            }
            T[] result = new T[neededIndices.Count];
            for (int i = 0; i < neededIndices.Count; i++)
            {
                result[i] = oldArray[neededIndices[i]];
            }
            return result;
        }

        /// <summary>
        /// Binds the new hand mesh to the existing hand rig by matching lowercase bone names with
        /// the "hands:" prefix removed. The root becomes the matching "r_hand_world" bone, or null
        /// if none matches.
        /// </summary>
        private SkinnedMeshRenderer AddOrReplaceHand(SkinnedMeshRenderer newVisuals, AvatarHand hand, bool replace)
        {
            Debug.Log("AddOrReplaceHand " + hand?.name + " Replace " + replace.ToString() + " with " + newVisuals.name);
            // The same child name is looked up under both hands, so each hand's visuals must
            // contain an object with that name.
            string oldVisualsName = "hands:Rhand";
            Transform visualsParent = hand?.AvatarHandVisuals?.transform;
            if (visualsParent == null)
            {
                Debug.LogError("Could not find visuals under dest parent " + hand?.name + hand?.GetInstanceID().ToString());
                return null;
            }

            SkinnedMeshRenderer oldVisuals = visualsParent.Find(oldVisualsName)?.GetComponent<SkinnedMeshRenderer>();
            if (oldVisuals == null)
            {
                Debug.LogError("Could not find old visuals " + oldVisualsName + " under visuals parent " + visualsParent.name + visualsParent.GetInstanceID().ToString());
                return null;
            }

            Transform[] oldBones = oldVisuals.bones;
            SkinnedMeshRenderer newHand = Instantiate(newVisuals, visualsParent);
            Transform[] newBones = newHand.bones;
            string oldBonePrefix = "hands:";
            string newBonePrefix = "hands:";
            Dictionary<string, Transform> bonesByName = new Dictionary<string, Transform>();
            // Keys are lowercase with the prefix stripped, so the two rigs may differ in letter
            // case.
            BuildPrefixFreeDictRecursive(oldVisuals.rootBone, oldBonePrefix, bonesByName, oldBones);

            Transform rootBone = null;
            Transform[] mappedBones = new Transform[newBones.Length];
            for (int i = 0; i < newBones.Length; i++)
            {
                string boneName = newBones[i].name.ToLower();
                if (boneName.StartsWith(newBonePrefix))
                {
                    boneName = boneName.Substring(newBonePrefix.Length);
                }
                if (bonesByName.TryGetValue(boneName, out Transform mapped))
                {
                    mappedBones[i] = mapped;
                    // Both hands look for the same root bone name, so the left rig must also
                    // contain a bone with that name.
                    if (boneName == "r_hand_world")
                    {
                        rootBone = mapped;
                    }
                }
                else
                {
                    Debug.Log("Could not find a replacement for bone " + boneName);
                }
            }
            newHand.bones = mappedBones;
            newHand.rootBone = rootBone;

            if (replace)
            {
                // The replaced bare hand is recorded, so the next reset turns it back on.
                oldVisuals.gameObject.SetActive(false);
                _currentlyDisabled.Add(oldVisuals.gameObject);
            }
            return newHand;
        }

        /// <summary>
        /// Only bones that the old renderer really uses are keyed. A duplicate stripped name throws
        /// from Add.
        /// </summary>
        private void BuildPrefixFreeDictRecursive(Transform bone, string newBonePrefix, Dictionary<string, Transform> newBoneDict, Transform[] oldVisualsBones)
        {
            string boneName = bone.name.ToLower();
            // Bones without the prefix are not keyed, but their children are still searched.
            if (boneName.StartsWith(newBonePrefix) && oldVisualsBones.Contains(bone))
            {
                boneName = boneName.Substring(newBonePrefix.Length);
                newBoneDict.Add(boneName, bone);
            }
            foreach (Transform child in bone)
            {
                BuildPrefixFreeDictRecursive(child, newBonePrefix, newBoneDict, oldVisualsBones);
            }
        }

        private void DisableOldRendererersByName(Transform trans, params string[] names)
        {
            Debug.Log("DisableOldRenderersByName " + ListExtensions.ToStringList(names));
            foreach (Transform found in TransformExtension.FindAllRecursive(trans, names))
            {
                // Only objects that are active now are recorded, so a reset will not switch on
                // objects that were already hidden.
                if (found != null && found.gameObject.activeSelf)
                {
                    _currentlyDisabled.Add(found.gameObject);
                    found.gameObject.SetActive(false);
                }
            }
        }

        public void SetFinalModifications(Action<AvatarComponent, List<GameObject>> finalModificationCallback)
        {
            // Holds a single callback. Each call replaces the previous one, and null turns the
            // callback off.
            _finalModificationCallback = finalModificationCallback;
        }

        /// <summary>
        /// LoadState starts at Loading. UpdateComponentsBody moves it to Loading or LoadingOver at
        /// the start of a rebuild and to Ready at the end.
        /// </summary>
        public class AvatarLoadState : StateHolder<AvatarLoadState>
        {
            public StateField<LoadingState> LoadState = new StateField<LoadingState>(LoadingState.Loading, null);
        }

        /// <summary>
        /// Loading shows the gray placeholder on a first load, LoadingOver keeps the current
        /// visuals while a ready avatar reloads, and Ready follows a completed pass.
        /// </summary>
        public enum LoadingState
        {
            Loading = 0,
            LoadingOver = 1,
            Ready = 2,
        }

        /// <summary>
        /// Read by SetVisibility. Hidden deactivates the whole avatar, OnlyInfoVisible hides only
        /// the model, and FullyVisible shows both.
        /// </summary>
        public enum VisibilityState
        {
            Hidden = 0,
            OnlyInfoVisible = 1,
            FullyVisible = 2,
        }
    }
}
