/*
 * Constant keys for multiplayer player properties, kept in one place so callers share the same
 * strings.
 */
namespace Synergy.Common.Multiplayer
{
    public static class SynergyPlayerProperties
    {
        public const string Multiplayer_playerIndex = "Player_Index_Key";
        public const string Operate_UserType = "0";
        public const string Operate_Platform = "1";
    }
}
