/*
 * Picks the CanvasScaler reference resolution in Awake from SystemInfo.deviceModel. The settings
 * list becomes an identifier-to-size map, the longest identifier that the model string starts with
 * is chosen, and its width and height become the reference resolution. When no identifier matches,
 * 3840x2160 is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace BelvoTo.Synergy.Shared.UI
{
    [RequireComponent(typeof(CanvasScaler))]
    public class PlatformCanvasScaleSetter : MonoBehaviour
    {
        private CanvasScaler _canvasScaler;
        private readonly ValueTuple<int, int> _fallbackResolution = new System.ValueTuple<int, int>(3840,2160);
        private Dictionary<string, ValueTuple<int, int>> _platformScaleByIdentifier = new Dictionary<string, ValueTuple<int, int>>();

        [SerializeField]
        private List<PlatformCanvasScaleSettings> _canvasSettings;

        private void Awake()
        {
            _canvasScaler = GetComponent<CanvasScaler>();
            // ToDictionary throws if two settings share the same identifier.
            _platformScaleByIdentifier = _canvasSettings.ToDictionary(setting => setting.PlatformIdentifier, setting => (setting.Width,setting.Height));
            ApplyAppropriateScale();
        }

        private void ApplyAppropriateScale()
        {
            string deviceModel = SystemInfo.deviceModel;
            ValueTuple<int, int> scale = FindClosestMatch(deviceModel);
            _canvasScaler.referenceResolution = new Vector2(scale.Item1, scale.Item2);
        }

        private ValueTuple<int, int> FindClosestMatch(string target)
        {
            // Longest identifiers are tried first, so with "AB" and "ABC" a model "ABCD" picks
            // "ABC", while "ABX" picks "AB".
            var resolutionStringKey = _canvasSettings.Select(setting => setting.PlatformIdentifier).ToList()
                .OrderByDescending(id => id.Length) // Start with the longest matching substring
                .FirstOrDefault(target.StartsWith);

            // Reached when no identifier is a prefix of the model, including when the list is
            // empty.
            if (resolutionStringKey == null)
            {
                return _fallbackResolution;
            }

            return _platformScaleByIdentifier[resolutionStringKey];
        }
    }

    [System.Serializable]
    public class PlatformCanvasScaleSettings
    {
        public string PlatformIdentifier;
        public int Width;
        public int Height;
    }
}
