/*
 * Sets up which tamed creatures can be ridden. Awake binds the general and legacy per-creature
 * settings, reads the YAML mount file into customMounts, applies the Harmony patches and waits for
 * the vanilla prefabs. AddSaddles then adds eight tiered saddle items cloned from the lox saddle,
 * and has PrepareMounts give each listed creature prefab a Mountable, or a Mountable_L for a
 * legacy-only name, plus its saddle item. When a peer connects, the server sends its list over an
 * RPC and the client prepares prefabs for it; ResetAllMounts brings back removeMounts. writeYML
 * puts full entries for queued names back into the file.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace MountUp
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    public class Setup : BaseUnityPlugin
    {
        public const string PluginGUID = "meldurson.MountUpRestored";
        public const string PluginName = "MountUpRestored";
        public const string PluginVersion = "1.0.0";
        /// <summary>
        /// Each peer registers a handler under this name and the server invokes it, so the string
        /// must be the same on server and client.
        /// </summary>
        private const string MountListRPC = "MountUpRestored_MountList";

        public static ManualLogSource logger;
        public static ConfigEntry<bool> adjustCustom;
        public static ConfigEntry<KeyboardShortcut> adjustCustomModeSwitch;
        public static ConfigEntry<bool> teleportMounts;
        public static ConfigEntry<bool> canMountPlayer;
        public static ConfigEntry<bool> canAttackMounted;
        public static ConfigEntry<Vector3> MountPointAdjustment;
        public static KeyboardShortcut saveMountKeys = new(KeyCode.S, KeyCode.LeftControl);

        public static readonly Vector3 rotationAdjust = Vector3.zero;
        public static readonly Vector3 posDefault = Vector3.zero;
        public static readonly Vector3 legacyScale = Vector3.one;
        public static readonly Vector3 legacyOffset = Vector3.zero;

        /// <summary>
        /// Mount settings keyed by creature prefab name, and after ReadYML each Mount's PrefabName
        /// equals its key. ReadYML and ResetAllMounts assign a new dictionary rather than editing
        /// this one, so a reference kept elsewhere can go stale.
        /// </summary>
        public static Dictionary<string, Mount> customMounts = new();
        /// <summary>
        /// The list ResetAllMounts puts back into customMounts; while it is null, ResetAllMounts
        /// leaves the prefabs alone.
        /// </summary>
        public static Dictionary<string, Mount> removeMounts;
        /// <summary>
        /// Names waiting for writeYML. A name queued twice is written once, a name missing from
        /// customMounts is skipped, and the list is emptied after each write.
        /// </summary>
        public static List<string> AddFullMountToYaml = new();
        /// <summary>
        /// Nine slots once AddSaddles has run: slot 0 is the vanilla lox saddle object, and slots 1
        /// to 8 each hold an inactive holder with a lox saddle copy named Saddle under it.
        /// </summary>
        public static GameObject[] tieredSaddlePrefabs;

        // The old per-creature config: a list of names, each with its own section.
        public static Dictionary<string, int> mountNameDict = new();
        /// <summary>
        /// These arrays run in parallel. A legacy creature's entries sit at the index mountNameDict
        /// gives its name, and every array has the length of the legacy name list.
        /// </summary>
        public static ConfigEntry<string>[] customTightMountPaths;
        public static ConfigEntry<Vector3>[] customMountPoints;
        public static ConfigEntry<Vector3>[] customSaddlePos;
        public static ConfigEntry<Vector3>[] customSaddleScale;
        public static ConfigEntry<Vector3>[] customSaddleRot;
        public static ConfigEntry<float>[] customStamina;
        public static ConfigEntry<float>[] customMountFlyStamina;
        public static ConfigEntry<int>[] customMountSaddleTiers;

        // Per saddle tier 1..8: crafting station and level, then the items it takes.
        private static readonly string[][] saddleRecipes =
        {
            new[] { "piece_workbench:1", "LeatherScraps:6", "DeerHide:4", "HardAntler:2", "Dandelion:10" },
            new[] { "forge:1", "TrollHide:6", "DeerHide:4", "Bronze:4", "AncientSeed:3" },
            new[] { "forge:2", "DeerHide:15", "ElderBark:10", "Iron:6", "Guck:10" },
            new[] { "piece_workbench:4", "WolfPelt:6", "DeerHide:4", "Obsidian:2", "Silver:5", "FreezeGland:10" },
            new[] { "forge:3", "LoxPelt:6", "DeerHide:4", "BlackMetal:4", "TrophyLox:1", "Tar:5" },
            new[] { "piece_workbench:5", "ScaleHide:15", "Obsidian:6", "YggdrasilWood:6", "Sap:10", "Eitr:3" },
            new[] { "forge:4", "LoxPelt:10", "MorgenHeart:2", "FlametalNew:6", "Tar:5" },
            new[] { "piece_artisanstation:2", "WolfPelt:20", "ScaleHide:10", "Iolite:1", "FreezeGland:50" },
        };

        private static string MountFile => Path.Combine(Paths.ConfigPath, "MountUpRestored_CustomMounts.yml");

        /// <summary>
        /// Only fills static fields and hooks events; no prefab is touched until
        /// OnVanillaPrefabsAvailable fires. The legacy entries and the mount file must be read
        /// before that event, because PrepareMounts reads both.
        /// </summary>
        private void Awake()
        {
            logger = Logger;
            adjustCustom = Config.Bind("General", "Enable Adjust Custom Mounts", false, "Sit in a tamed creature's saddle with Alt+E, and adjust saddle and mount point while riding");
            adjustCustomModeSwitch = Config.Bind("General", "Adjust Mode Key", new KeyboardShortcut(KeyCode.BackQuote, KeyCode.LeftAlt), "Cycles the adjust mode while riding");
            teleportMounts = Config.Bind("General", "Teleport Mounts", true, "A ridden creature takes its rider through portals");
            canMountPlayer = Config.Bind("General", "Can Mount Player", false, "Alt-interact on another player to ride on their back");
            canAttackMounted = Config.Bind("General", "Attack While Mounted", true, "Attack, secondary attack and block make the ridden creature attack");
            MountPointAdjustment = Config.Bind("General", "Mount Point Adjustment", Vector3.zero, "Added to every creature's mount point");
            BindLegacyConfig();
            ReadYML();

            Harmony harmony = new(PluginGUID);
            harmony.PatchAll();
            harmony.CreateClassProcessor(typeof(MountUp)).Patch();
            harmony.CreateClassProcessor(typeof(AdjustmentPatches)).Patch();
            // AddSaddles unsubscribes itself on its first call, so saddles and mount components
            // are made only once, however often the event fires.
            PrefabManager.OnVanillaPrefabsAvailable += AddSaddles;
        }

        /// <summary>
        /// The list is split on commas, with empty parts dropped and the rest trimmed. "Wolf,
        /// Boar,,Hare" gives Wolf at 0, Boar at 1 and Hare at 2, each with its own section of eight
        /// keys. An empty setting gives zero-length arrays, and a name listed twice keeps its later
        /// index in mountNameDict.
        /// </summary>
        private void BindLegacyConfig()
        {
            string[] names = Config.Bind("Legacy", "Custom Mounts", "", "Old per-creature config: comma-separated creature prefab names, each set in its own section").Value
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            customTightMountPaths = new ConfigEntry<string>[names.Length];
            customMountPoints = new ConfigEntry<Vector3>[names.Length];
            customSaddlePos = new ConfigEntry<Vector3>[names.Length];
            customSaddleScale = new ConfigEntry<Vector3>[names.Length];
            customSaddleRot = new ConfigEntry<Vector3>[names.Length];
            customStamina = new ConfigEntry<float>[names.Length];
            customMountFlyStamina = new ConfigEntry<float>[names.Length];
            customMountSaddleTiers = new ConfigEntry<int>[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                mountNameDict[name] = i;
                customTightMountPaths[i] = Config.Bind(name, "Mount Path", "", "Path of the bone the saddle sits on, under Visual");
                customMountPoints[i] = Config.Bind(name, "Mount Point", Vector3.zero, "Where the rider sits");
                customSaddlePos[i] = Config.Bind(name, "Saddle Position", Vector3.zero, "Saddle position");
                customSaddleScale[i] = Config.Bind(name, "Saddle Scale", Vector3.one, "Saddle scale");
                customSaddleRot[i] = Config.Bind(name, "Saddle Rotation", Vector3.zero, "Saddle rotation");
                customStamina[i] = Config.Bind(name, "Stamina", 120f, "Stamina");
                customMountFlyStamina[i] = Config.Bind(name, "Flying Stamina", -1f, "Stamina used per second of flight");
                customMountSaddleTiers[i] = Config.Bind(name, "Saddle Tier", 5, "Saddle tier");
            }
        }

        private static void ReadYML()
        {
            if (!File.Exists(MountFile))
                File.WriteAllText(MountFile, "# MountUp Restored custom mounts, one entry per creature prefab name.\n"
                    + "# Add a creature with a line such as \"Wolf:\"; its mount path is then found and its full entry written here.\n"
                    + "# Keys: mountPath, stamina, saddleTier, mountPoint, saddlePos, saddleScale, saddleRotation ([x,y,z]), flyingStamina, customSaddle\n");
            try
            {
                IDeserializer deserializer = new DeserializerBuilder().WithTypeConverter(new Vector3Converter()).Build();
                // A file holding only comments has no YAML document, so Deserialize gives null and
                // an empty dictionary is used instead. A bare "Wolf:" gives a null value, which
                // the next line replaces with a new Mount.
                Dictionary<string, Mount> mounts = deserializer.Deserialize<Dictionary<string, Mount>>(File.ReadAllText(MountFile)) ?? new();
                customMounts = mounts.ToDictionary(m => m.Key, m => m.Value ?? new Mount());
                foreach (KeyValuePair<string, Mount> mount in customMounts)
                    mount.Value.PrefabName = mount.Key;
                logger.LogInfo("Read " + customMounts.Count + " custom mounts from " + MountFile);
            }
            catch (Exception e)
            {
                // Any error drops the whole file, not just the bad entry: malformed YAML, a key
                // for which Mount has no member (YamlDotNet throws on one by default), or a vector
                // with fewer than three numbers. customMounts then ends up empty.
                logger.LogError("Could not read " + MountFile + ", no custom mounts loaded: " + e.Message);
                customMounts = new();
            }
        }

        /// <summary>
        /// Joins the three rounded components with no spaces, so (1.5, 0, -0.25) becomes
        /// "[1.5,0,-0.25]", the form Vector3Converter reads back.
        /// </summary>
        public static string StringVec(Vector3 v)
        {
            return "[" + Number(v.x) + "," + Number(v.y) + "," + Number(v.z) + "]";
        }

        /// <summary>
        /// Writes at most three decimals, no trailing zeros, and a dot whatever the machine's
        /// culture: 0.12345 gives "0.123", 2f gives "2" and 1234.5 gives "1234.5".
        /// </summary>
        private static string Number(float f)
        {
            return f.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // Puts the full entry of each creature named in AddFullMountToYaml in the mount file, in place of its old entry.
        public static void writeYML()
        {
            List<string> lines = File.Exists(MountFile) ? File.ReadAllLines(MountFile).ToList() : new();
            foreach (string name in AddFullMountToYaml.Distinct())
            {
                if (!customMounts.TryGetValue(name, out Mount m)) continue;
                // An entry starts in column 0 with the name, optional spaces and a colon.
                // Regex.Escape makes dots or brackets in a name match literally, and "Wolf" does
                // not match a "WolfPup:" line.
                int start = lines.FindIndex(l => Regex.IsMatch(l, "^" + Regex.Escape(name) + @"\s*:"));
                // An absent name gets an empty range at the end, so its entry is appended.
                // Otherwise the range grows over the following lines that begin with whitespace
                // and stops at an empty line or a column-0 line. For ["# header", "Wolf:", "
                // stamina: 90", "Boar:"], Wolf gives start 1 and end 3, and its two lines are
                // replaced by ten.
                int end = start + 1;
                if (start < 0) start = end = lines.Count;
                while (end < lines.Count && lines[end].Length > 0 && char.IsWhiteSpace(lines[end][0])) end++;
                lines.RemoveRange(start, end - start);
                lines.InsertRange(start, new[]
                {
                    name + ":",
                    "  mountPath: " + m.mountPath,
                    "  stamina: " + Number(m.stamina),
                    "  saddleTier: " + m.saddleTier,
                    "  mountPoint: " + StringVec(m.mountPoint),
                    "  saddlePos: " + StringVec(m.saddlePos),
                    "  saddleScale: " + StringVec(m.saddleScale),
                    "  saddleRotation: " + StringVec(m.saddleRotation),
                    "  flyingStamina: " + Number(m.flyingStamina),
                    ("  customSaddle: " + m.customSaddle).TrimEnd(),
                });
                logger.LogInfo("Saved " + name + " to " + MountFile);
            }
            AddFullMountToYaml.Clear();
            File.WriteAllLines(MountFile, lines);
        }

        /// <summary>
        /// Tier n takes saddleRecipes[n - 1]. For tier 3, "forge:2" sets station forge at level 2,
        /// and the other pairs become the requirements DeerHide 15, ElderBark 10, Iron 6 and Guck
        /// 10. They go on item SaddleT3, cloned from SaddleLox and shown as "Saddle T3". The Lox
        /// prefab must exist when the event fires.
        /// </summary>
        private static void AddSaddles()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= AddSaddles;
            GameObject loxSaddle = PrefabManager.Instance.GetPrefab("Lox").GetComponent<Tameable>().m_saddle.gameObject;
            GameObject saddles = new("MountUpSaddles");
            // Holders sit under this inactive object, so their saddle copies stay inactive and, in
            // Unity, do not run Awake.
            saddles.SetActive(false);
            tieredSaddlePrefabs = new GameObject[saddleRecipes.Length + 1];
            tieredSaddlePrefabs[0] = loxSaddle;
            for (int tier = 1; tier < tieredSaddlePrefabs.Length; tier++)
            {
                string[][] recipe = saddleRecipes[tier - 1].Select(r => r.Split(':')).ToArray();
                ItemConfig config = new()
                {
                    Name = "Saddle T" + tier,
                    CraftingStation = recipe[0][0],
                    MinStationLevel = int.Parse(recipe[0][1]),
                    Requirements = recipe.Skip(1).Select(r => new RequirementConfig(r[0], int.Parse(r[1]))).ToArray(),
                };
                ItemManager.Instance.AddItem(new CustomItem("SaddleT" + tier, "SaddleLox", config));
                tieredSaddlePrefabs[tier] = new GameObject("SaddleT" + tier);
                tieredSaddlePrefabs[tier].transform.parent = saddles.transform;
                Instantiate(loxSaddle, tieredSaddlePrefabs[tier].transform).name = "Saddle";
            }
            // There is no earlier list here, so nothing is stripped. The items are added first
            // because MakeMountable finds the saddle items by name.
            PrepareMounts(new string[0]);
        }

        // Creature prefabs follow customMounts: each listed one gets its Mountable, each name of previousMounts no longer listed loses it.
        private static void PrepareMounts(IEnumerable<string> previousMounts)
        {
            // Names found only in previousMounts lose their Mountable first. YAML entries come
            // next, and last the legacy names without a YAML entry, so a name in both takes its
            // YAML tier. Previous Wolf and Boar, now Boar and Lox: Wolf is stripped, Boar and Lox
            // are prepared.
            foreach (string name in previousMounts.Where(n => !customMounts.ContainsKey(n)))
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                if (prefab && prefab.TryGetComponent(out Mountable old)) DestroyImmediate(old);
            }
            foreach (KeyValuePair<string, Mount> mount in customMounts)
                MakeMountable(mount.Key, mount.Value.saddleTier, false);
            foreach (KeyValuePair<string, int> legacy in mountNameDict.Where(l => !customMounts.ContainsKey(l.Key)))
                MakeMountable(legacy.Key, customMountSaddleTiers[legacy.Value].Value, true);
        }

        /// <summary>
        /// An existing Mountable or Mountable_L is reused and only its Type is reset, so repeated
        /// calls never stack components.
        /// </summary>
        private static void MakeMountable(string name, int saddleTier, bool legacy)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            Tameable tame = prefab ? prefab.GetComponent<Tameable>() : null;
            if (!tame)
            {
                logger.LogWarning(name + " is not a tameable creature prefab, it will not be rideable");
                return;
            }
            if (legacy) (prefab.GetComponent<Mountable_L>() ?? prefab.AddComponent<Mountable_L>()).Type = name;
            else (prefab.GetComponent<Mountable>() ?? prefab.AddComponent<Mountable>()).Type = name;
            // Tier 0 takes the vanilla SaddleLox and tiers 1 to 8 take the items from AddSaddles.
            // If the lookup gives null, `?.` stores null as the saddle item.
            tame.m_saddleItem = PrefabManager.Instance.GetPrefab(saddleTier == 0 ? "SaddleLox" : "SaddleT" + saddleTier)?.GetComponent<ItemDrop>();
        }

        // Logout: the client's own mount list and prefabs come back, and the packed list is forgotten.
        public static void ResetAllMounts()
        {
            CfgPackage.zpack = null;
            if (removeMounts == null) return;
            // The keys in force are taken before the swap, so PrepareMounts strips only the names
            // missing from the restored list. With {Lox, Wolf} in force and removeMounts {Wolf},
            // Lox is stripped and Wolf is prepared again with its own tier.
            List<string> serverMounts = customMounts.Keys.ToList();
            customMounts = removeMounts;
            removeMounts = null;
            PrepareMounts(serverMounts);
        }

        // A peer connects: the server sends its mount list, the client takes it.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
        private static class ZNetOnNewConnection_Patch
        {
            /// <summary>
            /// Runs after each OnNewConnection on both sides. Every peer registers the handler, but
            /// only the server invokes it, so the handler runs on the client that receives the
            /// list.
            /// </summary>
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                peer.m_rpc.Register<ZPackage>(MountListRPC, (rpc, package) =>
                {
                    CfgPackage.Unpack(package);
                    // The names in removeMounts are passed as the earlier list, so any of them
                    // missing from customMounts after Unpack lose their Mountable.
                    PrepareMounts(removeMounts.Keys);
                });
                if (__instance.IsServer()) peer.m_rpc.Invoke(MountListRPC, new CfgPackage().PackMountlist());
            }
        }

        // The mount file's vectors: [x,y,z].
        private class Vector3Converter : IYamlTypeConverter
        {
            public bool Accepts(Type type) => type == typeof(Vector3);

            public object ReadYaml(IParser parser, Type type, ObjectDeserializer rootDeserializer)
            {
                // The value is read as a float array, so both [1, 2.5, 0] and a block list work.
                // Extra numbers are ignored, while fewer than three throw, which fails the whole
                // ReadYML.
                float[] v = (float[])rootDeserializer(typeof(float[]));
                return new Vector3(v[0], v[1], v[2]);
            }

            public void WriteYaml(IEmitter emitter, object value, Type type, ObjectSerializer serializer)
            {
                emitter.Emit(new Scalar(StringVec((Vector3)value)));
            }
        }
    }
}
