/*
 * Keeps at most one locally instantiated tool, made from one of three wrapper prefabs; each Spawn
 * method destroys the previous tool first and returns the new instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.Synergy.Shared.Tools
{
    public class ToolManager : MonoBehaviour
    {
        [Header("Pen Colors")]
        [SerializeField]
        public List<Color> PenColors = new List<Color>();

        [SerializeField] 
        private GameObject _drawingPenWrapper = default;
        [SerializeField] 
        private GameObject _laserPointerWrapper = default;
        [SerializeField] 
        private GameObject _eraserWrapper = default;

        /// <summary>
        /// Set by the most recently awakened instance and never cleared here.
        /// </summary>
        public static ToolManager StaticReference;
        private GameObject _activeTool;
        
        //-------------
        // Create Tool
        //-------------
        private void Awake()
        {
            StaticReference = this;
        }

        public GameObject SpawnDrawingPen()
        {
            RemoveCurrentTool();
            _activeTool = Instantiate(_drawingPenWrapper);
            return _activeTool;
        }

        public GameObject SpawnLaserPointer()
        {
            RemoveCurrentTool();
            _activeTool = Instantiate(_laserPointerWrapper);
            return _activeTool;
        }
        
        public GameObject SpawnEraser()
        {
            RemoveCurrentTool();
            _activeTool = Instantiate(_eraserWrapper);
            return _activeTool;
        }

        public void RemoveCurrentTool()
        {
            if (_activeTool != null)
            {
                // Destroy completes at the end of the frame, but the field is cleared now, so
                // IsToolActive is false at once.
                Destroy(_activeTool);
                _activeTool = null;
            }
        }

        public bool IsToolActive()
        {
            return _activeTool != null;
        }
    }
}
