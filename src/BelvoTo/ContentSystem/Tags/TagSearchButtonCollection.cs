/*
 * Adds text search to a tag button collection: typing in the input field shows only buttons whose
 * tag, or any space-separated word of it, starts with the search text, and keeps a result count
 * and a list of visible buttons. Adding or removing content re-checks that button against the
 * current text and adjusts the count, while selecting content or pressing the close button ends
 * the search. The Searching and ResultCountChanged events replay the current state to each new
 * subscriber.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace BelvoTo.ContentSystem.Tags
{
    public class TagSearchButtonCollection: TagButtonCollection
    {
#pragma warning disable IDE0044
        [SerializeField] private TMP_InputField _inputField;
        [SerializeField] private Button _closeSearchButton;

        /// <summary>
        /// Chooses whether an empty search shows every button or hides them all.
        /// </summary>
        [SerializeField] private bool _emptySearchReturnsAll;
#pragma warning restore IDE0044

        /// <summary>
        /// Buttons that matched the last check; SearchMatch adds each at most once and removes
        /// non-matches.
        /// </summary>
        public readonly List<TagButton> ActiveButtons = new List<TagButton>();
        private int _currentResultCount;
        private bool _isSearching;
        private bool _listenersAdded;

        public event Action<bool> Searching
        {
            add
            {
                // The new handler receives the current search state immediately, before it joins
                // later notifications.
                value.Invoke(_isSearching);
                _searching += value;
            }
            remove => _searching -= value;
        }

        private bool IsSearching
        {
            // Raises the event on every set, even when the value is unchanged.
            set
            {
                _isSearching = value;
                _searching?.Invoke(_isSearching);
            }
        }
        private event Action<bool> _searching;

        private int CurrentResultCount
        {
            get => _currentResultCount;
            set
            {
                _currentResultCount = value;
                _resultCountChanged?.Invoke(_currentResultCount);
            }
        }
        public event Action<int> ResultCountChanged
        {
            // Unlike Searching, the handler is subscribed first and then called with the current
            // count.
            add
            {
                _resultCountChanged += value;
                value.Invoke(_currentResultCount);
            }
            remove => _resultCountChanged -= value;
        }
        private event Action<int> _resultCountChanged;

        /// <summary>
        /// Listeners are wired here only when an input field is set in the inspector and
        /// SetInputField has not already wired them; otherwise
        /// SetInputField wires them, and it subscribes to the content events only on its first
        /// call, so neither path subscribes twice.
        /// </summary>
        private void Start()
        {
            if (_inputField != null && !_listenersAdded)
            {
                _listenersAdded = true;
                _inputField.onValueChanged.AddListener(OnSearchInputChanged);
                _inputField.onSelect.AddListener(OnSelect);

                ContentAdded += OnContentAdded;
                ContentRemoved += OnContentRemoved;
                ContentSelected += OnContentSelected;
            }

            if(_closeSearchButton != null)
                _closeSearchButton.onClick.AddListener(OnSearchEnd);
        }

        public void SetActive(bool active)
        {
            gameObject.SetActive(active);
        }

        public void SetInputField(TMP_InputField inputField)
        {
            var firstRun = _inputField == null;
            // When replacing a field, listeners are removed from the old field; any exception is
            // logged so the new field is still wired.
            if(!firstRun)
            {
                try
                {
                    ClearCallback();
                    _inputField.onValueChanged.RemoveListener(OnSearchInputChanged);
                    _inputField.onSelect.RemoveListener(OnSelect);
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                }
            }
            _inputField = inputField;
            _inputField.onValueChanged.AddListener(OnSearchInputChanged);
            _inputField.onSelect.AddListener(OnSelect);

            if(firstRun)
            {
                _listenersAdded = true;
                ContentAdded += OnContentAdded;
                ContentRemoved += OnContentRemoved;
                ContentSelected += OnContentSelected;
            }
        }

        private void OnContentSelected(TagButton container)
        {
            OnSearchEnd();
        }

        private void OnSearchEnd()
        {
            // Setting text raises onValueChanged, so the empty search reruns and updates the count
            // and button visibility according to _emptySearchReturnsAll.
            _inputField.text = "";
            IsSearching = false;
            if (_closeSearchButton != null)
                _closeSearchButton.gameObject.SetActive(false);
        }

        private void OnSelect(string arg0)
        {
            IsSearching = true;
            if (_closeSearchButton != null)
                _closeSearchButton.gameObject.SetActive(true);
        }

        private void OnSearchInputChanged(string arg0)
        {
            var count = 0;
            // Every button is checked, and each check also shows or hides it; the count is set
            // once at the end so listeners get one update per keystroke.
            foreach (TagButton button in CurrentContent)
            {
                if(SearchMatch(arg0, button))
                    count++;
            }

            CurrentResultCount = count;
        }

        private bool SearchMatch(string search, TagButton button)
        {
            var match = false;
            if (string.IsNullOrEmpty(search))
            {
                // An empty search ignores the tag entirely, so buttons with no tag follow the same
                // setting.
                match = _emptySearchReturnsAll;
            }
            else
            {
                if (string.IsNullOrEmpty(button.Tag))
                {
                    match = false;
                }
                else
                {
                    search = search.ToLower();
                    var tags = button.Tag.ToLower();

                    match = false;
                    // Case-insensitive prefix match: for tag "Pump Valve", "pu" matches the whole
                    // string, "val" matches the word "valve", and "ump" matches nothing.
                    if (tags.StartsWith(search))
                        match = true;
                    else
                    {
                        var words = tags.Split(' ');
                        foreach (string word in words)
                        {
                            if (word.StartsWith(search))
                            {
                                match = true;
                                break;
                            }
                        }
                    }
                }
            }
            if (match)
            {
                if (!ActiveButtons.Contains(button))
                    ActiveButtons.Add(button);
            }
            else
                ActiveButtons.Remove(button);
            // The button's visibility always follows the match result.
            button.gameObject.SetActive(match);
            return match;
        }

        private void OnContentRemoved(TagButton obj)
        {
            // The removed button is checked against the current text, which also updates its
            // visibility; the count drops only if it was being counted.
            if (SearchMatch(_inputField.text, obj))
                CurrentResultCount--;
            // Removed after the check because SearchMatch may have just re-added it.
            ActiveButtons.Remove(obj);
        }

        private void OnContentAdded(TagButton obj)
        {
            // A new button is hidden at once if it does not match the active search.
            if(SearchMatch(_inputField.text , obj))
                CurrentResultCount++;
        }
    }
}
