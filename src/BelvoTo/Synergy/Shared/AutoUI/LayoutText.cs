/*
 * Declares an empty edit-mode LayoutText class, the generic base specialised to TMP_Text.
 */
using TMPro;
using UnityEngine.UI;
using UnityEngine;
using BelvoTo.Utilities;

namespace BelvoTo.Synergy.Shared.AutoUI
{
    [ExecuteInEditMode]
    public class LayoutText : GenericLayoutComponent<TMP_Text>
    {

    }
}
