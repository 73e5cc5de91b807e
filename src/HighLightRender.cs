/*
 * Draws outline highlights for the groups held by HighLightManager in one of two modes set in the
 * inspector. Low quality runs in LateUpdate and queues each group's meshes with a tinted copy of a
 * fallback material, scaled about their combined bounds center by the group's radius. High quality
 * runs in OnPostRender: per group it renders the meshes white into a temporary mask, then draws a
 * full-screen quad with the highlight shader, fed the mask, color, edge equations and rings of
 * sample offsets sized from the radius. A static flag, cleared in Update, limits animation advance
 * to once per frame across all instances.
 */
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.XR;
using BelvoTo.Utilities;
using BelvoTo.UnityUtil;
using System.Collections.Generic;
using System.Linq; // using System.Linq for Enumerable.Toarray


public class HighLightRender : MonoBehaviour
{
    /// <summary>
    /// Unity fixes a material array's length the first time it is set, so the placeholder of this
    /// size set in createShaderMaterial caps how many samples later frames can pass.
    /// </summary>
    private const int maxSizeOfVectorArray = 1023;

    private Material highlightMaterial; 

    [SerializeField] public Shader highlightShader;
    [SerializeField] public Material fullWhiteEmissiveMaterial;
    /// <summary>
    /// Multiplies the sample count of every circle; see numberOfSampleForCircleAtIndex.
    /// </summary>
    [SerializeField] public float quality = 1f;
    [SerializeField] public bool showGUI = false;
    [SerializeField] private Material _lowQualityFallbackMaterial;

    public bool disableHighlightVisuals = false;

    private enum HighlightQualitySetting
    {
        Low,
        High
    }
    [SerializeField] HighlightQualitySetting _highlightQualitySetting = HighlightQualitySetting.High;

    /// <summary>
    /// Static, so all instances share it: the first one to render in a frame advances the
    /// animations and the rest reuse those values.
    /// </summary>
    private static bool haveAnimationsBeenProcessedThisFrame = false;
    private readonly static int BaseColor = Shader.PropertyToID("_BaseColor");

    /// <summary>
    /// Z of the full-screen quad; minX..maxY below are its clip-space corners, reset to the full
    /// -1..1 range before each group is drawn.
    /// </summary>
    private const float fDepth = 0.1f;
    private float minX = 0.0f;
    private float maxX = 0.0f;
    private float minY = 0.0f;
    private float maxY = 0.0f;


    /// <summary>
    /// Disables the component when image effects are unsupported; a null or unsupported shader
    /// leaves highlightMaterial null, which OnPostRender checks before drawing.
    /// </summary>
    public void Start()
    {
        if (!SystemInfo.supportsImageEffects) {
            Debug.LogError("The system does not support image effects");
            enabled = false;
        }
        highlightMaterial  = createShaderMaterial(highlightShader);
    }

    /// <summary>
    /// Update runs before LateUpdate and OnPostRender, so clearing here lets the first render of
    /// the frame advance the animations.
    /// </summary>
    void Update()
    {
        haveAnimationsBeenProcessedThisFrame = false;
    }

    private Material createShaderMaterial(Shader shader)
    {
        Material material = null;
        if (shader != null && shader.isSupported) {
            material = new Material(shader);
            if (material != null) {
                material.SetVectorArray("_DeltaVectorArray", new Vector4[maxSizeOfVectorArray]); 
            }
        }
        return material;
    }

    /// <summary>
    /// Graphics.DrawMesh only queues meshes, so the low-quality path has to run before the camera
    /// renders rather than after it.
    /// </summary>
    void LateUpdate()
    {
        if (_highlightQualitySetting == HighlightQualitySetting.Low && !disableHighlightVisuals) {
            RenderHighlightLowQuality();
        }
    }

    /// <summary>
    /// Unity calls this only on a component attached to a camera, which the high-quality path also
    /// needs for GetComponent&lt;Camera&gt;().
    /// </summary>
    public void OnPostRender()
    {
        if (_highlightQualitySetting == HighlightQualitySetting.High && !disableHighlightVisuals && highlightMaterial != null) {
            RenderHighlightHighQuality();
        }
    }

