/*
 * Copies one Mount into a serializable class of plain fields. Strings, stamina values and saddle
 * tier are copied as they are, and each of the four vectors becomes a new three-element array in
 * x, y, z order, so a mount point of (0, 1.5, -0.2) becomes {0, 1.5, -0.2}.
 */
using System;
using UnityEngine;

namespace MountUp
{
    // A Mount as the server's config package carries it.
    [Serializable]
    public class MountSerialized
    {
        public string PrefabName;
        public string mountPath;
        public string customSaddle;
        public float stamina;
        public float flyingStamina;
        public int saddleTier;
        public float[] mountPoint;
        public float[] saddlePos;
        public float[] saddleScale;
        public float[] saddleRotation;

        public MountSerialized(Mount mount)
        {
            PrefabName = mount.PrefabName;
            mountPath = mount.mountPath;
            customSaddle = mount.customSaddle;
            stamina = mount.stamina;
            flyingStamina = mount.flyingStamina;
            saddleTier = mount.saddleTier;
            mountPoint = Floats(mount.mountPoint);
            saddlePos = Floats(mount.saddlePos);
            saddleScale = Floats(mount.saddleScale);
            saddleRotation = Floats(mount.saddleRotation);
        }

        /// <summary>
        /// A fresh array on every call, so no two fields share storage.
        /// </summary>
        private static float[] Floats(Vector3 v) => new[] { v.x, v.y, v.z };
    }
}
