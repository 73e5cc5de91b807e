/*
 * Drives the save, close-scenario and exit flows for a shared multiplayer space through a chain of
 * popups. The public flow methods show confirmation popups whose buttons call into SaveSpace,
 * SaveScenario or ExitSpace. Those read the loaded space id from the Photon room's custom
 * properties, then either ask for a name and create a new save or find the existing save and ask
 * to overwrite it. Saving captures an optional panorama and thumbnail and hands them to the
 * content space manager; a first save writes the new id back to the room so later saves overwrite
 * it. Init must run before most flows, and the shared _saveAndOrClosePopup field lets each new
 * prompt close the previous one.
 */
using Common.CVI;
using ExitGames.Client.Photon;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using Synergy.Modules.PopupSystem;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.PermissionSystem;
using BelvoTo.ContentSystem.Scenarios;
using BelvoTo.InternalBackend;
using BelvoTo.Multiplayer;
using BelvoTo.Utilities;

namespace Synergy.Common.Multiplayer.UI
{
    public class SaveAndOrCloseWindow : MonoBehaviour
    {
        /// <summary>
        /// Cached copy of the room's "LoadedSpace_Key" property, refreshed by GetRoomProperties
        /// before each save decision; null means the room has no saved space yet, which routes
        /// saves to the naming flow that creates a new one.
        /// </summary>
        private string _loadedSpaceId;

        private IMatchMaker _matchMaker;
        private ContentSpaceManager _contentSpaceManager;
        private ContentScenarioManager _contentScenarioManager;
        private MultiplayerStateManager _multiplayerStateManager;
        private SpawnVRPanorama _vRPanorama;
        private LmsStateHolder _lmsState;

        private Transform _popupParent;
        /// <summary>
        /// The one prompt this window keeps open; each new request or input popup closes the
        /// previous one through ResetPopup first, so only one stays on screen.
        /// </summary>
        private SynergyPopup _saveAndOrClosePopup;
        private SynergyPopup _progressPopup;
        private SynergyPopup _errorPopup;

        /// <summary>
        /// Completion callback stored by SaveSpace and invoked later from the overwrite popup's
        /// buttons, because those lambdas are built in another method than the one that received
        /// it.
        /// </summary>
        private Action _onDone;
        private const float _popupSize = 2f;
        /// <summary>
        /// Z offset passed to every request popup shown by ShowRequestPopup, applied relative to
        /// _popupParent when one is set.
        /// </summary>
        private const float _popupoffset = -20f;

        /// <summary>
        /// Handle of the running WaitForSufficientARAnchors coroutine; it is checked for null so
        /// repeated save attempts by the master client start only one watcher.
        /// </summary>
        private Coroutine _waitForSufficientData;

        /// <summary>
        /// This is async void, so _lmsState stays null until the await resolves; ExitSpaceFlow and
        /// the exit text helpers read it and depend on this having completed.
        /// </summary>
        protected virtual async void Awake()
        {
            _vRPanorama = FindObjectOfType<SpawnVRPanorama>();
            _lmsState = await SynergyStateManager.GetSingletonAsync<LmsStateHolder>(this);
        }

        void OnDestroy()
        {
            // Removes any state manager subscriptions held for this window when it is destroyed.
            SynergyStateManager.ClearAllSubscriptions<SaveAndOrCloseWindow>(this);
        }

        /// <summary>
        /// Stores the managers used by the save and exit paths and subscribes to the host-kick
        /// event, so a kicked client sees ARKickedUsersPopup.
        /// </summary>
        public virtual void Init(IMatchMaker matchMaker,
            ContentSpaceManager contentSpaceManager,
            MultiplayerStateManager multiplayerStateManager)
        {
            _matchMaker = matchMaker;
            _contentSpaceManager = contentSpaceManager;
            _contentScenarioManager = _contentSpaceManager.GetScenarioManager();
            _multiplayerStateManager = multiplayerStateManager;
            _multiplayerStateManager.ARHostKickedPlayer += ARKickedUsersPopup;
        }

