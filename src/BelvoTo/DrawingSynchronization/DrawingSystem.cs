/*
 * Sets up shared drawing resources from the inspector: Init publishes the static instance, the 2D
 * and 3D materials used to build strokes, and the serializer for drawing items. Spawning is passed
 * to a single registered callback, which another part of the program supplies.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.ContentSystem.Drawing;
using BelvoTo.ContentSystem.Viewers;

namespace BelvoTo.DrawingSynchronization
{
    public class DrawingSystem : MonoBehaviour
    {
        public static DrawingSystem Instance;
        private Action<Vector3, Quaternion, string, Action<IContentViewer>> _drawingSpawner;
        [SerializeField] private Material _2dMaterial;
        [SerializeField] private Material _3dMaterial;
        [Tooltip("Set whether GarbageCollector is run when destroying drawings. If set to 'true', you will get a lag-spike every time a drawing is erased.")]
        [SerializeField] private bool _useGarbageCollectorOnDestroy;

        public bool UseGarbageCollectorOnDestroy => _useGarbageCollectorOnDestroy;

        public void Init()
        {
            Instance = this;
            // Saving a list of drawing items with a revision is routed to SavedDrawingState.
            DrawingItem.ByteSaveHandler += ByteSaveHandler;
            DrawingCollection.DrawingMaterial2D = _2dMaterial;
            DrawingCollection.DrawingMaterial3D = _3dMaterial;
            Debug.Log("Initialized DrawingSystem");
        }

        private byte[] ByteSaveHandler(List<DrawingItem> drawingItems, long revision)
        {
            return SavedDrawingState.Serialize(drawingItems, revision);
        }


        public void RegisterSpawner(Action<Vector3, Quaternion, string, Action<IContentViewer>> drawingSpawner)
        {
            // Only one spawner is kept; registering another replaces it.
            _drawingSpawner = drawingSpawner;
        }
        
        
        public void SpawnDrawing(Vector3 position, Quaternion rotation, string parentId,
            Action<IContentViewer> callback)
        {
            if (_drawingSpawner != null)
            {
                _drawingSpawner(position, rotation, parentId, callback);
            }
            else
            {
                // Without a spawner the callback still runs, with null, so callers always get an
                // answer.
                Debug.LogError("No Drawing Spawner callback set");
                callback(null);
            }
        }
    }
}
