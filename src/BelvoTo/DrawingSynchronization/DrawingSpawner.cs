/*
 * Init registers SpawnDrawing with DrawingSystem, so Init must run before any drawing spawn. Each
 * request gets fresh drawing file info and goes through the network spawner. Once an id comes
 * back, the spawned object is looked up and its IContentViewer is handed to the caller's callback.
 */
using UnityEngine;

namespace BelvoTo.DrawingSynchronization
{
	using System;
	using global::Synergy.Common.Multiplayer;
	using BelvoTo.ContentSystem;
	using BelvoTo.ContentSystem.Viewers;
	using BelvoTo.DrawingSystem;

	/// <summary>
	///  Allows spawning of new drawings
	/// </summary>
	public class DrawingSpawner : MonoBehaviour
	{
		private ContentNetworkSpawner _networkSpawner;

		public void Init(ContentNetworkSpawner networkSpawner)
		{
			_networkSpawner = networkSpawner;
			DrawingSystem.Instance.RegisterSpawner(SpawnDrawing);
		}

		private void SpawnDrawing(Vector3 position, Quaternion rotation, string parentId, Action<IContentViewer> OnViewerSpawned)
		{
			Debug.Log("SpawnDrawing " + position +" rot " + rotation +" parent "+ parentId);
			var fileInfo = ContentSpaceManager.GenerateDrawingViewerFileInfo();
			_networkSpawner.RequestSpawnContent(ContentViewerSetup.WrapBackendFileInfo(fileInfo), position, rotation, parentId, id =>
			{
				ContentViewerUniqueIdManager.GetGameObject(id, go => { GetViewerOnGo(go, OnViewerSpawned); }); 
			});
		}
		
		/// <summary>
		/// The callback always runs: with null when the object is missing, and otherwise with the
		/// component lookup's result after logging a missing viewer.
		/// </summary>
		private void GetViewerOnGo(GameObject go, Action<IContentViewer> onViewerSpawned)
		{
			if (go == null)
			{
				Debug.LogError("Null gameObject spawned");
				onViewerSpawned?.Invoke(null);
				return;
			}
			var viewer = go.GetComponent<IContentViewer>();
			if (viewer == null)
			{
				Debug.LogError("No contentViewer on go " + go.name);
			}
			onViewerSpawned?.Invoke(viewer);
		}
	}
}
