/*
 * Keeps a static map from string ids to viewer GameObjects, plus callbacks waiting for ids that
 * are not registered yet. GetGameObject either answers at once or queues its callback, and
 * Register later runs and clears the callbacks queued for that id. Ids are GUID strings from
 * GetAvailable. Register treats "-1" as a request to assign an id, and an id already held by
 * another object is replaced with a fresh GUID. Prune drops entries whose GameObject Unity has
 * destroyed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelvoTo.ContentSystem
{
    public static class ContentViewerUniqueIdManager
    {
        private static readonly Dictionary<string, GameObject> UniqueLookup = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, List<Action<GameObject>>> GetCache = new Dictionary<string, List<Action<GameObject>>>();

        public static string GetUniqueId(GameObject forGameObject) 
        {
            Prune();
            // Linear scan over all entries. The first key mapped to this object is reused;
            // otherwise a fresh GUID is registered.
            foreach (var kv in UniqueLookup) {
                if (kv.Value == forGameObject) {
                    return kv.Key;
                }
            }

            string newId = GetAvailable();
            Register(newId, forGameObject);
            return newId;
        }

        public static string GetAvailable()
        {
            return Guid.NewGuid().ToString();
        }

        public static void Prune()
        {
            List<string> pruneList = new List<string>();
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws. A destroyed GameObject compares equal to null under Unity's overloaded ==.
            foreach (var kv in UniqueLookup.Keys)
            {
                if (UniqueLookup[kv] == null)
                {
                    pruneList.Add(kv);
                }
            }

            foreach (var kv in pruneList)
            {
                UniqueLookup.Remove(kv);
            }
        }

        public static void Register(string uniqueId, GameObject forGameObject)
        {
            // "-1" asks for an id. GetUniqueId returns this object's existing id or registers a
            // new one, so the lookup below finds the object itself and only the callbacks remain
            // to run.
            if (uniqueId == "-1")
            {
                uniqueId = GetUniqueId(forGameObject);
            } 
            else
            {
                Prune();
            }

            if (UniqueLookup.TryGetValue(uniqueId, out var found))
            {
                if (found != forGameObject)
                {
                    Debug.LogError("Duplicate ID found for " + forGameObject.name + "=" + uniqueId + ". Existing duplicate is " + found.name, found);

                    // On a clash, the object is stored under a fresh GUID and uniqueId switches to
                    // it, so only callbacks queued under the new id run below.
                    var availableId = GetAvailable();
                    UniqueLookup.Add(availableId, forGameObject);
                    uniqueId = availableId;
                }
            } 
            else
            {
                // Maybe we queued up some registration due to editor GO execution, but we actually want to replace
                // the ID for some reason.
                if (UniqueLookup.TryFirstOrDefault(kv => kv.Value == (forGameObject), out var existing))
                {
                    // Drops any earlier id of this object so it is not reachable under two keys.
                    UniqueLookup.Remove(existing.Key);
                }
                UniqueLookup.Add(uniqueId, forGameObject);
            }

            if (GetCache.TryGetValue(uniqueId, out var actions))
            {
                foreach (var action in actions)
                {
                    // We don't care about invalid object callbacks.
                    try
                    {
                        // Exceptions from the callbacks are swallowed, so one failing callback
                        // doesn't stop the rest or the registration.
                        action(forGameObject);
                    }
                    catch
                    { 
                    }
                }
                GetCache.Remove(uniqueId);
            }
        }

        public static void Unregister(string uniqueId)
        {
            if (UniqueLookup.ContainsKey(uniqueId))
            {
                UniqueLookup.Remove(uniqueId);
            }

            if (GetCache.ContainsKey(uniqueId))
            {
                GetCache.Remove(uniqueId);
            }
        }

        public static void GetGameObject(string forUniqueId, Action<GameObject> onGameobjectFound)
        {
            if (!UniqueLookup.TryGetValue(forUniqueId, out var go))
            {
                // Fine for the queue.
                if (!GetCache.TryGetValue(forUniqueId, out var cached))
                {
                    cached = new List<Action<GameObject>>();
                    GetCache.Add(forUniqueId, cached);
                }

                // The callback stays queued until Register is called with this id. Unregister
                // discards the queue without calling it.
                cached.Add(onGameobjectFound);
            }
            else
            {
                onGameobjectFound(go);
            }
        }

        public static GameObject GetGameObjectImmediately(string uniqueId)
        {
            Debug.Log("GetGameObjectImmediately " + uniqueId);

            if (UniqueLookup.ContainsKey(uniqueId))
            {
                return UniqueLookup[uniqueId];
            }

            Debug.LogWarning("Can't find registered ContentViewer for ID " + uniqueId);
            return null;
        }

        public static bool ObjectExists(string viewerId)
        {
            Debug.Log("ObjectExists " + viewerId);
            return UniqueLookup.ContainsKey(viewerId);
        }
    }
}
