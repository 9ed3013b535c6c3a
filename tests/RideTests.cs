/*
 * Follows a creature from spawn to riding. A creature listed in the mount file gets a hidden
 * saddle under the bone its mount path names, with that entry's offset, scale, rotation and
 * stamina. A path that does not resolve is logged and leaves no saddle. An entry with no path gets
 * one found and written back after five seconds of game time. A creature from the cfg's Legacy
 * section is set up from that section, written into the mount file and switched from Mountable_L
 * to Mountable on its prefab.
 */
using System.IO;
using MountUp;
using UnityEngine;
using Xunit;

[Collection("World")]
public class RideTests
{
    [Fact]
    public void ListedCreatureGetsItsSaddleAndIsRidden()
    {
        Humanoid deer = World.Spawn("Deer");
        GameObject saddle = deer.GetComponent<Mountable>().getSaddle();
        Sadle sadle = saddle.GetComponent<Sadle>();
        // These values are the Deer entry of the test mount file that World copies in.
        Assert.Equal("Spine1", saddle.transform.parent.name);
        Assert.True(saddle.transform.localPosition == new Vector3(0.04f, -0.29f, 0.01f));
        Assert.True(saddle.transform.localScale == new Vector3(1.02f, 1.155f, 1f));
        Assert.True(saddle.transform.localEulerAngles == new Vector3(1.9f, 0f, 0f));
        Assert.True(sadle.m_attachPoint.localPosition == new Vector3(-0.44f, -0.25f, 0.04f));
        Assert.Equal(80f, sadle.GetMaxStamina());
        Assert.False(deer.GetComponent<Mountable>().canfly);
        // The saddle exists from spawn but stays inactive until AddSaddle.
        Assert.False(saddle.activeSelf);

        deer.GetComponent<ZNetView>().InvokeRPC("AddSaddle");
        Assert.True(saddle.activeSelf);
        // Adding a saddle to a creature whose saddle is already set up must not log "Setting
        // saddle".
        Assert.False(World.Logged("Setting saddle"));
        Player player = World.LocalPlayer();
        sadle.m_nview.InvokeRPC("RequestControl", player.GetZDOID().UserID);
        Assert.True(player.IsRiding());
        Assert.Same(sadle, player.GetDoodadController());
    }

    [Fact]
    public void WrongMountPathIsLoggedAndLeavesCreatureUnrideable()
    {
        Humanoid lox = World.Spawn("Lox");
        // The message names the longest part of the path that resolves and the first bone that
        // cannot be found.
        Assert.True(World.Logged("Lox Mount Path 'Armature/Root/Neck' is not correct. 'Armature/Root/' appears to work. Neck cannot be found"));
        Assert.Null(lox.GetComponent<Tameable>().m_saddleItem);
        // With no saddle item and no saddle object, the creature cannot be saddled or ridden.
        Assert.Null(lox.GetComponent<Mountable>().getSaddle());
    }

    [Fact]
    public void BareEntryGetsAPathAndIsWrittenBackFiveSecondsLater()
    {
        Humanoid wolf = World.Spawn("Wolf");
        Assert.Equal("Spine2", wolf.GetComponent<Mountable>().getSaddle().transform.parent.name);
        // The deepest candidate is chosen and the shallower ones are listed as alternatives;
        // nothing is written to the file yet.
        Assert.True(World.Logged("Found potential Mount Path for Wolf: Armature/Hips/Spine/Spine1/Spine2\nPossible Alternatives:\nArmature/Hips/Spine/Spine1\nArmature/Hips/Spine"));
        Assert.DoesNotContain("Armature/Hips/Spine/Spine1/Spine2", File.ReadAllText(World.MountFile));

        Time.Advance(5f);
        string file = File.ReadAllText(World.MountFile).Replace("\r", "");
        // The written entry holds defaults for every field the file left out, and the comment
        // between entries stays in place.
        Assert.Contains("Wolf:\n  mountPath: Armature/Hips/Spine/Spine1/Spine2\n  stamina: 120\n  saddleTier: 5\n  mountPoint: [0,0,0]\n"
            + "  saddlePos: [0,0,0]\n  saddleScale: [1,1,1]\n  saddleRotation: [0,0,0]\n  flyingStamina: -1\n  customSaddle:\n# between entries\nLox:\n", file);
        // The file's header comment and the Deer entry keep their place and their values.
        Assert.StartsWith("# Test mounts: this comment stays\nDeer:\n  mountPath: CG/Pelvis/Spine/Spine1\n  stamina: 80\n", file);
    }

    [Fact]
    public void LegacyCreatureIsSetUpWrittenAsMountAndSwitchedToMountable()
    {
        GameObject prefab = ZNetScene.instance.GetPrefab("Boar");
        // World's cfg lists Boar under [Legacy], so the prefab starts with Mountable_L.
        Assert.Equal("Boar", prefab.GetComponent<Mountable_L>().Type);
        Setup.adjustCustom.Value = true;
        (Humanoid boar, Player player) = World.Ride("Boar");
        try { player.Update(); }
        finally { Setup.adjustCustom.Value = false; }
        // With adjust on, the player is told to reload the creature, since it was set up the
        // legacy way.
        Assert.Equal("Please reload this creature to Modify Mounting", player.m_lastMessage);
        Sadle sadle = World.Saddle(boar);
        Assert.Equal(90f, sadle.GetMaxStamina());
        Assert.Equal("Spine", sadle.transform.parent.name);
        // Path, stamina 90 and tier 2 come from the cfg's [Boar] section and are copied into
        // customMounts and the mount file.
        Assert.Equal("Armature/Hips/Spine", Setup.customMounts["Boar"].mountPath);
        Assert.Equal(2, Setup.customMounts["Boar"].saddleTier);
        Assert.Contains("Boar:\n  mountPath: Armature/Hips/Spine\n  stamina: 90\n  saddleTier: 2\n", File.ReadAllText(World.MountFile).Replace("\r", ""));
        Assert.Null(prefab.GetComponent<Mountable_L>());
        Assert.Equal("Boar", prefab.GetComponent<Mountable>().Type);
    }
}
