using System;
using HarmonyLib;
using UnityEngine;
using CysaRa.Content;

namespace CysaRa.Patches
{
    [HarmonyPatch]
    internal static class CompanionPatches
    {
        // ---- the horns (one per job) --------------------------------------

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        private static bool OnUseItem(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null) return true;
            var name = item.m_dropPrefab.name;
            if (name != "MP_CompanionHorn" && name != "MP_GathererHorn"
                && name != "MP_BuilderHorn" && name != "MP_GardenerHorn"
                && name != "MP_HealerHorn") return true;

            var player = __instance as Player;
            if (player == null) return true;
            // Returning false here uses up the horn press without vanilla item use, even when
            // sounding is not allowed.
            if (!Companion.CanSound(player)) return false;

            Companion.NoteUnowned(player);

            // Crouch while sounding a horn to send every companion home.
            if (player.IsCrouching())
            {
                // Crouching takes precedence over summoning; no companion is summoned on this
                // press.
                CompanionDismiss.Confirm(player);
                return false;
            }

            Role role = name == "MP_GathererHorn" ? Role.Gatherer
                      : name == "MP_BuilderHorn"  ? Role.Builder
                      : name == "MP_GardenerHorn" ? Role.Gardener
                      : name == "MP_HealerHorn"   ? Role.Healer
                      : Role.Guard;
            Companion.TrySummon(player, role);
            Companion.CallOver(player);
            return false;
        }

        // Every companion wears the gear its tier allows; each client dresses
        // it as it starts.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Start))]
        private static void DressCompanionForItsTier(Humanoid __instance)
        {
            // Only companions are dressed; every other Humanoid starts unchanged.
            if (__instance == null || __instance.m_group != "CysaRaCompanion") return;
            // Its own weapons are known as its own before the gear its tier allows takes their place.
            CompanionCombat.RememberNativeAttacks(__instance);
            Companion.ApplyGear(__instance);

            // Then filter its default loadout against what the ZDO carries.
            var nv = __instance.GetComponent<ZNetView>();
            // With no valid ZDO the filter gets null, such as before the network view is ready.
            CompanionLoadout.FilterDefaults(__instance,
                nv != null && nv.IsValid() ? nv.GetZDO() : null);
        }

        // ---- companion vs player: no friendly fire ------------------------

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static bool NoFriendlyFireFromCompanions(Character __instance, HitData hit)
        {
            if (__instance == null || hit == null) return true;
            var attacker = hit.GetAttacker();
            // Self-inflicted hits are left to vanilla.
            if (attacker == null || attacker == __instance) return true;
            if (attacker.m_group != "CysaRaCompanion") return true;

            // A companion striking a player, or striking another companion.
            return !__instance.IsPlayer() && __instance.m_group != "CysaRaCompanion";
        }

        // As a companion dies, on the machine simulating it: its gear goes to its owner, its
        // death is told to its owner's record and the barracks hears that it fell.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static void CompanionFalls(Character __instance)
        {
            if (__instance == null || __instance.m_group != "CysaRaCompanion") return;
            var nv = __instance.GetComponent<ZNetView>();
            CompanionBarracks.ReportGone(nv != null && nv.IsValid() ? nv.GetZDO() : null, __instance, true);
            CompanionLevels.SaveGear(nv, __instance.GetComponent<Container>(), __instance as Humanoid);
            CompanionLevels.Tell(nv != null && nv.IsValid() ? nv.GetZDO() : null, true);
        }

        // ---- companion interactions ---------------------------------------
        //
        //  Command    — tap Use      (sent once the key comes up)
        //  Customise  — alt + Use    (only on our own companion)
        //  Bag        — hold Use
        //  Dismiss    — crouch while sounding a horn

