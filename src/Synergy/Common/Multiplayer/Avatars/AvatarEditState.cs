/*
 * Serializable stages of avatar editing: none, editing, loading and ready.
 */
using System;

namespace Synergy.Common.Multiplayer.Avatars
{
    [Serializable]
    public enum AvatarEditState
    {
        None = 0,
        Editing = 1,
        Loading = 2,
        Ready = 3,
    }
}
