/*
 * Identifies the tablet object that AvatarHand shows, hides and positions.
 */
using UnityEngine;

namespace Synergy.Common.Multiplayer.Avatars
{
    public class AvatarTablet : MonoBehaviour
    {
    }   
}
