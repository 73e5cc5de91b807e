/*
 * Shared state for the avatar configurator: a menu-open flag, the current AvatarMenuType, and a
 * handler whose GetThumbnail asynchronously returns bytes paired with a SynergyHttpError for a
 * file id.
 */
using Synergy.StateManager;
using BelvoTo.InternalBackend;

using System.Threading.Tasks;
using Synergy.SynergyAppState.Avatars;

namespace Modules.VeltaRio
{
  public class AvatarConfiguratorState : StateHolder<AvatarConfiguratorState>
  {
    public interface ICallbackHandler
    {
      public Task<(byte[] data, SynergyHttpError error)> GetThumbnail(string fileInfoId);
    }

    public ICallbackHandler CallbackHandler;
    public StateField<bool> MenuOpenState = new StateField<bool>();
    public StateField<AvatarMenuType> MenuType = new StateField<AvatarMenuType>();
  }
}
