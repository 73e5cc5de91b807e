using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Synergy.Modules.PopupSystem
{
    /// <summary>
    /// Popup settings for a regular popup.
    /// </summary>
    public class PopupSettings
    {
        /// <summary>
        /// Optional message below the header (size set in prefab).
        /// </summary>
        public string Message = "";
        /// <summary>
        /// Lifetime of popup.
        /// </summary>
        public float ActiveTime = 2f;
        /// <summary>
        /// Override which canvas the popup gets sorted to. If default behaviour is set, the popup will instead be 
        /// sorted according to its type.
        /// </summary>
        public CanvasPosition OverridePosition;
        /// <summary>
        /// The type of message presented with the popup.
        /// </summary>
        public PopupManager.MessageType MessageType;
        /// <summary>
        /// Optional graphic presented with the popup, along with its message.
        /// </summary>
        public Sprite Sprite;
        /// <summary>
        /// Optional transform of the object the popup will be spawned above/around it.
        /// </summary>
        public Transform ParentTransform;
        /// <summary>
        /// Additional vertical offset from the parent.
        /// </summary>
        public float OffsetY;
        /// <summary>
        /// Additional Z offset from the parent.
        /// </summary>
        public float OffsetZ;
        /// <summary>
        /// List of buttons with text, icons and callbacks.
        /// </summary>
        public List<PopupButton> Buttons;
        /// <summary>
        /// Optionally sets the anchors of the popup prefab.
        /// </summary>
        public Vector2? AnchorMin;
        /// <summary>
        /// Both anchors are nullable, so null means the prefab's own anchors are kept.
        /// </summary>
        public Vector2? AnchorMax;
        /// <summary>
        /// Default colortheme for the popup.
        /// </summary>
        public SynergyPopup.ColorTheme ColorTheme;
        /// <summary>
        /// Settings for a blocking background. Read more about this in the BlockingBackgroundSettings class.
        /// </summary>
        public BlockingBackgroundSettings BlockingBackgroundSettings;
        /// <summary>
        /// Alignment of popup message text.
        /// </summary>
        public TextAlignment TextAlignment = TextAlignment.Center;
        /// <summary>
        /// Overrides the prefab used for the popup.
        /// </summary>
        public SynergyPopup PrefabOverride;
    }

    /// <summary>
    /// Popup settings for a request type popup.
    /// Popups of this type have additional header text.
    /// </summary>
    public class RequestPopupSettings : PopupSettings
    {
        /// <summary>
        /// Request popups default to no vertical offset and sit one unit toward the camera on Z,
        /// unlike the base default of 0 and 0.
        /// </summary>
        public RequestPopupSettings()
        {
            OffsetY = 0f;
            OffsetZ = -1f;
        }

        /// <summary>
        /// Optional header at the top of the popup.
        /// </summary>
        public string Header = "";
    }

    /// <summary>
    /// Popup settings for a graphic request type popup.
    /// Popups of this type have a graphic and header in addition to the request popup settings.
    /// </summary>
    public class GraphicPopupSettings : PopupSettings
    {
        /// <summary>
        /// Same offset defaults as request popups: OffsetY 0 and OffsetZ -1.
        /// </summary>
        public GraphicPopupSettings()
        {
            OffsetY = 0f;
            OffsetZ = -1f;
        }

        /// <summary>
        /// Graphic presented at the top of the popup.
        /// </summary>
        public Sprite Graphic;
        /// <summary>
        /// Optional header at the top of the popup.
        /// </summary>
        public string Header = "";
    }

    #region Blocking Background

    /// <summary>
    /// Used only when DisplayBlockingBackground is true. Offsets and sibling index default to zero
    /// and the sprite to null.
    /// </summary>
    public class BlockingBackgroundSettings
    {
        /// <summary>
        /// Toggle for the blocking background.
        /// </summary>
        public bool DisplayBlockingBackground;
        /// <summary>
        /// Changes how the transform is offset.
        /// </summary>
        public Vector2 OffsetMin;
        /// <summary>
        /// Changes how the transform is offset.
        /// </summary>
        public Vector2 OffsetMax;
        /// <summary>
        /// Overrides the popup sibling index.
        /// </summary>
        public int OverrideSiblingIndex;
        /// <summary>
        /// Override the default blocking background with another sprite.
        /// </summary>
        public Sprite OverrideBlockingSprite;
    }
    #endregion

}
