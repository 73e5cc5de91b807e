/*
 * Spawns and dresses avatars for a multiplayer room, and holds the room-wide list of procedure
 * equipment. Initialize wires the matchmaker, the settings synchronizer and the spawn message.
 * After that, each successful room join sends the local player's settings, received settings are
 * kept per actor number, and a coroutine dresses each spawned non-local avatar once its settings
 * arrive. Procedure equipment is a JSON list of ids kept in the "ProcedurePPE" room property,
 * which only the master client writes. Room option changes refresh every registered avatar, and
 * EquipmentMap links equipment types to category tags.
 */
using MessageSystem;
using Newtonsoft.Json;
using Synergy.SynergyAppState;
using Synergy.SynergyAppState.Avatars;
using Synergy.StateManager;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.Multiplayer;
using BelvoTo.Multiplayer.PlayerHandling;
using BelvoTo.Utilities;
using BelvoTo.utilities;
using BelvoTo.CSharpUtil;
using VRMeetingRoom.Avatar;
using BelvoTo.UnityUtil;
using BelvoTo.InternalBackend;

namespace Synergy.Common.Multiplayer.Avatars
{
    public class SynergyAvatarManager : MonoBehaviour
    {
        /// <summary>
        /// Template cloned by TrySpawnAvatarModel for every avatar; the clone, not this instance,
        /// receives the settings and tag filters.
        /// </summary>
        [SerializeField]
        private SynergyAvatar _neutralAvatar;
        public Vector3 RemapEuler;
        [Header("Shirt scaling")]
        public Vector3 SmallScale = Vector3.one;
        public Vector3 SmallOffset = Vector3.zero;
        public Vector3 LargeScale = Vector3.one;
        public Vector3 LargeOffset = Vector3.zero;
        [Header("Beard offset")]
        public Vector3 ChinOffset = Vector3.zero; 
        public Vector3 BaseBeardOffset = Vector3.zero;
        public Vector3 UpLipOffset = Vector3.zero;
        public Vector3 BeardBigChinOffset = Vector3.zero;
        public float StubbleMipmapBias = -1;
        public Material StubbleMaterial;
        [Header("Mask offset")]
        public Vector3 MaskOffset = Vector3.zero;
        public Vector3 BaseMaskOffset = Vector3.zero;
        [SerializeField]
        private AvatarCameraBox _avatarCameraBox;
        public AvatarCameraBox CameraBox => _avatarCameraBox;
        [Header("Self Equipment Offset")]
        public Vector3 SelfBackOffset = Vector3.zero;

        public float FadeStart = 1;
        public float FadeEnd = 5;

        /// <summary>
        /// Filled in the Inspector; both tag lookups scan it in list order, and in
        /// EquipmentEntryFromTag the first match wins.
        /// </summary>
        public List<EquipmentEntry> EquipmentMap = new List<EquipmentEntry>()
        {
            
        };
        /// <summary>
        /// Changed only through RegisterAvatar and UnRegisterAvatar; UpdateAllAvatars walks it to
        /// refresh components.
        /// </summary>
        List<SynergyAvatar> _allAvatars = new List<SynergyAvatar>();
        /// <summary>
        /// Keyed by Photon actor number; it is created in Initialize, so it is null until then.
        /// </summary>
        private Dictionary<int, AvatarSettings> _sharedAvatarSettings;
        private MessageObserverHandler _nonLocalAvatarSpawnedHandler;
        private AvatarSettingsSynchronizer _sync;
        private IMatchMaker _matchMaker;
        private RPMAvatarManager _rpmAvatarManager;
        private SynergyBackendUserSettings _userBackendSettings;
        /// <summary>
        /// Set by SetProcedureCallbacks; while it is null, GetProcedureIds reports an empty list.
        /// </summary>
        private Func<string, BackendFileInfo> _infoGetterFunc;
        private Func<BackendFileInfo, GameObject> _modelGetterFunc;

        private LoadingSystem _loadingSystem;
        public LoadingSystem Loader => _loadingSystem;

