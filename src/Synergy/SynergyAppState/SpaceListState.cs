/*
 * Holds the space and room lists as backend file entries, with their availability and the latest
 * list error, as broadcast fields. UI code asks the callback handler to reload, lazily or
 * additively request, duplicate, delete, rename or feature entries.
 */
using Synergy.StateManager;
using System;
using System.Collections.Generic;
using BelvoTo.InternalBackend;

namespace Synergy.SynergyAppState
{
    public class SpaceListState : StateHolder<SpaceListState>
    {
        public ICallbackHandler CallbackHandler;
        public interface ICallbackHandler
        {
            void UserRequestReloadOfSpaceList();
            void UserRequestReloadOfRoomList();

            void DuplicateSpaceEntry(BackendFileInfo indexFile, string copyName);

            void DeleteSpaceEntry(BackendFileInfo indexFile);

            void RenameSpaceEntry(BackendFileInfo indexFile, string newSpaceName);

            /// <summary>
            /// Reports its outcome through the bool of the onDone callback rather than a return
            /// value.
            /// </summary>
            void SetFeaturedSpaceEntry(BackendFileInfo indexFile, bool favorite, Action<bool> onDone);

            void LazyRequestOfSpaceList();

            void AdditiveRequestOfSpaceList();
        }

        /// <summary>
        /// None means no error, and each other value names the list operation that failed. Renaming
        /// and lazy or additive loading have no value of their own.
        /// </summary>
        public enum SpaceListError
        {
            None,
            ReloadFailed,
            DeleteFailed,
            DuplicateFailed,
            FavoriteSpaceFailed
        }

        [SetAndBroadcast]
        public StateField<Availability> SpaceAvailable =
            new StateField<Availability>(Availability.NotAvailable, logPrefix: null);

        /// <summary>
        /// Both lists start as empty lists rather than null, so readers can iterate them without a
        /// null check; both availabilities start NotAvailable.
        /// </summary>
        [SetAndBroadcast]
        public StateField<List<BackendFileInfo>> SpaceList =
            new StateField<List<BackendFileInfo>>(new List<BackendFileInfo>(), logPrefix: null);

        [SetAndBroadcast]
        public StateField<Availability> RoomAvailable =
            new StateField<Availability>(Availability.NotAvailable, logPrefix: null);

        [SetAndBroadcast]
        public StateField<List<BackendFileInfo>> RoomList =
            new StateField<List<BackendFileInfo>>(new List<BackendFileInfo>(), logPrefix: null);


        [SetAndBroadcast()]
        public StateField<SpaceListError> LatestSpaceListError =
            new StateField<SpaceListError>(SpaceListError.None, logPrefix: null);


    }
}
