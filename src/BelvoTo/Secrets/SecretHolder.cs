/*
 * A ScriptableObject asset holding one string value, hidden from the inspector.
 */
using UnityEngine;

namespace BelvoTo.Secrets
{
    public class SecretHolder : ScriptableObject
    {
        [HideInInspector]
        public string Value;
    }
}
