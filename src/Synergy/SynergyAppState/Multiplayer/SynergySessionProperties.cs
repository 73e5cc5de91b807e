namespace Synergy.SynergyAppState.Multiplayer
{
    /// <summary>
    /// Properties that are set per Session.
    /// Shared properties, are being used inside the Matchmaking context and inside the Session, eg. by plugins
    /// </summary>
    public static class SynergySessionProperties
    {
        #region Session Properties

        /// <summary>
        /// The server term for the user that has been logged in during the SynergySessionProperties
        /// </summary>
        public const string CreatorName = "CreatorName";
        /// <summary>
        /// Key for the display name stored alongside CreatorName in the session's custom
        /// properties.
        /// </summary>
        public const string DisplayName = "DisplayName";

        /// <summary>
        /// Lookup key under which the room password is stored. The key text is matched exactly, so
        /// renaming it breaks lookups against existing rooms.
        /// </summary>
        public const string RoomPwLookupKey = "ROOMPWKEY_OREGJREJG";
        /// <summary>
        /// Lookup key for the network application id used by the session.
        /// </summary>
        public const string AppIdLookupKey = "APP_NETWORK_ID";

        /// <summary>
        /// These keys are literal strings, not expressions, so every client sees the same key text
        /// for left and right controller visibility.
        /// </summary>
        public const string Multiplayer_controller_left = "photonView.ViewID + ShowLeft";
        public const string Multiplayer_controller_right = "photonView.ViewID + ShowRight";

        /// <summary>
        /// Key that holds the id of the session to move to next.
        /// </summary>
        public const string Synergy_NextSessionId = "NextSession";

        /// <summary>
        /// The location the IT decided to host a conference occuring in a space that has been selected in the spaces selection. Takes priority over LastLocation.
        /// </summary>
        public const string Conference_LocationKey = "Conference_Selected_Location_Key";

        /// <summary>
        /// The content space the IT decided to host a conference occuring in. Takes priority over LastLocation and LoadedContentSpaceIdKey.
        /// </summary>
        public const string Conference_ContentSpaceKey = "Conference_Selected_ContentSpace_Key";

        /// <summary>
        /// Did the conference have the shared workspace included in the initial conference selection.
        /// </summary>
        public const string Conference_ContentSpace_IncludeSharedWorkSpaceKey 
            = "Conference_Selected_ContentSpace_IncludeSharedWorkSpace_Key";

        /// <summary>
        /// bool check, not isolated, all procedure related data will be available under the ProcedurePlayData node
        /// </summary>
        public const string ProcedurePPE = "ProcedurePPE";
        /// <summary>
        /// The location the creator has loaded in the present session
        /// </summary>
        public const string LoadedContentSpaceIdKey = "LoadedSpace_Key";
        /// <summary>
        /// Records if a scene is a synergy physical scene
        /// </summary>
        public const string IsSpacePhysical = "Space_Physical";

        /// <summary>
        /// A Synergy meeting
        /// </summary>
        public const string SynergyMeeting = "SynergyMeeting";

        /// <summary>
        /// This indicates that a procedure builder session exists and is in progress.
        /// </summary>
        public const string ProcedureBuilder = "ProcedureBuilderSession";

        /// <summary>
        /// This indicates that the room was created from a space module in the training spaces details tab.
        /// </summary>
        public const string TrainingSpace = "TrainingSpace";

        /// <summary>
        /// This indicates that the room was created from a deep link with a multiuser ID. This property is only present
        /// on the first room loaded. This generally means this metadata will only be present on the first room that
        /// was loaded by having the deep link in the app or with a multiuser ID query parameter in the URL.
        /// 
        /// This metadata is used to determine what instructions users should be provided when arriving to the first
        /// room.
        /// </summary>
        public const string TrainingSpaceMultiuserId = "TrainingSpaceMultiuserId";

        /// <summary>
        /// Holds the multiuser id that came in through a deep link.
        /// </summary>
        public const string DeepLinkMultiuserId = "DeepLinkMultiuserId";
        
        /// <summary>
        /// Starting with MeltaTro 0.6.0 (main), the Creator's version gets stored inside the Session's custom Properties.
        /// </summary>
        public const string SynergyVersion = "SynergyVersion";
        /// <summary>
        /// Supports sub-conference properties in a schemalse meta data container (currently disabled)
        /// eg. "5"= SceneID
        /// </summary>
        public const string ContentContainer = "5";

        /// <summary>
        /// Lobby ContentSpace space name of session
        /// </summary>
        public const string LobbyContentSpace = "ContentSpaceName";

        /// <summary>
        /// JSON Date: "2020-07-04T18:55:54.8247845"
        /// </summary>
        public const string CreatedUTC = "CreatedUTC";

        #endregion

        /// <summary>
        /// String values written under Conference_ContentSpace_IncludeSharedWorkSpaceKey. Readers
        /// compare against this exact lowercase text.
        /// </summary>
        public static class IncludeSharedWorkSpaceOptions
        {
            public const string True = "true";
            public const string False = "false";

            /// <summary>
            /// Maps a bool to its stored form, for example true to "true", so writers never produce
            /// "True".
            /// </summary>
            public static string Get(bool include) => include ? True : False;
        }
    }
}