    private void RenderHighlightLowQuality()
    {
        if (HighLightManager.SafeInstance != null) {
            var hightLightEntryList = HighLightManager.Instance.entryList;
            if (IsHighLightingNecessary(hightLightEntryList)) {
                foreach (var highLightEntry in hightLightEntryList) {
                    if (IsRenderNecessary(highLightEntry)) {
                        if (!haveAnimationsBeenProcessedThisFrame) {
                            highLightEntry.ProcessAnimation();
                        }

                        var col = highLightEntry.GetColor();
                        // Groups whose blended alpha is below 0.0001 are skipped, since they would
                        // not be visible.
                        if (col.a >= 0.0001f) {
                            if (highLightEntry.LowQualityMaterial == null) {
                                // Each group gets its own copy so different groups can carry
                                // different colors in the same frame.
                                highLightEntry.LowQualityMaterial = new Material(_lowQualityFallbackMaterial);
                            }
                            col = highLightEntry.GetColor();
                            highLightEntry.LowQualityMaterial.color = col;
                            highLightEntry.LowQualityMaterial.SetColor(BaseColor, col);
                            // Here the radius is used as a scale factor about the objects' bounds
                            // center, not as a sample distance.
                            float radiusToDraw = highLightEntry.GetRadius();
                            foreach (var goToRender in highLightEntry.objects)
                            {
                                RenderGameObject(goToRender, false, highLightEntry.LowQualityMaterial, 0, radiusToDraw);
                            }
                        }
                    }
                }
                // Set only when at least one group had a live object; otherwise the flag stays
                // false for this frame.
                haveAnimationsBeenProcessedThisFrame = true; // animation was processed
            }
        }
    }

    private void RenderHighlightHighQuality()
    {
        if (HighLightManager.SafeInstance != null) {
            var eyeCamera = GetComponent<Camera>();
            var hightLightEntryList = HighLightManager.Instance.entryList;
            if (IsHighLightingNecessary(hightLightEntryList) && eyeCamera != null) {
                RenderTexture activeRenderTex = eyeCamera.activeTexture;
                int width = eyeCamera.pixelWidth;
                int height = eyeCamera.pixelHeight;

                // One mask texture at the camera's pixel size is reused for every group and
                // cleared before each one.
                RenderTexture objectMaskBuffer = RenderTexture.GetTemporary(width, height);
                if (objectMaskBuffer == null) {
                    return;
                }

                foreach (var highLightEntry in hightLightEntryList)
                {
                    if (IsRenderNecessary(highLightEntry)) {
                        if (!haveAnimationsBeenProcessedThisFrame)
                        {
                            highLightEntry.ProcessAnimation(); 
                        }

                        var colorToSet = highLightEntry.GetColor(); 
                        if (colorToSet.a >= 0.0001f) { 
                            minX = -1.0f;
                            maxX = 1.0f;
                            minY = -1.0f;
                            maxY = 1.0f;
                            Graphics.SetRenderTarget(objectMaskBuffer);
                            GL.Clear(true, true, new Color(0, 0, 0, 0));
                            // DrawMeshNow draws with whatever pass is active, so the white
                            // material's pass must be set first.
                            if (!fullWhiteEmissiveMaterial.SetPass(0)) {
                                return;
                            }
                            // Objects are drawn unscaled into the mask, with their own world
                            // matrices.
                            foreach (var goToRender in highLightEntry.objects)
                            {
                                RenderGameObject(goToRender, true);
                            }

                            // Pass the object mask texture onto the highlight material
                            highlightMaterial.SetTexture("_ObjectMaskTex", objectMaskBuffer);  
                            // Pass data for texel offset onto highlight material. 
                            var targetDimension = renderTargetDimension();
                            // The texel step is one pixel of the render target, halved under XR: a
                            // 1920 px wide screen gives 1/1920, an XR eye 1440 px wide gives
                            // 0.5/1440.
                            var texelOffsetScalarForXR = XRSettings.enabled ? 0.5f : 1;
                            highlightMaterial.SetVector("_TexelSize", new Vector4(texelOffsetScalarForXR / targetDimension.x, texelOffsetScalarForXR / targetDimension.y, 1, 1));
                            // Pass the y scalar onto the highlight shader to determine whether the texel offset should add or subtract from the uv's.
                            highlightMaterial.SetVector("_ScreenScalar", new Vector2(1, getYCoordinateScalar()));
                            // Pass color to highlight shader
                            highlightMaterial.SetVector("_EdgeColor", colorToSet);
                            // Pass edge equation coefficients
                            highlightMaterial.SetVector("_OuterEdgeEquation", highLightEntry.GetOuterEdgeEquation());
                            highlightMaterial.SetVector("_InnerEdgeEquation", highLightEntry.GetInnerEdgeEquation());
                            // Determine number of circles that fit in length
                            var numberOfCircles = CalculateNumberOfCircles(highLightEntry.GetRadius());
                            // Generate and pass delta vectors for highlight shader
                            var arrayofvecs = createVectorArrayAtSize(numberOfCircles, quality);
                            highlightMaterial.SetVectorArray("_DeltaVectorArray", arrayofvecs);
                            // The count is passed separately because the material array keeps the
                            // length it was created with.
                            highlightMaterial.SetFloat("_DeltaVectorArraySize", arrayofvecs.Length);

                            // Draw onto active render target using highlight shader and pass object mask texture as shader argument.
                            Graphics.SetRenderTarget(activeRenderTex);
                            // With an identity projection the quad's -1..1 corners cover the whole
                            // render target.
                            GL.PushMatrix();
                            GL.LoadProjectionMatrix(Matrix4x4.identity);
                            highlightMaterial.SetPass(0);
                            GL.Begin(GL.QUADS);
                            GL.Vertex3(minX, minY, fDepth);
                            GL.Vertex3(maxX, minY, fDepth);
                            GL.Vertex3(maxX, maxY, fDepth);
                            GL.Vertex3(minX, maxY, fDepth);
                            GL.End();
                            GL.PopMatrix();
                        }
                    }
                }
            
                RenderTexture.ReleaseTemporary(objectMaskBuffer);

                haveAnimationsBeenProcessedThisFrame = true;
            }
        }
    }

