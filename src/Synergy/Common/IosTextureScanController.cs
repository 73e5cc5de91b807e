/*
 * Drives an iOS environment scan from capture to a saved content space: the texture scan manager
 * captures and processes data into a scene hierarchy, which is exported as a GLB file in the
 * temporary cache, read into memory and uploaded as a room scan of the current content space.
 * After upload, an environment viewer is placed at the session origin pose and the content space
 * is saved. Init must run before processing, since it supplies the content-space, content-system
 * and storage managers. Progress reaches listeners through ProcessScanProgressUpdated, and the
 * outcome arrives on FinishedProcessingEnvironmentScanEvent as true with null, or false with a
 * message.
 */
using Modules.TextureScanSystem;
using System;
using Synergy.Common.Setup;
using UnityEngine;
using BelvoTo.ContentSystem;
using BelvoTo.Hololens.ScanExporter;
using BelvoTo.InternalBackend;
using BelvoTo.Utilities;
using System.Threading.Tasks;
using BelvoTo.InternalBackend.Memory;
using BelvoTo.ModelImportExport;

namespace Synergy.Common
{
	public class IosTextureScanController : MonoBehaviour
	{
		private int _minAmountOfCloudAnchors = 5;
		[Header("References")]
		[SerializeField] private TextureScanManager _textureScanManager;
		[SerializeField] private Transform _sessionOrigin;

		private ContentSpaceManager _contentSpaceManager;
		private ContentSystemManager _contentSystemManager;
		private StorageManager _storageManager;
		private GameObject _scanParent = null;

		/// <summary>
		/// Combined progress: processing fills 0 to 0.5 and upload fills 0.5 to 1, and CleanUp
		/// resets it to zero.
		/// </summary>
		private float _totalProcessInPercent = 0f;

		public event Action<float> ProcessScanProgressUpdated;
		public event Action<bool, string> FinishedProcessingEnvironmentScanEvent;
		public event Action AnchorMapHasMinimumData;

		/// <summary>
		/// Each manager is taken only on the first call, so repeated calls keep the first setup's
		/// managers and add the world-map handler once; the content system manager is assigned
		/// before the storage manager because the storage manager is read from it.
		/// </summary>
		public void Init(CommonSetupScript commonSetup)
		{
			if (_contentSpaceManager == null)
			{
				_contentSpaceManager = commonSetup.ContentSpaceManager;
				_contentSpaceManager.AnchorSystem.OnWorldMapCreated += () => AnchorMapHasMinimumData?.Invoke();
			}
			if (_contentSystemManager == null)
			{
				_contentSystemManager = commonSetup.ContentSystemManager;
			}
			if (_storageManager == null)
			{
				_storageManager = _contentSystemManager.StorageManager;
			}
		}

		private void OnEnable()
		{
			_textureScanManager.OnScanProgress += OnScanProgressUpdated;
		}

		private void OnDisable()
		{
			StateManager.SynergyStateManager.ClearAllSubscriptions(this);
			_textureScanManager.OnScanProgress -= OnScanProgressUpdated;
		}

		private void OnScanProgressUpdated(float progress)
		{
			ProcessScanProgressUpdated?.Invoke(progress);
		}

		#region Creating a Scan

		public async Task StartEnvironmentScan()
		{
			await _textureScanManager.StartTextureScanAcquisition();
		}

		public void StopEnvironmentScan()
		{
			_textureScanManager.StopTextureScanAcquisition();
		}

		public async Task ProcessEnvironmentScan()
		{
			Debug.Log("Processing Environment Scan.");

			await Task.Delay(TimeSpan.FromSeconds(2f));

			_scanParent = await _textureScanManager.ProcessCapturedScanData((progress) => {
				Debug.Log($"Processing Environment Scan: {progress}");
				// Processing progress is halved, so 0.6 is reported as 0.3.
				_totalProcessInPercent = progress * 0.5f;

				ProcessScanProgressUpdated?.Invoke(_totalProcessInPercent);
			});

			// A null hierarchy means nothing was processed, and the run ends through the error
			// path.
			if (_scanParent == null)
			{
				ScanErrorStop($"Process failed. No scan meshes found for processing.");
				return;
			}

			// The memory estimate is taken here because CleanUp below releases the hierarchy; the
			// value travels into the upload metadata.
			long inMemorySize = FileMemoryCalculator.CalculateModelMemoryUsageRecursive(_scanParent.transform);
			Debug.Log($"Estimated memory size of environment scan: {inMemorySize}");

			// A fresh GUID name keeps each export's temporary file separate.
			string tempFile = Application.temporaryCachePath + "/" + Guid.NewGuid().ToString() + ".glb";

			bool success = await MonoSingleton<ModelImportExportSingleton>.Instance.Exporter.ExportModelAsync(_scanParent, tempFile);

			// Cleanup happens on both branches before the file is read, so _scanParent is null
			// from here on while the exported bytes remain on disk.
			CleanUp();

			if (success)
			{
				byte[] convertedModel = System.IO.File.ReadAllBytes(tempFile);
				System.IO.File.Delete(tempFile);

				OnModelExportComplete(true, convertedModel, inMemorySize);
			}
			else
			{
				// Errors while deleting on the failure path are swallowed so the failure is still
				// reported.
				try
				{
					System.IO.File.Delete(tempFile);
				}
				catch (Exception) { } // ignored
				OnModelExportComplete(false, null, 0);
			}
		}

