using System;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;
using BelvoTo.CSharpUtil;

namespace BelvoTo.ContentSystem.Utilities
{
    /// <summary>
    /// Scene-wide lighting controller; all lighting state is static, so only one set of base and
    /// content lighting is tracked at a time, whatever number of components exist.
    /// </summary>
    public class LightingStateHelper : MonoBehaviour
    {
        /// <summary>
        /// Stays null until RecordBasicLightingState has run, even if a component is in the scene.
        /// </summary>
        public static LightingStateHelper Instance {
            get { return _instance; }
        }

        /// <summary>
        /// Field initialisers read defaultFlatColor when the component is created, so changing it
        /// later does not affect existing components.
        /// </summary>
        public Color TopColor = defaultFlatColor;
        public Color BottomColor = defaultFlatColor;
        [SerializeField] private bool _setFlatColorOnStart;

        public static Color defaultFlatColor = Color.white;

        //lighting state storage
        private static int _basicLightmapCount = 0;
        private static LightmapsMode _basicLightmapMode = LightmapsMode.NonDirectional;
        private static bool _basicStateRecorded = false;
        private static bool _inScene = false;
        private static bool _hasSceneProbes = false;
        private static bool _inSceneProbeMode = false;

        /// <summary>
        /// Matched case-insensitively as a substring of LightProbeGroup names.
        /// </summary>
        private const string lightprobeGroupMarker = "Synergy";

        /// <summary>
        /// These three delegates must be set through RecordLoaderAndUnloaderFunctions before
        /// content loads or lighting is restored, otherwise the invokes throw.
        /// </summary>
        private static Func<Task> _loadBasicLightProbeFunc;
        private static Func<Task> _unloadBasicLightProbeFunc;
        private static Func<bool> _determineNeedForCombinedLightingFunc;

        // Global cache of this object
        private static LightingStateHelper _instance = null;

        /// <summary>
        /// Record the lightmap count and lightmap mode of the basic scene, and cache the helper instance
        /// </summary>
        public static void RecordBasicLightingState() {
            // Takes the first helper found, or null if none is active.
            _instance = FindObjectOfType<LightingStateHelper>();
            // Lightmaps at indices below this count are treated as base lighting; everything above
            // belongs to loaded content.
            _basicLightmapCount = LightmapSettings.lightmaps != null ? LightmapSettings.lightmaps.Length : 0;
            _basicLightmapMode = LightmapSettings.lightmapsMode;
            _basicStateRecorded = true;
            
        }

        /// <summary>
        /// Build a flatcolor Spherical Harmonic from a top and bottom color. Ignore the side colors right now
        /// </summary>
        private SphericalHarmonicsL2 BuildFlatColor() {
            return BuildFlatColor(TopColor, BottomColor);
        }

        /// <summary>
        /// Build a flatcolor Spherical Harmonic from a top and bottom color. Ignore the side colors right now.
        /// L0 is the average color (R, G, B) and L1 is a directional vector of the spherical harmonic. Their sum is the top color in this case.
        /// In this case, the L1 (x, y, z) is the difference of the top color and the average color. 
        /// </summary>
        private static SphericalHarmonicsL2 BuildFlatColor(Color topColor, Color bottomColor) {
            var newProbeValue = new SphericalHarmonicsL2();
            newProbeValue.Clear();
            // Midpoint of the two colours, e.g. top (1,1,1) and bottom (0,0,0) give (0.5,0.5,0.5).
            var avgColor = Color.Lerp(topColor, bottomColor, 0.5f);
            // Half the top-to-bottom difference; with the colours above it is (0.5,0.5,0.5), so L0
            // plus L1 gives the top colour and L0 minus L1 gives the bottom.
            var diffColor = (Vector4)topColor - (Vector4)avgColor;

            // This is for L0, which is an average color used for ambient lightprobes.
            newProbeValue[0, 0] = avgColor.r;
            newProbeValue[1, 0] = avgColor.g;
            newProbeValue[2, 0] = avgColor.b;
            // This is for L1, the directional part from the top color to the bottom color.
            newProbeValue[0, 1] = diffColor.x;
            newProbeValue[1, 1] = diffColor.y;
            newProbeValue[2, 1] = diffColor.z;

            return newProbeValue;
        }