    /// <summary>
    /// Stops at the first group worth drawing; a null list means nothing to draw.
    /// </summary>
    private bool IsHighLightingNecessary(List<HighLightEntry> highLightEntryList)
    {
        bool highLightingNecessary = false;
        if (highLightEntryList != null) {
            foreach (var highLightEntry in highLightEntryList) {
                if (IsRenderNecessary(highLightEntry)) {
                    highLightingNecessary = true;
                    break;
                }
            }
        }
        return highLightingNecessary;
    }

    /// <summary>
    /// Unity's overloaded == null also treats destroyed objects as null, so a group holding only
    /// destroyed objects is skipped.
    /// </summary>
    private bool IsRenderNecessary(HighLightEntry highLightEntry)
    {
        if (highLightEntry != null) {
            if (highLightEntry.objects != null) {
                if (highLightEntry.objects.Count > 0) {
                    foreach (var go in highLightEntry.objects) {
                        if (go != null) { 
                            return true; 
                        }
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Ring k has radius k+1 and its samples are spaced evenly, shifted half a step off the axes; z
    /// and w stay zero. Example: a ring of 4 samples gets angles π/4, 3π/4, 5π/4 and 7π/4, the four
    /// diagonals.
    /// </summary>
    private Vector4[] createVectorArrayAtSize(int numberOfCircles, float quality)
    {
        Vector4[] vectorArray = new Vector4[getTotalNumberOfSamples(numberOfCircles, quality)];

        int arrayIndex = 0;
        for (int circleIndex = 0; circleIndex < numberOfCircles; circleIndex++) {

            var radius = circleIndex + 1;
            int numberOfSamplesForCurrentCircle = numberOfSampleForCircleAtIndex(circleIndex, this.quality);
            if (numberOfSamplesForCurrentCircle > 0) {
                for (int i = 0; i < numberOfSamplesForCurrentCircle; i++) {
                    // uses the fact _DeltaVectorArray have four entries (xy are used in shader, z+w currently unused) to set a x/y values for the vec
                    float angle = Mathf.PI * 2 * ((1 + i * 2.0f) / (numberOfSamplesForCurrentCircle * 2));
                    vectorArray[arrayIndex++] = new Vector4(Mathf.Sin(angle) * radius, Mathf.Cos(angle) * radius, 0f, 0f);
                }
            }
        }

        return vectorArray;
    }

    /// <summary>
    /// With drawImmediately the meshes are drawn now with their own world matrix and the currently
    /// set pass, as the mask needs; otherwise they are queued with the given material and layer and
    /// scaled about the combined bounds center. Renderers with neither a MeshFilter nor a
    /// SkinnedMeshRenderer mesh are skipped.
    /// </summary>
    private void RenderGameObject(GameObject subscriber,
        bool drawImmediately,
        Material material = null,
        int layer = 0,
        float scale = 1)
    {

		if (subscriber != null) {
            // find all renderer
			var renderersToDraw = subscriber.GetComponentsInChildren<Renderer>().ToArray();

            if (renderersToDraw.Length == 0) {
                return;
            }

            // find center
            Vector3 center = GetCenterOfRenderers(renderersToDraw);

            // scaling around center is possible via setting parent to (negative) center location,
            // scaling and setting child (or any descendant of this child) to (positive) negated parent-transform-matrix
            // this works with any arbitrary combination of nested scalings and positioings/rotatings
            Matrix4x4 scale_only = Matrix4x4.TRS(center, Quaternion.identity, Vector3.one * scale);
            Matrix4x4 pos_only = Matrix4x4.TRS(-center, Quaternion.identity, Vector3.one);
            // Maps a point p to center + scale·(p − center): with center (1,0,0) and scale 2, the
            // point (2,0,0) becomes (3,0,0).
            Matrix4x4 draw_matrix = scale_only * pos_only;

            // render it:
            int n = renderersToDraw.Length;
            for(int i = 0; i < n; ++i) {
                var mesh_filter = renderersToDraw[i].GetComponent<MeshFilter>();
                if (mesh_filter != null) {
                    if (drawImmediately) {
                        Graphics.DrawMeshNow(mesh_filter.sharedMesh, mesh_filter.transform.localToWorldMatrix);
                    } else {
                        // Meshes with several submeshes are queued once per submesh, each against
                        // Camera.current.
                        if (mesh_filter.sharedMesh.subMeshCount <= 1) {
                            Graphics.DrawMesh(mesh_filter.sharedMesh, draw_matrix * mesh_filter.transform.localToWorldMatrix, material, layer);
                        } else {
                            for (int submesh_idx = 0; submesh_idx < mesh_filter.sharedMesh.subMeshCount; ++submesh_idx) {
                                Graphics.DrawMesh(mesh_filter.sharedMesh, draw_matrix * mesh_filter.transform.localToWorldMatrix, material, layer, Camera.current, submesh_idx);
                            }
                        }
                    }
                } else {
                    // A skinned renderer's sharedMesh is its un-deformed mesh, so it is drawn in
                    // that pose with the renderer's transform.
                    var skinnedMeshRenderer = renderersToDraw[i].GetComponent<SkinnedMeshRenderer>();
                    if (skinnedMeshRenderer != null && skinnedMeshRenderer.sharedMesh != null) {
                        if (drawImmediately) {
                            Graphics.DrawMeshNow(skinnedMeshRenderer.sharedMesh, skinnedMeshRenderer.transform.localToWorldMatrix);
                        } else {
                            if (skinnedMeshRenderer.sharedMesh.subMeshCount <= 1) {
                                Graphics.DrawMesh(skinnedMeshRenderer.sharedMesh,
                                    draw_matrix * skinnedMeshRenderer.transform.localToWorldMatrix,
                                    material, layer);
                            } else {
                                for(int submesh_idx = 0; submesh_idx < skinnedMeshRenderer.sharedMesh.subMeshCount; ++submesh_idx) {
                                    Graphics.DrawMesh(skinnedMeshRenderer.sharedMesh,
                                        draw_matrix * skinnedMeshRenderer.transform.localToWorldMatrix,
                                        material, layer, Camera.current, submesh_idx);
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Union of all world-space bounds; RenderGameObject returns before this when there are no
    /// renderers, so index 0 exists.
    /// </summary>
    Vector3 GetCenterOfRenderers(Renderer[] renderers)
    {
        // find bb-encapsulation of all
        Bounds bounds = renderers[0].bounds;
        for(int i = 1; i < renderers.Length; ++i)
            bounds.Encapsulate(renderers[i].bounds);

        return bounds.center;
    }

    /// <summary>
    /// Only when Platform.IsDirectX() is true does this differ from 1: MSAA allowed gives -1, MSAA
    /// off with HDR off gives 1, MSAA off with HDR on gives -1.
    /// </summary>
    public float getYCoordinateScalar()
    {
        float scalar = 1;
        if (Platform.IsDirectX()) { // directX
            scalar = -1;
            Camera thisCamera = GetComponent<Camera>();
            scalar *= thisCamera.allowMSAA ? 1 : -1;
            scalar *= (!thisCamera.allowMSAA && thisCamera.allowHDR) ? -1 : 1;
        }
        return scalar;
    }

    /// <summary>
    /// Debug overlay: each group's total sample count is printed at the same spot, and per-circle
    /// counts stack downward 30 px apart from y 40 across all groups.
    /// </summary>
    public void OnGUI()
    {
        if (showGUI) {
            var yOffset = 40;
            if (HighLightManager.Instance != null) {
                var hightLightEntryList = HighLightManager.Instance.entryList;
                if (hightLightEntryList != null) {
                    foreach (var highLightEntry in hightLightEntryList) {
                        var numberOfCircles = CalculateNumberOfCircles(highLightEntry.GetRadius());
                        var totalNumberOfSamples = getTotalNumberOfSamples(numberOfCircles, quality);
                            
                        GUI.Label(new Rect(10, 10, 200, 40), "TotalNumberOfSamples: " + totalNumberOfSamples.ToString());
                        for (int circleIndex = 0; circleIndex < numberOfCircles; circleIndex++) {
                            GUI.Label(new Rect(10, yOffset, 170, 40),
                                "Circle" + circleIndex.ToString() + ": " + numberOfSampleForCircleAtIndex(circleIndex, quality).ToString());
                            yOffset += 30;
                        }
                    }
                }
            }

        }
    }

    /// <summary>
    /// Screen size without XR, otherwise the eye texture size; this width also sizes the circle
    /// count.
    /// </summary>
    private static Vector2 renderTargetDimension()
    {
        if (!XRSettings.enabled) {
            return new Vector2(Screen.width, Screen.height);
        } else {
            return new Vector2(XRSettings.eyeTextureWidth, XRSettings.eyeTextureHeight);
        }
    }

    /// <summary>
    /// Half a percent of the target width times the radius, truncated, never below one: width 1920
    /// and radius 0.5 give 4.8, so 4 circles.
    /// </summary>
    private static int CalculateNumberOfCircles(float radius)
    {
        return (int)Mathf.Max(renderTargetDimension().x * radius * 0.01f * 0.5f, 1);
    }

    /// <summary>
    /// Must agree with the loop in createVectorArrayAtSize, which fills exactly this many slots; at
    /// quality 1, 4 circles give 4+4+4+4 = 16.
    /// </summary>
    private static int getTotalNumberOfSamples(int numberOfCircles, float quality)
    {
        int totalNumberOfSamples = 0; 
        for (int circleIndex = 0; circleIndex < numberOfCircles; circleIndex++) {
            totalNumberOfSamples += numberOfSampleForCircleAtIndex(circleIndex, quality);
        }
        return totalNumberOfSamples;
    }

    /// <summary>
    /// Rounded circumference times quality, at least 4: at quality 1 circles 0 to 3 get 4 each and
    /// circle 9 gets 10; at quality 0.5 circle 9 gets 5.
    /// </summary>
    private static int numberOfSampleForCircleAtIndex(int iCircleIndex, float quality)
    {
        int numberOfSamples = (int)Mathf.Round(getCircumferenceByCircleIndex(iCircleIndex) * quality);
        if (numberOfSamples < 4) {
           numberOfSamples = 4; 
        }
        return numberOfSamples;
    }

    /// <summary>
    /// The circumference used here is just the ring radius, index + 1, not 2πr.
    /// </summary>
    private static int getCircumferenceByCircleIndex(int cIdx)
    {
        return cIdx + 1;
    }
}
