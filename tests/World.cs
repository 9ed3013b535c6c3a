// The host's part for the tests: BepInEx loads the plug-in once, the world starts, players spawn.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using MountUp;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test class names this collection; with parallel runs turned off, the tests run one at a
/// time against the single world the static constructor builds.
/// </summary>
[CollectionDefinition("World")]
public class WorldCollection : ICollectionFixture<World> { }

public class World
{
    public static readonly string MountFile;

    /// <summary>
    /// Runs once. The config folder, the mount file copied from mounts.yml and the cfg with a
    /// Legacy Boar section must all exist before LoadPlugins, so the plug-in reads them when it
    /// starts.
    /// </summary>
    static World()
    {
        Paths.ConfigPath = Directory.CreateTempSubdirectory("MountUpTests").FullName;
        MountFile = Path.Combine(Paths.ConfigPath, "MountUpRestored_CustomMounts.yml");
        File.WriteAllText(MountFile, File.ReadAllText("mounts.yml"));
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "meldurson.MountUpRestored.cfg"),
            "[Legacy]\nCustom Mounts = Boar\n[Boar]\nMount Path = Armature/Hips/Spine\nStamina = 90\nSaddle Tier = 2\n");
        Chainloader.LoadPlugins(typeof(Setup).Assembly);
        // ZNet and ZNetScene are created only after the plug-in has loaded.
        new GameObject("_ZNet").AddComponent<ZNet>();
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
    }

    public static Humanoid Spawn(string prefab) => Object.Instantiate(ZNetScene.instance.GetPrefab(prefab)).GetComponent<Humanoid>();

    /// <summary>
    /// Also makes the new player the local player, so later calls treat it as the one at the
    /// keyboard.
    /// </summary>
    public static Player LocalPlayer() => Player.m_localPlayer = (Player)Spawn("Player");

    public static Sadle Saddle(Humanoid creature) => creature.GetComponent<Tameable>().m_saddle;

    // A tamed creature, saddled and ridden by a new local player.
    public static (Humanoid creature, Player player) Ride(string prefab)
    {
        Humanoid creature = Spawn(prefab);
        creature.m_tamed = true;
        creature.GetComponent<ZNetView>().InvokeRPC("AddSaddle");
        Player player = LocalPlayer();
        // Control is requested with the new player's user id, the same way the game seats a rider.
        Saddle(creature).m_nview.InvokeRPC("RequestControl", player.GetZDOID().UserID);
        return (creature, player);
    }

    /// <summary>
    /// ToList takes a snapshot of the log before it is searched.
    /// </summary>
    public static bool Logged(string text) => Debug.log.ToList().Any(l => l.Contains(text));

    // One frame with these keys pressed (and held).
    public static void Frame(Action frame, params KeyCode[] keys)
    {
        // The keys count as pressed only during this one call and are cleared even if the call
        // throws.
        Input.pressed.UnionWith(keys);
        try { frame(); }
        finally { Input.pressed.Clear(); }
    }
}
