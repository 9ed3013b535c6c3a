/*
 * Drives the plug-in's Harmony patches by calling the patched game methods directly on creatures
 * from World.Ride or World.Spawn, then checking the fields the patches change. The tests cover
 * portal travel for a ridden creature, riding another player, flight with its stamina, mounted
 * attacks, swimming drain, slide angles and mount-point scaling on a levelled creature. All of
 * them share the one world, so a test that changes a setting restores it in a finally block.
 */
using System.Linq;
using MountUp;
using UnityEngine;
using Xunit;

[Collection("World")]
public class PatchTests
{
    /// <summary>
    /// Only attack, secondary attack and jump can be set by name; the move direction stays zero and
    /// the other flags stay false, while held keys still come from Input.held.
    /// </summary>
    private static void Controls(Player player, bool attack = false, bool secondaryAttack = false, bool jump = false) =>
        player.SetControls(Vector3.zero, attack, false, secondaryAttack, false, false, false, jump, false, false, false, false);

    [Fact]
    public void RiddenCreatureTakesItsLocalRiderThroughAPortal()
    {
        (Humanoid deer, Player rider) = World.Ride("Deer");
        TeleportWorldTrigger trigger = new GameObject("portal").AddComponent<TeleportWorldTrigger>();
        // A portal built by hand, whose target (100, 0, 50) is where the ridden deer should end
        // up.
        trigger.m_teleportWorld = trigger.gameObject.AddComponent<TeleportWorld>();
        trigger.m_teleportWorld.m_targetPos = new Vector3(100f, 0f, 50f);
        // Another player is local here, so the deer entering the trigger must not start the
        // rider's teleport; only a local rider is carried along.
        Player.m_localPlayer = World.LocalPlayer();
        trigger.OnTriggerEnter(deer.GetComponent<Collider>());
        Assert.False(rider.m_teleporting);

        Player.m_localPlayer = rider;
        trigger.OnTriggerEnter(deer.GetComponent<Collider>());
        Assert.True(rider.m_teleporting);
        // Starting the teleport also stops the saddle, so the creature is not still running when
        // it arrives.
        Assert.Equal(Sadle.Speed.Stop, World.Saddle(deer).m_speed);
        // Three seconds of UpdateTeleport finish the player's teleport, and the creature arrives
        // at the portal target with it.
        rider.UpdateTeleport(3f);
        Assert.True(deer.transform.position == new Vector3(100f, 0f, 50f));
    }

    [Fact]
    public void AltInteractOnAPlayerSeatsYouOnTheirBack()
    {
        Player rider = World.LocalPlayer(), carrier = (Player)World.Spawn("Player");
        Setup.canMountPlayer.Value = true;
        try
        {
            rider.Interact(carrier.GetVisual(), false, true);
            // Interacting twice and then asserting a single MountPoint child shows that a second
            // Alt-interact adds no second mount point.
            rider.Interact(carrier.GetVisual(), false, true);
        }
        finally { Setup.canMountPlayer.Value = false; }
        Transform visual = carrier.GetVisual().transform;
        Assert.Single(Enumerable.Range(0, visual.childCount), i => visual.GetChild(i).name == "MountPoint");
        // The rider is attached to the newly added MountPoint, the visual's last child, at this
        // fixed local offset.
        Assert.Same(visual.GetChild(visual.childCount - 1), rider.m_attachPoint);
        Assert.True(rider.m_attachPoint.localPosition == new Vector3(0f, 0.6997871f, -0.2250879f));
    }

    [Fact]
    public void FlyingMountTakesOffDrainsStaminaClimbsAndLands()
    {
        (Humanoid deer, Player deerRider) = World.Ride("Deer");
        Controls(deerRider, jump: true);
        // The deer cannot fly, so jumping gives it upward velocity but no flight.
        Assert.False(deer.m_flying);
        Assert.True(deer.m_body.velocity.y > 0f);

        (Humanoid hatchling, Player rider) = World.Ride("Hatchling");
        Sadle sadle = World.Saddle(hatchling);
        // Landing first makes the jump below a take-off from the ground.
        hatchling.Land();
        Controls(rider, jump: true);
        Assert.True(hatchling.m_flying);
        // The jump goes to the hatchling, not to the rider's own body.
        Assert.Equal(0f, rider.m_body.velocity.y);
        sadle.m_staminaRegenTimer = 5f;
        sadle.UpdateStamina(1f);
        Assert.Equal(100f, sadle.GetStamina());

        hatchling.transform.position = new Vector3(0f, 10f, 0f);
        Input.held.Add(KeyCode.Space);
        Controls(rider);
        Input.held.Clear();
        // At a height of 10 with Space held, the flying hatchling climbs.
        Assert.True(hatchling.m_body.velocity.y > 0f);
        Input.held.Add(KeyCode.Z);
        Controls(rider);
        // With Z held at height 10 the hatchling is still in the air; the same control at height
        // 0.5 lands it.
        Assert.True(hatchling.m_flying);
        hatchling.transform.position = new Vector3(0f, 0.5f, 0f);
        Controls(rider);
        Input.held.Clear();
        Assert.False(hatchling.m_flying);

        hatchling.TakeOff();
        // With 5 stamina, one second of flight leaves 0 stamina and forces a landing.
        sadle.SetStamina(5f);
        sadle.UpdateStamina(1f);
        Assert.False(hatchling.m_flying);
        Assert.Equal(0f, sadle.GetStamina());
    }

