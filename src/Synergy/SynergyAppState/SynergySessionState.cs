/*
 * Describes the current session. The callback handler starts a new or existing content space
 * session, joins a live one, starts a meeting, reports host state and leaves. The broadcast fields
 * hold the joined session's name, authorship, user state, space type, launcher key and spatial
 * audio settings.
 */
using System;
using System.Collections.Generic;
using Synergy.StateManager;
using UnityEngine;
using BelvoTo.InternalBackend;
using Modules.BackendConnection;

namespace Synergy.SynergyAppState
{
    public class SynergySessionState : StateHolder<SynergySessionState>
    {
        public ICallbackHandler CallbackHandler;
        public interface ICallbackHandler
        {
            /// <summary>
            /// No password and at most 25 users by default; the QuickAR and procedure builder modes
            /// are off by default.
            /// </summary>
            void StartNewContentSpaceSession(
              BackendFileInfo indexFile,
              string sessionName,
              string password = "",
              int maxUsers = 25,
              bool isQuickAR = false,
              bool isProcedureBuilder = false,
              Dictionary<string, string> lobbyProperties = null);

            /// <summary>
            /// Uses the same defaults as a new session (no password, 25 users) but has no QuickAR
            /// option.
            /// </summary>
            void StartExistingContentSpaceSession(
              BackendFileInfo spaceFile,
              string sessionName,
              string password = "",
              int maxUsers = 25,
              bool isProcedureBuilder = false,
              Dictionary<string, string> lobbyProperties = null);

            /// <summary>
            /// Has no defaults: the caller supplies the player counts, refresh flag, password and
            /// lobby properties, plus a callback for a failed launch.
            /// </summary>
            void JoinLiveContentSpaceSession(
              string sessionName,
              int maxPlayers,
              int currentPlayers,
              bool refreshed,
              string password,
              Dictionary<string, string> lobbyProperties,
              Action launchFailedCallback);

            void StartNewSynergyMeeting(BackendFileInfo fileInfo, SynergyMeeting meeting);
            /// <summary>
            /// Returns host state directly as a bool rather than through a state field.
            /// </summary>
            bool GetHostState();
            void LeaveCurrentSpace();
        }

        /// <summary>
        /// Explicit values 0 to 3 keep each member's number fixed regardless of declaration order.
        /// </summary>
        public enum SpaceType
        {
            None = 0,
            PhysicalSpace = 1,
            VirtualSpace = 2,
            DeprecatedQuickAR = 3
        }

        [SetAndBroadcast()]
        [Description("name of current space, is set on join")]
        public StateField<string> JoinedSessionName =
            new StateField<string>(null, logPrefix: null);

        /// <summary>
        /// This flag and the user-in-session flag below both start false.
        /// </summary>
        [SetAndBroadcast()]
        [Description("is the joined user the one that created the space")]
        public StateField<bool> AuthorInSession =
         new StateField<bool>(false, logPrefix: null);

        [SetAndBroadcast()]
        [Description("for launching as AR or or 3D")]
        public StateField<bool> UserInSessionState =
            new StateField<bool>(false, logPrefix: null);

        [SetAndBroadcast()]
        [Description("is it a physical, iteration, Procedure until anchored etc")]
        public StateField<SpaceType> CurrentSpaceType =
            new StateField<SpaceType>(SpaceType.None, logPrefix: null);

        /// <summary>
        /// Pairs the session name with whether a tag exists in one value, so both change together
        /// in a single set.
        /// </summary>
        [SetAndBroadcast()]
        [Description("a combination key of session name and tag")]
        public StateField<(string name, bool tagExists)> QuickLauncherSpaceState = new StateField<(string name, bool tagExists)>();

        /// <summary>
        /// Defaults to 40, and the enabling flag below defaults to true.
        /// </summary>
        [SetAndBroadcast()]
        [Description("range where audio begins to drop off")]
        public StateField<float> SpatialFalloff = new StateField<float>(40f, null);

        [SetAndBroadcast()]
        [Description("on off")]
        public StateField<bool> SpatialFalloffEnabled = new StateField<bool>(true, null);
    }
}
