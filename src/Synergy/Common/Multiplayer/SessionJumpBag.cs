/*
 * Serializable pair of flags: whether voice is enabled and whether the bag was processed.
 */
using System;
using UnityEngine;

namespace Synergy.Common.Multiplayer
{
    [Serializable]
    public class SessionJumpBag
    {
        public bool IsVoiceEnabled;

        public bool DidProcess;

        public SessionJumpBag()
        {
        }
    }
}