        public bool Initialized { get; private set; } = false;

        /// <summary>
        /// Initialized is set only after every step, so once a call completes, later calls return
        /// at once. This needs RPMAvatarManager and AvatarSettingsSynchronizer on this object and
        /// an assigned camera box. The settings dictionary is created before any room or sync
        /// handler is attached, so no handler sees it null.
        /// </summary>
        public virtual void Initialize(IMatchMaker matchMaker, StorageManager storageManager, SynergyMultiplayerManager synergyMultiplayerManager)
        {
            if (Initialized) return;

            _matchMaker = matchMaker;
            _rpmAvatarManager = GetComponent<RPMAvatarManager>();
            _rpmAvatarManager.Init(storageManager, this);
            _loadingSystem = new GameObject("avatarloadingSystem", typeof(LoadingSystem)).GetComponent<LoadingSystem>();
            _loadingSystem.Init(storageManager);
           _loadingSystem.transform.SetParent(transform);
            _sharedAvatarSettings = new Dictionary<int, AvatarSettings>();
            _matchMaker.EventJoinRoomSucceeded += OnConnectedToRoom;
            _matchMaker.EventLeftRoom += OnDisconnectedFromRoom;
            _matchMaker.EventRoomOptionsChanged += OnRoomOptionsChanged;


            _nonLocalAvatarSpawnedHandler = new MessageObserverHandler(OnNonLocalAvatarSpawned);
            // Non-local avatars are dressed when their NonLocalAvatarSpawned message arrives, using
            // settings that may still be in flight.
            MessageManager.SetSubscribeToMessageState(MessageID.NonLocalAvatarSpawned, true, _nonLocalAvatarSpawnedHandler);
            _sync = GetComponent<AvatarSettingsSynchronizer>();
            _sync.OnAvatarSettingsReceived += NewAvatarSetting;
            _avatarCameraBox.CloseAvatarCamera();

            synergyMultiplayerManager.OnLeaveSession += OnLeaveSession;

            // _userBackendSettings stays null until the singleton exists and this callback runs.
            SynergyStateManager.WaitForSingleton<SynergyBackendUserSettings>(this, () =>
            {
                _userBackendSettings = SynergyStateManager.GetSingleton<SynergyBackendUserSettings>(this);
            });

            Initialized = true;
        }

        /// <summary>
        /// Does nothing while the app is quitting; otherwise it resets both the preview and the
        /// local equipment strings to the JSON of an empty string array.
        /// </summary>
        private void OnLeaveSession()
        {
            if (SynergyAppState.PlatformState.IsQuitting)
                return;

            string stringValue = JsonHelper.ToJson(new string[0], false,
                TypeNameHandling.Auto,
                NullValueHandling.Include);

            _rpmAvatarManager._state.PreviewEquipmentString.Set(stringValue, false);
            _rpmAvatarManager._state.LocalEquipmentString.Set(stringValue, false);
        }

        /// <summary>
        /// Detaches the matchmaker handlers attached in Initialize; the null check covers a manager
        /// that was never initialized.
        /// </summary>
        private void OnDestroy()
        {
            if (_matchMaker != null)
            {
                _matchMaker.EventJoinRoomSucceeded -= OnConnectedToRoom;
                _matchMaker.EventLeftRoom -= OnDisconnectedFromRoom;
                _matchMaker.EventRoomOptionsChanged -= OnRoomOptionsChanged;
            }
        }

        /// <summary>
        /// Clones the neutral template, binds it to this manager, then applies the include filter,
        /// the exclude filter and finally the settings, in that order. Every path that completes
        /// returns true.
        /// </summary>
        public bool TrySpawnAvatarModel(AvatarSettings setting, out SynergyAvatar newAvatar,
            List<string> includeTags = null, List<string> excludeTags = null)
        {
            newAvatar = null;
            newAvatar = Instantiate(_neutralAvatar);


            newAvatar.Initialize(this);
            newAvatar.LimitToTags(includeTags);
            newAvatar.ExcludeTags(excludeTags);
            newAvatar.SetAvatarSettings(setting);

            return true;
        }

