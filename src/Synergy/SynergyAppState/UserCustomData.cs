/*
 * Top-level user data serialized to JSON: avatar settings, bookmarks, display name, last workspace
 * id, two content browser settings, and unit and analytics flags, stamped with a data version. The
 * AvatarSettings constructor moves the legacy avatar bookmark list here by sharing the same list
 * object.
 */
using System;
using System.Collections.Generic;
using Synergy.SynergyAppState.Avatars;
using Synergy.SynergyAppState.Browser;
using Synergy.StateManager;
using UnityEngine;
using UnityEngine.Serialization;
using Newtonsoft.Json;

namespace Synergy.SynergyAppState {
	[JsonObject(MemberSerialization.OptIn)]
	[Serializable]
	public class UserCustomData {
		public const int CurrentCustomDataVersion = 3;
		public const int BookmarkMigrationVersion = 3;

		[SerializeField]
		[JsonProperty]
		public AvatarSettings AvatarSettings;

		[SerializeField]
		[JsonProperty]
		public int CustomDataVersion = CurrentCustomDataVersion;

		[field: NonSerialized] public event Action<List<Bookmark>> OnBookmarkSettingsChanged;

		[SerializeField]
		[JsonProperty]
		List<Bookmark>
			_bookmarks = new List<Bookmark>();

		/// <summary>
		/// Only assigning a new list raises OnBookmarkSettingsChanged; adding to or removing from
		/// the current list raises nothing.
		/// </summary>
		[JsonIgnore]
		public List<Bookmark> Bookmarks {
			get => _bookmarks;
			set {
				_bookmarks = value;
				OnBookmarkSettingsChanged?.Invoke(_bookmarks);
			}
		}

		[SerializeField]
		[JsonProperty]
		public string UserDisplayName = "";


		[SerializeField]
		[JsonProperty]
		public string LatestWorkSpaceId;

		[SerializeField]
		[JsonProperty]
		public ContentBrowserSetting ContentBrowserSettings = new ContentBrowserSetting();

		[SerializeField]
		[JsonProperty]
		public ContentBrowserSetting EquipmentBrowserSettings = new ContentBrowserSetting();

		[SerializeField]
		[JsonProperty]
		public bool UseInches;

		[SerializeField]
		[JsonProperty]
		public bool OptedOutOfUnityAnalytics;

		public UserCustomData() {

		}
		/// <summary>
		/// avatarSettings must be non-null, or reading its Bookmarks throws. Both objects then hold
		/// the same list, so an edit through either shows in the other.
		/// </summary>
		public UserCustomData(AvatarSettings avatarSettings) {
			AvatarSettings = avatarSettings;
			_bookmarks = avatarSettings.Bookmarks;
		}

	}




}
