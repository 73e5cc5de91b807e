/*
 * Extension methods that send Photon RPCs by naming the target method as a delegate instead of a
 * string. Every SendMessage and SendMessageEncrypted overload reads method.Method.Name and
 * forwards that name, the target and the parameters to a private helper. The helper checks the
 * PhotonView and then calls PhotonView.RPC, or RpcSecure for the encrypted variants. A null view
 * is logged through DebugError and the call is dropped instead of throwing. Two more helpers take
 * ownership of a view for the local player and look up a remote Player by actor number.
 */
using System;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using System.Linq;

namespace BelvoTo.Multiplayer.PhotonImplementation
{
    public static class PhotonMessageManager
    {
       #region RPC Functions
        /// <summary>
        /// The delegate is never invoked; only its name is sent. It must therefore name a [PunRPC]
        /// method on a component of the receiving view, and parameters must match that method's
        /// signature, because nothing here checks them against the delegate's type arguments. For
        /// example, photonView.SendMessage&lt;int, bool&gt;(SetValueRpc, RpcTarget.AllBuffered, 3,
        /// true) sends the name SetValueRpc with the arguments 3 and true.
        /// </summary>
        public static void SendMessage(this PhotonView photonView, Action method, RpcTarget photonTargets, params object[] parameters)
        {
            DoSendMessage(photonView, method.Method.Name, photonTargets, parameters);
        }
        /// <summary>
        /// Works like the RpcTarget form but delivers the call to one specific Player.
        /// </summary>
        public static void SendMessage(this PhotonView photonView, Action method, Player photonTarget, params object[] parameters)
        {
            DoSendMessage(photonView, method.Method.Name, photonTarget, parameters);
        }
        
        /// <summary>
        /// The overloads with one to seven type arguments exist so that a method group with that
        /// many parameters can convert to a delegate. When the method name is overloaded, explicit
        /// type arguments pick which overload binds, but the sent name is the same either way.
        /// </summary>
        public static void SendMessage<T1>(this PhotonView photonView, Action<T1> method, RpcTarget photonTargets, params object[] parameters)
        {
            DoSendMessage(photonView, method.Method.Name, photonTargets, parameters);
        }
        public static void SendMessage<T1>(this PhotonView photonView, Action<T1> method, Player photonTarget, params object[] parameters)
        {
            DoSendMessage(photonView, method.Method.Name, photonTarget, parameters);
        }
        
        public static void SendMessage<T1, T2>(this PhotonView photonView, Action<T1, T2> method, RpcTarget photonTargets, params object[] parameters)
        {
            DoSendMessage(photonView, method.Method.Name, photonTargets, parameters);
        }
        public static void SendMessage<T1, T2>(this PhotonView photonView, Action<T1, T2> method, Player photonTarget, params object[] parameters)
        {
            DoSendMessage(photonView, method.Method.Name, photonTarget , parameters);
        }
        
        public static void SendMessage<T1, T2,T3>(this PhotonView photonView, Action<T1, T2,T3> method, RpcTarget photonTargets, params object[] parameters)
        {
            DoSendMessage(photonView, method.Method.Name, photonTargets , parameters);
        }
        public static void SendMessage<T1, T2,T3>(this PhotonView photonView, Action<T1, T2,T3> method, Player photonTarget, params object[] parameters)
        {
            DoSendMessage(photonView, method.Method.Name, photonTarget , parameters);
        }
        
        public static void SendMessage<T1, T2,T3,T4>(this PhotonView photonView, Action<T1, T2,T3,T4> method, RpcTarget photonTargets, params object[] parameters)
        {
            DoSendMessage(photonView, method.Method.Name, photonTargets , parameters);
        }
        public static void SendMessage<T1, T2,T3,T4>(this PhotonView photonView, Action<T1, T2,T3,T4> method, Player photonTarget, params object[] parameters)
        {
            DoSendMessage(photonView, method.Method.Name, photonTarget , parameters);
        }
        
        public static void SendMessage<T1, T2,T3,T4,T5>(this PhotonView photonView, Action<T1, T2,T3,T4,T5> method, RpcTarget photonTargets, params object[] parameters)
        {
            DoSendMessage(photonView, method.Method.Name, photonTargets , parameters);
        }
        public static void SendMessage<T1, T2,T3,T4,T5>(this PhotonView photonView, Action<T1, T2,T3,T4,T5> method, Player photonTarget, params object[] parameters)
        {
            DoSendMessage(photonView, method.Method.Name, photonTarget , parameters);
        }
        
        public static void SendMessage<T1, T2,T3,T4,T5,T6>(this PhotonView photonView, Action<T1, T2,T3,T4,T5,T6> method, RpcTarget photonTargets, params object[] parameters)
        {
            DoSendMessage(photonView, method.Method.Name, photonTargets , parameters);
        }
        public static void SendMessage<T1, T2,T3,T4,T5,T6>(this PhotonView photonView, Action<T1, T2,T3,T4,T5,T6> method, Player photonTarget, params object[] parameters)
        {
            DoSendMessage(photonView, method.Method.Name, photonTarget , parameters);
        }
        
