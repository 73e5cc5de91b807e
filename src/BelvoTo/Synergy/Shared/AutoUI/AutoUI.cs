/*
 * Adds an extension that copies a RectTransform's anchors, pivot, size delta and anchored position
 * from another RectTransform, and declares an empty MonoBehaviour base with one empty subclass.
 */
using Microsoft.MixedReality.Toolkit.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.Synergy.Shared.AutoUI
{
    public static class RectTransExtension
    {
        public static void CopyRectFrom(this RectTransform rect, RectTransform other)
        {
            rect.anchorMin = other.anchorMin;
            rect.anchorMax = other.anchorMax;
            rect.pivot = other.pivot;
            rect.sizeDelta = other.sizeDelta;
            rect.anchoredPosition = other.anchoredPosition;
        }
    }

    /// <summary>
    /// This is a Base class
    /// </summary>
    public class blc : MonoBehaviour
    {
    }

    public class ButtonLayoutComponent : blc
    {

    }
}
