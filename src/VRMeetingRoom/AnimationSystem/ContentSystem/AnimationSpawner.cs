/*
 * Creates an animation viewer through the networked content spawner and hands it its animation
 * data. SpawnAnimation requests a new viewer at the parent object's position and rotation under
 * parentId. Once the spawner reports the new id, the GameObject is looked up by that id, and
 * GetViewerOnGameObject gives the data to its AnimationViewer and reports the IContentViewer to
 * the caller. Initialize must run first to provide the spawner.
 */
using System;
using UnityEngine;
using VRMeetingRoom.AnimationSystem.Serialization;
using Synergy.Common.Multiplayer;
using BelvoTo.ContentSystem.Viewers;
using BelvoTo.ContentSystem;

namespace VRMeetingRoom.AnimationSystem.ContentSystem
{
    public class AnimationSpawner
    {
        private ContentNetworkSpawner _contentBoardSync;

        public void Initialize(ContentNetworkSpawner contentBoardSync)
        {
            _contentBoardSync = contentBoardSync;
        }

        /// <summary>
        /// Returns at once; OnViewerSpawned runs later, after both the spawn request and the id
        /// lookup have called back.
        /// </summary>
        public void SpawnAnimation(string parentId, AnimationData animationData, GameObject parentObject,
            Action<IContentViewer> OnViewerSpawned)
        {
            Debug.Log("AnimationSpawner: SpawnAnimation - parent: " + parentId);

            var animationViewerFileInfo = ContentSpaceManager.GenerateAnimationViewerFileInfo();

            _contentBoardSync.RequestSpawnContent(ContentViewerSetup.WrapBackendFileInfo(animationViewerFileInfo),
                parentObject.transform.position, parentObject.transform.rotation, parentId,
                (id) => {
                    ContentViewerUniqueIdManager.GetGameObject(id, (go) => {
                        GetViewerOnGameObject(go, animationData, OnViewerSpawned);
                    });
                });
        }

        private void GetViewerOnGameObject(GameObject gameObject, AnimationData animationData, Action<IContentViewer> onViewerSpawned)
        {
            // A null object still reaches the callback, with null, so the caller learns that no
            // viewer was produced.
            if(gameObject == null)
            {
                Debug.LogError("AnimationSpawner: A null GameObject was spawned");

                if(onViewerSpawned != null)
                {
                    onViewerSpawned(null);
                }

                return;
            }

            // A missing IContentViewer or AnimationViewer is only logged: the data is applied when
            // a viewer exists, and the callback still runs, possibly with a null reference.
            IContentViewer viewerReference = gameObject.GetComponent<IContentViewer>();
            if(viewerReference == null)
            {
                Debug.LogError("AnimationSpawner: No ContentViewer could be found on the spawned GameObject '"
                    + gameObject.name + "'");
            }

            AnimationViewer animationViewer = gameObject.GetComponentInChildren<AnimationViewer>();
            if(animationViewer == null)
            {
                Debug.LogError("AnimationSpawner: No AnimationViewer could be found on the spawned GameObject '" 
                    + gameObject.name + "'");
            }
            else
            {
                animationViewer.SetAnimationData(animationData);
            }

            if(onViewerSpawned != null)
            {
                onViewerSpawned(viewerReference);
            }
        }
    }
}
