using System;

namespace BelvoTo.ContentSystem.PermissionSystem
{
    /// <summary>
    /// Flags: a required permission lists the roles it admits; Any admits every role.
    /// </summary>
    [Flags]
    public enum UserPermission
    {
        None = 0,
        Guest = 1 << 0,
        Viewer = 1 << 1,
        Author = 1 << 2,
        Admin = 1 << 3,
        MoveContents = 1 << 4,
        MovePrivateSpaces = 1 << 5,
        MoveSpaces = 1 << 6,
        RotateContents = 1 << 7,
        ScaleContents = 1 << 8,
        Any = Guest | Viewer | Author | Admin
    }
}
