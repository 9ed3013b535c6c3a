/*
 * Fits a saddle and rider attach point onto a tamed creature and keeps its flying and attack data.
 * Awake looks up the creature's Mount entry in Setup.customMounts by its name minus "(Clone)". It
 * finds a bone under the "Visual" child, from the configured mountPath or by searching common bone
 * names. It then clones the tiered saddle prefab, wires it into the Tameable and parents the
 * saddle and MountPoint under that bone. A path found by search is written back to the Mount, and
 * the YAML config is rewritten five seconds later. setattacks fills attackorder from the
 * inventory's damaging items, and reduceflyingStamina drains saddle stamina while flying.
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

public class Mountable : MonoBehaviour {
	/// <summary>
	/// Stamina drained per second of flight; Awake replaces it with mount.flyingStamina, and its
	/// sign helps decide canfly.
	/// </summary>
	private float flyStaminaDrain = 10;
	public bool canfly = false;

	private GameObject mountPoint;
	private UnityEngine.Transform mountPointBase;
	private GameObject saddle;
	private Animator anim;
	public string Type;
	public static BepInEx.Logging.ManualLogSource logger;

	/// <summary>
	/// Static initializers copy the Setup values once, when this class is first initialized.
	/// </summary>
	private static Vector3 rotationAdjust = Setup.rotationAdjust;
	private static Vector3 posDefault = Setup.posDefault;
	public Vector3 basePos;

	/// <summary>
	/// Inventory indices: slots 0 and 1 hold ground attacks, slots 2 and 3 flying attacks.
	/// </summary>
	public int[] attackorder = new int[4];
	private bool initAttacks = false;

    public void Awake()
    {
		if (logger == null) logger = Setup.logger;
		Tameable tame = GetComponent<Tameable>();
		if ((Type ?? "") == "") Type = tame.name.Replace("(Clone)","");
		Humanoid humanoid = base.gameObject.GetComponent<Humanoid>();
		UnityEngine.Transform model = humanoid.gameObject.transform.Find("Visual");
		mountPoint = new GameObject("MountPoint");
		mountPoint.transform.parent = model;
		mountPoint.transform.rotation = base.transform.rotation;

		Vector3 mp = posDefault;
		Vector3 sp = posDefault;
		Vector3 ss = Vector3.one;
		Vector3 sr = rotationAdjust;

		// Without a Mount entry, only the bare MountPoint exists and no saddle is set up.
		if (!Setup.customMounts.TryGetValue(Type, out Mount mount)) return;

		// Transform.Find separates levels with '/', so backslashes are converted and saved back to
		// the mount.
		string path = mount.mountPath ?? "";
		if (path.Contains("\\"))
		{
			logger.LogWarning(Type + " Mount Path should use '/' rather than '\\', trying to replace");
			path = path.Replace('\\', '/');
			mount.mountPath = path;
		}
		
		if (path != "") mountPointBase = model.Find(path);

		mp = mount.mountPoint;
		sp = mount.saddlePos;
		ss = mount.saddleScale;
		sr = mount.saddleRotation + rotationAdjust;

		// When the configured path fails, each segment is tried cumulatively to report the first
		// missing one. Nulling m_saddleItem makes the creature unrideable.
		if (mountPointBase == null) {
			if (path != "") {
				mountPoint.transform.parent = model;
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
				// Reached only when every segment resolved even though the full path did not.
				logger.LogError("Unknown error in setting up saddle and riding for " + Type + ", it will not be rideable");
				tame.m_saddleItem = null;
				return;
			}


			// Names are tried in priority order, and only the first exact, case-insensitive match
			// per name counts. The first hit becomes the base and later hits become listed
			// alternatives, except "armature". A "neck" match uses its parent. For example, with
			// Spine1 and Head present, Spine1 is chosen and Head is listed.
			Transform[] transforms = model.GetComponentsInChildren<Transform>();
			string[] likelyPaths = new string[]{"spine2","spine1","tail2","spine","neck","head","armature"};
			List<string> altPaths = new();
			foreach (string likelyPath in likelyPaths) {
				 foreach (Transform t in transforms) {
					if (t.name.ToLowerInvariant() == likelyPath) {
						Transform t2 = t;
						if (likelyPath == "neck") t2 = t2.parent;
						if (mountPointBase == null) {
							mountPointBase = t2;
							path = GetPath(t2);
						}
						else if (likelyPath != "armature") {
							altPaths.Add(GetPath(t2));
						}
						break;
					}
				 }
			}
			// Fallback pass on prefix or suffix, so a bone named "Bip_Spine" matches "spine".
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
			mount.mountPath = path;
			// A zero rotation counts as unset. MountPoint is still a child of the model, so
			// copying the bone's world rotation yields its model-relative angles. rotationAdjust
			// is subtracted so that sr comes out equal to those angles.
			if (mount.saddleRotation == Vector3.zero) {
				mountPoint.transform.rotation = mountPointBase.rotation;
				mount.saddleRotation = mountPoint.transform.localEulerAngles - Setup.rotationAdjust;
				sr = mount.saddleRotation + Setup.rotationAdjust;
			}
			logger.LogMessage("Found potential Mount Path for " + Type + ": " + path + altPathsString);
			Setup.AddFullMountToYaml.Add(mount.PrefabName);
			Invoke(nameof(UpdateConfig), 5);
		}


		// The parent setter keeps world placement, so local angles and position are set here in
		// model space and again after reparenting to the bone.
		mountPoint.transform.parent = model;
		saddle = Instantiate(Setup.tieredSaddlePrefabs[mount.saddleTier].transform.GetChild(0).gameObject, model);
		mountPoint.transform.localEulerAngles = sr;
		saddle.transform.localEulerAngles = sr;
		saddle.GetComponent<Sadle>().m_maxStamina = mount.stamina;
		flyStaminaDrain = mount.flyingStamina;
		MonsterAI ai = humanoid.GetBaseAI() as MonsterAI;

		if (ai != null && ai.m_avoidLand)
			saddle.GetComponent<Sadle>().m_swimStaminaDrain = 0f;
			
		// A flying creature with a negative drain gets 1. A non-flying one can fly only with a
		// positive drain, so 0 leaves canfly false.
		if (humanoid.IsFlying()){
			if (flyStaminaDrain < 0) flyStaminaDrain = 1;
			canfly = true;
		}
		else if (flyStaminaDrain > 0){
			canfly = true;
		}
		Sadle sadle = saddle.GetComponent<Sadle>();
		sadle.m_hoverText = Type + " Saddle";
		sadle.m_attachPoint = mountPoint.transform;
		saddle.SetActive(false);
		tame.m_saddle = sadle;
		sadle.transform.localPosition = sp;
		sadle.transform.localScale = ss;

		if (Setup.adjustCustom.Value) {
			anim = humanoid.gameObject.GetComponentInChildren<Animator>();
		}

		if (sr != rotationAdjust)
			sadle.GetComponentInChildren<Transform>().localEulerAngles = sr;

		// The global config offset is added before any placement uses mp.
		mp += Setup.MountPointAdjustment.Value;
		mountPoint.transform.localPosition = mp;

		if (tame.m_saddle != null) {
			// The RPC handlers are registered only once m_saddle is assigned.
			tame.m_nview.Register("AddSaddle", new Action<long>(tame.RPC_AddSaddle));
			tame.m_nview.Register("SetSaddle", new Action<long, bool>(tame.RPC_SetSaddle));
			tame.SetSaddle(tame.HaveSaddle());
		}

		mountPoint.transform.parent = mountPointBase;
		saddle.transform.parent = mountPointBase;
		mountPoint.transform.localEulerAngles = sr;
		saddle.transform.localEulerAngles = sr;
		mountPoint.transform.localPosition = mp;

		// Shifts the point along its own forward axis by lossyfactor times (lossy scale z − 1). At
		// scale 1 nothing moves, and at scale 2 it moves back by lossyfactor.
		mountPoint.transform.position -= mountPoint.transform.rotation * (MountUp.lossyfactor * (saddle.transform.lossyScale.z - 1) * Vector3.forward);

		sadle.transform.localPosition = sp;
    }

	/// <summary>
	/// Skips items with zero or less total damage. The first two ground items go lower damage into
	/// slot 0 and higher into slot 1, and each later item replaces slot 1 if it deals more. Damages
	/// 30, 10, 50 give slot 0 = item 1 and slot 1 = item 2. Flying items fill slots 2 and 3 the
	/// same way.
	/// </summary>
	public void setattacks(Humanoid humanoid) {
		if (humanoid.m_inventory != null)
		{
			List<ItemDrop.ItemData> attacks = humanoid.m_inventory.m_inventory;
			bool[] filled = new bool[] {false,false,false,false};
			for (int i = 0; i < attacks.Count; i++)
			{
				float damage = attacks[i].m_shared.m_damages.GetTotalDamage();
				if (damage <= 0) continue;
				if (attacks[i].m_shared.m_aiWhenFlying) {
					if (!filled[2])
					{
						attackorder[2] = i;
						filled[2] = true;
					}
					else
					{
						if (filled[3])
						{
							if (attacks[attackorder[3]].m_shared.m_damages.GetTotalDamage() < damage) attackorder[3] = i;
						}
						else
						{
							if (attacks[attackorder[2]].m_shared.m_damages.GetTotalDamage() > damage)
							{
								attackorder[3] = attackorder[2];
								attackorder[2] = i;
							}
							else
							{
								attackorder[3] = i;
							}
							filled[3] = true;
						}
					}
				}
				else
				{
					if (!filled[0])
					{
						attackorder[0] = i;
						filled[0] = true;
					}
					else
					{
						if (filled[1])
						{
							if (attacks[attackorder[1]].m_shared.m_damages.GetTotalDamage() < damage) attackorder[1] = i;
						}
						else
						{
							if (attacks[attackorder[0]].m_shared.m_damages.GetTotalDamage() > damage)
							{
								attackorder[1] = attackorder[0];
								attackorder[0] = i;
							}
							else
							{
								attackorder[1] = i;
							}
							filled[1] = true;
						}
					}
				}
			}
			// Empty slots borrow from filled ones: slot 3 copies slot 2, ground slots copy flying
			// ones, and slot 1 copies slot 0. With no damaging items, all slots keep their prior
			// values, which are zero on a new component.
			if (!filled[3]) attackorder[3] = attackorder[2];
			if (!filled[0] & filled[2])
			{
				attackorder[0] = attackorder[2];
				if (filled[3])
                {
					attackorder[1] = attackorder[3];
					filled[1] = true;
                }
			}
			if (!filled[1]) attackorder[1] = attackorder[0];
			initAttacks = true;
		}
		else Debug.LogWarning("Creature does not have attacks");
	}

	public bool hasInitAttacks() {
		return initAttacks;
	}

	public void setAnimation(bool isAnimating) {
		if (anim != null)
			anim.enabled = isAnimating;
	}

	public float getFlyStaminaDrain() {
		return flyStaminaDrain;
	}

	public GameObject getSaddle() {
		return saddle;
	}

	/// <summary>
	/// Applies only while Character.m_flying is set; the drain is scaled by dt.
	/// </summary>
	public void reduceflyingStamina(float dt)
	{
		Character character = base.gameObject.GetComponent<Character>();
		if (!character || !character.m_flying)
			return;
		float stamina = saddle.GetComponent<Sadle>().GetStamina();
		saddle.GetComponent<Sadle>().SetStamina(stamina - dt * flyStaminaDrain);
	}

	/// <summary>
	/// Applies the same forward shift as Awake again, so each call moves the point further.
	/// </summary>
	public void ResetMountPoint()
	{
		if (mountPoint == null) Debug.Log("mountPoint null");
		if (saddle == null) Debug.Log("saddle null");

		if (mountPoint)
		{
			mountPoint.transform.position -= mountPoint.transform.rotation * (MountUp.lossyfactor * (saddle.transform.lossyScale.z - 1) * Vector3.forward);
		}
		else logger.LogWarning("null prefab");
	}

	/// <summary>
	/// Builds a path relative to the "Visual" transform that model.Find accepts. The child must sit
	/// below a transform with that name, because the loop dereferences parent at every step.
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

	/// <summary>
	/// Called by name through Invoke, five seconds after Awake finds a mount path by search.
	/// </summary>
	private void UpdateConfig() {
		Setup.writeYML();
	}
}
