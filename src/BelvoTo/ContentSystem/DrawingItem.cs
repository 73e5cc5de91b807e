/*
 * Holds one drawn stroke in two forms: runtime Unity state (color, root object, pose, extrude
 * shape, point list), and flat arrays and byte blobs that stand in for that state when it is
 * stored. Serialize copies the runtime fields into the arrays and turns the object into JSON bytes
 * through JsonHelper. Deserialize reads JSON, falls back to a binary formatter when the JSON read
 * throws, and then rebuilds the runtime fields from the arrays. SerializeUp waits until the viewer
 * named by SimpleRootViewerId spawns, then appends this item's bytes to that viewer's Drawings
 * list. Items produced by Deserialize are flagged so that SerializeUp skips them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using BelvoTo.DrawingSystem;
using BelvoTo.UnityUtil;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Serializable is what lets the binary formatter fallback in Deserialize read instances of
    /// this class.
    /// </summary>
    [Serializable]
    public class DrawingItem
    {
        /// <summary>
        /// Fields marked NonSerialized and JsonIgnore exist only at runtime. PrepareSerialization
        /// copies them into the public arrays below, and DeserializeValues restores them from those
        /// arrays.
        /// </summary>
        [NonSerialized, JsonIgnore]
        public Color DrawingColor;
        [NonSerialized, JsonIgnore]
        public GameObject DrawingObjectRoot;
        [NonSerialized, JsonIgnore]
        public GameObject DrawingObjectMesh;
        [NonSerialized, JsonIgnore]
        public List<OrientedPoint> AccumulatedPoints;
        [NonSerialized, JsonIgnore]
        public Vector3 LocalPosition;
        [NonSerialized, JsonIgnore]
        public Quaternion LocalRotation;
        [NonSerialized, JsonIgnore]
        public Vector3 ContainerScale;
        [NonSerialized, JsonIgnore]
        public ExtrudeShape shape;
        
        /// <summary>
        /// SerializeUp uses this id to wait for the matching viewer. A null or empty value stops
        /// SerializeUp.
        /// </summary>
        public string SimpleRootViewerId;
        /// <summary>
        /// Written as x, y, z (three floats). DeserializeValues reads indices 0 to 2, so it needs
        /// at least three entries.
        /// </summary>
        public float[] PositionData;
        /// <summary>
        /// Quaternion stored as x, y, z, w, four floats in that order.
        /// </summary>
        public float[] RotationData;
        public float[] ScaleData;
        public float[] ColorData;
        /// <summary>
        /// When stored data has no Shape blob, DeserializeValues rebuilds a default Pipe shape
        /// instead.
        /// </summary>
        public byte[] Shape;
        public byte[] PointData;

        /// <summary>
        /// Set at the end of DeserializeValues. While it is true, ShouldSerialize is false, so a
        /// loaded item does not go through SerializeUp again.
        /// </summary>
        private bool _alreadySerialized;
        private const float _pre_1_9_default_thickness = 0.007f;
        private const DrawShapeType _pre_1_9_default_type = DrawShapeType.Pipe;

        /// <summary>
        /// Assigned from outside this class. GetSaveBytes returns null while it is unassigned.
        /// </summary>
        public static Func<List<DrawingItem>, long, byte[]> ByteSaveHandler;
        
        /// <summary>
        /// The field-targeted attribute applies to the compiler-generated backing field, so
        /// subscribers are left out of binary serialization.
        /// </summary>
        [field: NonSerialized]
        public event Action OnChanged;

        public DrawingItem()
        {
            // Default constructor
        }

        /// <summary>
        /// Starts with an empty point list and takes its shape from the extruder. Pose and scale
        /// keep their default values until the caller sets them.
        /// </summary>
        public DrawingItem(Color color, PointExtruder extruder, GameObject obj, GameObject meshObject)
        {
            DrawingColor = color;
            shape = extruder.Shape;
            AccumulatedPoints = new List<OrientedPoint>();
            DrawingObjectRoot = obj;
        }

        public void AddPoints(List<OrientedPoint> points)
        {
            AccumulatedPoints.AddRange(points);
            // Raised after every append, even when the appended list is empty.
            OnChanged?.Invoke();
        }

        private void PrepareSerialization()
        {
            // Turns all memory references to serializable data
            ColorData = DrawingColor.Serialize();
            
            PositionData = new[]
            {
                LocalPosition.x, LocalPosition.y, LocalPosition.z
            };

            RotationData = new[]
            {
                LocalRotation.x, LocalRotation.y, LocalRotation.z, LocalRotation.w
            };
            
            ScaleData = new[] {ContainerScale.x, ContainerScale.y, ContainerScale.z};
            
            Shape = shape.ToBytes();

            // A null or empty point list is only logged. Serialization carries on and passes the
            // same value to OrientedPoint.ToBytes.
            if (AccumulatedPoints == null)
            {
                Debug.LogError("Sending null AccumulatedPoints");
            }
            else if (AccumulatedPoints.Count == 0)
            {
                Debug.LogError("Sending empty AccumulatedPoints");
            }
            
            PointData = OrientedPoint.ToBytes(AccumulatedPoints);
        }

        internal static byte[] GetSaveBytes(List<DrawingItem> drawingItems, long revision)
        {
            if (ByteSaveHandler == null)
            {
                return null;
            }
            
            return ByteSaveHandler(drawingItems, revision);
        }

        private void DeserializeValues()
        {
            // ColorData shows that PrepareSerialization ran. Without it, the method returns before
            // touching any field, so _alreadySerialized stays false.
            if (ColorData == null)
            {
                Debug.LogError(" Trying to deserialize DrawingItem which was not properly serialized");
                return;
            }
            
            DrawingColor = ColorData.ToColor();
            LocalPosition = new Vector3(PositionData[0], PositionData[1], PositionData[2]);
            LocalRotation = new Quaternion(RotationData[0], RotationData[1], RotationData[2], RotationData[3]);
            ContainerScale = new Vector3(ScaleData[0], ScaleData[1], ScaleData[2]);
            
            
            // With no Shape blob, the shape becomes a Pipe of thickness 0.007, taken from the
            // _pre_1_9 constants.
            if (Shape == null)
            {
                shape = ExtrudeShape.GetShape(_pre_1_9_default_type, _pre_1_9_default_thickness);
            }
            else
            {
                shape = ExtrudeShape.FromBytes(Shape);
            }

            if (PointData != null)
            {
                // Points are decoded starting at offset 0 of the blob.
                AccumulatedPoints = OrientedPoint.FromBytes(PointData, 0);
                if (AccumulatedPoints.Count == 0)
                {
                    Debug.LogError("Received empty point array!");
                }
            }
            else
            {
                // Missing PointData produces an empty list rather than null, so later Count checks
                // and AddPoints still work.
                Debug.LogError("Creating empty AccumulatedPoints.");
                AccumulatedPoints = new List<OrientedPoint>();
            }

            _alreadySerialized = true;
        }
        
        public void Destroy()
        {
            // Clearing the id also makes ShouldSerialize false, so a later SerializeUp does
            // nothing.
            SimpleRootViewerId = null;
            if (DrawingObjectRoot != null)
            {
                UnityEngine.Object.Destroy(DrawingObjectRoot);
            }
        }

        public override string ToString()
        {
            string points = "null";
            if (AccumulatedPoints != null)
            {
                points = "" + AccumulatedPoints.Count;
            }
            
            return GetType().Name + ": " + SimpleRootViewerId + " (" + LocalPosition + ", " + LocalRotation + ", " + ContainerScale + "), " + DrawingColor + " - Shape: " + shape + " , Points: " + points;
        }
        /// <summary>
        /// Three conditions must all hold: a non-empty viewer id, at least one point, and no
        /// earlier DeserializeValues on this instance.
        /// </summary>
        private bool ShouldSerialize => !string.IsNullOrEmpty(SimpleRootViewerId) && AccumulatedPoints != null && AccumulatedPoints.Count > 0 && !_alreadySerialized;
        
        public void SerializeUp()
        {
            if (!ShouldSerialize)
            {
                return;
            }
            
            if (MonoSingleton<ContentSpaceManager>.SafeInstance == null)
            {
                Debug.LogException(
                    new NullReferenceException(
                        "ContentSpaceManager static accessor is null when trying to Serialize " +
                        GetType().Name));
                return;
            }
            
            // Registers OnParentSpawned under this item's viewer id. The bytes are produced inside
            // that callback, not here.
            MonoSingleton<ContentSpaceManager>.SafeInstance.RegisterForViewerSpawnCallback(SimpleRootViewerId, OnParentSpawned);
        }

        private void OnParentSpawned((GameObject parent, Viewers.IContentViewer viewer) obj)
        {
            if (obj.viewer.Drawings == null)
            {
                // The list is created on first use. Each callback then appends a fresh Serialize
                // result.
                obj.viewer.Drawings = new List<byte[]>();
            }
            obj.viewer.Drawings.Add(Serialize());
        }

        public override bool Equals(object obj)
        {
            var other = obj as DrawingItem;
            if (other == null)
            {
                return false;
            }

            // Point counts must match first. Then only the first 256 points are compared, by
            // position and rotation. For example, two 1000-point strokes that differ only at point
            // 300 compare equal.
            if (AccumulatedPoints.Count != other.AccumulatedPoints.Count)
            {
                return false;
            }

            var pointsToCheck = Mathf.Min(256, other.AccumulatedPoints.Count);
            for (var i = 0; i < pointsToCheck; ++i)
            {
                if (AccumulatedPoints[i].Position != other.AccumulatedPoints[i].Position)
                {
                    return false;
                }
                if (AccumulatedPoints[i].Rotation != other.AccumulatedPoints[i].Rotation)
                {
                    return false;
                }
            }
            return true;
        }

        public byte[] Serialize()
        {
            // PrepareSerialization must run first so the arrays reflect the current runtime state
            // before the JSON conversion.
            PrepareSerialization();
            return JsonHelper.ToJsonBytes(this);
        }

        public static DrawingItem Deserialize(byte[] bytes, out bool shouldMigrateDrawing)
        {
            DrawingItem item;
            try
            {
                // If the JSON read throws, the catch uses the binary formatter instead.
                // shouldMigrateDrawing then tells the caller the bytes were in that other format.
                item = JsonHelper.FromJsonBytes<DrawingItem>(bytes);
                shouldMigrateDrawing = false;
            }
            catch
            {
                item = global::Utilities.Serialization.SerializationExtension.Deserialize<DrawingItem>(
                    bytes,
                    // Validation functions for formatter
                    new DeserializerGateway());
                shouldMigrateDrawing = true;
            }

            // Runs after either path. It rebuilds the runtime fields and sets _alreadySerialized.
            item.DeserializeValues();
            
            return item;
        }

        /// <summary>
        /// Supplies the namespace, class and field name lists that the fallback path of Deserialize
        /// passes to SerializationExtension.Deserialize.
        /// </summary>
        private class DeserializerGateway : global::Utilities.Serialization.SerializationExtension.IBinaryFormatterGateway
        {
            protected override string[] GetValidNamespaces()
            {
                return new string[]
                {
                    "BelvoTo.ContentSystem",
                    "BelvoTo.DrawingSystem"
                };
            }

            protected override string[] GetValidClasses()
            {
                return new string[]
                {
                    "BelvoTo.ContentSystem.DrawingItem",
                };
            }

            protected override string[] GetValidFields()
            {
                return new string[]
                {
                    "SimpleRootViewerId",
                    "PositionData",
                    "RotationData",
                    "ScaleData",
                    "ColorData",
                    "Shape",
                    "PointData",
                    "_alreadySerialized",
                    "ParentId",
                    "Thickness",
                    "Type"
                };
            }
        }
    }
}
