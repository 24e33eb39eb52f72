/*
 * Turns a player's death into a downed state, kept as a bool mark on the player's ZDO, when
 * another living player who is not down is within range or, for the local player, when one of
 * their companions is. The Harmony patches read that mark through IsDowned to refuse input,
 * movement, attacks, items, eating, gear, the inventory window, healing and teleporting.
 * DownedBody, added to every player, holds the per-player state. On the owner's copy it pins
 * health, counts down and bleeds out. On other clients a held interact builds progress and then
 * invokes ReviveRpc, whose handler acts only on the owner's copy, clears the mark and restores a
 * share of max health. RidillSpin, at the end, just turns its transform every frame.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// When a player is about to die with a friend within reach, they go down instead, and that friend must hold interact near them until the
    /// hold is done to bring them back at a share of their own health.
    ///
    /// It remembers nothing between sessions: a mark left over from an earlier one is cleared.
    /// </summary>
    [HarmonyPatch]
    internal static class Revive
    {
        /// <summary>
        /// ZDO key for the downed mark; DownedBody reads and writes it by this name.
        /// </summary>
        internal const string DownedKey = "mp_downed";
        /// <summary>
        /// RPC name registered in DownedBody.Ready and invoked from Interact once a hold completes.
        /// </summary>
        private const string ReviveRpc = "MP_Revive";
        /// <summary>
        /// Health a downed player is held at every frame, so they stay above zero while down.
        /// </summary>
        private const float PinnedHealth = 1f;
        /// <summary>
        /// Seconds allowed between two interact calls before hold progress starts over from zero.
        /// </summary>
        private const float HoldGap = 0.5f;
        /// <summary>
        /// Metres a companion has to be within before its help time counts.
        /// </summary>
        private const float CompanionReach = 4.5f;

        /// <summary>
        /// Settings with the Synced wrapper; each property below falls back to a fixed value while
        /// its setting is null.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<float> DownedSeconds;
        internal static Synced<float> HoldSeconds;
        internal static Synced<float> HealthPercent;
        internal static Synced<float> FriendRange;
        internal static Synced<bool> DownedSafe;
        internal static Synced<bool> CompanionsRevive;
        internal static Synced<string> Pose;
        /// <summary>
        /// A local keyboard shortcut for giving up while down; a main key of None means no key is
        /// set.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> GiveUpKey;

        /// <summary>
        /// The whole feature is off while the setting is null, so nobody goes down before config
        /// exists.
        /// </summary>
        internal static bool On => Enabled != null && Enabled.Value;

        /// <summary>When it is on and no player is near, a companion of yours can be the one who brings you back.</summary>
        private static bool ByCompanions => CompanionsRevive != null && CompanionsRevive.Value;

        /// <summary>
        /// When true, hits on a downed player are swallowed; when false, a hit makes them bleed
        /// out.
        /// </summary>
        private static bool Safe => DownedSafe != null && DownedSafe.Value;

        /// <summary>
        /// Seconds a player stays down before bleeding out, kept within 5 to 600: a setting of 2
        /// gives 5 and 1000 gives 600.
        /// </summary>
        private static float Seconds => DownedSeconds == null ? 45f : Mathf.Clamp(DownedSeconds.Value, 5f, 600f);

        /// <summary>
        /// Seconds of held interact, or of a companion standing close, needed to revive, kept
        /// within 0.5 to 30.
        /// </summary>
        private static float HoldFor => HoldSeconds == null ? 5f : Mathf.Clamp(HoldSeconds.Value, 0.5f, 30f);

        /// <summary>
        /// Percent of max health given back on revive, kept within 1 to 100.
        /// </summary>
        private static float Share => HealthPercent == null ? 30f : Mathf.Clamp(HealthPercent.Value, 1f, 100f);

        /// <summary>
        /// Metres within which a friend or companion must be for a death to become going down, kept
        /// within 8 to 256; the default is 64.
        /// </summary>
        private static float Reach => FriendRange == null ? 64f : Mathf.Clamp(FriendRange.Value, 8f, 256f);

        /// <summary>The game's own emote name. An empty setting falls back to the cower emote.</summary>
        private static string Emote
        {
            // Null or empty gives "cower"; any other value is lowercased, so "Sit" becomes "sit".
            get
            {
                string p = Pose == null ? null : Pose.Value;
                return string.IsNullOrEmpty(p) ? "cower" : p.ToLowerInvariant();
            }
        }

        /// <summary>The mark's name-hash, worked out once because it is asked for many times a frame.</summary>
        private static readonly int DownedHash = "mp_downed".GetStableHashCode();

        /// <summary>The player's auto-run flag, turned off while down.</summary>
        private static readonly AccessTools.FieldRef<Player, bool> AutoRun = SafeAccess.FieldRef<Player, bool>("m_autoRun");

        /// <summary>Every cart, so one the downed player is pulling can be let go.</summary>
        private static readonly AccessTools.FieldRef<List<Vagon>> Carts = SafeAccess.StaticFieldRef<List<Vagon>>(typeof(Vagon), "m_instances");

        /// <summary>
        /// Vagon's Detach, found by name and called by reflection with no arguments in LetGo.
        /// </summary>
        private static readonly MethodInfo CartDetach = AccessTools.Method(typeof(Vagon), "Detach");

        /// <summary>Which <see cref="Character"/> the cached <see cref="ZNetView"/> was looked up on, and the answer itself either way.</summary>
        private static Character _viewOf;

        /// <summary>
        /// Single-entry cache: only the last character asked about is remembered, and a new
        /// character replaces it.
        /// </summary>
        private static ZNetView _view;

        /// <summary>
        /// Tells whether any character carries the downed mark, reading the ZDO by hash rather than
        /// by key; null, a missing view or an invalid view all count as not down.
        /// </summary>
        internal static bool IsDowned(Character character)
        {
            if (character == null)
            {
                return false;
            }

            ZNetView view;
            // ReferenceEquals avoids Unity's null overload, so a cached view that has since been
            // destroyed is still reused here; the Unity null check below then returns false for
            // it.
            if (ReferenceEquals(character, _viewOf) && !ReferenceEquals(_view, null))
            {
                view = _view;
            }
            else
            {
                view = character.GetComponent<ZNetView>();
                _viewOf = character;
                _view = view;
            }

            if (view == null || !view.IsValid())
            {
                return false;
            }

            ZDO zdo = view.GetZDO();
            return zdo != null && zdo.GetBool(DownedHash, false);
        }

        /// <summary>Every player gets the body, not just this client's own, so anyone who is down can be seen and revived.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Awake")]
        private static void AddBody(Player __instance)
        {
            // Runs on every Player's Awake, so a player never gets a second body.
            if (__instance != null && __instance.GetComponent<DownedBody>() == null)
            {
                __instance.gameObject.AddComponent<DownedBody>();
            }
        }

        /// <summary>Health has gone to zero. The player's body decides whether they go down instead.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "CheckDeath")]
        private static bool GoDownInstead(Character __instance)
        {
            // Only players can go down; every other character's death check runs unchanged.
            if (!(__instance is Player player))
            {
                return true;
            }

            // Returning false skips the game's CheckDeath, so the death does not happen; a player
            // with no body dies normally.
            DownedBody body = player.GetComponent<DownedBody>();
            return body == null || body.AllowDeath();
        }

        /// <summary>No input at all while down.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static void NoInputWhileDowned(Player __instance, ref bool __result)
        {
            // Only a true result is flipped, so input that was already refused stays refused.
            if (__result && IsDowned(__instance))
            {
                __result = false;
            }
        }

        /// <summary>Whether this client's own player is down.</summary>
        private static bool LocalDowned => Player.m_localPlayer != null && IsDowned(Player.m_localPlayer);

        /// <summary>No moving either: every control handed to the player is cleared while down.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static void NoMovingWhileDowned(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
            ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
        {
            // Non-downed players keep whatever controls the game passed in.
            if (!IsDowned(__instance))
            {
                return;
            }

            // Every ref control is cleared before SetControls runs, and the private auto-run field
            // is cleared too, because the flag alone would keep the player moving.
            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = crouch = run = autoRun = dodge = false;
            if (AutoRun != null)
            {
                AutoRun.Invoke(__instance) = false;
            }
        }

        /// <summary>Only the player, so a companion's attack and the monsters are untouched.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static bool NoAttackWhileDowned(Humanoid __instance, ref bool __result)
        {
            // Setting the result and returning false skips StartAttack, so the caller sees the
            // attack as not started.
            if (__instance is Player && IsDowned(__instance))
            {
                __result = false;
                return false;
            }

            return true;
        }

        /// <summary>No using items while down.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        private static bool NoItemsWhileDowned(Humanoid __instance)
        {
            // Returning false skips UseItem for a downed player; other humanoids always go
            // through.
            return !(__instance is Player) || !IsDowned(__instance);
        }

        /// <summary>No eating or drinking while down.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
        private static bool NoEatingWhileDowned(Player __instance, ref bool __result)
        {
            // Consume reports false, so callers see nothing eaten.
            if (IsDowned(__instance))
            {
                __result = false;
                return false;
            }

            return true;
        }

        /// <summary>No putting gear on or taking it off while down.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static bool NoEquipWhileDowned(Humanoid __instance, ref bool __result)
        {
            if (__instance is Player && IsDowned(__instance))
            {
                __result = false;
                return false;
            }

            return true;
        }

        /// <inheritdoc cref="NoEquipWhileDowned"/>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        private static bool NoUnequipWhileDowned(Humanoid __instance)
        {
            // Same rule as equipping: only a downed player is refused, and the skipped call leaves
            // gear as it is.
            return !(__instance is Player) || !IsDowned(__instance);
        }

        /// <summary>Closing the window would stop it drawing but not stop it being opened, so opening it is refused.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        private static bool NoBagWhileDowned()
        {
            // Reads only the local player, because InventoryGui is the window on this client.
            return !LocalDowned;
        }

        /// <summary>No healing while down, so only a revive brings a downed player back up.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Heal))]
        private static bool NoHealingWhileDowned(Character __instance)
        {
            // Skipping Heal keeps the downed player at the pinned health until OnRevived sets it.
            return !(__instance is Player) || !IsDowned(__instance);
        }

        /// <summary>No teleporting while down.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
        private static bool NoTeleportWhileDowned(Player __instance, ref bool __result)
        {
            // The skipped teleport reports false to its caller.
            if (IsDowned(__instance))
            {
                __result = false;
                return false;
            }

            return true;
        }

        /// <summary>
        /// A hit on a downed player is swallowed when downed players are safe, and otherwise makes them bleed out.
        /// Only the copy that owns the body acts.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static bool DamageWhileDowned(Character __instance)
        {
            // Non-players and players who are not down take damage normally.
            if (!(__instance is Player player) || !IsDowned(player))
            {
                return true;
            }

            // Only the owner's copy decides, so one hit is not handled once on every client; a
            // copy without a body also lets damage through.
            DownedBody body = player.GetComponent<DownedBody>();
            if (body == null || !body.Owns)
            {
                return true;
            }

            // With Safe on, the damage call is skipped entirely, so health stays pinned.
            if (Safe)
            {
                return false;
            }

            // BleedOut clears the mark and sets health to zero; the skipped ApplyDamage then
            // leaves the coming death check to AllowDeath, which sees the bleeding flag and lets
            // the death through.
            body.BleedOut("a hit landed while they were down");
            return false;
        }

        /// <summary>Death clears the mark, so a character that has to respawn starts clean.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static void ClearOnDeath(Player __instance)
        {
            // Clear acts only on the owner and only when the mark is set, so calling it on every
            // death is harmless.
            DownedBody body = __instance == null ? null : __instance.GetComponent<DownedBody>();
            if (body != null)
            {
                body.Clear();
            }
        }

        /// <summary>Over a downed player, the hover text says how to revive them.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.GetHoverText))]
        private static void DownedHoverText(Player __instance, ref string __result)
        {
            // HoverText is empty unless the player is down, so the game's own hover text is kept
            // for everyone else.
            DownedBody body = __instance == null ? null : __instance.GetComponent<DownedBody>();
            if (body != null)
            {
                string text = body.HoverText();
                if (!string.IsNullOrEmpty(text))
                {
                    __result = text;
                }
            }
        }

        /// <summary>
        /// Sits on every player. On the owner's copy it turns a death into going down, keeps the downed player pinned
        /// and counts down; on everyone else's it lets a friend hold interact to bring them back.
        /// </summary>
        internal sealed class DownedBody : MonoBehaviour, Interactable
        {
            /// <summary>
            /// Static, so every DownedBody's Update adds to the same timing entry.
            /// </summary>
            private static readonly int UpdateTiming = Timing.Part("DownedBody.Update, every one of them");

            /// <summary>
            /// The fields below are kept per client and are not synced; only the mark in the ZDO is
            /// shared.
            /// </summary>
            private Player _player;
            private ZNetView _nview;
            private bool _registered;
            /// <summary>
            /// Time.time at which the owner's player bleeds out, set in GoDown.
            /// </summary>
            private float _until;
            /// <summary>
            /// Last time the countdown message was shown; GoDown sets it to 0 so the next Update
            /// shows it at once.
            /// </summary>
            private float _said;
            /// <summary>
            /// Starts at -100 so the first "nobody near" log is written straight away; after that
            /// it is written at most once every 30 seconds.
            /// </summary>
            private float _saidAlone = -100f;
            /// <summary>
            /// On the helper's client, the time of the last interact call and the hold built up so
            /// far.
            /// </summary>
            private float _heldAt;
            private float _progress;
            private bool _poseRefused;
            /// <summary>
            /// The companion reviving this player, plus the help time it has built up and when that
            /// time was last counted.
            /// </summary>
            private Character _helper;
            private float _helped;
            private float _helpedAt;
            /// <summary>
            /// Set by BleedOut so the next death check lets the death go through instead of downing
            /// again.
            /// </summary>
            private bool _bleeding;
            /// <summary>
            /// Latch on non-owner copies so each downing is announced once.
            /// </summary>
            private bool _sawDown;

            /// <summary>
            /// True only on the client that owns this player's network object, which is the one
            /// allowed to write the mark.
            /// </summary>
            internal bool Owns => _nview != null && _nview.IsValid() && _nview.IsOwner();

            internal string Name => _player == null ? "" : _player.GetPlayerName();

            /// <summary>
            /// Reads the same mark by key, bypassing IsDowned's cache; false while the view is
            /// missing or invalid.
            /// </summary>
            private bool Downed
            {
                get
                {
                    if (_nview == null || !_nview.IsValid())
                    {
                        return false;
                    }

                    ZDO zdo = _nview.GetZDO();
                    return zdo != null && zdo.GetBool(DownedKey, false);
                }
            }

            /// <summary>
            /// The view may not be valid yet here, so Ready is retried from Update and every other
            /// entry point.
            /// </summary>
            private void Awake()
            {
                _player = GetComponent<Player>();
                Ready();
            }

            /// <summary>
            /// Returns true once the player and a valid view exist; the RPC is registered once, on
            /// the first successful call.
            /// </summary>
            private bool Ready()
            {
                if (_nview == null)
                {
                    _nview = GetComponent<ZNetView>();
                }

                if (_player == null || _nview == null || !_nview.IsValid())
                {
                    return false;
                }

                if (!_registered)
                {
                    _registered = true;
                    _nview.Register<string>(ReviveRpc, OnRevived);
                    // On the owner, a mark already set when the body first becomes ready came from
                    // before, so it is cleared rather than left holding the player down.
                    if (_nview.IsOwner() && Downed)
                    {
                        Clear();
                        Plugin.Detail("Revive: this character was still marked down from an earlier session, so the mark has been cleared.");
                    }
                }

                return true;
            }

            /// <summary>True lets the death go ahead; false means the player went down, or stays down, instead.</summary>
            internal bool AllowDeath()
            {
                // Health above zero means the bleed-out death has passed, for example after a
                // respawn, so the flag is dropped and the next death can go down again.
                if (_bleeding && _player != null && _player.GetHealth() > 0f)
                {
                    _bleeding = false;
                }

                // Other clients, dead players and a bleed-out in progress all let the death run.
                if (!Ready() || !_nview.IsOwner() || _player.IsDead() || _bleeding)
                {
                    return true;
                }

                // A downed player whose health reached zero stays down: health is pinned back to 1
                // and the death is refused.
                if (Downed)
                {
                    Pin();
                    return false;
                }

                // With the feature off, or health still above zero, the game's check continues
                // unchanged.
                if (!On || _player.GetHealth() > 0f)
                {
                    return true;
                }

                Player friend = NearestFriend();
                // A companion is tried only when no player is near, and only for this client's own
                // player.
                if (friend == null && ByCompanions && _player == Player.m_localPlayer)
                {
                    Character companion = NearestCompanion();
                    if (companion != null)
                    {
                        GoDown(companion.GetHoverName(), companion.transform.position);
                        // Once the player is marked down, CompanionHelps in Update takes over,
                        // starting from zero help time.
                        _helper = companion;
                        _helped = 0f;
                        _helpedAt = 0f;
                        MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, Loc.T("revive_companion_coming", companion.GetHoverName()));
                        return false;
                    }
                }

                // Nobody near means the death runs as normal.
                if (friend == null)
                {
                    if (Time.time - _saidAlone > 30f)
                    {
                        _saidAlone = Time.time;
                        Plugin.Detail("Revive: nobody else was within " + Reach + " m, so this death ran as the game had it.");
                    }

                    return true;
                }

                GoDown(friend.GetPlayerName(), friend.transform.position);
                return false;
            }

            /// <summary>
            /// Finds the closest living, non-player character that passes Companion.IsYoursNearby,
            /// comparing squared distances against Reach squared (64 m gives 4096).
            /// </summary>
            private Character NearestCompanion()
            {
                List<Character> all = Character.GetAllCharacters();
                if (all == null)
                {
                    return null;
                }

                float best = Reach * Reach;
                Character nearest = null;
                foreach (Character character in all)
                {
                    if (character == null || character.IsPlayer() || character.IsDead() || !Companion.IsYoursNearby(character, _player))
                    {
                        continue;
                    }

                    // Using <= lets a character exactly at Reach count, and on a tie the later one
                    // in the list wins.
                    float distance = (character.transform.position - _player.transform.position).sqrMagnitude;
                    if (distance <= best)
                    {
                        best = distance;
                        nearest = character;
                    }
                }

                return nearest;
            }

            /// <summary>The companion walks over, then has to stay close for the hold time before the player comes back.</summary>
            private void CompanionHelps()
            {
                // With no helper, nothing happens and the player waits for a friend or the timer.
                if (_helper == null)
                {
                    return;
                }

                if (_helper.IsDead())
                {
                    _helper = null;
                    return;
                }

                MonsterAI ai = _helper.GetComponent<MonsterAI>();
                // While farther than 4.5 m the companion is given the player as follow target if
                // it has none, and no help time counts.
                if (Vector3.Distance(_helper.transform.position, _player.transform.position) > CompanionReach)
                {
                    if (ai != null && ai.GetFollowTarget() == null)
                    {
                        ai.SetFollowTarget(_player.gameObject);
                    }

                    return;
                }

                // Only gaps of up to a second are added, so time spent away or a first frame after
                // _helpedAt = 0 adds nothing; the time built up before is kept.
                float now = Time.time;
                if (now - _helpedAt <= 1f)
                {
                    _helped += now - _helpedAt;
                }

                // For example, with HoldFor 5 and frames 0.02 s apart, about 250 close frames
                // bring the player back.
                _helpedAt = now;
                if (_helped < HoldFor)
                {
                    return;
                }

                string name = _helper.GetHoverName();
                _helper = null;
                // Called directly rather than through the RPC, because this code runs on the
                // owner's copy; the sender is given as 0.
                OnRevived(0L, name);
            }

            /// <summary>
            /// Same search as NearestCompanion, but over players, skipping this player, the dead
            /// and anyone already down.
            /// </summary>
            private Player NearestFriend()
            {
                List<Player> all = Player.GetAllPlayers();
                if (all == null)
                {
                    return null;
                }

                float best = Reach * Reach;
                Player nearest = null;
                foreach (Player player in all)
                {
                    if (player == null || player == _player || player.IsDead() || IsDowned(player))
                    {
                        continue;
                    }

                    float distance = (player.transform.position - _player.transform.position).sqrMagnitude;
                    if (distance <= best)
                    {
                        best = distance;
                        nearest = player;
                    }
                }

                return nearest;
            }

            /// <summary>
            /// Marks the player down, starts the countdown, pins health, releases anything held and
            /// starts the pose; if there is no ZDO, nothing changes.
            /// </summary>
            private void GoDown(string who, Vector3 at)
            {
                ZDO zdo = _nview.GetZDO();
                if (zdo == null)
                {
                    return;
                }

                zdo.Set(DownedKey, true);
                _until = Time.time + Seconds;
                _said = 0f;
                Pin();
                LetGo();
                HoldPose();
                Plugin.Log.LogInfo("Revive: " + Name + " went down instead of dying, with " + who + " the nearest at "
                    + Mathf.RoundToInt(Vector3.Distance(at, _player.transform.position)) + " m, and has " + Mathf.RoundToInt(Seconds) + " s.");
            }

            /// <summary>Lets go of whatever the player was steering, sitting on, pulling or looking into.</summary>
            private void LetGo()
            {
                if (_player == null)
                {
                    return;
                }

                // Releases a doodad being controlled, then any attachment such as a seat.
                if (_player.GetDoodadController() != null)
                {
                    _player.StopDoodadControl();
                }

                if (_player.IsAttached())
                {
                    _player.AttachStop();
                }

                if (AutoRun != null)
                {
                    AutoRun.Invoke(_player) = false;
                }

                // Reads Vagon's static instance list through a field ref and detaches every cart
                // attached to this player.
                List<Vagon> carts = Carts == null ? null : Carts.Invoke();
                if (carts != null && CartDetach != null)
                {
                    foreach (Vagon cart in carts)
                    {
                        if (cart != null && cart.IsAttached(_player))
                        {
                            CartDetach.Invoke(cart, null);
                        }
                    }
                }

                // Only this client's window can be closed, so a remote player's copy skips it.
                if (_player == Player.m_localPlayer && InventoryGui.IsVisible() && InventoryGui.instance != null)
                {
                    InventoryGui.instance.Hide();
                }

                Rigidbody body = _player.GetComponent<Rigidbody>();
                // On the ground, horizontal speed and any upward speed are removed while falling
                // speed stays: (3, 2, -1) becomes (0, 0, 0) and (3, -4, 1) becomes (0, -4, 0).
                if (body != null && _player.IsOnGround())
                {
                    Vector3 velocity = body.velocity;
                    body.velocity = new Vector3(0f, Mathf.Min(0f, velocity.y), 0f);
                }
            }

            /// <summary>On other clients, says once that this player went down, if the local player is near enough to help.</summary>
            private void TellFriends()
            {
                // When the mark goes away the latch resets, so a later downing is announced again.
                if (!Downed)
                {
                    _sawDown = false;
                    return;
                }

                if (_sawDown)
                {
                    return;
                }

                // The latch is set before the checks below, so a player who was out of range at
                // that moment gets no message later.
                _sawDown = true;
                Player local = Player.m_localPlayer;
                if (local == null || local == _player || IsDowned(local) || MessageHud.instance == null)
                {
                    return;
                }

                float distance = Vector3.Distance(local.transform.position, _player.transform.position);
                if (distance <= Reach)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, Loc.T("revive_friend_down", Name, Mathf.RoundToInt(distance)));
                }
            }

            /// <summary>
            /// Called every owner frame while down, so any change to health is put back to 1.
            /// </summary>
            private void Pin()
            {
                if (_player != null)
                {
                    _player.SetHealth(PinnedHealth);
                }
            }

            /// <summary>
            /// Only the owner clears, and only when the mark is set; the companion helper is
            /// dropped and the pose ended.
            /// </summary>
            internal void Clear()
            {
                if (_nview == null || !_nview.IsValid() || !_nview.IsOwner())
                {
                    return;
                }

                ZDO zdo = _nview.GetZDO();
                if (zdo == null || !zdo.GetBool(DownedKey, false))
                {
                    return;
                }

                zdo.Set(DownedKey, false);
                _helper = null;
                StopPose();
            }

            /// <summary>
            /// Starts the pose only when no emote is set on the ZDO, so an emote already running is
            /// left in place; Update calls this every frame, so a refused pose is retried.
            /// </summary>
            private void HoldPose()
            {
                ZDO zdo = _nview == null ? null : _nview.GetZDO();
                if (zdo == null || zdo.GetString(ZDOVars.s_emote, "") != "")
                {
                    return;
                }

                if (_player.StartEmote(Emote, false))
                {
                    return;
                }

                // The refusal is logged once per body, not every frame.
                if (!_poseRefused)
                {
                    _poseRefused = true;
                    Plugin.Detail("Revive: the " + Emote + " pose was refused the first time, so it is being tried again every frame until it takes.");
                }
            }

            private void StopPose()
            {
                ZDO zdo = _nview == null ? null : _nview.GetZDO();
                if (zdo == null)
                {
                    return;
                }

                // When an emote is set, its ID on the ZDO is raised by one and its name is
                // emptied.
                if (zdo.GetString(ZDOVars.s_emote, "") != "")
                {
                    zdo.Set(ZDOVars.s_emoteID, zdo.GetInt(ZDOVars.s_emoteID, 0) + 1, false);
                    zdo.Set(ZDOVars.s_emote, "");
                }
            }

            /// <summary>
            /// Only the owner of a downed player can bleed out; other calls do nothing.
            /// </summary>
            internal void BleedOut(string why)
            {
                if (!Owns || !Downed)
                {
                    return;
                }

                // The mark is cleared first so the next death check does not just pin the player
                // again; setting health to zero leaves that check to run the death.
                Clear();
                _bleeding = true;
                _player.SetHealth(0f);
                Plugin.Log.LogInfo("Revive: " + Name + " died while down because " + why + ".");
                if (_player == Player.m_localPlayer && MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Loc.T("revive_bled_out"));
                }
            }

            /// <summary>
            /// Handler for ReviveRpc and for a companion's revive; it acts only on the owner's copy
            /// of a downed player, so repeated or late calls do nothing.
            /// </summary>
            private void OnRevived(long sender, string name)
            {
                if (!Ready() || !_nview.IsOwner() || !Downed)
                {
                    return;
                }

                Clear();
                // Max health times Share percent, at least 1: 150 max at 30% gives 45, and 2 max
                // at 1% gives 0.02, raised to 1.
                float health = Mathf.Max(1f, _player.GetMaxHealth() * Share / 100f);
                _player.SetHealth(health);
                Plugin.Log.LogInfo("Revive: " + Name + " was pulled back up by " + name + " at " + Mathf.RoundToInt(health) + " health.");
                if (_player == Player.m_localPlayer && MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Loc.T("revive_saved_by", name));
                }
            }

            internal string HoverText()
            {
                if (!Ready() || !Downed)
                {
                    return "";
                }

                string text = Loc.T("revive_down_name", Name);
                // Progress is shown only while the hold is live, meaning the last interact was
                // within 0.5 s: 2.5 s held of 5 shows 50%.
                float done = Time.time - _heldAt > HoldGap ? 0f : Mathf.Clamp01(_progress / HoldFor);
                if (done > 0f)
                {
                    return text + "\n" + Loc.T("revive_progress", Mathf.RoundToInt(done * 100f));
                }

                return text + "\n[<color=yellow><b>" + Localization.instance.Localize("$KEY_Use") + "</b></color>] " + Loc.T("revive_hold");
            }

            /// <summary>
            /// Runs on the client of whoever is interacting, using that client's copy of this body;
            /// the alternate interact does nothing.
            /// </summary>
            public bool Interact(Humanoid user, bool hold, bool alt)
            {
                if (!Ready() || !Downed || alt)
                {
                    return false;
                }

                float now = Time.time;
                float gap = now - _heldAt;
                // The first call after a pause longer than HoldGap starts from zero; after that
                // each call adds the time since the previous one, so a steady hold builds up real
                // seconds.
                if (gap > HoldGap)
                {
                    _progress = 0f;
                }
                else
                {
                    _progress += gap;
                }

                _heldAt = now;
                if (_progress < HoldFor)
                {
                    return false;
                }

                // Progress and timestamp are reset so the next hold starts fresh.
                _progress = 0f;
                _heldAt = 0f;
                Player helper = user as Player;
                string name = helper == null ? "" : helper.GetPlayerName();
                // The helper's player name travels with the RPC; a non-player user sends an empty
                // name.
                _nview.InvokeRPC(ReviveRpc, name);
                if (helper == Player.m_localPlayer && MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Loc.T("revive_you_saved", Name));
                }

                return true;
            }

            /// <summary>
            /// Items cannot be used on a downed player.
            /// </summary>
            public bool UseItem(Humanoid user, ItemDrop.ItemData item)
            {
                return false;
            }

            private static bool GiveUpKeyed()
            {
                // A shortcut whose main key is None counts as no give-up key.
                return GiveUpKey != null && GiveUpKey.Value.MainKey != KeyCode.None;
            }

            private static string GiveUpName()
            {
                return GiveUpKeyed() ? GiveUpKey.Value.ToString() : "";
            }

            private static bool GiveUpNow()
            {
                // The key is ignored while chat has focus or the console is open, and also when
                // there is no chat.
                if (!GiveUpKeyed() || Chat.instance == null || Chat.instance.HasFocus() || Console.IsVisible())
                {
                    return false;
                }

                KeyboardShortcut shortcut = GiveUpKey.Value;
                // The main key must be reported by Keys.Down and every modifier by Keys.Held.
                if (!Keys.Down(shortcut.MainKey))
                {
                    return false;
                }

                foreach (KeyCode modifier in shortcut.Modifiers)
                {
                    if (!Keys.Held(modifier))
                    {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Every return inside the try still reaches the finally, so each frame's time is
            /// recorded.
            /// </summary>
            private void Update()
            {
                long started = Timing.Begin();
                try
                {
                    if (!Ready())
                    {
                        return;
                    }

                    // Non-owner copies only announce the downing; all state changes happen on the
                    // owner.
                    if (!_nview.IsOwner())
                    {
                        TellFriends();
                        return;
                    }

                    if (!Downed)
                    {
                        return;
                    }

                    Pin();
                    LetGo();
                    HoldPose();
                    CompanionHelps();
                    // CompanionHelps may have revived the player, so the mark is checked again
                    // before the countdown.
                    if (!Downed)
                    {
                        return;
                    }

                    float left = _until - Time.time;
                    if (left <= 0f)
                    {
                        BleedOut("the time ran out");
                        return;
                    }

                    // Giving up is read only on the client whose own player this is.
                    if (_player == Player.m_localPlayer && GiveUpNow())
                    {
                        BleedOut("they gave up waiting");
                        return;
                    }

                    // The countdown message is repeated at most once a second and rounds up, so
                    // 12.3 s left shows 13.
                    if (_player == Player.m_localPlayer && Time.time - _said >= 1f && MessageHud.instance != null)
                    {
                        _said = Time.time;
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                            Loc.T(GiveUpKeyed() ? "revive_you_are_down_key" : "revive_you_are_down", Mathf.CeilToInt(left), GiveUpName()));
                    }
                }
                finally
                {
                    Timing.Add(UpdateTiming, started);
                }
            }
        }
    }

    /// <summary>
    /// Turns its transform about its local right axis every frame.
    /// </summary>
    internal sealed class RidillSpin : MonoBehaviour
    {
        /// <summary>
        /// Degrees a second: 1440 is four full turns.
        /// </summary>
        internal float Rate = 1440f;
        private void Update() => transform.Rotate(Vector3.right, Rate * Time.deltaTime);
    }
}
