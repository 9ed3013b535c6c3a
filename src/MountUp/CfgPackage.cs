/*
 * Turns the custom mount table into a gzip-compressed BinaryFormatter blob inside a ZPackage and
 * rebuilds the table from such a blob. Pack copies Setup.customMounts into the mounts array,
 * serializes this object and stores the result in the static zpack. PackMountlist returns that
 * stored package once it exists. Unpack reads the byte array and deserializes it through a binder
 * that limits which types can be created. It then copies the current table into Setup.removeMounts
 * and refills Setup.customMounts from the received entries.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Generic;
using UnityEngine;

namespace MountUp;

[Serializable]
public class CfgPackage
{
	public MountSerialized[] mounts;
	/// <summary>
	/// Shared by all instances; once set, PackMountlist keeps returning it, so later edits to
	/// Setup.customMounts are packed only by a direct Pack call.
	/// </summary>
	public static ZPackage zpack;

	public ZPackage PackMountlist() {
		if (zpack == null) {
			Pack();
			Setup.logger.LogWarning("Packed List");
		} else {
			Setup.logger.LogWarning("Already Packed List");
		}
		return zpack;
	}

	public ZPackage Pack()
	{
		// Sized to the dictionary count and filled in the dictionary's enumeration order.
		mounts = new MountSerialized[Setup.customMounts.Count];
		int i = 0;
		foreach (KeyValuePair<string, Mount> mount in Setup.customMounts) {
			mounts[i] = new MountSerialized(mount.Value);
			++i;
		}
		foreach (MountSerialized m in mounts) {
			Setup.logger.LogWarning("mount in list=" + m.PrefabName);
		}
		ZPackage zpackage = new();
		using (MemoryStream ms = new())
		{
			using (GZipStream stream = new(ms, CompressionLevel.Optimal))
			{
				new BinaryFormatter().Serialize(stream, this);
			}
			// The inner using block has already closed the gzip stream, which flushes its last
			// compressed block into ms before the buffer is read.
			byte[] array = ms.GetBuffer();
			zpackage.Write(array);
		}
		zpack = zpackage;
		return zpackage;
	}

	public static void Unpack(ZPackage package, bool setValue = true)
	{
		byte[] buffer = package.ReadByteArray();
		using MemoryStream ms = new(buffer);
		using GZipStream stream = new(ms, CompressionMode.Decompress, leaveOpen: true);
		// A non-CfgPackage result goes to the warning branch. A type the binder rejects throws
		// SerializationException out of Deserialize instead, leaving customMounts unchanged.
		if (new BinaryFormatter { Binder = new CfgPackageBinder() }.Deserialize(stream) is CfgPackage cfgPackage) {
			Setup.logger.LogMessage("Unpackaging MountUp Configs.");
			MountSerialized[] mounts = cfgPackage.mounts;
			// The previous table is copied before Clear. Dictionary.Add throws on a repeated
			// PrefabName, which leaves customMounts only partly refilled.
			Setup.removeMounts = new Dictionary<string, Mount>(Setup.customMounts);
			Setup.customMounts.Clear();
			foreach (MountSerialized m in mounts) {
				Setup.logger.LogMessage("mount=" + m.PrefabName);
				Setup.customMounts.Add(m.PrefabName, new Mount(m));
			}
			Setup.logger.LogMessage($"Successfully unpacked configs.");
		}
		else Setup.logger.LogWarning($"Received bad config package. Unable to load.");
	}

	private sealed class CfgPackageBinder : SerializationBinder
	{
		/// <summary>
		/// Names from this assembly resolve through its own GetType, and others through an
		/// assembly-qualified Type.GetType. Unresolved or disallowed types throw, so
		/// deserialization stops.
		/// </summary>
		public override Type BindToType(string assemblyName, string typeName)
		{
			Assembly own = typeof(CfgPackage).Assembly;
			Type type;
			if (assemblyName == own.FullName) type = own.GetType(typeName);
			else type = Type.GetType(typeName + ", " + assemblyName);
			if (type == null || !IsAllowed(type))
				throw new SerializationException("Type not allowed in config package: " + typeName);
			return type;
		}

		private static bool IsAllowed(Type type)
		{
			// Checks recurse through arrays and generic arguments. For example, int[][] reduces to
			// int and passes, and List<string> passes on its namespace and argument.
			if (type.IsArray) return IsAllowed(type.GetElementType());
			if (type.IsGenericType) {
				if (type.Namespace != "System.Collections.Generic") return false;
				foreach (Type arg in type.GetGenericArguments()) {
					if (!IsAllowed(arg)) return false;
				}
				return true;
			}
			return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
				|| type.Assembly == typeof(CfgPackage).Assembly;
		}
	}
}
