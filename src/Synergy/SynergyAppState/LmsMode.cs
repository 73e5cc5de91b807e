/*
 * Enumerations naming three LMS modes and two kinds of trainable content.
 */
using UnityEngine;
using Newtonsoft.Json;

namespace Synergy.SynergyAppState
{
    public enum LmsMode
    {
        Disabled,
        Enabled,
        Client,
    }

    public enum LmsContentType
    {
        Procedure,
        Scenario
    }
}
