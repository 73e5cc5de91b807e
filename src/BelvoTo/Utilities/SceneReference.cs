using System;
using UnityEngine;

namespace BelvoTo.Utilities
{
    /// <summary>
    /// A scene chosen in the inspector, kept by its path so it can be looked up at run time.
    /// </summary>
    [Serializable]
    public class SceneReference
    {
        [SerializeField] private string _scenePath = "";

        public string ScenePath => _scenePath;
    }
}
