/*
 * Listens for environment viewers in every content space. When one of them fails to load its
 * media, it disconnects from matchmaking and shows an error popup with a single Ok button. Awake
 * subscribes to the static creation and destruction events of content spaces. Each created space
 * is then watched for added viewers, and only viewers in the Environment category get the
 * media-error handler.
 */
using Common.CVI;
using System.Collections.Generic;
using Synergy.Modules.PopupSystem;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.ContentSystem.UI;
using BelvoTo.InternalBackend;
using BelvoTo.Utilities;
using BelvoTo.Multiplayer;

namespace BelvoTo.Synergy.Shared
{
    public class EnvironmentLoadFailedHandler : MonoBehaviour
    {
        private void Awake()
        {
            ContentSpace.OnCreated += ContentSpace_OnCreated;
            ContentSpace.OnDestroyed += ContentSpace_OnDestroyed;
        }
        /// <summary>
        /// The static events hold these handlers, so they are removed here. Otherwise the static
        /// events would keep this component referenced and keep invoking it after it is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            ContentSpace.OnCreated -= ContentSpace_OnCreated;
            ContentSpace.OnDestroyed -= ContentSpace_OnDestroyed;
        }

        private void ContentSpace_OnCreated(ContentSpace contentSpace)
        {
            contentSpace.OnContentViewerAdded += ContentSpace_OnContentViewerAdded;
        }
        /// <summary>
        /// Removing the handler when a space is destroyed mirrors the attach in
        /// ContentSpace_OnCreated, so a destroyed space keeps no reference to this handler.
        /// </summary>
        private void ContentSpace_OnDestroyed(ContentSpace contentSpace)
        {
            contentSpace.OnContentViewerAdded -= ContentSpace_OnContentViewerAdded;
        }

        private void ContentSpace_OnContentViewerAdded(IContentViewer iContentViewer, ViewerCategory viewerCategory)
        {
            // Viewers of any other category are ignored, so their load errors do not end the
            // session.
            if (viewerCategory == ViewerCategory.Environment)
            {
                iContentViewer.OnMediaLoadError += IContentViewer_OnMediaLoadError; ;
            }
        }

        private void IContentViewer_OnMediaLoadError(ContentSetup contentSetup, SynergyHttpError synergyHttpError, FileLoadError errorType)
        {
            // The session is dropped before the popup is requested, so the user is already
            // disconnected when the message appears. The error details passed in are not read.
            MatchMakerReference.Implementation.Disconnect();

            PopupManager msgBox = MonoSingleton<PopupManager>.Instance;

            RequestPopupSettings popup = new RequestPopupSettings
            {
                Header = "Environment error",
                Message = "Something went wrong while loading the environment. Please try again later.",
                MessageType = PopupManager.MessageType.error,
                Buttons = new List<PopupButton>
                {
                    {new PopupButton("Ok", null, StylableButton.ColorTheme.Bright)}
                },
            };
      
            msgBox.CallRequestPopup(popup);
        }
    }
}