		private void OnModelExportComplete(bool exportComplete, byte[] modelData, long memoryUsage)
		{
			if (!exportComplete)
			{
				ScanErrorStop("Failed to export scan as GLB model");
				return;
			}
			Debug.Log("Scan has been exported");
			
			var roomMetadata = new CustomMetaData
			{
				Title = _contentSpaceManager.CurrentContentSpace.Title,
				MemoryUsage = memoryUsage
			};

			// The upload name carries a local-time stamp, and upload progress maps into the upper
			// half, so 0.4 becomes 0.7.
			_contentSpaceManager.SaveRoomScan(modelData, $"IOS_SCAN_{DateTime.Now.ToString("MM_d_HH_mm_ss")}.glb", roomMetadata, ScanUploaded, ScanFailed,
				(progress) => {
					Debug.Log($"Save Room Scan progress: {progress}");
					_totalProcessInPercent = 0.5f + (progress * 0.5f);

				ProcessScanProgressUpdated?.Invoke(_totalProcessInPercent);
				});
		}

		private void ScanUploaded(BackendFileInfo scanFile)
		{
			Debug.Log("Scan has been uploaded");
			// Bytes are scaled to megabytes, so 2,500,000 bytes prints as 2.5MB.
			Debug.Log($"Final scan size is {scanFile.fileSize * 0.000001f}MB");

			_totalProcessInPercent = 100f;
			ProcessScanProgressUpdated?.Invoke(_totalProcessInPercent);

			RoomScanStruct roomStruct = new RoomScanStruct();
			Vector3 scanOriginPosition = _sessionOrigin.position;
			Quaternion scanOriginRotation = _sessionOrigin.rotation;
			// Only the x component of the world scale is read.
			float scanScale = _sessionOrigin.lossyScale.x;

			roomStruct.FileName = _contentSpaceManager.CurrentContentSpace.Title;
			roomStruct.Position = scanOriginPosition;
			roomStruct.Rotation = scanOriginRotation;

			RoomScanUploaded(scanFile, roomStruct, scanScale);
		}

		private void RoomScanUploaded(BackendFileInfo fileInfo, RoomScanStruct roomStruct, float scanScale)
		{
			// The viewer is placed at the session origin's position, with its rotation given as
			// Euler angles, and then the content space is saved.
			_contentSpaceManager.ActiveContentSpace.AddEnvironmentViewerToSetup(fileInfo, roomStruct.Position, roomStruct.Rotation.eulerAngles);
			SaveCreatedSpace();
		}

		/// <summary>
		/// Saving completes the scan flow: the onDone callback cleans up and raises the success
		/// event.
		/// </summary>
		public void SaveCreatedSpace()
		{
			_contentSpaceManager.SaveContentSpace(null, null, onDone: f =>
			{
				Debug.Log("Saved ContentSpace");
				ScanFinished();
			});
		}
		private void ScanFinished()
		{
			CleanUp();
			FinishedProcessingEnvironmentScanEvent?.Invoke(true, null);
		}

		private void ScanFailed(SynergyHttpError error)
		{
			ScanErrorStop($"Room export failed: {error}");
		}

		/// <summary>
		/// Every failure path ends here, logging the message, cleaning up and reporting false with
		/// that message.
		/// </summary>
		private void ScanErrorStop(string message)
		{
			Debug.LogError(message);
			CleanUp();
			FinishedProcessingEnvironmentScanEvent?.Invoke(false, message);
		}

		#endregion

		/// <summary>
		/// The scan manager receives the current _scanParent, which is already null if an earlier
		/// cleanup ran; progress is then reset for the next scan.
		/// </summary>
		public void CleanUp()
		{
			if (_textureScanManager != null)
			{
				Debug.Log("Performing cleanup of scan");
				_textureScanManager.CleanupAfterScan(_scanParent);
			}


			_scanParent = null;
			_totalProcessInPercent = 0f;
		}
	}
}
