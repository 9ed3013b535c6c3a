/*
 * When the custom-adjust setting is on, this Harmony postfix extends the hover text of tamed
 * creatures that have a Mountable component and an active saddle. It appends an Alt+E "Sit in
 * Saddle" hint, and pressing Alt+E while the creature is hovered sends the saddle's RequestControl
 * RPC for the local player.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace MountUp;

internal class AdjustmentPatches{

	[HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
	[HarmonyPostfix]
	private static void Char_GetHoverText(Character __instance, ref string __result) {

		if (!Setup.adjustCustom.Value) return;
		if (!__instance.m_tamed || !__instance.gameObject.TryGetComponent<Mountable>(out Mountable creature)) return;

		 GameObject saddle = creature.getSaddle();
		if (saddle == null || !saddle.activeSelf) {
			return;
		}

		// The key check runs inside hover-text generation, so the shortcut only acts while this
		// creature is hovered.
		if (new KeyboardShortcut(KeyCode.E, new KeyCode[]{KeyCode.LeftAlt}).IsDown()) {
			Player localPlayer = Player.m_localPlayer;
			 Sadle sadle = saddle.GetComponent<Sadle>();
			if (sadle != null && localPlayer != null) {
				Debug.LogWarning("Attempt Force Mount");
				sadle.m_nview.InvokeRPC("RequestControl", localPlayer.GetZDOID().UserID);
			}
		}

		string oldHovStr = Localization.instance.Localize("$hud_rename");
        // The hint goes in after the localized rename prompt, so if that prompt is absent the text
        // stays unchanged.
        __result = __result.Replace(oldHovStr, $"{oldHovStr}\n[<color=orange><b>Alt+E</b></color>] Sit in Saddle");
    }
}
