/*
 * Finds BackendFileInfo entries in a list by substring match on the original file name or the
 * stored file name, or filters them by tag. Each lookup scans in list order and returns the first
 * match. No match yields null, or an empty string for the name conversion.
 */
using BelvoTo.InternalBackend;
using System.Collections.Generic;

namespace BelvoTo.ContentSystem
{
    public class BackendFileInfoHelper
    {
        public static BackendFileInfo OriginalFileNameToFileInfo(List<BackendFileInfo> backendFileInfos, string originalFileName)
        {
            foreach (BackendFileInfo entry in backendFileInfos)
            {
                // This is a substring test on the entry's name, so searching "a.png" also matches
                // an entry named "data.png", and an empty search string matches the first entry.
                if (entry.originalFileName.Contains(originalFileName))
                {
                    return entry;
                }
            }
            return null;
        }

        public static string OriginalFileNameToFileName(List<BackendFileInfo> backendFileInfos, string originalFileName)
        {
            BackendFileInfo info = OriginalFileNameToFileInfo(backendFileInfos, originalFileName);
            if (info != null)
            {
                return info.fileName;
            }
            return "";
        }

        public static BackendFileInfo FileNameToFileInfo(List<BackendFileInfo> backendFileInfos, string fileName)
        {
            foreach (BackendFileInfo entry in backendFileInfos)
            {
                if (entry.fileName.Contains(fileName))
                {
                    return entry;
                }
            }
            return null;
        }

        public static int FileNameToListIndex(List<BackendFileInfo> backendFileInfos, string fileName)
        {
            // When nothing matches, null is passed to IndexOf, which returns -1.
            return backendFileInfos.IndexOf(FileNameToFileInfo(backendFileInfos, fileName));
        }

        public static List<BackendFileInfo> GetEntriesWithTag(List<BackendFileInfo> backendFileInfos, string tag)
        {
            List<BackendFileInfo> entriesWithTag = new List<BackendFileInfo>();
            foreach (BackendFileInfo entry in backendFileInfos)
            {
                // Every matching entry is kept in list order, so the result is an empty list when
                // no tag matches.
                if (entry.tags.Contains(tag))
                {
                    entriesWithTag.Add(entry);
                }
            }
            return entriesWithTag;
        }
    }
}
