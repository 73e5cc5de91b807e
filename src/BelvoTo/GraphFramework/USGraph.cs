/*
 * Draws several data lines into one shared UI graph area with common axes. MakeNewGraphLine
 * rejects short or duplicate-labelled input, lays out the axes, normalizes the data into 0–1 using
 * given or data-derived bounds, creates the axis labels once and rewrites their text from the
 * newest line, places the zero and line labels, then attaches a GraphDrawer to GraphArea and
 * records the line in Lines and LineOrder. The two collections must stay in step: LineOrder fixes
 * z stacking and decides which line the shared axis labels describe after RemoveLine.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.GraphFramework
{
    public class USGraph : MonoBehaviour
    {
        // Public Editor variables
        [Header("Graph Setup")]
        public RectTransform GraphArea;

        [Header("Graph Graphics Settings - Don't change after first graph drawn")]
        public Material BaseLineMaterial;
        public Material BasePointMaterial;
        public bool DrawGraphPoints;
        public float PointSize = -1;
        public bool DrawAsCircle = true;
        public float GraphLineThickness = -1;
        public float AxisThickness = -1; // -1 means determined automatically
        public float AxisOvershoot;
        /// <summary>
        /// Must not be 1: the label spacing divides by (count - 1), so CreateAxisLabels warns and
        /// creates no labels for that axis.
        /// </summary>
        public int NumberOfYLabels = 5;
        public int NumberOfXLabels = 5;
        public bool AddY0Label;
        public bool DrawLineLabel = true;
        public Color AxixColor = Color.white;

        public List<Color> PointColors = new List<Color>();
        public List<Color> LineColors = new List<Color>();
        public GameObject YAxisLabelPrefab;
        public GameObject XAxisLabelPrefab;
        public GameObject LineLabelPrefab;
        public GraphDrawer.LineType LineType;

        // Internal variables
        private Image yAxis;
        private Image xAxis;
        /// <summary>
        /// A single extra "0" label on the y axis. Create0Label creates it when first needed and
        /// destroys it whenever the current range does not cross zero.
        /// </summary>
        private GameObject YAxis0Label;

        /// <summary>
        /// Keyed by label, so adding a second line with a label that is already present throws an
        /// ArgumentException.
        /// </summary>
        Dictionary<string, GraphInfo> Lines = new Dictionary<string, GraphInfo>();

        /// <summary>
        /// Labels in insertion order. The first entry's line supplies the x/y position shared by
        /// all lines in OffsetLinesToPreventZfight, and the last entry's bounds drive the axis
        /// labels after a removal.
        /// </summary>
        List<string> LineOrder = new List<string>();

        /// <summary>
        /// Created once and reused for every line; only their text, color and visibility change.
        /// </summary>
        List<GraphLabel> YAxisLabels = new List<GraphLabel>();
        List<GraphLabel> XAxisLabels = new List<GraphLabel>();

        int colorSelectorCount;

        /// <summary>
        /// Per-line state: the bounds used for normalizing (NormalizeData writes auto-sized bounds
        /// back here), the normalized points, the line's GraphDrawer component, its name label and
        /// its color.
        /// </summary>
        private class GraphInfo
        {
            public float xMax;
            public float xMin;
            public float yMax;
            public float yMin;
            public GraphDrawer graph;

            public List<Vector2> NormalizedData;

            public GameObject LineLabel;
            public Color color;

            public GraphInfo(float xmin, float xmax, float ymin, float ymax)
            {
                xMax = xmax;
                xMin = xmin;
                yMax = ymax;
                yMin = ymin;
            }

            public void DebugPrint()
            {
                Debug.Log("Xmin: " + xMin + "  Xmax: " + xMax + "\nYmin: " + yMin + "  Ymax: " + yMax);
            }
        }

        public void MakeNewGraphLine(List<Vector2> unformattedData, string lable, Color linecolor, float yMin = 0, float yMax = 0, float xMin = 0, float xMax = 0)
        {
            // Fewer than two points only logs a warning and returns; nothing is created and
            // nothing is thrown.
            if (unformattedData.Count < 2)
            {
                Debug.LogWarning("Too little data stopping!");
                return;
            }

            if (Lines.ContainsKey(lable))
            {
                throw new System.ArgumentException("A line with this label already exists.", "lable");
            }

            // Equal min and max on an axis, such as the default 0 and 0, tell NormalizeData to
            // size that axis from the data.
            GraphInfo graphInfo = new GraphInfo(xMin, xMax, yMin, yMax);
            graphInfo.color = linecolor;

            // Labels are created before the line is registered; a duplicate label is rejected
            // above, before any axes or labels are touched.
            DrawAxis();

            //Normalize data into range 0-1
            graphInfo.NormalizedData = NormalizeData(unformattedData, graphInfo);

            // Draw Labels
            CreateAxisLabels();

            // Update Labels
            UpdateAxisLabels(graphInfo);

            // Create 0 label
            Create0Label(graphInfo);

            // Create and update line label
            MakeAndPlaceLineLabel(graphInfo, lable);

            //Draw the line;
            graphInfo.graph = DrawLine(graphInfo.NormalizedData, lable, LineType);
            // Duplicate labels were rejected above, so this Add does not throw for them.
            Lines.Add(lable, graphInfo);
            // Must follow the Lines.Add above, because OffsetLinesToPreventZfight looks up every
            // LineOrder entry in Lines and expects the new line to be there.
            LineOrder.Add(lable);

            // Restacks every line, not just the new one, because z depends on each line's position
            // in LineOrder.
            OffsetLinesToPreventZfight();

            // The axis labels already took this color through graphInfo.color in UpdateAxisLabels;
            // this colors the line's own renderers.
            SetupLineColors(graphInfo, linecolor);
        }

        public bool RemoveLine(string label)
        {
            if (!Lines.ContainsKey(label))
            {
                return false;
            }

            // The GraphDrawer is a component on GraphArea's shared GameObject, so only that
            // component is destroyed, after its own RemoveGraph cleanup has run.
            Lines[label].graph.RemoveGraph();
            Destroy(Lines[label].LineLabel);
            Destroy(Lines[label].graph);
            Lines.Remove(label);

            // Labels are unique keys in Lines, so at most one entry matches, and the loop stops
            // there.
            for (int i = 0; i < LineOrder.Count; i++)
            {
                if (LineOrder[i] == label)
                {
                    LineOrder.RemoveAt(i);
                    break;
                }
            }

            // While lines remain, the axis labels and zero label switch to the newest remaining
            // line's bounds. When the last line is removed they are left showing the removed
            // line's values.
            if (Lines.Count != 0)
            {
                UpdateAxisLabels(Lines[LineOrder.Last()]);
                Create0Label(Lines[LineOrder.Last()]);
            }

            return true;
        }

        public int GetNumberOfLines()
        {
            return Lines.Count;
        }

        /// <summary>
        /// Maps each point to ((x - xMin) / (xMax - xMin), (y - yMin) / (yMax - yMin)). Example: y
        /// values 1, 200 and -200 give yMin -200 and yMax 200, so y = 1 maps to 201 / 400 = 0.5025.
        /// </summary>
        List<Vector2> NormalizeData(List<Vector2> unformattedData, GraphInfo graphInfo)
        {
            List<Vector2> newNormalizedData = new List<Vector2>(unformattedData.Count);
            // Auto-size: scan for the minimum and maximum, starting from the first point, which
            // exists because the caller requires at least two points.
            if (graphInfo.yMin == graphInfo.yMax)
            {
                // Y is Auto sized
                graphInfo.yMin = unformattedData[0].y;
                graphInfo.yMax = unformattedData[0].y;

                for (int i1 = 0; i1 < unformattedData.Count; i1++)
                {
                    if (unformattedData[i1].y < graphInfo.yMin)
                    {
                        graphInfo.yMin = unformattedData[i1].y;
                    }

                    if (unformattedData[i1].y > graphInfo.yMax)
                    {
                        graphInfo.yMax = unformattedData[i1].y;
                    }
                }
            }

            if (graphInfo.xMin == graphInfo.xMax)
            {
                // x is auto sized
                graphInfo.xMin = unformattedData[0].x;
                graphInfo.xMax = unformattedData[0].x;

                for (int i1 = 0; i1 < unformattedData.Count; i1++)
                {
                    if (unformattedData[i1].x < graphInfo.xMin)
                    {
                        graphInfo.xMin = unformattedData[i1].x;
                    }

                    if (unformattedData[i1].x > graphInfo.xMax)
                    {
                        graphInfo.xMax = unformattedData[i1].x;
                    }
                }
            }

            // Reached only when every value on the axis is equal, since equal bounds given by the
            // caller trigger auto-sizing first. Widening by 1 each way keeps the divisor at 2
            // instead of 0; for example, all y = 5 gives range 4 to 6, and every point maps to
            // 0.5.
            if (graphInfo.xMin == graphInfo.xMax)
            {
                graphInfo.xMin -= 1;
                graphInfo.xMax += 1;
            }

            if (graphInfo.yMin == graphInfo.yMax)
            {
                graphInfo.yMin -= 1;
                graphInfo.yMax += 1;
            }

            var deltaY = graphInfo.yMax - graphInfo.yMin;
            var deltaX = graphInfo.xMax - graphInfo.xMin;
            for (int i = 0; i < unformattedData.Count; i++)
            {
                // Bounds given by the caller are not clamped to the data, so points outside them
                // map below 0 or above 1.
                newNormalizedData.Add(new Vector2((unformattedData[i].x - (graphInfo.xMin)) / deltaX, (unformattedData[i].y - (graphInfo.yMin)) / deltaY));
            }

            return newNormalizedData;

        }

        /// <summary>
        /// Instantiates the label prefabs only while the lists are empty and spaces them evenly
        /// from GraphArea.offsetMin to offsetMax; for example, 5 labels sit at fractions 0, 0.25,
        /// 0.5, 0.75 and 1.
        /// </summary>
        void CreateAxisLabels()
        {
            // Check if we already have labels created
            if (YAxisLabels.Count == 0)
            {
                if (NumberOfYLabels == 1)
                {
                    Debug.LogWarning("Number of Axis Labels cannot be 1");
                }
                else
                {
                    for (int i = 0; i < NumberOfYLabels; i++)
                    {
                        GameObject label = Instantiate(YAxisLabelPrefab, transform);

                        var labelComponent = label.GetComponentInChildren<GraphLabel>();
                        if (labelComponent == null)
                        {
                            Debug.LogWarning("Could not find GraphLabel component in Y Axis Label Prefab!");
                            // A Y prefab without a GraphLabel stops only the Y loop; the X section
                            // below still runs.
                            break;
                        }

                        if (labelComponent.TemplateRoot == null || labelComponent.LabelText == null)
                        {
                            Debug.LogWarning("GraphLabel not configured in Y Axis Label Prefab!");
                        }
                        YAxisLabels.Add(labelComponent);

                        // Y labels sit on the left edge of the graph area at their fraction of its
                        // height.
                        label.transform.localPosition = new Vector3(GraphArea.offsetMin.x, Mathf.Lerp(GraphArea.offsetMin.y, GraphArea.offsetMax.y, (i) / (NumberOfYLabels - 1f)), 0);

                    }
                }

            }

            if (XAxisLabels.Count == 0)
            {
                if (NumberOfXLabels == 1)
                {
                    Debug.LogWarning("Number of Axis Labels cannot be 1");
                    return;
                }

                for (int i = 0; i < NumberOfXLabels; i++)
                {
                    GameObject label = Instantiate(XAxisLabelPrefab, transform);

                    var labelComponent = label.GetComponentInChildren<GraphLabel>();

                    if (labelComponent == null)
                    {
                        Debug.LogWarning("Could not find GraphLabel component in X Axis Label Prefab!");
                        // A missing GraphLabel in the X prefab ends label creation for this call.
                        return;
                    }

                    if (labelComponent.TemplateRoot == null || labelComponent.LabelText == null)
                    {
                        Debug.LogWarning("GraphLabel not configured in X Axis Label Prefab!");
                    }

                    XAxisLabels.Add(labelComponent);

                    label.transform.localPosition = new Vector3(Mathf.Lerp(GraphArea.offsetMin.x, GraphArea.offsetMax.x, (i) / (NumberOfXLabels - 1f)), GraphArea.offsetMin.y, 0);

                }
            }
        }

        /// <summary>
        /// Reactivates any labels that Create0Label hid, then writes values interpolated across the
        /// line's bounds with one decimal. Text longer than six characters falls back to two
        /// significant digits; for example, 12345.6 becomes "1.2E+04". Only Y labels take the
        /// line's color.
        /// </summary>
        void UpdateAxisLabels(GraphInfo graphInfo)
        {
            // activate all labels
            for (int i = 0; i < YAxisLabels.Count; i++)
            {
                YAxisLabels[i].TemplateRoot.SetActive(true);
            }
            for (int i = 0; i < XAxisLabels.Count; i++)
            {
                XAxisLabels[i].TemplateRoot.SetActive(true);
            }

            // update all labels
            for (int i = 0; i < YAxisLabels.Count; i++)
            {
                YAxisLabels[i].LabelText.text = Mathf.Lerp(graphInfo.yMin, graphInfo.yMax, (i) / (NumberOfYLabels - 1f)).ToString("F1") ?? "";
                YAxisLabels[i].LabelText.color = graphInfo.color;

                if (YAxisLabels[i].LabelText.text.Length > 6)
                {
                    YAxisLabels[i].LabelText.text = Mathf.Lerp(graphInfo.yMin, graphInfo.yMax, (i) / (NumberOfYLabels - 1f)).ToString("G2") ?? "";
                }
            }
            for (int i = 0; i < XAxisLabels.Count; i++)
            {
                XAxisLabels[i].LabelText.text = Mathf.Lerp(graphInfo.xMin, graphInfo.xMax, (i) / (NumberOfXLabels - 1f)).ToString("F1") ?? "";

                if (XAxisLabels[i].LabelText.text.Length > 6)
                {
                    XAxisLabels[i].LabelText.text = Mathf.Lerp(graphInfo.xMin, graphInfo.xMax, (i) / (NumberOfXLabels - 1f)).ToString("G2") ?? "";
                }
            }
        }

        /// <summary>
        /// Shows the zero label only when the y range strictly straddles zero, placing it at the
        /// fraction -yMin / (yMax - yMin) of the area's height; for example, -200 to 200 puts it at
        /// 0.5. A range that touches or misses zero destroys any existing zero label. With
        /// AddY0Label off, the method returns without touching an existing label.
        /// </summary>
        void Create0Label(GraphInfo graphInfo)
        {
            if (!AddY0Label)
                return;

            if (graphInfo.yMax <= 0)
            {
                Destroy(YAxis0Label);
                return;
            }

            if (graphInfo.yMin >= 0)
            {
                Destroy(YAxis0Label);
                return;
            }

            var yPos = (0 - graphInfo.yMin) / (graphInfo.yMax - graphInfo.yMin);


            // An existing zero label is reused and only moved; its text is set once, on creation.
            if (YAxis0Label == null)
            {
                YAxis0Label = Instantiate(YAxisLabelPrefab, transform);
                var labelComponent = YAxis0Label.GetComponentInChildren<Text>();
                if (labelComponent == null)
                {
                    Debug.LogWarning("No text in Axis label prefab!");
                    Destroy(YAxis0Label);
                    return;
                }
                labelComponent.text = "0";
            }

            YAxis0Label.transform.localPosition = new Vector3(GraphArea.offsetMin.x, Mathf.LerpUnclamped(GraphArea.offsetMin.y, GraphArea.offsetMax.y, yPos), 0);

            // if this creates an overlapping label remove another
            // ASSUMES YAxisLabels are in ascending order
            for (int i = 0; i < YAxisLabels.Count; i++)
            {
                if (Mathf.Abs(YAxisLabels[i].TemplateRoot.transform.localPosition.y - YAxis0Label.transform.localPosition.y) < Mathf.Abs(((RectTransform)YAxisLabelPrefab.transform).offsetMax.y) + Mathf.Abs(((RectTransform)YAxisLabelPrefab.transform).offsetMin.y))
                {
                    YAxisLabels[i].TemplateRoot.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Puts the line's name at the right edge of the graph area, level with its last normalized
        /// point. LerpUnclamped lets the label sit outside the area when that point falls outside
        /// 0–1.
        /// </summary>
        void MakeAndPlaceLineLabel(GraphInfo graphInfo, string label)
        {
            if (!DrawLineLabel)
                return;

            if (LineLabelPrefab == null)
            {
                Debug.LogWarning("No Line Label prefab specified, skipping...");
                return;
            }

            graphInfo.LineLabel = Instantiate(LineLabelPrefab, transform);
            graphInfo.LineLabel.transform.localPosition = new Vector3(GraphArea.offsetMax.x, Mathf.LerpUnclamped(GraphArea.offsetMin.y, GraphArea.offsetMax.y, graphInfo.NormalizedData.Last().y), 0);;
            Text line_label_text = graphInfo.LineLabel.GetComponentInChildren<Text>();
            if (line_label_text == null)
            {
                Debug.LogWarning("No Text found in Line Label prefab!");
                Destroy(graphInfo.LineLabel);
                return;
            }
            line_label_text.text = label;
        }

        void OffsetLinesToPreventZfight()
        {
            var OffsetValue = Mathf.Max(GraphArea.offsetMax.x, GraphArea.offsetMax.y) * -0.00001f;

            var staticX = Lines[LineOrder[0]].graph.GetLineObject().transform.localPosition.x;
            var staticY = Lines[LineOrder[0]].graph.GetLineObject().transform.localPosition.y;
            for (int i = 0; i < LineOrder.Count; i++)
            {
                Lines[LineOrder[i]].graph.GetLineObject().transform.localPosition = new Vector3(staticX, staticY, OffsetValue * i * 2 + OffsetValue);
                Lines[LineOrder[i]].graph.GetPointObject().transform.localPosition = new Vector3(staticX, staticY, OffsetValue * i * 2 + OffsetValue * 2);
            }
        }

        void SetupLineColors(GraphInfo graphInfo, Color lineColor)
        {
            graphInfo.graph.GetPointsRenderer().material.color = lineColor;
            graphInfo.graph.GetLineRenderer().material.color = lineColor;
        }

        /// <summary>
        /// An automatic thickness of 0.25% of the graph's height is computed once; writing it back
        /// means the -1 check does not match again. For example, a height of 400 gives 1.
        /// </summary>
        private void DrawAxis()
        {
            if (AxisThickness == -1)
            {
                AxisThickness = GraphArea.sizeDelta.y * 0.0025f;
            }

            // The axis objects are created once and laid out again on every call. Scale, position
            // and rotation are reset because assigning transform.parent keeps the object's world
            // transform.
            if (yAxis == null)
            {
                GameObject tempAxis = new GameObject("yAxis");
                tempAxis.transform.parent = transform;
                yAxis = tempAxis.AddComponent<Image>();
            }

            yAxis.rectTransform.localScale = Vector2.one;
            yAxis.rectTransform.localPosition = Vector3.zero;
            yAxis.rectTransform.localRotation = Quaternion.identity;

            // The y axis is 2 × thickness wide, centred on the left edge, and extends
            // AxisOvershoot above the area and AxisOvershoot plus thickness below it.
            yAxis.rectTransform.offsetMin = GraphArea.offsetMin - new Vector2(AxisThickness, AxisOvershoot + AxisThickness);
            yAxis.rectTransform.offsetMax = new Vector2(GraphArea.offsetMin.x + AxisThickness, GraphArea.offsetMax.y + AxisOvershoot);

            if (xAxis == null)
            {
                GameObject tempAxis = new GameObject("xAxis");
                tempAxis.transform.parent = transform;
                xAxis = tempAxis.AddComponent<Image>();
            }

            xAxis.rectTransform.localScale = Vector2.one;
            xAxis.rectTransform.localPosition = Vector3.zero;
            xAxis.rectTransform.localRotation = Quaternion.identity;

            // The x axis is 2 × thickness tall, centred on the bottom edge, and extends
            // AxisOvershoot to the right and AxisOvershoot plus thickness to the left.
            xAxis.rectTransform.offsetMin = GraphArea.offsetMin - new Vector2(AxisThickness + AxisOvershoot, AxisThickness);
            xAxis.rectTransform.offsetMax = new Vector2(GraphArea.offsetMax.x + AxisOvershoot, GraphArea.offsetMin.y + AxisThickness);

            xAxis.color = AxixColor;
            yAxis.color = AxixColor;
        }

        /// <summary>
        /// Adds a new GraphDrawer component to GraphArea's GameObject for each line and copies the
        /// current graphics settings into it, so each line owns its own component.
        /// </summary>
        private GraphDrawer DrawLine(List<Vector2> data, string label, GraphDrawer.LineType linetype)
        {
            GraphDrawer g = GraphArea.gameObject.AddComponent<GraphDrawer>();
            g.LineMaterial = BaseLineMaterial;
            g.PointMaterial = BasePointMaterial;
            g.DrawPointsOnGraph = DrawGraphPoints;
            g.PointSize = PointSize;
            g.DrawCircle = DrawAsCircle;
            g.LineThickness = GraphLineThickness;
            g.DrawGraph(data, linetype);
            return g;
        }
    }
}