        // Only a companion we own, only the alt Use.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
        private static bool CustomiseCompanion(Tameable __instance, Humanoid user, bool hold, bool alt,
            ref bool __result)
        {
            if (hold || !alt) return true;
            // Alt-Use on someone else's companion falls back to the vanilla rename.
            if (!CompanionStyler.IsYours(__instance, user as Player)) return true;

            var c = __instance.GetComponent<Character>();
            CompanionStyler.Open(c);
            __result = true;
            return false;
        }

        // ---- commands need the key to come up -----------------------------
        //
        //  Vanilla gives a pet its next order on key-down. Here the order waits
        //  until Use comes up, so a held Use opens the bag without also giving
        //  an order.

        private static readonly AccessTools.FieldRef<Tameable, float> LastPetTime =
            SafeAccess.FieldRef<Tameable, float>("m_lastPetTime");

        private static readonly int CommandOnlyWhenTheKeyComesUpTiming =
            Timing.Part("Companion commands after Player.Update");

        private static Tameable _waitingCompanion;
        private static Humanoid _waitingUser;
        private static float _waitingSince;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
        private static bool HoldTheCommandUntilTheKeyComesUp(Tameable __instance, Humanoid user, bool hold,
            bool alt, ref bool __result)
        {
            // A hold is left to the bag prefix and alt to the customise prefix, so each Use
            // variant is handled by exactly one of the three Interact prefixes.
            if (hold || alt || __instance == null || LastPetTime == null) return true;

            var c = __instance.GetComponent<Character>();
            if (c == null || c.m_group != "CysaRaCompanion" || c.IsDead()) return true;
            if (__instance.GetComponent<Container>() == null || !__instance.m_commandable ||
                !__instance.IsTamed()) return true;

            var player = user as Player;
            if (player == null || player != Player.m_localPlayer) return true;

            var nv = __instance.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) return true;

            // The one-second guard matches the vanilla pet cooldown, so a second tap within a
            // second falls through to the game's own Interact and gives no second waiting order.
            if (Time.time - LastPetTime(__instance) <= 1f) return true;
            LastPetTime(__instance) = Time.time;
            if (__instance.m_petEffect != null)
                __instance.m_petEffect.Create(__instance.transform.position, __instance.transform.rotation,
                    null, 1f, -1, default(ZDOID));

