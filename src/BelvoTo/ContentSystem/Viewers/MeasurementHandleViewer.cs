/*
 * Shows one measurement handle as a small 3D viewer and links it to a second handle. Setup binds
 * the viewer to its ViewerRoot, adds the handle UI and subscribes to the root's ObjectManipulator.
 * LoadContent then reads the linked-handle ids and axis lock from the file's custom metadata, so
 * Setup has to run first. It then registers the handle with MeasurementLinkManager by file id.
 * EstablishLink creates one MeasurementLink prefab that both viewers reference and sets up each
 * side's MeasurementAngles against the other's root transform. Manipulation events toggle
 * IsInteracting and are forwarded to the angles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.MixedReality.Toolkit.UI;
using Synergy.SynergyAppState;
using UnityEngine;
using BelvoTo.ContentSystem.UI;
using BelvoTo.InternalBackend;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem.Viewers
{
    public class MeasurementHandleViewer : MonoBehaviour, IViewer
    {
        [Header("Handle")]
        [SerializeField] private GameObject _handle;
        [SerializeField] private GameObject _measurementLink;

        [Header("UI Prefabs")]
        [SerializeField] private GameObject _measurementUIOnHandle;

        [Header("Angles")]
        [SerializeField] private MeasurementAngles _measurementAngles;

        [Header("Settings")]
        [SerializeField] private bool _setActiveOnLoad = true;
        /// <summary>
        /// Backs contentShown.
        /// </summary>
        private bool _shouldShowContent = true;

        /// <summary>
        /// Set only on the viewer that calls EstablishLink; the receiving viewer gets the same link
        /// through AddLinkConnection but keeps this flag false.
        /// </summary>
        private bool _establishedALink;
        private MeasurementLink _activeLink;
        private ContentMeasurementHandleUI _measurementHandleUI;

        public bool contentShown
        {
            get => _shouldShowContent;
            set
            {
                _shouldShowContent = value;
                // The true argument includes inactive children, so a hidden renderer can be found
                // again and re-activated when the value goes back to true.
                foreach (Renderer rendererComponent in gameObject.GetComponentsInChildren<Renderer>(true))
                {
                    rendererComponent.gameObject.SetActive( value);
                }
                if (ContentCollider != null )
                    ContentCollider.enabled = value; 
            }
        }
        
        public bool HasBackfacingBackground() => false;

        /// <summary>
        /// A fixed 1 cm cube (0.01 on each axis), whatever the handle looks like.
        /// </summary>
        public Vector3 GetContentSize() => Vector3.one*0.01f;
        public Vector3 GetBoundsSize() => GetContentSize();

        public bool IsDrawable() => false ;

        public bool Is3DViewer() => true;
        
        public void ValidateAgainstEnvironment()
        {
            
        }

        public void UpdateViewerStates()
        {
            
        }
        
        public bool HasEstablishedLink()
        {
            return _establishedALink;
        }

        public MeasurementLink GetLink()
        {
            return _activeLink;
        }

        /// <summary>
        /// Precondition: a link must have been added first, because the link's GameObject is used
        /// with no null check.
        /// </summary>
        public void DestroyLink()
        {
            Destroy(_activeLink.gameObject);
        }

        public ContentViewerSetup GetSpecificContentViewerSetup()
        {
            return MeasurementViewerSetup;
        }

        /// <summary>
        /// Creates a MeasurementViewerSetup on the ViewerRoot the first time it is read; the
        /// as-cast yields null if the root already holds a setup of another type. It needs
        /// _viewerRoot, so it only works after Setup.
        /// </summary>
        private MeasurementViewerSetup MeasurementViewerSetup
        {
            get
            {
                if (_viewerRoot.ContentViewerSetup == null)
                {
                    _viewerRoot.ContentViewerSetup = new MeasurementViewerSetup();
                }
                return _viewerRoot.ContentViewerSetup as MeasurementViewerSetup;
            }
        }

        public void Setup(Transform contentParent, IContentViewer contentViewer, ContentSetup contentSetup, out SynergyHttpError setupError)
        {
            setupError = null;
            
            var viewerRoot = contentViewer as ViewerRoot;
            // On a wrong root type this logs and returns with setupError still null, so
            // _viewerRoot, the UI and the manipulator stay unset.
            if (viewerRoot == null)
            {
                Debug.LogError("'IContentViewer' instance must be of Type 'ViewerRoot'.");
                return;
            }
            _viewerRoot = viewerRoot;
            GameObject _MeasurementHandleUiObject = _viewerRoot.AddCustomContentUiObject(_measurementUIOnHandle);
            _measurementHandleUI = _MeasurementHandleUiObject.GetComponent<ContentMeasurementHandleUI>();
            
            // The ObjectManipulator is taken from the ViewerRoot's GameObject; DestroyViewer
            // removes these same listeners.
            _objectManipulator = _viewerRoot.GetComponent<ObjectManipulator>();
            _objectManipulator.OnManipulationStarted.AddListener(OnManipulationStarted);
            _objectManipulator.OnManipulationEnded.AddListener(OnManipulationEnded);
        }

        /// <summary>
        /// Example: angle 45 writes the values and hides the instructions. Angle 0 or 90, the
        /// default alignments, leave the instructions in place.
        /// </summary>
        public void WriteDegreesToHandle(float angle, float cm, string displayText)
        {
            if (_measurementAngles != null)
            {
                _measurementAngles.WriteAngles(angle, cm, displayText);
            }
            
            //Remove instructions if angle is not default(angle to world or object normal)
            if (angle != 90f && angle !=0f)
            {
                HideFirstTimeInstrctions();
            }
        }
        
        /// <summary>
        /// Content is ready at once: neither callback is invoked here.
        /// </summary>
        public void LoadContent(ContentSetup setup, Action contentLoadedSuccessfully, Action<SynergyHttpError> contentLoadError)
        {
            ContentReady(setup);
        }

        private void ContentReady(ContentSetup contentSetup)
        {
            string handleCustomData = contentSetup.File.customMetaData;
            MeasurementLinks handleCustomMetaData;

            // Without metadata an empty link list is used, so nothing gets linked and AxisLock
            // keeps its default value.
            if (handleCustomData == null)
            {
                handleCustomMetaData = new MeasurementLinks();
                handleCustomMetaData.LinkedMeasurementHandles = new List<string>();
            }
            else
            {
                handleCustomMetaData = JsonHelper.FromJson<MeasurementLinks>(handleCustomData);
            }

            _linkHandleId = contentSetup.File.id;
            // Only the first linked id is used; an empty list gives null, which is passed on as
            // the id to link to.
            string idToLinkTo = handleCustomMetaData.LinkedMeasurementHandles.Count > 0
                ? handleCustomMetaData.LinkedMeasurementHandles.First()
                : null;

            AxisLockMode = handleCustomMetaData.AxisLock;
            // The stored DisplayInstructions flag decides whether instructions appear; the second
            // argument is true unless the lock is Vertical.
            _measurementHandleUI.ShowInstructionsOnFirstSpawn(MeasurementViewerSetup.DisplayInstructions,AxisLockMode != MeasurementAxisLock.Vertical);
            // The manager receives this handle's own file id and the id it should pair with.
            MonoSingleton<MeasurementLinkManager>.Instance.RegisterViewerOnReady(this, _linkHandleId, idToLinkTo);
        }

        public void EstablishLink(MeasurementHandleViewer linkRecieveViewer)
        {
            // Guards against a second link from this side; a later call does nothing.
            if (_establishedALink == false)
            {
                MeasurementLink link = Instantiate(_measurementLink).GetComponent<MeasurementLink>();
                // The link is built from this root, the partner's root and this viewer's axis
                // lock.
                link.Setup(_viewerRoot, linkRecieveViewer.ViewerRoot, AxisLockMode);
                
                AddLinkConnection(link);
                linkRecieveViewer.AddLinkConnection(link);

                _establishedALink = true;
                
                // Each side measures toward the other, so both angle displays use the same pair of
                // transforms.
                SetupMeasurementAngles(linkRecieveViewer.ViewerRoot.transform);
                linkRecieveViewer.SetupMeasurementAngles(ViewerRoot.transform);
            }
        }

        public void SetupMeasurementAngles(Transform otherViewerRoot)
        {
            _measurementAngles.Setup(ViewerRoot.transform,otherViewerRoot,AxisLockMode);
        }
    
        private void AddLinkConnection(MeasurementLink link)
        {
            _activeLink = link;
        }

        public void DestroyViewer()
        {
            
            // Nothing is unsubscribed while the platform is quitting.
            if (PlatformState.IsQuitting)
                return;
            _objectManipulator.OnManipulationStarted.RemoveListener(OnManipulationStarted);
            _objectManipulator.OnManipulationEnded.RemoveListener(OnManipulationEnded);
            MonoSingleton<MeasurementLinkManager>.Instance.DestroyViewer(_linkHandleId);


            // SafeInstance is checked because the ContentSpaceManager may already be gone at
            // teardown.
            if (MonoSingleton<ContentSpaceManager>.SafeInstance != null)
            {
                MonoSingleton<ContentSpaceManager>.SafeInstance.UnregisterModelLoading(this);
            }
        }

        /// <summary>
        /// The flag is also persisted as false, so the next ShowInstructionsOnFirstSpawn call gets
        /// false from the setup.
        /// </summary>
        public void HideFirstTimeInstrctions()
        {
            _measurementHandleUI.HideInstructions();
            MeasurementViewerSetup.DisplayInstructions = false;
        }
        
        public int Layer { get; }

        public BoxCollider ContentCollider { get; private set; }
        public ViewerRoot ViewerRoot => _viewerRoot;
        private ViewerRoot _viewerRoot;
        private ObjectManipulator _objectManipulator;
        private string _linkHandleId;
        private bool firstSpawn;

        /// <summary>
        /// True only between a manipulation start and its end event.
        /// </summary>
        public bool IsInteracting = false;
        public MeasurementAxisLock AxisLockMode;
        void OnManipulationStarted(ManipulationEventData arg0)
        {
            IsInteracting = true;
            _measurementAngles.OnManipulationStarted();
        }

        void OnManipulationEnded(ManipulationEventData arg0)
        {
            IsInteracting = false;
            _measurementAngles.OnManipulationEnded();
        }
    }
}
