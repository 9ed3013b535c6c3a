/*
 * Checks what starting the plug-in leaves behind: the config file with its defaults, mount entries
 * read from the YAML file, one Harmony transpiler on Tameable.SetSaddle and one prefix on
 * Player.Update, tiered saddle prefabs registered as Jotunn items with recipes, and Mountable
 * added to the tameable creatures that are listed. The second test calls the private ReadYML
 * through reflection for the missing-file and malformed-file cases. Its finally block restores the
 * good file and reads it again, so later tests see the usual mounts.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using MountUp;
using UnityEngine;
using Xunit;

[Collection("World")]
public class StartTests
{
    [Fact]
    public void StartBindsConfigReadsMountsPatchesAndPreparesSaddlesAndCreatures()
    {
        string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "meldurson.MountUpRestored.cfg"));
        Assert.Contains("Enable Adjust Custom Mounts = False", cfg);
        Assert.Contains("Mount Point Adjustment = 0, 0, 0", cfg);
        Assert.Equal(80f, Setup.customMounts["Deer"].stamina);
        Assert.Equal("Wolf", Setup.customMounts["Wolf"].PrefabName);
        // The bare Wolf entry takes its PrefabName from its key and gets the default tier 5.
        Assert.Equal(5, Setup.customMounts["Wolf"].saddleTier);
        // Assert.Single also shows that each patch is applied only once.
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Tameable), nameof(Tameable.SetSaddle))).Transpilers);
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), nameof(Player.Update))).Prefixes);

        Assert.NotNull(Setup.tieredSaddlePrefabs[0].GetComponent<Sadle>());
        // The first tier carries its Sadle on the root; every other tier carries it on the first
        // child.
        Assert.All(Setup.tieredSaddlePrefabs.Skip(1), p => Assert.NotNull(p.transform.GetChild(0).GetComponent<Sadle>()));
        var t1 = ItemManager.Instance.GetItem("SaddleT1").ItemConfig;
        Assert.Equal(("piece_workbench", 1), (t1.CraftingStation, t1.MinStationLevel));
        Assert.Equal("LeatherScraps:6 DeerHide:4 HardAntler:2 Dandelion:10", string.Join(" ", t1.Requirements.Select(r => r.Item + ":" + r.Amount)));
        var t8 = ItemManager.Instance.GetItem("SaddleT8").ItemConfig;
        Assert.Equal(("piece_artisanstation", 2), (t8.CraftingStation, t8.MinStationLevel));

        GameObject deer = PrefabManager.Instance.GetPrefab("Deer");
        Assert.Equal("Deer", deer.GetComponent<Mountable>().Type);
        Assert.Same(ItemManager.Instance.GetItem("SaddleT1").ItemDrop, deer.GetComponent<Tameable>().m_saddleItem);
        Assert.Null(PrefabManager.Instance.GetPrefab("Troll").GetComponent<Mountable>());
        // Troll exists but is not tameable, and NoSuchCreature has no prefab; both get the same
        // log line, and neither gets Mountable.
        Assert.True(World.Logged("Troll is not a tameable creature prefab"));
        Assert.True(World.Logged("NoSuchCreature is not a tameable creature prefab"));
    }

    [Fact]
    public void MissingMountFileIsCreatedAndMalformedOneLeavesNoMounts()
    {
        MethodInfo readYML = typeof(Setup).GetMethod("ReadYML", BindingFlags.NonPublic | BindingFlags.Static);
        string good = File.ReadAllText(World.MountFile);
        try
        {
            File.Delete(World.MountFile);
            readYML.Invoke(null, null);
            Assert.StartsWith("# MountUp Restored custom mounts", File.ReadAllText(World.MountFile));
            // A missing file is recreated with its header comment and no entries.
            Assert.Empty(Setup.customMounts);

            // An unclosed flow sequence and a stamina that is not a number.
            File.WriteAllText(World.MountFile, "Deer:\n  mountPoint: [1,2\n  stamina: x\n");
            readYML.Invoke(null, null);
            Assert.True(World.Logged("Could not read"));
            // A read error leaves no mounts at all, not the entries that did parse.
            Assert.Empty(Setup.customMounts);
        }
        finally
        {
            File.WriteAllText(World.MountFile, good);
            readYML.Invoke(null, null);
        }
    }
}
