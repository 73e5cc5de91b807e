/*
 * Identifies an audio mixer group by a fixed integer value.
 */
namespace BelvoTo.Utilities.Audio
{
    [System.Serializable]
    public enum MixerGroup
    {
        Master = 0,
        Music = 1,
        SFX = 2,
        Other = 3
    }
}
