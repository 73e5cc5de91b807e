using UnityEngine;

namespace UnityUtil.Misc {
    /// <summary>
    /// Add to a game object that should not be destroyed after a new level load
    /// </summary>
    public class DontDestroyMeOnLoad : MonoBehaviour {
        void Awake() {
            // Unity only keeps root objects this way.
            DontDestroyOnLoad(gameObject);
        }
    }
}