        public void SaveSpaceFlow(Action onDone, Action onCancel, bool travelling, Transform popupParent = null)
        {
            // Quick AR spaces without enough anchor data cannot be saved: the user gets a warning
            // and, on the master client only, a watcher polls once a second and announces when
            // saving becomes possible.
            if (!CheckIfSufficientQuickARData())
            {
                InsufficientARDataPopup();
                if (PhotonNetwork.IsMasterClient)
                    if (_waitForSufficientData == null)
                        _waitForSufficientData = StartCoroutine(WaitForSufficientARAnchors());
                return;
            }

            // Stored so this confirmation and the later save prompts open under the given
            // transform; null lets the popup manager place them.
            _popupParent = popupParent;
            var buttons = new List<PopupButton>()
            {
                new PopupButton("Cancel", null),
                new PopupButton("Save", () => { SaveSpace(onDone, onCancel, travelling, _popupParent); })
            };
            // Nothing is saved until the user presses Save, which calls SaveSpace with the same
            // callbacks.
            ShowRequestPopup("Save space", "Save space?", buttons, PopupManager.MessageType.warning);
        }

        public void SaveSpace(Action onDone, Action onCancel, bool travelling, Transform popupParent = null)
        {
            // Repeats the AR check because SaveSpace is also called directly from the exit flow's
            // "Save and exit" button, bypassing SaveSpaceFlow.
            if (!CheckIfSufficientQuickARData())
            {
                InsufficientARDataPopup();
                return;
            }

            _onDone = onDone;
            _popupParent = popupParent;
            GetRoomProperties();
            // No id in the room means a first save, so the user must name the space; with an id
            // the existing file is looked up for an overwrite prompt.
            if (_loadedSpaceId == null)
                NameRequired(() => { onDone?.Invoke(); }, onCancel);
            else
                DoSaveSpace(onCancel, travelling);
        }

        public void CloseScenarioFlow(Action<bool> onDone)
        {
            // Users below author level cannot save, so the scenario is closed at once as if they
            // chose to close without saving.
            if (!PermissionManager.AuthorOrHigher())
            {
                onDone.Invoke(true);
                return;
            }

            _popupParent = null;
            var buttons = new List<PopupButton>()
            {
                new PopupButton("Cancel", null),
                new PopupButton("Close without saving", () => { onDone.Invoke(true); }),
                new PopupButton("Save", () => { SaveScenario(onDone); })
            };
            // onDone receives true for closing without saving or a successful save, and false when
            // the scenario save fails.
            ShowRequestPopup("Save scenario", "Save scenario changes before closing?", buttons,
                PopupManager.MessageType.warning);
        }

        private void SaveScenario(Action<bool> onDone)
        {
            if (!CheckIfSufficientQuickARData())
            {
                InsufficientARDataPopup();
                return;
            }

            GetRoomProperties();
            // On a space never saved, the user names and creates it first and the scenario is
            // saved only after that succeeds; cancelling passes null, so onDone is never called.
            if (_loadedSpaceId == null)
                NameRequired(() => { DoSaveScenario(onDone); }, null);
            else
                DoSaveScenario(onDone);
        }


        public void ExitSpaceFlow(Transform popupParent = null, Action onCancel = null, Action onExit = null)
        {
            _popupParent = popupParent;
            // "Save and exit" is offered only to authors or higher while LMS mode is disabled;
            // everyone else gets just Cancel and Exit.
            bool editorUser = PermissionManager.AuthorOrHigher() && _lmsState.LmsMode.Value == LmsMode.Disabled;

            var header = GetExitHeader();
            var message = GetExitBody();

            var buttons = new List<PopupButton>();
            buttons.Add(new PopupButton("Cancel", onCancel));
            buttons.Add(new PopupButton("Exit", () => { ExitSpace(onExit); }));

            if (editorUser)
                buttons.Add(new PopupButton("Save and exit",
                    () =>
                    {
                        // travelling is true when a popup parent was given, which turns the
                        // overwrite buttons into "Overwrite and travel" and "Travel without
                        // saving"; the exit then runs through _onDone once the save path finishes.
                        SaveSpace(() => { ExitSpace(onExit); }, onCancel, popupParent == null ? false : true);
                    }));

            ShowRequestPopup(header, message, buttons, default(PopupManager.MessageType));
        }

