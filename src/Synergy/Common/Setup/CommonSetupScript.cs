/*
 * Runs the scene's start-up in two passes: Awake publishes the platform, user and space-list
 * states and caches the managers in properties, and Start then initialises them. Because Unity
 * calls every Awake before any Start, each cached reference exists before the first Init call.
 * Other components reach the managers through StaticReference or through the setup script they are
 * handed. Subclasses can override FindSceneReferences and InitSceneComponents, and their overrides
 * run inside this same Awake/Start order.
 */
using Synergy.Common.Multiplayer;
using Synergy.Common.Multiplayer.Avatars;
using Synergy.Common.Multiplayer.UI;
using Synergy.StateManager;
using Synergy.SynergyAppState;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.DrawingSynchronization;
using BelvoTo.Multiplayer;
using BelvoTo.Synergy.Shared.DeepLink;
using BelvoTo.Synergy.Shared.PinManager;
using BelvoTo.Synergy.Shared.TipsAndTricks;
using BelvoTo.Synergy.Shared.UI;
using BelvoTo.UiKeyboard;
using BelvoTo.Utilities;

namespace Synergy.Common.Setup
{
    /// <summary>
    /// The scene's start: publishes the platform and user state, finds the scene's managers and
    /// starts them in the order their arguments need. Subclasses add their own references and
    /// start-up after calling the base methods.
    /// </summary>
    public class CommonSetupScript : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake with no check, so a second setup script in the scene replaces the first
        /// one's reference.
        /// </summary>
        public static CommonSetupScript StaticReference { get; private set; }

        /// <summary>
        /// FindSceneReferences sets all of these and nothing else writes them; a manager that was
        /// not found stays null.
        /// </summary>
        public IMatchMaker MatchMaker { get; private set; }
        public MultiplayerStateManager MultiplayerStateManager { get; private set; }
        public MultiplayerManager MultiplayerManager { get; private set; }
        public UserManager UserManager { get; private set; }
        public KeyboardManager KeyboardManager { get; private set; }
        public PlatformSpecificSetup PlatformSpecifics { get; private set; }
        public SynergyAvatarManager AvatarManager { get; private set; }
        public ContentSystemLoaderBase ContentSystemLoaderBase { get; private set; }
        public ContentSystemManager ContentSystemManager { get; private set; }
        public ContentSpaceManager ContentSpaceManager { get; private set; }
        public SynergyMultiplayerManager SynergyMultiplayer { get; private set; }
        public NavigationInputBase NavigationInputBase { get; private set; }
        public CommonWristMenuSetup WristMenu { get; private set; }
        public ContentNetworkSpawner ContentBoardSync { get; private set; }

        protected virtual void Awake()
        {
            StaticReference = this;
            // Published first, so every component that waits for these states finds them.
            PlatformSpecifics = MonoSingleton<PlatformSpecificSetup>.Instance;
            // PlatformSpecifics must be read first, because the published platform state takes its
            // type, sub-state and iPhone flag from it.
            new PlatformState(PlatformSpecifics.PlatformType, PlatformSpecifics.PlatformSubState, PlatformSpecifics.SimulateIphone).Publish();
            new SynergyUserState().Publish();
            new SpaceListState().Publish();
            FindSceneReferences();
        }

        /// <summary>
        /// Runs once every scene component is awake.
        /// </summary>
        private void Start()
        {
            InitSceneComponents();
        }

        protected virtual void FindSceneReferences()
        {
            // Taken from the static MatchMakerReference instead of searched for in the scene.
            MatchMaker = MatchMakerReference.Implementation;
            // Unity's FindObjectOfType without an argument skips inactive objects, so a disabled
            // manager ends up null here.
            MultiplayerStateManager = FindObjectOfType<MultiplayerStateManager>();
            MultiplayerManager = FindObjectOfType<MultiplayerManager>();
            UserManager = FindObjectOfType<UserManager>();
            KeyboardManager = FindObjectOfType<KeyboardManager>();
            AvatarManager = FindObjectOfType<SynergyAvatarManager>();
            ContentSystemLoaderBase = FindObjectOfType<ContentSystemLoaderBase>();
            ContentSystemManager = FindObjectOfType<ContentSystemManager>();
            // Taken from the singleton instance instead of searched for in the scene.
            ContentSpaceManager = MonoSingleton<ContentSpaceManager>.Instance;
            SynergyMultiplayer = MonoSingleton<SynergyMultiplayerManager>.Instance;
            NavigationInputBase = FindObjectOfType<NavigationInputBase>();
            WristMenu = FindObjectOfType<CommonWristMenuSetup>();
            ContentBoardSync = FindObjectOfType<ContentNetworkSpawner>();
        }

        /// <summary>
        /// The backend client comes first (everything else reads its StorageManager), then the
        /// multiplayer managers in the order they hand each other on, then the components that
        /// only need those.
        /// </summary>
        protected virtual void InitSceneComponents()
        {
            // Passes the method itself instead of a token value, so each later request reads the
            // current token; UserManager must not be null at this point.
            ContentSystemManager.InitReferences(UserManager.GetAccessToken);
            ContentSystemManager.InitializeContentSystem();
            // Read only after InitializeContentSystem, because this is where the content system
            // makes the storage manager that the later calls receive.
            StorageManager storageManager = ContentSystemManager.StorageManager;
            // The managers each content space adds for its viewers, and the drawing system with its spawner.
            ContentSpace.ManagersToAdd.Add(typeof(IotContentManager));
            ContentSpace.ManagersToAdd.Add(typeof(SharedSessionStateManager));
            // Passing true also finds inactive objects, and the null-conditional call skips Init
            // when the component is missing.
            FindObjectOfType<DrawingSystem>(true)?.Init();
            // ContentBoardSync may be null here if no ContentNetworkSpawner was active during
            // Awake.
            FindObjectOfType<DrawingSpawner>(true)?.Init(ContentBoardSync);

            // Must run before the next line, which hands this manager on to SynergyMultiplayer.
            MultiplayerStateManager.Init(ContentSystemManager);
            SynergyMultiplayer.Init(MatchMaker, MultiplayerStateManager, MultiplayerManager);
            // Avatars are optional; a scene without them skips this step.
            if (AvatarManager != null)
            {
                AvatarManager.Initialize(MatchMaker, storageManager, SynergyMultiplayer);
            }

            SaveAndOrCloseWindow saveWindow = FindObjectOfType<SaveAndOrCloseWindow>(true);
            if (saveWindow != null)
            {
                saveWindow.Init(MatchMaker, ContentSpaceManager, MultiplayerStateManager);
            }
            FindObjectOfType<DeepLinkManager>(true)?.Init(storageManager);
            FindObjectOfType<SpacePreviewInfoFetcher>(true)?.Init(storageManager);
            FindObjectOfType<TipsManager>(true)?.Init(storageManager);
            FindObjectOfType<PinManager>(true)?.Init(storageManager);
            FindObjectOfType<ImageCaptureUploaderUI>(true)?.Initialize(ContentSystemManager);

            // Navigation, the wrist menu and the texture scan controller receive the whole setup
            // script and read its properties, so they start last, after all of those properties
            // are initialised.
            if (NavigationInputBase != null)
            {
                NavigationInputBase.Init(this);
            }
            if (WristMenu != null)
            {
                WristMenu.Initialize(this);
            }
            FindObjectOfType<IosTextureScanController>(true)?.Init(this);
        }
    }
}
