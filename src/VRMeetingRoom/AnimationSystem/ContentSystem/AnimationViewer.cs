/*
 * Content viewer that holds an AnimationFile with one or more AnimationData entries and drives an
 * AnimationPlayer with the active one. Setup wires the player to the enclosing ViewerRoot and asks
 * the content loader for stored data. LoadContent reads that data from the setup's unsaved bytes
 * or its cached file, and UnpackData turns it back into the file. SetAnimationData and
 * RemoveAnimationData edit the file and reselect the active entry, which SetActiveAnimation passes
 * to the player. For saving, GetSpecificContentViewerSetup repacks the file into JSON bytes when
 * its revision differs from the setup's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.InternalBackend;
using BelvoTo.UnityUtil;
using VRMeetingRoom.AnimationSystem.Serialization;
using BelvoTo.Utilities;
using Newtonsoft.Json;
using System.Text;

namespace VRMeetingRoom.AnimationSystem.ContentSystem
{
    /// <summary>
    /// Synergy content viewer that loads and stores a single animation file.
    /// </summary>
    public class AnimationViewer : MonoBehaviour, IViewer
    {
        /// <summary>
        /// Always reported as shown; assignments are ignored.
        /// </summary>
        public bool contentShown { get => true; set { } }
        public BoxCollider ContentCollider => null;

        public int Layer => gameObject.layer;

        protected Transform _contentParent;
        protected SimpleViewerRoot _viewerRoot;

        /// <summary>
        /// Null until SetAnimationData or UnpackData creates it; the getters below assume it
        /// exists.
        /// </summary>
        private AnimationFile _currentAnimationFile;
        /// <summary>
        /// Index into the file's Animations of the entry the player was last given.
        /// </summary>
        private int _currentAnimationIndex;

        /// <summary>
        /// Found in Setup, so selecting an animation needs Setup to have run.
        /// </summary>
        private AnimationPlayer _playerReference;

        /// <returns>An <see cref="AnimationPlayer"/> that can be used to control playback of the animations played.</returns>
        public AnimationPlayer GetPlayer()
        {
            return _playerReference;
        }

        /// <returns>An array of all <see cref="AnimationData"/> entries that has been attached to this animation viewer via 
        /// <see cref="SetAnimationData"/>.</returns>
        public AnimationData[] GetAnimationData()
        {
            return _currentAnimationFile.Animations;
        }

        /// <returns>The current <see cref="AnimationData"/> entry that is played via the animation player.</returns>
        public AnimationData GetActiveAnimationData()
        {
            return _currentAnimationFile.Animations[_currentAnimationIndex];
        }

        /// <returns>The index of the current <see cref="AnimationData"/> that is played via the animaiton player. To be used
        /// with <see cref="SetActiveAnimation"/>.</returns>
        public int GetActiveAnimationIndex()
        {
            return _currentAnimationIndex;
        }

        /// <summary>
        /// Sets a new active <see cref="AnimationData"/> that should be played. Must contain a valid index as obtained from
        /// <see cref="GetActiveAnimationIndex"/>
        /// </summary>
        public void SetActiveAnimation(int animationIndex)
        {
            // Out-of-range indices are logged and ignored, leaving the selection and the player
            // untouched. A valid index goes to the file and the player, whose SetAnimationData
            // resets playback and restarts it only if the entry has auto-play enabled.
            if (animationIndex < 0 || animationIndex >= _currentAnimationFile.Animations.Length)
            {
                Debug.LogError(string.Format("AnimationViewer: Could't set active animation to invalid index '{0}'",
                    animationIndex), this);
                return;
            }

            _currentAnimationFile.SetActiveIndex(animationIndex);
            _currentAnimationIndex = animationIndex;

            _playerReference.SetAnimationData(_currentAnimationFile.Animations[_currentAnimationIndex]);
        }

        /// <summary>
        /// Attaches a new <see cref="AnimationData"/> to the viewer or modifies one that is already present, if its
        /// <see cref="AnimationData.AnimationId"/> matches.
        /// </summary>
        public void SetAnimationData(AnimationData animationData)
        {
            // The first entry creates the file and becomes index 0.
            if(_currentAnimationFile == null)
            {
                _currentAnimationFile = AnimationFile.CreateNew(new AnimationData[] { animationData });
                SetActiveAnimation(0);
                return;
            }

            // Entries are matched by AnimationId. Example: with ids A and B stored, data with id C
            // is appended and index 2 is activated, while new data with id B updates it and index
            // 1 is activated.
            int index = Array.FindIndex(_currentAnimationFile.Animations, a => a.AnimationId == animationData.AnimationId);

            if(index < 0)
            {
                _currentAnimationFile.AddAnimation(animationData);
                SetActiveAnimation(_currentAnimationFile.Animations.Length - 1);
            }
            else
            {
                _currentAnimationFile.UpdateAnimation(animationData);
                SetActiveAnimation(index);
            }
        }

        /// <param name="animationData">Must match one of the animations attached to this viewer with 
        /// <see cref="SetAnimationData"/>. It will be removed from the viewer.</param>
        public void RemoveAnimationData(AnimationData animationData)
        {
            if(_currentAnimationFile == null)
            {
                return;
            }
            
            // Unknown ids are ignored. After a removal the first remaining entry becomes active;
            // when none remain, the player keeps the data it had.
            if(_currentAnimationFile.Animations.Any(af => af.AnimationId == animationData.AnimationId))
            {
                _currentAnimationFile.RemoveAnimation(animationData);

                if(_currentAnimationFile.Animations.Length != 0)
                {
                    SetActiveAnimation(0);
                }
            }
        }

        public void DestroyViewer()
        {
        }

        public Vector3 GetBoundsSize()
        {
            // Fixed size of 0.1 units on each axis, independent of the animated object.
            return Vector3.one * 0.1f;
        }

        public Vector3 GetContentSize()
        {
            return Vector3.one * 0.1f;
        }

        public void UpdateViewerStates()
        {
        }
        
        public ContentViewerSetup GetSpecificContentViewerSetup()
        {
            // Only the first content setup is used. Repacking happens only on a revision change:
            // with file revision 5 and setup revision 4 the bytes are rebuilt and the setup moves
            // to 5, and on the next call nothing is serialized.
            List<ContentSetup> setups = _viewerRoot.GetContentSetups();
            
            ContentSetup setup = setups[0];

            long dataRevision = GetDataRevision();

            Debug.Log($"AnimationViewer: dataRev  \'{dataRevision}\', setupRev \'{setup.UnsavedRevision}\'", this);

            if(dataRevision != setup.UnsavedRevision)
            {
                setup.UnsavedBytes = PackData();
                setup.UnsavedRevision = dataRevision;
                Debug.Log($"AnimationViewer: Setup updated to  \'{setup.UnsavedRevision}\'", this);
            }

            ContentViewerSetup viewerSetup = _viewerRoot.GetContentViewerSetup();
            // When the root has no setup, a new AnimationViewerSetup carrying the same content
            // setups is returned instead.
            if(viewerSetup == null)
            {
                ContentViewerSetup newViewerSetup = new AnimationViewerSetup();
                newViewerSetup.ContentSetups = setups;
                viewerSetup = newViewerSetup;
            }

            return viewerSetup;
        }

        public bool Is3DViewer() { return false; }

        public void LoadContent(ContentSetup setup, Action contentLoadedSuccessfully, Action<SynergyHttpError> contentLoadError)
        {
            Debug.Log("AnimationViewer: Loading content...", this);

            byte[] data = setup.UnsavedBytes;

            // Loading starts from the unsaved bytes; when the saved revision is newer, for example
            // unsaved 3 and saved 5, the cached file at CachePath is read instead.
            if (setup.UnsavedRevision < setup.SavedRevision)
            {

                Debug.Log($"AnimationViewer - LoadContent: Saved revision {setup.SavedRevision} newer than unsaved {setup.UnsavedRevision}", this);

                string path = setup.CachePath;
                // Without a cache path nothing is loaded, yet success is reported and the
                // revisions are marked as in step.
                if (path == null)
                {
                    Debug.Log("AnimationViewer - LoadContent: File path is null");

                    contentLoadedSuccessfully?.Invoke();

                    setup.UnsavedRevision = setup.SavedRevision;

                    return;
                }

                // A missing cache file reports NotFound through contentLoadError and skips the
                // success callback.
                if (!File.Exists(path))
                {
                    Debug.LogError("AnimationViewer - LoadContent: Animation data could not be read from file \'" + path + "\'");
                    contentLoadError?.Invoke(new SynergyHttpError(SynergyErrorStatus.NotFound, $"Could not read animation data from {path}", true));
                    return;
                }

                data = File.ReadAllBytes(path);
            }

            // Null data leaves the current file unchanged but still counts as success. After
            // unpacking, the unsaved revision is raised to the saved one, and the stored active
            // entry is sent to the player if its index is in range.
            if (data != null)
            {
                Debug.Log("AnimationViewer - LoadContent: Unpacking data");

                UnpackData(data);

                setup.UnsavedRevision = setup.SavedRevision;

                if (_currentAnimationIndex >= 0 && _currentAnimationIndex < _currentAnimationFile.Animations.Length)
                {
                    _playerReference.SetAnimationData(_currentAnimationFile.Animations[_currentAnimationIndex]);
                }
            }

            contentLoadedSuccessfully?.Invoke();
        }

        /// <summary>
        /// setupError is always null here; load errors arrive later through the loader callbacks
        /// and are only logged by HandleContentError.
        /// </summary>
        public void Setup(Transform contentParent, IContentViewer viewerRoot, ContentSetup contentSetup,
            out SynergyHttpError setupError)
        {
            _contentParent = contentParent;

            _viewerRoot = viewerRoot as SimpleViewerRoot;

            _playerReference = GetComponentInChildren<AnimationPlayer>(true); // a space loads hidden
            // The player moves the enclosing ViewerRoot, found upward from contentParent, rather
            // than contentParent itself.
            _playerReference.SetAnimatedObject(contentParent.GetComponentInParent<ViewerRoot>(true).gameObject);

            setupError = null;

            // LoadContent gets no success callback here, so completion is not reported further.
            ContentSpaceManager.Instance.Loader.GetContent(contentSetup,
                OperationPriority.Medium,
                setup =>
                {
                    LoadContent(setup, null, error =>
                    {
                        HandleContentError(contentSetup, error);
                    });
                },
                error =>
                {
                    HandleContentError(contentSetup, error);
                },
                HandleContentLoadingStarted);
        }

        public void ValidateAgainstEnvironment()
        {
        }

        private long GetDataRevision()
        {
            // A missing file counts as revision 0.
            return _currentAnimationFile?.Revision ?? default(long);
        }

        private byte[] PackData()
        {
            if(_currentAnimationFile == null)
            {
                return null;
            }

            // TypeNameHandling.Auto writes type names where a runtime type differs from the
            // declared one, so derived types survive the round trip; null values are kept.
            string animationDataSerialized = JsonHelper.ToJson(
                _currentAnimationFile,
                makePrettyInvalid: false,
                typeNameHandling: TypeNameHandling.Auto,
                nullValueHandling: NullValueHandling.Include);

            return Encoding.UTF8.GetBytes(animationDataSerialized);
        }

        /// <summary>
        /// Reverses PackData: the bytes are decoded as UTF-8 and deserialized into a new file, then
        /// the active index stored in that file is restored.
        /// </summary>
        private void UnpackData(Byte[] data)
        {
            string serializedAnimationData = Encoding.UTF8.GetString(data);

            Debug.Log($"AnimationViewer - UnpackData: AnimationFile data length is {data.Length}");

            _currentAnimationFile = JsonHelper.FromJson<AnimationFile>(serializedAnimationData, null);

            _currentAnimationIndex = _currentAnimationFile.ActiveAnimationIndex;
        }

        private void HandleContentLoadingStarted()
        {
            Debug.Log("AnimationViewer: Started loading the animation", this);
        }

        private void HandleContentError(ContentSetup contentSetup, SynergyHttpError error)
        {
            Debug.LogError($"AnimationViewer: Error on Setup - {error}", this);
        }
        
        public bool HasBackfacingBackground() => false;
    
        public bool IsDrawable() => false;
    }
}
