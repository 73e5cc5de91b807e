using System;

namespace BelvoTo.Utilities.LocalizationSystem
{
    /// <summary>
    /// One language file: its display name and its texts in groups; keys are unique across all
    /// groups.
    /// </summary>
    [Serializable]
    public class Language
    {
        public string DisplayName;
        public TextGroup[] TextGroups;

        [Serializable]
        public class TextGroup
        {
            public Text[] Texts;
        }

        [Serializable]
        public class Text
        {
            public string Key;
            public string Value;
        }
    }
}
