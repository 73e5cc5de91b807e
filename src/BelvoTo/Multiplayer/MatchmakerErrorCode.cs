/*
 * Lists matchmaker failures as flags: NoError is zero and each failure has its own bit.
 */
using System;

namespace BelvoTo.Multiplayer
{
    
    [Flags]
    public enum MatchmakerErrorCode
    {
        NoError = 0,
        FailedToConnect =1,
        FailedToJoinLobby=1<<1,
        FailedToCreateRoom = 1<<2,
        FailedToJoinRoom = 1<<3
    }
}
