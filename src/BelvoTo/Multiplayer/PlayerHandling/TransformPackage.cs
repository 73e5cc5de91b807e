/*
 * Carries one pose snapshot of the head and both hands, plus a bit mask marking which parts are
 * invalid. CreateNew gives zero positions, identity rotations and scale 1, optionally with every
 * flag set, and SetValid toggles single bits afterwards. Being a struct, the package is copied on
 * assignment and return, so SetValid changes only the variable it is called on.
 */
using UnityEngine;
using BelvoTo.UnityEnumFlags.EnumExtenstions;

namespace BelvoTo.Multiplayer.PlayerHandling
{
    public struct TransformPackage
    {
        public InvalidFlagsEnum InvalidFlags;
        
        public Vector3 HeadPosition;
        public Quaternion HeadRotation;
        public float HeadScale;
        
        public Vector3 LeftHandPosition;
        public Quaternion LeftHandRotation;
        public float LeftHandScale;
        
        public Vector3 RightHandPosition;
        public Quaternion RightHandRotation;
        public float RightHandScale;

        /// <summary>
        /// With startInvalid, ~default flips every bit of zero, marking Head, LeftHand, RightHand
        /// and InvalidOwner as well as every unnamed bit.
        /// </summary>
        public static TransformPackage CreateNew(bool startInvalid = false)
        {
            return new TransformPackage
            {
                InvalidFlags = startInvalid ? ~default(InvalidFlagsEnum) : default(InvalidFlagsEnum),
                
                HeadPosition = Vector3.zero,
                HeadRotation = Quaternion.identity,
                HeadScale = 1f,
                LeftHandPosition = Vector3.zero,
                LeftHandRotation = Quaternion.identity,
                LeftHandScale = 1f,
                RightHandPosition = Vector3.zero,
                RightHandRotation = Quaternion.identity,
                RightHandScale = 1f,
            };
        }

        /// <summary>
        /// Passing true applies ClearFlags for the given flag; passing false applies SetFlags.
        /// </summary>
        public void SetValid(InvalidFlagsEnum flag, bool valid)
        {
            if (valid) InvalidFlags = InvalidFlags.ClearFlags(flag);
            else InvalidFlags = InvalidFlags.SetFlags(flag);
        }

        /// <summary>
        /// One bit per part, where a set bit means invalid; for example, Head | RightHand is 0x5.
        /// </summary>
        [System.Flags]
        public enum InvalidFlagsEnum
        {
            Head = 0x1,
            LeftHand = 0x2,
            RightHand = 0x4,
            /// <summary>
            /// The package was not made by the player who owns the avatar.
            /// </summary>
            InvalidOwner = 0x8,
        }
    }
}
