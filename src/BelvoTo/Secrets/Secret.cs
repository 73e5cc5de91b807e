/*
 * Wraps a serialized key and lazily reads its string value from a SecretHolder asset loaded
 * through Resources with the key as its path, caching the result after the first read.
 */
using UnityEngine;

namespace BelvoTo.Secrets
{
    [System.Serializable]
    public class Secret
    {
        [SerializeField]
        private string _key;
        
        private string _value;
        private bool _initialized; 

        public Secret(string key)
        {
            this._key = key;
        }
        
        public string Value
        {
            get
            {
                // Using a flag rather than a null check means a null value is also cached, so the
                // asset is loaded only once.
                if (!_initialized)
                {
                    Initialize();
                }
                return _value;
            }
        }
        
        public string Key => _key;
        
        private void Initialize()
        {
            this._value = SecretEditorWrapper.GetSecretValue(_key);
            _initialized = true;
        }
        
        public static implicit operator string(Secret secret)
        {
            return secret.Value;
        }
    }

    internal static class SecretEditorWrapper
    {
        internal static string GetSecretValue(string key)
        {
            return Resources.Load<SecretHolder>(key).Value;
        }
    }
}
