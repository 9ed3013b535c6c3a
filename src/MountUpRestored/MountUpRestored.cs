/*
 * Harmony patches that change how creatures are ridden. The Player.Update prefix runs a live edit
 * mode: a configured key cycles AdjustMode, and the arrow and PageUp/PageDown keys move or rotate
 * the saddle transform or its attach point. The edits are copied into Setup.customMounts entries,
 * and a save key writes the YML. Other patches reset mount points when level visuals are set up
 * and when the scene shuts down, carry a ridden creature through portals, let a player mount
 * another player, and change stamina, drowning, jump, attack, flight and slide angles. They also
 * rewrite the IL of Sadle.UpdateRiding and Tameable.SetSaddle. Static fields hold the edit mode
 * and the keybind panel between frames.
 */
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn;
using BepInEx.Bootstrap;
using UnityEngine.UI;
using System.Reflection.Emit;
using System.Collections;
using Debug = UnityEngine.Debug;
using HarmonyLib;

namespace MountUp
{
    /// <summary>
    /// Every member is static, so the edit mode, the panel references and the cached strings
    /// persist across frames and across the player instances that run the Update prefix.
    /// </summary>
    public class MountUp
    {
        /// <summary>
        /// These strings stay empty until SetCommandsStrings fills them. PlayerUpdate_Patch tests
        /// CommandStringPos against "" to decide whether to build them, and displayKeybinds cuts
        /// each one at its first newline.
        /// </summary>
        public static string CommandStringPos = "";
        public static string CommandStringRot = "";
        public static string keyString = "";
        /// <summary>
        /// Runs after LevelEffects.Start and re-applies the mount point when the object enabled for
        /// the base level carries a Mountable.
        /// </summary>
        [HarmonyPatch(typeof(LevelEffects), nameof(LevelEffects.Start))]
        [HarmonyPostfix]
        static void LevelEffectsStart_Patch(LevelEffects __instance)
        {
            if (__instance.m_baseEnableObject)
            {
                var mountable = __instance.m_baseEnableObject.GetComponent<Mountable>();
                if (mountable)
                {
                    mountable.ResetMountPoint();

                }
            }
        }
        /// <summary>
        /// Runs after the scene shuts down and clears all mount state kept by Setup.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Shutdown")]
        [HarmonyPostfix]
        static void ZNetSceneShutdown_Patch()
        {

            Debug.Log("Reseting Mounts");
            Setup.ResetAllMounts();
        }
        /// <summary>
        /// Runs after the level visualization is applied and re-applies the mount point on the
        /// character's Mountable, if it has one.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(LevelEffects), nameof(LevelEffects.SetupLevelVisualization))]
        static void LevelEffectsSetupLevelVisualization_Patch(LevelEffects __instance)
        {
            if (__instance.m_character)
            {
                Mountable component;
                if (__instance.m_character.gameObject.TryGetComponent<Mountable>(out component))
                {
                    component.ResetMountPoint();
                }
            }
        }
        /// <summary>
        /// These fields stay null until displayKeybinds first builds the panel. After that,
        /// PlayerUpdate_Patch writes the mode texts straight into them.
        /// </summary>
        public static GameObject keyDisplayPanel;
        public static Text EditModeTitle;
        public static Text commandDisplay;
        public static Text keyDisplay;

