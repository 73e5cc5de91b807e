/*
 * Holds a dashboard's devices and the data points chosen for display, and round-trips it through
 * JSON. Incoming readings are merged in by composite key. Two private dictionaries keyed by
 * CompositeKey index the enabled points and the device that owns each point. Both start empty
 * after construction or deserialization, and UpdateMappings rebuilds them from the lists whenever
 * SetValue or GetDevice misses a key.
 */
namespace BelvoTo.InternalBackend
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    
    using Newtonsoft.Json;
    
    using BelvoTo.UnityUtil;
    
    [Serializable]
    public class IotDashboard {
        public enum Layout { Horizontal, Vertical }
        public string Id;
        public string Name;
        public List<IotDevice> Devices = new List<IotDevice>();
        public List<IotDataPoint> EnabledDataPoints = new List<IotDataPoint>();
        [NonSerialized]
        private Dictionary<string, IotDevice> _dataPointToDeviceLookupTable = new Dictionary<string, IotDevice>();
        [NonSerialized]
        private Dictionary<string, IotDataPoint> _dataPointLookupTable = new Dictionary<string, IotDataPoint>();
        public Layout CurrentLayout;
        /// <summary>
        /// Devices and EnabledDataPoints are assigned by reference, so the copy shares lists and
        /// data-point objects with the original, and SetValue on either changes both.
        /// </summary>
        public IotDashboard GetCopy() {
            var copy = new IotDashboard {
                Id = Id,
                Name = Name,
                Devices = Devices,
                EnabledDataPoints = EnabledDataPoints,
                CurrentLayout = CurrentLayout
            };
            copy.UpdateMappings();
            return copy;
        }

        public static IotDashboard FromJson(string json) {
            return JsonHelper.FromJson<IotDashboard>(json, null);
        }

        public string ToJson() {
            // With TypeNameHandling.Auto, Json.NET writes a $type marker only where a runtime type
            // differs from the declared type; null fields are written, not omitted.
            return JsonHelper.ToJson(this, false, TypeNameHandling.Auto, NullValueHandling.Include);
        }

        /// <summary>
        /// Updates the dashboard's own instance in place rather than replacing it; a key still
        /// missing after one rebuild is silently ignored.
        /// </summary>
        public void SetValue(IotDataPoint dataPoint) {
            if (!_dataPointLookupTable.ContainsKey(dataPoint.CompositeKey)) {
                UpdateMappings();
            }

            if (_dataPointLookupTable.ContainsKey(dataPoint.CompositeKey)) {
                _dataPointLookupTable[dataPoint.CompositeKey].CopyValuesFrom(dataPoint);
            }
        }

        /// <summary>
        /// Searches every device's DataPoints, not EnabledDataPoints, so a point that no device
        /// lists returns null.
        /// </summary>
        public IotDevice GetDevice(IotDataPoint dataPoint) {
            if (!_dataPointToDeviceLookupTable.ContainsKey(dataPoint.CompositeKey)) {
                UpdateMappings();
            }

            if (_dataPointToDeviceLookupTable.ContainsKey(dataPoint.CompositeKey)) {
                return _dataPointToDeviceLookupTable[dataPoint.CompositeKey];
            } else {
                return null;
            }
        }

  

        public List<string> GetCompositeKeys() {
            return EnabledDataPoints.Select(item => item.CompositeKey).ToList();
        }

        /// <summary>
        /// When two points share a CompositeKey, the later one in list order wins in both tables.
        /// </summary>
        private void UpdateMappings() {
            _dataPointLookupTable = new Dictionary<string, IotDataPoint>();
            foreach (var dataPoint in EnabledDataPoints) {
                _dataPointLookupTable[dataPoint.CompositeKey] = dataPoint;
            }

            _dataPointToDeviceLookupTable = new Dictionary<string, IotDevice>();
            foreach (var device in Devices) {
                foreach (var dataPoint in device.DataPoints) {
                    _dataPointToDeviceLookupTable[dataPoint.CompositeKey] = device;
                }
            }
        }
    }
}
