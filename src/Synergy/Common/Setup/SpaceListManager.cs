using System;
using System.Collections.Generic;
using System.Linq;
using Synergy.SynergyAppState;
using Synergy.StateManager;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.InternalBackend;

namespace Synergy.Common.Setup
{
    /// <summary>
    /// The lobby's lists: the workspace's spaces and the rooms (environments) a new space is
    /// started in, read through the content space manager. It answers the space list state's
    /// callbacks: reloads, duplicate, delete, rename and the featured flag of a space.
    /// </summary>
    public class SpaceListManager : MonoBehaviour, SpaceListState.ICallbackHandler
    {
        private SpaceListState _spaceListState;

        private void Awake()
        {
            SynergyStateManager.WaitForSingleton<SpaceListState>(this, () =>
            {
                _spaceListState = SynergyStateManager.GetSingleton<SpaceListState>();
                _spaceListState.CallbackHandler = this;
            });
        }

        private static ContentSpaceManager Spaces => CommonSetupScript.StaticReference.ContentSpaceManager;

        public void UserRequestReloadOfSpaceList()
        {
            RequestSpaceList(false);
        }

        public void UserRequestReloadOfRoomList()
        {
            _spaceListState.RoomAvailable.Set(Availability.Requested);
            bool failed = false;
            Spaces.ListAllContentOfType(ContentType.FileIndex, rooms =>
                {
                    // A failed search also hands on an empty list after its error.
                    if (failed)
                    {
                        return;
                    }
                    SynergyStateManager.CallbackAsOne(() =>
                    {
                        _spaceListState.RoomList.Set(rooms);
                        _spaceListState.RoomAvailable.Set(Availability.Available);
                    });
                },
                onError: error =>
                {
                    failed = true;
                    SynergyStateManager.CallbackAsOne(() =>
                    {
                        _spaceListState.LatestSpaceListError.Set(SpaceListState.SpaceListError.ReloadFailed);
                        _spaceListState.RoomAvailable.Set(Availability.Failed);
                    });
                });
        }

        public void DuplicateSpaceEntry(BackendFileInfo indexFile, string copyName)
        {
            Spaces.CopyContentSpaceFile(indexFile, copyName,
                copy => ChangeSpaceList(list => list.Add(copy)),
                error => _spaceListState.LatestSpaceListError.Set(SpaceListState.SpaceListError.DuplicateFailed));
        }

        public void DeleteSpaceEntry(BackendFileInfo indexFile)
        {
            Spaces.DeleteContentSpace(indexFile,
                () => ChangeSpaceList(list => list.RemoveAll(space => space.id == indexFile.id)),
                error => _spaceListState.LatestSpaceListError.Set(SpaceListState.SpaceListError.DeleteFailed));
        }

        /// <summary>
        /// The content space manager renames the file's own metadata and sends it on without an
        /// answer, so the list shows the new name at once.
        /// </summary>
        public void RenameSpaceEntry(BackendFileInfo indexFile, string newSpaceName)
        {
            Spaces.RenameContentSpaceFile(indexFile, newSpaceName);
            ChangeSpaceList(list => ReplaceEntry(list, indexFile));
        }

        public void SetFeaturedSpaceEntry(BackendFileInfo indexFile, bool favorite, Action<bool> onDone)
        {
            Spaces.SetSpaceAsFavorite(indexFile, favorite,
                () =>
                {
                    ChangeSpaceList(list => ReplaceEntry(list, indexFile));
                    onDone?.Invoke(true);
                },
                error =>
                {
                    _spaceListState.LatestSpaceListError.Set(SpaceListState.SpaceListError.FavoriteSpaceFailed);
                    onDone?.Invoke(false);
                });
        }

        /// <summary>
        /// Loads the list only when it is neither loaded nor on its way.
        /// </summary>
        public void LazyRequestOfSpaceList()
        {
            if (_spaceListState.SpaceAvailable.Value == Availability.Available || _spaceListState.SpaceAvailable.Value == Availability.Requested)
            {
                return;
            }
            RequestSpaceList(false);
        }

        /// <summary>
        /// Adds the spaces the list does not hold yet; the list stays shown meanwhile.
        /// </summary>
        public void AdditiveRequestOfSpaceList()
        {
            RequestSpaceList(true);
        }

        private void RequestSpaceList(bool additive)
        {
            if (!additive)
            {
                _spaceListState.SpaceAvailable.Set(Availability.Requested);
            }
            Spaces.ListAllContentSpaces(spaces =>
                {
                    List<BackendFileInfo> known = _spaceListState.SpaceList.Value;
                    List<BackendFileInfo> list = additive ? known.Concat(spaces.Where(space => known.All(k => k.id != space.id))).ToList() : spaces;
                    SynergyStateManager.CallbackAsOne(() =>
                    {
                        _spaceListState.SpaceList.Set(list);
                        _spaceListState.SpaceAvailable.Set(Availability.Available);
                    });
                },
                onError: error =>
                {
                    SynergyStateManager.CallbackAsOne(() =>
                    {
                        _spaceListState.LatestSpaceListError.Set(SpaceListState.SpaceListError.ReloadFailed);
                        _spaceListState.SpaceAvailable.Set(Availability.Failed);
                    });
                });
        }

        /// <summary>
        /// Sets a changed copy of the space list, so its subscribers hear of the change.
        /// </summary>
        private void ChangeSpaceList(Action<List<BackendFileInfo>> change)
        {
            var list = new List<BackendFileInfo>(_spaceListState.SpaceList.Value);
            change(list);
            _spaceListState.SpaceList.Set(list);
        }

        private static void ReplaceEntry(List<BackendFileInfo> list, BackendFileInfo file)
        {
            int index = list.FindIndex(space => space.id == file.id);
            if (index >= 0)
            {
                list[index] = file;
            }
        }
    }
}
