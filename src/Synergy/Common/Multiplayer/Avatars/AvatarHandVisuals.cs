/*
 * Controls how an avatar hand looks. It shows or hides the whole GameObject, tints and textures
 * the hand material, tints the optional cuff material, and switches light probe use on the hand
 * renderer.
 */
using UnityEngine;

namespace Synergy.Common.Multiplayer.Avatars
{
    public class AvatarHandVisuals : MonoBehaviour
    {
        private static readonly int BASE_COLOR_PROPERTY = Shader.PropertyToID("_BaseColor");
        private static readonly int BASE_TEXTURE_PROPERTY = Shader.PropertyToID("_BaseMap");

        [SerializeField] private Renderer _handRenderer;
        [SerializeField] private Renderer _cufRenderer;
        public Renderer HandRenderer => _handRenderer;
        public bool visualsEnabled => gameObject.activeSelf;
        
        /// <summary>
        /// Renderer.material returns this renderer's own material instance, so colour and texture
        /// changes affect only this hand.
        /// </summary>
        public Material handMaterial => _handRenderer.material;
        public Material cufMaterial => _cufRenderer.material;

        public void SetVisualsEnabled(bool enabled)
        {
            gameObject.SetActive(enabled);
        }

        public void SetSkinTone(Color color, Texture faceTexture)
        {
            handMaterial.SetColor(BASE_COLOR_PROPERTY, color);
            // A null texture keeps the current base map, so only the colour changes.
            if (faceTexture != null)
            {
                handMaterial.SetTexture(BASE_TEXTURE_PROPERTY, faceTexture);
            }
        }

        /// <summary>
        /// Off lets the hand ignore the scene's light probes (e.g. inside the dark loading box).
        /// </summary>
        public void SetLightProbeMode(bool useLightProbes)
        {
            _handRenderer.lightProbeUsage = useLightProbes ? UnityEngine.Rendering.LightProbeUsage.BlendProbes : UnityEngine.Rendering.LightProbeUsage.Off;
        }

        public void SetClothesColor(Color color)
        {
            // The cuff renderer is optional; without it the clothes colour is ignored.
            if(_cufRenderer != null)
                cufMaterial.SetColor(BASE_COLOR_PROPERTY, color);
        }
    }
}
