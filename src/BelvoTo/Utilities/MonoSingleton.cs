using UnityEngine;

namespace BelvoTo.Utilities
{
    /// <summary>
    /// MonoBehaviour singleton. Instance returns the live instance, finding it in the scene or
    /// creating a GameObject for it; SafeInstance never creates and is null when none is alive,
    /// e.g. during teardown.
    /// </summary>
    public class MonoSingleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        private static T _instance;

        public static T SafeInstance
        {
            get
            {
                // Subclasses that declare their own Awake skip the registration below, so the
                // scene is searched as well.
                if (_instance == null)
                {
                    _instance = FindObjectOfType<T>();
                }
                return _instance;
            }
        }

        public static T Instance
        {
            get
            {
                if (SafeInstance == null)
                {
                    _instance = new GameObject(typeof(T).Name).AddComponent<T>();
                }
                return _instance;
            }
        }

        protected virtual void Awake()
        {
            if (_instance == null)
            {
                _instance = this as T;
            }
        }

        public virtual void OnDestroy()
        {
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}
