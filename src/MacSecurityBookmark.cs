/*
 * Wraps a native plugin's bookmark functions in managed methods: Create turns a path into a
 * bookmark string, StartAccess turns a bookmark into a string, and StopAccess or StopAllAccess end
 * access. Each string the plugin returns is copied into a managed string and then passed back to
 * the plugin's free function.
 */
using System;
using System.Runtime.InteropServices;

public static class MacSecurityBookmark
{
    private const string DllName = "MacSynergyPlugin";

    [DllImport(DllName, EntryPoint = "MacSecurityBookmark_Create")]
    private static extern IntPtr MacSecurityBookmark_Create(string path);

    [DllImport(DllName, EntryPoint = "MacSecurityBookmark_StartAccess")]
    private static extern IntPtr MacSecurityBookmark_StartAccess(string bookmark);

    [DllImport(DllName, EntryPoint = "MacSecurityBookmark_StopAccess")]
    private static extern void MacSecurityBookmark_StopAccess(string path);

    [DllImport(DllName, EntryPoint = "MacSecurityBookmark_StopAllAccess")]
    private static extern void MacSecurityBookmark_StopAllAccess();

    [DllImport(DllName, EntryPoint = "MacSecurityBookmark_Free")]
    private static extern void MacSecurityBookmark_Free(IntPtr ptr);

    public static string Create(string path)
    {
        IntPtr result = MacSecurityBookmark_Create(path);
        // A null pointer from the plugin comes back as null, and there is nothing to free.
        if (result == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            return Marshal.PtrToStringUTF8(result);
        }
        finally
        {
            // This runs after the UTF-8 copy is made, so the native buffer is released even if the
            // conversion throws.
            MacSecurityBookmark_Free(result);
        }
    }

    public static string StartAccess(string bookmark)
    {
        IntPtr result = MacSecurityBookmark_StartAccess(bookmark);
        // This follows the same contract as Create: a null pointer gives null, otherwise the
        // string is copied and then freed.
        if (result == IntPtr.Zero)
        {
            return null;
        }
        try
        {
            return Marshal.PtrToStringUTF8(result);
        }
        finally
        {
            MacSecurityBookmark_Free(result);
        }
    }

    public static void StopAccess(string path)
    {
        MacSecurityBookmark_StopAccess(path);
    }

    public static void StopAllAccess()
    {
        MacSecurityBookmark_StopAllAccess();
    }
}
