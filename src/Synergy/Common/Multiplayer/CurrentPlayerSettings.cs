/*
 * Keeps the signed-in user's custom data and avatar settings in a shared
 * SynergyBackendUserSettings state and writes changes back to the backend. Once SynergyUserState
 * exists, Init publishes the state and subscribes to login, custom data and avatar changes. On
 * login the backend JSON is parsed into UserCustomData, which is spread into the individual state
 * values and may start the intro flow. Setters update both the individual value and the
 * UserCustomData object inside CallbackAsOne, then request a save. Saves are debounced by a
 * counter and skipped when the JSON equals the last saved JSON. Uploads carry the last saved
 * avatar settings in place of the live ones, so avatar edits only reach the backend after
 * SaveAvatarSettings.
 */
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using UnityEngine;
using System;
using System.Collections.Concurrent;
using System.Linq;
using UnityEngine.UI;
using Microsoft.MixedReality.Toolkit;
using BelvoTo.ContentSystem;
using BelvoTo.InternalBackend;
using BelvoTo.UnityUtil;
using Newtonsoft.Json;
using Photon.Pun;
using BelvoTo.Synergy.Shared;
using BelvoTo.Utilities;
using ExitGames.Client.Photon;
using Object = UnityEngine.Object;
using Random = System.Random;
using Synergy.SynergyAppState;
using Synergy.SynergyAppState.Avatars;
using Synergy.SynergyAppState.Browser;
using Synergy.StateManager;
using static Synergy.SynergyAppState.SynergyBackendUserSettings;

namespace Synergy.Common.Multiplayer
{
	public class CurrentPlayerSettings : MonoSingleton<CurrentPlayerSettings>, ICallbackHandler
	{
		private SynergyBackendUserSettings _state;
		public event Action<AvatarSettings> OnAvatarSettingsChanged;
		public event Action<AvatarSettings> OnAvatarColorsChanged;
		/// <summary>
		/// Set while an upload is in flight; a save attempted then returns without retrying, so
		/// that change waits for the next save request.
		/// </summary>
		private bool _currentlySaving;
		/// <summary>
		/// Incremented by each save request; a delayed save runs only if no later request raised it
		/// during the wait.
		/// </summary>
		private int _saveSettingsCounter;
		/// <summary>
		/// JSON of the UserCustomData last loaded or uploaded; a save producing the same JSON is
		/// skipped.
		/// </summary>
		private string _lastSavedSettings;
		/// <summary>
		/// JSON of the avatar settings treated as committed; reverts restore from it and uploads
		/// use it instead of the live avatar settings.
		/// </summary>
		private string _lastSavedAvatarSettings;
		private SynergyUserState _userState;

		public AvatarSettings AvatarSettings
		{
			get
			{
				// Before Init has run there is no state, so the getter logs and returns null.
				if (_state == null)
				{
					Debug.LogError("Trying to get settings from null state");
					return null;
				}
				return _state.AvatarSettings.Value;
			}
		}

		/// <summary>
		/// Becomes true once backend JSON parses without an exception or a save starts; nothing
		/// here sets it back to false.
		/// </summary>
		public bool IsSettingsFromBackend { get; private set; }

		void Awake()
		{
			// Init reads SynergyUserState and subscribes to its login state, so it must wait until
			// that singleton exists.
			SynergyStateManager.WaitForSingleton<SynergyUserState>(this, Init);
		}

