/*
 * Defines browser search and sort settings in two forms: ThumbnailBrowserSetting is a plain
 * serializable snapshot, and BrowserFrameState holds the live values as broadcast fields, adding
 * sidebar, training mode and selected ids. The state holder's callback handler moves values
 * between the two through SetState and GetState.
 */
using System;
using System.Collections.Generic;
using Synergy.StateManager;

namespace Synergy.SynergyAppState
{
    [Serializable]
    public class ThumbnailBrowserSetting
    {
        public string SearchString = "";
        public ThumbnailSortMode SortMode = ThumbnailSortMode.Title;
        public bool SortSmallestFirst = true;
        public float NormalizedScroll = 1f;
    }

    /// <summary>
    /// Adds a content type stored as an int, defaulting to 1, on top of the four inherited
    /// thumbnail settings.
    /// </summary>
    public class ContentBrowserSetting : ThumbnailBrowserSetting
    {
        public int ContentTypeAsInt = 1;
    }

    public class BrowserFrameState : StateHolder<BrowserFrameState>
    {
        [SetAndBroadcast]
        public StateField<string> SearchString = new StateField<string>(null, null); // Platform specific

        /// <summary>
        /// Starts at None, unlike the Title default of ThumbnailBrowserSetting, and the scroll
        /// below starts at 0 rather than 1.
        /// </summary>
        [SetAndBroadcast]
        public StateField<ThumbnailSortMode> SortMode = new StateField<ThumbnailSortMode>(ThumbnailSortMode.None, null);

        [SetAndBroadcast]
        public StateField<bool> SortSmallestFirst = new StateField<bool>(true, null);

        [SetAndBroadcast]
        public StateField<float> NormalizedScroll = new StateField<float>(0f, null);

        [SetAndBroadcast]
        public StateField<bool> SideBar = new StateField<bool>(false, null);

        [SetAndBroadcast]
        public StateField<bool> TrainingMode = new StateField<bool>(false, null);

        [SetAndBroadcast]
        public StateField<List<string>> SelectedIds = new StateField<List<string>>(new List<string>(), null);

        public ICallbackHandler CallbackHandler;

        public interface ICallbackHandler
        {
            void SetSortMode(ThumbnailSortMode sortMode, bool sortSmallestFirst);
            void SetSearchString(string searchString);
            void SetOrToggleSortMode(ThumbnailSortMode mode, bool sortSmallestFirstByDefault);
            void SetState(ThumbnailBrowserSetting contentState);
            /// <summary>
            /// Returns nothing, so any state read out can reach the caller only by filling the
            /// passed settings object.
            /// </summary>
            void GetState(ThumbnailBrowserSetting contentState);
            void ToggleSidebar(bool sideBar);
        }


    }

}
