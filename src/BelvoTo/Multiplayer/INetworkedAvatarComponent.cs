namespace BelvoTo.Multiplayer
{
    /// <summary>
    /// Initialize is called after the avatar is spawned on a networked view.
    /// </summary>
    public interface INetworkedAvatarComponent
    {
        // put into a monobehaviour being instantiated on top of a photon view

        void Initialize();
        
    }
}
