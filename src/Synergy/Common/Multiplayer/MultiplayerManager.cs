using System;
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

namespace Synergy.Common.Multiplayer
{
    public enum UserType
    {
        Operator,
    }

    /// <summary>
    /// A session as listed in the lobby.
    /// </summary>
    public struct Session
    {
        public string Name;
        public string Space;
        public int PlayerCount;
        public int MaxPlayers;
    }

    /// <summary>
    /// A user in the active session, as read from the network player and its metadata.
    /// </summary>
    public struct SessionUser
    {
        public string Id;
        public string Name;
        public UserType Type;
    }

    /// <summary>
    /// Network-independent face of the multiplayer layer: an implementation (PhotonManager) reports
    /// connection, session and user changes through the protected raisers, and answers the session
    /// queries. Metadata keys are the enum members' numbers, so they match on every client.
    /// </summary>
    public abstract class MultiplayerManager : MonoBehaviour
    {
        public enum UserDataKey
        {
            UserType = 0,
            Platform = 1,
            PlatformMode = 2,
            AnchorAlignmentState = 3,
            AvatarEquipment = 4,
            UserEmailName = 5,
            UserEmailAddress = 6,
            UserPermission = 7,
        }

        public enum SessionDataKey
        {
            ContentSpace = 0,
            ScenarioId = 1,
            ScenarioStep = 2,
        }

        public event Action Connected;
        public event Action Disconnected;
        public event Action JoinedSession;
        public event Action LeftSession;
        public event Action CreatedSession;
        /// <summary>
        /// User id and nickname.
        /// </summary>
        public event Action<string, string> UserJoinedSession;
        public event Action<string, string> UserLeftSession;
        public event Action PlayerPropsChanged;

        /// <summary>
        /// The local user while in a session, else null.
        /// </summary>
        public abstract SessionUser? localSessionUser { get; protected set; }

        public static string GetUserMetaDataKey(UserDataKey key)
        {
            return key.ToString("D");
        }

        public static string GetSessionMetaDataKey(SessionDataKey key)
        {
            return key.ToString("D");
        }

        public abstract bool IsConnected();
        public abstract Session[] GetSessionList();
        public abstract Dictionary<string, object> GetActiveSessionMetaData();
        public abstract object GetActiveSessionMetaData(SessionDataKey key);
        public abstract void SetActiveSessionMetaData(Dictionary<string, object> metaData);
        public abstract bool InSession();
        public abstract bool IsHost();
        public abstract string GetProcessId();
        public abstract int GetUserActorNumber();
        public abstract string GetUserNicknameFromActorNumber(int actorNumber);
        public abstract SessionUser[] GetActiveSessionUsers();
        public abstract void DeleteObject(GameObject gameObject);
        public abstract bool HasAppIds();
        public abstract void ClearAppIDs();

        protected void ConnectedEvent() => Connected?.Invoke();
        protected void DisconnectedEvent() => Disconnected?.Invoke();
        protected void JoinedSessionEvent() => JoinedSession?.Invoke();
        protected void LeftSessionEvent() => LeftSession?.Invoke();
        protected void CreatedSessionEvent() => CreatedSession?.Invoke();
        protected void UserJoinedEvent(string userId, string userName) => UserJoinedSession?.Invoke(userId, userName);
        protected void UserLeftEvent(string userId, string userName) => UserLeftSession?.Invoke(userId, userName);
        protected void PlayerPropsChangedEvent() => PlayerPropsChanged?.Invoke();

        /// <summary>
        /// The user type is read from the player's metadata; a player who has not sent it yet
        /// counts as the default type.
        /// </summary>
        protected SessionUser CreateSessionUser(Player player)
        {
            var type = player.CustomProperties[GetUserMetaDataKey(UserDataKey.UserType)];
            return new SessionUser
            {
                Id = player.ActorNumber.ToString(),
                Name = player.NickName,
                Type = type is UserType userType ? userType : default,
            };
        }
    }
}