        private void NameRequired(Action onNamedAction, Action onCancel)
        {
            ResetPopup(_saveAndOrClosePopup);
            // The typed text is captured in this local through the input popup's change callback,
            // so the Save button reads the latest value when pressed.
            var userInput = "";
            var buttons = new List<PopupButton>()
            {
                new PopupButton("Cancel", () => { onCancel?.Invoke(); }),
                new PopupButton("Save", () => { UserNameInput(userInput, onNamedAction, onCancel); })
            };


            _saveAndOrClosePopup = MonoSingleton<PopupManager>.Instance.CallInputPopup(
                "Give your space a name", "",
                text => { userInput = text; },
                PopupManager.MessageType.message,
                buttons);
            _saveAndOrClosePopup.RestrictValidCharacters = true;
        }

        private void UserNameInput(string input, Action onNamedAction, Action onCancel)
        {
            // Empty or whitespace names bounce back: the warning's Ok button reopens NameRequired
            // with the same callbacks, so the user loops until they type a name or cancel.
            if (string.IsNullOrWhiteSpace(input))
            {
                MonoSingleton<PopupManager>.Instance.CallRequestPopup(new RequestPopupSettings
                {
                    Header = "Name required",
                    Message = "Spaces must be named",
                    MessageType = PopupManager.MessageType.warning,
                    Buttons = new List<PopupButton>(1) { new PopupButton("Ok", () => { NameRequired(onNamedAction, onCancel); }) }
                });
            }
            else
            {
                // Relies on _loadedSpaceId still being null from the earlier GetRoomProperties
                // call; if it has been set since, the input is ignored and nothing happens.
                if (_loadedSpaceId == null)
                {
                    // The title is set before saving with a null id, which creates a new space
                    // instead of overwriting one.
                    _contentSpaceManager.ActiveContentSpace.Title = input;
                    SaveSpaceWithThumbnailAndPanorama(null, false, success =>
                    {
                        if (success)
                        {
                            // After a successful create the new id is written to the room, so
                            // later saves by any player find it and take the overwrite path; on
                            // failure an error is shown and the name prompt reopens.
                            SetRoomProperty();
                            onNamedAction.Invoke();
                        }
                        else
                        {
                            ErrorPopup();
                            NameRequired(onNamedAction, onCancel);
                        }
                    }
                    );
                }
            }
        }

        private void OverwriteExisting(BackendFileInfo existingSave, Action onCancel, bool travelling)
        {
            // With travelling set, declining the overwrite still runs _onDone so the travel or
            // exit goes on without saving; otherwise onCancel is called.
            var overwriteText = travelling ? "Overwrite and travel" : "Overwrite";
            var cancelText = travelling ? "Travel without saving" : "Cancel";
            var buttons = new List<PopupButton>(2) {
                new PopupButton(cancelText, () =>
                {
                    if(travelling)
                        _onDone?.Invoke();
                    else
                        onCancel?.Invoke();
                }),
                new PopupButton(overwriteText,
                () =>
                {
                    // Uploads again under the loaded id; _onDone runs whatever the result, since
                    // the success flag is discarded.
                    SaveSpaceWithThumbnailAndPanorama(_loadedSpaceId, false, _ => { _onDone?.Invoke(); });
                })
            };
            // Featured spaces are recognised by a substring of the file's tags and get a stronger
            // warning; otherwise the title is shown, cut to at most 30 characters.
            var isFeatured = existingSave.tags.Contains("|milarex|workspacefeatured");
            var headline = isFeatured ? "Overwrite featured space" : "Overwrite space";
            var message = isFeatured
                ? "This space is featured to everyone in the workspace. Are you sure you wish to overwrite it?"
                : "Overwrite current space " + existingSave.GetDisplayTitle().StringWithMaxCharacters(30) + "?";
            ShowRequestPopup(headline, message, buttons, PopupManager.MessageType.warning);
        }

        private void ExitSpace(Action onExit)
        {
            // Order: the caller's exit callback first, then the master client may kick unsynced
            // players, then the room is left.
            onExit?.Invoke();
            CheckIfWeNeedToKickOtherPlayers();
            CloseAndExitImmediately();

        }

        private void GetRoomProperties()
        {
            // Reset to null first so a room without the key reads as an unsaved space instead of
            // keeping a stale id.
            _loadedSpaceId = null;
            var roomProperties = PhotonNetwork.CurrentRoom.CustomProperties;
            if (roomProperties.ContainsKey("LoadedSpace_Key"))
                _loadedSpaceId = (string)roomProperties["LoadedSpace_Key"];
        }

