// Job of the animation editor: a keyframe recorded while a viewer's object is scaled by its
// bounds handles, in the start's scene.
using System;
using System.Linq;
using BelvoTo.ContentSystem;
using BelvoTo.InternalBackend;
using BelvoTo.Synergy.Common.MRTKIntegration;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using UnityEngine.StandIn;
using VRMeetingRoom;
using VRMeetingRoom.AnimationSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace App.Tests
{
    public class AnimationEditorTests : SceneTestBase
    {
        [Fact]
        public void Scaling_a_viewers_object_by_a_corner_handle_records_a_keyframe()
        {
            ReferenceManager start = StartInLobby();
            BackendFileInfo space = null;
            start.ContentSystemManager.ContentSaver.SaveContentSpace(new ContentSpaceSetup { Title = "Hall", IsQuickAR = true }, null, f => space = f, null, null, e => throw new Exception(e.ToString()));
            Assert.True(Engine.RunUntil(() => space != null, 600));
            SynergyStateManager.GetSingleton<SynergySessionState>(true).CallbackHandler.StartExistingContentSpaceSession(space, "Review", "");
            Assert.True(Engine.RunUntil(() => ContentSpaceManager.Instance.State.LoadState.Value >= ContentSpaceManagerState.SpaceLoadState.Loaded, 1200));
            var viewer = ((Component)ContentSpaceManager.Instance.ActiveContentSpace.GetEnvironmentViewers().Single()).gameObject;

            // The animation tablet: the viewer's burger menu selects its object, "new animation" records.
            var selector = Object.FindObjectOfType<AnimationObjectSelector>();
            var editor = Object.FindObjectOfType<ObjectAnimationManager>();
            selector.SelectObjectThroughBurgerMenu(viewer);
            editor.StartNewAnimation(viewer, null);
            selector.SetSelectorState(AnimationObjectSelector.SelectorState.Animating);
            Assert.Equal(new[] { 0f }, editor.GetKeyframeProgressPoints());

            // A corner handle is dragged (the hand's part): the object grows about the opposite corner, so it moves.
            var handles = viewer.GetComponent<BoundsControlOverride>();
            handles.ScaleStarted.Invoke();
            viewer.transform.localScale *= 3;
            viewer.transform.position += new Vector3(1, 1, 0);
            Engine.Frame();
            Assert.Equal(new[] { 0f, 1f }, editor.GetKeyframeProgressPoints());
            handles.ScaleStopped.Invoke();
            Assert.Equal(new[] { 0f, 1f }, editor.GetKeyframeProgressPoints());
            Assert.True(editor.GetAnimationDuration() > 0);

            // Cleared, a new recording records again.
            editor.ClearAnimationData();
            selector.SelectObjectThroughBurgerMenu(viewer);
            editor.StartNewAnimation(viewer, null);
            selector.SetSelectorState(AnimationObjectSelector.SelectorState.Animating);
            handles.ScaleStarted.Invoke();
            viewer.transform.localScale *= 2;
            Engine.Frame();
            handles.ScaleStopped.Invoke();
            Assert.Equal(new[] { 0f, 1f }, editor.GetKeyframeProgressPoints());
        }
    }
}
