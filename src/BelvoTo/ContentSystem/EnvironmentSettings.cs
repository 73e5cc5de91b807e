/*
 * Holds the serializable audio settings for one environment: overall volume, a mute flag, the
 * spatial falloff distance and whether falloff applies. Defaults come from the constants, either
 * through the field initializers or through DefaultEnvironmentSettings, and the copy constructor
 * duplicates every field.
 */
using System;

namespace BelvoTo.ContentSystem {
    [Serializable]
    public class EnvironmentSettings {
        // Default values for environment settings
        public const float DefaultEnvironmentVolume = 0.8f;
        public const float DefaultSpatialFalloffDistance = 40f;

        // Spatial distance constraints
        public const float MinSpatialFalloffDistance = 10f;
        public const float MaxSpatialFalloffDistance = 100f;

        /// <summary>
        /// Builds a fresh instance on every read, so a caller can change the returned settings
        /// without changing what the next caller receives.
        /// </summary>
        public static EnvironmentSettings DefaultEnvironmentSettings => new EnvironmentSettings {
            EnvironmentAudioVolume = DefaultEnvironmentVolume,
            EnvironmentAudioMuted = false,
            SpatialFalloffDistance = DefaultSpatialFalloffDistance,
            SpatialFalloffEnabled = true,
        };
        
        public EnvironmentSettings() { }

        /// <summary>
        /// Copies the four fields one at a time; passing null throws a NullReferenceException on
        /// the first read.
        /// </summary>
        public EnvironmentSettings(EnvironmentSettings environmentSettings) {
            EnvironmentAudioVolume = environmentSettings.EnvironmentAudioVolume;
            EnvironmentAudioMuted = environmentSettings.EnvironmentAudioMuted;
            SpatialFalloffDistance = environmentSettings.SpatialFalloffDistance;
            SpatialFalloffEnabled = environmentSettings.SpatialFalloffEnabled;
        }
        
        public float EnvironmentAudioVolume = DefaultEnvironmentVolume; // Environment audio volume (0-1)
        public bool EnvironmentAudioMuted; // Whether environment audio is muted
        public float SpatialFalloffDistance = DefaultSpatialFalloffDistance; // Falloff distance for spatial audio
        public bool SpatialFalloffEnabled = true; // Whether spatial audio falloff is enabled
    }
}
