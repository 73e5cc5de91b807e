using System;
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem.UI
{
    /// <summary>
    /// The icons shown for each content type.
    /// </summary>
    public class IconLibrary : MonoSingleton<IconLibrary>
    {
        [Serializable]
        public class ContentTypeIcon
        {
            public ContentType ContentType;
            public Sprite Icon;
        }

        [SerializeField] private List<ContentTypeIcon> _contentTypeIcons = new List<ContentTypeIcon>();
        [SerializeField] private Sprite _defaultIcon;

        /// <summary>
        /// The default icon for a type without its own.
        /// </summary>
        public Sprite GetContentTypeIcon(ContentType contentType)
        {
            var entry = _contentTypeIcons.Find(icon => icon.ContentType == contentType);
            return entry != null ? entry.Icon : _defaultIcon;
        }
    }
}
