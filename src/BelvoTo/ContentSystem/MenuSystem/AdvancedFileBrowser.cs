/*
 * Shows a sortable, filterable list of backend files and reports the user's pick or cancellation
 * through a callback. OpenFileBrowser stores the storage manager, type filter and preselected
 * tags. On first use it wires up the buttons; once ready, it refreshes the tag list and the file
 * list instead. Backend searches go through RequestUpdateFromBackend, which uses _state to allow
 * one search at a time and queues one follow-up. Results are sorted by the active column and drawn
 * into a pool of FileEntry rows. Tag and type FilterToggles change the search filters and start a
 * new search, while the search field filters names locally without contacting the backend.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.ContentSystem.DataManagement;
using BelvoTo.ContentSystem.Tags;
using BelvoTo.InternalBackend;

namespace BelvoTo.ContentSystem.MenuSystem
{
    public class AdvancedFileBrowser : MonoBehaviour
    {
        private enum Sorting { Filename, Tag, Language, Type, Size, Date }
        /// <summary>
        /// Uninitialized until the first OpenFileBrowser, Initializing only while listeners are
        /// wired, Updating while a search is in flight, and Ready after a search succeeds or fails.
        /// </summary>
        private enum State { Uninitialized, Initializing, Ready, Updating }

        [Header("General")]
        [SerializeField] private TMP_InputField _searchField;
        [SerializeField] private TextMeshProUGUI _filterText;
        [SerializeField] private Button _closeButton;

        [Header("Colors")]
        [SerializeField] private Color _entryColor0 = new Color(0.98f, 0.98f, 1f);
        [SerializeField] private Color _entryColor1 = new Color(0.89f, 0.89f, 1f);
        
        [Header("Header Buttons")]
        [SerializeField] private Button _titleHeaderButton;
        [SerializeField] private Button _tagsHeaderButton;
        [SerializeField] private Button _languagesHeaderButton;
        [SerializeField] private Button _typeHeaderButton;
        [SerializeField] private Button _sizeHeaderButton;
        [SerializeField] private Button _dateHeaderButton;

        [Header("Prefabs")]
        [SerializeField] private GameObject _fileEntryPrefab;
        [SerializeField] private RectTransform _fileEntriesParent;
        [SerializeField] private GameObject _tagTogglePrefab;
        [SerializeField] private RectTransform _tagToggleParent;
        [SerializeField] private RectTransform _typeToggleParent;
        
        [Header("Tooltip")]
        [SerializeField] private RectTransform _tooltip;
        [SerializeField] private TextMeshProUGUI _tooltipText;
        /// <summary>
        /// Added to the mouse position every frame in Update, so the tooltip sits beside the cursor
        /// rather than under it.
        /// </summary>
        [SerializeField] private Vector3 _tooltipOffset = new Vector3(50, 0, 0);

        private State _state = State.Uninitialized;
        private Sorting _activeSorting = Sorting.Date;
        /// <summary>
        /// Together with _activeSorting, reset to Date descending on every OpenFileBrowser call; a
        /// click on the same header flips it.
        /// </summary>
        private bool _sortDescending = true;
        private Func<BackendFileInfo, object> _activeSortingComparer;
        private StorageManager _storageManager;
        private List<FileEntry> _fileEntries = new List<FileEntry>();
        private List<FilterToggle> _tagToggles = new List<FilterToggle>();
        private List<string> _selectedTags = new List<string>();
        private List<string> _selectedLanguages = new List<string>();
        private List<string> _selectedFileExtensions = new List<string>();
        private List<FilterToggle> _typeToggles = new List<FilterToggle>();
        private List<BackendFileInfo> _fileInfos;
        /// <summary>
        /// Deferred LINQ query: each Count or foreach in UpdateFileEntries re-runs the ordering
        /// over the list captured when SortList built it.
        /// </summary>
        private IOrderedEnumerable<BackendFileInfo> _sortedFileInfos;
        /// <summary>
        /// Stored upper-cased so UpdateFileEntries can match case-insensitively; empty means no
        /// name filter.
        /// </summary>
        private string _filenameFilter = "";
        private IOrderedEnumerable<KeyValuePair<string, int>> _sortedTags;
        private ContentType _contentTypeFilter;
        private bool _closeOnSelected;
        private Action<bool, BackendFileInfo> _onFileSelected;
        private BackendFileInfo _currentTooltipFileInfo;
        /// <summary>
        /// Set when a search is requested while one is running; OnListReady turns any number of
        /// such requests into one extra search, and OnError discards the flag.
        /// </summary>
        private bool _updateRequestedWhileUpdateInProgress = false;


        /// <summary>
        /// onFileSelected receives (true, file) on a pick and (false, null) from the close button.
        /// A non-null tags list is used as is, so tag toggles add to and remove from the caller's
        /// list; null becomes an empty list.
        /// </summary>
        public void OpenFileBrowser(StorageManager storageManager, Action<bool, BackendFileInfo> onFileSelected, 
            ContentType filter = ContentType.All, List<string> tags = null, bool closeOnSelected = true)
        {
            _storageManager = storageManager;
            _contentTypeFilter = filter;
            _onFileSelected = onFileSelected;
            gameObject.SetActive(true);
            _activeSorting = Sorting.Date;
            _sortDescending = true;
            _selectedTags = tags ?? new List<string>();
            _closeOnSelected = closeOnSelected;
            
            UpdateTypeButtons();
            // While Initializing or Updating neither branch runs, so no new tag fetch or search
            // starts from this call.
            if (_state == State.Ready) {
                UpdateTagAndLanguageLists();
                RequestUpdateFromBackend();
            }
            else if (_state == State.Uninitialized)
                Initialize();
        }
        
        private void Update() {
            _tooltip.position = Input.mousePosition + _tooltipOffset;

            // Releasing Delete while holding right Shift and right Control deletes the file whose
            // tooltip is showing. The list refresh is scheduled by name half a second later
            // through Invoke, since the success callback is empty.
            if (Input.GetKeyUp(KeyCode.Delete) && Input.GetKey(KeyCode.RightShift) && Input.GetKey(KeyCode.RightControl)
                                               && _currentTooltipFileInfo != null) {
                _storageManager.DeleteFile(_currentTooltipFileInfo, OperationPriority.Immediate,
                    delegate { }, delegate(SynergyHttpError error) { Debug.LogError("Failed to delete file: " + error); });
                Invoke("RequestUpdateFromBackend", 0.5f);
            }
        }
        
        /// <summary>
        /// Runs once per component; a second call would add every listener again, so clicks would
        /// fire twice.
        /// </summary>
        private void Initialize() {
            _state = State.Initializing;

            AddButtonEvent(_titleHeaderButton, Sorting.Filename);
            AddButtonEvent(_tagsHeaderButton, Sorting.Tag);
            AddButtonEvent(_languagesHeaderButton, Sorting.Language);
            AddButtonEvent(_typeHeaderButton, Sorting.Type);
            AddButtonEvent(_sizeHeaderButton, Sorting.Size);
            AddButtonEvent(_dateHeaderButton, Sorting.Date);
            _searchField.onValueChanged.AddListener(OnSearchTextChanged);
            _closeButton.onClick.AddListener(Hide);

            UpdateTagAndLanguageLists();
            RequestUpdateFromBackend();
        }

        private void OnSearchTextChanged(string searchText) {
            // Only the local rows are refiltered; no backend request is made.
            _filenameFilter = searchText.ToUpperInvariant();
            UpdateFileEntries();
        }

        private void AddButtonEvent(Button button, Sorting sorting) {
            // Passing true makes a repeated click on the same header reverse the direction.
            button.onClick.AddListener(() => SetSorting(sorting, true));
        }

        private void RequestUpdateFromBackend() {
            if (_state == State.Updating) {
                _updateRequestedWhileUpdateInProgress = true;
                return;
            }

            _state = State.Updating;
            // Update backend
            _selectedFileExtensions = FileUtilities.GetContentTypeFileExtensions(_contentTypeFilter);

            _filterText.text = "Tags: " + string.Join(", ", _selectedTags) + 
                               "\nExtensions: " + string.Join(" ", _selectedFileExtensions) +
                               "\nLanguages: "  + string.Join(" ", _selectedLanguages);
            // Results arrive in OnListReady and failures in OnError, and either one moves _state
            // back to Ready.
            _storageManager.SearchForFiles(_selectedTags, _selectedLanguages, _selectedFileExtensions, 
                TagDefinitions.ContentExcludeTags, new List<string>(), new List<string>(), true, 
                OperationPriority.Immediate, OnListReady, OnError);
        }

        private void OnError(SynergyHttpError errorMessage) {
            _state = State.Ready;
            _updateRequestedWhileUpdateInProgress = false;
            Debug.LogError("Failed to search backend: " + errorMessage);
        }
        
        private void OnListReady(List<BackendFileInfo> fileInfos) {
            _state = State.Ready;
            _fileInfos = fileInfos;
            // Re-sorts the new list by the current column and direction (no reversal) and redraws
            // the rows.
            SetSorting(_activeSorting);

            if (_updateRequestedWhileUpdateInProgress) {
                _updateRequestedWhileUpdateInProgress = false;
                RequestUpdateFromBackend();
            }
        }

        private void SetSorting(Sorting sorting, bool reverseSortingIfEqualToLastSorting = false) {
            // Only header clicks change direction. Example: sorted by Date descending, clicking
            // Size gives Size ascending, and clicking Size again gives Size descending.
            if (reverseSortingIfEqualToLastSorting) {
                if (_activeSorting == sorting)
                    _sortDescending = !_sortDescending;
                else _sortDescending = false;
            }
            
            _activeSorting = sorting;
            switch (sorting) {
                case Sorting.Filename: SortList(file => file.originalFileName); break;
                case Sorting.Type: SortList(file => file.contentType); break;
                case Sorting.Size: SortList(file => file.fileSize); break;
                case Sorting.Date: SortList(file => file.lastModified); break;
                // Tag and Language sort by the first entry only; a file with an empty list gets
                // null, which the default string comparer orders before any string.
                case Sorting.Tag: SortList(file => file.tags.FirstOrDefault()); break;
                case Sorting.Language: SortList(file => file.languages.FirstOrDefault()); break;
                default: throw new ArgumentOutOfRangeException(nameof(sorting), sorting, null);
            }
        }

        private void SortList<T>(Func<BackendFileInfo, T> getter) {
            // Generic over the key type so each column is compared with that type's default
            // comparer.
            if (_sortDescending) _sortedFileInfos = _fileInfos.OrderByDescending(getter);
            else _sortedFileInfos = _fileInfos.OrderBy(getter);
            UpdateFileEntries();
        }
        
        private void UpdateFileEntries() {
            if (_sortedFileInfos == null) return;
            // Grows the row pool to the full count before name filtering; rows are never
            // destroyed, and extras are hidden below.
            int count = _sortedFileInfos.Count();

            while (_fileEntries.Count < count)
                _fileEntries.Add(Instantiate(_fileEntryPrefab, _fileEntriesParent).GetComponent<FileEntry>());

            bool filterName = !string.IsNullOrEmpty(_filenameFilter);
            int i = 0;
            foreach (var file in _sortedFileInfos) {
                if (filterName && !file.originalFileName.ToUpperInvariant().Contains(_filenameFilter)) continue;
                // The indexer increments i before the color argument is read, so the first shown
                // row gets _entryColor1 and the second _entryColor0. Rows skipped by the name
                // filter don't break the alternation.
                _fileEntries[i++].UpdateFileInfo(file, i % 2 == 0 ? _entryColor0 : _entryColor1, OnFileSelect, UpdateTooltip);
            }

            while (i < _fileEntries.Count)
                _fileEntries[i++].Hide();
        }

        private void OnFileSelect(BackendFileInfo selectedFile) {
            if (_closeOnSelected)
                gameObject.SetActive(false);
            // Invoked after the optional deactivation, so the caller sees the browser already
            // hidden when closeOnSelected is true.
            _onFileSelected?.Invoke(true, selectedFile);
        }
        
        /// <summary>
        /// Prefix match that ignores case, ranked by count. Example: input "Ge" with {german:3,
        /// geo:7, art:9} returns [geo, german].
        /// </summary>
        private List<string> GetBestAutoComplete(string input, Dictionary<string, int> allPossible, int maxResults = 5) {
            input = input.ToLower();
            return allPossible
                .Where(possibility => possibility.Key.ToLower().StartsWith(input, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(possibility => possibility.Value).Select(possibility => possibility.Key)
                .Take(maxResults)
                .ToList();
        }

        private void UpdateTagAndLanguageLists() {
            _storageManager.GetMetaDataTags(true, OperationPriority.Background, OnTagsDownloaded,
                error => Debug.Log("Failed to get tags: " + error));
        }

        private void OnTagsDownloaded(Dictionary<string, int> tags) {
            // Sorted by tag name, then the toggles are rebuilt; this runs asynchronously after the
            // background request.
            _sortedTags = tags.OrderBy(tag => tag.Key);
            UpdateTagButtons();
        }
        
        private void UpdateTagButtons() {
            int count = _sortedTags.Count();
            while (_tagToggles.Count < count)
                _tagToggles.Add(Instantiate(_tagTogglePrefab, _tagToggleParent).GetComponent<FilterToggle>());

            int i = 0;
            foreach (var tagKeyValue in _sortedTags) {
                var tag = tagKeyValue.Key;
                // The label is "name (count)", and the toggle starts selected if the tag is
                // already in _selectedTags.
                _tagToggles[i++].UpdateFilterInfo($"{tagKeyValue.Key} ({tagKeyValue.Value})", _selectedTags.Contains(tag), () => OnTagSelectedReturnState(tag));
            }

            while (i < _tagToggles.Count)
                _tagToggles[i++].Hide();
        }

        private void UpdateTypeButtons() {
            // Each single ContentType flag set in the current filter except All gets a toggle, and
            // every toggle starts selected.
            var contentTypes = Enum.GetValues(typeof(ContentType)).Cast<ContentType>()
                .Where(contentType => _contentTypeFilter.HasFlag(contentType) && contentType != ContentType.All);
            int count = contentTypes.Count();
            
            while (_typeToggles.Count < count)
                _typeToggles.Add(Instantiate(_tagTogglePrefab, _typeToggleParent).GetComponent<FilterToggle>());

            int i = 0;
            foreach (var contentType in contentTypes)
                _typeToggles[i++].UpdateFilterInfo(contentType.ToString(), true, () => OnTypeSelected(contentType));

            while (i < _typeToggles.Count)
                _typeToggles[i++].Hide();
        }
        
        /// <summary>
        /// Flips this type's bit and searches again, returning the new state so the toggle recolors
        /// itself. The toggles are not rebuilt here, so a deselected type keeps its button and can
        /// be turned back on.
        /// </summary>
        private bool OnTypeSelected(ContentType contentType) {
            if (_contentTypeFilter.HasFlag(contentType)) {
                _contentTypeFilter &= ~contentType;
                RequestUpdateFromBackend();
                return false;
            }
            _contentTypeFilter |= contentType;
            RequestUpdateFromBackend();
            return true;
        }

        private bool OnTagSelectedReturnState(string tag) {
            // Remove returns true when the tag was selected, so one call both tests and deselects.
            if (_selectedTags.Remove(tag)) {
                RequestUpdateFromBackend();
                return false;
            }
            _selectedTags.Add(tag);
            RequestUpdateFromBackend();
            return true;
        }
        private void Hide() {
            // The false/null pair tells the caller the browser was closed without a pick.
            _onFileSelected?.Invoke(false, null);
            gameObject.SetActive(false);
        }

        private void UpdateTooltip(bool show, BackendFileInfo fileInfo) {
            if (show) {
                _tooltip.gameObject.SetActive(true);
                // Placed at the mouse immediately; from the next frame Update adds _tooltipOffset.
                _tooltip.position = Input.mousePosition;
                _currentTooltipFileInfo = fileInfo;

                // Lists every public field of the file info as "name: value". String lists are
                // joined with no separator.
                FieldInfo[] fields = fileInfo.GetType().GetFields();

                StringBuilder tooltip = new StringBuilder();
                foreach (var fieldInfo in fields) {
                    object value = fieldInfo.GetValue(fileInfo);
                    if (value is List<string> stringList) value = string.Join("", stringList);
                    tooltip.AppendLine($"{fieldInfo.Name}: {value}");
                }

                _tooltipText.text = tooltip.ToString();
            }
            else {
                // An exit from a row other than the one shown is ignored, so entering a new row
                // before the old row's exit arrives doesn't hide the new tooltip.
                if (fileInfo != _currentTooltipFileInfo) return;
                _tooltip.gameObject.SetActive(false);
                _tooltipText.text = "";
                _currentTooltipFileInfo = null;
            }
        }
    }
}
