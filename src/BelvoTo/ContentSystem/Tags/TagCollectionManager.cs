/*
 * Holds every known tag as a TagContainer and tracks which collection each one is in. Tags are
 * fetched through the storage manager when the ContentSystemManager reports its settings are
 * ready. State goes from NotInitialized to FetchingTags, then to Success, or to Failed after three
 * failed requests. Each container reports moves through OnTagStateChanged, which raises removed
 * and added events. The manager's own handlers keep per-collection counts and the IncludedTags and
 * ExcludedTags lists in step. Excluded tags, and optionally included ones, are saved to
 * PlayerPrefs as JSON on pause and quit, and read back on Initialize and after each fetch.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.InternalBackend;

namespace BelvoTo.ContentSystem.Tags
{
    public class TagCollectionManager
    {
        /// <summary>
        /// On subscribe, the handler is first called once for each collection with its current
        /// count.
        /// </summary>
        public event TagCollectionCountChangedHandler TagCollectionCountChanged
        {
            add
            {
                foreach(var t in _countLookup)
                {
                    value(t.Key, t.Value);
                }
                _tagCollectionCountChanged += value;
            }
            remove
            {
                _tagCollectionCountChanged -= value;
            }
        }
        private event TagCollectionCountChangedHandler _tagCollectionCountChanged;
        /// <summary>
        /// On subscribe, the handler is called at once with the current state.
        /// </summary>
        public event TagManagerStateChangedHandler StateChanged
        {
            add
            {
                value(_currentState);
                _stateChanged += value;
            }
            remove
            {
                _stateChanged -= value;
            }
        }
        private event TagManagerStateChangedHandler _stateChanged;
        /// <summary>
        /// Excludes that are set in build in, both sides
        /// </summary>
        private readonly List<string> _backendExcludeList = new List<string>();
        private readonly List<string> _buildInExcludeList = new List<string>();
        public event TagCollectionChangedHandler TagRemovedFromCollection;
        /// <summary>
        /// On subscribe, the handler is first called for every existing container with its current
        /// collection, Available included.
        /// </summary>
        public event TagCollectionChangedHandler TagAddedToCollection
        {
            add
            {
                foreach (var t in _containers)
                {
                    value(t.Collection, t);
                }
                _tagAddedToCollection += value;
            }
            remove
            {
                _tagAddedToCollection -= value;
            }
        }
        private event TagCollectionChangedHandler _tagAddedToCollection;
        /// <summary>
        /// Calls a new subscriber at once only if tags have already been fetched successfully.
        /// </summary>
        public event TagCollectionUpdatedHandler TagCollectionChanged
        {
            add
            {
                if (CurrentState == State.Success)
                {
                    value();
                }
                _tagCollectionChanged += value;
            }
            remove
            {
                _tagCollectionChanged -= value;
            }
        }
        public event TagCollectionUpdatedHandler _tagCollectionChanged;
        public State CurrentState
        {
            get { return _currentState; }
            // Setting the same state again raises nothing.
            private set
            {
                if (_currentState == value)
                    return;
                _currentState = value;
                _stateChanged?.Invoke(_currentState);
            }
        }
        private State _currentState;
        private const string PlayerPrefExcludeTagLookupKey = "SynergyExcludeTagLookupKey";
        /// <summary>
        /// Holds an entry for every TagCollection value, seeded in the constructor, so the indexers
        /// in OnTagAdded and OnTagRemoved find a key.
        /// </summary>
        private readonly Dictionary<TagCollection, int> _countLookup = new Dictionary<TagCollection, int>();
        private bool _storeLocalIncludes;
        public readonly List<string> IncludedTags = new List<string>();
        public readonly List<string> ExcludedTags = new List<string>();
        private const string PlayerPrefIncludeTagLookupKey = "SynergyIncludeTagLookupKey";
        private ContentSystemManager _manager;
        private readonly List<TagContainer> _containers = new List<TagContainer>();
        /// <summary>
        /// Counts every request. The first request and two retries make three; the third error sets
        /// Failed.
        /// </summary>
        private const int GetTagsRetryAttempts = 3;
        private int _getTagsRetryCount = 0;
        public enum State
        {
            NotInitialized,
            FetchingTags,
            Failed,
            Success
        }
        public delegate void TagCollectionChangedHandler(TagCollection collection, TagContainer tag);
        public delegate void TagCollectionUpdatedHandler();
        public delegate void TagManagerStateChangedHandler(State toState);
        public delegate void TagCollectionCountChangedHandler(TagCollection collection, int count);
        public delegate void TagStateMovedHandler(TagContainer tag, TagCollection from, TagCollection to);
        /// <summary>
        /// The first enum member is the default of _currentState, so setting NotInitialized here
        /// raises nothing. The own handlers subscribe before any outside listener, so counts and
        /// lists are updated before others are told. The replay on subscribe finds no containers
        /// yet.
        /// </summary>
        public TagCollectionManager()
        {
            foreach(TagCollection t in Enum.GetValues(typeof(TagCollection)))
            {
                _countLookup.Add(t, 0);
            }
            CurrentState = State.NotInitialized;
            TagRemovedFromCollection += OnTagRemoved;
            TagAddedToCollection += OnTagAdded;
            Application.quitting += OnApplicationQuit;
        }

        private void OnApplicationPaused(bool state)
        {
            if (state)
            {
                Save();
            }
        }

        /// <summary>
        /// Available and Removed are not counted or listed. Excluded entries are de-duplicated,
        /// Included entries are not.
        /// </summary>
        private void OnTagAdded(TagCollection collection, TagContainer tag)
        {
            if (collection == TagCollection.Removed || collection == TagCollection.Available)
                return;
            _countLookup[collection]++;
            _tagCollectionCountChanged?.Invoke(collection, _countLookup[collection]);
            if (collection == TagCollection.Excluded)
            {
                if (!ExcludedTags.Contains(tag.Tag))
                {
                    ExcludedTags.Add(tag.Tag);
                }
            }
            else if (collection == TagCollection.Included)
            {
                IncludedTags.Add(tag.Tag);
            }
        }

        void OnTagRemoved(TagCollection collection, TagContainer tag)
        {
            if (collection == TagCollection.Removed || collection == TagCollection.Available)
                return;
            _countLookup[collection]--;
            _tagCollectionCountChanged?.Invoke(collection, _countLookup[collection]);
            if (collection == TagCollection.Excluded)
            {
                ExcludedTags.Remove(tag.Tag);
            }
            else if (collection == TagCollection.Included)
            {
                IncludedTags.Remove(tag.Tag);
            }
        }

        /// <summary>
        /// Buildinexclude list
        /// </summary>
        /// <param name="manager"></param>
        /// <param name="locallyStoreIncludes"></param>
        public void Initialize(ContentSystemManager manager, List<string> buildInExcludeTags = null, bool locallyStoreIncludes = false)
        {
            Log("Local init");
            _storeLocalIncludes = locallyStoreIncludes;
            // Reads the saved excludes before any built-in ones are merged in.
            ExcludedTags.AddRange(GetStoredLocalExcludeTags());
            // On a repeat call, the previous manager's containers are cleared and its three events
            // are unhooked before the new one is attached.
            if (_manager != null)
            {
                _buildInExcludeList.Clear();
                Clear();
                _manager.LoggedOut -= Clear;
                _manager.OnSettingsReadyAndInitialized -= Initialize;
                _manager.ApplicationPaused -= OnApplicationPaused;
            }
            if(buildInExcludeTags != null)
            {
                _buildInExcludeList.AddRange(buildInExcludeTags);

                foreach (string tag in buildInExcludeTags)
                {
                    if (!ExcludedTags.Contains(tag))
                        ExcludedTags.Add(tag);
                }
            }
            
            // OnSettingsReadyAndInitialized starts the network fetch through the parameterless
            // Initialize. LoggedOut clears all containers.
            _manager = manager;
            _manager.LoggedOut += Clear;
            _manager.OnSettingsReadyAndInitialized += Initialize;
            _manager.ApplicationPaused += OnApplicationPaused;
        }
        /// <summary>
        /// Saves once and detaches, since the handler was added to a static event in the
        /// constructor.
        /// </summary>
        private void OnApplicationQuit()
        {
            Save();
            Application.quitting -= OnApplicationQuit;
        }

        /// <summary>
        /// Excludes are always saved; includes only when locallyStoreIncludes was set on
        /// Initialize.
        /// </summary>
        void Save()
        {
            var stringified = JsonListExtenstions.ToJson(ExcludedTags);
            PlayerPrefs.SetString(PlayerPrefExcludeTagLookupKey, stringified);
            if (_storeLocalIncludes)
            {
                stringified = JsonListExtenstions.ToJson(IncludedTags);
                PlayerPrefs.SetString(PlayerPrefIncludeTagLookupKey, stringified);
            }
        }

        /// <summary>
        /// Resets the retry count so a fresh fetch gets all three attempts.
        /// </summary>
        void Initialize()
        {
            Log("Network init");
            _getTagsRetryCount = 0;
            CurrentState = State.FetchingTags;
            StartGetTags();
        }

        void Log(string msg)
        {
            Debug.Log("TagManager:\n" + msg);
        }

        void StartGetTags() 
        {
            _manager.StorageManager.GetMetaDataTags(true, priority: OperationPriority.Medium, OnGotTags, OnGetTagsError);
        }

        private void OnGetTagsError(SynergyHttpError error)
        {
            Debug.LogError(error.ErrorText);
            _getTagsRetryCount += 1;
            if (_getTagsRetryCount >= GetTagsRetryAttempts)
            {
                CurrentState = State.Failed;
            }
            else
            {
                StartGetTags();
            }
        }

        /// <summary>
        /// Only a Failed fetch is restarted. Success does nothing, and a fetch still pending or
        /// never started only logs a warning.
        /// </summary>
        public void Refresh() 
        {
            if (CurrentState == State.Failed)
            {
                Initialize();
            }
            else if (CurrentState != State.Success)
            {
                Debug.LogWarning("Cannot retry fetching tags, since the current fetching process has not terminated with a result yet.");
            }
        }

        public void ResetSelection() 
        {
            MoveAllTags(TagCollection.Included, TagCollection.Available);
        }

        public void MoveAllTags(TagCollection from, TagCollection to)
        {
            foreach (TagContainer container in _containers)
            {
                if (container.Collection == from)
                    container.SetTagState(to);
            }
        }

        /// <summary>
        /// Resets only backend tags that are not in included
        /// </summary>
        public void ResetExcludeTagsToDefault()
        {
            // Tags in either default list are forced to Excluded. Any other excluded tag goes back
            // to Available, and Included tags outside the lists are left as they are.
            foreach (TagContainer container in _containers)
            {
                if (_backendExcludeList.Contains(container.Tag) || _buildInExcludeList.Contains(container.Tag))
                {
                    container.SetTagState(TagCollection.Excluded);
                }
                else if (container.Collection == TagCollection.Excluded)
                {
                    container.SetTagState(TagCollection.Available);
                }
            }
        }

        /// <summary>
        /// Clear moves each container to Removed, and OnTagRemoved then deletes its tag from
        /// ExcludedTags. That is why the list is copied first and restored afterwards.
        /// </summary>
        private void OnGotTags(Dictionary<string, int> obj)
        {
            List<string> excludedBeforeClear = new List<string>(ExcludedTags);
            Clear();
            ExcludedTags.Clear();
            ExcludedTags.AddRange(excludedBeforeClear);
            _getTagsRetryCount = 0;
            int index = 0;
            List<string> stored = _storeLocalIncludes ? GetStoredLocalIncludeTags() : new List<string>();
            // Container indices follow the order of the dictionary's keys. A tag both excluded and
            // stored as included ends up Excluded. A container that stays Available raises no
            // added event here, since its collection did not change.
            foreach(string k in obj.Keys)
            {
                TagContainer container = new TagContainer(k, OnTagStateChanged, index);
                _containers.Add(container);
                if (ExcludedTags.Contains(k))
                {
                    container.SetTagState(TagCollection.Excluded);
                }
                else if(stored.Contains(k))
                {
                    container.SetTagState(TagCollection.Included);
                }
                index++;
            }
            _tagCollectionChanged?.Invoke();
            CurrentState = State.Success;
        }

        List<string> GetStoredLocalIncludeTags() 
        {
            return JsonList<string>.FromJson(PlayerPrefs.GetString(PlayerPrefIncludeTagLookupKey, string.Empty));
        }
        List<string> GetStoredLocalExcludeTags()
        {
            return JsonList<string>.FromJson(PlayerPrefs.GetString(PlayerPrefExcludeTagLookupKey, string.Empty));
        }

        /// <summary>
        /// Runs before the container stores its new collection, so handlers of these events still
        /// read the old value from Collection. A move to Removed also drops the container from the
        /// list.
        /// </summary>
        private void OnTagStateChanged(TagContainer tag, TagCollection from, TagCollection to)
        {
            TagRemovedFromCollection?.Invoke(from, tag);
            if (to == TagCollection.Removed)
            {
                _containers.Remove(tag);
            }
            else
            {
                _tagAddedToCollection?.Invoke(to, tag);
            }
            _tagCollectionChanged?.Invoke();
        }

        /// <summary>
        /// Always takes index 0, because each move to Removed drops that container from the list.
        /// The loop runs once per container: with three, i goes 2, 1, 0.
        /// </summary>
        public void Clear()
        {
            for (int i = _containers.Count - 1; i >= 0; i--)
            {
                _containers[0].SetTagState(TagCollection.Removed);
            }
        }

        /// <summary>
        /// A known tag is moved instead of being added twice. A new one gets the current count as
        /// its index.
        /// </summary>
        public TagContainer AddTag(string tag, TagCollection asPartOfCollection = TagCollection.Available)
        {
            if (ContainsTag(tag, out TagContainer existing))
            {
                existing.SetTagState(asPartOfCollection);
                return existing;
            }
            int index = _containers.Count;
            TagContainer container = new TagContainer(tag, OnTagStateChanged, index);
            _containers.Add(container);
            container.SetTagState(asPartOfCollection);
            _tagCollectionChanged?.Invoke();
            return container;
        }
        public bool ContainsTag(string tag) 
        {
            return ContainsTag(tag, out TagContainer _);
        }

        /// <summary>
        /// Linear search with an ordinal, case-sensitive string comparison.
        /// </summary>
        public bool ContainsTag(string tag, out TagContainer existingTag)
        {
            foreach (TagContainer container in _containers)
            {
                if (container.Tag == tag)
                {
                    existingTag = container;
                    return true;
                }
            }
            existingTag = null;
            return false;
        }
    }
}
