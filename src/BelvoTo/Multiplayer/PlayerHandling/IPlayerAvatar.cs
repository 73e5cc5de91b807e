/*
 * Contract for a player's avatar: applying and reading networked transform packages, swapping the
 * avatar model with a notification event, setting name and color, and exposing head and hand
 * tracker objects.
 */
using UnityEngine;

namespace BelvoTo.Multiplayer.PlayerHandling
{
    public interface IPlayerAvatar
    {
        #region Networking and TransformPackages

        void UpdateTransformValues(TransformPackage newTransformValues);
        TransformPackage GetTransformValues();
        Transform GetTransform();
        #endregion
        
        #region Avatar models
        GameObject CurrentInstantiatedAvatarModel { get;}
        void SetNewAvatarModel(GameObject model);

        event System.Action<GameObject> OnAvatarModelSet;
        #endregion
        
        #region UI references
        void SetPlayerName(string name);
        #endregion
        
        #region Custom
        void SetColor(Color color);
        
        #endregion
        
        #region Accessories (Hands and Head)
        
     
        
        GameObject HeadTrackerObject { get; }
        GameObject LeftHandTrackerObject { get; }
        GameObject RightHandTrackerObject { get; }
        
        /// <summary>
        /// The networkedPlayer argument is optional and defaults to null, so callers can update the
        /// pointer display without passing a player.
        /// </summary>
        void ControllerPointerDisplayUpdated(bool right, bool show, NetworkedPlayer networkedPlayer = null);
        
        #endregion
    }
}
