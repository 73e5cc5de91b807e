/*
 * Gathers the special tag strings the content system uses. Each internal tag is built from
 * HiddenTagPrefix, and some come in a legacy, unprefixed form paired with a prefixed one in a
 * lookup list. Static lists group tags so callers can test membership or exclude them together.
 * Helper methods check whether a tag's characters are valid for a file name, whether a file info
 * carries the training tag, and which display name belongs to a template tag.
 */
using System.Collections.Generic;
using System.IO;

namespace BelvoTo.ContentSystem.Tags
{
    public static class TagDefinitions
    {
        #region prefixspecs
        public const string HiddenTagPrefix = "|milarex|";
        #endregion
        #region primary tag definitions
        public const string DoNotShow = HiddenTagPrefix + "donotshow";
        public const string LanguageSpecificPrefix = HiddenTagPrefix + "Language|";
        public const string TemplateSpace = HiddenTagPrefix + "templatespace";
        public const string ProcedureSpace = HiddenTagPrefix + "procedurespace";
        public const string DemoSpace = HiddenTagPrefix + "demospace";
        public const string SharedCommonSpace = HiddenTagPrefix + "sharedcommon";
        public const string WorkspaceFeatured = HiddenTagPrefix + "workspacefeatured";
        public const string WorkspaceTraining = HiddenTagPrefix + "workspacetraining";
        public const string AvatarEquipment = HiddenTagPrefix + "avatarequipment";
        public const string AvatarPrefix = HiddenTagPrefix + "avatar|";
        public const string AvatarVisual = HiddenTagPrefix + "avatarvisual";
        public const string AvatarSmall = HiddenTagPrefix + "avatarsmall";
        public const string AvatarChin = HiddenTagPrefix + "avatarchin";
        public const string AvatarHalfChin = HiddenTagPrefix + "avatarhalfchin";
        public const string AvatarNose = HiddenTagPrefix + "avatarnose";
        public const string AvatarUpLip = HiddenTagPrefix + "avataruplip";
        public const string AvatarHalfLip = HiddenTagPrefix + "avatarhalflip";
        public const string AvatarHalfUnChin = HiddenTagPrefix + "avatarhalfunchin";
        public const string AvatarEquipBackSelf = HiddenTagPrefix + "avatarselfmoveback";
        #endregion
        #region tag groups
        /// <summary>
        /// Order matters: GetTemplateDisplayName uses a tag's position here to pick from
        /// DemoDisplayNames.
        /// </summary>
        public static readonly List<string> TemplateLikeSpaces = new List<string>()
        {
            DemoSpace,
            TemplateSpace,
            ProcedureSpace
        };
        public static readonly List<string> CommonExcludesPlusFavorites = new List<string>()
        {
            DemoSpace,
            TemplateSpace,
            ProcedureSpace,
            WorkspaceFeatured
        };
        public static readonly List<string> DemoViewSpaces = new List<string>()
        {
            DemoSpace
        };
        /// <summary>
        /// Matched to TemplateLikeSpaces by index, so only the first entry, DemoSpace, has a
        /// display name.
        /// </summary>
        public static readonly List<string> DemoDisplayNames = new List<string>()
        {
            "Start new demo session"
        };
        #endregion
        #region hub filtering/special tags
        public const string ProcedurePrefix = HiddenTagPrefix + "Procedure|";
        public const string ProcedureDisplayName = "Experiences";
        public const string LobbyPropertyPhyscical = "Space_Physical";
        private const string RoomScanLegacy = "hololens scan";
        public const string RoomScan = HiddenTagPrefix + "room_scan";
        /// <summary>
        /// Holds both the legacy and the prefixed spelling, so content tagged either way matches.
        /// </summary>
        public static readonly List<string> ContentExcludeTags = new List<string>() { RoomScanLegacy, RoomScan };

        private const string PhysicalSpaceLegacy = "config_physical_space";
        public const string PhysicalSpace = HiddenTagPrefix + "physical_space";
        public static readonly List<string> ContainsPhysicalTags = new List<string>() { PhysicalSpaceLegacy, PhysicalSpace };
        private const string QuickArLegacy = "config_quickar_space";
        public const string QuickAr = HiddenTagPrefix + "ar_without_scan";
        public static readonly List<string> ContainsQuickARTags = new List<string>() { QuickArLegacy, QuickAr };
        #endregion

        /// <summary>
        /// Rejects a tag containing any character from Path.GetInvalidFileNameChars. That set
        /// depends on the platform: on Windows it includes '|', elsewhere it is much smaller. A
        /// null tag throws.
        /// </summary>
        public static bool IsValidUserTag(string tag)
        {
            return tag.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        public static bool IsValidInternalTag(string tag)
        {
            // Replacing '|' with '_' before the check lets the prefix and its separators pass on
            // Windows, where '|' counts as invalid.
            return tag.StartsWith(HiddenTagPrefix) && IsValidUserTag(tag.Replace('|', '_'));
        }

        public static bool IsTrainingSpace(InternalBackend.BackendFileInfo fileInfo)
        {
            if (fileInfo == null)
                return false;
            // Exact match against the file's tag collection.
            return fileInfo.tags.Contains(TagDefinitions.WorkspaceTraining);
        }

        /// <summary>
        /// Returns the string to be displayed in the button.
        /// </summary>
        /// <param name="templateTag"></param>
        /// <returns>The button title</returns>
        public static string GetTemplateDisplayName(string templateTag)
        {
            // Example: DemoSpace is at index 0 and gets "Start new demo session". TemplateSpace is
            // at index 1, which is not below DemoDisplayNames' count of 1, so it returns null.
            int index = TemplateLikeSpaces.IndexOf(templateTag);
            if (index < 0)
                return null;
            if (index >= DemoDisplayNames.Count)
                return null;
            return DemoDisplayNames[index];
        }
    }
}
