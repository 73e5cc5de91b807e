/*
 * Renders a PDF file from the content cache one page at a time into a RawImage, and sizes the
 * viewer to the aspect ratio of the first page. Setup hides the content. LoadContentForType then
 * opens the document, lays out the bounds and restores the page stored in the PdfViewerSetup kept
 * on the viewer root. Page requests go through RequestNewState, which defaults to ApplyNewState
 * and can be replaced. ApplyNewState records the page, renders it asynchronously and raises
 * OnCurrentPageChanged when the texture arrives. Load success is reported only once a page texture
 * is on the image, and DestroyViewer releases the document and the texture.
 */
using Newtonsoft.Json;
using Paroxe.PdfRenderer;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.InternalBackend;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem.Viewers
{
    public class PdfViewer : Base2DViewer
    {
        /// <summary>
        /// This value is used to reduce flickering if pdf pages are rendered in very low resolution
        /// </summary>
        [SerializeField] private float _TextureMipMapBias = -1;

        /// <summary>
        /// The width-to-height ratio of this rect's sizeDelta gives the provisional bounds in
        /// CalculateScales, before the document is measured.
        /// </summary>
        [SerializeField] private RectTransform _sizeTransform;

        [Header("Settings")]
        [SerializeField] private float _imageScale = 1; // multiplier
        /// <summary>
        /// Upper limit in pixels for the longer rendered side. LoadAndDisplayPage scales both sides
        /// down together so the page ratio is kept.
        /// </summary>
        [SerializeField] private float _maxSize = 2048;
        
        [SerializeField] private RawImage _pdfImage;
        [SerializeField] private GameObject _backPanel;

        [Header("UI Prefabs")]
        [SerializeField] private GameObject _pdfControlUIPrefab;

        private PDFDocument _loadedDocument;
        
        private static readonly Vector3 DefaultScale = new Vector3(1, 1, 1);
        
        /// <summary>
        /// This is the target size of the PDF. This size is then used
        /// to scale the pdf viewer to always match the pdf page size. 
        /// </summary>
        private readonly Vector3 _sizeScale = DefaultScale;

        /// <summary>
        /// Bounds reported to the viewer root. CalculateScales sets it first, and the normalised
        /// aspect of the first page replaces it once the document loads.
        /// </summary>
        private Vector3 _boundsSize = DefaultScale;
        
        public Action<int> RequestNewState;

        /// <summary>
        /// Stays false until the first render callback. This lets ApplyNewState render the stored
        /// page even though that page already equals the current one.
        /// </summary>
        private bool _didRenderFirstPage;
        /// <summary>
        /// Creates the setup on the viewer root on first access. An older MediaViewerSetup is
        /// converted by a JSON round trip, so fields with matching names carry over. The result is
        /// cast with as, so a setup of any other type yields null.
        /// </summary>
        private PdfViewerSetup PdfViewerSetup
        {
            get
            {
                if (_viewerRoot.ContentViewerSetup == null)
                    _viewerRoot.ContentViewerSetup = new PdfViewerSetup();

                // migrate to new format
                if (_viewerRoot.ContentViewerSetup is MediaViewerSetup)
                {
                    Debug.Log("[PdfViewer] Migrating PDF viewer from old format to new format...");
                    string json = JsonHelper.ToJson(_viewerRoot.ContentViewerSetup, false);
                    // migrate by serializing the object into json and deserializing it as pdf viewer setup
                    _viewerRoot.ContentViewerSetup = JsonHelper.FromJson<PdfViewerSetup>(json, ContentSpaceSetup.RestrictedJsonTypes);
                }

                return _viewerRoot.ContentViewerSetup as PdfViewerSetup;
            }
        }
        
        /// <summary>
        /// Zero until a document has been opened.
        /// </summary>
        public int PageCount => _loadedDocument?.GetPageCount() ?? 0;
        public int CurrentPage => PdfViewerSetup?.Page ?? 0;
        
        public event Action<PdfViewer, int, int> OnCurrentPageChanged;

        /// <summary>
        /// Fills the hook only when nothing assigned it earlier, so a handler set before Awake is
        /// kept.
        /// </summary>
        private void Awake()
        {
            if (RequestNewState == null)
                RequestNewState = ApplyNewState;
        }

        public override void Setup(Transform contentParent, IContentViewer viewerRoot, ContentSetup contentSetup, out SynergyHttpError setupError)
        {
            base.Setup(contentParent, viewerRoot, contentSetup , out setupError);
            // The content stays hidden until LoadContentForType runs.
            _contentParent.gameObject.SetActive(false);
        }

        protected override void LoadContentForType()
        {
            _contentParent.gameObject.SetActive(true);

            _backPanel.gameObject.SetActive(true);
            
            CalculateScales(_contentParent);

            try
            {
                // If opening throws, the error is reported and the document stays unset, so the
                // layout and page restore below are skipped.
                _loadedDocument = new PDFDocument(_contentSetup.CachePath, "");
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                OnDocumentLoadFailed("Error loading document.");
            }

            if (_loadedDocument != null)
            {
                PdfViewerOnDocumentLoaded(_loadedDocument);
                ApplyStoredViewerStates();
            }
        }

        private void ApplyStoredViewerStates()
        {
            // The stored page goes through the normal request path. On first load it equals the
            // page already in the setup, and it still renders because nothing has rendered yet.
            GoToPage(PdfViewerSetup.Page);
            
            // Rendering finishes in a callback, so success is reported from the coroutine once a
            // texture exists rather than here.
            USCoroutines.StartCoroutine(WaitForSetupComplete());
        }
        
        public override ContentViewerSetup GetSpecificContentViewerSetup()
        {
            return PdfViewerSetup;
        }

        /// <summary>
        /// Resets the parent scale and derives provisional bounds from the width-to-height ratio of
        /// _sizeTransform. PdfViewerOnDocumentLoaded overwrites these bounds when a document opens.
        /// </summary>
        private void CalculateScales(Transform parent)
        {
            // reset the scale
            parent.localScale = DefaultScale;

            // calculate custom size ratio
            float pdfViewerRatio = _sizeTransform.sizeDelta.x / _sizeTransform.sizeDelta.y;
            
            // Example: an 800 by 600 sizeDelta gives bounds (1.333, 1, 0).
            _boundsSize = new Vector3(pdfViewerRatio, 1f, 0f);
        }

        /// <summary>
        /// Adds the page controls and fits the bounds to the first page only. The longer side of
        /// the prefab's RectTransform size is kept and the other side is shrunk to the page ratio.
        /// </summary>
        private void PdfViewerOnDocumentLoaded(PDFDocument pdfDocument)
        {
	        _viewerRoot.AddCustomContentUiObject(_pdfControlUIPrefab);
	        
            int documentWidth = pdfDocument.GetPageWidth(0);
            int documentHeight = pdfDocument.GetPageHeight(0);
            
            RectTransform boundsTransform = GetComponent<RectTransform>();
            Vector2 boundsSize = boundsTransform.sizeDelta; // predefined basis size from the prefab.
            
            // respect the same height, but resize the width to match the pdf page ratio.
            float maxBoundSize = Mathf.Max(boundsSize.x, boundsSize.y);
            
            // Example: bounds of 500 by 400 and an 842 by 595 page give heightRatio 0.707,
            // sizeDelta (500, 353.3) and bounds (1, 0.707, 1). A square page takes the else branch
            // with ratio 1.
            if (documentWidth > documentHeight)
            {
                float heightRatio = ((float)documentHeight / (float)documentWidth);
                
                boundsTransform.sizeDelta = new Vector2(maxBoundSize, maxBoundSize * heightRatio);
                
                _boundsSize = new Vector3(1f, heightRatio, 1f);
            }
            else
            {
                // force height and calculate width based on document ratio
                float widthRatio = ((float)documentWidth / (float)documentHeight);
                
                // With the same bounds, a 595 by 842 page gives sizeDelta (353.3, 500) and bounds
                // (0.707, 1, 1).
                boundsTransform.sizeDelta = new Vector2(maxBoundSize * widthRatio, maxBoundSize);
                
                _boundsSize = new Vector3(widthRatio, 1f, 1f);
            }
            
            _viewerRoot.UpdateUISize(boundsTransform.sizeDelta); 
        }

        /// <summary>
        /// Reports a CouldNotReadFile error with the message through the base class's load-error
        /// callback.
        /// </summary>
        private void OnDocumentLoadFailed(string errorMessage)
        {
            SynergyHttpError error = new SynergyHttpError(SynergyErrorStatus.CouldNotReadFile, errorMessage, true);
            _contentLoadError(error);
        }

        internal void GoToPage(int newPage)
        {
            // Out-of-range requests, including any request while PageCount is 0, are dropped
            // silently. A viewer loaded in a hidden space has not woken yet: its pages apply locally.
            if (newPage >= 0 && newPage < PageCount)
                (RequestNewState ?? ApplyNewState)(newPage);
        }
        
        public void ApplyNewState(int newPage)
        {
            Debug.LogFormat("[PDF Render] Apply new state - Page {0} -> {1}", newPage, _contentSetup.GetDisplayTitle());
            // The range is checked again because this method is public and can be called without
            // going through GoToPage.
            if(newPage < 0 || newPage >= PageCount)
                return;
            
            int oldPage = PdfViewerSetup.Page;

            if (oldPage == newPage && _didRenderFirstPage)
                return;

            // The page is stored before rendering starts, so CurrentPage and any setup read
            // meanwhile already show the new page. oldPage is kept for the event.
            PdfViewerSetup.Page = newPage;

            LoadAndDisplayPage(PdfViewerSetup.Page, () =>
            {
                _didRenderFirstPage = true;
                OnCurrentPageChanged?.Invoke(this, oldPage, PdfViewerSetup.Page);
            });
        }
        
        /// <summary>
        /// Computes a pixel size from the page size times _imageScale, clamps it, discards the old
        /// texture and renders asynchronously. onDone runs inside the render callback.
        /// </summary>
        private async void LoadAndDisplayPage(int page, Action onDone)
        {
            Vector2 pageSize = _loadedDocument.GetPageSize(page) * _imageScale;
            float pageWidthPx = pageSize.x;
            float pageHeightPx = pageSize.y;
            
            // Example with _maxSize 2048: a 3000 by 2000 page becomes 2048 by 1365.3, and a 1000
            // by 3000 page takes the second branch and becomes 682.7 by 2048. A 3000 by 3000 page
            // also takes the second branch and becomes 2048 by 2048.
            if (pageWidthPx > _maxSize && pageWidthPx > pageHeightPx)
            {
                pageHeightPx = (_maxSize * pageHeightPx / pageWidthPx);
                pageWidthPx = _maxSize;
            }
            else if (pageHeightPx > _maxSize)
            {
                pageWidthPx = (_maxSize * pageWidthPx / pageHeightPx);
                pageHeightPx = _maxSize;
            }
            
            // The previous page texture is freed before rendering, so the image shows no texture
            // until the callback assigns the new one.
            if(_pdfImage.texture != null)
            {
                // clean the garbage
                Destroy(_pdfImage.texture);
                _pdfImage.texture = null;
            }
            // Sizes are rounded to whole pixels, so 1365.3 becomes 1365.
            _loadedDocument.Renderer.RenderPageToTextureAsyncMILAREX(_loadedDocument.GetPage(page), Mathf.RoundToInt(pageWidthPx), Mathf.RoundToInt(pageHeightPx), true, (newTexture) =>
            {
                if (newTexture != null)
                {
                    // A negative bias picks sharper mip levels, and trilinear filtering blends
                    // between them.
                    newTexture.mipMapBias = _TextureMipMapBias;
                    newTexture.filterMode = FilterMode.Trilinear;
                }

                // A texture assigned in the meantime by an overlapping render is destroyed before
                // the new one replaces it.
                if (_pdfImage.texture != null && _pdfImage.texture != newTexture)
                    Destroy(_pdfImage.texture);
                _pdfImage.texture = newTexture;
                
                onDone();
            });
        }

        /// <summary>
        /// On the first page this request falls below the range and GoToPage drops it. GoToNextPage
        /// behaves the same way on the last page.
        /// </summary>
        internal void GoToPreviousPage()
        {
            GoToPage(PdfViewerSetup.Page - 1);
        }
        
        internal void GoToNextPage()
        {
            GoToPage(PdfViewerSetup.Page + 1);
        }

        public override Vector3 GetContentSize()
        {
            // Always (1, 1, 1), because the readonly field keeps its initial value.
            return _sizeScale;
        }

        public override Vector3 GetBoundsSize()
        {
            return _boundsSize;
        }

        public override void DestroyViewer()
        {
            // CLEANUP SECTION

            // 1. clean the pdf document file
            if (_loadedDocument != null)
                _loadedDocument.Dispose();
            _loadedDocument = null;

            // 2. and clean the garbage
            if (_pdfImage.texture != null)
            {
                DestroyImmediate(_pdfImage.texture);
                Resources.UnloadAsset(_pdfImage.texture);
            }
        }

        /// <summary>
        /// Polls at the end of each frame until a page texture is assigned, then reports success.
        /// It keeps waiting for as long as no texture arrives.
        /// </summary>
        IEnumerator WaitForSetupComplete()
        {
            while (_pdfImage.texture == null)
                yield return new WaitForEndOfFrame();
            _contentLoadedSuccesfully();
            Debug.Log("[PDF Render] Finished -> "+ _contentSetup.GetDisplayTitle());
        }
    }
}
