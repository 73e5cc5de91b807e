using System.Collections.Generic;
using BelvoTo.XRCore;
using BelvoTo.XRCore.Teleport;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace App.Tests
{
    /// <summary>The platforms' navigation and headset parts, from the start's scene.</summary>
    public class PlatformTests : SceneTestBase
    {
        [Fact]
        public void Pc_holding_w_walks_forward_d_with_the_right_button_sideways_and_space_teleports()
        {
            StartInLobby();
            Transform head = Camera.main.transform;
            var started = new List<Vector3>();
            TeleportManager.Instance.OnTeleportStarted += started.Add;

            Vector3 before = head.position;
            StandInInput.Hold(KeyCode.W);
            Engine.RunFrames(20);
            StandInInput.Release(KeyCode.W);
            Engine.RunFrames(2);
            Assert.True(head.position.z - before.z > 0.1f, $"{before} -> {head.position}");
            Assert.Equal(before.x, head.position.x, 3);

            before = head.position;
            StandInInput.Hold(KeyCode.Mouse1);
            StandInInput.Hold(KeyCode.D);
            Engine.RunFrames(20);
            StandInInput.Release(KeyCode.D);
            StandInInput.Release(KeyCode.Mouse1);
            Engine.RunFrames(2);
            Assert.True(head.position.x - before.x > 0.1f, $"{before} -> {head.position}");
            Assert.Equal(before.z, head.position.z, 3);

            StandInInput.Press(KeyCode.Space);
            Engine.RunFrames(3);
            Assert.Single(started);
            Assert.Empty(Errors);
        }
    }
}
