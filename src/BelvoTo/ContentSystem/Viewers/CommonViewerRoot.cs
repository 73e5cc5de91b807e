/*
 * Holds what both viewer root kinds keep about one piece of content: the ContentViewerSetup it was
 * initialized with, its first ContentSetup, the spawned IViewer, and flags for shown, deleted,
 * environment and scenario step. Initialize copies these from the setup, and
 * GenerateSetupBasedOnInputFields writes the live state back, transform and nested viewers
 * included, into the setup that is saved. Title and id changes go into the held setup at once;
 * ShowContent and DestroyViewer pass state changes on to the viewer and the spawner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// What ViewerRoot and SimpleViewerRoot share: the setup they were initialized with, the
    /// spawned viewer, id, title, scenario step and shown/deleted state, and turning that state
    /// back into a setup for saving.
    /// </summary>
    public abstract class CommonViewerRoot : MonoBehaviour
    {
        /// <summary>
        /// Created in Awake when left empty, so after Awake subclasses can parent content under it.
        /// </summary>
        [SerializeField] protected Transform _contentParent;

        /// <summary>
        /// The first of the setup's ContentSetups, or null when that list is empty.
        /// </summary>
        protected ContentSetup _contentSetup;
        protected ContentViewerSetup _contentViewerSetup;
        protected ContentSpace _contentSpace;
        protected ContentViewerSpawner _spawner;

        /// <summary>
        /// Can be set before Initialize through UniqueID; Initialize then keeps it instead of the
        /// setup's id.
        /// </summary>
        private string _uniqueId;
        private string _currentTitle;

        public IViewer Viewer { get; protected set; }
        public bool IsEnvironmentViewer { get; private set; }
        public bool IsEnvironmentLocked { get; protected set; }
        public bool MediaReady { get; protected set; }
        public bool MarkedDeleted { get; private set; }
        /// <summary>
        /// Starts true: a root counts as shown until ShowContent(false).
        /// </summary>
        public bool ContentShown { get; private set; } = true;
        public bool IsScenarioStep { get; set; }
        public int ScenarioIndex { get; set; }
        public List<byte[]> Drawings { get; set; }
        public string CurrentTitle => _currentTitle;

        public Action<ContentViewerSetup, bool> OnInfoFileAdded { get; set; }

        public event Action<bool> OnContentShow;
        public event Action<string, bool> OnTitleChanged;

        /// <summary>
        /// Set before Initialize, the id is written into the setup there; otherwise the setup's
        /// id is taken.
        /// </summary>
        public string UniqueID
        {
            get => _uniqueId;
            set
            {
                _uniqueId = value;
                if (_contentViewerSetup != null)
                {
                    _contentViewerSetup.UniqueId = value;
                }
            }
        }

        protected virtual void Awake()
        {
            if (_contentParent == null)
            {
                _contentParent = new GameObject("Content").transform;
                _contentParent.SetParent(transform, false);
            }
        }

        public virtual void Initialize(ContentViewerSetup contentViewerSetup, ContentViewerSpawner spawner, ContentSpace contentSpace)
        {
            _contentViewerSetup = contentViewerSetup;
            _spawner = spawner;
            _contentSpace = contentSpace;
            // ContentSetups must not be null here; an empty list gives a null _contentSetup.
            _contentSetup = contentViewerSetup.ContentSetups.FirstOrDefault();

            IsEnvironmentViewer = contentViewerSetup.EnvironmentViewer;
            IsScenarioStep = contentViewerSetup.ScenarioStep;
            ScenarioIndex = contentViewerSetup.ScenarioIndex;

            // Example: a root given id "a" before Initialize, with a setup holding "b", keeps "a"
            // and writes it into the setup.
            if (string.IsNullOrEmpty(_uniqueId))
            {
                _uniqueId = contentViewerSetup.UniqueId;
            }
            else
            {
                contentViewerSetup.UniqueId = _uniqueId;
            }

            // A non-empty setup title wins; otherwise the first content's display title, or null
            // when there is no content setup.
            _currentTitle = string.IsNullOrEmpty(contentViewerSetup.Title) ? _contentSetup?.GetDisplayTitle() : contentViewerSetup.Title;
        }

        public void SetCurrentTitle(string title, bool send)
        {
            _currentTitle = title;
            if (_contentViewerSetup != null)
            {
                _contentViewerSetup.Title = title;
            }

            OnTitleChanged?.Invoke(title, send);
        }

        public ContentViewerSetup GetContentViewerSetup()
        {
            return _contentViewerSetup;
        }

        public List<ContentSetup> GetContentSetups()
        {
            return _contentViewerSetup?.ContentSetups;
        }

        /// <summary>
        /// Brings the setup up to date with the viewer's state, its transform relative to its
        /// parent and the viewers nested under it. Null before Initialize.
        /// </summary>
        public virtual ContentViewerSetup GenerateSetupBasedOnInputFields()
        {
            if (_contentViewerSetup == null)
            {
                return null;
            }

            // A viewer may hand back a new setup of its own type: it gets the common part (content,
            // title, toggles...) from the setup the root holds.
            var specificSetup = Viewer?.GetSpecificContentViewerSetup();
            if (specificSetup != null && specificSetup != _contentViewerSetup)
            {
                // Copies every public instance field that ContentViewerSetup declares or inherits,
                // so the common fields come from the held setup while fields only the subclass
                // declares keep the viewer's values; properties are not copied.
                foreach (var field in typeof(ContentViewerSetup).GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    field.SetValue(specificSetup, field.GetValue(_contentViewerSetup));
                }

                // Replaced so later UniqueID and title writes land on the new setup.
                _contentViewerSetup = specificSetup;
            }

            _contentViewerSetup.UniqueId = _uniqueId;
            // Local values, so the saved transform is relative to the parent.
            _contentViewerSetup.Position = transform.localPosition;
            _contentViewerSetup.Rotation = transform.localEulerAngles;
            _contentViewerSetup.Scale = transform.localScale;
            _contentViewerSetup.EnvironmentViewer = IsEnvironmentViewer;
            _contentViewerSetup.ScenarioStep = IsScenarioStep;
            _contentViewerSetup.ScenarioIndex = ScenarioIndex;
            _contentViewerSetup.Drawings = Drawings;

            var childSetups = new List<ContentViewerSetup>();
            // Rebuilt on every call, so removed or deleted children drop out of the saved list.
            CollectChildSetups(transform, childSetups);
            _contentViewerSetup.ChildViewerSetups = childSetups;

            return _contentViewerSetup;
        }

        private static void CollectChildSetups(Transform parent, List<ContentViewerSetup> childSetups)
        {
            foreach (Transform child in parent)
            {
                // Objects without an IContentViewer are searched through; a viewer child is not,
                // because its own GenerateSetupBasedOnInputFields collects the viewers nested
                // under it.
                var childViewer = child.GetComponent<IContentViewer>();
                if (childViewer == null)
                {
                    CollectChildSetups(child, childSetups);
                    continue;
                }

                // Deleted children, and children that return no setup, are left out.
                var childSetup = childViewer.MarkedDeleted ? null : childViewer.GenerateSetupBasedOnInputFields();
                if (childSetup != null)
                {
                    childSetups.Add(childSetup);
                }
            }
        }

        public virtual void ShowContent(bool show)
        {
            ContentShown = show;
            if (Viewer != null)
            {
                Viewer.contentShown = show;
            }

            // The UI hook runs before listeners hear of the change.
            RefreshUIShown();
            OnContentShow?.Invoke(show);
        }

        protected virtual void RefreshUIShown()
        {
        }

        public void ValidateAgainstEnvironment()
        {
            Viewer?.ValidateAgainstEnvironment();
        }

        public void DestroyViewer(bool localOnly)
        {
            // Marked deleted first, so setups gathered while the object is being destroyed leave
            // it out.
            RemoveFromContentManagement();
            Viewer?.DestroyViewer();

            // Without a spawner, as before Initialize, the object is destroyed locally even when
            // localOnly is false.
            if (localOnly || _spawner == null)
            {
                Destroy(gameObject);
            }
            else
            {
                _spawner.NetworkDestroyContentViewer(gameObject);
            }
        }

        /// <summary>
        /// A viewer marked deleted is left out of saved setups and space lookups.
        /// </summary>
        public void RemoveFromContentManagement()
        {
            MarkedDeleted = true;
        }
    }
}
