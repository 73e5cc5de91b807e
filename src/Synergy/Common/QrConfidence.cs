/*
 * Confidence levels numbered 1 to 3, so the default value 0 names no member.
 */
namespace Synergy.Common
{
    public enum QrConfidence
    {
        Low = 1,
        Medium = 2,
        High = 3
    }
}