        /// <summary>
        /// Builds the panel once and only toggles it on later calls. If GUIManager or its front
        /// canvas is missing, it logs an error and returns with keyDisplayPanel still null, so the
        /// next call tries again. The first texts are the first line of each string, which matches
        /// None mode.
        /// </summary>
        private static void displayKeybinds(bool active)
        {
            if (!keyDisplayPanel)
            {

                if (GUIManager.Instance == null)
                {
                    Debug.LogError("GUIManager instance is null");
                    return;
                }

                if (!GUIManager.CustomGUIFront)
                {
                    Debug.LogError("GUIManager CustomGUI is null");
                    return;
                }

                // The strings must exist before the Substring calls below, because each one needs
                // a newline to cut at.
                SetCommandsStrings();
                keyDisplayPanel = GUIManager.Instance.CreateWoodpanel(
                    parent: GUIManager.CustomGUIFront.transform,
                    anchorMin: new Vector2(0.5f, 1f),
                    anchorMax: new Vector2(0.5f, 1f),
                    position: new Vector2(0, -300),
                    width: 400,
                    height: 500,
                    draggable: false);
                // Hides the wood background so that only the outlined text columns show.
                keyDisplayPanel.GetComponent<Image>().enabled = false;
                // Create text elements
                var keyText = GUIManager.Instance.CreateText(
                    text: keyString.Substring(0,keyString.IndexOf('\n')),
                    parent: keyDisplayPanel.transform,
                    anchorMin: new Vector2(0.5f, 1f),
                    anchorMax: new Vector2(0.5f, 1f),
                    position: new Vector2(187, -265),
                    font: GUIManager.Instance.AveriaSerifBold,
                    fontSize: 20,
                    color: GUIManager.Instance.ValheimOrange,
                    outline: true,
                    outlineColor: Color.black,
                    width: 300,
                    height: 500,
                    addContentSizeFitter: false
                );
                keyDisplay = keyText.GetComponent<Text>();

                // The command labels at x -45 and the key names at x 187 make two columns. These
                // columns line up row by row because both strings have the same number of lines.
                var commandText = GUIManager.Instance.CreateText(
                    text: CommandStringPos.Substring(0, CommandStringPos.IndexOf('\n')),
                    parent: keyDisplayPanel.transform,
                    anchorMin: new Vector2(0.5f, 1f),
                    anchorMax: new Vector2(0.5f, 1f),
                    position: new Vector2(-45, -265),
                    font: GUIManager.Instance.AveriaSerifBold,
                    fontSize: 20,
                    color: Color.white,
                    outline: true,
                    outlineColor: Color.black,
                    width: 300,
                    height: 500,
                    addContentSizeFitter: false
                );
                commandDisplay = commandText.GetComponent<Text>();
                // Right alignment puts each label against the key column. The trailing spaces in
                // the labels leave a gap before the keys.
                commandDisplay.alignment = TextAnchor.MiddleRight;

                var TitleText = GUIManager.Instance.CreateText(
                    text: "Not Editing",
                    parent: keyDisplayPanel.transform,
                    anchorMin: new Vector2(0.5f, 1f),
                    anchorMax: new Vector2(0.5f, 1f),
                    position: new Vector2(50, 5),
                    font: GUIManager.Instance.AveriaSerifBold,
                    fontSize: 27,
                    color: Color.red,
                    outline: true,
                    outlineColor: Color.black,
                    width: 400,
                    height: 40,
                    addContentSizeFitter: false
                );
                EditModeTitle = TitleText.GetComponent<Text>();
                EditModeTitle.alignment = TextAnchor.LowerCenter;

            }
            
            keyDisplayPanel.SetActive(active);
        }
        /// <summary>
        /// Builds one line per row of CommandStringPos, in the same order. The extra leading
        /// newline before the R-Ctrl line gives a blank row beside the " Finer Adjustment:"
        /// heading. For example, the modifiers LeftShift and main key F give "LeftShift+F", which
        /// is shown as "L-Shift+F". With no modifiers the Join is empty, so the line starts with
        /// "+".
        /// </summary>
        public static string getKeybingsString()
        {
            string message = "";
            //explaining adjust
            message += string.Join("+",Setup.adjustCustomModeSwitch.Value.Modifiers)
                + "+" + Setup.adjustCustomModeSwitch.Value.MainKey.ToString() + "\n";
            //[Move Right]
            message += KeyCode.LeftArrow.ToString() + "/" + KeyCode.RightArrow.ToString() + "\n";
            //[Move Forward]
            message += KeyCode.UpArrow.ToString() + "/" + KeyCode.DownArrow.ToString() + "\n";
            //[Move Up]
            message += KeyCode.PageUp.ToString() + "/" + KeyCode.PageDown.ToString() + "\n";
            //[save]
            message += KeyCode.LeftControl.ToString() + "+" + KeyCode.S.ToString() + "\n";
            //[0.5x]
            message += "\n" + KeyCode.RightControl.ToString() + "\n";
            //[0.1x]
            message += KeyCode.RightShift.ToString() + "\n";
            //[0.05x]
            message += KeyCode.RightAlt.ToString() + "\n";
            

            return SimplifyKeys(message);
        }
        /// <summary>
        /// Shortens the key names for display. The replacements run in order, so "LeftControl"
        /// becomes "L-Control" and then "L-Ctrl", and "RightAlt" becomes "R-Alt".
        /// </summary>
        public static string SimplifyKeys(string keyString)
        {
            return keyString.Replace("Left", "L-").Replace("Right", "R-").Replace("Control","Ctrl").Replace("BackQuote","` (BackQuote)");
        }
        /// <summary>
        /// CommandStringRot copies CommandStringPos after the first line only. Both strings
        /// therefore share the "Cycle Edit Mode" row and the trailing fine-adjust rows, and differ
        /// only in the three movement rows. The method also rebuilds keyString so the key column
        /// stays in step.
        /// </summary>
        public static void SetCommandsStrings()
        {
            CommandStringPos = "";
            CommandStringRot = "";

            //explaining adjust
            CommandStringPos += "Cycle Edit Mode                 \n";
            CommandStringRot = CommandStringPos;

            CommandStringRot += "Tilt Left/Right                 \nRotate Forward/Back                 \nSpin Left/Right                 \n";
            CommandStringPos += "Move Left/Right                 \nMove Forward/Back                 \nMove Up/Down                 \n";
            string messyBit = "Save to YML                 \n Finer Adjustment:\n0.5x (hold)                 \n0.1x (hold)                 \n0.05x (hold)                 \n";
            CommandStringPos += messyBit;
            CommandStringRot += messyBit;

            keyString = getKeybingsString();
        }
        public static float dampingPercent = 0.9f;
        public static float AdjustSpeed = 0.9f;
        public static Vector3 sumOffset = Vector3.zero;
        public static int countOffset = 0;
        public static Vector3 avgOffset = Vector3.zero;
        public static Vector3 lastPos = Vector3.zero;
        public static Vector3 speedMulti = Vector3.one;
        public static float max_dist = 2;
        public static float lossyfactor = 0.25f;
        /// <summary>
        /// The order of the values is the cycle order, because the mode switch adds 1 modulo the
        /// value count: None, then Saddle, Mount, Rotation and back to None. Inserting a value
        /// changes that cycle.
        /// </summary>
        public enum AdjustMode
        {
            None,
            Saddle,
            Mount,
            Rotation
        }

