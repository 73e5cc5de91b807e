/*
 * Reads the current Photon room name and derives a hashed form of it: MD5 over the name's ASCII
 * bytes, encoded as Base64. A second variant of the hash also removes a fixed set of punctuation
 * characters.
 */
using Photon.Pun;
using System;
using System.Security.Cryptography;
using System.Text;

namespace BelvoTo.Multiplayer
{
    public static class RoomNameGetter
    {
        public static string GetCurrentRoomName()
        {
            return PhotonNetwork.CurrentRoom?.Name;
        }
        
        public static string GetMD5HashedRoomName()
        {
            // Outside a room this returns an empty string, whereas GetCurrentRoomName returns
            // null.
            if (PhotonNetwork.CurrentRoom == null)
            {
                return "";
            }
            
            MD5 md5Hasher = MD5.Create();
            // ASCII encoding turns each non-ASCII character into '?', so names that differ only in
            // such characters give the same hash.
            var inputBytes = Encoding.ASCII.GetBytes(PhotonNetwork.CurrentRoom.Name);
            var hash = md5Hasher.ComputeHash(inputBytes);
            return Convert.ToBase64String(hash);
        }

        public static string GetMD5HashedRoomNameAgoraCompatible()
        {
            string hashedRoomName = GetMD5HashedRoomName();

            // Of these characters only '/' can occur in Base64 output; '+' and '=' are left in
            // place.
            string[] illegalCharacters = new string[] { @"""", "'", "*", ".", @"/", @"\", "`" };
            foreach(string s in illegalCharacters)
            {
                hashedRoomName = hashedRoomName.Replace(s, "");
            }

            return hashedRoomName;
        }
    }
}
