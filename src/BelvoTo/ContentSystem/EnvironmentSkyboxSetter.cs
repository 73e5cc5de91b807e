/*
 * On Awake, this component replaces the scene skybox with a serialized material, unless
 * Application.productName equals ROOM_PROJECT_NAME. Applying runs in a fixed order: build the
 * type-to-shader-name map, give the material the matching built-in skybox shader, set it as
 * RenderSettings.skybox, then refresh environment lighting. A null material stops the whole chain.
 * A failed shader lookup only logs an error, and the material is still applied with the shader it
 * already has.
 */
using UnityEngine;
using System.Collections.Generic;

namespace BelvoTo.ContentSystem
{
    public class EnvironmentSkyboxSetter : MonoBehaviour
    {
        [SerializeField] [HideInInspector] private Material _skyboxMaterial;
        /// <summary>
        /// Picks the shader name that SetMaterialShader looks up, so it must be a key in
        /// _skyboxShaderNames.
        /// </summary>
        [SerializeField] [HideInInspector] private SkyboxType _skyboxType;

        private Dictionary<SkyboxType, string> _skyboxShaderNames;

        private const string ROOM_PROJECT_NAME = "SynergyRooms";

        void Awake() {

            if (Application.productName == ROOM_PROJECT_NAME)
            {
                return;
            }

            ApplyStoredEnvironmentSkybox();
        }

        void ApplyStoredEnvironmentSkybox()
        {
            if (_skyboxMaterial == null)
            {
                Debug.Log("No custom skybox will be set for this room, since it has not been saved with one.");
                return;
            }

            //Make the modifications needed for both space and room loading, after a skybox has been serialized on _skyboxMaterial
            InitializeShaderDictionary();
            SetMaterialShader();
            // This must run before the GI update so that ambient lighting is recomputed from the
            // new material.
            SetSkyboxInRenderSettings();
            UpdateGlobalIlluminationSettings();
        }

        private void InitializeShaderDictionary()
        {
            // The map is built once and reused if the skybox is applied again.
            if (_skyboxShaderNames != null) return;

            _skyboxShaderNames = new Dictionary<SkyboxType, string>
            {
                {SkyboxType.SixSided, "Skybox/6 Sided"},
                {SkyboxType.Cubemap, "Skybox/Cubemap"},
                {SkyboxType.Panoramic, "Skybox/Panoramic"},
                {SkyboxType.Procedural, "Skybox/Procedural"}
            };
        }

        //Sets the shader for our _skyboxMaterial, based on what type of material was serialized in SynergyRooms.
        void SetMaterialShader()
        {
            string shaderName;
            if (!_skyboxShaderNames.TryGetValue(_skyboxType, out shaderName))
            {
                Debug.LogError("Desired Skybox shader could not be found. Custom skybox has not been set.");
                return;
            }

            // Shader.Find returns null when the shader is not in the build, which is handled
            // below.
            Shader shader = Shader.Find(shaderName);

            if (shader == null)
            {
                Debug.LogError("Desired Skybox shader could not be found. Custom skybox has not been set.");
                return;

            }

            _skyboxMaterial.shader = shader;
        }

        void SetSkyboxInRenderSettings()
        {
            RenderSettings.skybox = _skyboxMaterial;
        }

        void UpdateGlobalIlluminationSettings()
        {
            //Updating ambient light sources to take new skybox material into account.
            DynamicGI.UpdateEnvironment();
        }

        /// <summary>
        /// Each member needs an entry in InitializeShaderDictionary. Without one, SetMaterialShader
        /// logs an error and leaves the shader unchanged.
        /// </summary>
        private enum SkyboxType
        {
            SixSided,
            Cubemap,
            Panoramic,
            Procedural
        }
    }
}