        public static void SendMessage<T1, T2,T3,T4,T5,T6,T7>(this PhotonView photonView, Action<T1, T2,T3,T4,T5,T6,T7> method, RpcTarget photonTargets, params object[] parameters)
        {
            DoSendMessage(photonView, method.Method.Name, photonTargets, parameters);
        }
        public static void SendMessage<T1, T2,T3,T4,T5,T6,T7>(this PhotonView photonView, Action<T1, T2,T3,T4,T5,T6,T7> method, Player photonTarget, params object[] parameters)
        {
            DoSendMessage(photonView, method.Method.Name, photonTarget, parameters);
        }
        
        #region Private Helper Methods

        private static void DoSendMessage(PhotonView view, string method, Player target, params object[] parameters)
        {
            // PhotonView is a Unity component, so this comparison also catches views whose object
            // has been destroyed, which is the case the logged message describes.
            if (view == null)
            {
                DebugError();
                return;
            }
            view.RPC(method, target, parameters);
        }
        /// <summary>
        /// Mirror of the Player overload for RpcTarget groups, so each public overload binds to a
        /// matching RPC call without casting.
        /// </summary>
        private static void DoSendMessage(PhotonView view, string method, RpcTarget target, params object[] parameters)
        {
            if (view == null)
            {
                DebugError();
                return;
            }
            view.RPC(method, target, parameters);
        }    
    #endregion

        /// <summary>
        /// RPC calls sent encrypted through the PhotonView.
        /// </summary>
        public static void SendMessageEncrypted(this PhotonView photonView, Action method, RpcTarget photonTargets, params object[] parameters)
        {
            DoSendMessageEncrypted(photonView, method.Method.Name, photonTargets, parameters);
        }

        /// <summary>
        /// Encrypted sends exist only in RpcTarget form and for up to four type arguments. A single
        /// Player target, or a method with more parameters, needs the unencrypted overloads.
        /// </summary>
        public static void SendMessageEncrypted<T1>(this PhotonView photonView, Action<T1> method, RpcTarget photonTargets, params object[] parameters)
        {
            DoSendMessageEncrypted(photonView, method.Method.Name, photonTargets, parameters);
        }

        public static void SendMessageEncrypted<T1, T2>(this PhotonView photonView, Action<T1, T2> method, RpcTarget photonTargets, params object[] parameters)
        {
            DoSendMessageEncrypted(photonView, method.Method.Name, photonTargets, parameters);
        }

        public static void SendMessageEncrypted<T1, T2, T3>(this PhotonView photonView, Action<T1, T2, T3> method, RpcTarget photonTargets, params object[] parameters)
        {
            DoSendMessageEncrypted(photonView, method.Method.Name, photonTargets, parameters);
        }

        public static void SendMessageEncrypted<T1, T2, T3, T4>(this PhotonView photonView, Action<T1, T2, T3, T4> method, RpcTarget photonTargets, params object[] parameters)
        {
            DoSendMessageEncrypted(photonView, method.Method.Name, photonTargets, parameters);
        }

        #region Private Helper Methods

        private static void DoSendMessageEncrypted(PhotonView view, string method, RpcTarget target, params object[] parameters)
        {
            if(view == null)
            {
                DebugError();
                return;
            }
            // The third argument of RpcSecure is the encrypt flag, which is fixed to true for
            // every caller of this helper.
            view.RpcSecure(method, target, true, parameters);
        }
        #endregion
      

       
        #endregion
        /// <summary>
        /// Shared by all three send helpers, so every null-view case logs the same error.
        /// </summary>
        private static void DebugError()
        {
            Debug.LogError("Attempted to send message using a PhotonView that was null, likely caused by sending messages in OnDestroy");
        }
        
        public static void RequestOwnershipSafe(this PhotonView photonView)
        {
            // Nothing happens when the local player already owns the view. A Takeover view is
            // reassigned at once; any other setting goes through RequestOwnership, which asks for
            // ownership instead of assigning it, so the owner may not have changed when this
            // returns.
            if(photonView.OwnerActorNr != PhotonNetwork.LocalPlayer.ActorNumber)
            {
                if (photonView.OwnershipTransfer == OwnershipOption.Takeover)
                {
                    photonView.TransferOwnership(PhotonNetwork.LocalPlayer);
                }
                else
                {
                    photonView.RequestOwnership();
                }
            }
        }
        
        /// <summary>
        /// Extension on int, called as actorNumber.GetPlayerFromActorNumber(). It searches only
        /// PlayerListOthers, so the local player's own actor number, or that of a player no longer
        /// listed, logs an error and returns null; callers must check for null.
        /// </summary>
        public static Player GetPlayerFromActorNumber(this int actorNumber)
        {
            var remotePlayer = PhotonNetwork.PlayerListOthers.FirstOrDefault(p => p.ActorNumber == actorNumber);
            if (remotePlayer == null)
            {
                Debug.LogError("PhotonStateManager: Couldn't find the remote player in the session to send request to");
                return null;
            }
            return remotePlayer;
        }
    }
}
