/*
 * Builds one button per clip of a legacy Animation component and tracks which one is highlighted.
 * InitializeClipSelectionList destroys the previous buttons and rebuilds them; a click highlights
 * that button through UpdateListEntry, then raises OnAnimationClipButtonClicked with the clip
 * name. Highlighting recolors each button's target graphic.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.ContentSystem.UI
{
    /// <summary>
    /// A button per animation clip of a model; the button of the active clip is highlighted and a
    /// click reports the clip's name.
    /// </summary>
    public class AnimationClipSelectionList : MonoBehaviour
    {
        [SerializeField] private Button _clipButtonPrefab;
        [SerializeField] private Transform _listParent;
        [SerializeField] private Color _highlightColor = Color.cyan;
        [SerializeField] private Color _normalColor = Color.white;

        /// <summary>
        /// Kept in the order the Animation enumerates its states; names are compared with ==, so
        /// clips sharing a name highlight together.
        /// </summary>
        private readonly List<(string clipName, Button button)> _entries = new List<(string, Button)>();

        public event Action<string> OnAnimationClipButtonClicked;

        public void InitializeClipSelectionList(Animation animation)
        {
            // Old buttons are destroyed first, so calling this again does not stack a second set.
            foreach (var (_, button) in _entries)
            {
                Destroy(button.gameObject);
            }

            _entries.Clear();
            foreach (AnimationState state in animation)
            {
                // A fresh local per state, so each listener reports its own clip.
                string clipName = state.name;
                // Falls back to this object's transform when no list parent is assigned.
                Button button = Instantiate(_clipButtonPrefab, _listParent != null ? _listParent : transform);
                var label = button.GetComponentInChildren<TMP_Text>();
                if (label != null)
                {
                    label.text = clipName;
                }

                button.onClick.AddListener(() =>
                {
                    // Highlight is updated before the event, so handlers already see the new
                    // state.
                    UpdateListEntry(clipName);
                    OnAnimationClipButtonClicked?.Invoke(clipName);
                });
                _entries.Add((clipName, button));
            }
        }

        public bool ContainsMultipleAnimations()
        {
            // True only for two or more clips; none or one gives false.
            return _entries.Count > 1;
        }

        /// <summary>
        /// Highlights the button of the given clip only.
        /// </summary>
        public void UpdateListEntry(string clipName)
        {
            foreach (var (name, button) in _entries)
            {
                SetColor(button, name == clipName ? _highlightColor : _normalColor);
            }
        }

        public void UnsetButtonHighlightColor()
        {
            foreach (var (_, button) in _entries)
            {
                SetColor(button, _normalColor);
            }
        }

        private static void SetColor(Button button, Color color)
        {
            if (button.targetGraphic != null)
            {
                button.targetGraphic.color = color;
            }
        }
    }
}
