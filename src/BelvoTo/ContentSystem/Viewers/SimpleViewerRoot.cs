/*
 * Hosts a single content viewer. On Initialize it picks a 3D or 2D drawing material depending on
 * whether another ViewerRoot sits above it, notifies OnInfoFileAdded listeners, spawns a viewer
 * for the content type and sets it up. Other members show, hide or deactivate its direct children
 * and their renderers. On destruction it hands its space sub-file to the current content space,
 * raises OnDestroyed and may trigger a garbage collect.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using BelvoTo.ContentSystem.Drawing;
using BelvoTo.DrawingSystem;
using BelvoTo.InternalBackend;
using BelvoTo.Utilities;
using VeltaRio;
using Synergy.StateManager;

namespace BelvoTo.ContentSystem.Viewers
{
    public class SimpleViewerRoot : CommonViewerRoot, IContentViewer, IPointerEnterHandler, IPointerExitHandler
    {
        public Material DrawingMaterial { get; private set; }
        public FormattedDisplayState FormattedDisplayState { get; set; }

        public bool GarbageCollectOnDestroy { get; set; } = true;

        public event Action<IContentViewer> OnDestroyed;
        public event Action<ContentType> OnMediaContentLoaded;
        public event Action<ContentSetup, SynergyHttpError, BelvoTo.ContentSystem.UI.FileLoadError> OnMediaLoadError;

        protected override void Awake()
        {
            base.Awake();

            // A state assigned before Awake is kept; otherwise a fresh one is created and
            // published as false.
            if (FormattedDisplayState == null)
            {
                FormattedDisplayState = new FormattedDisplayState();
                FormattedDisplayState.Publish(false);
            }
        }

        private void OnDestroy()
        {
            // SafeInstance is checked first, so nothing is registered when there is no manager, no
            // current space or no setup.
            if (ContentSpaceManager.SafeInstance?.CurrentContentSpace != null && _contentSetup != null)
            {
                BackendFileInfo infoFile = _contentSetup.GetSpaceSubFile();
                if (infoFile != null)
                {
                    ContentSpaceManager.Instance.CurrentContentSpace.RegisterOrphanFile(infoFile);
                }
            }

            // Handlers are dropped before OnDestroyed is raised, so no later invoke reaches
            // listeners of this destroyed viewer.
            OnInfoFileAdded = null;
            OnDestroyed?.Invoke(this);

            // Defaults to true, so each destroyed viewer triggers a collection unless the flag is
            // cleared beforehand.
            if (GarbageCollectOnDestroy)
            {
                ContentSystemManager.DoGarbageCollect();
            }
        }

        public ContentType GetContentType()
        {
            return _contentSetup.ContentType;
        }

        public override void Initialize(ContentViewerSetup contentViewerSetup, ContentViewerSpawner spawner, ContentSpace contentSpace)
        {
            base.Initialize(contentViewerSetup, spawner, contentSpace);

            // sendEvent is true only when an active content space exists, and it is passed on to
            // OnInfoFileAdded listeners.
            LoadContent(contentViewerSetup, ContentSpaceManager.Instance.ActiveContentSpace != null);
        }

        private void LoadContent(ContentViewerSetup viewerSetup, bool sendEvent)
        {
            // Only the first setup is used; an empty ContentSetups list throws here.
            ContentSetup contentSetup = viewerSetup.ContentSetups[0];

            // The search starts at the parent, so a parent transform is required. With no
            // ViewerRoot above, the viewer gets the 3D material; a nested one gets the 2D
            // material.
            if (transform.parent.GetComponentInParent<ViewerRoot>() == null)
            {
                DrawingMaterial = DrawingCollection.DrawingMaterial3D;
            }
            else
            {
                DrawingMaterial = DrawingCollection.DrawingMaterial2D;
            }

            OnInfoFileAdded?.Invoke(viewerSetup, sendEvent);
            // The viewer is spawned under _contentParent for the content type, then set up with
            // this root and the first setup.
            Viewer = _spawner.AddContentViewer(_contentParent, _contentSetup.ContentType);

            Viewer.Setup(_contentParent, this, contentSetup, out var error);
        }

        private void ContentSpaceManager_OnProcessStarted()
        {
        }

        private void HandleContentError(ContentSetup contentSetup, SynergyHttpError error)
        {
            Debug.LogError(error);
        }
        private void ContentReady(ContentSetup obj)
        {
            Viewer.LoadContent(_contentSetup, () => 
            {
            }, 
            (error) => 
            {
            });
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
        }

        public void OnPointerExit(PointerEventData eventData)
        {
        }

        public List<Renderer> GetRenderers()
        {
            List<Renderer> renderers = new List<Renderer>();
            // Renderers come from each direct child's hierarchy. GetComponentsInChildren skips
            // inactive objects, so after TurnOffContentAndColliders() without kept colliders the
            // list is empty.
            foreach (Transform t in transform)
            {
                renderers.AddRange(t.gameObject.GetComponentsInChildren<Renderer>());
            }
            return renderers;
        }

        public void SetEnvironmentActiveState(bool active)
        {
            foreach (Transform t in transform)
            {
                t.gameObject.SetActive(active);
            }
        }

        public void TurnOnContentAndColliders()
        {
            foreach (Transform t in transform)
            {
                // Every renderer under each child is re-enabled, matching those disabled when
                // colliders were kept.
                Renderer[] renderers = t.gameObject.GetComponentsInChildren<Renderer>();
                for (int i = 0; i < renderers.Length; ++i)
                {
                    renderers[i].enabled = true;
                }

                t.gameObject.SetActive(true);
            }
        }

        public void TurnOffContentAndColliders(bool keepCollidersEnabled = false)
        {
            foreach (Transform t in transform)
            {
                // With keepCollidersEnabled the children stay active and only their renderers are
                // disabled, so colliders keep working while nothing is drawn; otherwise each
                // direct child is deactivated.
                if (keepCollidersEnabled)
                {
                    Renderer[] renderers = t.gameObject.GetComponentsInChildren<Renderer>();
                    for (int i = 0; i < renderers.Length; ++i)
                    {
                        renderers[i].enabled = false;
                    }
                }
                else
                {
                    t.gameObject.SetActive(false);
                }
            }
        }

        public void LockViewer(bool lockState)
        {
            Debug.LogError(name + ": Somebody is trying to lock me, but i do not have lock functionality since im a SimpleViewerRoot.cs implementation");
        }

        public override void ShowContent(bool show)
        {
            base.ShowContent(show);

            // After the base call, MeshRenderers under every active DrawingObject in the hierarchy
            // follow the same show flag.
            DrawingObject[] drawings = gameObject.GetComponentsInChildren<DrawingObject>();

            foreach (DrawingObject d in drawings)
            {
                MeshRenderer[] meshdrawings = d.GetComponentsInChildren<MeshRenderer>();
                foreach (MeshRenderer m in meshdrawings)
                {
                    m.enabled = show;
                }
            }
        }

        public bool Is3DDrawing()
        {
            // True only for ContentType.Drawing; every other content type returns false.
            return _contentSetup.ContentType == ContentType.Drawing;
        }

        public Transform GetTransform()
        {
            return transform;
        }
    }
}