        private bool CheckIfSufficientQuickARData()
        {
            // Spaces that are not quick AR always pass; only quick AR spaces depend on
            // HasEnoughDataForQuickARSpace.
            if (_contentSpaceManager.ActiveContentSpace.IsQuickAR)
            {
                if (!_contentSpaceManager.ActiveContentSpace.HasEnoughDataForQuickARSpace)
                    return false;
            }

            return true;
        }

        private bool CheckifQuickARSaved()
        {
            // A quick AR space counts as saved once it has a world anchor id; other spaces always
            // count as saved.
            if (_contentSpaceManager.ActiveContentSpace.IsQuickAR)
            {
                if (string.IsNullOrEmpty(_contentSpaceManager.ActiveContentSpace.WorldAnchorId))
                    return false;
            }
            return true;
        }

        private IEnumerator WaitForSufficientARAnchors()
        {
            // Polls once a second and ends only when the data becomes sufficient or the object is
            // destroyed.
            while (!CheckIfSufficientQuickARData())
                yield return new WaitForSeconds(1f);

            PopupSettings myPopup = new PopupSettings
            {
                Message = "Sufficient data to save",
                ActiveTime = 4f,
                MessageType = PopupManager.MessageType.warning
            };

            MonoSingleton<PopupManager>.Instance.CallFadePopup(myPopup);

            // Clearing the handle lets a later failed save start a new watcher.
            _waitForSufficientData = null;
        }

        // After exiting we need to kick players that are unsynced.
        // So that they can wait for the host to go back in VR and also save, saving again
        // will cause them to sync again and they won't end up like a version behind.
        private void CheckIfWeNeedToKickOtherPlayers()
        {
            // Only the master client sends the kick, and only while the quick AR space still has
            // no world anchor id.
            if (PhotonNetwork.IsMasterClient)
                if (!CheckifQuickARSaved())
                    _multiplayerStateManager.SendQuickARKicksAllPlayers();
        }

        private void DoSaveSpace(Action onCancel, bool travelling = false)
        {
            // If the loaded id is found among the user's spaces, the overwrite popup opens; if it
            // is not found, the save stops with a generic error.
            CheckForExistingSaveFile(existingSave =>
            {
                if (existingSave != null)
                {
                    OverwriteExisting(existingSave, onCancel, travelling);
                    return;
                }
                ErrorPopup();
            });
        }

        private void DoSaveScenario(Action<bool> onDone = null)
        {
            // The spinner closes on both outcomes; on success a space not yet linked to the room
            // gets its id written, and onDone gets true or false.
            _progressPopup = MonoSingleton<PopupManager>.Instance.CallProgressSpinner("Save scenario");
            _contentSpaceManager.SaveScenarioSetup(null, null, () =>
            {
                if (string.IsNullOrEmpty(_loadedSpaceId))
                    SetRoomProperty();
                _progressPopup.ClosePopup();
                onDone?.Invoke(true);
            }, () =>
            {
                _progressPopup.ClosePopup();
                onDone?.Invoke(false);
            });
        }

        private void CheckForExistingSaveFile(Action<BackendFileInfo> onSaveFileFound)
        {
            // The spinner stays until the list arrives; only the user's own spaces are searched by
            // id, and the result is null when _loadedSpaceId is null or nothing matches.
            _saveAndOrClosePopup = MonoSingleton<PopupManager>.Instance.CallProgressSpinner("Please wait...");
            _contentSpaceManager.ListAllContentSpaces(spaceList =>
                {
                    BackendFileInfo existingSave = null;
                    if (_loadedSpaceId != null)
                        foreach (var space in spaceList)
                            if (space.id == _loadedSpaceId)
                            {
                                existingSave = space;
                                break;
                            }

                    ResetPopup(_saveAndOrClosePopup);
                    onSaveFileFound.Invoke(existingSave);
                },
                includeSharedWorkSpace: false
            );
        }

        private string GetExitHeader()
        {
            // "Confirm Training Exit" appears only in LMS mode with training not completed; every
            // other case gets "Exit space".
            if (_lmsState.LmsMode.Value == LmsMode.Enabled && _lmsState.TrainingStatus.Value != LmsTrainingStatus.Completed)
            {
                return "Confirm Training Exit";
            }
            else
            {
                return "Exit space";
            }
        }

