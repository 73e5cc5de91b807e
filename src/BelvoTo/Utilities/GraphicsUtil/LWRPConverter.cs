/*
 * Walks all renderers under root, inactive ones too, and moves each material whose shader name
 * starts with the prefix to Standard, carrying _BaseColor and _BaseMap over to _Color and
 * _MainTex.
 */
using UnityEngine;

namespace BelvoTo.Utilities.GraphicsUtil
{
    /// <summary>
    /// Turns materials made for the lightweight render pipeline into Standard shader materials,
    /// keeping their base color and texture.
    /// </summary>
    public static class LWRPConverter
    {
        private const string LightweightShaderPrefix = "Lightweight Render Pipeline/";

        public static void ConvertToStandardShaders(GameObject root)
        {
            var standard = Shader.Find("Standard");
            foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                // Shared materials are the assets themselves, so every renderer using one sees the
                // change.
                foreach (var material in renderer.sharedMaterials)
                {
                    if (material == null || material.shader == null || !material.shader.name.StartsWith(LightweightShaderPrefix))
                    {
                        continue;
                    }

                    // Read before the shader swap, while the old property names still apply.
                    Color baseColor = material.GetColor("_BaseColor");
                    Texture baseMap = material.GetTexture("_BaseMap");
                    material.shader = standard;
                    material.SetColor("_Color", baseColor);
                    material.SetTexture("_MainTex", baseMap);
                }
            }
        }
    }
}
