/*
 * ScriptableObject that names the scene holding networked objects, reached through a lazily found
 * static instance. NetworkScene resolves to that scene, or to the active scene when no settings
 * asset is found. ActivateScene loads the scene additively at most once and keeps the caller's
 * active scene.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using BelvoTo.Utilities;
using Scene = UnityEngine.SceneManagement.Scene;

namespace BelvoTo.Multiplayer
{
    public class NetworkSceneSettings : ScriptableObject
    {
        [SerializeField]
        private SceneReference _networkSceneReference;
        private static NetworkSceneSettings _instance;
        
        public static Scene NetworkScene => Instance == null ? SceneManager.GetActiveScene() : SceneManager.GetSceneByPath(Instance._networkSceneReference.ScenePath);
        
        public static void ActivateScene()
        {
            if (Instance == null)
            {
                Debug.LogWarning("instance was null");
                return;
            }
            // Returns early if the network scene is already among the loaded scenes, so repeated
            // calls do not load a second copy.
            for (var i = 0; i < SceneManager.sceneCount; ++i)
            {
                if (NetworkScene == SceneManager.GetSceneAt(i))
                {
                    return;
                }
            }
            // Captured before loading and restored afterwards, so the active scene stays the one
            // that was active when the call began.
            var currentScene = SceneManager.GetActiveScene();
            SceneManager.LoadScene(Instance._networkSceneReference.ScenePath, LoadSceneMode.Additive);
            SceneManager.SetActiveScene(currentScene);
        }


        private static NetworkSceneSettings Instance {
            get {
                if (_instance == null)
                {
                    // FindObjectsOfTypeAll also finds assets loaded in memory, not only scene
                    // objects. The first match wins, and a null result is looked up again on the
                    // next access.
                    _instance = Resources.FindObjectsOfTypeAll<NetworkSceneSettings>().FirstOrDefault();
                }
    
                return _instance;
            }
        }

        /// <summary>
        /// Registers this asset as the instance directly, replacing any asset the lookup found.
        /// </summary>
        public void Init()
        {
            _instance = this;
        }

        public static bool IsInstanced => Instance != null;
    }
}
