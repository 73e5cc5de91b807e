/*
 * Mirrors account-level user settings as broadcast fields, from display name and avatar to
 * bookmarks, browser settings, analytics opt-out and measurement units. The callback handler
 * offers a setter for most of these, but not for UserCustomData or AvatarSettings. Bookmarks can
 * be replaced as a whole list or added and removed one at a time.
 */
using System.Collections.Generic;
using Synergy.StateManager;
using Synergy.SynergyAppState.Avatars;
using Synergy.SynergyAppState.Browser;

namespace Synergy.SynergyAppState
{
    public class SynergyBackendUserSettings : StateHolder<SynergyBackendUserSettings>
    {
        public ICallbackHandler CallbackHandler;

        public interface ICallbackHandler
        {
            void UserSetDisplayName(string displayName);
            void UserSetUsingInches(bool useInches);
            void UserSetBookmarks(List<Bookmark> bookmarks);
            void UserSetContentBrowserSettings(ContentBrowserSetting avatarSettings);
            void UserSetEquipmentBrowserSettings(ContentBrowserSetting avatarSettings);
            void InternalSetLatestWorkspaceId(string workspaceId);
            void SetOptOutAnalytics(bool optOut);
            void AddBookmarkToPlayerSettings(Bookmark bookmark);
            void RemoveBookmarksFromPlayerSettings(Bookmark bookmark);
        }

        /// <summary>
        /// Starts null, like LatestWorkspaceId and both browser settings, so readers must handle a
        /// missing value; the display name starts as an empty string instead.
        /// </summary>
        [SetAndBroadcast]
        [Description("Context information saved on user account")]
        public StateField<UserCustomData> UserCustomData = new StateField<UserCustomData>(null, null);

        [SetAndBroadcast]
        [Description("current display name set on account")]
        public StateField<string> UserDisplayName = new StateField<string>("", null);

        [SetAndBroadcast]
        [Description("current avatar that the player is using")]
        public StateField<AvatarSettings> AvatarSettings = new StateField<AvatarSettings>();

        /// <summary>
        /// Created without an initial value, so its starting content is whatever the parameterless
        /// StateField constructor gives.
        /// </summary>
        [SetAndBroadcast]
        [Description("saved space bookmarks on account")]
        public StateField<List<Bookmark>> BookMarks = new StateField<List<Bookmark>>();

        /// <summary>
        /// Storage to enable direct launch without selection of space
        /// </summary>
        [SetAndBroadcast]
        [Description("Would use previous")]
        public StateField<string> LatestWorkspaceId = new StateField<string>(null, null);

        /// <summary>
        /// Stores the last content browser settings.
        /// </summary>
        [SetAndBroadcast]
        public StateField<ContentBrowserSetting> ContentBrowserSettings = new StateField<ContentBrowserSetting>(null, logPrefix: null);

        /// <summary>
        /// Stores the last equipment browser settings.
        /// </summary>
        [SetAndBroadcast]
        public StateField<ContentBrowserSetting> EquipmentBrowserSettings = new StateField<ContentBrowserSetting>(null, logPrefix: null);

        /// <summary>
        /// Both this flag and the inches flag below start false, so analytics stay on and
        /// measurements are not shown in inches until changed.
        /// </summary>
        [SetAndBroadcast]
        [Description("opt out of anonymous metric and performance analytics")]
        public StateField<bool> OptedOutOfUnityAnalytics = new StateField<bool>(false, logPrefix: null);

        [SetAndBroadcast]
        [Description("display measurements in inches")]
        public StateField<bool> UseInchesForMeasurements = new StateField<bool>(false, logPrefix: null);
    }
}
