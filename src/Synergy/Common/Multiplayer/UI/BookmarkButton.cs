/*
 * UI entry for one bookmark that shows its title, shows the URL as a tooltip and forwards select
 * and delete clicks to the callbacks given to SetupButton. SetupButton must run before any click,
 * since clicks invoke the stored callbacks directly.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.Synergy.Shared;
using Bookmark = Synergy.SynergyAppState.Browser.Bookmark;

namespace Synergy.Common.Multiplayer.UI
{
    public class BookmarkButton : MonoBehaviour
    {
        [SerializeField]
        private TMP_Text _btnText;
        [SerializeField] 
        private Button _selectBtn;
        [SerializeField] 
        private Button _deleteBtn;
        [SerializeField]
        private SynergyTooltipTrigger _tooltip;
        
        private Action<BookmarkButton> _selectAction;
        private Action<BookmarkButton> _deleteAction;

        private Bookmark bookmark;


        public string Title { get; private set; }
        public string Url { get; private set; }

        public Bookmark Bookmark
        {
            get => bookmark;
            // Setting this replaces the bookmark only; Title, Url, the label and the tooltip keep
            // their values from SetupButton.
            set => bookmark = value;
        }

        public void SetupButton(string title, string url, Action<BookmarkButton> selectAction, Action<BookmarkButton> deleteAction)
        {
            bookmark = new Bookmark(url, title);
            Url = url;
            Title = title;
            _tooltip.SetTooltip(Url);
            _btnText.text = Title;
            _selectAction = selectAction;
            _deleteAction = deleteAction;
            // Listeners are cleared before they are added, so calling SetupButton again on a
            // reused button does not stack handlers.
            _selectBtn.onClick.RemoveAllListeners();
            _deleteBtn.onClick.RemoveAllListeners();
            _selectBtn.onClick.AddListener(DoSelect);
            _deleteBtn.onClick.AddListener(DoDelete);
            // A null delete action hides the delete button's parent object, so the delete button
            // cannot be clicked.
            _deleteBtn.transform.parent.gameObject.SetActive(deleteAction != null);
        }
        private void DoSelect()
        {
            _selectAction.Invoke(this);
        }

        private void DoDelete()
        {
            _deleteAction.Invoke(this);
        }
    }
}
