/*
 * Checks the saddle-adjust feature from the player's side. With Setup.adjustCustom on, a saddled
 * creature's hover text gains a "Sit in Saddle" hint, and Alt+E seats the player. The hint stays
 * away when the setting is off or no saddle is on. Alt+BackQuote cycles the edit modes, arrow and
 * page keys move the saddle, and Ctrl+S writes the entry to the mount file. Each test that turns
 * the setting on turns it off again in a finally block, because every class shares one world and a
 * leftover true value would change later hover texts.
 */
using System.IO;
using MountUp;
using UnityEngine;
using Xunit;
using AdjustMode = MountUp.MountUp.AdjustMode;

/// <summary>
/// The "World" collection gives every test class the same plug-in load and world, so static
/// settings, adjustMode and Setup.customMounts carry over from test to test.
/// </summary>
[Collection("World")]
public class AdjustTests
{
    /// <summary>
    /// The vanilla Rename line, followed by the added hint with the colour and bold tags it is
    /// shown with.
    /// </summary>
    private const string SitInSaddle = "Rename\n[<color=orange><b>Alt+E</b></color>] Sit in Saddle";

    [Fact]
    public void HoverTextOffersSitInSaddleAndAltESeatsThePlayer()
    {
        Setup.adjustCustom.Value = true;
        try
        {
            Humanoid deer = World.Spawn("Deer");
            deer.m_tamed = true;
            // The hint needs the saddle to be on; the next test shows that a tamed deer without a
            // saddle gets none.
            deer.GetComponent<ZNetView>().InvokeRPC("AddSaddle");
            Player player = World.LocalPlayer();
            Assert.Contains(SitInSaddle, deer.GetHoverText());
            Assert.False(player.IsRiding());
            // World.Frame keeps LeftAlt and E pressed for this one GetHoverText call only, so the
            // key check runs while the hover text is built.
            World.Frame(() => deer.GetHoverText(), KeyCode.LeftAlt, KeyCode.E);
            Assert.Same(World.Saddle(deer), player.GetDoodadController());
        }
        finally { Setup.adjustCustom.Value = false; }
    }

    [Fact]
    public void HoverTextIsLeftAloneWhenSettingIsOffOrSaddleIsNotOn()
    {
        Humanoid deer = World.Spawn("Deer");
        deer.m_tamed = true;
        Setup.adjustCustom.Value = true;
        // Tamed but not saddled: even with the setting on, no hint is added.
        try { Assert.DoesNotContain("Sit in Saddle", deer.GetHoverText()); }
        finally { Setup.adjustCustom.Value = false; }
        deer.GetComponent<ZNetView>().InvokeRPC("AddSaddle");
        // Saddled but with the setting off: the exact vanilla text, with nothing appended.
        Assert.Equal("Deer\n[E] Pet\n[Shift+E] Rename", deer.GetHoverText());
    }

    [Fact]
    public void AdjustModeCyclesMovesSaddleAndSavesTheEntry()
    {
        Setup.adjustCustom.Value = true;
        // adjustMode is static and may still be set by an earlier test; starting from None makes
        // the first Alt+BackQuote land on Saddle Position.
        MountUp.MountUp.adjustMode = AdjustMode.None;
        try
        {
            (Humanoid neck, Player player) = World.Ride("Neck");
            Sadle sadle = World.Saddle(neck);
            player.Update();
            // Five presses walk the whole cycle and wrap around, so the loop ends in
            // saddle-position mode, where the arrow keys below apply.
            string[] titles = { "Adjust Mode: Saddle Position", "Adjust Mode: Player Mount Position", "Adjust Mode: Rotation", "Not Editing", "Adjust Mode: Saddle Position" };
            foreach (string title in titles)
            {
                World.Frame(player.Update, KeyCode.LeftAlt, KeyCode.BackQuote);
                Assert.Equal(title, MountUp.MountUp.EditModeTitle.text);
            }
            Assert.True(MountUp.MountUp.keyDisplayPanel.activeSelf);

            World.Frame(player.Update, KeyCode.RightArrow);
            // Input.held stands for keys kept down across frames, apart from the one-frame pressed
            // set; clearing it keeps RightShift from leaking into later frames.
            Input.held.Add(KeyCode.RightShift);
            World.Frame(player.Update, KeyCode.UpArrow);
            Input.held.Clear();
            Assert.True(sadle.transform.localPosition == new Vector3(1f, 0.5f, 0.1f));
            // The stored saddlePos already matches before any save, so each move is written into
            // Setup.customMounts at once, not only on Ctrl+S.
            Assert.True(Setup.customMounts["Neck"].saddlePos == new Vector3(1f, 0.5f, 0.1f));

            World.Frame(player.Update, KeyCode.PageUp);
            World.Frame(player.Update, KeyCode.PageUp);
            // The warning is shown, but the move still happens: y goes from 0.5 to 1.5 over the
            // two presses.
            Assert.Equal("Saddle and Mount Point Must Stay closer,\n or player will dismount", player.m_lastMessage);
            Assert.True(sadle.transform.localPosition == new Vector3(1f, 1.5f, 0.1f));

            World.Frame(player.Update, KeyCode.LeftControl, KeyCode.S);
            // The saved entry writes vectors as [x,y,z] and holds the moved saddlePos; removing
            // "\r" lets the check pass with either line ending.
            Assert.Contains("Neck:\n  mountPath: Armature/Hips/Spine\n  stamina: 120\n  saddleTier: 5\n  mountPoint: [0,0,0]\n  saddlePos: [1,1.5,0.1]\n",
                File.ReadAllText(World.MountFile).Replace("\r", ""));
        }
        finally { Setup.adjustCustom.Value = false; }
    }
}
