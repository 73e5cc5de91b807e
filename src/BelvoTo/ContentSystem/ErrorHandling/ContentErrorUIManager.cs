using System;
using UnityEngine;
using BelvoTo.ContentSystem.DataManagement.Memory;
using BelvoTo.InternalBackend;
using BelvoTo.Utilities;

namespace BelvoTo.ContentSystem.ErrorHandling
{
    //this component needs to be placed on your own error handling ui
    /// <summary>
    /// Component responsible for process error and memory error from the backend.
    /// </summary>
    public class ContentErrorUIManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned only once the content space manager reports the storage manager ready; until
        /// then it stays null.
        /// </summary>
        StorageManager _storageManager = null;
        ContentSpaceManager _contentSpaceManager = null;
        ContentSystemManager _contentSystemManager = null;
        [SerializeField] private bool _displayOtherError = false;
        //Switches to define which errors should be displayed
        [Header("Errors to show in scene")]
        [SerializeField] private bool _displayFileContentInconsistent = true;
        /// <summary>
        /// The same flag also covers any error replaced by the no-internet error, whatever its
        /// original status was.
        /// </summary>
        [SerializeField] private bool _displayNoInternet = true;
        [SerializeField] private bool _displayPreconditionFail = true;
        [SerializeField] private bool _displayInternalServerError = true;
        [SerializeField] private bool _displayServerMaintenance = true;
        [SerializeField] private bool _displayMemoryError = true;
        [SerializeField] private bool _displayUnauthorized = true;
        /// <summary>
        /// Not serialized, so version-obsolete errors are always displayed and cannot be switched
        /// off in the inspector.
        /// </summary>
        bool _displayVersionObsolete = true;
        BackendConnection _backend;
        bool _storageManagerReady = false;

        /// <summary>
        /// Invokes when the error manager should process a new error and display it (if the error setting in the manager is set to true).
        /// </summary>
        public Action<SynergyHttpError> OnDisplayError;

        /// <summary>
        /// Invokes when the error manager should process a new error and display it (if the error setting in the manager is set to true).
        /// </summary>
        public Action<MemoryError> OnDisplayMemoryError;

        /// <summary>
        /// Sets up the error handling.
        /// </summary>
        void Start()
        {
            _contentSpaceManager = (ContentSpaceManager)MonoSingleton<ContentSpaceManager>.Instance;
            _contentSpaceManager.StorageManagerInitialized += StorageManagerReady;
            _contentSpaceManager.OnMemoryError += ProcessMemoryError;
            // Registration lets the content system manager pass license errors in through
            // HandleLicenseError.
            _contentSpaceManager.ContentSystemManager.RegisterErrorUIManager(this);
        }

        /// <summary>
        /// Subscribes to the storage manager of the content space manager.
        /// </summary>
        void StorageManagerReady()
        {
            // Runs on the storage-manager-initialized event, so the storage manager is not read
            // before it exists.
            _storageManager = _contentSpaceManager.StorageManager;
            _storageManager.OnContentError += ProcessError;
            _backend = _storageManager.GetBackend();
            _storageManagerReady = true;
        }

        /// <summary>
        /// Processes memory errors coming from the memory estimator.
        /// </summary>
        /// <param name="memoryError"></param>
        void ProcessMemoryError(MemoryError memoryError)
        {
            // Memory errors are always logged, even when their display is switched off.
            Debug.LogError("Memory Error: " + memoryError);

            if (_displayMemoryError)
            {
                OnDisplayMemoryError?.Invoke(memoryError);
            }
        }

        void ProcessError(SynergyHttpError error)
        {
            ProcessError(error, false);
        }

        /// <summary>
        /// Process a given error and invokes the corresponding events.
        /// </summary>
        /// <param name="error"></param>
        /// <param name="forceDialog"></param>
        void ProcessError(SynergyHttpError error, bool forceDialog)
        {
            // Every branch of the switch below overwrites this value, so forceDialog has no effect
            // on whether the error is shown.
            bool displayError = forceDialog;
            Debug.Log("ContentErrorUIManager ProcessError " + error.StatusCode.ToString() + " error " + error.ErrorStatus.ToString());
            
            // With no network at all, the incoming error is replaced by an authentication failure,
            // so the no-internet switch decides display whatever status arrived.
            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                error = new SynergyHttpError(SynergyErrorStatus.NoInternet, "Internet connection disabled.", true);
                Debug.Log("Unreachable network");
            }
            switch (error.ErrorStatus) 
            {
                case SynergyErrorStatus.FileContentInconsistent:
                    displayError = _displayFileContentInconsistent;
                    break;
                case SynergyErrorStatus.NoInternet:
                    displayError = _displayNoInternet;
                    break;
                case SynergyErrorStatus.PreconditionFailed:
                    displayError = _displayPreconditionFail;
                    break;
                // Forbidden errors follow the internal-server-error switch; there is no separate
                // switch for them.
                case SynergyErrorStatus.Forbidden:
                    displayError = _displayInternalServerError;
                    break;
                case SynergyErrorStatus.InternalServerError:
                    displayError = _displayInternalServerError;
                    break;
                case SynergyErrorStatus.ServiceUnavailable:
                    displayError = _displayServerMaintenance;
                    break;
                case SynergyErrorStatus.Unauthorized:
                    displayError = _displayUnauthorized;
                    break;
                case SynergyErrorStatus.VersionObsolete:
                    displayError = _displayVersionObsolete;
                    break;
                // Statuses without their own case fall back to the single catch-all switch, which
                // is off by default.
                default:
                    displayError = _displayOtherError;
                    break;
            }
            
            if (displayError)
            {
                OnDisplayError?.Invoke(error);
            }
        }
        /// <summary>
        /// Entry point for errors raised outside the storage manager; forceDialog is passed through
        /// to ProcessError.
        /// </summary>
        public void HandleLicenseError(SynergyHttpError error, bool forceDialog = false) 
        {
            ProcessError(error, forceDialog);
        }
    }
}
