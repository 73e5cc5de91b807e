/*
 * Picks one Stylesheet for the running platform and serves it through a static accessor. Awake
 * stores the component as the static Instance, then awaits the platform state singleton to choose
 * the VR, iPhone or Screenspace asset, or any assigned asset if that slot is empty. Until that
 * await finishes, Current is null, so GetStylesheet loads assets from Resources instead,
 * preferring a Screenspace one. After a sheet is chosen, the main camera's blur strength is set
 * from it.
 */
using System.Linq;
using System.Threading.Tasks;
using LeTai.Asset.TranslucentImage;
using Synergy;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;

namespace Common.CVI
{
    public class StylesheetManager : MonoBehaviour
    {
        public Stylesheet Vr;
        public Stylesheet Screenspace;
        public Stylesheet iPhone;

        public Stylesheet Current { get; private set; }

        /// <summary>
        /// Set in Awake; if several managers exist, the last one to wake replaces the others.
        /// </summary>
        public static StylesheetManager Instance;

        public static Stylesheet GetStylesheet()
        {
            if (Instance == null || Instance.Current == null)
            {
                Debug.LogWarning("Stylesheet not available. Temporarily using random stylesheet.");

                // An empty path loads every Stylesheet in all Resources folders. This happens on
                // each call while Current is null.
                var stylesheets = Resources.LoadAll<Stylesheet>("").Where(stylesheet => stylesheet.Target == StylesheetTarget.Screenspace).ToList();
                if(stylesheets.Count > 0)
                    return stylesheets[0];

                stylesheets = Resources.LoadAll<Stylesheet>("").ToList();
                if(stylesheets.Count > 0)
                    return stylesheets[0];

                // Callers get null only when no Stylesheet asset exists in any Resources folder.
                Debug.LogError("Could not find any stylesheets. This will cause errors!");
                return null;
            }

            return Instance.Current;
        }

        /// <summary>
        /// Awake is async void, so Unity does not wait for it and Current stays null until the
        /// platform state arrives.
        /// </summary>
        private async void Awake()
        {
            Instance = this;

            Current = await GetCurrentStylesheet();
            Debug.Log("Stylesheet loaded");

            if(Current == null)
            {
                Debug.LogError("No stylesheet found. This will cause errors when using CVI components!");
                return;
            }

            // Find camera GameObjects and set blur strength from stylesheet
            var translucentImageSource = Camera.main.gameObject.GetComponent<TranslucentImageSource>();
            if (translucentImageSource != null)
                ((ScalableBlurConfig)translucentImageSource.BlurConfig).Strength = Current.TranslucencyBlur;
        }

        private async Task<Stylesheet> GetCurrentStylesheet()
        {
            PlatformState platformState = await SynergyStateManager.GetSingletonAsync<PlatformState>(this);

            // VisionOS shares the VR sheet. For example, IsVR false and IsVisionOS true selects Vr
            // even when IsIphone is true.
            Stylesheet selectedStylesheet = platformState.IsVR.Value || platformState.IsVisionOS.Value
                ? Vr
                : platformState.IsIphone.Value
                ? iPhone
                : Screenspace;

            if (selectedStylesheet == null)
            {
                // The slots are tried in the order Screenspace, iPhone, Vr. If all three are
                // empty, null is returned and Awake reports the error.
                Debug.LogWarning("No stylesheet found for current target! Which other one used is undeterministic.");

                if (Screenspace != null)
                    return Screenspace;

                if (iPhone != null)
                    return iPhone;

                if (Vr != null)
                    return Vr;

                Debug.LogError("No stylesheets defined at all. Things will go wrong from here on!");
            }

            return selectedStylesheet;
        }
    }
}
