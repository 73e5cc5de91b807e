/*
 * Client roles, connect or disconnect actions, and sync scopes (everyone, none, specific) used by
 * the streaming connection code.
 */
namespace Modules.StreamingConnectionManager
{
    public enum AgoraClientRole
    {
        Audience = 0,
        Broadcaster = 1,
    }

    public enum AgoraConnectionAction
    {
        Connect = 0,
        Disconnect = 1,
    }

    public enum AgoraSyncOptions
    {
        Everyone = 0,
        None = 1,
        Specific = 2,
    }
}
