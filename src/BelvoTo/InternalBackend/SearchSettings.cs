/*
 * Search filters for backend file queries: containers, tags, languages and file extensions.
 * ToString serializes the filters to JSON for logging. Every list starts empty and never becomes
 * null through the constructors.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using BelvoTo.UnityUtil;

namespace BelvoTo.InternalBackend
{
    /// <summary>
    /// Helper class for searching in the database.
    /// </summary>
    [Serializable]
    public class SearchSettings
    {
        public List<string> Containers = new List<string>();
        public List<string> Tags = new List<string>();
        public List<string> Languages = new List<string>();
        public List<string> FileExtensions = new List<string>();

        public SearchSettings() { }

        /// <summary>
        /// Adds only the non-empty arguments, so any argument given as null or "" leaves its list
        /// empty.
        /// </summary>
        public SearchSettings(string container, string tag, string language, string fileExtension)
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
            if (!string.IsNullOrEmpty(fileExtension))
            {
                FileExtensions.Add(fileExtension);
            }
        }

        /// <summary>
        /// Non-empty lists are stored by reference rather than copied, so later changes by the
        /// caller show up here. Null or empty arguments keep the fresh empty list.
        /// </summary>
        public SearchSettings(List<string> containers, List<string> tags, List<string> languages, List<string> fileExtensions)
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
            if (fileExtensions != null && fileExtensions.Count > 0)
            {
                FileExtensions = fileExtensions;
            }
        }

        public override string ToString()
        {
            // Prefixes the JSON of all four lists with a fixed label.
            return "SearchSetting as Json " + JsonHelper.ToJson(this);
        }
    }
}
