using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BelvoTo.InternalBackend;

namespace BelvoTo.ContentSystem
{
    /// <summary>
    /// Collects the files assigned to Content Spaces for backend tagging. Tagging itself is deprecated and no longer performed.
    /// </summary>
    public class FrontendTagBehaviour
    {
        private readonly StorageManager _storageManager;
        private readonly ContentSpaceManager _contentSpaceManager;

        // Represents the tag assigned to the ContentSpace in backend
        private string _tag;

        // Some Spaces are saves of a viewer, we save the space save file just so we can be reminded that it exists. We do not include this file in viewers, so we have to track it here and tag it too.
        private BackendFileInfo _savedFile;
        
        public FrontendTagBehaviour(ContentSpaceManager contentSpaceManager)
        {
            _contentSpaceManager = contentSpaceManager;
            _storageManager = contentSpaceManager.StorageManager;
        }

        public void RefreshSpaceTags(BackendFileInfo savedFile, ContentSpaceSetup savedSetup)
        {
            // Deprecated
            Debug.LogError("We are not tagging content with spaces any more");
        }

        /// <summary>
        /// Results arrive through the callback once the scenario files are loaded, not when this
        /// method returns.
        /// </summary>
        private void GetAllFilesInSpace(ContentSpaceSetup setup, System.Action<List<string>> onFileListReady)
        {
            var allFilesInSpace = new List<BackendFileInfo>();
            
            _contentSpaceManager.GetAllScenarioFiles(setup, (scenarioFiles) =>
            {
                // Add all files from each viewer
                foreach (var viewer in setup.EnvironmentViewers)
                {
                    foreach (var element in viewer.ContentSetups)
                    {
                        allFilesInSpace.Add(element.File);
                    }
                }

                foreach (var viewer in setup.PermanentContentViewers)
                {
                    foreach (var element in viewer.ContentSetups)
                    {
                        allFilesInSpace.Add(element.File);
                    }
                }
            
                // Add scenario viewers
                foreach (var scenarioData in scenarioFiles)
                {
                    foreach (var viewer in scenarioData.ScenarioViewers)
                    {
                        foreach (var contentSetup in viewer.ContentSetups)
                        {
                            allFilesInSpace.Add(contentSetup.File);
                        }
                    }
                }
            
                // File pointers to scenario files
                foreach (var scenarioSetup in setup.Scenarios)
                {
                    allFilesInSpace.Add(scenarioSetup.ScenarioPointer);
                }

                // The space's own save file is not part of any viewer, so it is added here by
                // hand.
                if (_savedFile != null)
                {
                    allFilesInSpace.Add(_savedFile);
                }
                
                // Only unique entries
                var filesInSpace = allFilesInSpace.Select(x => x.id).Distinct().ToList();
                // Ids are deduplicated because one file can be used by several viewers or
                // scenarios.
                onFileListReady(filesInSpace);           
            });
        }

        private void TagAllFilesWithSpace(List<string> filesInSpace)
        {
            // Deprecated
            Debug.LogError("We are not tagging content with spaces any more");
        }

        private void RemoveTagFromDeletedFiles(List<string> filesInSpace)
        {
            // Deprecated
            Debug.LogError("We are not tagging content with spaces any more");
        }
    }
}
