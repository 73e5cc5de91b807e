// The lobby's space and room lists (the space list state's callbacks) from the start's scene.
using System;
using System.Linq;
using BelvoTo.ContentSystem;
using BelvoTo.InternalBackend;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace App.Tests
{
    public class SpaceListTests : ContentSystemTestBase
    {
        /// <summary>
        /// Passing true makes GetSingleton return null for an unpublished holder, as the
        /// unpublished-holder test shows, so this is only usable once the lobby has published the
        /// list state.
        /// </summary>
        static SpaceListState Lists => SynergyStateManager.GetSingleton<SpaceListState>(true);

        BackendFileInfo SaveHall()
        {
            BackendFileInfo space = null;
            // The third callback receives the saved file's info. The last one throws on any save
            // error so that a failed save fails the test.
            ContentSystem.ContentSaver.SaveContentSpace(new ContentSpaceSetup { Title = "Hall", IsQuickAR = true }, null, f => space = f, null, null, e => throw new Exception(e.ToString()));
            // Returns once the success callback has set the file info.
            return Wait(() => space);
        }

        BackendFileInfo Listed(string id)
        {
            // Waits for the space list to be Available and then looks the id up. SingleOrDefault
            // gives null when the id is not listed and throws if it is listed twice.
            Assert.True(Engine.RunUntil(() => Lists.SpaceAvailable.Value == Availability.Available, 600), "the list did not load");
            return Lists.SpaceList.Value.SingleOrDefault(f => f.id == id);
        }

        [Fact]
        public void The_lobbys_lists_reload_and_show_a_space_saved_to_the_backend_and_the_rooms()
        {
            InLobby();
            var saved = SaveHall();
            // A .findex upload counts as a room; the room list is expected to contain exactly this
            // entry.
            var room = Upload("Plant.findex", System.Text.Encoding.UTF8.GetBytes("{}"));

            Lists.CallbackHandler.UserRequestReloadOfSpaceList();
            Lists.CallbackHandler.UserRequestReloadOfRoomList();

            // The reload marks the space list Requested synchronously, before any frame runs.
            Assert.Equal(Availability.Requested, Lists.SpaceAvailable.Value);
            var listed = Listed(saved.id);
            Assert.Equal(("Hall", "space"), (listed.MetaData.Title, listed.fileExtension));
            Assert.True(Engine.RunUntil(() => Lists.RoomAvailable.Value == Availability.Available, 600));
            Assert.Equal(room.id, Assert.Single(Lists.RoomList.Value).id);
            NoErrors();
        }

        [Fact]
        public void Duplicate_rename_favourite_and_delete_change_the_list_and_the_backend()
        {
            InLobby();
            var saved = SaveHall();
            Lists.CallbackHandler.UserRequestReloadOfSpaceList();
            var entry = Listed(saved.id);

            Lists.CallbackHandler.DuplicateSpaceEntry(entry, "Hall copy");
            BackendFileInfo copy = null;
            // The assignment inside the predicate captures the first entry that is not the
            // original, which is the duplicate once it appears.
            Assert.True(Engine.RunUntil(() => (copy = Lists.SpaceList.Value.FirstOrDefault(f => f.id != saved.id)) != null, 600));
            Assert.Equal("Hall copy", copy.MetaData.Title);

            Lists.CallbackHandler.RenameSpaceEntry(entry, "Hall 2");
            Assert.Equal("Hall 2", Listed(saved.id).MetaData.Title);
            // The list entry already shows the new title, while the backend's newest record of the
            // file is polled until it catches up.
            Assert.True(Engine.RunUntil(() => Newest(saved.id).MetaData.Title == "Hall 2", 300));

            bool? featured = null;
            // The callback reports success as a bool; the value stays null until it runs.
            Lists.CallbackHandler.SetFeaturedSpaceEntry(entry, true, ok => featured = ok);
            Assert.True(Engine.RunUntil(() => featured != null, 600));
            Assert.True(featured);
            // The featured tag must appear in both the listed entry and the backend's record.
            Assert.Contains("|milarex|workspacefeatured", Listed(saved.id).tags);
            Assert.Contains("|milarex|workspacefeatured", Newest(saved.id).tags);

            Lists.CallbackHandler.DeleteSpaceEntry(copy);
            // Only the original remains, and Newest returning null shows the copy is gone from the
            // backend too.
            Assert.True(Engine.RunUntil(() => Lists.SpaceList.Value.Count == 1, 600));
            Assert.Null(Newest(copy.id));
            Assert.Equal(SpaceListState.SpaceListError.None, Lists.LatestSpaceListError.Value);
            NoErrors();
        }

        [Fact]
        public void Deleting_a_space_that_is_not_there_sets_the_delete_error_and_keeps_the_list()
        {
            InLobby();
            var saved = SaveHall();
            Lists.CallbackHandler.UserRequestReloadOfSpaceList();
            Listed(saved.id);

            // This id does not exist on the backend, so the delete fails.
            Lists.CallbackHandler.DeleteSpaceEntry(new BackendFileInfo { id = "missing", originalFileName = "Missing.space", fileExtension = "space" });

            Assert.True(Engine.RunUntil(() => Lists.LatestSpaceListError.Value == SpaceListState.SpaceListError.DeleteFailed, 600));
            // A failed delete sets the error but still lists the existing space.
            Assert.NotNull(Listed(saved.id));
        }

        [Fact]
        public void A_lazy_request_loads_only_a_list_not_loaded_and_an_additive_one_keeps_the_list_and_adds_new_spaces()
        {
            InLobby();
            var first = SaveHall();
            Lists.CallbackHandler.LazyRequestOfSpaceList();
            Assert.NotNull(Listed(first.id));

            var second = SaveHall();
            // The list is already loaded, so this lazy request fetches nothing; after 30 frames
            // the second save is still not listed.
            Lists.CallbackHandler.LazyRequestOfSpaceList();
            Engine.RunFrames(30);
            Assert.Null(Listed(second.id));

            Lists.CallbackHandler.AdditiveRequestOfSpaceList();
            // Unlike a full reload, which sets Requested, an additive request leaves the list
            // Available while it fetches.
            Assert.Equal(Availability.Available, Lists.SpaceAvailable.Value);
            // The list grows to 2 with the second save added, and the first entry is kept.
            Assert.True(Engine.RunUntil(() => Lists.SpaceList.Value.Count == 2, 600));
            Assert.NotNull(Listed(first.id));
        }

        [Fact]
        public void Headset_aborting_a_qr_scan_returns_to_the_lobby_and_reloads_the_list()
        {
            (Engine.Platform, Engine.DeviceModel) = (RuntimePlatform.Android, "Oculus Quest 3");
            // Android with a headset model plus the VR platform type make the lobby run as on a
            // headset.
            Scene = StartInLobby(platform: PlatformState.Type.VR);
            UserState.CallbackHandler.UserSetFlowState(SynergyUserState.FlowState.ScanQrCodeFromMenu);
            // Passing true lets Unity's FindObjectOfType also return an inactive controller.
            var guidance = Object.FindObjectOfType<Synergy.Platforms.AugmentedReality.AnchorGuidanceController>(true);
            // A set cancel action is the sign that the scan flow has started.
            Assert.True(Engine.RunUntil(() => guidance.CancelButtonAction != null, 600), "the scan did not start");

            // Invoking the Cancel button's onClick runs the same handlers a user's press would.
            guidance.transform.Find("Canvas/Cancel").GetComponent<Button>().onClick.Invoke();

            // The flow state is back to Normal right after the click, before any frame.
            Assert.Equal(SynergyUserState.FlowState.Normal, UserState.UserFlowState.Value);
            Assert.True(Engine.RunUntil(() => Lists.SpaceAvailable.Value == Availability.Available, 600));
            // Extra frames give late errors time to be logged before the check.
            Engine.RunFrames(10);
            Assert.Empty(Errors);
        }
    }
}