        /// <summary>
        /// Update the lighting state after content has been loaded
        /// </summary>
        public static void UpdateLightStateAfterLoad() {
            _inScene = true;
            _hasSceneProbes = false; //we do not know yet
            _inSceneProbeMode = false; //we do not know yet
            // Lightmaps are updated first and synchronously, while the probe update below is async
            // and may finish later.
            UpdateLightmaps();
            UpdateLightProbes();
        }

        /// <summary>
        /// Update lightprobes considering the Synergy marker of lightprobenames
        /// </summary>
        private static async void UpdateLightProbes() {
            var lightprobeGroups = FindObjectsOfType<LightProbeGroup>();
            var hasMarker = false;
            var lowerMarker = lightprobeGroupMarker.ToLower();
            for (var i = 0; i < lightprobeGroups.Length; i++) {
                if (lightprobeGroups[i].name.ToLower().Contains(lowerMarker)) {
                    hasMarker = true;
                    break;
                }
            }

            if (hasMarker) {
                _hasSceneProbes = true;
                // When combined lighting is needed, base probes stay loaded and the scene probes
                // are not toggled, so the Request methods do nothing.
                if (_determineNeedForCombinedLightingFunc.Invoke()) {
                    _hasSceneProbes = false;
                    _inSceneProbeMode = false;
                    await _loadBasicLightProbeFunc.Invoke();
                    Debug.Log($"Found {lowerMarker} marker in lightprobegroup name. Including all currently loaded lightprobes including the default");
                }
                else {
                    Debug.Log($"Found {lowerMarker} marker in lightprobegroup name. Including all lightprobes minus the default one");
                    await _unloadBasicLightProbeFunc.Invoke();
                    // Set only after the unload completes, so Request calls made during the await
                    // are ignored.
                    _inSceneProbeMode = true;
                }
            }
            else {
                await _loadBasicLightProbeFunc.Invoke();
                _hasSceneProbes = false;
                _inSceneProbeMode = false;
                Debug.Log($"No lightprobegroup found with marker {lowerMarker}. Using base scene lightprobes only");
            }
        }

        /// <summary>
        /// Update the lightmap mode: if any lightmap added after the base lightmaps lacks a directional map, all become non directional,
        /// otherwise combined directional is used.
        /// </summary>
        private static void UpdateLightmaps() {
            var lightmaps = LightmapSettings.lightmaps;
            if (lightmaps == null){
                return;
            }
            // Nothing was added beyond the base lightmaps, so the current mode is left as it is.
            if (lightmaps.Length <= _basicLightmapCount) {
                return;
            }
            for (var i = _basicLightmapCount; i < lightmaps.Length; i++) {
                // A single added lightmap without a directional texture makes every lightmap
                // non-directional, because the mode applies to all of them.
                if (lightmaps[i].lightmapDir == null) { //any lightmaps that come from our Synergies are non directional due to the missing lightmapDir component.
                    LightmapSettings.lightmapsMode = LightmapsMode.NonDirectional; //all become non directional
                    return;
                }
            }

            LightmapSettings.lightmapsMode = LightmapsMode.CombinedDirectional; //all use the same behaviour
        }

        public static void RestoreBasicLightingState() {
            _inScene = false;
            if (_basicStateRecorded) { 
                LightmapSettings.lightmapsMode = _basicLightmapMode;
            }
            else {
                UpdateLightmaps();
            }
            // The returned task is not awaited, so probes may still be loading when this method
            // returns.
            _loadBasicLightProbeFunc();
        }

        /// <summary>
        /// From external, request to use basic lightprobes instead of in-scene  - World lightprobes only
        /// </summary>
        public static void RequestBasicProbesInScene() {
            // Acts only in a content scene that has marker probes and is currently using scene
            // probes.
            if (!_inScene || !_hasSceneProbes  || !_inSceneProbeMode) return;
            _inSceneProbeMode = false;
            _loadBasicLightProbeFunc.Invoke();
        }

        /// <summary>
        /// From external, request to use in-scene lightprobes only
        /// </summary>
        public static void RequestSceneProbesInScene() {
            if (!_inScene || !_hasSceneProbes || _inSceneProbeMode) return;
            _inSceneProbeMode = true;
            _unloadBasicLightProbeFunc.Invoke();
        }

