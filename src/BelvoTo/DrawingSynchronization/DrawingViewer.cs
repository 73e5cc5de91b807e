/*
 * Hosts a drawing inside a content viewer root and moves its data between the live DrawingState
 * and the content setups. Setup must run first: it adds a drawing-surface reference and a
 * DrawingState to the root, then asks the content loader for the content and passes the result to
 * LoadContent, destroying the viewer on any error. LoadContent picks between in-memory unsaved
 * bytes and a cached file by comparing revisions, then unpacks them into the DrawingState.
 * GetSpecificContentViewerSetup goes the other way, repacking the state into the first content
 * setup whenever its revision has moved on.
 */
using System;
using System.IO;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Utilities;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.InternalBackend;

namespace BelvoTo.DrawingSynchronization {
  public class DrawingViewer : MonoBehaviour, IViewer {
    [SerializeField]
    DisplayColorModifier _displayColorModifier;

    protected Transform _contentParent;
    protected SimpleViewerRoot _viewerRoot;

    /// <summary>
    /// Assumes a DrawingState exists under the root, which Setup adds.
    /// </summary>
    protected virtual long GetDataRevision() => _viewerRoot.GetComponentInChildren<DrawingState>().Revision;

    /// <summary>
    /// Always reports the content as shown, and assignments are ignored.
    /// </summary>
    public bool contentShown {
      get => true;
      set {
      }
    }

    public BoxCollider ContentCollider => null;
    public int Layer => gameObject.layer;

    public void DestroyViewer() {
      if (_viewerRoot == null || _viewerRoot.gameObject == null) {
        return;
      }
      Destroy(_viewerRoot.gameObject);
    }

    /// <summary>
    /// Both sizes are a fixed cube of 0.1 units per axis, whatever is drawn.
    /// </summary>
    public Vector3 GetBoundsSize() => Vector3.one * 0.1f;
    public Vector3 GetContentSize() => Vector3.one * 0.1f;

    public void UpdateViewerStates() { }

    public ContentViewerSetup GetSpecificContentViewerSetup() {
      var contentSetups = _viewerRoot.GetContentSetups();
      // Only the first content setup carries drawing data; an empty list throws here.
      var contentSetup = contentSetups[0];

      var revision = GetDataRevision();
      // For example, state revision 5 against unsaved revision 4 repacks the bytes and records 5,
      // while equal revisions reuse the stored bytes.
      if (revision != contentSetup.UnsavedRevision) {
        contentSetup.UnsavedBytes = PackData();
        contentSetup.UnsavedRevision = revision;
        Debug.Log("Setup updated to " + contentSetup.UnsavedRevision);
      }

      var contentViewerSetup = _viewerRoot.GetContentViewerSetup();
      // The fallback wraps the same list, so it includes the setup refreshed above.
      if (contentViewerSetup == null) {
        contentViewerSetup = new DrawingViewerSetup {
          ContentSetups = contentSetups,
        };
      }
      return contentViewerSetup;
    }

    public bool IsDrawable() => true;

    protected virtual byte[] PackData() {
      var drawingState = _viewerRoot.GetComponentInChildren<DrawingState>();
      if (drawingState == null) {
        // A null result leaves the setup's UnsavedBytes null.
        return null;
      }
      return drawingState.GetStateAsBytes();
    }

    void UnpackData(byte[] data) {
      // Passing true finds the DrawingState even while its object is inactive.
      _viewerRoot.GetComponentInChildren<DrawingState>(true).SetState(SavedDrawingState.Deserialize(data));
    }

    public bool Is3DViewer() => false;
    public virtual bool HasBackfacingBackground() => true;

    public void LoadContent(ContentSetup setup, Action contentLoadedSuccessfully, Action<SynergyHttpError> contentLoadError) {
      _viewerRoot.GarbageCollectOnDestroy = DrawingSystem.Instance.UseGarbageCollectorOnDestroy;

      var data = setup.UnsavedBytes;
      // An unsaved revision below the saved one means the in-memory bytes are stale, so the cached
      // file is read instead; for example, unsaved 3 and saved 7 read the file, while 7 and 7 use
      // UnsavedBytes.
      if (setup.UnsavedRevision < setup.SavedRevision) {
        var path = setup.CachePath;
        // With no cache path, the load counts as successful and the revisions are aligned without
        // touching the drawing.
        if (path == null) {
          contentLoadedSuccessfully?.Invoke();
          setup.UnsavedRevision = setup.SavedRevision;
          return;
        }
        if (!File.Exists(path)) {
          Debug.LogError("Could not read drawing data from " + path);
          contentLoadError?.Invoke(new SynergyHttpError(SynergyErrorStatus.CouldNotReadFile, "Could not read drawing data from " + path, true));
          return;
        }
        data = File.ReadAllBytes(path);
      }
      // Null data leaves the drawing as it is but still reports success.
      if (data != null) {
        UnpackData(data);
        setup.UnsavedRevision = setup.SavedRevision;
      }
      contentLoadedSuccessfully?.Invoke();
    }

    public void Setup(Transform contentParent, IContentViewer viewerRoot, ContentSetup contentSetup, out SynergyHttpError setupError) {
      _contentParent = contentParent;
      _viewerRoot = viewerRoot as SimpleViewerRoot;
      var drawingSurface = _viewerRoot.gameObject.AddComponent<ContentSystem.Drawing.DrawingSurfaceReference>();
      // The search starts at the root's parent, so the root itself is not found; a viewer nested
      // in another viewer draws on that viewer's projection surface.
      var parentViewer = _viewerRoot.transform.parent.GetComponentInParent<IContentViewer>();
      if (parentViewer != null) {
        var surfaceTransform = (parentViewer as ViewerRoot).UIRoot.transform;
        drawingSurface.surface = surfaceTransform.GetComponentInChildren<Utilities.Projection2DSurface>();
      } else {
        drawingSurface.surface = GetComponent<Utilities.DrawingSurface>();
      }
      drawingSurface.surface.DrawingOwner = _viewerRoot.transform;
      var drawingState = _viewerRoot.gameObject.AddComponent<DrawingState>();
      drawingState.displayColorModifier = _displayColorModifier;
      // Setup itself never fails; load errors arrive later through HandleContentError.
      setupError = null;

      ContentSpaceManager.Instance.Loader.GetContent(contentSetup, InternalBackend.OperationPriority.Low, (setup) => {
        LoadContent(setup, null, error => HandleContentError(contentSetup, error));
      }, (error) => {
        HandleContentError(contentSetup, error);
      }, ContentSpaceManager_OnProcessStarted);
    }

    void ContentSpaceManager_OnProcessStarted() {
      // Nothing yet
    }

    void HandleContentError(ContentSetup contentSetup, SynergyHttpError error) {
      // Any load error tears down the viewer, and the error details are not used.
      DestroyViewer();
    }

    public void ValidateAgainstEnvironment() { }
  }
}