            // Only one order can wait at a time; a tap on another companion replaces the earlier
            // one, which is then never sent.
            _waitingCompanion = __instance;
            _waitingUser = user;
            _waitingSince = Time.time;
            // Returning false with a true result tells the game the interaction happened while the
            // vanilla command is held back for the key-up postfix.
            __result = true;
            return false;
        }

        // A companion at work follows its job target, not a player. Before the
        // vanilla command reads the follow target, put back whom it really
        // follows: the player named in its ZDO, or nobody.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Tameable), "RPC_Command")]
        private static void ToggleWhatTheyAreReallyDoing(Tameable __instance)
        {
            if (__instance == null) return;

            var c = __instance.GetComponent<Character>();
            var ai = __instance.GetComponent<MonsterAI>();
            var nv = __instance.GetComponent<ZNetView>();
            // Only the ZDO owner changes the follow target, since the owner runs this companion's
            // AI.
            if (c == null || c.m_group != "CysaRaCompanion" || ai == null ||
                nv == null || !nv.IsValid() || !nv.IsOwner()) return;

            var target = ai.GetFollowTarget();
            // Only a non-player follow target, such as a job target, is swapped; if it already
            // follows a player, or nothing, the vanilla toggle reads it unchanged.
            if (target == null || target.GetComponent<Player>() != null) return;

            string who = nv.GetZDO().GetString(ZDOVars.s_follow, "");
            // An empty follow name means nobody, so the vanilla toggle sees no target and makes
            // the companion follow the commanding player.
            if (who.Length == 0)
            {
                ai.SetFollowTarget(null);
                return;
            }

            // If the named player is not loaded, the job target stays, and vanilla treats the
            // companion as following something.
            foreach (var p in Player.GetAllPlayers())
            {
                if (p != null && p.GetPlayerName() == who)
                {
                    ai.SetFollowTarget(p.gameObject);
                    return;
                }
            }
        }

        // ---- steady hover text --------------------------------------------
        //
        // The finished hover text is kept and reused while the companion's ZDO
        // revision, the local player and the incoming text stay the same, for
        // at most 0.75s.
        private static Tameable _hoverFor;
        private static Player _hoverLocal;
        private static uint _hoverRevision;
        private static float _hoverUntil;
        private static string _hoverIn, _hoverOut;

        // ---- status and hover text ----------------------------------------

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetStatusString))]
        private static void CompanionStatusString(Tameable __instance, ref string __result)
        {
            var c = __instance.GetComponent<Character>();
            if (c == null || c.m_group != "CysaRaCompanion") return;
            if (__result == "$hud_tamefrightened") __result = Loc.T("compb_status_guard");
            else if (__result == "$hud_tamehappy") __result = Loc.T("compb_status_ease");
        }

        // The "hold E" prompt, with E swapped for the key actually bound to Use.
        private static string HoldUse()
        {
            string text = Loc.T("compb_hold_e");
            string key = Localization.instance != null ? Localization.instance.Localize("$KEY_Use") : "";
            // The key is swapped in only when the translation ends in " E" and the binding gave a
            // real name; an unresolved "$" token or empty key keeps the translated text.
            if (string.IsNullOrEmpty(key) || key.StartsWith("$") || !text.EndsWith(" E")) return text;
            // Drops the final "E" and keeps the space; for example "Hold E" with Use bound to F
            // becomes "Hold F".
            return text.Substring(0, text.Length - 1) + key;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        private static void CompanionHoverText(Tameable __instance, ref string __result)
        {
            var c = __instance.GetComponent<Character>();
            if (c == null || c.m_group != "CysaRaCompanion") return;

            var nv = __instance.GetComponent<ZNetView>();
            ZDO zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            float now = Time.time;
            // Every condition must hold to reuse the text; a changed ZDO revision, another local
            // player, expiry or a different vanilla string rebuilds it.
            if (zdo != null && _hoverOut != null && ReferenceEquals(__instance, _hoverFor) &&
                ReferenceEquals(Player.m_localPlayer, _hoverLocal) &&
                zdo.DataRevision == _hoverRevision && now < _hoverUntil &&
                String.Equals(__result, _hoverIn, StringComparison.Ordinal)) {
                __result = _hoverOut;
                return;
            }

            string hover = __result;
            var role     = CompanionRole.Read(nv);
            string task  = zdo != null ? zdo.GetString("MP_Task", "") : "";
            string who   = zdo != null ? zdo.GetString(ZDOVars.s_follow, "") : "";
            var me       = Player.m_localPlayer;

            if (task == "Following")
                task = me != null && who == me.GetPlayerName() ? Loc.T("compb_following_you")
                     : who.Length > 0                          ? Loc.T("compb_following_name", who)
                     :                                           Loc.T("compb_following");

            // Vanilla hover text holds the name on the first line and the key prompts after the
            // first newline; the role and status lines go between them.
            int console = hover.IndexOf('\n');
            string name = console >= 0 ? hover.Substring(0, console) : hover;
            string keys = console >= 0 ? hover.Substring(console)   : "";

            string labelled =
                $"{name}\n<color=#C8A24A>{Loc.T("compb_role_" + role)}</color>" +
                (task.Length > 0 ? $"<color=#E8E0D0>: {task}</color>" : "");

            // Level goes on its own line, under the role.
            string levels = CompanionLevels.HoverLine(zdo);
            if (levels.Length > 0) labelled += $"\n<color=#C8A24A>{levels}</color>";

            // What it is working on.
            string jobLine = zdo != null
                ? CompanionJobs.HoverLine(zdo, c.transform.position) : "";
            if (jobLine.Length > 0) labelled += $"\n<color=#C8A24A>{jobLine}</color>";

            // And what it is doing while it is idle, unless it is waiting on a need.
            string mood = CompanionBehaviour.IdleText(zdo);
            if (mood.Length > 0 && (zdo == null
                    || CompanionJobs.NeedText(zdo).Length == 0))
                labelled += $"\n<color=#E8A060>{mood}</color>";

            // The work area it is kept to.
            string limit = WorkAreas.HoverLine(zdo);
            if (limit.Length > 0) labelled += $"\n<color=#C8A24A>{limit}</color>";

            // What it carries out with it.
            string supply = CompanionLoadout.HoverLine(zdo);
            if (supply.Length > 0) labelled += $"\n<color=#E8E0D0>{supply}</color>";

            // A Healer with medicine to share.
            string doses = zdo != null ? CompanionFeeder.HoverLine(zdo, c.transform.position) : "";
            if (doses.Length > 0) labelled += $"\n<color=#E8E0D0>{doses}</color>";

            // A supporter's line, or else its saga line.
            string thanks = Supporters.LineFor(c.m_name);
            var said = Saga.Find(c.m_name);
            if (thanks.Length > 0)
                labelled += $"\n<color=#9A9187><size=14>{thanks}</size></color>";
            else if (said != null)
                labelled += $"\n<color=#9A9187><size=14>{Loc.T(said.Value.Line)}</size></color>";

            bool mine = CompanionStyler.IsYours(__instance, me);

            // Name the Use prompt after what a command does for this role, and
            // offer customising instead of renaming on our own companions.
            if (Localization.instance != null)
            {
                // With a follow name set, Use is named after the role's job; with none, Use makes
                // it follow.
                string order = who.Length > 0
                    ? (role == Role.Gatherer ? Loc.T("compb_order_gather")
                      : role == Role.Builder ? Loc.T("compb_order_builder")
                      : role == Role.Gardener ? Loc.T("compb_order_gardener")
                      : role == Role.Healer   ? Loc.T("compb_order_healer")
                      :                         Loc.T("compb_order_guard"))
                    : Loc.T("compb_order_follow");
                // The "] " prefix limits the swap to the bracketed key prompt, so the word
                // elsewhere in the text is left alone.
                keys = keys.Replace("] " + Localization.instance.Localize("$hud_pet"), "] " + order);
                if (mine) keys = keys.Replace(Localization.instance.Localize("$hud_rename"),
                                              Loc.T("compb_customise"));
            }

            labelled += keys + "\n[<color=yellow><b>" + HoldUse() + "</b></color>] "
                  + Loc.T("compb_open_bag");
            if (mine)
            {
                labelled += CompanionUnarm.HoverLine(__instance);
                labelled += "\n[<color=yellow><b>" + Loc.T("compb_dismiss_keys")
                      + "</b></color>] " + Loc.T(Plugin.DismissOneCompanion != null && Plugin.DismissOneCompanion.Value
                          ? "compb_dismiss_nearest" : "compb_dismiss_all");
            }
            __result = labelled;
            _hoverFor = __instance; _hoverLocal = me;
            _hoverRevision = zdo != null ? zdo.DataRevision : 0u;
            // Some rows change with time rather than with the ZDO, so the cached
            // text lives at most 0.75s.
            _hoverUntil = now + 0.75f;
            // With no ZDO the output is not cached, so the next hover always rebuilds instead of
            // reusing text built without data.
            _hoverIn = hover; _hoverOut = zdo != null ? labelled : null;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static void CommandOnlyWhenTheKeyComesUp(Player __instance)
        {
            long t = Timing.Begin();
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer ||
                    _waitingCompanion == null) return;

                Tameable it = _waitingCompanion;
                Humanoid user = _waitingUser;
                var c = it.GetComponent<Character>();
                var nv = it.GetComponent<ZNetView>();
                // A waiting order is dropped after three seconds, or if the companion dies or its
                // ZDO goes, so a key-up much later cannot send an old command.
                if (user == null || c == null || c.IsDead() || nv == null || !nv.IsValid() ||
                    Time.time - _waitingSince > 3f) { ForgetWaitingCommand(); return; }
                // Still held: wait for the key to come up.
                if (Keys.Button("Use") || Keys.Button("JoyUse")) return;

                ForgetWaitingCommand();
                // The command is sent only after the waiting state is cleared, so an exception
                // inside Command cannot leave the same order waiting to be sent again next frame.
                it.Command(user, true);
                if (Game.instance != null)
                    Game.instance.IncrementPlayerStat(PlayerStatType.NpcTalk, 1f);
            }
            finally
            {
                // Timing is recorded in finally, so every early return and exception is counted
                // too.
                Timing.Add(CommandOnlyWhenTheKeyComesUpTiming, t);
            }
        }

        private static void ForgetWaitingCommand()
        {
            _waitingCompanion = null;
            _waitingUser = null;
            _waitingSince = 0f;
        }

        // ---- hold to open the bag ------------------------------------------

        private static float _lastBagOpen;

        // Hold Use opens the companion's bag so the player can put something
        // in it. Only companions of ours, only a HOLD (a tap gives a command).
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
        private static bool OpenCompanionBag(Tameable __instance, Humanoid user, bool hold, bool alt,
            ref bool __result)
        {
            if (!hold || alt) return true;

            var c = __instance.GetComponent<Character>();
            if (c == null || c.m_group != "CysaRaCompanion") return true;

            var container = __instance.GetComponent<Container>();
            if (container == null) return true;

            // A held Use opens this bag instead of giving a command.
            if (ReferenceEquals(_waitingCompanion, __instance)) ForgetWaitingCommand();

            var player = user as Player;
            var nv = __instance.GetComponent<ZNetView>();
            var zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            // Bags of companions that belong to someone else, or with no ZDO yet, are refused with
            // a message and never opened.
            if (player == null || zdo == null || !CompanionDismiss.BelongsTo(zdo, player))
            {
                if (player != null) player.Message(MessageHud.MessageType.Center,
                    Loc.T("compa_bag_not_yours"));
                __result = true;
                return false;
            }

            // A container is already open — do not open another.
            if (InventoryGui.instance != null && InventoryGui.instance.IsContainerOpen())
            { __result = true; return false; }
            // A held Use repeats; open at most once every 0.7s.
            if (Time.time - _lastBagOpen < 0.7f) { __result = true; return false; }
            _lastBagOpen = Time.time;

            // Check the bag's grid, and take out what it cannot show, before it shows.
            CompanionGear.ValidateGrid(container);
            CompanionCombat.ClearUnshowable(container, __instance.GetComponent<Humanoid>());

            // Open it the way any container opens.
            __result = container.Interact(user, false, false);
            return false;
        }
    }

    // The game's UpdateVisuals can put a companion's original look back, so
    // its robe is put on again after every update.
    [HarmonyPatch]
    internal static class CompanionRobePatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateVisuals))]
        private static void KeepTheRobeColour(VisEquipment __instance)
        {
            // Players are skipped; only a VisEquipment that maps to a companion has its look
            // reapplied.
            if (__instance == null || __instance.m_isPlayer) return;
            var c = CompanionLook.CompanionOf(__instance);
            if (c == null) return;

            CompanionLook.KeepOn(c, __instance);
        }
    }

    // Once Use is no longer held, the open container stops waiting on it.
    [HarmonyPatch]
    internal static class ContainerCursorPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
        private static void ReleaseCursorWhenUseIsUp(InventoryGui __instance)
        {
            if (__instance == null || WaitForStack == null ||
                !WaitForStack(__instance)) return;
            // Clears the inventory's wait for a stack once Use and JoyUse are both up, so the open
            // bag stops waiting on the key that opened it.
            if (!Keys.Button("Use") && !Keys.Button("JoyUse")) WaitForStack(__instance) = false;
        }

        private static readonly AccessTools.FieldRef<InventoryGui, bool> WaitForStack =
            SafeAccess.FieldRef<InventoryGui, bool>("m_waitForContainerStack");
    }
}
