/*
 * Lists the matchmaker connection states as a flags enum. The entries from Disconnected to Leaving
 * are distinct single bits, so several can be combined and tested with bitwise AND.
 */
using System;
using UnityEngine;

namespace BelvoTo.Multiplayer
{
    [Flags]
    public enum ConnectionState
    {
        /// <summary>
        /// unchecked lets these hex literals, which exceed int.MaxValue, compile as negative int
        /// values.
        /// </summary>
        Unauthenticated = unchecked((int)0x80080000),
        TryingToAuthenticate =unchecked((int)0x80040000),
        UserAuthenticated = unchecked((int)0x80020000),
        TryingToGetMultiplayerCredentials = unchecked((int)0x80010000),
        
        
        
        Disconnected= 1 << 0,
        TryingToConnect = 1 << 1,
        PreliminaryConnected = 1 << 2,
        TryingToJoinLobby = 1 << 3,
        Connected = 1 << 4,
        
        TryingToCreate = 1 << 5,
        Created = 1 << 6,
        TryingToJoin = 1 << 7,
        Joined = 1 << 8,
        Leaving = 1 << 9,
        
        
        Dummy_All = int.MaxValue
        
                           
    }
}
