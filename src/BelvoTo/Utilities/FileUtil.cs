/*
 * Provides two file helpers: one turns any string into a single filename component, and one moves
 * a file with escalating fallbacks. The move makes up to three attempts: File.Move, then copy and
 * delete, then reading all bytes and writing them. It pauses between attempts, and flags decide
 * whether failures are logged, rethrown or returned as false.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace BelvoTo.Utilities
{
    public static class FileUtil
    {
        /// <summary>
        /// Two retries after the first try give three attempts, indexed 0 to 2, one per move
        /// strategy.
        /// </summary>
        const int _retryCount = 2;
        const int _retryDelayMillisecs = 300;
        
        public static string GetSafeFilename (string filename)
        {
            var invalidChars = System.IO.Path.GetInvalidFileNameChars().ToList();
            invalidChars.Add(Path.DirectorySeparatorChar);
            invalidChars.Add(Path.AltDirectorySeparatorChar);
            char[] invalids = invalidChars.ToArray();
        
            // Each run of invalid characters splits the name, and the pieces are joined with
            // single underscores, so "a//b" becomes "a_b" and "/x" becomes "x". A name made only
            // of invalid characters becomes empty.
            return string.Join("_", filename.Split(invalids, StringSplitOptions.RemoveEmptyEntries));
        }
        
        /// <summary>
        /// // Does it in multiple ways with retries
        /// // See
        /// // https://support.writerduet.com/hc/en-us/articles/115004020953-I-get-an-error-that-the-destination-file-already-exists-when-I-try-to-rename-my-paper-
        /// // for some hints on this issue
        /// </summary>
        /// <param name="oldPath"></param>
        /// <param name="newPath"></param>
        /// <exception cref="Exception"></exception>
        public static bool TryMoveFile(string oldPath, string newPath, bool throwExceptions = false, bool logExceptions = false)
        {
            for (int i = 0; i <= _retryCount; i++) 
            {
                try 
                {
                    switch (i) 
                    {
                        case 0:
                            File.Move(oldPath, newPath);
                            break;
                        case 1:
                            // File.Copy without overwrite fails when newPath already exists.
                            File.Copy(oldPath, newPath);
                        
                            try {
                                // A failed delete is only logged, so the attempt still counts as a
                                // success and the source file stays in place.
                                File.Delete(oldPath);
                            } catch (Exception) { UnityEngine.Debug.LogError($"Failed to delete {oldPath} but managed to copy to {newPath}");  }
                            break;
                        case 2:
                            var fileData = File.ReadAllBytes(oldPath);
                            // Unlike File.Copy, WriteAllBytes replaces an existing target.
                            File.WriteAllBytes(newPath, fileData);
                        
                            try {
                                File.Delete(oldPath);
                            } catch (Exception) { UnityEngine.Debug.LogError($"Failed to delete {oldPath} but managed to copy to {newPath}");  }
                            break;
                        default:
                            File.Move(oldPath, newPath);
                            break;
                    }
                } 
                catch (Exception e) 
                {
                    if (logExceptions)
                    {
                        UnityEngine.Debug.LogException(e);
                    }
                    
                    // Later strategies run only when throwExceptions is true, and the last failure
                    // is rethrown with its original stack.
                    if (throwExceptions)
                    {
                        if (i < _retryCount) 
                        {
                            UnityEngine.Debug.LogError($"Failed to move file {oldPath} to {newPath} Retry {i + 1}");
                            Thread.Sleep(_retryDelayMillisecs);
                            continue;
                        }

                        throw;
                    }
                    // Without throwExceptions the first failure returns false, so no fallback
                    // strategy is tried.
                    return false;
                }
                
                if (i > 0)
                {
                    UnityEngine.Debug.LogError($"Move file recovered after retry {i}");
                }
                return true;
            }

            return false;
        }
    }
}
