/*
 * Shares one thumbnail sprite per file id among the displays asking for it. The first Load for an
 * id creates an Entry and starts the storage fetch; later Loads queue their callback while the
 * fetch runs, or get the sprite at once. Users counts Load calls minus Release calls, and
 * ClearUnused destroys the sprites and drops the entries with no users and no fetch running.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.InternalBackend;

namespace BelvoTo.ContentSystem.GenericBrowser
{
    /// <summary>
    /// Loads file thumbnails as sprites once per file and shares them between displays. A sprite
    /// no display uses any more is destroyed by ClearUnused.
    /// </summary>
    public class ThumbnailLoader
    {
        /// <summary>
        /// Waiting non-null means the fetch is still running; Loaded sets it to null, which marks
        /// the entry done even when Sprite stayed null.
        /// </summary>
        private class Entry
        {
            public Sprite Sprite;
            /// <summary>
            /// ClearUnused treats zero or less as unused.
            /// </summary>
            public int Users;
            public List<Action<Sprite>> Waiting = new List<Action<Sprite>>();
        }

        private readonly StorageManager _storageManager;
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();

        public ThumbnailLoader(StorageManager storageManager)
        {
            _storageManager = storageManager;
        }

        /// <summary>
        /// onLoaded gets the sprite, null when the file has no thumbnail or it failed to load.
        /// </summary>
        public void Load(BackendFileInfo file, Action<Sprite> onLoaded)
        {
            // Keyed by file.id, so different BackendFileInfo objects with the same id share one
            // sprite.
            if (!_entries.TryGetValue(file.id, out var entry))
            {
                entry = new Entry();
                _entries.Add(file.id, entry);
                entry.Waiting.Add(onLoaded);
                // The callback is queued before the fetch starts; a failed fetch also goes through
                // Loaded, with null bytes, so every waiting callback still runs, with null.
                _storageManager.GetThumbnail(file, bytes => Loaded(entry, bytes), error => Loaded(entry, null));
            }
            else if (entry.Waiting != null)
            {
                entry.Waiting.Add(onLoaded);
            }
            else
            {
                onLoaded(entry.Sprite);
            }

            // Counted on every path, including the one that answered at once.
            entry.Users++;
        }

        public void Release(BackendFileInfo file)
        {
            if (_entries.TryGetValue(file.id, out var entry))
            {
                entry.Users--;
            }
        }

        /// <summary>
        /// Destroys every loaded sprite; a load still running is kept.
        /// </summary>
        public void Cleanup()
        {
            foreach (var entry in _entries.Values)
            {
                entry.Users = 0;
            }

            ClearUnused();
        }

        public void ClearUnused()
        {
            var unused = new List<string>();
            foreach (var pair in _entries)
            {
                // An entry whose fetch is still running is kept so Loaded can still deliver to its
                // queue.
                if (pair.Value.Users <= 0 && pair.Value.Waiting == null)
                {
                    unused.Add(pair.Key);
                }
            }

            foreach (var id in unused)
            {
                var sprite = _entries[id].Sprite;
                if (sprite != null)
                {
                    // The texture was created in Loaded for this sprite alone, so it is destroyed
                    // with it.
                    UnityEngine.Object.Destroy(sprite.texture);
                    UnityEngine.Object.Destroy(sprite);
                }

                _entries.Remove(id);
            }
        }

        private static void Loaded(Entry entry, byte[] bytes)
        {
            if (bytes != null && bytes.Length > 0)
            {
                // The 2x2 size is only a start; LoadImage resizes the texture to the image.
                var texture = new Texture2D(2, 2);
                if (texture.LoadImage(bytes))
                {
                    entry.Sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                }
            }

            // Waiting is cleared before the callbacks run, so a Load made inside one gets the
            // sprite directly instead of joining the list being iterated.
            var waiting = entry.Waiting;
            entry.Waiting = null;
            foreach (var onLoaded in waiting)
            {
                onLoaded(entry.Sprite);
            }
        }
    }
}
