/*
 * Runs a backend file search from the Unity Editor. Ticking Search in the Inspector triggers one
 * query on the next frame, built from the include and exclude string lists, and the returned file
 * list lands in the public Results list. The connection is created in Start, so Update relies on
 * Start having run first.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.InternalBackend
{
    // A nonsense monobehaviour for testing things in the Editor.
    public class EditorTester : MonoBehaviour
    {
        public bool Search = false;
        public bool IncludeSharedWorkspace = false;
        private BackendConnection _backend;

        public List<string> Containers = new List<string>();
        public List<string> Tags = new List<string>();
        public List<string> Languages = new List<string>();
        public List<string> Fileextensions = new List<string>();

        public List<string> ExcContainers = new List<string>();
        public List<string> EcxTags = new List<string>();
        public List<string> ExcLanguages = new List<string>();
        public List<string> EcxFileExtensions = new List<string>();

        public List<BackendFileInfo> Results = new List<BackendFileInfo>();
        void Start()
        {
            _backend = new BackendConnection("https://storage.example",
                3);
        }

        void Update()
        {
            if (Search)
            {
                // Cleared before the call so the search fires once per tick of the flag rather
                // than on every frame.
                Search = false;
                var include = new SearchSettings(Containers, Tags, Languages, Fileextensions);
                var exclude = new SearchSettings(ExcContainers, EcxTags, ExcLanguages, EcxFileExtensions);

                _backend.SearchBackendForFiles(
                    include,
                    exclude,
                    IncludeSharedWorkspace,
                    OperationPriority.Medium,
                    onFileListReceived: (List<BackendFileInfo> list) =>
                    {
                        // Replaces the whole Results list with the backend's list; errors only log
                        // and leave Results as it was, and progress reports are ignored.
                        Results = list;

                    },
                    onError: (error) =>
                    {
                        Debug.Log("loadError " + error);
                    },
                    onProgress: (progress) =>
                    {

                    });
            }

        }
    }
}