		void Init()
		{
			_userState = SynergyStateManager.GetSingleton<SynergyUserState>();
			_state = new SynergyBackendUserSettings();
			_state.CallbackHandler = this;
			_state.Publish();
			SynergyStateManager.Subscribe(this, OnUserCustomDataChanged, _state.UserCustomData);
			SynergyStateManager.Subscribe(this, InternalOnAvatarSettingsChanged, _state.AvatarSettings);
			// Fires on every login state change; GetSettingsOnLogin acts only on LoggedIn.
			SynergyStateManager.Subscribe(this, GetSettingsOnLogin, _userState.UserLoginState);
		}
		private void InternalOnAvatarSettingsChanged()
		{
			AvatarSettings settings = _state.AvatarSettings.Value;
			if (settings != null)
			{
				// Unsubscribing first keeps a settings object that is set again from having its
				// handlers attached twice.
				settings.OnSettingsChanged -= AvatarSettingsChanged;
				settings.OnColorsChanged -= AvatarColorsChanged;
				settings.OnSettingsChanged += AvatarSettingsChanged;
				settings.OnColorsChanged += AvatarColorsChanged;
				UpdateWithoutSave(settings);
			}
		}
		private void OnUserCustomDataChanged()
		{
			UserCustomData data = _state.UserCustomData.Value;
			// Null data resets the values listed below to defaults and skips the default-avatar
			// and intro checks.
			if(data==null)
			{
				_state.UserDisplayName.Set("");
				_state.UseInchesForMeasurements.Set(false);
				Debug.Log("Clearing avatarSettings");
				_state.AvatarSettings.Set(null);
				_state.BookMarks.Set(null);
				_state.LatestWorkspaceId.Set(null);
				_state.ContentBrowserSettings.Set(null);
				_state.OptedOutOfUnityAnalytics.Set(false);
				return;
			}
			// Before version 3 bookmarks lived inside AvatarSettings; they are copied to the top
			// level before being published.
			if (data.CustomDataVersion < 3)
				MigrateBookmarks(data);
			
			_state.UserDisplayName.Set(data.UserDisplayName);
			_state.UseInchesForMeasurements.Set(data.UseInches);
			_state.BookMarks.Set(data.Bookmarks);
			_state.LatestWorkspaceId.Set(data.LatestWorkSpaceId);
			_state.ContentBrowserSettings.Set(data.ContentBrowserSettings);
			_state.EquipmentBrowserSettings.Set(data.EquipmentBrowserSettings);
			_state.OptedOutOfUnityAnalytics.Set(data.OptedOutOfUnityAnalytics);
			// Avatar settings as loaded count as saved, so a later revert returns to them.
			_lastSavedAvatarSettings = JsonHelper.ToJson(data.AvatarSettings);
			_state.AvatarSettings.Set(data.AvatarSettings);
			Debug.Log("Checking for intro flow"+(data!=null?data.CustomDataVersion.ToString():" NULL DATA"));
			// When the data has no avatar settings, a new AvatarSettings is stored in both
			// UserCustomData and the state and treated as saved; creating one counts as new data
			// for the intro check.
			SynergyStateManager.CallbackAsOne(() =>
			{
				bool dataCreated = false;
				if (data.AvatarSettings == null)
				{
					Debug.Log("Setting empty avatarSettings");
					AvatarSettings settings = new AvatarSettings();
					_lastSavedAvatarSettings = JsonHelper.ToJson(settings);
					_state.UserCustomData.Value.AvatarSettings = settings;
					_state.AvatarSettings.Set(settings);
					dataCreated = true;
				}
				if (_userState.UserFlowState.Value == SynergyUserState.FlowState.Normal)
				{
					// The intro only starts from the Normal flow state, for new or pre-version-3
					// data, and never during LMS auto login or auto test mode.
					if (dataCreated || data.CustomDataVersion<3)
					{
						Debug.Log("Starting intro flow");
						if (!_userState.UserWillAutoLogin.Value && !_userState.AutoTestMode)
						{
							Debug.Log("Setting UserFlowState to Intro " );
							_userState.UserFlowState.Set(SynergyUserState.FlowState.Intro);
							_userState.UserIntroSubState.Set(SynergyUserState.IntroSubState.ControlExplanation);
						}
					}
				}
			});
		}

		/// <summary>
		/// Copies into a new list so the top-level bookmarks do not share a list with
		/// AvatarSettings; with no avatar bookmarks, data.Bookmarks is left as it is.
		/// </summary>
		private void MigrateBookmarks(UserCustomData data)
		{
			if(data.AvatarSettings !=null && data.AvatarSettings.Bookmarks!=null)
				data.Bookmarks = new List<Bookmark>(data.AvatarSettings.Bookmarks);
		}
		
