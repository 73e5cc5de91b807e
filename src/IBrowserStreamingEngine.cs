/*
 * Contract for a streaming engine: initialize it, join a channel in a browser role, stream pixel
 * buffers of a given width and height, leave, then destroy. Events report changes to the channel
 * name and role.
 */
using System;
using static BelvoTo.Common.Multiplayer.WebBrowserViewer;

public interface IBrowserStreamingEngine
{
    event Action<string> ChangedStreamingEngineChannelName;
    event Action<string> ChangedStreamingEngineRole;
    bool InitializeStreamingEngine();
    void StreamPixelBuffer(byte[] pixelBuffer, int width, int height);
    void LeaveChannel();
    void JoinChannelAsRole(WebBrowserRole role);
    void DestroyStreamingEngine();
    string GetChannelName();
    string GetRole();
}