        /// <summary>
        /// Settings travel as a byte array; NewAvatarSetting decodes them on receipt and stores
        /// them under the id the synchronizer reports.
        /// </summary>
        protected void SendAvatarSettingsMessage(AvatarSettings settings)
        {
            var settingsSerialized = AvatarSettings.SerializeToByteArray(settings);
            _sync.SendAvatarSettingsMessage(settingsSerialized);
        }

        /// <summary>
        /// Settings sent again by the same actor id replace the earlier ones until the room is left
        /// and the dictionary cleared.
        /// </summary>
        private void NewAvatarSetting(int id, byte[] settingsSerialized)
        {
            AvatarSettings setting = AvatarSettings.Deserialize(settingsSerialized);
            _sharedAvatarSettings[id] = setting;
        }

        /// <summary>
        /// Runs on each successful room join, so the other clients get this player's current
        /// settings again after every rejoin.
        /// </summary>
        protected virtual void OnConnectedToRoom()
        {
            SendAvatarSettingsMessage(MonoSingleton<CurrentPlayerSettings>.Instance.AvatarSettings);
        }

        /// <summary>
        /// Settings from the room just left are dropped, so a later non-local spawn waits for fresh
        /// settings.
        /// </summary>
        protected virtual void OnDisconnectedFromRoom()
        {
            _sharedAvatarSettings.Clear();
        }

        /// <summary>
        /// The message object must be a GameObject carrying a SynergyAvatarController, with a
        /// NetworkedPlayer on it or on a parent. If any check fails, the avatar stays undressed and
        /// only a log line is written. The player's actor number becomes the key for the settings
        /// lookup.
        /// </summary>
        private void OnNonLocalAvatarSpawned(MessageID messageID, object messageObject)
        {
            var avatarGo = messageObject as GameObject;
            if (avatarGo == null)
            {
                Debug.Log("Failed to get non local avatar");
                return;
            }

            var controller = avatarGo.GetComponent<SynergyAvatarController>();
            if (controller == null)
            {
                Debug.Log("New local avatar is missing SynergyAvatarController component");
                return;
            }

            var networkedPlayer = controller.GetComponentInParent<NetworkedPlayer>();
            if (networkedPlayer == null)
            {
                Debug.Log("Networked Player could not be found");
                return;
            }

            controller.PhotonPlayer = networkedPlayer.PhotonPlayer;

            StartCoroutine(InitializeAvatar(networkedPlayer.PhotonPlayer.ActorNumber, controller, false));
        }


        /// <summary>
        /// Settings may arrive after the spawn message, so the lookup is retried: one check at
        /// once, then one after each half-second wait. The tenth miss still waits; the eleventh
        /// makes numberOfTries 11, which exceeds 10. The coroutine then gives up without spawning,
        /// after 11 checks and about 5 seconds.
        /// </summary>
        private IEnumerator InitializeAvatar(int id, SynergyAvatarController controller, bool isLocal)
        {
            int numberOfTries = 0;
            AvatarSettings setting;

            while (!_sharedAvatarSettings.TryGetValue(id, out setting))
            {
                if (++numberOfTries > 10)
                {
                    Debug.Log($"avatar settings for player with ID {id} could not be found");
                    yield break;
                }

                yield return new WaitForSeconds(0.5f);
            }

            // Remote avatars get the shoes category tag excluded; the local avatar is spawned with
            // no exclusions.
            List<string> excludes = isLocal ? null : new List<string>()
            {
                "|milarex|avatar|shoes"
            };

            if (TrySpawnAvatarModel(setting, out SynergyAvatar newAvatar, null, excludes))
            {
                newAvatar.SetIsLocal(isLocal);
                controller.SetAvatar(newAvatar);
            }
            else
            {
                Debug.Log("Avatar failed to initialize");
            }

        }