        /// <summary>
        /// Holds the current edit mode between frames. It is changed only by the mode-switch key.
        /// </summary>
        public static AdjustMode adjustMode = AdjustMode.None;

        /// <summary>
        /// Runs before every Player.Update. If editing is disabled in the config, it hides the
        /// panel. Otherwise it handles the mode key, then requires a Sadle whose creature has a
        /// Mountable. It picks the transform to edit, applies one step per key press, and undoes a
        /// move that takes the saddle and mount point too far apart. It then records the result in
        /// the creature's Mount entry and writes the YML when the save key is pressed.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        [HarmonyPrefix]
        static void PlayerUpdate_Patch(Player __instance)
        {
            if (!Setup.adjustCustom.Value)
            {
                displayKeybinds(false);
                return;
            }

            var change=false;
            var angleChange = false;
            if (ZInput.instance!=null && Setup.adjustCustomModeSwitch.Value.IsDown())
            {
                // Example: Rotation is 3, and (3 + 1) % 4 = 0, which gives None.
                adjustMode = (AdjustMode)(((int)adjustMode + 1) % Enum.GetValues(typeof(AdjustMode)).Length);
                string message = "";
                if (CommandStringPos == "")
                    SetCommandsStrings();
                switch (adjustMode)
                {
                    case AdjustMode.None:
                        message = "Adjust Mode: None";
                        EditModeTitle.text = "Not Editing";
                        commandDisplay.text = CommandStringPos.Substring(0, CommandStringPos.IndexOf('\n'));
                        keyDisplay.text = keyString.Substring(0, keyString.IndexOf('\n'));
                        break;
                    case AdjustMode.Saddle:
                        message = "Adjust Mode: Saddle Position";
                        EditModeTitle.text = "Adjust Mode: Saddle Position";
                        commandDisplay.text = CommandStringPos;
                        keyDisplay.text = keyString;
                        // Setting change forces the position branch below to run this frame. It
                        // logs the current value even though the difference is zero.
                        change = true;
                        break;
                    case AdjustMode.Mount:
                        message = "Adjust Mode: Player Mount Position";
                        EditModeTitle.text = "Adjust Mode: Player Mount Position";
                        commandDisplay.text = CommandStringPos;
                        keyDisplay.text = keyString;
                        change = true;
                        break;
                    case AdjustMode.Rotation:
                        message = "Adjust Mode: Saddle Rotation";
                        EditModeTitle.text = "Adjust Mode: Rotation";
                        commandDisplay.text = CommandStringRot;
                        keyDisplay.text = keyString;
                        // Setting angleChange does the same for the rotation branch, so the
                        // current rotation is logged and stored when Rotation mode is entered.
                        angleChange = true;
                        break;
                    default:
                        message = "Adjust Mode: Unknown (error)";
                        EditModeTitle.text = "Error: Not Editing";
                        break;
                }
                __instance.Message(MessageHud.MessageType.TopLeft, message);

            }
            // This is null when the player is not riding a saddle, and the panel is then hidden.
            Sadle sadle = __instance.GetDoodadController() as Sadle;
            if (sadle == null)
            {
                displayKeybinds(false);
                return;
            }
            var mount = sadle.GetCharacter().gameObject.GetComponent<Mountable>();
            if (!mount)// mountpoint not set for that mount/animal
            {
                if (sadle.GetCharacter().gameObject.GetComponent<Mountable_L>())
                    __instance.Message(MessageHud.MessageType.TopLeft, "Please reload this creature to Modify Mounting");
                displayKeybinds(false);
                return;
            }
            displayKeybinds(true);
            Transform MAIN_adjust_this = null;
            Transform seconday_to_sync = null;
            // Saddle and Rotation edit the saddle transform and keep the attach point as the
            // partner. Mount swaps the two. None leaves nothing to edit and returns at the null
            // check below.
            switch (adjustMode)
            {
                case AdjustMode.None:
                    MAIN_adjust_this = null;
                    mount.setAnimation(true);
                    break;
                case AdjustMode.Saddle:
                    MAIN_adjust_this = sadle.transform;
                    seconday_to_sync = sadle.m_attachPoint;
                    mount.setAnimation(false);
                    break;
                case AdjustMode.Rotation:
                    MAIN_adjust_this = sadle.transform;
                    seconday_to_sync = sadle.m_attachPoint;
                    mount.setAnimation(false);
                    break;
                case AdjustMode.Mount:
                    MAIN_adjust_this = sadle.m_attachPoint;
                    seconday_to_sync = sadle.transform;
                    mount.setAnimation(false);
                    break;
                default:
                    mount.setAnimation(false);
                    break;
            }
            if (MAIN_adjust_this == null)
                return;


            // The multipliers compound. Holding R-Ctrl and R-Shift gives 1 × 0.5 × 0.1 = 0.05, and
            // holding all three gives 0.0025.
            float step = 1;
            if (Input.GetKey(KeyCode.RightControl))
                step *= 0.5f;
            if (Input.GetKey(KeyCode.RightShift))
                step *= 0.10f;
            if (Input.GetKey(KeyCode.RightAlt))
                step *= 0.05f;

            // The values before the edit are kept so that a move can be undone and the change
            // between them measured.
            var current = MAIN_adjust_this.localPosition;
            var currentAngles = MAIN_adjust_this.localEulerAngles;

            if (adjustMode != AdjustMode.Rotation)
            {
                // Each press moves the transform one step along its own local axis, by rotating
                // the local direction into world space. GetKeyDown means that holding a key moves
                // it only once.
                if (Input.GetKeyDown(KeyCode.RightArrow))
                    MAIN_adjust_this.position += MAIN_adjust_this.rotation * (step * Vector3.right);
                if (Input.GetKeyDown(KeyCode.LeftArrow))
                    MAIN_adjust_this.position -= MAIN_adjust_this.rotation * (step * Vector3.right);
                if (Input.GetKeyDown(KeyCode.UpArrow))
                    MAIN_adjust_this.position += MAIN_adjust_this.rotation * (step * Vector3.forward);
                if (Input.GetKeyDown(KeyCode.DownArrow))
                    MAIN_adjust_this.position -= MAIN_adjust_this.rotation * (step * Vector3.forward);
                if (Input.GetKeyDown(KeyCode.PageUp))
                    MAIN_adjust_this.position += MAIN_adjust_this.rotation * (step * Vector3.up);
                if (Input.GetKeyDown(KeyCode.PageDown))
                    MAIN_adjust_this.position -= MAIN_adjust_this.rotation * (step * Vector3.up);
            }
            else
            {
                // Rotation steps are in degrees. The base step is 20°, and holding R-Shift gives
                // 2°.
                step*=20;
                // The partner is rotated by the same step only when a key was pressed, so the two
                // transforms keep their relative orientation.
                if (rotateTransform(MAIN_adjust_this, step))
                    if (seconday_to_sync != null)
                        rotateTransform(seconday_to_sync, step);
            }
            // The partner is set in every mode that reaches this point. If the edited transform
            // ends up more than 2.5 units from its partner, only its local position is restored;
            // the rotation is not undone.
            if (Vector3.Distance(MAIN_adjust_this.position, seconday_to_sync.position) > 2.5f)
            {
                __instance.Message(MessageHud.MessageType.Center,"Saddle and Mount Point Must Stay closer,\n or player will dismount");
                MAIN_adjust_this.localPosition = current;
            }

            // Example: "Boar(Clone)" becomes "Boar". This name is the key into Setup.customMounts
            // and the save list.
            var mountName = sadle.GetCharacter().name.Replace("(Clone)", "");
            if (MAIN_adjust_this.localPosition != current || change)
            {
                // The stored mountPoint or saddlePos is shifted by the local-space change. The log
                // line, by contrast, prints the absolute local position.
                var difference = MAIN_adjust_this.localPosition - current;
                if (Setup.customMounts.TryGetValue(mountName, out Mount m))
                {
                    string mode = mountName+" Saddle Position = ";
                    if (adjustMode == AdjustMode.Mount)
                        mode = mountName+" Mount Point = ";
                    string value = Setup.StringVec(MAIN_adjust_this.localPosition);
                    Debug.Log(mode + value);
                }
                if (adjustMode == AdjustMode.Mount)
                    m.mountPoint += difference;
                else if(adjustMode == AdjustMode.Saddle)
                    m.saddlePos += difference;
            }
            else
            if (MAIN_adjust_this.localEulerAngles != currentAngles || angleChange)
            {
                
                if (Setup.customMounts.TryGetValue(mountName, out Mount m))
                {
                    string mode = "Saddle Rotation = ";
                    string value = Setup.StringVec(MAIN_adjust_this.localEulerAngles - Setup.rotationAdjust);
                    Debug.Log(mode + value);
                }
                    // The stored rotation is the local Euler angles minus Setup.rotationAdjust,
                    // which is the same value as the one logged.
                    m.saddleRotation = MAIN_adjust_this.localEulerAngles - Setup.rotationAdjust;
            }
            // The Contains check keeps each name in AddFullMountToYaml only once. writeYML then
            // runs on every press.
            if (Setup.saveMountKeys.IsDown()) 
            {
                __instance.Message(MessageHud.MessageType.Center, "Saving " + mountName + " to MountUp YML");
                if(!Setup.AddFullMountToYaml.Contains(mountName))
                    Setup.AddFullMountToYaml.Add(mountName);
                Setup.writeYML();
            } 

        }
        /// <summary>
        /// Right and Left arrows roll about the local forward axis ("Tilt"). Up and Down pitch
        /// about the local right axis ("Rotate Forward/Back"). PageUp and PageDown turn about the
        /// local up axis ("Spin"). The method returns true if any of these keys was pressed, even
        /// if opposite keys cancel out.
        /// </summary>
        private static bool rotateTransform(Transform transform, float step)
        {
            var wasChanged=false;
            if (Input.GetKeyDown(KeyCode.RightArrow))
            {
                transform.Rotate(-step * Vector3.forward);
                wasChanged = true;
            }
            if (Input.GetKeyDown(KeyCode.LeftArrow))
            {
                transform.Rotate(step * Vector3.forward);
                wasChanged = true;
            }
            if (Input.GetKeyDown(KeyCode.UpArrow))
            {
                transform.Rotate(step * Vector3.right);
                wasChanged = true;
            }
            if (Input.GetKeyDown(KeyCode.DownArrow))
            {

                transform.Rotate(-step * Vector3.right);
                wasChanged = true;
            }
            if (Input.GetKeyDown(KeyCode.PageUp))
            {

                transform.Rotate(step * Vector3.up);
                wasChanged = true;
            }
            if (Input.GetKeyDown(KeyCode.PageDown))
            {
                transform.Rotate(-step * Vector3.up);
                wasChanged = true;
            }
            return wasChanged;
        }
        /// <summary>
        /// When a tamed, ridden creature enters a portal trigger, this finds the rider's character
        /// ZDO by matching its UserID against the saddle's user. It teleports that player only when
        /// the player is the local one, so each client moves just its own rider.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(TeleportWorldTrigger), nameof(TeleportWorldTrigger.OnTriggerEnter))]
        static void TeleportWorldTriggerOnTriggerEnter_Patch(TeleportWorldTrigger __instance, Collider colliderIn)
        {
            if (!Setup.teleportMounts.Value) return;

            Tameable tame = colliderIn.GetComponent<Tameable>();

            if (tame != null && tame.m_character.IsTamed())
            {
                if (tame.HaveRider())
                {
                    long User = tame.m_saddle.GetUser();

                    if (tame.m_saddle.HaveValidUser())
                    {
                        ZDO userZDO = null;
                        // The loop does not break, so if several ZDOs match, the last one wins.
                        foreach (ZDO zDO in ZNet.instance.GetAllCharacterZDOS())
                        {
                            if (zDO.m_uid.UserID == User)
                            {
                                userZDO = zDO;
                            }
                        }
                        if (userZDO == null)
                        {
                            return;
                        }
                        GameObject playerObj = ZNetScene.instance.FindInstance(userZDO).gameObject;
                        if (playerObj == null) return;
                        Player player = playerObj.GetComponent<Player>();
                        if (player == null) return;
                        if (Player.m_localPlayer == player) __instance.m_teleportWorld.Teleport(player);
                    }
                }
            }
        }

