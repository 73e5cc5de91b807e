/*
 * A row in a recycling list that shows a text and reports clicks on its selected or unselected
 * button as the row's CurrentRow index. An optional button confirms deletion. Listeners are
 * attached once in Awake and call whatever callbacks SetListItemData last stored, so a recycled
 * row can be rebound without adding listeners again.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.Synergy.Shared.UI
{
    public class ContentListItem : RecyclingListViewItem
    {
        [Header("Components")]
        [SerializeField]
        private TMP_Text _text = default;
        [SerializeField]
        private Button _unselectedButton = default;
        [SerializeField]
        private Button _selectedButton = default;
        [SerializeField]
        private Button _confirmDeleteButton = default;

        private Action<int> _onButtonClick;
        private Action _onButtonDelete;

        protected override void Awake()
        {
            base.Awake();

            // CurrentRow is read at click time, not at bind time, so the reported index follows
            // the row after recycling.
            _unselectedButton.onClick.AddListener(() => { _onButtonClick?.Invoke(CurrentRow); });
            _selectedButton.onClick.AddListener(() => { _onButtonClick?.Invoke(CurrentRow); });
            if (_confirmDeleteButton != null)
            {
                _confirmDeleteButton.onClick.AddListener(() => { _onButtonDelete?.Invoke(); });
            }
        }

        public void SetSelected(bool selected)
        {
            _unselectedButton.gameObject.SetActive(selected == false);
            _selectedButton.gameObject.SetActive(selected);
        }

        public void SetListItemData(string text, Action<int> onSelect, Action onDelete = null)
        {
            _text.text = text;
            _onButtonClick = onSelect;
            _onButtonDelete = onDelete;
            if (_confirmDeleteButton != null)
            {
                // The delete button is shown only when a delete callback is given; passing null
                // hides it.
                _confirmDeleteButton.gameObject.SetActive(_onButtonDelete != null);
            }
        }
    }
}