        /// <summary>
        /// Returns the first tag with the "|milarex|avatar|" prefix, or null for a null list or when
        /// none match.
        /// </summary>
        public string GetCategoryTag(List<string> tags)
        {
            if (tags == null)
                return null;
            foreach (var tag in tags)
                if (tag.StartsWith("|milarex|avatar|"))
                    return tag;
            return null;
        }


        /// <summary>
        /// Matches the tag exactly against each entry's CategoryTags array, viewed through IList to
        /// use Contains. Returns null for a null tag or when no entry lists it.
        /// </summary>
        public EquipmentEntry EquipmentEntryFromTag(string tag)
        {
            if (tag == null)
            {
                return null;
            }

            foreach (var entry in EquipmentMap)
            {
                if (((IList)entry.CategoryTags).Contains(tag))
                {
                    Debug.Log("Found category " + entry.CategoryName);
                    return entry;
                }
            }

            return null;
        }


        /// <summary>
        /// Collects the tags of every entry whose EType was requested, in EquipmentMap order rather
        /// than argument order; no arguments yield an empty list. For example, with map entries
        /// Hats, Shoes, Hats and arguments (Shoes, Hats), the result holds the first Hats tags,
        /// then the Shoes tags, then the second Hats tags.
        /// </summary>
        public List<string> TagsFromEquipmentType(params EquipmentType[] eTypes)
        {
            IList requestedTypes = eTypes;
            List<string> list = new List<string>();
            foreach (var entry in EquipmentMap)
            {
                if (requestedTypes.Contains(entry.EType))
                {
                    list.AddRange(entry.CategoryTags);
                }
            }

            return list;
        }

        /// <summary>
        /// Reading, saving and reverting all go through the CurrentPlayerSettings singleton; this
        /// manager holds no copy of the local settings.
        /// </summary>
        public AvatarSettings CurrentSettings => MonoSingleton<CurrentPlayerSettings>.Instance.AvatarSettings;

        public void SaveCurrentSettings()
        {
            MonoSingleton<CurrentPlayerSettings>.Instance.SaveAvatarSettings();
        }

        public void RevertCurrentSettings()
        {
            MonoSingleton<CurrentPlayerSettings>.Instance.RevertAvatarSettingsToLastSaved();
        }

        
        /// <summary>
        /// A non-null info getter refreshes every registered avatar at once; a null one leaves them
        /// as they are and makes GetProcedureIds return empty.
        /// </summary>
        public void SetProcedureCallbacks(Func<string, BackendFileInfo> getInfoFromId, Func<BackendFileInfo,GameObject> getObjectFromInfo)
        {
            _infoGetterFunc = getInfoFromId;
            _modelGetterFunc = getObjectFromInfo;

            if (_infoGetterFunc != null)
                UpdateAllAvatars();
        }
        /// <summary>
        /// Only the master client changes the list: it reads the room property, appends the id and
        /// writes the whole list back. Duplicates are kept, and other clients only log.
        /// </summary>
        public void AddProcedureEquipment(string procedureId)
        {
            if (Photon.Pun.PhotonNetwork.IsMasterClient)
            {
                Debug.Log("AddProcedureEquipment " + procedureId);
                var currentList = GetProcedureIds();
                currentList.Add(procedureId);
                SendProcedureIdList(currentList);
            }
            else
                Debug.Log("Not adding procedure equipment on client");
        }

        /// <summary>
        /// Removes only the first occurrence of the id; on other clients nothing happens and
        /// nothing is logged.
        /// </summary>
        public void RemoveProcedureEquipment(string procedureId)
        {
            if (Photon.Pun.PhotonNetwork.IsMasterClient)
            {
                Debug.Log("Remove procedure equipment " + procedureId);
                var currentList = GetProcedureIds();
                currentList.Remove(procedureId);
                SendProcedureIdList(currentList);
            }
        }



