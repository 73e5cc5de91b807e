/*
 * Exposes the current avatar settings and can be switched active or inactive.
 */
using Synergy.SynergyAppState.Avatars;

namespace Synergy.Common.Multiplayer.Avatars
{
    public interface IAvatarSelector
    {
        AvatarSettings CurrentSettings { get; }
        void SetActive(bool active);
    }
}
