/*
 * Builds the backend objects for the content system and tells listeners when they become ready.
 * InitReferences picks the endpoint, creates the StorageManager, FileUpload and ContentSaver, and
 * raises the storage-ready event. InitializeContentSystem then does one of two things. If shared
 * user state exists, it listens to it: a version response updates the watermark, and a
 * HasAppSettings login state stores the settings and raises the content-system-ready event.
 * Otherwise it runs a version check itself, which uses StorageManager, so InitReferences must run
 * first. A static instance reference also drives a throttled garbage-collection coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using UnityEngine.Events;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.ContentSystem.ErrorHandling;
using BelvoTo.ContentSystem.Tags;
using BelvoTo.InternalBackend;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem
{
	[RequireComponent(typeof(ContentViewerSpawner))]
	public class ContentSystemManager : MonoBehaviour
	{

		[SerializeField]
		private string _endpoint = "https://storage.contentbackend.example";

		[SerializeField]
		private string _betaEndPoint = "https://beta-storage.contentbackend.example";

		/// <summary>
		/// The beta flag is read only inside InitReferences, so changing it later does not affect a
		/// StorageManager that already exists.
		/// </summary>
		[Header("Backend Settings"), SerializeField]
		private bool _useBeta;

		[SerializeField]
		private bool _externalTestBuild;

		[SerializeField]
		private WaterMark _watermarkPrefab;
		[SerializeField]
		private bool _autoStart;

		public bool IsUsingBeta => _useBeta;
		private string _backendContainer = "main";
		[SerializeField]
		private string[] _buildInDefaultExcludeTags;
		[SerializeField]
		private bool _saveIncludeTagsLocally;
		public readonly TagCollectionManager TagCollection = new TagCollectionManager();
		[SerializeField]
		private bool _startOnlyAfterInit;

		public string BackendContainer => _backendContainer;

		/// <summary>
		/// Set in Start and cleared in OnDestroy, so Instance and DoGarbageCollect see null before
		/// Start runs and after destruction.
		/// </summary>
		private static ContentSystemManager _staticReference;

		/// <summary>
		/// Stays true while a collection coroutine is pending, so repeated requests start at most
		/// one run at a time.
		/// </summary>
		private static bool _gcTriggered;
		public static ContentSystemManager Instance => _staticReference;

		//backend interface
		public StorageManager StorageManager { get; private set; }
		private ContentErrorUIManager _errorUIManager;

		public Modules.BackendConnection.FileUpload FileUpload { get; private set; }
		public IContentSaver ContentSaver { get; private set; }
		public ApplicationSettings AppSettings { get; private set; }
		public bool IsInitialized => _initialized;

		public event Action<bool> ApplicationPaused;

		[Obsolete]
		public Action<Action<string>> OnRequireLicensKey;
		[Obsolete]
		public Action<Action<string>> OnLicensKeyFailed;
		public Action<SynergyHttpError> OnObsoleteVersion;
		public event Action LoggedOut;

		public event Action RequestUserLogin;

		/// <summary>
		/// Starts with an empty handler, so the direct invocation in SetAppSettings needs no null
		/// check.
		/// </summary>
		private event Action<StorageManager, IContentSaver> _contentSystemInitialized = (manager, saver) => { };

		public event Action<StorageManager, IContentSaver> ContentSystemInitialized
		{
			// A subscriber added after initialization is called at once with the current objects,
			// so late listeners do not miss readiness.
			add
			{
				_contentSystemInitialized += value;
				if (_initialized)
				{
					value(StorageManager, ContentSaver);
				}
			}
			remove
			{
				_contentSystemInitialized -= value;
			}
		}

		public event Action<StorageManager, IContentSaver> _storageManagerInitialized;

		public event Action<StorageManager, IContentSaver> StorageManagerInitialized
		{
			add
			{
				// Works the same way as the content-system event, but uses the storage-ready flag
				// that InitReferences sets.
				_storageManagerInitialized += value;
				if (_storage_initialized)
				{
					value(StorageManager, ContentSaver);
				}
			}
			remove
			{
				_storageManagerInitialized -= value;
			}
		}
		bool _storage_initialized;
		bool _initialized;

		private WaterMark _waterMark;

		public Action OnSettingsReadyAndInitialized;

		private SynergyUserState _userState;


		public void RegisterErrorUIManager(ContentErrorUIManager errorUIManager)
		{
			_errorUIManager = errorUIManager;
		}

		private void Start()
		{
			_staticReference = this;
		}

		private void OnDestroy()
		{
			_staticReference = null;
		}

		private void OnApplicationFocus(bool hasFocus)
		{
			// Losing focus is reported as paused, and pause callbacks raise the same event, so
			// subscribers can receive the same change twice.
			ApplicationPaused?.Invoke(!hasFocus);
		}

		private void OnApplicationPause(bool paused)
		{
			ApplicationPaused?.Invoke(paused);
		}

		/// <summary>
		/// Use this method to initialize the content system references without starting the content system
		/// </summary>
		/// <param name="authenticationTokenGetter"></param>
		public void InitReferences(Func<CancellationToken, Task<string>> authenticationTokenGetter)
		{
			var endpoint = _useBeta ? _betaEndPoint : _endpoint;
			StorageManager = new StorageManager(endpoint, _backendContainer,
				MonoSingleton<ApplicationInformationUtility>.Instance.ClientInformation, authenticationTokenGetter);
			FileUpload = new Modules.BackendConnection.FileUpload(StorageManager.GetBackend());
			ContentSaver = new ContentSaver(StorageManager);
			// Handlers run before the flag is set, so a handler that subscribes during this call
			// is not replayed.
			_storageManagerInitialized?.Invoke(StorageManager, ContentSaver);
			_storage_initialized = true;
			TagCollection.Initialize(this, _buildInDefaultExcludeTags.ToList(), _saveIncludeTagsLocally);
		}

		//initialize the content system (based on versioncheck, settings, ...)
		public void InitializeContentSystem()
		{
			SetupStorageSystem();
		}


		private async void SetupStorageSystem()
		{
			Debug.Log("Setting up content system");
			_userState = SynergyStateManager.GetSingleton<SynergyUserState>(true);
			// When the shared user state exists, it drives the watermark and settings, and the
			// direct version check is skipped.
			if (_userState != null)
			{
				SynergyStateManager.Subscribe<ContentSystemManager>(this, OnVersionResponseChanged, _userState.VersionResponse);
				SynergyStateManager.Subscribe<ContentSystemManager>(this, OnUserLoginStateChanged, _userState.UserLoginState);
				return;
			}

			// On success the watermark shows the resolved version. On failure the error goes to
			// the registered error UI manager, which must have been set through
			// RegisterErrorUIManager.
			await StorageManager.VersionCheck(OnVersionCheckError,
				() => UpdateWatermark(StorageManager.ResolvedVersion));
		}

		private void OnVersionResponseChanged()
		{
			UpdateWatermark(_userState?.VersionResponse?.Value);
		}

		void UpdateWatermark(VersionResponse versionResponse)
		{
			if (versionResponse == null)
			{
				return;
			}

			// The label starts with the backend watermark text. It gets a DEV marker only in debug
			// player builds outside the editor, and a TEST marker for external test builds.
			string version = "";
			version = version.Add("", versionResponse.watermark);
			version = version.Add(" / ", (Debug.isDebugBuild && !Application.isEditor) ? "DEV" : "");
			version = version.Add(" / ", _externalTestBuild ? "TEST" : "");
			// Passed by reference so the call can create or replace the watermark instance stored
			// in this field.
			WaterMark.SetWaterMark(ref _waterMark, version, _watermarkPrefab);
		}

		private void OnUserLoginStateChanged()
		{
			// Only the HasAppSettings state applies settings. Each time that state is reported,
			// the settings are stored again and the ready event fires again.
			if (_userState.UserLoginState.Value == SynergyUserState.LoginState.HasAppSettings)
			{
				SetAppSettings(_userState.AppSettings.Value);
			}
		}

		private void SetAppSettings(ApplicationSettings settings)
		{
			Debug.Log("Settings loaded");

			AppSettings = settings;
			// Listeners are invoked before the flag is set, as in InitReferences.
			_contentSystemInitialized(StorageManager, ContentSaver);
			_initialized = true;

			OnSettingsReadyAndInitialized?.Invoke();
		}

		private void OnVersionCheckError(SynergyHttpError versionCheckError)
		{
			_errorUIManager.HandleLicenseError(versionCheckError, true);
		}

		public void SetNewBackendContainer(string container)
		{
			// The stored name is used by later InitReferences calls, and any existing
			// StorageManager is switched as well.
			_backendContainer = container;
			StorageManager?.SetBackendContainer(container);
		}

		public static void DoGarbageCollect()
		{
			// Does nothing before Start, after destruction, or while a run is already pending.
			if (_gcTriggered == false && _staticReference != null)
			{
				_gcTriggered = true;
				_staticReference.StartCoroutine(GcRoutine());
			}
		}
		private static IEnumerator GcRoutine()
		{
			// After a one-second delay, unused assets are unloaded. Then a forced, blocking,
			// compacting collection of all generations runs, and the flag is cleared so the next
			// request can start.
			yield return new WaitForSeconds(1.0f);
			Resources.UnloadUnusedAssets();
			GC.Collect(2, GCCollectionMode.Forced, true, true);
			_gcTriggered = false;
		}
	}
}
