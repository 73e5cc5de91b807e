/*
 * Declares an empty LayoutImage class, the generic layout base specialised to Image.
 */
using TMPro;
using UnityEngine.UI;
using UnityEngine;
using BelvoTo.Utilities;

namespace BelvoTo.Synergy.Shared.AutoUI
{
    public class LayoutImage : GenericLayoutComponent<Image>
    {

    }

}
