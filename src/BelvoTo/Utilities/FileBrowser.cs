using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Crosstales.Common.Util;
using Crosstales.FB;
using UnityEngine;
using BelvoTo.UnityUtil;

namespace BelvoTo.Utilities
{
    /// <summary>
    /// Wraps the callback-based picker in awaitable tasks and keeps macOS security bookmarks in
    /// PlayerPrefs as JSON, keyed by full path.
    /// </summary>
    public static class FileBrowser
    {
        private static readonly string SecurityBookmarksKey = "SecurityBookmarks";

        public static async Task<string> OpenFolder(string title, string directory = "")
        {
            // Completed from the picker callback, so the await below resumes only when the dialog
            // closes.
            var taskCompletionSource = new TaskCompletionSource<string>();
            
            // Register for the completion
            Crosstales.Common.Util.Singleton<Crosstales.FB.FileBrowser>.Instance.OnOpenFoldersComplete += OnFolderSelected;

            // Returns empty string if cancelled
            Crosstales.Common.Util.Singleton<Crosstales.FB.FileBrowser>.Instance.OpenSingleFolderAsync(title, directory);
            
            // If the completion event never fires, this await never finishes and the handler stays
            // registered.
            return await taskCompletionSource.Task;
            
            // Removes itself before completing so a later dialog does not complete this finished
            // source a second time.
            void OnFolderSelected(bool selected, string singleFolder, string[] folders)
            {
                // Unregister
                Crosstales.Common.Util.Singleton<Crosstales.FB.FileBrowser>.Instance.OnOpenFoldersComplete -= OnFolderSelected;
                
                taskCompletionSource.SetResult(singleFolder);
            }
        }
        
        /// <summary>
        /// This Task will return empty string if the user cancels out of the dialog
        /// </summary>
        /// <param name="title"></param>
        /// <param name="directory"></param>
        /// <param name="defaultName"></param>
        /// <param name="extensions"></param>
        /// <returns></returns>
        public static async Task<string> OpenSingleFile(string title, string directory, string defaultName = "", params string [] extensions)
        {
            // Same pattern as OpenFolder, but listens on the file-completion event instead.
            var taskCompletionSource = new TaskCompletionSource<string>();
            
            // Register for the completion
            Crosstales.Common.Util.Singleton<Crosstales.FB.FileBrowser>.Instance.OnOpenFilesComplete += OnFileSelected;
            
            // Returns empty string if cancelled
            Crosstales.Common.Util.Singleton<Crosstales.FB.FileBrowser>.Instance.OpenSingleFileAsync(title, directory, defaultName, CreateExtensionFilters(extensions));
            
            return await taskCompletionSource.Task;
            
            void OnFileSelected(bool selected, string singleFile, string[] files)
            {
                // Unregister
                Crosstales.Common.Util.Singleton<Crosstales.FB.FileBrowser>.Instance.OnOpenFilesComplete -= OnFileSelected;
                
                taskCompletionSource.SetResult(singleFile);
            }
        }
        
        /// <summary>
        /// Builds an "All" filter with every extension, then one filter per extension. For example,
        /// " .PNG", "jpg", "png" give All(png, jpg), PNG(png), JPG(jpg).
        /// </summary>
        private static ExtensionFilter[] CreateExtensionFilters(IEnumerable<string> extensions)
        {
            // Trimming, dropping the dot and lowercasing first lets Distinct merge spellings of
            // the same extension. Empty entries are dropped.
            var processedExtensions = extensions
                .Select(x => x.Trim().TrimStart('.').ToLowerInvariant())
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct()
                .ToArray();

            return new[] {
                new ExtensionFilter("All", processedExtensions)
            }
            .Concat(processedExtensions
                .Select(ext => new ExtensionFilter(ext.ToUpperInvariant(), new[] { ext })))
            .ToArray();
        }
        
