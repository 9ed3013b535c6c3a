/*
 * Holds per-creature riding settings. A MountSet wraps a list of Mount entries, and each Mount
 * carries a prefab name, path, stamina figures, saddle tier and vector placements for the mount
 * point and saddle. The Mount(MountSerialized) constructor turns the serialized arrays into
 * Vector3 values, while the parameterless constructor keeps the property defaults below.
 */
using Jotunn.Entities;
using System.Collections.Generic;
using UnityEngine;

namespace MountUp
{
    public class MountSet
    {
        public List<Mount> mounts { get; set; }
    }
    public class Mount
    {
        public string PrefabName { get; set; }
        public string mountPath { get; set; } = string.Empty;
        public float stamina { get; set; } = 120f;
        public int saddleTier { get; set; } = 5;
        public Vector3 mountPoint { get; set; } = Setup.posDefault; // Default mountPoint, if specified, replace
        public Vector3 saddlePos { get; set; } = Setup.posDefault;
        public Vector3 saddleScale { get; set; } = Vector3.one;
        public Vector3 saddleRotation { get; set; } = Vector3.zero;
        public float flyingStamina { get; set; } = -1f;
        public string customSaddle { get; set; } = string.Empty;
        /// <summary>
        /// Copies every field across. Each serialized vector array must hold at least three
        /// numbers, or the indexing below throws.
        /// </summary>
        public Mount(MountSerialized mount)
        {
            PrefabName = mount.PrefabName;
            mountPath = mount.mountPath;
            stamina = mount.stamina;
            saddleTier = mount.saddleTier;
            flyingStamina = mount.flyingStamina;
            customSaddle = mount.customSaddle;
            mountPoint = new Vector3(mount.mountPoint[0], mount.mountPoint[1], mount.mountPoint[2]);
            saddlePos = new Vector3(mount.saddlePos[0], mount.saddlePos[1], mount.saddlePos[2]);
            saddleScale = new Vector3(mount.saddleScale[0], mount.saddleScale[1], mount.saddleScale[2]);
            saddleRotation = new Vector3(mount.saddleRotation[0], mount.saddleRotation[1], mount.saddleRotation[2]);
        }
        public Mount() { }
    }
}
