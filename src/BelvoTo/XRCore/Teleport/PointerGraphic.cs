/*
 * Stores a pointer's mode, hit point and surface normal, and turns the mode into a visual setting.
 * Each SetModeAndPosition call finds the first serialized setting for the current mode, copies it
 * into a reused live setting, tints its color and passes it to SetToSetting, which subclasses
 * override to draw it.
 */
using System;
using UnityEngine;

namespace BelvoTo.XRCore.Teleport
{
    public class PointerGraphic : MonoBehaviour
    {
        public enum Mode
        {
            Off = 0,
            Normal = 1,
            Focused = 2,
            Disabled = 3,
        }

        [Serializable]
        public class ModeSetting {
            public Mode mode;
            public bool on;
            public float width;
            public Color color;
            public Texture texture;
            public bool forceFaceCamera;

            public void CopySetting(ModeSetting modeSetting)
            {
                mode = modeSetting.mode;
                on = modeSetting.on;
                width = modeSetting.width;
                color = modeSetting.color;
                texture = modeSetting.texture;
                forceFaceCamera = modeSetting.forceFaceCamera;
            }
        }
        
        [SerializeField] protected Transform graphicChild;
        /// <summary>
        /// Looked up by mode, where the first entry with a matching mode is used for display.
        /// </summary>
        [SerializeField] protected ModeSetting[] modeSettings = Array.Empty<ModeSetting>();

        protected GameObject graphicChildObject;
        protected Material graphicChildMat;

        protected Mode mode = Mode.Normal;
        
        protected Vector3 position;
        protected Vector3 normal;

        /// <summary>
        /// Tinting this copy keeps the serialized entries unchanged by the tint.
        /// </summary>
        private readonly ModeSetting _liveSetting = new ModeSetting();
        private Color _tintColor = Color.white;
        
        
        public Mode GetMode()
        {
            return this.mode;
        }

        public Vector3 GetPosition()
        {
            return position;
        }

        public Vector3 GetNormal()
        {
            return normal;
        }

        private void Awake()
        {
            graphicChildObject = this.graphicChild.gameObject;
            // Renderer.material gives this renderer its own material instance, so color changes do
            // not affect other objects using the shared material.
            this.graphicChildMat = this.graphicChild.GetComponentInChildren<Renderer>().material;
            UpdateView();
        }

        public void SetModeAndPosition(Mode mode, Vector3 position, Vector3 normal)
        {
            this.mode = mode;
            this.position = position;
            this.normal = normal;
            UpdateView();
        }

        public void SetTintColor(Color col)
        {
            // Applied only at the next UpdateView, meaning the next SetModeAndPosition call.
            _tintColor = col;
        }
        
        public void SetModeColor(Mode desiredMode, Color desiredColor)
        {
            // Changes every entry with that mode; the graphic picks up the change at the next
            // UpdateView.
            for (var i = 0; i < modeSettings.Length; i++)
            {
                if (modeSettings[i].mode == desiredMode)
                {
                    modeSettings[i].color = desiredColor;
                }
            }
        }
        
        public Color GetModeColor(Mode desiredMode)
        {
            // Returns the first match without tint, or white when no entry has that mode.
            for (var i = 0; i < modeSettings.Length; i++)
            {
                if (modeSettings[i].mode == desiredMode)
                {
                    return modeSettings[i].color;
                }
            }

            return Color.white;
        }
        
        private void UpdateView()
        {
            for (var i = 0; i < modeSettings.Length; i++)
            {
                if (modeSettings[i].mode == mode)
                {
                    _liveSetting.CopySetting(modeSettings[i]);
                    // Component-wise product. For example, a color of (1,0.5,0,1) with a tint of
                    // (0.5,1,1,1) gives (0.5,0.5,0,1).
                    _liveSetting.color = _liveSetting.color * _tintColor;
                    SetToSetting(_liveSetting);
                    return;
                }
            }
            // With no match, SetToSetting is not called and the graphic keeps its previous look.
            Debug.LogWarning("No description found matching " + mode);
        }

        protected virtual void SetToSetting(ModeSetting description)
        {
        }
    }
}
