/*
 * Draws a blue circle on the floor around the current content space's permanent viewers, sized to
 * enclose their combined XZ bounds plus padding. CreateBounds gets those bounds through
 * ContentBoundsHelper, builds or reuses a LineRenderer child of the space, and writes a 64-point
 * loop in the space's local coordinates. HideVisualBounds only disables the circle, while
 * DestroyBounds removes it. Any failure along the way logs an error and destroys the existing
 * outline. The floor height comes from platform state that arrives asynchronously, so until then
 * it stays at 0.01.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using BelvoTo.ContentSystem;
using BelvoTo.Utilities;

namespace Modules.ContentSystem {
    public class CSpaceOutlineHelper {
        private GameObject _outlineGo;
        private LineRenderer _line;
        private ContentSpace _currentSpace;

        private Material _lineMaterial;

        private const float PaddingMeters = 0.06f;
        private const float LineWidth = 0.01f;
        private const int CircleSegments = 64;
        private const float MinRadiusMeters = 0.5f;

        private Synergy.SynergyAppState.PlatformState _platformState;
        /// <summary>
        /// World Y used for the circle's centre and corners; it becomes -1.25 on iOS once the
        /// PlatformState singleton is available.
        /// </summary>
        private float _floorYOffsetMeters = 0.01f;

        public CSpaceOutlineHelper() {
            var col = Common.CVI.StylableComponent.GetCviColor(Common.CVI.StylableComponent.CviColor.Blue);
            _lineMaterial = new Material(Shader.Find("Unlit/Color"));
            _lineMaterial.color = col;
            
            // The callback may run after construction, so outlines built before it fires use the
            // default offset.
            Synergy.StateManager.SynergyStateManager.WaitForSingleton<Synergy.SynergyAppState.PlatformState>(this, () =>
            {
                _platformState = Synergy.StateManager.SynergyStateManager.GetSingleton<Synergy.SynergyAppState.PlatformState>();
                _floorYOffsetMeters = _platformState.IsIOS ? -1.25f : 0.01f;
            });
        }
        
        public void CreateBounds()
        {
            // The space is read again on every call, and EnsureOutlineExists compares against it
            // to decide whether to rebuild.
            _currentSpace = ContentSpaceManager.Instance.CurrentContentSpace;
            if (_currentSpace == null)
            {
                ThrowErrorTurnOffOperation("No Active Space");
                return;
            }

            var permanentViewers = _currentSpace.GetPermanentViewers();
            if (permanentViewers == null || permanentViewers.Count == 0)
            {
                ThrowErrorTurnOffOperation("No Content Viewers");
                return;
            }

            // Compute world-space bounds union from content viewers
            if (!TryComputeUnionBounds(permanentViewers, out var union))
            {
                ThrowErrorTurnOffOperation("Could not compute bounds");
                return;
            }
            
            // Create outline GameObject and LineRenderer
            EnsureOutlineExists();

            // Bounds corners in world space
            var minW = union.min;
            var maxW = union.max;

            // Padding is added only on X and Z because the circle lies flat and vertical extents
            // play no part.
            minW.x -= PaddingMeters;
            minW.z -= PaddingMeters;
            maxW.x += PaddingMeters;
            maxW.z += PaddingMeters;

            // Lift above floor to avoid z-fighting.
            var yW = _floorYOffsetMeters;

            // Center in world space (XZ at floor height)
            var centerW = new Vector3((minW.x + maxW.x) * 0.5f, yW, (minW.z + maxW.z) * 0.5f);

            // Compute circle radius that encloses all four corners at floor height
            var cornersW = new Vector3[]
            {
                new Vector3(minW.x, yW, minW.z),
                new Vector3(minW.x, yW, maxW.z),
                new Vector3(maxW.x, yW, maxW.z),
                new Vector3(maxW.x, yW, minW.z),
            };

            // Example: union X from 0 to 2 and Z from 0 to 1 pads to -0.06..2.06 and -0.06..1.06,
            // giving centre (1, y, 0.5) and a corner distance of sqrt(1.06² + 0.56²) ≈ 1.20.
            var maxDist = 0f;
            foreach (var c in cornersW)
            {
                var d = Vector3.Distance(centerW, c);
                if (d > maxDist) maxDist = d;
            }

            // Clamp with a minimum radius to avoid tiny circles for tiny content
            var radius = Mathf.Max(maxDist, MinRadiusMeters);

            // Convert world center to the space-local coordinates used as the LineRenderer's parent
            var centerLocal = _currentSpace.transform.InverseTransformPoint(centerW);

            // Generate circle points in local space
            _line.loop = true; // Close circle by looping
            _line.positionCount = CircleSegments;
            for (var i = 0; i < CircleSegments; i++)
            {
                // Each step adds 2π/64 (5.625°). At i = 16 the angle is π/2, which puts the point
                // at the centre plus radius along local Z.
                var a = (i / (float)CircleSegments) * Mathf.PI * 2f;
                var x = centerLocal.x + Mathf.Cos(a) * radius;
                var z = centerLocal.z + Mathf.Sin(a) * radius;
                // Keep Y at floor height
                var pos = new Vector3(x, centerLocal.y, z);
                _line.SetPosition(i, pos);
            }

            // Both switches are set because HideVisualBounds turns off both.
            _outlineGo.SetActive(true);
            _line.enabled = true;
        }

        /// <summary>
        /// Keeps the object and its points, so a later CreateBounds for the same space only
        /// rewrites the positions.
        /// </summary>
        public void HideVisualBounds()
        {
            if (_outlineGo != null)
            {
                _outlineGo.SetActive(false);
                _line.enabled = false;
            }
        }

        public void DestroyBounds()
        {
            if (_outlineGo != null)
            {
                Object.Destroy(_outlineGo);
                _outlineGo = null;
                _line = null;
            }
        }

        /// <summary>
        /// Logs the reason and removes any existing outline rather than throwing; callers return
        /// right after.
        /// </summary>
        private void ThrowErrorTurnOffOperation(string reason)
        {
            Debug.LogError($"[Outline] Cannot create outline - Reason: {reason}");
            
            DestroyBounds();
        }

        private bool TryComputeUnionBounds(List<BelvoTo.ContentSystem.Viewers.IContentViewer> contentViewers, out Bounds union)
        {
            // When the method returns false, callers get this default in union.
            union = default;
            var contentBoundsInfo = ContentBoundsHelper.GetContentBoundsInfoForPlacement(contentViewers, false);

            if (contentBoundsInfo == null || contentBoundsInfo.Count == 0)
            {
                return false;
            }

            // Seeding with the first bounds, rather than a default Bounds, keeps the world origin
            // out of the union.
            union = contentBoundsInfo[0].Bounds;
            for (var i = 1; i < contentBoundsInfo.Count; i++)
            {
                union.Encapsulate(contentBoundsInfo[i].Bounds);
            }

            // Ignore degenerate results
            return union.size.sqrMagnitude >= 0.000001f;
        }

        private void EnsureOutlineExists()
        {
            // Built once per space. Later calls for the same space reuse it and only change its points.
            if (_outlineGo != null && _outlineGo.transform.parent != _currentSpace.transform) DestroyBounds();
            // Both the object and its LineRenderer are needed for reuse; otherwise a new object is
            // built.
            if (_outlineGo != null && _line != null) return;

            _outlineGo = new GameObject("BoundsOutline");
            // Parenting keeps the outline in the space's local frame, which matches the
            // local-space points written in CreateBounds.
            if (_currentSpace.transform != null)
            {
                _outlineGo.transform.SetParent(_currentSpace.transform, false);
                _outlineGo.transform.localPosition = Vector3.zero;
                _outlineGo.transform.localRotation = Quaternion.identity;
            }

            _line = _outlineGo.AddComponent<LineRenderer>();
            _line.useWorldSpace = false; // positions are authored in local space of the parent
            _line.material = _lineMaterial;
            _line.widthMultiplier = LineWidth;
            _line.numCornerVertices = 4;
            _line.numCapVertices = 4;
            _line.textureMode = LineTextureMode.Stretch;
            _line.alignment = LineAlignment.View; // line is authored in local space, so view-alignment avoids odd facing when camera tilts
            // Created inactive; CreateBounds activates it only after the positions are written.
            _outlineGo.SetActive(false);
        }
    }
}
