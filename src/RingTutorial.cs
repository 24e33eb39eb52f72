/*
 * Sets up the Lantern Ring walkthrough and keeps it safe while it plays. Register turns a Viking
 * body into a harmless guide prefab, and Dress writes its looks and gear into its ZDO. Spawned
 * arms the walkthrough for a local player who has not finished it. PutOn then calls Begin when a
 * ring is equipped at least six seconds after spawning, and Begin creates a RingTutorialRun host;
 * Finished clears that run and the shared state afterwards. While Bodies holds a guide or Active
 * is set, the Harmony hooks read Bodies, Active, Scared and Centre to keep the guide and the local
 * player unhurt, hide the guide's enemy bar, and make the monsters Sweep has calmed run from
 * Centre.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A walkthrough of the Lantern Ring, played when the ring is first worn, or any time
    /// through the command.
    /// </summary>
    [HarmonyPatch]
    internal static class RingTutorial
    {
        /// <summary>
        /// Begin looks this prefab up through PrefabHash to check that Register succeeded.
        /// </summary>
        internal const string PrefabName = "MP_RingBearer";
        internal const string SettingKey = "Ring tutorial";
        /// <summary>
        /// Key in the player's m_customData. Only the value "1" counts as done, but Spawned treats
        /// the mere presence of the key as finished too.
        /// </summary>
        internal const string DoneKey = "mp_lr_tutorial";
        /// <summary>
        /// Dress reads this ZDO key with -2 as its default, so a missing value means the body's
        /// looks and colour have not been written yet.
        /// </summary>
        internal const string ColourKey = "MP_RingBearerColour";
        /// <summary>
        /// Assigned to the guide body's m_group in Register.
        /// </summary>
        internal const string Group = "CysaRaRingBearer";

        internal const float Reach = 30f;

        /// <summary>
        /// Step indices 0 to 7. Step reports -1 and StepCount reports 0 when no run exists.
        /// </summary>
        internal const int StepRing = 0;
        internal const int StepCharge = 1;
        internal const int StepPowers = 2;
        internal const int StepGreat = 3;
        internal const int StepFlight = 4;
        internal const int StepTeam = 5;
        internal const int StepOath = 6;
        internal const int StepMore = 7;

        // high, on purpose.
        private const float Life = 300f;

        /// <summary>
        /// Dress reads these by index in this order: helmet, chest, legs, shoulder, right hand and
        /// left hand.
        /// </summary>
        private static readonly string[] Gear = {
            "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs",
            "CapeAsh", "SwordNiedhogg", "ShieldFlametal"
        };

        /// <summary>
        /// A stable hash, so it gives the same value on every run and machine, which
        /// ZNetScene.GetPrefab needs.
        /// </summary>
        internal static readonly int PrefabHash = StringExtensionMethods.GetStableHashCode(PrefabName);

        /// <summary>
        /// Each accessor from SafeAccess may be null. Calm falls back to the game's own AI when
        /// BodyOf, Flee or Idle is missing, and Sweep and Calm check TargetOf and Alert before
        /// using them.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, Character> BodyOf =
            SafeAccess.FieldRef<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<MonsterAI, Character> TargetOf =
            SafeAccess.FieldRef<MonsterAI, Character>("m_targetCreature");
        private static readonly Func<BaseAI, float, Vector3, bool> Flee =
            SafeAccess.Call<Func<BaseAI, float, Vector3, bool>>(typeof(BaseAI), "Flee",
                typeof(float), typeof(Vector3));
        private static readonly Action<BaseAI, float> Idle =
            SafeAccess.Call<Action<BaseAI, float>>(typeof(BaseAI), "IdleMovement", typeof(float));
        private static readonly Action<BaseAI, bool> Alert =
            SafeAccess.Call<Action<BaseAI, bool>>(typeof(BaseAI), "SetAlerted", typeof(bool));

        /// <summary>
        /// The guide bodies that Is tests against. A count of zero is the fast exit that every
        /// damage and display hook checks first.
        /// </summary>
        internal static readonly HashSet<Character> Bodies = new HashSet<Character>();
        /// <summary>
        /// AIs that Sweep has calmed. Add returns false for one already held, so each AI is handled
        /// only once per run, and Finished empties the set.
        /// </summary>
        internal static readonly HashSet<BaseAI> Scared = new HashSet<BaseAI>();

        /// <summary>
        /// Config toggle. A null entry makes Allowed false, so the walkthrough never starts on its
        /// own.
        /// </summary>
        internal static ConfigEntry<bool> Wanted;

        internal static bool Allowed =>
            LanternRing.On && Wanted != null && Wanted.Value;

        /// <summary>
        /// While true, the damage hooks also shield the local player and Calm takes over the AI of
        /// the Scared monsters. Finished resets it.
        /// </summary>
        internal static bool Active;

        /// <summary>
        /// Not null while a walkthrough exists. Begin, Replay and Command all refuse to start a
        /// second one while it is set.
        /// </summary>
        internal static RingTutorialRun Run;

        // The spot the scared monsters run from.
        internal static Vector3 Centre;

        /// <summary>
        /// The live guide GameObject of the current run, or null when no run exists.
        /// </summary>
        internal static GameObject Bearer =>
            Run != null ? Run.Body : null;

        internal static int Step => Run != null ? Run.Current : -1;
        internal static int StepCount => Run != null ? Run.Steps.Count : 0;
        internal static string Prompt => Run != null ? Run.PromptText : "";
        internal static float ReadyAt => _readyAt;
        internal static bool Armed => _armed;

        // True while Sweep asks who is a foe of the player, so NoFoe leaves the answer alone.
        private static bool _judging;

        // Nothing is armed until the local player has spawned.
        private static bool _armed;
        /// <summary>
        /// Time.time before which equipping a ring does not start the walkthrough. Spawned sets it
        /// to spawn time plus 6, and Arm resets it to 0.
        /// </summary>
        private static float _readyAt;

        internal static bool Is(Character character)
        {
            // A null character is never a guide.
            return character != null && Bodies.Contains(character);
        }

        /// <summary>True once the player has done, or declined, the walkthrough.</summary>
        internal static bool Done(Player player)
        {
            // A player with no custom data, or with the key set to "0", counts as not done.
            return player != null && player.m_customData != null &&
                   player.m_customData.TryGetValue(DoneKey, out string value) && value == "1";
        }

        // ----- Setup -------------------------------------------------------

        /// <summary>Builds the Viking body and adds it as a prefab.</summary>
        internal static void Register()
        {
            // The rest of the walkthrough depends on this prefab. If either check below fails,
            // nothing is registered and Begin later returns false.
            GameObject viking = VikingBody.Build(PrefabName);
            if (viking == null)
            {
                Plugin.Log.LogWarning("Could not build the Last Bearer from the player body, " +
                                      "so the ring tutorial is left out.");
                return;
            }

            Humanoid body = viking.GetComponent<Humanoid>();
            if (body == null)
            {
                Plugin.Log.LogWarning("The Last Bearer has no Humanoid part, " +
                                      "so the ring tutorial is left out.");
                return;
            }
            // The guide joins the Players faction and gets its own group. Its damage modifiers
            // below make every listed damage type immune, so the 300 health is only a backstop.
            body.m_name = Loc.Token("ringtut_name");
            body.m_faction = Character.Faction.Players;
            body.m_group = Group;
            body.m_boss = false;
            body.m_health = Life;
            // With a factor of zero the guide is never staggered.
            body.m_staggerDamageFactor = 0f;
            body.m_tolerateFire = true;
            body.m_tolerateWater = true;
            body.m_tolerateSmoke = true;
            body.m_tolerateTar = true;
            body.m_damageModifiers = new HitData.DamageModifiers
            {
                m_blunt = HitData.DamageModifier.Immune,
                m_slash = HitData.DamageModifier.Immune,
                m_pierce = HitData.DamageModifier.Immune,
                m_chop = HitData.DamageModifier.Immune,
                m_pickaxe = HitData.DamageModifier.Immune,
                m_fire = HitData.DamageModifier.Immune,
                m_frost = HitData.DamageModifier.Immune,
                m_lightning = HitData.DamageModifier.Immune,
                m_poison = HitData.DamageModifier.Immune,
                m_spirit = HitData.DamageModifier.Immune
            };

            // the AI is kept, but silenced and switched off.
            MonsterAI ai = viking.GetComponent<MonsterAI>();
            // The AI component stays on the prefab so the body keeps what it depends on, but every
            // sound, alert, hunt and wander setting is zeroed first and then the component itself
            // is disabled.
            if (ai != null)
            {
                ai.m_idleSoundChance = 0f;
                ai.m_idleSound = new EffectList();
                ai.m_alertedEffects = new EffectList();
                ai.m_attackPlayerObjects = false;
                ai.m_aggravatable = false;
                ai.m_enableHuntPlayer = false;
                ai.m_randomMoveRange = 0f;
                ai.enabled = false;
            }

            // a Viking who can be tamed, followed or talked to is not the tutorial.
            Strip<Tameable>(viking);
            // Strip removes these components from inactive children too.
            Strip<CompanionBehaviour>(viking);
            Strip<NpcTalk>(viking);

            // An empty drop list means nothing falls if the guide is somehow killed.
            CharacterDrop drops = viking.GetComponent<CharacterDrop>();
            if (drops != null && drops.m_drops != null)
            {
                drops.m_drops.Clear();
            }

            // A heavy rigidbody is pushed much less when other bodies collide with it.
            Rigidbody body2 = viking.GetComponent<Rigidbody>();
            if (body2 != null)
            {
                body2.mass = 400f;
            }

            ZNetView netView = viking.GetComponent<ZNetView>();
            if (netView != null)
            {
                // Non-persistent, so the guide's network object is not kept as saved world data.
                netView.m_persistent = false;
            }
            ZSyncTransform sync = viking.GetComponent<ZSyncTransform>();
            if (sync != null)
            {
                sync.m_syncScale = true;
            }

            // an extra box collider on the 'piece_nonsolid' layer.
            GameObject pick = new GameObject("RingBearerPick");
            pick.transform.SetParent(viking.transform, false);
            pick.transform.localPosition = new Vector3(0f, 1.05f, 0f);
            int layer = LayerMask.NameToLayer("piece_nonsolid");
            if (layer >= 0)
            {
                pick.layer = layer;
            }
            BoxCollider box = pick.AddComponent<BoxCollider>();
            box.size = new Vector3(0.4f, 1.2f, 0.4f);

            // HoverText looks for this component to get the guide's hover text.
            viking.AddComponent<RingBearerBody>();
            PrefabManager.Instance.AddPrefab(viking);
            Plugin.Log.LogInfo("Registered the Last Bearer for the ring tutorial.");
        }

        private static void Strip<T>(GameObject body) where T : Component
        {
            // The true argument includes inactive children. DestroyImmediate is passed true so
            // that components on a prefab asset can be removed.
            foreach (T part in body.GetComponentsInChildren<T>(true))
            {
                UnityEngine.Object.DestroyImmediate(part, true);
            }
        }

        /// <summary>
        /// Dresses the body: its looks and colour once, and its gear wherever the ZDO does not
        /// already hold it.
        /// </summary>
        internal static void Dress(ZDO zdo, int colour)
        {
            // Safe to call again on the same ZDO: repeated calls write nothing new.
            if (zdo == null)
            {
                return;
            }

            // Writes only where the ZDO does not already hold the value, so the ZDO is not
            // dirtied for nothing.
            if (zdo.GetInt(ColourKey, -2) == -2)
            {
                // The name is built from the ZDO's uid ID, formatted with the invariant culture so
                // it reads the same on every machine. Model index 0 is set together with the
                // colour, so later calls skip this block.
                VikingBody.Dress(zdo, "Bearer " + zdo.m_uid.ID.ToString(CultureInfo.InvariantCulture));
                zdo.Set(ZDOVars.s_modelIndex, 0, false);
                zdo.Set(ColourKey, colour);
            }

            // Each slot is compared first and only written when it differs, so a ZDO that already
            // holds the gear is left untouched.
            Set(zdo, ZDOVars.s_helmetItem, CompanionSteward.ItemHash(Gear[0]));
            Set(zdo, ZDOVars.s_chestItem, CompanionSteward.ItemHash(Gear[1]));
            Set(zdo, ZDOVars.s_legItem, CompanionSteward.ItemHash(Gear[2]));
            Set(zdo, ZDOVars.s_shoulderItem, CompanionSteward.ItemHash(Gear[3]));
            Set(zdo, ZDOVars.s_rightItem, CompanionSteward.ItemHash(Gear[4]));
            Set(zdo, ZDOVars.s_leftItem, CompanionSteward.ItemHash(Gear[5]));
            Set(zdo, ZDOVars.s_trinketItem, CompanionSteward.ItemHash("MP_LanternRing_Green"));
        }

        private static void Set(ZDO zdo, int key, int value)
        {
            // A key that is missing reads as 0, so a value of 0 is never written.
            if (zdo.GetInt(key, 0) != value)
            {
                zdo.Set(key, value, false);
            }
        }

        /// <summary>The tint for a ring colour, or that of colour 6 for anything invalid.</summary>
        /// <param name="colour">A ring colour index.</param>
        internal static Color ToneFor(int colour)
        {
            // For example, an out-of-range colour such as 99 fails Valid and gets the tone of
            // colour 6.
            return LanternRing.Valid(colour) ? LanternRing.Tone(colour) : LanternRing.Tone(6);
        }

        // ----- The walkthrough ---------------------------------------------

        /// <summary>
        /// Sets the walkthrough going. Returns false when it cannot start.
        /// </summary>
        internal static bool Begin(bool replay)
        {
            // A run can start only with a local player, no current run, the ring feature on and a
            // ZNetScene. A replay skips the Allowed and Done checks; a normal start needs both to
            // pass.
            Player me = Player.m_localPlayer;
            if (me == null || Run != null || !LanternRing.On || ZNetScene.instance == null)
            {
                return false;
            }
            if (!replay)
            {
                if (!Allowed || Done(me))
                {
                    return false;
                }
            }
            if (ZNetScene.instance.GetPrefab(PrefabHash) == null)
            {
                return false; // the prefab was never registered
            }

            // Writes "1" if the player was already done, otherwise "0". Either way the key now
            // exists, so if the player leaves mid-run, Spawned finds the key on the next spawn and
            // marks the walkthrough done.
            me.m_customData[DoneKey] = Done(me) ? "1" : "0";

            // The run lives on its own new GameObject rather than on the player.
            GameObject host = new GameObject("MP_RingTutorial");
            Run = host.AddComponent<RingTutorialRun>();
            // Disarming here stops PutOn from starting another run after this one.
            _armed = false;
            return true;
        }

        /// <summary>Plays it again from the start, whatever the player has already done with it.</summary>
        internal static bool Replay()
        {
            // Repeats Begin's ring and run checks, then starts with replay set to true.
            if (!LanternRing.On || Run != null)
            {
                return false;
            }
            return Begin(true);
        }

        /// <summary>Ends the walkthrough early, and counts as completed.</summary>
        internal static void Skip()
        {
            if (Run != null)
            {
                // Finish(true) is the completed ending, the same one Finished sees when the
                // walkthrough ends normally.
                Run.Finish(true);
            }
        }

        /// <summary>Moves to the next shown point, as the on-screen key does.</summary>
        internal static void Next()
        {
            if (Run != null)
            {
                // Does nothing when no run exists.
                Run.Advance();
            }
        }

        // The run reports back once it is over, whether it was finished or skipped.
        internal static void Finished(Player me, bool complete)
        {
            // A run that ends incomplete leaves DoneKey as Begin wrote it, so a first run that is
            // cut short stays at "0".
            if (me != null && complete)
            {
                me.m_customData[DoneKey] = "1";
            }
            Active = false;
            Scared.Clear();
            Run = null;
        }

        // ----- Arming and completion ---------------------------------------

        internal static void Arm(Player me)
        {
            // Arms only a player who has not finished the walkthrough. The ready time is cleared,
            // so a ring equipped right after this can start it at once.
            _armed = me != null && !Done(me);
            _readyAt = 0f;
        }

        // ----- Keys --------------------------------------------------------

        /// <summary>A key binding written as the prompts read it.</summary>
        internal static string Pretty(KeyboardShortcut keys)
        {
            // An unbound main key gives an empty string. For example, modifier LeftShift with main
            // key Alpha5 gives "Left Shift + 5".
            if (keys.MainKey == KeyCode.None)
            {
                return "";
            }
            StringBuilder text = new StringBuilder();
            foreach (KeyCode modifier in keys.Modifiers)
            {
                text.Append(KeyName(modifier)).Append(" + ");
            }
            text.Append(KeyName(keys.MainKey));
            return text.ToString();
        }

        private static string KeyName(KeyCode key)
        {
            // The number keys are contiguous in KeyCode, so Alpha7 minus Alpha0 gives 7. Other
            // keys use the named cases, or the enum name otherwise.
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
            {
                return ((int)key - (int)KeyCode.Alpha0).ToString(CultureInfo.InvariantCulture);
            }
            switch (key)
            {
                case KeyCode.LeftAlt: return "Left Alt";
                case KeyCode.RightAlt: return "Right Alt";
                case KeyCode.LeftShift: return "Left Shift";
                case KeyCode.RightShift: return "Right Shift";
                case KeyCode.LeftControl: return "Left Ctrl";
                case KeyCode.RightControl: return "Right Ctrl";
                default: return key.ToString();
            }
        }

        /// <summary>The game's own name for a button, so a rebound key reads true.</summary>
        internal static string GameKey(string button)
        {
            // For example, "Use" becomes "$KEY_Use" for the game's localizer. Without a
            // Localization instance, the raw button name comes back.
            return Localization.instance == null ? button : Localization.instance.Localize("$KEY_" + button);
        }

        /// <summary>
        /// True while dead, off the ground, swimming, attached, aboard a ship, fighting or near
        /// a boss, or while the ring is flying.
        /// </summary>
        internal static bool Busy(Player me)
        {
            // Any one of these states makes the moment unfit for the walkthrough. A null player
            // also counts as busy.
            if (me == null || me.IsDead() || me.InIntro() || me.InInterior() ||
                me.IsSwimming() || me.IsAttached() || me.IsAttachedToShip() || !me.IsOnGround())
            {
                return true;
            }
            if (LanternRing.Flying)
            {
                return true;
            }
            // Counts the player as busy while the game reports a local ship.
            if (Ship.GetLocalShip() != null)
            {
                return true;
            }
            // A living boss within 60 m counts as near.
            return Fighting(me) || BossNear(me.transform.position, 60f);
        }

        /// <summary>True while a nearby alerted monster has the player as its target.</summary>
        internal static bool Fighting(Player me)
        {
            List<Character> all = Character.GetAllCharacters();
            Vector3 here = me.transform.position;
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c == null || c.IsPlayer() || c.IsDead() || c.IsTamed())
                {
                    continue;
                }
                // 900 is 30 squared, so only monsters within 30 m are checked.
                if ((c.transform.position - here).sqrMagnitude > 900f)
                {
                    continue;
                }
                if (c.GetBaseAI() is MonsterAI monster && monster.GetTargetCreature() == me &&
                    monster.IsAlerted())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Every enemy of the player near the spot loses its target and is calmed.</summary>
        internal static void Sweep(Player me, Vector3 centre)
        {
            List<Character> all = Character.GetAllCharacters();
            // 30 m radius around the centre, compared as squared distances.
            float far = 30f * 30f;
            // Set before the loop and cleared in finally, so an exception cannot leave NoFoe
            // turned off.
            _judging = true;
            try
            {
                for (int i = 0; i < all.Count; i++)
                {
                Character c = all[i];
                // Only characters this client owns are calmed, along with the guides, players,
                // tamed creatures, bosses, the dead and companions being skipped.
                if (c == null || c.IsPlayer() || c.IsTamed() || c.IsBoss() || c.IsDead() ||
                    Bodies.Contains(c) || !c.IsOwner())
                {
                    continue;
                }
                if (c.GetComponent<CompanionBehaviour>())
                {
                    continue;
                }
                if ((c.transform.position - centre).sqrMagnitude > far)
                {
                    continue;
                }
                BaseAI ai = c.GetBaseAI();
                // The Add in this test also records the AI, so only foes of the player that are
                // not already calmed go on.
                if (ai == null || !BaseAI.IsEnemy(c, me) || !Scared.Add(ai))
                {
                    continue; // already being calmed
                }
                if (ai is MonsterAI monster && TargetOf != null)
                {
                    // Clearing the target and the alert makes the monster drop the player at once.
                    // Calm keeps the target clear on every update after that.
                    TargetOf(monster) = null;
                }
                Alert?.Invoke(ai, false);
            }
            }
            finally
            {
                _judging = false;
            }
        }

        internal static bool BossNear(Vector3 at, float far)
        {
            List<Character> all = Character.GetAllCharacters();
            // Compares squared distances, and the limit is strict: a boss exactly at the radius is
            // not near.
            float limit = far * far;
            for (int i = 0; i < all.Count; i++)
            {
                Character c = all[i];
                if (c != null && c.IsBoss() && !c.IsDead() && (c.transform.position - at).sqrMagnitude < limit)
                {
                    return true;
                }
            }
            return false;
        }

        // ----- Console -----------------------------------------------------

        /// <summary>Console: shows the walkthrough again, or "ringtutorial skip" ends it.</summary>
        internal static void Command(Terminal.ConsoleEventArgs args)
        {
            // Args[0] is the command itself, so "ringtutorial skip" puts "skip" in Args[1],
            // matched in any case. Skip is handled before the ring check, so a running walkthrough
            // can always be ended.
            if ((args?.Args != null && args.Args.Length > 1 &&
                 string.Equals(args.Args[1], "skip", StringComparison.OrdinalIgnoreCase)))
            {
                if (Run != null)
                {
                    Skip();
                }
                else
                {
                    args?.Context?.AddString(Loc.T("ringtut_none"));
                }
                return;
            }

            if (!LanternRing.On)
            {
                args?.Context?.AddString(Loc.T("ringtut_ring_off"));
                return;
            }
            if (Run != null)
            {
                args?.Context?.AddString(Loc.T("ringtut_running"));
                return;
            }
            // Replay fails when no player exists, the prefab is missing, or the scene is not
            // ready.
            if (!Replay())
            {
                args?.Context?.AddString(Loc.T("ringtut_cant"));
            }
        }

        // ----- Hooks -------------------------------------------------------

        [HarmonyPostfix, HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static void AddCommand()
        {
            try
            {
                // Constructing the ConsoleCommand is what registers it with the terminal. A
                // failure is logged rather than thrown into the game's terminal setup.
                new Terminal.ConsoleCommand("ringtutorial",
                    "CysaRa: shows the Lantern Ring tutorial again, or ringtutorial skip ends it",
                    (Terminal.ConsoleEvent)Command);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("The ringtutorial command could not be added: " + ex.Message);
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void Spawned(Player __instance)
        {
            // Only the local player's own spawn matters; other players' spawns are ignored.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            try
            {
                // Disarmed first and given a six-second delay, so the ring equipped as the player
                // loads in does not start the walkthrough.
                _readyAt = Time.time + 6f;
                _armed = false;

                if (!LanternRing.On || Done(__instance))
                {
                    return;
                }
                // A key present but not "1", or a ring already owned, is treated as finished. For
                // example, a Begin that wrote "0" before the player logged out is turned into "1"
                // here.
                if (__instance.m_customData.ContainsKey(DoneKey) || LanternRing.HasRing(__instance))
                {
                    // someone who is already a bearer has nothing to walk through
                    __instance.m_customData[DoneKey] = "1";
                    return;
                }
                _armed = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("The ring tutorial could not check your character: " + ex.Message);
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static void PutOn(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // Only a successful equip of a ring by the armed local player, with no run going, gets
            // past this check.
            if (!_armed || !__result || Run != null || __instance != Player.m_localPlayer ||
                !LanternRing.IsRing(item))
            {
                return;
            }
            try
            {
                Player me = (Player)(object)__instance;
                // Too early, or already done: the guard stays armed, so a later equip can still
                // start the walkthrough.
                if (Time.time < _readyAt || Done(me))
                {
                    return;
                }
                if (Allowed)
                {
                    Begin(false);
                }
            }
            catch (Exception ex)
            {
                _armed = false; // drop the guard so it is not retried
                Plugin.Log.LogWarning("The ring tutorial could not start: " + ex.Message);
            }
        }

        // While the walkthrough is active, the calmed monsters run from the centre, or idle once
        // they are far enough away.
        [HarmonyPrefix, HarmonyPriority(Priority.High), HarmonyPatch(typeof(MonsterAI), "UpdateAI",
            new Type[] { typeof(float) })]
        private static bool Calm(MonsterAI __instance, float dt, ref bool __result, bool __runOriginal)
        {
            // Returning __runOriginal keeps the decision of any earlier prefix that already
            // skipped the update.
            if (!Active || !__runOriginal || __instance == null || !Scared.Contains(__instance) ||
                BodyOf == null || Flee == null || Idle == null)
            {
                return __runOriginal;
            }
            try
            {
                Character guard = BodyOf(__instance);
                if (guard == null)
                {
                    // Without a body, the game's own AI update runs.
                    return true;
                }
                if (TargetOf != null)
                {
                    TargetOf(__instance) = null;
                }
                // Horizontal distance only. Sweep gathers monsters within 30 m, and this flees
                // below 36 m: a monster 20 m out runs, one 40 m out idles.
                Vector3 away = guard.transform.position - Centre;
                away.y = 0f;
                if (away.sqrMagnitude < 36f * 36f)
                {
                    Flee(__instance, dt, Centre);
                }
                else
                {
                    Idle(__instance, dt);
                }
                // The update counts as handled, and the original UpdateAI is skipped.
                __result = true;
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        // The Viking is never hurt, nor is the player while the walkthrough runs.
        [HarmonyPrefix, HarmonyPatch(typeof(Character), "Damage")]
        private static bool NoHit(Character __instance, HitData hit)
        {
            // the common case: no Viking and no walkthrough, so nothing to do.
            if (Bodies.Count == 0 && !Active)
            {
                return true;
            }
            // The guide always, and the local player while the walkthrough runs, lose the hit's
            // damage and skip the original Damage.
            if (Is(__instance) || (Active && __instance == Player.m_localPlayer))
            {
                if (hit != null)
                {
                    hit.m_damage = default;
                }
                return false;
            }
            return true;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static bool NoHurt(Character __instance)
        {
            // Same protection for the networked damage call, so hits that come through RPC_Damage
            // are dropped too.
            if (Bodies.Count == 0 && !Active)
            {
                return true;
            }
            return !(Is(__instance) || (Active && __instance == Player.m_localPlayer));
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static bool NoHarm(Character __instance)
        {
            // Same test again for ApplyDamage.
            if (Bodies.Count == 0 && !Active)
            {
                return true;
            }
            return !(Is(__instance) || (Active && __instance == Player.m_localPlayer));
        }

        // The Viking never dies.
        [HarmonyPrefix, HarmonyPatch(typeof(Character), "CheckDeath")]
        private static bool NoDeath(Character __instance)
        {
            // Skipping CheckDeath for a guide means no death is triggered on it.
            return Bodies.Count == 0 || !Is(__instance);
        }

        // The Viking is no one's enemy and has none, save while Sweep is judging: no bar is
        // shown over him, and his hover text and name are his own.
        [HarmonyPostfix, HarmonyPatch(typeof(BaseAI), "IsEnemy",
            new Type[] { typeof(Character), typeof(Character) })]
        private static void NoFoe(Character a, Character b, ref bool __result)
        {
            // Only a true answer is ever changed, and only to false, when either side is a guide.
            // Sweep's own calls pass through unchanged.
            if (!__result || Bodies.Count == 0 || _judging)
            {
                return;
            }
            if (Is(a) || Is(b))
            {
                __result = false;
            }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(EnemyHud), "ShowHud")]
        private static bool NoBar(Character c)
        {
            // Skipping ShowHud for a guide means no enemy bar is shown for it.
            return Bodies.Count == 0 || !Is(c);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Character), "GetHoverText")]
        private static void HoverText(Character __instance, ref string __result)
        {
            if (Bodies.Count == 0 || !Is(__instance))
            {
                return;
            }
            // Without the RingBearerBody marker, the game's hover text stays.
            RingBearerBody marker = __instance.GetComponent<RingBearerBody>();
            if (marker != null)
            {
                __result = marker.GetHoverText();
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Character), "GetHoverName")]
        private static void HoverName(Character __instance, ref string __result)
        {
            if (Bodies.Count == 0 || !Is(__instance))
            {
                return;
            }
            // The guide's hover name is always the localized tutorial name, whatever name the game
            // would otherwise give it.
            __result = Loc.T("ringtut_name");
        }
    }
}
