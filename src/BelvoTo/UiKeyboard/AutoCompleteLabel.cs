/*
 * Shows one autocomplete suggestion; clicking hands the label's current text to the callback from
 * Initialize, which must run before any click.
 */
using System;
using TMPro;
using UnityEngine;

namespace BelvoTo.UiKeyboard
{
    public class AutoCompleteLabel : MonoBehaviour
    {
        public TextMeshProUGUI LabelText;
        public Action<string> ReturnAction;

        public void Initialize(string text, Action<string> onClickAction)
        {
            LabelText.text = text;
            ReturnAction = onClickAction;
        }

        public void OnClick()
        {
            ReturnAction.Invoke(LabelText.text);
        }
    }
}
