// The viewers of a space shared with the session's other clients (ViewerMultiplayerController, 012): introduced with
// their setup and unique id, renamed, and taken on by a new master. PunDriver plays the other client, Bo.
using System;
using System.Collections.Generic;
using System.Linq;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.UI;
using BelvoTo.ContentSystem.Viewers;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace App.Tests
{
    /// <summary>
    /// Drives a space as this client while PunDriver plays Bo, and checks the viewer RPCs sent both
    /// ways through the recorded list.
    /// </summary>
    public class ViewerSyncTests : ContentSystemTestBase
    {
        /// <summary>
        /// Each RPC that PunDriver reports as sent, kept in order; the receiving player is dropped
        /// because no test checks it.
        /// </summary>
        readonly List<(PhotonView view, string name, RpcTarget? target, object[] args)> _sent = new List<(PhotonView, string, RpcTarget?, object[])>();

        public ViewerSyncTests() => PunDriver.RpcSent += Record;

        public override void Dispose()
        {
            // PunDriver's event is static, so it is unhooked before the base teardown; otherwise
            // later tests would keep adding to this instance's list.
            PunDriver.RpcSent -= Record;
            base.Dispose();
        }

        void Record(PhotonView view, string name, RpcTarget? target, Player player, object[] args) => _sent.Add((view, name, target, args));

        [Fact]
        public void A_viewer_placed_by_the_master_is_introduced_to_the_others_with_its_setup_place_and_id()
        {
            InLobby();
            OpenNewSpace();
            var image = Upload("pump.png", Png());
            PunDriver.Join(2, "Bo");
            // Cleared after Bo joins, so only what placing the viewer sends is left.
            _sent.Clear();

            var (go, viewer) = Place(ContentViewerSetup.WrapBackendFileInfo(image), new Vector3(1, 1.5f, 2));

            var view = go.GetComponent<PhotonView>();
            // Single also checks that the viewer is introduced exactly once.
            var introduced = _sent.Single(r => r.name == "RPCIntroduceNewViewer");
            Assert.Equal((view, RpcTarget.Others), (introduced.view, introduced.target));
            Assert.Equal(image.id, ContentViewerSetup.DecodeFromJson((string)introduced.args[0]).ContentSetups[0].File.id);
            // After the setup's JSON come the unique id and an empty string.
            Assert.Equal(new object[] { viewer.UniqueID, "" }, introduced.args.Skip(1));
            // Its id went first, buffered for those who join later; its room object's copies arrive where it stands.
            Assert.Contains(_sent.TakeWhile(r => r != introduced), r => r.view == view && r.name == "RPCSetUniqueID" && r.target == RpcTarget.AllBuffered && (string)r.args[0] == viewer.UniqueID);
            Assert.Equal(new Vector3(1, 1.5f, 2), go.transform.position);
            NoErrors();
        }

        [Fact]
        public void A_viewer_the_master_introduces_appears_here_and_this_client_takes_its_id_on_when_the_master_leaves()
        {
            InLobby();
            OpenNewSpace();
            var image = Upload("pump.png", Png());
            var bo = PunDriver.Join(2, "Bo");
            // Bo becomes master, so this client only receives; the two frames let the switch take
            // effect.
            PhotonNetwork.SetMasterClient(bo);
            Engine.RunFrames(2);
            _sent.Clear();

            // Bo places the image: its room object's copy arrives here, then Bo's viewer sends its id and introduces it.
            var copy = PunDriver.InstantiateRoomObject("ViewerRoot", new Vector3(1, 1.5f, 2), Quaternion.identity).GetComponent<PhotonView>();
            string id = Guid.NewGuid().ToString();
            // Sent to the local player only, this plays Bo's viewer sending its id to this client.
            copy.RPC("RPCSetUniqueID", PhotonNetwork.LocalPlayer, id);
            copy.RPC("RPCIntroduceNewViewer", PhotonNetwork.LocalPlayer, ContentViewerSetup.EncodeToJson(ContentViewerSetup.WrapBackendFileInfo(image)), id, "");

            // The viewer is found by the id Bo sent, which ties it to the room object's copy.
            var (go, viewer) = Spaces.GetViewer(id);
            Assert.Same(copy.gameObject, go);
            Assert.Contains(viewer, Spaces.ActiveContentSpace.GetActivePermanentViewers());
            Assert.Equal((ContentType.Image, image.id), (viewer.GetContentType(), viewer.GetContentViewerSetup().ContentSetups[0].File.id));
            Assert.Equal(new Vector3(1, 1.5f, 2), go.transform.position);
            Assert.DoesNotContain(_sent, r => r.target == RpcTarget.Others); // only the master introduces

            // When Bo leaves, this client becomes master and must send the id again, buffered, so
            // that clients joining later still get it.
            PunDriver.Leave(bo);
            Engine.RunFrames(2);
            Assert.True(PhotonNetwork.IsMasterClient);
            Assert.Contains(_sent, r => r.view == copy && r.name == "RPCSetUniqueID" && r.target == RpcTarget.AllBuffered && (string)r.args[0] == id);
            NoErrors();
        }

        [Fact]
        public void A_title_typed_over_a_viewer_reaches_the_others_and_theirs_shows_here()
        {
            InLobby();
            OpenNewSpace();
            PunDriver.Join(2, "Bo");
            var (go, viewer) = Place(ContentViewerSetup.WrapBackendFileInfo(Upload("pump.png", Png())), Vector3.one);
            // The title field is private to the viewer's edit menu, so it is read by name.
            var field = Fields.Get<TMP_InputField>(((ViewerRoot)viewer).UIRoot.GetComponentInChildren<ContentEditMenu>(), "_titleInputField");

            field.text = "Pump room";
            // Setting the text does not raise onSubmit, so the submit is invoked by hand as a
            // typed title would be.
            field.onSubmit.Invoke(field.text);
            var view = go.GetComponent<PhotonView>();
            Assert.Contains(_sent, r => r.view == view && r.name == "RPCSetViewerTitle" && r.target == RpcTarget.Others && (string)r.args[0] == "Pump room");

            // Bo renames it: the title shows here and is not sent back.
            int before = _sent.Count;
            // Addressed to the local player only, this plays Bo's rename arriving here.
            view.RPC("RPCSetViewerTitle", PhotonNetwork.LocalPlayer, "Pump hall");
            Assert.Equal(("Pump hall", "Pump hall"), (((ViewerRoot)viewer).CurrentTitle, field.text));
            // Only RPCs sent after the rename are checked, so the earlier send of "Pump room" does
            // not count.
            Assert.DoesNotContain(_sent.Skip(before), r => r.target == RpcTarget.Others);
            NoErrors();
        }
    }
}