        /// <summary>
        /// Builds a new list on each call, so callers may change it freely. For example, a
        /// "ProcedurePPE" value of ["a","b"] gives a two-item list, and a missing property gives an
        /// empty one.
        /// </summary>
        public List<string> GetProcedureIds()
        {
            if (_infoGetterFunc == null)
                return new List<string>();
            
            List<string> idList;

            if (_matchMaker.TryGetRoomProperty("ProcedurePPE", out string value))
            {
                
                Debug.Log("Got procedureIds " + value);
                idList = JsonHelper.FromJson<List<string>>(value);
            }
            else
            {
                Debug.Log("No procedureIds ");
                idList = new List<string>();
            }
            return idList;
        }

        /// <summary>
        /// The changed keys are ignored; any room option change refreshes every registered avatar.
        /// </summary>
        private void OnRoomOptionsChanged(Dictionary<string, string> obj)
        {
            UpdateAllAvatars();
        }

        private void UpdateAllAvatars()
        {
            foreach (var avatar in _allAvatars)
                avatar.UpdateComponents();
        }

        /// <summary>
        /// Keeps the order of the ids and skips, with a log line, any id that the info getter
        /// cannot resolve or that comes while no getter is set.
        /// </summary>
        public IEnumerable<BackendFileInfo> GetProcedureInfos()
        {
            var result = new List<BackendFileInfo>();
            var ids = GetProcedureIds();

            Debug.Log("GetProcedureInfos from list " + ids.ToStringList());

            foreach (var id in ids)
            {
                var maybeInfo = _infoGetterFunc?.Invoke(id);
                if (maybeInfo != null)
                    result.Add(maybeInfo);
                else
                    Debug.Log("Could not find info for id " + id + (_infoGetterFunc == null ? " InfoGetter NULL" : _infoGetterFunc.Method.Name));
            }
            return result;
        }

        /// <summary>
        /// Returns null for a null info, for an info that is not a special procedure info, or when
        /// no model getter is set.
        /// </summary>
        public GameObject GetProcedureModel(BackendFileInfo info)
        {
            Debug.Log("GetProcedureModel from " + (info != null ? info.id : " NULL "));

            if (info == null)
                return null;

            if (!info.IsSpecialProcedureInfo)
                return null;

            return _modelGetterFunc?.Invoke(info);
        }

        /// <summary>
        /// Writes an empty list; the master-client check in SendProcedureIdList makes this do
        /// nothing on other clients.
        /// </summary>
        public void ClearProcedureEquipment()
        {
            SendProcedureIdList(new List<string>());
        }

        /// <summary>
        /// Serializes the whole list under the same "ProcedurePPE" key that GetProcedureIds reads,
        /// replacing the previous value.
        /// </summary>
        private void SendProcedureIdList(List<string> procedureIdList)
        {
            if (!Photon.Pun.PhotonNetwork.IsMasterClient)
                return;
            Dictionary<string, string> dict = new Dictionary<string, string>();
            var stringValue = JsonHelper.ToJson(procedureIdList, false,
                TypeNameHandling.Auto,
                NullValueHandling.Include);
            dict["ProcedurePPE"] = stringValue;
            Debug.Log("Sending procedureIds " + stringValue);
            _matchMaker.SetRoomProperties(dict);
        }

        public void UnRegisterAvatar(SynergyAvatar synergyAvatar)
        {
            _allAvatars.Remove(synergyAvatar);
        }

        /// <summary>
        /// List.Add accepts the same avatar twice, and each UnRegisterAvatar call removes one
        /// entry.
        /// </summary>
        public void RegisterAvatar(SynergyAvatar synergyAvatar)
        {
            _allAvatars.Add(synergyAvatar);
        }

        /// <summary>
        /// Serializable so EquipmentMap entries can be edited in the Inspector; EType and
        /// CategoryTags drive the tag lookups in this class.
        /// </summary>
        [Serializable]
        public class EquipmentEntry
        {
            public EquipmentType EType;
            public string CategoryName;
            public string[] CategoryTags;
            public string[] BlockedRenderers;
            public EquipmentType[] Overshadowed;
            public bool FadeOutOnSelf;
            public bool NearCameraObject;
        }
    }
}