    [Fact]
    public void MountedAttacksUseTheCreaturesAttacksInSetattacksOrder()
    {
        (Humanoid deer, Player rider) = World.Ride("Deer");
        // Each attack differs only in slash damage and in whether it is used when flying.
        ItemDrop.ItemData Attack(float damage, bool flying) =>
            new() { m_shared = new() { m_damages = new() { m_slash = damage }, m_aiWhenFlying = flying } };
        ItemDrop.ItemData bite = Attack(10f, false), kick = Attack(30f, false), dive = Attack(50f, true), claw = Attack(20f, true);
        // The zero-damage item between bite and kick is never chosen by the attacks below.
        deer.m_inventory.m_inventory.AddRange(new[] { bite, Attack(0f, false), kick, dive, claw });
        Controls(rider, attack: true);
        // On the ground, primary gives bite (10) and secondary gives kick (30); in the air,
        // primary gives claw (20) and secondary gives dive (50), although dive comes first in the
        // inventory. Each time the primary is the weaker of the pair.
        Assert.Same(bite, deer.m_currentAttack);
        Controls(rider, secondaryAttack: true);
        Assert.Same(kick, deer.m_currentAttack);
        deer.m_flying = true;
        Controls(rider, attack: true);
        Assert.Same(claw, deer.m_currentAttack);
        Controls(rider, secondaryAttack: true);
        Assert.Same(dive, deer.m_currentAttack);
        // The rider's own attack is not used while mounted.
        Assert.Null(rider.m_currentAttack);

        Humanoid flyer = World.Spawn("Deer");
        flyer.m_inventory.m_inventory.AddRange(new[] { dive, claw });
        Mountable mountable = flyer.GetComponent<Mountable>();
        mountable.setattacks(flyer);
        // setattacks can be called on its own; with only dive and claw in the inventory it yields
        // 1, 0, 1, 0.
        Assert.Equal(new[] { 1, 0, 1, 0 }, mountable.attackorder);

        (Humanoid plain, Player plainRider) = World.Ride("Deer");
        // Without a Mountable component, a secondary attack still makes the creature use its only
        // item, bite.
        Object.Destroy(plain.GetComponent<Mountable>());
        plain.m_inventory.m_inventory.Add(bite);
        Controls(plainRider, secondaryAttack: true);
        Assert.Same(bite, plain.m_currentAttack);
    }

    [Fact]
    public void SwimmingBranchIsSkippedOnlyForACreatureWithNoSwimDrain()
    {
        (Humanoid serpent, _) = World.Ride("Serpent");
        Sadle sadle = World.Saddle(serpent);
        serpent.m_swimming = true;
        sadle.SetStamina(50f);
        sadle.CustomFixedUpdate(1f);
        // The serpent has no swim drain, so the drain branch is skipped: stamina rises above 50
        // and the regen timer has already run out.
        Assert.Equal(0f, sadle.m_swimStaminaDrain);
        Assert.True(sadle.GetStamina() > 50f);
        Assert.True(sadle.m_staminaRegenTimer <= 0f);

        (Humanoid deer, _) = World.Ride("Deer");
        Sadle deerSaddle = World.Saddle(deer);
        deer.m_swimming = true;
        deerSaddle.SetStamina(0f);
        deerSaddle.CustomFixedUpdate(1f);
        // The deer does drain while swimming; at 0 stamina it loses health, and the regen timer
        // restarts at the regen delay.
        Assert.True(deer.m_health < 100f);
        Assert.Equal(deerSaddle.m_staminaRegenDelay, deerSaddle.m_staminaRegenTimer);
        serpent.m_health = 100f;
        sadle.SetStamina(0f);
        sadle.CustomFixedUpdate(1f);
        // The serpent at 0 stamina keeps full health, because its drain branch is skipped.
        Assert.Equal(100f, serpent.m_health);
    }

    [Fact]
    public void PlayersSlideAt38RiddenCreaturesAt55OthersAt90()
    {
        (Humanoid deer, Player rider) = World.Ride("Deer");
        // Three slide angles: 38 for the rider, 55 for the ridden deer, and 90 for an unridden
        // troll.
        Assert.Equal(38f, rider.GetSlideAngle());
        Assert.Equal(55f, deer.GetSlideAngle());
        Assert.Equal(90f, World.Spawn("Troll").GetSlideAngle());
    }

    [Fact]
    public void LevelledCreatureHasItsMountPointCorrectedForTheSaddlesScale()
    {
        Humanoid deer = World.Spawn("Deer");
        Transform mountPoint = World.Saddle(deer).m_attachPoint;
        Vector3 before = mountPoint.localPosition;
        // Level 3 rescales the creature, and the mount point is expected to shift by lossyfactor
        // times 0.2/1.2, checked to four decimals.
        deer.GetComponentInChildren<LevelEffects>().SetupLevelVisualization(3);
        Assert.Equal(MountUp.MountUp.lossyfactor * 0.2f / 1.2f, Vector3.Distance(before, mountPoint.localPosition), 4);
    }
}