		/// <summary>
		/// Without organization info, null JSON is passed and default UserCustomData is used.
		/// </summary>
		void GetSettingsOnLogin()
		{
			if (_userState.UserLoginState.Value != SynergyUserState.LoginState.LoggedIn)
				return;
			UserInfo userInfo = _userState.UserOrganizationInfo.Value;
			if (userInfo != null)
			{
				string customUserData =
					userInfo.CustomUserData;
				GotBackendSettings(customUserData);
				// Only called when organization info exists.
				_userState.CallbackHandler.InternalUserStateUnpacked(); // We don't wait for all done for the moment. We can do that in the future if needed
			}
			else
				GotBackendSettings(null);  // The user probably isn't logged in - so we use defaults
			
		}
		public override void OnDestroy()
		{
			SynergyStateManager.ClearAllSubscriptions(this);
			base.OnDestroy();
		}
		/// <summary>
		/// JSON where TestForJsonToken finds a CustomDataVersion property is read as
		/// UserCustomData; other JSON is read as bare AvatarSettings and wrapped. On a parse
		/// exception the defaults are kept and IsSettingsFromBackend is left unchanged.
		/// </summary>
		private void GotBackendSettings(string jsonData)
		{
			UserCustomData newSettings = new UserCustomData();
			if (!String.IsNullOrEmpty(jsonData))
			{
				try
				{
					if(JsonHelper.TestForJsonToken(jsonData,JsonToken.PropertyName, "CustomDataVersion",3))
						newSettings = JsonHelper.FromJson<UserCustomData>(jsonData);
					else
					{
						AvatarSettings avatarSettings = JsonHelper.FromJson<AvatarSettings>(jsonData);
						newSettings = new UserCustomData(avatarSettings);
						Debug.Log("Second test for token");
						// This second token test only logs and does not change newSettings.
						if(JsonHelper.TestForJsonToken(JsonHelper.ToJson(newSettings),JsonToken.PropertyName, "CustomDataVersion",5))
							Debug.Log("Is UserCustomData");
						else
							Debug.Log("Is still not userCustomData");
						
					}
					IsSettingsFromBackend = true;
				}
				catch (Exception e)
				{
					Debug.LogError("Can't deserialize backend user settings");
					Debug.LogException(e);
				}
			}
			// The parsed or default data counts as saved, so saving it unchanged right away is
			// skipped.
			_lastSavedSettings = JsonHelper.ToJson(newSettings);
			SynergyStateManager.CallbackAsOne(() =>
				{
					// Setting UserCustomData reaches OnUserCustomDataChanged through the
					// subscription made in Init.
					_state.UserCustomData.Set(newSettings);
					AvatarSettings settings = newSettings.AvatarSettings;
					_state.AvatarSettings.Set(settings);
				}
			);
		}
		void AvatarSettingsChanged(AvatarSettings avatarSettings)
		{
			OnAvatarSettingsChanged?.Invoke(avatarSettings);
		}
		void AvatarColorsChanged(AvatarSettings settings)
		{
			OnAvatarColorsChanged?.Invoke(settings);
		}
		/// <summary>
		/// Deserializes a fresh copy from the last saved JSON, puts it in both UserCustomData and
		/// the state and raises OnAvatarColorsChanged; nothing is uploaded.
		/// </summary>
		public void RevertAvatarSettingsToLastSaved()
		{
			AvatarSettings old = JsonHelper.FromJson<AvatarSettings>(_lastSavedAvatarSettings);
			SynergyStateManager.CallbackAsOne(() =>
			{
				Debug.Log("Reverting avatarSettings");
				_state.UserCustomData.Value.AvatarSettings = old;
				_state.AvatarSettings.Set(old);
				OnAvatarColorsChanged?.Invoke(old);
			});
		}
		
		private void UpdateWithoutSave(AvatarSettings avatarSettings)
		{
			Debug.Log("UpdateWithoutSave "+avatarSettings);
			OnAvatarSettingsChanged?.Invoke(avatarSettings);
		}
		/// <summary>
		/// Marks the current avatar settings as committed before saving, since uploads take avatar
		/// settings from _lastSavedAvatarSettings.
		/// </summary>
		public void SaveAvatarSettings()
		{
			_lastSavedAvatarSettings = JsonHelper.ToJson(AvatarSettings);
			SaveSettingsToBackend();
		}
		public void SaveSettingsToBackend()
		{
			StartCoroutine(SaveSettingsToBackendDelayed());
		}
		/// <summary>
		/// Requests within 0.1 s collapse into one: calls A and B raise the counter to 1 then 2;
		/// after the wait A sees 1 ≠ 2 and stops, B sees 2 = 2 and saves.
		/// </summary>
		IEnumerator SaveSettingsToBackendDelayed()
		{
			_saveSettingsCounter++;
			int _thisSettingsCounter = _saveSettingsCounter;
			yield return new WaitForSeconds(.1f);
			if (_thisSettingsCounter == _saveSettingsCounter)
			{
				Debug.Log("SaveSettingsToBackend");
				DoSaveSettingsToBackend();
			}
		}
		private async void DoSaveSettingsToBackend()
		{
			// The version is stamped to 3 on the live object before it is serialized.
			UserCustomData settings = _state.UserCustomData.Value; 
			if (settings == null || _currentlySaving)
				return;
			
			settings.CustomDataVersion = 3;
			
			string newJson = JsonHelper.ToJson(settings);
			// The JSON round trip yields a separate copy, so swapping in the last saved avatar
			// settings leaves the live data untouched.
			UserCustomData debugSettings = JsonHelper.FromJson<UserCustomData>(newJson);
			
			debugSettings.AvatarSettings = JsonHelper.FromJson<AvatarSettings>(_lastSavedAvatarSettings);

			newJson = JsonHelper.ToJson(debugSettings);
			if (newJson == _lastSavedSettings)
			{
				Debug.Log("UserDataSettings: not saving.");
				return;
			}

			IsSettingsFromBackend = true;
			Debug.Log("UserDataSettings: Saving.");
			_currentlySaving = true;
			
			// Returns control to the caller before the upload request is made.
			await Task.Yield();
			ContentSystemManager.Instance.StorageManager.UpdatePlayerCustomData(newJson, OperationPriority.High,
				() =>
				{
					// Both callbacks clear the flag; only success updates _lastSavedSettings, so
					// after a failure the same data is uploaded again on the next save request.
					_currentlySaving = false;
					_lastSavedSettings = newJson;
					Debug.Log("PlayerSettings saved to backend");
				}, (error) =>
				{
					_currentlySaving = false;
					Debug.Log("Saving PlayerSettings to backend failed with error: " + error.ErrorText);
					SynergyNetLog.Log("Saving PlayerSettings to backend failed with error:", error.ErrorText);
				});
		}
		/// <summary>
		/// Unlike the other setters, changing the display name does not request a save.
		/// </summary>
		void ICallbackHandler.UserSetDisplayName(string displayName)
		{
			SynergyStateManager.CallbackAsOne(() =>
			{
				_state.UserCustomData.Value.UserDisplayName = displayName;
				_state.UserDisplayName.Set(displayName);
			});
		}

