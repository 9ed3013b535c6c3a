/*
 * On Awake, a creature is set up for riding from per-type settings in Setup, indexed through
 * mountNameDict[Type]. A bone under the "Visual" child is resolved from the configured mount path,
 * or found by a name search that writes the path back to config. If a configured path fails, the
 * error names the first segment that breaks and the saddle item is cleared. A saddle instance is
 * then stamina-tuned, placed, parented to that bone and registered with the Tameable. The first
 * time a type is seen, a Mount entry is recorded, the prefab's Mountable_L is swapped for
 * Mountable and the YAML file is written.
 */
using System;
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using static Player;
using static ItemDrop;
using static ItemSets;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace MountUp;

public class Mountable_L : MonoBehaviour {
	/// <summary>
	/// Replaced in Awake by the per-type fly stamina setting.
	/// </summary>
	private float flyStaminaDrain = 10;
	public bool canfly = false;

	private GameObject mountPoint;
	private UnityEngine.Transform mountPointBase;
	private GameObject saddle;
	private Vector3 SaddleToMountPoint;
	private Animator anim;
	public string Type;
	public static BepInEx.Logging.ManualLogSource logger;

    public void Awake()
    {
		if (logger == null) logger = Setup.logger;
		Humanoid humanoid = base.gameObject.GetComponent<Humanoid>();
		// All mount paths are relative to this "Visual" transform.
		UnityEngine.Transform model = humanoid.gameObject.transform.Find("Visual");
		mountPoint = new GameObject("MountPoint");
		mountPoint.transform.parent = model;
		mountPoint.transform.rotation = base.transform.rotation;
		Tameable tame = GetComponent<Tameable>();
		Vector3 mp = Vector3.zero;
		Vector3 sp = Vector3.zero;
		Vector3 ss = Vector3.one;
		Vector3 sr = Vector3.zero;
		// Types without a settings index stop here, with the mount point already created but no
		// saddle.
		if (!Setup.mountNameDict.ContainsKey(Type)) return;

		logger.LogInfo("Setting up old \"" + Type + "\" for riding.");
		string path = Setup.customTightMountPaths[Setup.mountNameDict[Type]].Value;
		// The corrected path is written back to config, so later reads get the '/' form.
		if (path.Contains("\\"))
		{
			logger.LogWarning(Type + " Mount Path should use '/' rather than '\\', trying to replace");
			path = path.Replace('\\', '/');
			Setup.customTightMountPaths[Setup.mountNameDict[Type]].Value = path;
		}
		
		if (path != "") mountPointBase = model.Find(path);

		mp = Setup.customMountPoints[Setup.mountNameDict[Type]].Value;
		sp = Setup.customSaddlePos[Setup.mountNameDict[Type]].Value;
		ss = Setup.customSaddleScale[Setup.mountNameDict[Type]].Value;
		sr = Setup.customSaddleRot[Setup.mountNameDict[Type]].Value;

		if (mountPointBase == null) {
			if (path != "") {
				mountPoint.transform.parent = model;
				// Each segment is tested on its own, extending pathNow while model.Find succeeds.
				// For "Hips/Spine/Neck" with Neck missing, the error says 'Hips/Spine' works and
				// Neck cannot be found.
				string pathNow = "";
				string[] folders = path.Split('/');
				foreach (string folder in folders) {
					if (!pathNow.Equals(""))
						pathNow += "/";
					if (model.Find(pathNow + folder) != null) {
						pathNow += folder;
						continue;
					}
					string errorString = Type + " Mount Path '" + path + "' is not correct. ";
					if (pathNow != "") errorString += "'" + pathNow + "' appears to work. ";
					errorString += folder + " cannot be found in " + Type + " body. " + Type + " will not be rideable.";
					tame.m_saddleItem = null;
					logger.LogError(errorString);
					return;
				}
				// Reached only when every prefix resolves even though the full-path Find failed.
				logger.LogError("Unknown error in setting up saddle and riding for " + Type + ", it will not be rideable");
				tame.m_saddleItem = null;
				return;
			}


			// With no path configured, each likely name is tried in priority order. Its first
			// case-insensitive exact match becomes the base if none is set yet, and otherwise goes
			// into altPaths.
			Transform[] transforms = model.GetComponentsInChildren<Transform>();
			string[] likelyPaths = new string[]{"spine1","tail2","spine","head"};
			List<string> altPaths = new();
			foreach (string likelyPath in likelyPaths) {
				 foreach (Transform t in transforms) {
					if (t.name.ToLowerInvariant() == likelyPath) {
						if (mountPointBase == null) {
							mountPointBase = t;
							path = GetPath(t);
						}
						else {
							altPaths.Add(GetPath(t));
						}
						break;
					}
				 }
			}
			// Prefix and suffix matching is used only when no exact name matched.
			if (mountPointBase == null) {
				 foreach (string likelyPath in likelyPaths) {
					 foreach (Transform t in transforms) {
						 if (t.name.ToLowerInvariant().StartsWith(likelyPath) || t.name.ToLowerInvariant().EndsWith(likelyPath)) {
							 if (mountPointBase == null) {
								 mountPointBase = t;
								 path = GetPath(t);
							 }
							 else {
								 altPaths.Add(GetPath(t));
							 }
							 break;
						 }
					 }
				 }
			}
			if (mountPointBase == null) {
				logger.LogError("Could not find potential Mount Path for " + Type + ". " + Type + " will not be rideable");
				tame.m_saddleItem = null;
				return;
			}
			string altPathsString = "";
			if (altPaths.Count > 0) {
				altPathsString = "\nPossible Alternatives:";
				foreach (string p in altPaths) {
					altPathsString += "\n" + p;
				}
			}

			// The discovered path is saved to config, so later spawns use it directly.
			Setup.customTightMountPaths[Setup.mountNameDict[Type]].Value = path;
			logger.LogMessage("Found potential Mount Path for " + Type + ": " + path + altPathsString);
		}


		mountPoint.transform.parent = model;
		mountPoint.transform.rotation *= Quaternion.Euler(sr);
		// The tier 0 saddle prefab is used, whatever tier is configured.
		saddle = Instantiate(Setup.tieredSaddlePrefabs[0], model);
		saddle.transform.rotation *= Quaternion.Euler(sr);
		saddle.GetComponent<Sadle>().m_maxStamina = Setup.customStamina[Setup.mountNameDict[Type]].Value;
		flyStaminaDrain = Setup.customMountFlyStamina[Setup.mountNameDict[Type]].Value;

		MonsterAI ai = humanoid.GetBaseAI() as MonsterAI;
		if (ai != null && ai.m_avoidLand)
			saddle.GetComponent<Sadle>().m_swimStaminaDrain = 0f;
			
		// Flying is enabled by a positive fly stamina drain or by the creature already flying.
		if (flyStaminaDrain > 0 || humanoid.IsFlying()){
			canfly = true;
		}
		Sadle sadle = saddle.GetComponent<Sadle>();
		sadle.m_hoverText = Type + " Saddle";
		sadle.m_attachPoint = mountPoint.transform;
		// The saddle stays hidden until SetSaddle reports that one is attached.
		saddle.SetActive(false);
		tame.m_saddle = sadle;
		sadle.transform.localPosition = sp;
		sadle.transform.localScale = Vector3.Scale(ss, Setup.legacyScale);

		if (Setup.adjustCustom.Value) {
			anim = humanoid.gameObject.GetComponentInChildren<Animator>();
			if (anim != null)
				anim.enabled = false;
		}

		if (sr != Vector3.zero)
			sadle.GetComponentInChildren<Transform>().localRotation = Quaternion.Euler(sr);

		// The legacy offset is applied along the saddle's own rotation.
		sadle.transform.position += sadle.transform.rotation * Setup.legacyOffset;

		mp += Setup.MountPointAdjustment.Value;
		mountPoint.transform.localPosition = mp;

		if (tame.m_saddle != null) {
			tame.m_nview.Register("AddSaddle", new Action<long>(tame.RPC_AddSaddle));
			tame.m_nview.Register("SetSaddle", new Action<long, bool>(tame.RPC_SetSaddle));
			// Registering these RPCs lets saddle add and set calls reach this Tameable. The
			// visible saddle is then synced with the saved state.
			tame.SetSaddle(tame.HaveSaddle());
		}

		// Positions are set relative to the model before both objects are moved onto the bone, and
		// the parent setter keeps their world pose. Each is then flipped 180 degrees on every
		// axis.
		mountPoint.transform.parent = mountPointBase;
		mountPoint.transform.localRotation *= Quaternion.Euler(180f, 180f, 180f);
		saddle.transform.parent = mountPointBase;
		saddle.transform.localRotation *= Quaternion.Euler(180f, 180f, 180f);

		// This world-space offset is taken only after both objects sit on the bone.
		SaddleToMountPoint = mountPoint.transform.position - saddle.transform.position;

		// The entry is built from the final local transforms. Its rotation has rotationAdjust
		// removed, and its scale is the configured scale times legacyScale.
		if (!Setup.customMounts.ContainsKey(Type)) {
			Mount mount = new();
			int i = Setup.mountNameDict[Type];
			mount.PrefabName = Type;
			mount.mountPath = path;
			mount.stamina = Setup.customStamina[i].Value;
			mount.saddleTier = Setup.customMountSaddleTiers[i].Value;
			mount.mountPoint = mountPoint.transform.localPosition;
			mount.saddlePos = saddle.transform.localPosition;
			mount.saddleScale = Vector3.Scale(Setup.customSaddleScale[i].Value, Setup.legacyScale);
			mount.saddleRotation = saddle.transform.localEulerAngles - Setup.rotationAdjust;
			mount.flyingStamina = Setup.customMountFlyStamina[i].Value;
			Setup.customMounts.Add(Type, mount);
			if (!Setup.AddFullMountToYaml.Contains(Type))
				Setup.AddFullMountToYaml.Add(Type);
			replaceOldMount(Type);
			Setup.writeYML();
		}
    }

	/// <summary>
	/// Only the registered prefab is changed. Creatures already spawned keep their Mountable_L.
	/// </summary>
	private static void replaceOldMount(string prefName) {
		GameObject go = Jotunn.Managers.PrefabManager.Instance.GetPrefab(prefName);
		if (go.TryGetComponent<Mountable_L>(out Mountable_L oldMount)) {
			DestroyImmediate(oldMount);
		}
		if (!go.TryGetComponent<Mountable>(out Mountable mount)) {
			mount = go.AddComponent<Mountable>();
		}
		mount.Type = prefName;
	}
		

	/// <summary>
	/// The path runs from the child up to, but not including, the nearest ancestor named "Visual",
	/// which must exist. Visual/Armature/Hips/Spine1 gives "Armature/Hips/Spine1", the form
	/// model.Find accepts.
	/// </summary>
	private string GetPath(Transform child) {
		string backPath = child.name;
		Transform parent = child.parent;
		while (parent.name != "Visual") {
			backPath = parent.name + "/" + backPath;
			parent = parent.parent;
		}
		return backPath;
	}
}