        private string GetExitBody()
        {
            // LMS mode is checked before the author check, so an author in LMS mode is never asked
            // about saving here.
            if (_lmsState.LmsMode.Value == LmsMode.Enabled)
            {
                if (_lmsState.TrainingStatus.Value == LmsTrainingStatus.Completed)
                {
                    return "Exit space?";
                }
                else
                {
                    return "Do you want to exit while there are still incomplete steps?";
                }
            }
            else if (PermissionManager.AuthorOrHigher())
            {
                return "Save space before leaving?";
            }


            return "Exit space?";
        }

        private void ShowRequestPopup(string header, string message, List<PopupButton> buttons,
            PopupManager.MessageType messageType)
        {
            // Closes the open prompt first, then opens the new one under _popupParent with the
            // fixed Z offset and keeps it as the current prompt.
            ResetPopup(_saveAndOrClosePopup);
            _saveAndOrClosePopup = MonoSingleton<PopupManager>.Instance.CallRequestPopup(new RequestPopupSettings
            {
                Header = header,
                Message = message,
                MessageType = messageType,
                Buttons = buttons,
                ParentTransform = _popupParent,
                OffsetZ = _popupoffset
            });
        }

        // close and save popup has to stay open when waiting for user input(close and save)
        // Leaving the space or closing the tool popup panel will reset the open popup using this
        private void ResetPopup(SynergyPopup popup)
        {
            // The null check allows calls before any popup has been shown.
            if (popup != null)
                popup.ClosePopup();
        }

        public void CloseAndExitImmediately()
        {
            // Leaving the room is the whole exit; nothing is saved here.
            _matchMaker.LeaveRoom();
        }

        private void TakeVRPanorama(Action onDone)
        {
            // Without a SpawnVRPanorama in the scene, found once in Awake, the panorama step is
            // skipped and saving goes on at once; the image helpers below then return null.
            if (_vRPanorama == null)
            {
                onDone.Invoke();
                return;
            }

            _vRPanorama.TakePanorama(() => { onDone.Invoke(); });
        }

        /// <summary>
        /// Both image helpers are called inside the TakeVRPanorama callback, after the panorama
        /// step has finished.
        /// </summary>
        private byte[] TakeThumbnail()
        {
            if (_vRPanorama != null)
                return _vRPanorama.TakeThumbnail();

            return null;
        }

        private byte[] GetPanoramaThumbnail()
        {
            if (_vRPanorama != null)
                return _vRPanorama.PanoThumbnailImage;

            return null;
        }

        private void SetRoomProperty()
        {
            // Writes the space manager's LoadedSpaceFile id to the room and broadcasts the space
            // name, so other clients see the saved space's id and title.
            var id = _contentSpaceManager.LoadedSpaceFile.id;

            var customRoomProperty = new Hashtable
            {
                { "LoadedSpace_Key", id }
            };
            Debug.Log("SaveAdOrCloseWindow " + customRoomProperty);
            PhotonNetwork.CurrentRoom.SetCustomProperties(customRoomProperty);
            _multiplayerStateManager.SendContentSpaceNameChange(_contentSpaceManager.ActiveContentSpace.GetName());
        }

        private void InsufficientARDataPopup()
        {
            ResetPopup(_saveAndOrClosePopup);

            string message = "The creator of this space must first\nsave the space and location data before you can proceed.";
            // The master client is told to gather more data, other players that the creator must
            // save first; in both cases a host align request is sent.
            if (PhotonNetwork.IsMasterClient)
                message = "Walk and move camera around calmly to gather\n more data.";

            RequestPopupSettings warningPopupSettings = new RequestPopupSettings
            {
                Header = "Missing location data",
                Message = message,
                MessageType = PopupManager.MessageType.warning,
                Buttons = new List<PopupButton>() { new PopupButton("Understood", null) }
            };
            _saveAndOrClosePopup = MonoSingleton<PopupManager>.Instance.CallRequestPopup(warningPopupSettings);

            MonoSingleton<SynergyMultiplayerManager>.Instance.SendHostAlignRequest("save changes");
        }

