// The host's part and no more: BepInEx loads the plug-in, the world starts, each creature named in the
// mount file is spawned, saddled and ridden by a local player, 5 s of game time pass, the player logs out.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using MountUp;
using UnityEngine;
using Object = UnityEngine.Object;

Paths.ConfigPath = Path.GetFullPath(args.Length > 0 ? args[0] : "config");
Directory.CreateDirectory(Paths.ConfigPath);
Chainloader.LoadPlugins(typeof(Setup).Assembly);
new GameObject("_ZNet").AddComponent<ZNet>();
new GameObject("_ZNetScene").AddComponent<ZNetScene>();

List<string> report = new();
foreach (string name in Setup.customMounts.Keys.ToList())
{
    GameObject prefab = ZNetScene.instance.GetPrefab(name);
    if (!prefab) continue;
    Character creature = Object.Instantiate(prefab).GetComponent<Character>();
    creature.m_tamed = true;
    creature.GetComponent<ZNetView>().InvokeRPC("AddSaddle");
    Player player = Player.m_localPlayer = Object.Instantiate(ZNetScene.instance.GetPrefab("Player")).GetComponent<Player>();
    Tameable tame = creature.GetComponent<Tameable>();
    Sadle saddle = tame ? tame.m_saddle : null;
    if (saddle) saddle.m_nview.InvokeRPC("RequestControl", player.GetZDOID().UserID);
    bool rideable = tame && tame.m_saddleItem && player.IsRiding();
    report.Add($"{name}: rideable={rideable}" + (rideable ? $", saddle on bone {saddle.transform.parent.name}, stamina {saddle.GetMaxStamina()}" : ""));
}
Time.Advance(5f);
ZNetScene.instance.Shutdown();

Console.WriteLine("\n== Creatures");
report.ForEach(Console.WriteLine);
Console.WriteLine("\n== " + Path.Combine(Paths.ConfigPath, "MountUpRestored_CustomMounts.yml"));
Console.WriteLine(File.ReadAllText(Path.Combine(Paths.ConfigPath, "MountUpRestored_CustomMounts.yml")));
