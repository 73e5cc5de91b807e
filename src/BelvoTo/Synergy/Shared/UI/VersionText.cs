/*
 * Writes "Version: " followed by the application's version string into a text label once at start.
 */
using TMPro;
using UnityEngine;
using BelvoTo.InternalBackend;
using BelvoTo.Utilities;

namespace BelvoTo.Synergy.Shared.UI
{
    public class VersionText : MonoBehaviour
    {
        [SerializeField] TMP_Text _versionText;

        void Start()
        {
            _versionText.text = $"Version: {MonoSingleton<ApplicationInformationUtility>.Instance.VersionString}";
        }
    }
}
