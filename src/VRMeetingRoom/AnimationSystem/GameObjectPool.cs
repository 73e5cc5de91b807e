/*
 * Keeps disabled instances of one prefab on a stack so they can be reused instead of created and
 * destroyed each time. The constructor prewarms the stack, Get pops and reactivates an instance or
 * instantiates a new one when the stack is empty, and Return disables and pushes an instance back
 * or destroys it when the stack is full. Clear and Dispose destroy whatever the stack still holds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VRMeetingRoom.AnimationSystem
{
    /// <summary>
    /// Class that holds objects in a pool for reuse and high retrieval speed.
    /// </summary>
    public class GameObjectPool : IDisposable
    {
        /// <summary>
        /// Caps how many idle instances the stack keeps, not how many exist; Get still creates new
        /// ones once the stack is empty.
        /// </summary>
        private int _maxSize = 10;
        public int MaxSize { get { return _maxSize; } } 

        public int Count { get { return _instanceStack.Count; } }

        private GameObject _objectPrefab;
        private Transform _poolParent;

        private readonly Stack<GameObject> _instanceStack;

        public GameObjectPool(GameObject objectPrefab, int startSize, int maxSize, Transform poolParent = null)
        {
            // A non-positive max keeps the default, so maxSize 0 logs an error and the pool caps
            // at 10.
            if (maxSize > 0)
            {
                _maxSize = maxSize;
            }
            else
            {
                Debug.LogError($"ObjectPool: Invalid max size of {maxSize}, using default value of {_maxSize} instead");
            }

            // The start size is clamped into 0 to the max size, so startSize 15 with a max of 10
            // prewarms 10 instances.
            if (startSize < 0)
            {
                startSize = 0;
            }
            else if (startSize > _maxSize)
            {
                startSize = _maxSize;
            }

            _poolParent = poolParent;
            _objectPrefab = objectPrefab;
            _instanceStack = new Stack<GameObject>(startSize);

            for (int i = 0; i < startSize; i++)
            {
                GameObject inst = GameObject.Instantiate(_objectPrefab, _poolParent);
                inst.SetActive(false);
                _instanceStack.Push(inst);
            }
        }

        public GameObject Get()
        {
            GameObject returnInstance;
            if (_instanceStack.Count == 0)
            {
                // A new instance is not passed through SetActive, so its active state comes from
                // the prefab.
                returnInstance = GameObject.Instantiate(_objectPrefab, _poolParent);
            }
            else
            {
                returnInstance = _instanceStack.Pop();
                returnInstance.SetActive(true);
            }
            return returnInstance;
        }

        public void Return(GameObject instance)
        {
            // The Count check skips the linear Contains scan on an empty pool. A duplicate return
            // would let Get hand the same object out twice, so it is ignored instead.
            if(_instanceStack.Count > 0 && _instanceStack.Contains(instance))
            {
                Debug.LogError($"ObjectPool: Trying to return an object that is already in the pool, ignoring the return instead");
                return;
            }
            else if(_instanceStack.Count < _maxSize)
            {
                // Reparenting with worldPositionStays true leaves the object where it is in the
                // world while moving it under the pool parent.
                instance.transform.SetParent(_poolParent, true);
                instance.SetActive(false);
                _instanceStack.Push(instance);
            }
            else
            {
                GameObject.Destroy(instance);
            }
        }

        public void Clear()
        {
            foreach (GameObject obj in _instanceStack)
            {
                GameObject.Destroy(obj);
            }
            _instanceStack.Clear();
        }

        public void Dispose()
        {
            Clear();
        }
    }
}