        private void ARKickedUsersPopup()
        {
            // Pressing Ok leaves the room, so a kicked client does not stay in the unfinished AR
            // session.
            RequestPopupSettings warningPopupSettings = new RequestPopupSettings
            {
                Header = "Host left before AR session was finished",
                Message = "The host left before they finished setting up this space",
                MessageType = PopupManager.MessageType.warning,
                Buttons = new List<PopupButton>() { new PopupButton("Ok", CloseAndExitImmediately) }
            };
            MonoSingleton<PopupManager>.Instance.CallRequestPopup(warningPopupSettings);
        }

        private void SavedSuccessfullyPopup()
        {
            MonoSingleton<PopupManager>.Instance.CallFadePopup(new PopupSettings
            {
                Message = "Saved successfully",
                MessageType = PopupManager.MessageType.save
            });
        }

        private void ErrorPopup()
        {
            // The fade popup keeps no handle; ResetPopup here only closes an earlier error from
            // the other overload.
            ResetPopup(_errorPopup);
            MonoSingleton<PopupManager>.Instance.CallFadePopup(new PopupSettings
            {
                Message = "Something went wrong. Please try again.",
                MessageType = PopupManager.MessageType.error
            });
        }

        private void ErrorPopup(SynergyHttpError synergyHttpError, Action onOk)
        {
            ResetPopup(_errorPopup);
            // onOk runs only when the user presses Ok, so in the save path onDone(false) waits for
            // that press.
            _errorPopup = MonoSingleton<PopupManager>.Instance.CallRequestPopup(new RequestPopupSettings
            {
                Header = "Error",
                Message = synergyHttpError.ErrorText,
                MessageType = PopupManager.MessageType.error,
                Buttons = new List<PopupButton>() { new PopupButton("Ok", onOk) }
            });
        }

        private void SaveSpaceWithThumbnailAndPanorama(string spaceId,
            bool closeOnDone, Action<bool> onDone, List<string> additionalTags = null)
        {
            // With a scenario in progress, the scenario is saved first and the space save follows
            // whatever the scenario result was.
            if (_contentScenarioManager.ScenarioInProgress)
            {
                DoSaveScenario(success =>
                {
                    DoSaveSpaceWithThumbnailAndPanorama(spaceId, closeOnDone,
                         onDone, additionalTags);
                });
            }
            else
            {
                DoSaveSpaceWithThumbnailAndPanorama(spaceId, closeOnDone,
                onDone, additionalTags);
            }
        }

        private void DoSaveSpaceWithThumbnailAndPanorama(string spaceId,
            bool closeOnDone, Action<bool> onDone, List<string> additionalTags = null)
        {
            // Appends the success popup to the caller's delegate, so it runs after the caller's
            // handler; the combination is local, so the caller's own variable is unchanged.
            onDone += success =>
            {
                if (success)
                    SavedSuccessfullyPopup();
            };

            _progressPopup = MonoSingleton<PopupManager>.Instance.CallProgressSpinner("Saving space");

            // done and error both close the spinner first; an error shows the server text and
            // reports false only after Ok is pressed.
            Action done = () =>
            {
                _progressPopup.ClosePopup();
                onDone?.Invoke(true);
            };
            Action<SynergyHttpError> error = httpError =>
            {
                _progressPopup.ClosePopup();
                ErrorPopup(httpError, () => { onDone?.Invoke(false); });
            };

            TakeVRPanorama(() =>
            {
                // just reuploads space
                if (spaceId != null)
                {
                    // With an id the existing space is uploaded again under that id; the success
                    // argument is ignored and done always reports true.
                    _contentSpaceManager.SaveContentSpace(spaceId,
                        TakeThumbnail(),
                        GetPanoramaThumbnail(),
                        closeOnDone,
                        _ => done.Invoke(),
                        additionalTags: additionalTags,
                        onError: error);
                }
                // creates new space
                else
                {
                    // Without an id SaveContentSpace is called with no id, which creates a new
                    // space.
                    _contentSpaceManager.SaveContentSpace(TakeThumbnail(),
                        GetPanoramaThumbnail(),
                        closeOnDone,
                        _ => done.Invoke(),
                        additionalTags: additionalTags,
                        onError: error);
                }
            });
        }
    }
}
