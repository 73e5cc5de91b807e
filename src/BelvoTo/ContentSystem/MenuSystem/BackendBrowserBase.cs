/*
 * Declares the abstract component contract for browsing a list of backend files under a parent
 * transform, reporting the chosen file through a callback, paging, marking selected files and
 * editing a file's metadata. Subclasses supply all behaviour; the Active flag is only stored here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BelvoTo.InternalBackend;

namespace BelvoTo.ContentSystem.MenuSystem
{
    public abstract class BackendBrowserBase : MonoBehaviour
    {
        public bool Active;
    
        public abstract void RunBrowser (Transform parent, List<BackendFileInfo> files, BackendBrowserType type, Action<BackendFileInfo> selectedFile, ContentType dataType = ContentType.Undefined, bool canDelete = true);
        /// <summary>
        /// Same as the overload above, plus a callback that receives the content type and file when
        /// a file is deleted.
        /// </summary>
        public abstract void RunBrowser (Transform parent, List<BackendFileInfo> files, BackendBrowserType type, Action<BackendFileInfo> selectedFile, Action<ContentType, BackendFileInfo> onFileDelete, ContentType dataType = ContentType.Undefined, bool canDelete = true);

        public abstract int GetPage();
        public abstract void SetPage(int page);
    
        public abstract void SetSelectedFiles (List<BackendFileInfo> activeDisplays, ContentType iotDataDisplay);
    
        public abstract void EditMetaData(BackendFileInfo file, bool savedOnBackend, Transform parent, Action<bool, BackendFileInfo> onEditComplete);
    }
}