        /// <summary>
        /// After a teleport, the ridden saddle's speed is set to Stop.
        /// </summary>
        [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport))]
        [HarmonyPostfix]
        static void TeleportWorldTeleport_Patch(Player player)
        {
            if (Setup.teleportMounts.Value)
            {
                Sadle sadle = player.GetDoodadController() as Sadle;
                if (sadle != null) sadle.m_speed = Sadle.Speed.Stop;
            }
        }

        /// <summary>
        /// Once the player has been teleporting for more than 2 seconds, this places the ridden
        /// creature at the player's teleport target position and rotation, zeroes its velocity and
        /// stops the saddle.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateTeleport))]
        [HarmonyPostfix]
        static void PlayerUpdateTeleport_Patch(ref bool ___m_teleporting, ref float ___m_teleportTimer, ref Vector3 ___m_teleportTargetPos, ref Quaternion ___m_teleportTargetRot, Player __instance)
        {
            if (Setup.teleportMounts.Value && ___m_teleporting && ___m_teleportTimer > 2f)
            {
                Sadle sadle = __instance.m_doodadController as Sadle;
                if (sadle != null)
                {
                    sadle.GetCharacter().transform.position = __instance.m_teleportTargetPos;
                    sadle.GetCharacter().transform.rotation = __instance.m_teleportTargetRot;
                    sadle.GetCharacter().m_body.velocity = Vector3.zero;
                    sadle.m_speed = Sadle.Speed.Stop;
                }
            }
        }

        /// <summary>
        /// Alt-interacting with another player, when the config allows it, seats the interacting
        /// player on a new "MountPoint" child of the target's visual with the attach_chair
        /// animation.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.Interact), new Type[] { typeof(GameObject), typeof(bool), typeof(bool) })]
        [HarmonyPostfix]
        static void PlayerInteract_Patch(GameObject go, bool hold, bool alt, ref float ___m_lastHoverInteractTime, Player __instance)
        {
            var target = go.GetComponentInParent<Player>();
            if (target != null && Setup.canMountPlayer.Value && alt)
            {
                ___m_lastHoverInteractTime = Time.time;
                GameObject gameObject = target.GetVisual();
                //remove old mounpoint
                if (gameObject.transform.GetChild(gameObject.transform.childCount - 1).gameObject.name.Equals("MountPoint"))
                {
                    var oldPoint = gameObject.transform.GetChild(gameObject.transform.childCount - 1);
                    // Destroy takes effect at the end of the frame. Unparenting first removes the
                    // old point from the hierarchy at once, before the new one is added.
                    oldPoint.parent = null;
                    UnityEngine.Object.Destroy(oldPoint.gameObject);
                }

                var newMount = new GameObject("MountPoint");
                newMount.transform.parent = gameObject.transform;
                Vector3 mountPoint = new Vector3(0f, 0.6997871f, -0.2250879f);
                var rot = gameObject.transform.rotation;
                newMount.transform.rotation = rot;
                // The new point copies the visual's rotation and sits at a fixed offset in the
                // visual's local space.
                newMount.transform.localPosition = mountPoint;

                __instance.AttachStart(newMount.transform, gameObject,
                    false,
                    false,
                    false,
                    "attach_chair",
                    new Vector3(),                            
                    null
                );
            }
        }
        /// <summary>
        /// The UpdateRiding transpiler inserts a call to this method as an extra condition.
        /// </summary>
        public static bool HasSwimDrain(float swimDrain)
        {
            return swimDrain > 0;
        }
        /// <summary>
        /// Returning false skips the original method. Drowning logic therefore runs only for
        /// saddles whose swim stamina drain is above zero.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.UpdateDrown))]
        static bool SadleUpdateDrown_Patch(Sadle __instance)
        {
            if (__instance.m_swimStaminaDrain > 0)
                return true;
            return false;
        }
        /// <summary>
        /// This prefix always lets the original method run afterwards. While a valid rider is on a
        /// flying creature with a Mountable, stamina drains at the Mountable's fly rate. For
        /// example, 10 stamina with a drain of 5/s and a dt of 0.02 leaves 9.9. Below zero the
        /// creature lands and stamina is set to 0. Swimming regeneration follows.
        /// </summary>
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.UpdateStamina))]
        [HarmonyPrefix]
        static void SadleUpdateStamina_Patch(Sadle __instance, float dt)
        {
            Character character = __instance.m_character;
            if (!character)
            {
                return;
            }
            Mountable mountable = character.GetComponent<Mountable>();
            float stamina = __instance.GetStamina();
            if (mountable != null && __instance.HaveValidUser() && character.m_flying)
            {
                float flyStamina = stamina - dt * mountable.getFlyStaminaDrain();
                if (flyStamina < 0f)
                {
                    character.Land();
                    flyStamina = 0f;
                }

                __instance.SetStamina(flyStamina);
            }
            // Regeneration happens only when the regen timer has run out, the creature is not
            // attacking, it is swimming, and its swim drain is zero or less.
            if ((__instance.m_staminaRegenTimer > 0f) || character.InAttack() || !character.IsSwimming() || __instance.m_swimStaminaDrain > 0)
            {
                return;
            }
            float maxStamina = __instance.GetMaxStamina();
            if (stamina == maxStamina)
            {
                return;
            }
            float regen = __instance.m_tambable.IsHungry() ? __instance.m_staminaRegenHungry : __instance.m_staminaRegen;
            // The rate grows with the missing share of stamina. With regen 2 and 50 of 100
            // stamina, the rate is 2 + 0.5 × 2 = 3 per second, and the result is clamped to the
            // maximum.
            float regenRate = regen + (1f - stamina / maxStamina) * regen;
            stamina += regenRate * dt;
            if (stamina > maxStamina)
            {
                stamina = maxStamina;
            }
            __instance.SetStamina(stamina);
        }

        /// <summary>
        /// While the player is riding, the rider's inputs are redirected to the mount. Jump becomes
        /// a takeoff or jump, attack inputs equip an item from the mount's inventory and start its
        /// attack, and while flying, jump or crouch push the mount up or down.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        [HarmonyPrefix]
        static void PrefixSetControls(Player __instance, ref bool jump, ref bool crouch, ref bool attack, ref bool secondaryAttack, ref bool block)
        {
            if (!__instance.IsRiding())
            {
                return;
            }
            Sadle sadle = (Sadle)__instance.m_doodadController;
            if (sadle == null)
            {
                return;
            }
            var customMount = sadle.m_character.GetComponent<Mountable>();
            if (jump)
            {

                if (customMount)
                {
                    if (customMount.canfly && !sadle.m_monsterAI.m_character.m_flying)
                    {
                        // If TakeOff throws, the flying flag is set directly instead.
                        try { sadle.m_monsterAI.m_character.TakeOff(); }
                        catch { sadle.m_monsterAI.m_character.m_flying = true; }
                    }
                    else
                    {
                        try { sadle.m_monsterAI.m_character.Jump(false); }
                        catch { Debug.Log("Jump Effects failed, most likley an effect is null"); }

                    }
                }
                else
                {
                    try { sadle.m_monsterAI.m_character.Jump(false); }
                    catch { Debug.Log("Jump Effects failed, most likley an effect is null"); }


                }

                // Clearing jump stops the original SetControls from also making the rider jump.
                jump = false;
            }

            var isFlying = sadle.m_monsterAI.m_character.IsFlying();
            if (Setup.canAttackMounted.Value)
            {
                if (attack || secondaryAttack || block)
                {
                    var character = sadle.m_character as Humanoid;
                    if (character&&character.m_inventory!=null)
                    {
                        if (character.m_inventory.m_inventory.Count>0)
                        {
                            int itemOrder = 0;
                            if (customMount)
                            {
                                if (!customMount.hasInitAttacks())
                                    customMount.setattacks(character);

                                // The index has two parts: secondary or block adds 1, and flying
                                // adds 2. A primary attack on the ground uses slot 0; a secondary
                                // attack while flying uses slot 3.
                                itemOrder = customMount.attackorder[(secondaryAttack || block ? 1 : 0) + (isFlying ? 2 : 0)];
                            }
                            else
                                itemOrder = (secondaryAttack || block) && character.m_inventory.m_inventory.Count > 1 ? 1 : 0;
                            character.EquipItem(character.m_inventory.m_inventory[itemOrder], false);
                        }
                            // StartAttack is called for any Humanoid mount that has an inventory,
                            // even when the list is empty.
                            character.StartAttack(null,false);
                    }
                // Attack and secondary attack are cleared so the rider does not attack too. Block
                // is passed through unchanged.
                attack = false;
                secondaryAttack = false;

                }
            }
            if (isFlying)
            {
                if (ZInput.GetButton("Jump") || ZInput.GetButtonDown("JoyJump"))
                {
                    // The force is scaled by mass, so the upward push gives the same acceleration
                    // to every mount.
                    sadle.m_monsterAI.m_character.m_body.AddForce(new Vector3(0, 200f, 0) * sadle.m_monsterAI.m_character.m_body.mass);
                }
                else if (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch"))
                {
                    Character chara = sadle.m_monsterAI.m_character;
                    chara.m_body.AddForce(new Vector3(0, -300, 0) * chara.m_body.mass);
                    // The creature lands as soon as GetSolidHeight reports a solid height below
                    // it.
                    if (chara.m_baseAI.GetSolidHeight(chara.transform.position, 0, 1f, out float height))
                    {
                        chara.Land();
                    }
                }
            }
        }
        /// <summary>
        /// Finds the first run of three consecutive instructions: ldfld, then callvirt, then the
        /// long-form brfalse. After that brfalse it inserts a load of m_swimStaminaDrain and a call
        /// to HasSwimDrain, then yields the same brfalse a second time so it jumps to the same
        /// target. The code after the original check therefore also needs a swim drain above zero.
        /// Any instruction that breaks the run resets the search. The executed flag limits the
        /// change to one site, and the short-form brfalse.s never matches.
        /// </summary>
        [HarmonyPatch(typeof(Sadle), nameof(Sadle.UpdateRiding))]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> SadleUpdateRiding_Transpile(IEnumerable<CodeInstruction> instructions)
        {
            bool foundLdfld = false;
            bool foundCall = false;
            bool executed = false;
            foreach (CodeInstruction instruction in instructions)
            {
                if (!executed && !foundLdfld && instruction.opcode == OpCodes.Ldfld)
                {
                    foundLdfld = true;
                    yield return instruction;
                }
                else if (!executed && foundLdfld && !foundCall && instruction.opcode == OpCodes.Callvirt)
                {
                    foundCall = true;
                    yield return instruction;
                }
                else if (!executed && foundLdfld && foundCall && instruction.opcode == OpCodes.Brfalse)
                {
                    executed = true;
                    yield return instruction;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return CodeInstruction.LoadField(typeof(Sadle), "m_swimStaminaDrain");
                    yield return CodeInstruction.Call(typeof(MountUp), nameof(HasSwimDrain));
                    yield return instruction;

                }
                else
                {
                    foundLdfld = false;
                    foundCall = false;
                    yield return instruction;
                }
            }
        }


        /// <summary>
        /// This always replaces the original result. Players get 38°, characters carrying a rider
        /// get 55°, and all other characters get 90°.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.GetSlideAngle))]
        static bool CharacterGetSlideAngle_Patch(Character __instance, ref float __result)
        {
            if (__instance.IsPlayer())
            {
                __result = 38f;
                return false;
            }
            else if (__instance.HaveRider())
            {
                __result = 55f;
                return false;
            }
            else
            {
                __result = 90f;
                return false;
            }
        }

        /// <summary>
        /// Harmony finds the method named Transpiler through the class-level attribute. The method
        /// drops every instruction before the first ldarg.0 and keeps everything from there on.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.SetSaddle))]
        public static class InterceptSetSaddle
        {
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var skipped = false;

                foreach (var instruction in instructions)
                {
                    if (instruction.opcode==OpCodes.Ldarg_0)
                    {
                        skipped = true;
                    }
                    if (skipped)
                    {
                        yield return instruction;
                    }
                }
            }
        }
    }
}
