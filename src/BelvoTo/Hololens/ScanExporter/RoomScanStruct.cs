/*
 * Bundles a scanned model's raw bytes and file name with its pose, held as seven plain float
 * fields; Position and Rotation build a new Vector3 or Quaternion from them on each read and copy
 * the components back on each write.
 */
using System;
using UnityEngine;

namespace BelvoTo.Hololens.ScanExporter
{
    [Serializable]
    public class RoomScanStruct
    {
        public byte[] ModelByteData;
        public string FileName;
        public float Posx, Posy, Posz;
        public float Rotx, Roty, Rotz, Rotw;

        public Vector3 Position
        {
            get { return new Vector3(Posx, Posy, Posz); }
            set
            {
                Posx = value.x;
                Posy = value.y;
                Posz = value.z;
            }
        }

        public Quaternion Rotation
        {
            get { return new Quaternion(Rotx, Roty, Rotz, Rotw); }
            set
            {
                Rotx = value.x;
                Roty = value.y;
                Rotz = value.z;
                Rotw = value.w;
            }
        }
    }
}
