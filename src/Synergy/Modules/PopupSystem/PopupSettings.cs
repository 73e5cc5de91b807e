/*
 * Serializable layout data passed to the SynergyPopup Call methods: a base class with message,
 * timing, alignment, theme and buttons, plus subclasses that add a header and an optional graphic.
 * Two enums for screen positions and notification kinds sit alongside.
 */
using Common.CVI;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Synergy.Modules.PopupSystem
{
    /// <summary>
    /// Popup Layout Settings
    /// </summary>
    [Serializable] public class PopupSettings
    {
        [Tooltip("Header sub-message")]
        [SerializeField] public string Message;
        [Header("Layout")]
        [Tooltip("Stays on screen for the specified time.")]
        [SerializeField] public float ActiveTime;
        /// <summary>
        /// SynergyPopup maps Left, Right and Center and treats any other value as Center. A fade
        /// popup that has buttons ignores this and uses Left.
        /// </summary>
        [SerializeField] public TextAlignment TextAlignment;
        [Tooltip("Set Bright Theme for Patient Monitor Timers")]
        [SerializeField] public SynergyPopup.ColorTheme ColorTheme;
        [SerializeField] public List<PopupButton> Buttons;
    }

    /// <summary>
    /// Header type Popup Settings
    /// </summary>
    [Serializable] public class RequestPopupSettings : PopupSettings { 
        [Header("Content")]
        [SerializeField] public string Header;
        [HideInInspector] public StylableButton.ColorTheme ButtonColor;
    }
    

    /// <summary>
    /// Graphic type Popup Settings
    /// </summary>
    [Serializable] public class GraphicPopupSettings : PopupSettings { 
        [Header("Content")]
        [SerializeField] public string Header;
        /// <summary>
        /// Assigned to the popup's image field by CallGraphicsPopup.
        /// </summary>
        [SerializeField] public Sprite Graphic;
        [HideInInspector] public StylableButton.ColorTheme ButtonColor;
    } 

    public enum CanvasPosition
    {
        Default,
        MiddleCenter,
        UpperLeft,
        UpperCenter,
        UpperRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    /// <summary>
    /// Enum for notification type
    /// </summary>
    public enum PopupType
    {
        Info,
        Warning,
        Text
    }
}