		void ICallbackHandler.UserSetUsingInches(bool useInches)
		{
			SynergyStateManager.CallbackAsOne(() =>
			{
				_state.UserCustomData.Value.UseInches = useInches;
				_state.UseInchesForMeasurements.Set(useInches);
			});
			SaveSettingsToBackend();
		}

		void ICallbackHandler.UserSetBookmarks(List<Bookmark> bookmarks)
		{
			SynergyStateManager.CallbackAsOne(() =>
			{
				_state.UserCustomData.Value.Bookmarks = bookmarks;
				_state.BookMarks.Set(bookmarks);
			});
			SaveSettingsToBackend();
		}

		/// <summary>
		/// Switching workspace first discards unsaved avatar edits; a null id is stored but not
		/// saved.
		/// </summary>
		void ICallbackHandler.InternalSetLatestWorkspaceId(string workSpaceId)
		{
			if (_lastSavedAvatarSettings != null)
				RevertAvatarSettingsToLastSaved();
			SynergyStateManager.CallbackAsOne(() =>
			{
				_state.LatestWorkspaceId.Set(workSpaceId);
				_state.UserCustomData.Value.LatestWorkSpaceId = workSpaceId;
			});
			if (workSpaceId != null) // We clear this string under some circumstances
				SaveSettingsToBackend();
		}
		public void SetOptOutAnalytics(bool optOut)
		{
			SynergyStateManager.CallbackAsOne(() =>
			{
				_state.OptedOutOfUnityAnalytics.Set(optOut);
				_state.UserCustomData.Value.OptedOutOfUnityAnalytics = optOut;
			});
			SaveSettingsToBackend();
		}

		public void AddBookmarkToPlayerSettings(Bookmark bookmark)
		{
			var bookmarksChanged = false;
			// Expects a bookmarks list in the state and changes that list in place; a bookmark
			// already present by Contains equality is ignored.
			List<Bookmark> currentBookmarkList = _state.BookMarks.Value;
			if (!currentBookmarkList.Contains(bookmark))
			{
				currentBookmarkList.Add(bookmark);
				bookmarksChanged = true;
			}
			if (bookmarksChanged)
			{
				SynergyStateManager.CallbackAsOne(() =>
				{
					_state.BookMarks.Set(currentBookmarkList, true);
					_state.UserCustomData.Value.Bookmarks = currentBookmarkList;
				});
				SaveSettingsToBackend();
			}
		}

		public void RemoveBookmarksFromPlayerSettings(Bookmark bookmark)
		{
			var bookmarksChanged = false;
			List<Bookmark> currentBookmarkList = _state.BookMarks.Value;
			// List.Remove drops only the first equal entry.
			if (currentBookmarkList.Contains(bookmark))
			{
				currentBookmarkList.Remove(bookmark);
				bookmarksChanged = true;
			}
			if (bookmarksChanged)
			{
				SynergyStateManager.CallbackAsOne(() =>
				{
					_state.BookMarks.Set(currentBookmarkList, true);
					_state.UserCustomData.Value.Bookmarks = currentBookmarkList;
				});
				SaveSettingsToBackend();
			}
		}

		void ICallbackHandler.UserSetContentBrowserSettings(ContentBrowserSetting contentBrowserSetting)
		{
			SynergyStateManager.CallbackAsOne(() =>
			{
				_state.ContentBrowserSettings.Set(contentBrowserSetting);
				_state.UserCustomData.Value.ContentBrowserSettings = contentBrowserSetting;
			});
			SaveSettingsToBackend();
		}

		void ICallbackHandler.UserSetEquipmentBrowserSettings(ContentBrowserSetting contentBrowserSetting)
		{
			SynergyStateManager.CallbackAsOne(() =>
			{
				_state.EquipmentBrowserSettings.Set(contentBrowserSetting);
				_state.UserCustomData.Value.EquipmentBrowserSettings = contentBrowserSetting;
			});
			SaveSettingsToBackend();
		}
	}
}