        /// <summary>
        /// Print out useful lightmap information to standard debug channel
        /// </summary>
        public static void DebugLightmapState() {
            var lightmaps = LightmapSettings.lightmaps;
            var sb = new StringBuilder();
            sb.Append($"LightmapMode {LightmapSettings.lightmapsMode}\n");
            // Throws if lightmaps is null, which UpdateLightmaps guards against.
            sb.Append($"{lightmaps.Length} lightmaps\n");
            for (var i = 0; i < lightmaps.Length; i++) {
                var lightmap = lightmaps[i];
                sb.Append($"   Lm {i}\tcolor {DescribeTex(lightmap.lightmapColor)} dir {DescribeTex(lightmap.lightmapDir)} shadow {DescribeTex(lightmap.shadowMask)}\n");
            }

            Debug.Log(sb);
        }

        /// <summary>
        /// Print out useful lightprobe information to standard debug channel
        /// </summary>
        public static void DebugLightProbes() {
            var lightProbeGroups = FindObjectsOfType<LightProbeGroup>();
            foreach (var lightProbeGroup in lightProbeGroups) {
                Debug.Log($"LightProbeGroup {lightProbeGroup.name} positions\n{lightProbeGroup.probePositions.ToStringList()}");
            }

            var lightProbes = LightmapSettings.lightProbes;
            var sb = new StringBuilder();
            if (lightProbes != null){
                var bakedProbes = lightProbes.bakedProbes;
                sb.Append($"LightProbes {lightProbes.name} {lightProbes.count} probes ");
                sb.Append("baked " + (bakedProbes == null ? "NULL" : bakedProbes.Length.ToString()) + "\n");
                var positions = lightProbes.positions;
                if (positions != null){ 
                    sb.Append(positions.Length + " positions\n" + positions.ToStringList());
                }
                else{
                    sb.Append(" positions NULL\n");
                }
            }
            else{
                sb.Append("LightProbes NULL");
            }
            Debug.Log(sb);            
        }

        private static string DescribeTex(Texture2D tex) {
            if (tex == null) return "NULL";
            return $"{tex.width}x{tex.height} {tex.format}";
        }

        /// <summary>
        /// Fill in flat color changes for a range of light probes. This is useful when just a subset of the light probes (like the ones in Synergies)
        /// need to be adjusted for lighting. 
        /// </summary>
        public void FlattenLightProbesInRange(int fromLightProbeCount, int toCount) {
            Debug.Log($"BeforeFlattenProbes {fromLightProbeCount}");
            DebugLightProbes();
            var lightProbes = LightmapSettings.lightProbes;
            SphericalHarmonicsL2 newProbeValue = BuildFlatColor();
            if (lightProbes != null) {
                var bakedProbes = lightProbes.bakedProbes;
                if (bakedProbes != null){ 
                    // A negative start index would throw on the array access.
                    for (var i = fromLightProbeCount; i < Mathf.Min(toCount, bakedProbes.Length); i++) {
                        bakedProbes[i] = newProbeValue;
                    }

                    // bakedProbes returns an array, so the values only take effect once it is
                    // assigned back.
                    lightProbes.bakedProbes = bakedProbes;
                    Debug.Log($"Flattened from {fromLightProbeCount} to {toCount} in {bakedProbes.Length} light probes");
                }
            }
            Debug.Log("LightProbes after flatten");
            DebugLightProbes();
        }

        public void SetFlatLightProbeColour() {
            Debug.Log("Setting flat color");
            DebugLightProbes();
            SphericalHarmonicsL2 newProbeValue = BuildFlatColor();
            Debug.Log("Light TETRAHEDRALIZE");
            // Rebuilds probe tetrahedra before the baked values are replaced.
            LightProbes.Tetrahedralize();
            var lightProbes = LightmapSettings.lightProbes;
            if (lightProbes == null) {
                Debug.LogWarning("No lightprobes to update");
                return;
            }
            var bakedProbes = lightProbes.bakedProbes;
            if (bakedProbes != null){ 
                for (var i = 0; i < bakedProbes.Length; i++) {
                    bakedProbes[i] = newProbeValue;
                }

                lightProbes.bakedProbes = bakedProbes;
            }

            DebugLightProbes();
        }
        
        public static void RecordLoaderAndUnloaderFunctions(Func<Task> switchToBasicSceneLighting, 
            Func<Task> unloadBasicSceneLighting,
            Func<bool> determineNeedForCombinedLighting) {
            _loadBasicLightProbeFunc = switchToBasicSceneLighting;
            _unloadBasicLightProbeFunc = unloadBasicSceneLighting;
            _determineNeedForCombinedLightingFunc = determineNeedForCombinedLighting;
        }
    }
}
