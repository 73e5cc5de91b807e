/*
 * Builds a grid of IotDashboardCell tiles from a dashboard deserialized from the file payload,
 * registers each enabled data point with the IotContentManager for live updates, and writes the
 * dashboard back into the payload when values or layout change. The Horizontal layout fills rows
 * of up to CellRowCount cells; the other layout fills columns of up to CellRowCount. Each column
 * is as wide as its widest cell, clamped to the min and max. After a layout change it waits one
 * physics step, then shifts or shrinks the viewer root if its box overlaps geometry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BelvoTo.InternalBackend;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem.Viewers
{
    /// <summary>
    /// Creates and manages the dashboard layout
    /// </summary>
    public class IotDashboardViewer : Base2DViewer
    {
        [Header("References")]
        [SerializeField]
        public GameObject ContentPanel;
        [SerializeField]
        public HorizontalLayoutGroup HorizontalLayoutGroup;

        [Header("Prefabs")]
        [SerializeField]
        public GameObject DataPointPrefab;
        [SerializeField]
        public GameObject ColumnPrefab;

        [Header("Layout")]
        [SerializeField]
        public float CellMinWidth = 300;
        [SerializeField]
        public float CellMaxWidth = 600;
        [SerializeField]
        public float CellHeight = 225;
        [SerializeField]
        public int CellRowCount = 5;


        public delegate void DashboardUpdatedDelegate();

        /// <summary>
        /// Event triggered when the dashboard layout is updated
        /// If there are any physical 3D elements overlapping the viewer they should be updated
        /// </summary>
        public DashboardUpdatedDelegate OnLayoutUpdated { get; set; }
        /// <summary>
        /// Event triggered when the value of the dashboard is sought to be updated
        /// </summary>
        public DashboardUpdatedDelegate OnValuesUpdated { get; set; }

        private IotDashboard _iotDashboard;
        /// <summary>
        /// Until SetupDashboard creates _iotDashboard, Layout reads as Horizontal and assigning it
        /// does nothing.
        /// </summary>
        public IotDashboard.Layout Layout
        {
            get => _iotDashboard?.CurrentLayout ?? IotDashboard.Layout.Horizontal;
            set
            {
                if (_iotDashboard != null)
                {
                    _iotDashboard.CurrentLayout = value;
                    ChangeLayout();
                }
            }
        }

        /// <summary>
        /// Both arrays are indexed [column][row]; slots past the last data point stay null, which
        /// the neighbour and width lookups treat as empty.
        /// </summary>
        private IotDataPoint[][] _dataPoints;


        private IotDashboardCell[][] _dashboardCells;


        /// <summary>
        /// Called when the IotDashboardViewer terminates.
        /// </summary>
        void OnDestroy()
        {
            // Skips unregistering while the application is quitting; otherwise each enabled data
            // point's callback is removed.
            if (global::Synergy.SynergyAppState.PlatformState.IsQuitting)
                return;

            RemoveDataPoints();
        }

        /// <summary>
        /// Serializes the dashboard to JSON
        /// </summary>
        /// <returns></returns>
        public string ToJson()
        {
            return _iotDashboard?.ToJson();
        }

        /// <summary>
        /// see <see cref="Base2DViewer.LoadContentForType"/>
        /// </summary>
        protected override void LoadContentForType()
        {
            // Keeps the parent's x and y scale but forces z to 1.
            _contentParent.transform.localScale = new Vector3(_contentParent.transform.localScale.x, _contentParent.transform.localScale.y, 1);
            SetupDashboard(_contentSetup.File.Payload);
            _contentLoadedSuccesfully.Invoke();
        }

        private void RemoveDataPoints()
        {
            if (_iotDashboard != null)
            {
                foreach (var dataPoint in _iotDashboard.EnabledDataPoints)
                {
                    // If no IotContentManager is found, the ?. skips the call and nothing is
                    // unregistered.
                    ContentSpaceManager.GetManager<IotContentManager>()?.RemoveDataPoint(dataPoint, OnValueUpdated);
                };
            }
        }

        /// <summary>
        /// Sets up the dashboard from a JSON payload
        /// </summary>
        /// <param name="payload">JSON string to deserialize from</param>
        public void SetupDashboard(string payload)
        {
            // Drops the previous dashboard's subscriptions first, so reloading a payload leaves no
            // old callbacks pointing at OnValueUpdated.
            RemoveDataPoints();

            _iotDashboard = IotDashboard.FromJson(payload);

            LayoutDashboard();

            foreach (var dataPoint in _iotDashboard.EnabledDataPoints)
            {
                ContentSpaceManager.GetManager<IotContentManager>()?.AddDataPoint(dataPoint, OnValueUpdated);
            };

            // Requests an update right after registration; values arrive through OnValueUpdated.
            ContentSpaceManager.GetManager<IotContentManager>()?.ForceUpdate();
        }

        /// <summary>
        /// see <see cref="Base2DViewer.IsDrawable"/>
        /// </summary>
        public override bool IsDrawable()
        {
            // IotDashboard is not drawable
            return false;
        }

        private void ChangeLayout()
        {
            LayoutDashboard();
            // Saving here writes the newly chosen layout into the file payload through ToJson.
            SaveDashboard();

            OnLayoutUpdated?.Invoke();

            // The coroutine defers the overlap test until after the next fixed update.
            StartCoroutine(CheckCollisionOnLayout());
        }

        private IEnumerator CheckCollisionOnLayout()
        {
            // Fixed update here to ensure if the colliders have been rebuilt
            yield return new WaitForFixedUpdate();

            // Moving is tried before shrinking; bounds visibility is refreshed either way, even
            // when neither fit succeeds.
            if (TryFitMove())
            {
                _viewerRoot.BoundsVisibilityUpdated(false);
                yield break;
            }
            
            TryFitScale();
            
            _viewerRoot.BoundsVisibilityUpdated(false);
        }

        private bool TryFitMove()
        {
            // Moves along the axis the layout grows in: right for Horizontal, up otherwise.
            Vector3 dir = Layout == IotDashboard.Layout.Horizontal ? _viewerRoot.transform.right : _viewerRoot.transform.up;

            // Tries offsets of 0, 0.1, 0.2 and so on times the root's x scale, positive then
            // negative at each step; step 0 tests the current spot first. With x scale 1.5, step
            // 0.3 moves 0.45 world units.
            for (var step = 0f; step <= 0.8f; step += 0.1f)
            {
                var nextMove = _viewerRoot.transform.position + (dir * step * _viewerRoot.transform.localScale.x);
                if (!IsColliding(nextMove, _viewerRoot.transform.localScale.x))
                {
                    _viewerRoot.SetPosition(nextMove);
                    return true;
                }


                var nexMoveNeg = _viewerRoot.transform.position - (dir * step * _viewerRoot.transform.localScale.x);

                if (!IsColliding(nexMoveNeg, _viewerRoot.transform.localScale.x))
                {
                    _viewerRoot.SetPosition(nexMoveNeg);
                    return true;
                }
            }

            return false;
        }

        private bool TryFitScale()
        {
            // Shrinks uniformly from the current x scale in 0.1 steps while at least 0.5, e.g.
            // 1.0, 0.9, 0.8; if none fits, the root keeps the last scale tried.
            for (var step = _viewerRoot.transform.localScale.x; step >= 0.5f; step -= 0.1f)
            {
                _viewerRoot.SetScale(Vector3.one * step);
                if (!IsColliding(_viewerRoot.transform.position, step))
                {
                    _viewerRoot.SetScale(Vector3.one * step);

                    return true;
                }
            }

            return false;
        }

        private bool IsColliding(Vector3 position, float scale)
        {
            var boxCollider = _viewerRoot.GetComponent<BoxCollider>();
            // The test box sits half the collider depth behind the root along its forward axis,
            // with half-extents scaled by the given factor, and checks layer 0 plus
            // TeleportSurface.
            return Physics.CheckBox(position - _viewerRoot.transform.forward * boxCollider.size.z / 2, boxCollider.size * scale / 2, _viewerRoot.transform.rotation, 1 | 1 << LayerMask.NameToLayer("TeleportSurface"));
        }

        private void LayoutDashboard()
        {
            // Unity's Destroy is deferred to the end of the frame, so old columns still exist
            // while new ones are added.
            foreach (Transform child in ContentPanel.transform)
            {
                Destroy(child.gameObject);
            }

            // Column and row counts come from the layout and the number of enabled data points;
            // see GetColumnCount and GetRowCount.
            _dataPoints = new IotDataPoint[GetColumnCount()][];
            _dashboardCells = new IotDashboardCell[GetColumnCount()][];

            for (var x = 0; x < GetColumnCount(); x++)
            {
                _dataPoints[x] = new IotDataPoint[GetRowCount()];
                _dashboardCells[x] = new IotDashboardCell[GetRowCount()];

                var column = Instantiate(ColumnPrefab, ContentPanel.transform);
                var gridLayoutGroup = column.GetComponent<GridLayoutGroup>();

                var iotDashboardCells = new List<IotDashboardCell>();

                for (var y = 0; y < GetRowCount(); y++)
                {
                    // With CellRowCount 5 and 12 points, Horizontal gives 5 columns by 3 rows, and
                    // x=2, y=1 maps to index 7; the other layout gives 3 columns by 5 rows, and
                    // x=1, y=2 maps to 7. Indexes of 12 or more leave an empty slot.
                    int dataPointIndex = Layout == IotDashboard.Layout.Horizontal ? y * CellRowCount + x : x * CellRowCount + y;

                    if(dataPointIndex >= 0 && dataPointIndex < _iotDashboard.EnabledDataPoints.Count)
                    {
                        var dataPoint = _iotDashboard.EnabledDataPoints[dataPointIndex];

                        var dataPointInstance = Instantiate(DataPointPrefab, gridLayoutGroup.transform);
                        var iotDashboardCell = dataPointInstance.GetComponent<IotDashboardCell>();

                        iotDashboardCell.DataPoint = dataPoint;
                        iotDashboardCell.Device = _iotDashboard.GetDevice(dataPoint);

                        iotDashboardCells.Add(iotDashboardCell);

                        _dataPoints[x][y] = dataPoint;
                        _dashboardCells[x][y] = iotDashboardCell;
                    }
                }

                // Width is computed only after the column's cells are stored, because
                // GetColumnWidth reads them from _dashboardCells.
                var columnWidth = GetColumnWidth(x);

                gridLayoutGroup.cellSize = new Vector2(columnWidth, CellHeight);

                foreach (var iotDashboardCell in iotDashboardCells)
                {
                    iotDashboardCell.SetSize(columnWidth, CellHeight);
                }
            }

            // A second pass is needed because a cell's right or lower neighbour exists only after
            // the grid is fully filled.
            for (int x = 0; x < GetColumnCount(); x++)
            {
                for (int y = 0; y < GetRowCount(); y++)
                {
                    var cell = GetCellAtPosition(x, y);

                    if (cell != null)
                    {
                        // Each overlap panel is shown only on sides that have a neighbouring cell,
                        // so edge cells hide their outer panels.
                        cell.OverlapPanelLeft.SetActive(GetCellAtPosition(x - 1, y) != null);
                        cell.OverlapPanelRight.SetActive(GetCellAtPosition(x + 1, y) != null);
                        cell.OverlapPanelTop.SetActive(GetCellAtPosition(x, y - 1) != null);
                        cell.OverlapPanelBottom.SetActive(GetCellAtPosition(x, y + 1) != null);

                    }
                }
            }


            // The viewer's size is the sum of column widths by CellHeight times rows;
            // OnContentResized tells the root that the size changed.
            GetComponent<RectTransform>().sizeDelta = new Vector2(GetRowWidth(), CellHeight *  GetRowCount());
            _viewerRoot.OnContentResized();
        }

        private bool IsInsideGrid(int x, int y)
        {
            if (_dataPoints == null)
                return false;

            // Rows are checked against the column's own array length.
            if (x < 0 || x >= _dataPoints.Length || y < 0 || y >= _dataPoints[x].Length)
                return false;

            return true;
        }

        private IotDashboardCell GetCellAtPosition(int x, int y)
        {
            if (_dashboardCells == null)
                return null;

            if (!IsInsideGrid(x, y))
                return null;

            return _dashboardCells[x][y];
        }

        /// <summary>
        /// see <see cref="Base2DViewer.HasBackfacingBackground"/>
        /// </summary>
        public override bool HasBackfacingBackground()
        {
            return false;
        }

        /// <summary>
        /// see <see cref="Base2DViewer.GetContentSize"/>
        /// </summary>
        public override Vector3 GetContentSize()
        {
            // Divides UI units by 1000, so three 300-wide columns and two 225-high rows give 0.9
            // by 0.45.
            return new Vector3(GetRowWidth() / 1000, CellHeight * GetRowCount() / 1000, 1.0f);
        }

        /// <summary>
        /// see <see cref="Base2DViewer.GetContentSize"/>
        /// </summary>
        public override Vector3 GetBoundsSize()
        {
            return GetContentSize();
        }

        private float GetColumnWidth(int column)
        {
            float columnWidth = 0;

            for (var row = 0; row < GetRowCount(); row++)
            {
                var cell = GetCellAtPosition(column, row);
                if (cell != null)
                {
                    columnWidth = Mathf.Max(columnWidth, cell.GetCalculatedWidth());
                }
            }

            // Clamps to the min and max: a widest cell of 250 gives 300 and one of 700 gives 600;
            // a column with no cells gets CellMinWidth.
            return Mathf.Max(CellMinWidth, Mathf.Min(CellMaxWidth, columnWidth));
        }

        private float GetRowWidth()
        {
            var rowWidth = 0f;

            for (int column = 0; column < GetColumnCount(); column++)
                rowWidth += GetColumnWidth(column);

            return rowWidth;
        }

        private int GetColumnCount()
        {
            // Without a dashboard, the fallback grid is CellRowCount columns by one row.
            if (_iotDashboard == null)
                return CellRowCount;

            if (Layout == IotDashboard.Layout.Horizontal)
                return Mathf.Min(CellRowCount, _iotDashboard.EnabledDataPoints.Count);

            return Mathf.CeilToInt((float)_iotDashboard.EnabledDataPoints.Count / (float)CellRowCount);
        }

        private int GetRowCount()
        {
            if (_iotDashboard == null)
                return 1;

            if (Layout == IotDashboard.Layout.Horizontal)
                return Mathf.CeilToInt((float)_iotDashboard.EnabledDataPoints.Count / (float)CellRowCount);

            return Mathf.Min(CellRowCount, _iotDashboard.EnabledDataPoints.Count);
        }

        private void OnValueUpdated(IotDataPoint dataPoint)
        {
            // Stores the new value, notifies listeners and persists the payload on each incoming
            // update.
            _iotDashboard.SetValue(dataPoint);
            OnValuesUpdated?.Invoke();
            SaveDashboard();
        }

        private void SaveDashboard()
        {
            if (_iotDashboard != null)
            {
                // Without a file in the content setup, nothing is written back.
                if (_contentSetup?.File != null)
                {
                    _contentSetup.File.Payload = _iotDashboard.ToJson();
                }
            }
        }

        /// <summary>
        /// Sets the GraphicRaycaster component on dashboard, to turn off/on raycasting
        /// Used when the Dashboard is resized to avoid bad collisions when in edit mode
        /// </summary>
        /// <param name="enable"></param>
        public void SetGraphicRaycasterEnabledState(bool enable)
        {
            // Walks the whole grid and skips empty slots and cells that have no GraphicRaycaster.
            for (var x = 0; x < GetColumnCount(); x++)
            {
                for (var y = 0; y < GetRowCount(); y++)
                {
                    IotDashboardCell cell = GetCellAtPosition(x, y);

                    if (cell != null)
                    {
                        GraphicRaycaster graphicRaycaster = cell.GetComponent<GraphicRaycaster>();

                        if(graphicRaycaster!= null)
                        {
                            graphicRaycaster.enabled = enable;
                        }
                    }
                }
            }
        }
    }
}
