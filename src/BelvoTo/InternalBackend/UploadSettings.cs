/*
 * Classification applied to an upload: containers, tags and languages. Each list starts empty and
 * never becomes null through either constructor.
 */
using System;
using System.Collections.Generic;

namespace BelvoTo.InternalBackend
{
    [Serializable]
    public class UploadSettings
    {
        public List<string> Containers = new List<string>();
        public List<string> Tags = new List<string>();
        public List<string> Languages = new List<string>();

        /// <summary>
        /// Adds only the non-empty arguments, so a null or empty argument leaves its list empty.
        /// </summary>
        public UploadSettings(string container, string tag, string language)
        {
            if (!string.IsNullOrEmpty(container))
            {
                Containers.Add(container);
            }
            if (!string.IsNullOrEmpty(tag))
            {
                Tags.Add(tag);
            }
            if (!string.IsNullOrEmpty(language))
            {
                Languages.Add(language);
            }
        }

        /// <summary>
        /// Non-empty lists are kept by reference rather than copied. Null or empty arguments keep
        /// the fresh empty list.
        /// </summary>
        public UploadSettings(List<string> containers, List<string> tags, List<string> languages)
        {
            if (containers != null && containers.Count > 0)
            {
                Containers = containers;
            }
            if (tags != null && tags.Count > 0)
            {
                Tags = tags;
            }
            if (languages != null && languages.Count > 0)
            {
                Languages = languages;
            }
        }
    }
}
