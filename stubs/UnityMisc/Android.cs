// Stand-in for Unity's Android permissions (UnityEngine.Android): off Android every permission is granted;
// a request answers PermissionGranted in the next frame.
using System;
using UnityEngine.StandIn;

namespace UnityEngine.Android
{
    public partial class PermissionCallbacks
    {
        public event Action<string> PermissionGranted;
        public event Action<string> PermissionDenied;
        public event Action<string> PermissionDeniedAndDontAskAgain;
        internal void Grant(string permission) => PermissionGranted?.Invoke(permission);
    }

    public partial struct Permission
    {
        public const string Camera = "android.permission.CAMERA";
        public static bool HasUserAuthorizedPermission(string permission) => true;
        public static void RequestUserPermission(string permission, PermissionCallbacks callbacks) => Engine.Post(() => callbacks?.Grant(permission));
    }
}
