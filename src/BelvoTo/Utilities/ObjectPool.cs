using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.Utilities
{
	/// <summary>
	/// Provide methods to request and return gameObjects from a pool
	/// </summary>
	public class ObjectPool : MonoBehaviour
	{
		/// <summary>
		/// The amount of objects to initially add to the object pool
		/// </summary>
		[Tooltip("The amount of objects to initially add to the object pool")]
		[SerializeField]
		private int _amount = 0;

		/// <summary>
		/// Variations of the of the object is allowed
		/// </summary>
		[Tooltip("Variations of the of the object is allowed")]
		[SerializeField]
		private GameObject[] _prefabs = null;

		// Local reference to the pool
		protected readonly Queue<GameObject> Pool = new Queue<GameObject>();

		protected virtual void Awake()
		{
			// initial a set amount of objects
			for (int i = 0; i < _amount; i++)
			{
				AddNewToPool();
			}
		}

		/// <summary>
		/// create a new object and enqueue it into the local pool
		/// </summary>
		protected virtual void AddNewToPool()
		{
			// Randomly select an object from the variations available
			int randInt = Random.Range(0, _prefabs.Length);
			// Each new object picks a random prefab. _prefabs must be non-empty, or indexing
			// fails.
			var go = Instantiate(_prefabs[randInt]);

			go.transform.SetParent(transform, true);
			go.SetActive(false);
			Pool.Enqueue(go);
		}

		/// <summary>
		/// Request a gameObject from the object pool
		/// </summary>
		/// <param name="isActive"></param>
		/// <returns></returns>
		public GameObject GetGameObjectFromPool(bool isActive = true)
		{
			// Add a new Object if the pool is empty
			if (Pool.Count == 0)
			{
				// The pool grows on demand and never shrinks.
				AddNewToPool();
			}

			var go = Pool.Dequeue();

			go.SetActive(isActive);
			// Requested objects are detached to the scene root while keeping their world position.
			go.transform.SetParent(null, true);
			return go;
		}

		/// <summary>
		/// Return a gamObject to the object pool
		/// </summary>
		/// <param name="go"></param>
		public void ReturnGameObjectToPool(GameObject go)
		{
			// Nothing here checks for duplicates, so returning the same object twice queues it
			// twice.
			Pool.Enqueue(go);
			go.SetActive(false);
			go.transform.SetParent(transform, true);
		}
	}
}
