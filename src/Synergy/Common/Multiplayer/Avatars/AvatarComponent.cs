using System;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using UnityEngine;
using BelvoTo;
using BelvoTo.InternalBackend;
using BelvoTo.ModelImportExport;
using BelvoTo.Utilities;

namespace Synergy.Common.Multiplayer.Avatars
{
    /// <summary>
    /// Represents one avatar equipment item and it's parent/children
    /// </summary>
    public class AvatarComponent
    {
        //The Root Bone that this object is attached
        public AvatarComponent Parent;

        /// <summary>
        /// Unlike RootGo, no comment or shown code says what this field holds.
        /// </summary>
        public UnityEngine.GameObject Model;

        //The Actual GameObject of the model once loaded
        public UnityEngine.GameObject RootGo;

        /// <summary>
        /// The equipment entry this item was created from.
        /// </summary>
        public SynergyAvatarManager.EquipmentEntry Entry;

        public EquipmentType EType;

        /// <summary>
        /// Null unless the item is fading. FadeStart holds the start time used for the fade.
        /// </summary>
        public FadeState Fade;

        // Get/Set the Backend Information
        public BackendFileInfo Info { get; set; }

        /// <summary>
        /// Per-item flags. The names stand as they are; the meaning of each is set by the code that
        /// reads them.
        /// </summary>
        public bool Small { get; set; }
        public bool Chin { get; set; }
        public bool Nose { get; set; }
        public bool UpLip { get; set; }
        public bool HalfChin { get; set; }
        public bool HalfLip { get; set; }
        public bool SelfBack { get; set; }
        public bool HalfUnChin { get; set; }

        public override string ToString()
        {
            // Info may be null before backend data is assigned, so it is printed as "NULL" instead
            // of throwing.
            return "Equipment Type " + EType.ToString() + " info " + (Info != null ? Info.ToString() : "NULL");
        }
    }

    /// <summary>
    /// Links a fade to an id together with the time it started.
    /// </summary>
    public class FadeState
    {
        public string Id;
        public float FadeStart;
    }
}
