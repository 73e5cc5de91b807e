// Stand-in for Crosstales File Browser (Crosstales.FB, Crosstales.Common.Util): no dialog opens; each one answers on
// the next frame as cancelled by the user (nothing selected, empty path).
using System;
using UnityEngine;
using UnityEngine.StandIn;

namespace Crosstales.Common.Util
{
    public abstract class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        static T _instance;

        public static T Instance
        {
            get
            {
                if (!_instance) _instance = new GameObject(typeof(T).Name).AddComponent<T>();
                return _instance;
            }
        }
    }
}

namespace Crosstales.FB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;

        public ExtensionFilter(string name, params string[] extensions)
        {
            Name = name;
            Extensions = extensions;
        }
    }

    public class FileBrowser : Common.Util.Singleton<FileBrowser>
    {
        public event Action<bool, string, string[]> OnOpenFilesComplete;
        public event Action<bool, string, string[]> OnOpenFoldersComplete;

        /// <summary>
        /// The title, directory, default name and filters are never read here, while the real
        /// browser uses them to set up the dialog it shows.
        /// </summary>
        public void OpenSingleFileAsync(string title, string directory, string defaultName, params ExtensionFilter[] extensions) =>
            Engine.Post(() => OnOpenFilesComplete?.Invoke(false, string.Empty, new string[0]));

        public void OpenSingleFolderAsync(string title = "", string directory = "") =>
            Engine.Post(() => OnOpenFoldersComplete?.Invoke(false, string.Empty, new string[0]));
    }
}
