/*
 * Switches a configured list of mesh renderers between a normal and a highlight material, and
 * returns them to normal whenever the component is disabled.
 */
using System;
using UnityEngine;

namespace VRMeetingRoom.InteractiveObjects
{
    public class ToolHighlight : MonoBehaviour
    {
        [SerializeField] private RendererData[] _renderersData;

        private void OnDisable()
        {
            UnhighlightTool();
        }

        public void HighlightTool()
        {
            for (var i = 0; i < _renderersData.Length; i++) _renderersData[i].SetHighlightMaterial();
        }

        public void UnhighlightTool()
        {
            for (var i = 0; i < _renderersData.Length; i++) _renderersData[i].SetNormalMaterial();
        }

        /// <summary>
        /// Each entry holds one renderer and its two materials; a missing material leaves that
        /// renderer's current material in place, and assigning sharedMaterial swaps the slot
        /// without creating a material instance.
        /// </summary>
        [Serializable]
        private struct RendererData
        {
            [SerializeField] private MeshRenderer _meshRenderer;
            [SerializeField] private Material _normalMaterial;
            [SerializeField] private Material _highlightMaterial;

            public void SetNormalMaterial()
            {
                if (_normalMaterial == null) return;
                _meshRenderer.sharedMaterial = _normalMaterial;
            }

            public void SetHighlightMaterial()
            {
                if (_highlightMaterial == null) return;
                _meshRenderer.sharedMaterial = _highlightMaterial;
            }
        }
    }
}
