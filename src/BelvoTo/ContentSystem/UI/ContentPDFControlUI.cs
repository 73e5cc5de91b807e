/*
 * Drives page navigation for a PDF viewer through next/previous buttons, on-screen arrows and a
 * slider whose value is the zero-based page index. Setup wires everything to the PdfViewer and
 * syncs the UI with its current page. OnPageChanged is where the page text, the button states and
 * the slider position are refreshed. The on-screen arrows show when the viewer root's bounds
 * become visible or when a pointer enters, and hide half a second after the last hovering pointer
 * leaves; a re-entry cancels that hide.
 */
using System.Collections;
using System.Collections.Generic;
using BelvoTo.ContentSystem.PermissionSystem;
using BelvoTo.ContentSystem.Viewers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace BelvoTo.ContentSystem.UI
{
    /// <summary>
    /// Content UI implementation of <see cref="IContentUI"/> for PDF files.
    /// </summary>
    public class ContentPDFControlUI : MonoBehaviour, IContentUI, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField]
        private Button _nextPageButton;

        [SerializeField]
        private Button _previousPageButton;

        [SerializeField]
        private Button _screenNextPageButton;

        [SerializeField]
        private Button _screenPreviousPageButton;

        [SerializeField]
        private TextMeshProUGUI _currentPageText;

        [SerializeField]
        private TextMeshProUGUI _totalPageText;

        [SerializeField]
        private MouseEventsSlider _progressBar;

        [SerializeField]
        private GameObject _screenButtons;

        [SerializeField]
        private GameObject _progressPanel;

        [SerializeField]
        private GameObject _backgroundInputCollider;

        /// <summary>
        /// Ids of the pointers now over this UI; the controls start hiding only when the last of
        /// them leaves, so several pointers can hover at once.
        /// </summary>
        private readonly HashSet<int> _showOnScreenControlsActivePointers = new HashSet<int>();

        [Header("Permissions")]
        [SerializeField]
        private SynergyPermission _editPermissions;

        private PdfViewer _pdfViewer;
        private ViewerRoot _viewerRoot;
        /// <summary>
        /// Pending delayed hide, stopped when a pointer enters.
        /// </summary>
        private Coroutine _disableOnScreenControlsCoroutine;

        public void Setup(IContentViewer rootViewer, GameObject viewerRootObject, IViewer contentViewer)
        {
            _pdfViewer = contentViewer as PdfViewer;
            if (_pdfViewer == null)
            {
                // Without a PdfViewer nothing is wired; OnDestroy null-checks for this case.
                Debug.LogException(new System.InvalidCastException("Can't cast type '" + contentViewer.GetType().Name + "' to 'PdfViewer'"));
                return;
            }

            // The slider spans page indices, e.g. 10 pages gives 0 to 9; the shown numbers are the
            // index plus one.
            _progressBar.maxValue = _pdfViewer.PageCount - 1;
            _progressBar.value = 0;
            // While dragging, only the page text changes, through onValueChanged; the viewer
            // changes page when the drag ends.
            _progressBar.DragEnd += OnSliderInteractionEnd;
            _progressBar.onValueChanged.AddListener(OnSliderValueChanged);

            // The ViewerRoot comes from viewerRootObject, not from rootViewer, so that object must
            // carry the component.
            _viewerRoot = viewerRootObject.GetComponent<ViewerRoot>();
            _viewerRoot.BoundsVisibilityChanged += ViewerRoot_BoundsVisibilityChanged;

            //Register for page changes
            _pdfViewer.OnCurrentPageChanged += OnPageChanged;

            _editPermissions.Initialize();

            _nextPageButton.onClick.AddListener(OnNextPageClicked);
            _previousPageButton.onClick.AddListener(OnPreviousPageClicked);
            _screenNextPageButton.onClick.AddListener(OnNextPageClicked);
            _screenPreviousPageButton.onClick.AddListener(OnPreviousPageClicked);
            _totalPageText.text = _pdfViewer.PageCount.ToString() ?? "";

            //Initialize UI
            OnPageChanged(_pdfViewer, 0, _pdfViewer.CurrentPage);
            // The controls start hidden until the bounds become visible or a pointer enters.
            _screenButtons.SetActive(false);
            _progressPanel?.SetActive(false);
        }

        private void OnSliderInteractionEnd(float value)
        {
            // Convert.ToInt32 rounds half to even, so 2.5 goes to page index 2 and 3.5 to page
            // index 4.
            int roundedValue = System.Convert.ToInt32(value);
            _pdfViewer.GoToPage(roundedValue);
        }

        private void OnSliderValueChanged(float value)
        {
            int roundedValue = System.Convert.ToInt32(value);
            roundedValue++;
            // Shows the one-based page number during a drag, e.g. a value of 3 shows 4, without
            // changing the page.
            _currentPageText.text = roundedValue.ToString() ?? "";
        }

        private void OnDisable()
        {
            // Hides the controls and forgets the hovering pointers, so a later exit finds an empty
            // set and starts no hide.
            _screenButtons.SetActive(false);
            _progressPanel?.SetActive(false);
            //Reset pointer collider
            _showOnScreenControlsActivePointers.Clear();
        }

        private void OnDestroy()
        {
            if (_pdfViewer != null)
            {
                _pdfViewer.OnCurrentPageChanged -= OnPageChanged;
            }

            if (_viewerRoot != null)
            {
                _viewerRoot.BoundsVisibilityChanged -= ViewerRoot_BoundsVisibilityChanged;
            }
        }

        private void OnPageChanged(PdfViewer sender, int oldPageIndex, int newPageIndex)
        {
            _currentPageText.text = (newPageIndex + 1).ToString() ?? "";
            // Next is enabled only before the last index and previous only after index 0; the
            // on-screen arrows are hidden instead of greyed out.
            _nextPageButton.interactable = newPageIndex < sender.PageCount - 1;
            _previousPageButton.interactable = newPageIndex > 0;
            _screenNextPageButton.gameObject.SetActive(_nextPageButton.interactable);
            _screenPreviousPageButton.gameObject.SetActive(_previousPageButton.interactable);
            // Set without notify, so moving the slider here does not run OnSliderValueChanged
            // again.
            _progressBar.SetValueWithoutNotify(newPageIndex);
        }

        private void OnNextPageClicked()
        {
            _pdfViewer.GoToNextPage();
        }

        private void OnPreviousPageClicked()
        {
            _pdfViewer.GoToPreviousPage();
        }

        private void ViewerRoot_BoundsVisibilityChanged(bool visible)
        {
            // Bounds visibility shows or hides both the arrows and the progress panel, while
            // hovering controls only the arrows.
            _screenButtons.SetActive(visible);
            _progressPanel?.SetActive(visible);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            UpdateOnScreenControlsVisibility(eventData.pointerId, true);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            UpdateOnScreenControlsVisibility(eventData.pointerId, false);
        }

        private void UpdateOnScreenControlsVisibility(int pointerId, bool pointerEnter)
        {
            if (pointerEnter)
            {
                // An entering pointer cancels a pending hide, so the arrows stay up under it.
                if (_disableOnScreenControlsCoroutine != null)
                {
                    StopCoroutine(_disableOnScreenControlsCoroutine);
                    _disableOnScreenControlsCoroutine = null;
                }

                _showOnScreenControlsActivePointers.Add(pointerId);
                _screenButtons.SetActive(true);
            }
            else
            {
                int prevPointerCount = _showOnScreenControlsActivePointers.Count;
                _showOnScreenControlsActivePointers.Remove(pointerId);

                // Start the hide only when this exit emptied the set; an exit for an unknown
                // pointer, or one that leaves others still hovering, keeps the arrows up.
                if (prevPointerCount > 0 && _showOnScreenControlsActivePointers.Count == 0)
                {
                    _disableOnScreenControlsCoroutine = StartCoroutine(WaitAndDisableOnScreenControls());
                }
            }
        }

        private IEnumerator WaitAndDisableOnScreenControls()
        {
            // Real time, so the half-second delay holds even when the time scale is changed or set
            // to zero.
            yield return new WaitForSecondsRealtime(0.5f);
            _screenButtons.SetActive(false);
        }
    }
}
