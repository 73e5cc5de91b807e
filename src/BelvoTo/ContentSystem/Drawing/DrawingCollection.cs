/*
 * Holds shared drawing settings, namely a cached shader property ID, fallback 2D and 3D materials
 * and the drawing layer name, and rebuilds stored drawings as scene objects. CreateDrawingOnViewer
 * feeds a DrawingItem's recorded points through a PointExtruder, writes the resulting objects back
 * onto the item, and places them in a container under the given parent using the item's stored
 * pose and container scale. The obsolete Drawings list and ContainsDrawing let older saved
 * drawings be checked against ones already loaded.
 */
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.DrawingSystem;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem.Drawing
{
    public static class DrawingCollection
    {
        public static readonly int BASE_COLOR_PROPERTY = Shader.PropertyToID("_BaseColor");
        /// <summary>
        /// Fallbacks for GetMaterial; they must be assigned before any drawing is created with a
        /// null material.
        /// </summary>
        public static Material DrawingMaterial3D;
        public static Material DrawingMaterial2D;
        public const string DrawingLayerName = "Drawing";
        /// <summary>
        /// Looked up on each access; Unity returns -1 when no layer has this name.
        /// </summary>
        public static int DrawingLayer => LayerMask.NameToLayer(DrawingLayerName);

        // Deprecated backwards compatibility storage
        [System.Obsolete("Deprecated backwards compatibility for saving/loading of drawings using older systems", false)]
        public static readonly List<DrawingItem> Drawings = new List<DrawingItem>();

        /// <summary>
        /// Callers always get a new Material copy, so changing its properties does not affect the
        /// source or fallback material.
        /// </summary>
        public static Material GetMaterial(Material drawMaterial, bool _3d)
        {
            if (drawMaterial == null)
            {
                Debug.Log("DrawMaterial null. Picking 3d " + _3d);
                drawMaterial = _3d ? DrawingMaterial3D : DrawingMaterial2D;
            }

            if (drawMaterial == null)
            {
                Debug.LogError("drawMaterial still NULL");
            }

            return new Material(drawMaterial);
        }

        public static GameObject CreateDrawingOnViewer(DrawingItem drawingItem,Transform parent , Material drawMaterial)
        {
            var shape = drawingItem.shape;
            // Stays null when there is no manager or no current content space, and the extruder is
            // built without that transform.
            Transform contentSpace = null;
            if (ContentSpaceManager.SafeInstance != null && ContentSpaceManager.SafeInstance.CurrentContentSpace != null)
            {
                contentSpace = ContentSpaceManager.SafeInstance.CurrentContentSpace.transform;
            }
            var drawCtrl = new PointExtruder(shape , drawMaterial , contentSpace , true , LayerMask.NameToLayer(DrawingLayerName) , true );
            // Points are replayed and meshed only when some exist; an empty item still yields a
            // container, just with no drawn geometry.
            if (drawingItem.AccumulatedPoints != null && drawingItem.AccumulatedPoints.Count > 0)
            {
                drawCtrl.AddPoints.Invoke(drawingItem.AccumulatedPoints);
                drawCtrl.Draw();
            }
            var drawObj = drawCtrl.GetDrawingContainer();
            // Mutates the passed item so later code can reach the created root and mesh through
            // it.
            drawingItem.DrawingObjectRoot = drawObj;
            drawingItem.DrawingObjectMesh = drawCtrl.GetCurrentMeshObject();
            // The drawing is moved under a container attached to parent; the pose below is applied
            // to the drawing inside that container, while the stored scale goes on the container
            // itself.
            var returnContainer = BaseTransformDrawBehaviour.ReparentWithDrawingContainer(parent, drawObj.transform);
            drawObj.transform.localPosition = drawingItem.LocalPosition;
            drawObj.transform.localRotation = drawingItem.LocalRotation;
            drawObj.transform.localScale = Vector3.one;
            returnContainer.transform.localScale = drawingItem.ContainerScale;

            // Released only after the container and mesh objects have been read from the extruder.
            drawCtrl.Release();
            return returnContainer;
        }

        [System.Obsolete("Deprecated backwards compatibility for saving/loading of drawings using older systems", false)]
        public static bool ContainsDrawing(DrawingItem item)
        {
            // Returns true on the first stored drawing with the same point count whose first 256
            // points match in position and rotation; an empty list gives false.
            foreach (var oldItem in Drawings)
            {
                var equalCount = oldItem.AccumulatedPoints.Count == item.AccumulatedPoints.Count;
                // Only a prefix is compared, so two 300-point drawings that differ only at point
                // 290 count as the same drawing.
                var checkCount = Mathf.Min(256, oldItem.AccumulatedPoints.Count);
                if (equalCount)
                {
                    for (int i = 0; i < checkCount; i++)
                    {
                        if (oldItem.AccumulatedPoints[i].Position != item.AccumulatedPoints[i].Position)
                        {
                            equalCount = false;
                            break;
                        }

                        if (oldItem.AccumulatedPoints[i].Rotation != item.AccumulatedPoints[i].Rotation)
                        {
                            equalCount = false;
                            break;
                        }
                    }
                }

                if (equalCount)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