        /// <summary>
        /// Creates and stores an os-level security bookmark for the given path, unless one is already stored
        /// </summary>
        /// <param name="path">The path on the filesystem - directory or a file</param>
        public static void CreateSecurityBookmark(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // Keys are full paths so lookups match whatever relative form the caller passes.
            var fullPath = Path.GetFullPath(path);
            var bookmarks = GetSecurityBookmarks();
            // An existing entry is kept as is and never refreshed.
            if (bookmarks.ContainsKey(fullPath))
            {
                UnityEngine.Debug.Log($"[Mac] Already stored security bookmark for path: {fullPath}");
                return;
            }

            // The bookmark is created from the path as passed, while the full path is used only as
            // the key.
            string newBookmarkedPath = MacSecurityBookmark.Create(path);
            if (newBookmarkedPath == null)
            {
                UnityEngine.Debug.LogError($"[Mac] Failed to set security bookmark for path: {fullPath}");
                return;
            }
            
            // Store the bookmark
            bookmarks[fullPath] = newBookmarkedPath;
            
            // Storing the whole dictionary saves it to disk at once, so the bookmark survives a
            // restart.
            StoreSecurityBookmarks(bookmarks);
            
            UnityEngine.Debug.Log($"[Mac] Stored security bookmark for path: {fullPath}");
        }

        /// <summary>
        /// If the exact path has a bookmark, it will be returned. 
        /// If the provided path is a direct subpath to an os-level-bookmark, that os-level-bookmarkedPath is returned
        /// </summary>
        /// <param name="path">The path to a track on the filesystem - directory or a file</param>
        /// <param name="useOriginalPathAsDefault">If this bool is false, the function will return null if the passed path doesn't have a match on os-level bookmarks</param>
        /// <returns>Path with a grant level access</returns>
        public static string GetClosestSecurityBookmarkedPath(string path, bool useOriginalPathAsDefault = true)
        {
            if (string.IsNullOrEmpty(path))
            {
                // Empty input is returned unchanged, or null when the caller asked for no
                // fallback.
                return useOriginalPathAsDefault ? path : null;
            }
            
            // We need a full path to lookup security bookmarks
            path = Path.GetFullPath(path);

            // Check if the file is directly security bookmarked - or if one of the parent folders is security bookmarked
            var bookmarks = GetSecurityBookmarks();
            // An exact hit on the full path is tried before any parent folder.
            var hasBookmark = bookmarks.GetValueOrDefault(path);

            // No direct hit, search subpaths
            if (string.IsNullOrEmpty(hasBookmark))
            {
                // The first matching prefix in dictionary order wins, not the longest one. The
                // plain string prefix also matches sibling names, so "/a/b" matches "/a/bc".
                foreach (var (securityBookmarkedPath, value) in bookmarks)
                {
                    if (!path.StartsWith(securityBookmarkedPath)) continue;
                    
                    UnityEngine.Debug.Log($"[Mac] Found subpath {securityBookmarkedPath} of requested path: {path}");
                    hasBookmark = value;
                    break;
                }
            }
        
            if (string.IsNullOrEmpty(hasBookmark))
            {
                UnityEngine.Debug.LogWarning($"[Mac] Failed to get security bookmark for path: {path}");
                return useOriginalPathAsDefault ? path : null;
            }
        
            // If there's a bookmark, activate the bookmark and use the resulting path
            var bookmarkedPath = MacSecurityBookmark.StartAccess(hasBookmark);
            // If starting access fails, the result falls back the same way as when no bookmark is
            // found.
            if (string.IsNullOrEmpty(bookmarkedPath))
            {
                UnityEngine.Debug.LogWarning($"[Mac] Failed to get security bookmark for path: {path}");
                bookmarkedPath = useOriginalPathAsDefault ? path : null;
            }
            
            UnityEngine.Debug.Log($"[Mac] Got bookmark for path {path}: {bookmarkedPath}");
            return bookmarkedPath;
        }

        private static Dictionary<string, string> GetSecurityBookmarks()
        {
            try
            {
                // A missing key parses as an empty dictionary.
                return JsonHelper.FromJson<Dictionary<string, string>>(PlayerPrefs.GetString(SecurityBookmarksKey, "{}"));
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError($"[Mac] Failed to get security bookmarks: {e.Message}");
                UnityEngine.Debug.LogException(e);
                
                // Unreadable stored data counts as no bookmarks, so the next store overwrites it.
                return new Dictionary<string, string>();
            }
        }

        private static void StoreSecurityBookmarks(Dictionary<string, string> bookmarks)
        {
            var json = bookmarks.ToJson();
            
            PlayerPrefs.SetString(SecurityBookmarksKey, json);
            PlayerPrefs.Save();
        }
    }
}
