/*
 * Places popups on this canvas and moves them when a touchscreen keyboard appears or disappears.
 * Awake builds two lookups: one from child objects whose names match a CanvasPosition, and one
 * from the serialized type-to-parent list. AddPopupToCanvas registers each popup, picks its parent
 * through SortPopup, and subscribes to the popup's close event so the popup leaves the active set.
 * Update polls keyboard visibility every frame, and _displacedPopups makes the popups move only
 * when that visibility changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Synergy.Modules.PopupSystem
{
    /// <summary>
    /// Inspector entry that pairs a popup type with the object its popups are parented to. Only the
    /// first entry for each type is used.
    /// </summary>
    [System.Serializable]
    public class SortingBehaviour
    {
        public SynergyPopup.SynergyPopupType _popupType;
        public GameObject _canvasParent;
    }

    [RequireComponent(typeof(Canvas))]
    public class PopupCanvas : MonoBehaviour
    {
        [Header("Sorting settings")]
        [SerializeField]
        private bool _useSorting = true;
        [SerializeField]
        private List<SortingBehaviour> _sortingBehaviours = new List<SortingBehaviour>();

        [Header("Touchscreen Keyboard displacement settings")]
        [Tooltip("If a touchscreen keyboard is present and this canvas is not a world space canvas, popups will be displaced to upper-aligned parent.")]
        [SerializeField]
        private bool _accountForTouchScreenKeyboard = true;
        [Tooltip("This is the transform that popups will be parented to, when a touchscreen keyboard is active.")]
        [SerializeField]
        private Transform _onDisplacePopupParent;

        /// <summary>
        /// Holds only direct children whose names parse as a CanvasPosition. Those names must be
        /// unique, because Add throws on a repeated key.
        /// </summary>
        private readonly Dictionary<CanvasPosition, Transform> _canvasPositions = new Dictionary<CanvasPosition, Transform>();
        private readonly Dictionary<SynergyPopup.SynergyPopupType, GameObject> _sortingBehavioursDict = new Dictionary<SynergyPopup.SynergyPopupType, GameObject>();
        private readonly HashSet<SynergyPopup> _activePopups = new HashSet<SynergyPopup>();

        private Canvas _canvas;

        /// <summary>
        /// The keyboard visibility state that the popups were last arranged for.
        /// </summary>
        private bool _displacedPopups;

        #region Unity

        private void Awake()
        {
            InitializeReferences();
            PopulateCanvasPositionsDict();
            PopulateSortingBehaviourDict();
        }

        private void InitializeReferences()
        {
            _canvas = GetComponent<Canvas>();
        }

        private void PopulateCanvasPositionsDict()
        {
            for (int i = 0; i < transform.childCount; i++)
            {
                Transform child = transform.GetChild(i);

                // Without the ignoreCase flag this parse is case-sensitive, so the child name must
                // match the enum member's spelling exactly.
                if (System.Enum.TryParse(child.gameObject.name, out CanvasPosition position))
                {
                    _canvasPositions.Add(position, child);
                }
            }
        }

        private void PopulateSortingBehaviourDict()
        {
            foreach (SortingBehaviour sortingBehaviour in _sortingBehaviours)
            {
                // Later entries for a type that is already mapped are skipped, so the first entry
                // in the list wins.
                if (_sortingBehavioursDict.TryGetValue(sortingBehaviour._popupType, out GameObject canvasParent))
                {
                    Debug.LogWarning(string.Format("PopupType {0} is already assigned to a sorting canvas. Skipping.", sortingBehaviour._popupType));
                    continue;
                }
                else
                {
                    _sortingBehavioursDict.Add(sortingBehaviour._popupType, sortingBehaviour._canvasParent);
                }
            }
        }

        private void Update()
        {
            if (Application.isEditor && Input.GetKeyDown(KeyCode.F4))
            {
                DisplacePopupsOnActiveKeyboard();
            }

            DisplacePopupsOnActiveKeyboard();
        }

        #endregion

        #region Public Functions

        public void ShowCanvas()
        {
            _canvas.enabled = true;
        }

        public void HideCanvas()
        {
            _canvas.enabled = false;
        }

        #endregion

        #region Private Functions

        private void DisplacePopupsOnActiveKeyboard()
        {
            if (!ShouldDisplacePopups())
            {
                return;
            }

            // Keyboard shown: a popup moves to _onDisplacePopupParent only if its parent has a
            // LayoutGroup whose alignment is not Upper*. For example, a popup under a MiddleCenter
            // group moves, but one under UpperLeft or with no LayoutGroup stays.
            if (TouchScreenKeyboard.visible)
            {
                foreach (SynergyPopup popup in _activePopups)
                {
                    LayoutGroup parent = popup.transform.parent.GetComponent<LayoutGroup>();

                    if (parent == null || (parent.childAlignment == TextAnchor.UpperCenter || 
                        parent.childAlignment == TextAnchor.UpperLeft || parent.childAlignment == TextAnchor.UpperRight))
                    {
                        continue;
                    }

                    popup.transform.SetParent(_onDisplacePopupParent, false);
                    // SetParent with worldPositionStays false keeps the local transform values, so
                    // scale and rotation are reset for the new parent.
                    ResetPopupScaleAndRotation(popup);
                }
            }
            else
            {
                // Keyboard hidden: each popup is placed again using the same rules as
                // AddPopupToCanvas, with the settings stored on the popup.
                foreach (SynergyPopup popup in _activePopups)
                {
                    if (ShouldSortPopup())
                    {
                        SortPopup(popup, popup.PopupSettings);
                    }
                    else
                    {
                        popup.transform.SetParent(transform, false);
                    }

                    ResetPopupScaleAndRotation(popup);
                }
            }

            // Recording the handled state makes ShouldDisplacePopups return false until the
            // keyboard changes again.
            _displacedPopups = TouchScreenKeyboard.visible;
        }

        private bool ShouldDisplacePopups()
        {
            // World space canvases and a disabled keyboard option never trigger repositioning.
            if (!_accountForTouchScreenKeyboard || _canvas.renderMode == RenderMode.WorldSpace)
            {
                return false;
            }

            // This is true only on a change. For example, if the keyboard appears while the flag
            // is false, this returns true. On the next frame both values are true, so it returns
            // false.
            return TouchScreenKeyboard.visible != _displacedPopups;
        }

        private void ResetPopupScaleAndRotation(SynergyPopup popup)
        {
            Transform popupTransform = popup.transform;
            // Scale is uniform and equals the popup's original size on every axis.
            popupTransform.localScale = Vector3.one * popup.GetOriginalSize;
            popupTransform.localEulerAngles = Vector3.zero;
        }

        public void ClearPopups()
        {
            // Destroy only schedules removal. The set is cleared after the loop because changing a
            // HashSet while enumerating it throws.
            foreach (SynergyPopup activePopup in _activePopups)
            {
                Destroy(activePopup.gameObject);
            }
            _activePopups.Clear();
        }

        public bool IsShowingProgressPopups()
        {
            foreach (SynergyPopup popup in _activePopups)
            {
                if (popup.GetPopupType() == SynergyPopup.SynergyPopupType.Progress)
                {
                    return true;
                }
            }

            return false;
        }

        #endregion

        #region PopupManager Functions

        /// <summary>
        /// Popups are tracked in a HashSet, so each popup is stored once. The close handler removes
        /// it again.
        /// </summary>
        public void AddPopupToCanvas(SynergyPopup popup, PopupSettings settings = null)
        {
            _activePopups.Add(popup);
            popup.OnPopupClose += RemovePopupFromHashset;

            if (ShouldSortPopup())
            {
                SortPopup(popup, settings);
            }
            else
            {
                // With sorting turned off on a screen-space canvas, the popup goes to the root
                // without a warning.
                if (_canvas.renderMode == RenderMode.WorldSpace)
                {
                    Debug.LogWarning("Sorting of popups not supported on WorldSpace Canvas. Parenting to root instead.");
                }
                popup.transform.SetParent(transform, false);
            }

            ResetPopupScaleAndRotation(popup);

            // Resetting the flag makes the next Update handle a visible keyboard again, which also
            // moves the newly added popup.
            _displacedPopups = false;
        }

        private void RemovePopupFromHashset(SynergyPopup popup)
        {
            // Unsubscribing first stops the popup's event from keeping a reference to this canvas.
            popup.OnPopupClose -= RemovePopupFromHashset;

            if (_activePopups.Contains(popup))
            {
                _activePopups.Remove(popup);
            }
        }

        private bool ShouldSortPopup()
        {
            return _useSorting && _canvas.renderMode != RenderMode.WorldSpace;
        }

        private void SortPopup(SynergyPopup popup, PopupSettings settings = null)
        {
            // An explicit position takes precedence over sorting by type. If no child exists for
            // that position, the popup keeps its current parent.
            if (settings != null && settings.OverridePosition != CanvasPosition.Default)
            {
                if (_canvasPositions.TryGetValue(settings.OverridePosition, out Transform canvasPosition))
                {
                    popup.transform.SetParent(canvasPosition, false);
                }

                return;
            }

            SynergyPopup.SynergyPopupType popupType = popup.GetPopupType();

            // A type with no mapped parent falls back to the canvas root.
            if (_sortingBehavioursDict.TryGetValue(popupType, out GameObject canvasParent))
            {
                popup.transform.SetParent(canvasParent.transform, false);
            }
            else
            {
                Debug.LogWarning(string.Format("No sorting parent found for popup type {0}. Parenting to root instead.", popupType));
                popup.transform.SetParent(transform, false);
            }
        }
        #endregion
    }
}
