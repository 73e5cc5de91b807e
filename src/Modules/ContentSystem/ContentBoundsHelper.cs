/*
 * Turns each content viewer into one ContentBoundsInfo: the world bounds enclosing its enabled
 * renderers, the XZ centre of those bounds, and the viewer transform's forward projected onto XZ.
 * The output matches the input one to one and in order, and both the outline circle and the spawn
 * search consume it.
 */
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.Math;
using BelvoTo.Utilities;

namespace Modules.ContentSystem{
    public struct ContentBoundsInfo
    {
        public Vector2 Forward;
        public Bounds Bounds;
        public Vector2 CenterXZ;
    }
    
     public static class ContentBoundsHelper
    {
        public static List<ContentBoundsInfo> GetContentBoundsInfoForPlacement(List<BelvoTo.ContentSystem.Viewers.IContentViewer> contentViewers, bool skipLargeRenderers)
        {
            var contentBoundsInfos = new List<ContentBoundsInfo>();
            foreach (var contentViewer in contentViewers)
            {
                var renderers = contentViewer.GetRenderers();
                var b = new Bounds();
                var any = false;
                // The first usable renderer seeds b, so the default zero Bounds at the origin is
                // never encapsulated.
                for (var i = 0; i < renderers.Count; i++)
                {
                    var r = renderers[i];
                    if (!r.enabled) continue;
                    var rb = r.bounds;
                    var size = rb.size.XZ();
                    // With skipLargeRenderers set, renderers whose XZ diagonal exceeds 20 m are
                    // left out. For example, a 15×15 floor (≈21.2) is skipped, while a 10×10 one
                    // (≈14.1) is kept.
                    if(size.magnitude > 20 && skipLargeRenderers) continue;
                    if (!any)
                    {
                        b = rb;
                        any = true;
                    }
                    else
                    {
                        b.Encapsulate(rb);
                    }
                }

                // A viewer with no usable renderer becomes a 0.1 m cube at its transform position,
                // so every viewer still yields one entry.
                if (!any)
                {
                    b = new Bounds(contentViewer.GetTransform().position, Vector3.one * 0.1f);
                }

                contentBoundsInfos.Add(new ContentBoundsInfo
                {
                    Bounds = b,
                    CenterXZ = b.center.XZ(),
                    Forward = contentViewer.GetTransform().forward.XZ()
                });
            }

            return contentBoundsInfos;
        }
    }
}
