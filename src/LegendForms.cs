/*
 * Lets a legend item switch between its own shape and a great grip borrowed from another weapon,
 * and throws slash projectiles and held-key finishers from it. Setup builds and caches the great
 * grip for each legend. Catch records the legend's own shape the first time Turn swaps it. Turn
 * writes the chosen shape into the item's shared data, flips the visible model and publishes the
 * shape number on the player's ZDO, which Seen reads to show other players' legends. The
 * StartAttack patches hold back the secondary attack and schedule a delayed slash, which Tick
 * fires. Tick also reads the turn key, so it has to run every frame because it adds up
 * Time.deltaTime. All the static press, throw and aura state belongs to the local player only.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using CysaRa.Api;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Two shapes in one hand. A legend with a form can take a great grip: it wears another
    /// weapon's way of swinging, with its own bite and reach scaled by the form. Returning lays
    /// the borrowed shape down and raises its own again. Swings in the grip throw the legend's
    /// slash, and a held key winds up a finisher.
    /// </summary>
    [HarmonyPatch]
    internal static class LegendForms
    {
        internal const string SlashTail = "_Slash";
        internal const string GreatSlashTail = "_GreatSlash";
        internal const string FinishTail = "_Finish";

        /// <summary>
        /// The number of swings per thrown slash. CountTheSwing throws when the running count
        /// divides evenly by this number, so 1 throws on every counted swing in either shape.
        /// </summary>
        private const int SlashEvery = 1;
        private const int GreatSlashEvery = 1;

        /// <summary>A key press shorter than this turns the great grip; held this long, it winds up a finisher.</summary>
        private const float TurnHold = 0.85f;
        /// <summary>How high above the feet the slash is first seen.</summary>
        private const float SlashLift = 1.1f;
        /// <summary>How far ahead along the gaze the slash is seen (before growth).</summary>
        private const float SlashAhead = 1.4f;
        /// <summary>How much larger a finisher's slash is than a normal one, before wind-up.</summary>
        private const float FinishWide = 2.6f;
        /// <summary>The longest a finisher remembers being wound up for.</summary>
        private const float WindFull = 1.5f;
        /// <summary>How far ahead of the feet a grounded finisher is dealt.</summary>
        private const float FinishAhead = 11f;
        /// <summary>A ground finisher's damage over the wave's own share, dealt once.</summary>
        private const float FinishBite = 3.4f;

        /// <summary>The key that turns a legend and winds up its finisher.</summary>
        internal static ConfigEntry<KeyboardShortcut> TurnKey;

        /// <summary>The ZDO key a body publishes its shape under: 0 own shape, 1 great grip.</summary>
        internal const string FormKey = "MP_LegendForm";

        /// <summary>
        /// The local hand's current shape, 0 own and 1 great grip. Turn sets it, and Forget, Rest
        /// and a spawn set it back to 0. Greater reads this value, while GreaterOf reads the
        /// per-legend Forms entry.
        /// </summary>
        private static int _form;
        /// <summary>
        /// Seconds the turn key has been held in the current press. Releasing the key reads it and
        /// then zeroes it.
        /// </summary>
        private static float _pressed;
        /// <summary>
        /// Set once a held press has passed TurnHold with the charge ready, so the finisher message
        /// shows only once and release looses a finisher instead of turning.
        /// </summary>
        private static bool _fired;
        /// <summary>
        /// Seconds wound up since _fired was set, capped at WindFull. On release it becomes the
        /// finisher's factor.
        /// </summary>
        private static float _wound;
        /// <summary>
        /// Delay from a swing's start to its slash leaving, in seconds: 0.34 in the own shape and
        /// 0.58 in the great grip.
        /// </summary>
        private const float LesserWindUp = 0.34f;
        private const float GreaterWindUp = 0.58f;
        /// <summary>
        /// The name of the child object that Aura hangs under the right-hand item instance, and
        /// finds again by this name.
        /// </summary>
        internal const string AuraName = "MP_LegendAura";
        /// <summary>
        /// The Time.time at which a pending slash leaves. A value of 0 means nothing is pending.
        /// The three fields below are captured at swing start, so the slash uses the legend, cut
        /// and item as they were then.
        /// </summary>
        private static float _throwAt;
        /// <summary>
        /// True only during Tapped's own StartAttack call, so HoldTheSecond lets that one secondary
        /// attack through.
        /// </summary>
        private static bool _letSecond;
        /// <summary>
        /// Set when Tapped has already turned during the current hold, so holding longer does not
        /// turn again and the release does not count as a tap.
        /// </summary>
        private static bool _turned;
        private static Legend _throwing;
        private static LegendSlash _throwCut;
        private static ItemDrop.ItemData _throwWith;
        /// <summary>
        /// A cache for Aura: the right-hand instance last handled, the aura found or made on it,
        /// and whether either has been set yet.
        /// </summary>
        private static GameObject _auraRight;
        private static Transform _auraWorn;
        private static bool _auraKnown;

        /// <summary>Raised after a legend changed its shape in the local player's hand.</summary>
        internal static event Action<Player, Legend, ItemDrop.ItemData> Turned;

        internal static bool Greater { get { return _form == 1; } }
        /// <summary>
        /// A null legend, or one with no Forms entry, counts as the own shape.
        /// </summary>
        internal static bool GreaterOf(Legend legend) { int f; return legend != null && Forms.TryGetValue(legend, out f) && f == 1; }

        /// <summary>The slash to throw: the great grip's own when the legend is in it and has one, else the legend's own.</summary>
        internal static LegendSlash Cutting(Legend legend)
        {
            if (legend == null) return null;
            // Falls back to the legend's own slash when the great grip has no slash of its own or
            // the legend is not in it.
            return GreaterOf(legend) && legend.Form != null && legend.Form.Slash != null ? legend.Form.Slash : legend.Slash;
        }

        /// <summary>The legend a hand holds when it has a great grip set up, or null.</summary>
        internal static Legend TurnOf(ItemDrop.ItemData.SharedData shared)
        {
            // Returns null early while no great grip has been set up, which skips the legend
            // lookup.
            if (shared == null || Greaters.Count == 0) return null;
            Legend legend = SupporterLegendaries.Of(shared);
            // Only legends that Setup accepted pass this check, because Greaters is filled only
            // there.
            return legend != null && legend.Form != null && Greaters.ContainsKey(legend) ? legend : null;
        }

        /// <summary>The legend's own shape, remembered the first time it is asked for. When the item already
        /// wears the great grip, the own shape is taken from the legend's base item instead.</summary>
        private static Shape Catch(Legend legend, ItemDrop.ItemData.SharedData shared)
        {
            Shape own;
            // The first answer is cached and returned from then on, until Forget removes it.
            if (Lessers.TryGetValue(legend, out own)) return own;
            ItemDrop.ItemData.SharedData source = shared;
            Shape great;
            // The item counts as already wearing the great grip in two cases: its swing is the
            // very Attack object that Wear assigned from the great shape, or both its pose and its
            // item type match the great shape.
            if (Greaters.TryGetValue(legend, out great)
                && (shared.m_attack == great.Swing || (shared.m_animationState == great.Pose && shared.m_itemType == great.Kind)))
            {
                // In that case the shared data holds borrowed values, so the swing, type and pose
                // are taken from the legend's base prefab instead, when it has a primary attack.
                GameObject prefab = PrefabManager.Instance.GetPrefab(legend.Base);
                ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null && drop.m_itemData.m_shared.m_attack != null)
                {
                    source = drop.m_itemData.m_shared;
                    Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " was already in its great grip when its own shape was asked for, so its own shape is taken from " + legend.Base + ".");
                }
            }
            ItemDrop.ItemData.ItemType kind;
            ItemDrop.ItemData.AnimationState pose;
            Attack swing, second;
            // AsMade fills the item type, pose and both swings from the source. The swing may come
            // back null, which is why the source's own m_attack is the fallback below.
            TwoHandsAsOne.AsMade(source, out kind, out pose, out swing, out second);
            // When the item was read directly, its current type, pose and secondary attack are
            // kept, and the primary comes from SpearsForward.Original. Damages, force and block
            // are always read from the item itself.
            bool same = source == shared;
            own = new Shape
            {
                Kind = same ? source.m_itemType : kind,
                Pose = same ? source.m_animationState : pose,
                Swing = same ? SpearsForward.Original(shared) : (swing ?? source.m_attack).Clone(),
                Second = same ? shared.m_secondaryAttack : (second != null ? second.Clone() : null),
                Bite = shared.m_damages,
                Force = shared.m_attackForce,
                Block = shared.m_blockPower,
                Model = legend.Model
            };
            // Here the item's numbers are the great grip's, so the factors that Setup multiplied
            // in are divided back out, with Mathf.Max(0.05f) keeping the divisor positive.
            // Example: Reach 2 turns a great force of 60 back into 30, and a great block of 28.8
            // returns to 24.
            if (!same && great != null)
            {
                HitData.DamageTypes bite = shared.m_damages;
                bite.Modify(1f / Mathf.Max(0.05f, legend.Form.Bite));
                own.Bite = bite;
                own.Force = shared.m_attackForce / Mathf.Max(0.05f, legend.Form.Reach);
                own.Block = shared.m_blockPower / 1.2f;
            }
            Lessers[legend] = own;
            return own;
        }

        /// <summary>A readable account of an item's swings and how it is held.</summary>
        internal static string Moves(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) return "nothing";
            // A chained attack is written with its level range. An animation "x" with three chain
            // levels reads "x0..2"; with one level or fewer it reads just "x".
            string primary = shared.m_attack == null
                ? "none"
                : shared.m_attack.m_attackAnimation + (shared.m_attack.m_attackChainLevels > 1 ? "0.." + (shared.m_attack.m_attackChainLevels - 1) : "");
            // A secondary attack with an empty animation name counts as none.
            string secondary = shared.m_secondaryAttack == null || string.IsNullOrEmpty(shared.m_secondaryAttack.m_attackAnimation)
                ? "none"
                : shared.m_secondaryAttack.m_attackAnimation;
            return "primary " + primary + ", secondary " + secondary + ", held as " + shared.m_itemType + " with the " + shared.m_animationState + " pose";
        }

        /// <summary>The account of the weapon in a player's hand, for the chat command.</summary>
        internal static string Moves(Player player)
        {
            ItemDrop.ItemData worn = player == null ? null : player.GetCurrentWeapon();
            if (worn == null || worn.m_shared == null) return Loc.T("legend_command_moves_none");
            Legend legend = SupporterLegendaries.Of(worn.m_shared);
            // A legend with no form reads as one-shaped. Otherwise it reads as great or own,
            // according to its Forms entry.
            string shape = legend == null || legend.Form == null
                ? Loc.T("legend_command_moves_one")
                : (GreaterOf(legend) ? Loc.T("legend_command_moves_greater") : Loc.T("legend_command_moves_lesser"));
            // Uses the legend's own name when there is one, else the item name, localized when
            // Localization exists.
            string name = legend != null
                ? SupporterLegendaries.NameOf(legend)
                : (Localization.instance != null ? Localization.instance.Localize(worn.m_shared.m_name) : worn.m_shared.m_name);
            string text = Loc.T("legend_command_moves", name, Moves(worn.m_shared), shape);
            // The same account is also written to the log, naming the prefab.
            Plugin.Log.LogInfo("Supporter legendaries: " + (legend != null ? legend.Prefab : worn.m_shared.m_name) + " in the hand: " + Moves(worn.m_shared) + ", " + (GreaterOf(legend) ? "great" : "own") + " shape.");
            return text;
        }

        /// <summary>
        /// Drops every cached shape, count, form and hash entry for one legend and cancels a
        /// pending slash that was meant for it. The local form goes to 0 whichever legend is held.
        /// </summary>
        internal static void Forget(Legend legend)
        {
            if (legend == null) return;
            Greaters.Remove(legend);
            Lessers.Remove(legend);
            Swung.Remove(legend);
            Forms.Remove(legend);
            if (!string.IsNullOrEmpty(legend.Prefab)) ByHash.Remove(legend.Prefab.GetStableHashCode());
            if (_throwing == legend)
            {
                _throwAt = 0f;
                _throwing = null;
                _throwCut = null;
                _throwWith = null;
            }
            _form = 0;
        }

        /// <summary>Builds the great grip of a legend from the item its form names.</summary>
        internal static bool Setup(Legend legend, ItemDrop.ItemData.SharedData shared)
        {
            // Refuses without a form, without shared data, or without a primary attack on the
            // item.
            if (legend.Form == null || shared == null || shared.m_attack == null) return false;
            // A second call keeps the existing great grip and does not rebuild it.
            if (Greaters.ContainsKey(legend)) return true;
            GameObject prefab = PrefabManager.Instance.GetPrefab(legend.Form.From);
            ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop == null)
            {
                Plugin.Log.LogWarning("Supporter legendaries: the game has no " + legend.Form.From + " to take the great grip from, so " + legend.Prefab + " keeps one shape.");
                return false;
            }
            ItemDrop.ItemData.SharedData lender = drop.m_itemData.m_shared;
            if (lender.m_attack == null)
            {
                Plugin.Log.LogWarning("Supporter legendaries: " + legend.Form.From + " has no swing to lend, so " + legend.Prefab + " keeps one shape.");
                return false;
            }
            // The great grip keeps the legend's own damages, scaled by Form.Bite. With a "slash"
            // cut, compared ignoring case, pierce and blunt are folded into slash. Example: Bite
            // 1.5 on 20 slash and 10 pierce gives 30 slash and 15 pierce, which becomes 45 slash.
            HitData.DamageTypes bite = shared.m_damages;
            bite.Modify(legend.Form.Bite);
            if (string.Equals(legend.Form.Cut, "slash", StringComparison.OrdinalIgnoreCase))
            {
                bite.m_slash += bite.m_pierce + bite.m_blunt;
                bite.m_pierce = 0f;
                bite.m_blunt = 0f;
            }
            ItemDrop.ItemData.ItemType kind;
            ItemDrop.ItemData.AnimationState pose;
            Attack swing, second;
            // Only the motion comes from the lender: its type, pose and swings. Force is the
            // legend's force times Reach, and block is the legend's block times 1.2. Catch divides
            // these factors back out.
            TwoHandsAsOne.AsMade(lender, out kind, out pose, out swing, out second);
            Greaters[legend] = new Shape
            {
                Kind = kind,
                Pose = pose,
                Swing = (swing ?? lender.m_attack).Clone(),
                Second = second != null ? second.Clone() : null,
                Bite = bite,
                Force = shared.m_attackForce * legend.Form.Reach,
                Block = shared.m_blockPower * 1.2f,
                Model = legend.Form.Model
            };
            // The swing count starts over whenever a great grip is set up.
            Swung[legend] = 0;
            // The key is the stable hash of the prefab name, so Seen can look a legend up from the
            // hash VisEquipment keeps for its right-hand item.
            if (!string.IsNullOrEmpty(legend.Prefab)) ByHash[legend.Prefab.GetStableHashCode()] = legend;
            Plugin.Log.LogInfo("Supporter legendaries: " + legend.Prefab + " in its own shape: " + Moves(shared) + "; in its great grip from " + legend.Form.From + ": " + Moves(lender) + ".");
            return true;
        }

        /// <summary>
        /// Writes a shape straight into the shared data and then lets SpearsForward.Refit adjust
        /// the result. Swing and Second are assigned by reference, which is how Catch and OwnSwing
        /// later recognise the great grip's swing.
        /// </summary>
        internal static void Wear(ItemDrop.ItemData.SharedData shared, Shape shape)
        {
            shared.m_itemType = shape.Kind;
            shared.m_animationState = shape.Pose;
            shared.m_attack = shape.Swing;
            shared.m_secondaryAttack = shape.Second;
            shared.m_damages = shape.Bite;
            shared.m_attackForce = shape.Force;
            shared.m_blockPower = shape.Block;
            SpearsForward.Refit(shared);
        }

        /// <summary>The legend's own swing while it wears its great grip, or null.</summary>
        internal static Attack OwnSwing(ItemDrop.ItemData.SharedData shared)
        {
            // Returns a swing only when the item's primary attack is the great shape's own Attack
            // object and the own shape has already been caught.
            if (shared == null || Greaters.Count == 0) return null;
            Legend legend = SupporterLegendaries.Of(shared);
            Shape great, own;
            if (legend == null || !Greaters.TryGetValue(legend, out great) || great == null || shared.m_attack != great.Swing
                || !Lessers.TryGetValue(legend, out own) || own == null) return null;
            return own.Swing;
        }

        /// <summary>
        /// Walks every descendant, including inactive ones. Children named after either model are
        /// shown only when they match the shape's model, and other children are left alone. Both
        /// model names are read, so the legend needs a Form.
        /// </summary>
        private static void Flip(Transform under, Legend legend, Shape shape)
        {
            if (under == null) return;
            foreach (Transform child in under.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == legend.Model || child.name == legend.Form.Model)
                    child.gameObject.SetActive(child.name == shape.Model);
            }
        }

        /// <summary>
        /// Flips the template prefab's "attach" child and the live right- and left-hand instances.
        /// The reflected accessors may be null, and each one is skipped then.
        /// </summary>
        private static void Show(Player player, Legend legend, Shape shape)
        {
            GameObject made = legend.Made;
            Flip(made == null ? null : made.transform.Find("attach"), legend, shape);
            VisEquipment vis = player == null ? null : player.GetVisEquipment();
            if (vis == null) return;
            if (RightInstance != null)
            {
                GameObject right = RightInstance(vis);
                if (right != null) Flip(right.transform, legend, shape);
            }
            if (LeftInstance != null)
            {
                GameObject left = LeftInstance(vis);
                if (left != null) Flip(left.transform, legend, shape);
            }
            // Zeroes the stored item hashes so they no longer match the held item when
            // VisEquipment next compares them.
            if (RightHash != null) RightHash(vis) = 0;
            if (LeftHash != null) LeftHash(vis) = 0;
        }

        /// <summary>Turns the held legend between its own shape and its great grip.</summary>
        internal static bool Turn(Player player, ItemDrop.ItemData held)
        {
            ItemDrop.ItemData.SharedData shared = held == null ? null : held.m_shared;
            Legend legend = TurnOf(shared);
            // Refuses while the player is dead, attacking or dodging, or when the legend has no
            // great grip.
            if (player == null || legend == null || player.IsDead() || player.InAttack() || player.InDodge()) return false;
            if (!player.IsItemEquiped(held)) return false;
            // The own shape is caught before the first swap, while the item still wears it.
            // Otherwise it would have to be recovered from the base prefab.
            Shape own = Catch(legend, shared);
            // Toggles from this legend's Forms entry, not from _form, so the new value is the
            // opposite of the legend's last recorded shape.
            _form = GreaterOf(legend) ? 0 : 1;
            Forms[legend] = _form;
            Shape shape = Greater ? Greaters[legend] : own;
            // The item is unequipped, reshaped, shown and equipped again, so that equipping sees
            // the new type, pose and swings.
            player.UnequipItem(held, false);
            Wear(shared, shape);
            Show(player, legend, shape);
            player.EquipItem(held, false);
            // SetupAnimationState is invoked through reflection with no arguments, and skipped
            // when the method was not found.
            if (PoseAgain != null) PoseAgain.Invoke(player, null);
            Publish(player, _form);
            // A legend-specific message key from LegendCharge.Own wins. Otherwise the general
            // greater or lesser key is used.
            string key = LegendCharge.Own(legend, Greater ? "_form_greater" : "_form_lesser");
            player.Message(MessageHud.MessageType.Center, Loc.T(key ?? (Greater ? "legend_form_greater" : "legend_form_lesser")));
            Plugin.Log.LogInfo("Supporter legendaries: " + legend.Prefab + " took its " + (Greater ? "greater" : "lesser") + " shape: " + Moves(shared) + ".");
            Turned?.Invoke(player, legend, held);
            return true;
        }

        /// <summary>The secondary attack of a legend with a great grip is kept for the turn key.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static bool HoldTheSecond(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            // Primary attacks, and every attack while no great grip exists, run as normal.
            if (!secondaryAttack || Greaters.Count == 0) return true;
            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer) return true;
            ItemDrop.ItemData worn = player.GetCurrentWeapon();
            // Skipping the original and returning false blocks the local player's secondary attack
            // on a turnable legend, except during Tapped's call, when _letSecond is true.
            if (worn == null || TurnOf(worn.m_shared) == null || _letSecond) return true;
            __result = false;
            return false;
        }

        /// <summary>Counts the local player's swings and schedules the slash for the ones that throw it.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static void CountTheSwing(Humanoid __instance, bool __result, bool secondaryAttack)
        {
            // Counts only attacks that actually started, by the local player, with a turnable
            // legend that has a built slash, and only when LegendWaking.Opens allows it.
            if (!__result || Greaters.Count == 0 || __instance == null) return;
            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer) return;
            ItemDrop.ItemData worn = player.GetCurrentWeapon();
            Legend legend = TurnOf(worn == null ? null : worn.m_shared);
            LegendSlash slash = Cutting(legend);
            if (legend == null || slash == null || slash.Made == null || !LegendWaking.Opens(worn, 1)) return;
            int swung;
            Swung.TryGetValue(legend, out swung);
            swung++;
            Swung[legend] = swung;
            int every = GreaterOf(legend) ? GreatSlashEvery : SlashEvery;
            if (swung % every != 0) return;
            // A new swing before the pending slash leaves overwrites it. Two swings within 0.34 s
            // in the own shape therefore throw one slash, built from the later swing.
            _throwing = legend;
            _throwCut = slash;
            _throwWith = worn;
            _throwAt = Time.time + (GreaterOf(legend) ? GreaterWindUp : LesserWindUp);
        }

        internal static void Throw(Player player, Legend legend, ItemDrop.ItemData held, LegendSlash slash, float grow)
        {
            if (player == null || slash == null || slash.Made == null) return;
            // Aims along the eye, or along the body when there is no eye. Example: radius 2 and
            // grow 1 place the slash 1.4 + 1.24 = 2.64 ahead and 1.1 above the feet.
            Vector3 aim = (player.m_eye != null ? player.m_eye : player.transform).forward;
            float ahead = SlashAhead + slash.Radius * 0.62f * grow;
            Vector3 at = player.transform.position + Vector3.up * SlashLift + aim * ahead;
            GameObject shadow = UnityEngine.Object.Instantiate(slash.Made, at, Quaternion.LookRotation(aim, Vector3.up));
            if (!shadow.activeSelf) shadow.SetActive(true);
            float size = LegendGrowth.Loud(held) * grow * LegendFx.Big(0.9f, 1.15f);
            // Only the width and height grow. Depth keeps the slash's own Spread.z.
            shadow.transform.localScale = new Vector3(slash.Spread.x * size, slash.Spread.y * size, slash.Spread.z);
            IProjectile projectile = shadow.GetComponent<IProjectile>();
            // A slash prefab with no projectile is placed but deals nothing.
            if (projectile == null) return;
            // Damage is the held item's damage times Share times grow. With no item, the damage
            // starts from the default value.
            HitData.DamageTypes bite = held != null ? held.GetDamage() : default(HitData.DamageTypes);
            bite.Modify(slash.Share * grow);
            HitData hit = new HitData();
            hit.m_damage = bite;
            hit.SetAttacker(player);
            projectile.Setup(player, aim * slash.Speed, -1f, hit, held, null);
            Projectile flight = shadow.GetComponent<Projectile>();
            // The lifetime is set after Setup, so it holds whatever Setup left.
            if (flight != null) flight.m_ttl = slash.Life;
            LegendReach reach = shadow.GetComponent<LegendReach>();
            if (reach != null)
            {
                reach.Blast = slash.Radius * LegendGrowth.Reach(held) * grow;
                // A finisher's grow is at least 2.6 (FinishWide times a wind-up factor of 1 or
                // more), which is above WindFull. Finishers therefore always get Arm 0 and Chance
                // 1, and ordinary slashes, at grow 1, never do.
                if (grow > WindFull)
                {
                    reach.Arm = 0f;
                    reach.Chance = 1f;
                }
            }
        }

        /// <summary>Lays a legend's great grip down and gives its item back its own shape.</summary>
        internal static void Rest(Legend legend)
        {
            Shape own;
            // Does nothing for a legend whose own shape was never caught.
            if (legend == null || !Lessers.TryGetValue(legend, out own)) return;
            GameObject made = legend.Made;
            ItemDrop drop = made == null ? null : made.GetComponent<ItemDrop>();
            // Writes the own shape onto the template prefab's item data and flips its attach
            // models. Nothing is published here.
            if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null) Wear(drop.m_itemData.m_shared, own);
            Flip(made == null ? null : made.transform.Find("attach"), legend, own);
            Forms.Remove(legend);
            _form = 0;
        }

        private static void Publish(Player player, int form)
        {
            // Uses the reflected m_nview when it is available, else the ZNetView component. Only
            // the owner of the view writes.
            ZNetView view = player == null ? null : (BodyView != null ? BodyView(player) : player.GetComponent<ZNetView>());
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            // Skips the write when the form was already published and the ZDO still holds it. This
            // makes the call from every Tick cheap, and _published set to -1 forces the next
            // write.
            if (_published == form && view.GetZDO().GetInt(FormHash, 0) == form) return;
            view.GetZDO().Set(FormHash, form, false);
            _published = form;
        }

        /// <summary>Shows other players' legends in the shape they published.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        private static void Seen(VisEquipment __instance)
        {
            // Runs after every equipment update, but acts only on a right-hand item whose hash
            // belongs to a legend with a form.
            if (ByHash.Count == 0 || __instance == null || RightInstance == null || RightHash == null) return;
            GameObject right = RightInstance(__instance);
            Legend legend;
            if (right == null || !ByHash.TryGetValue(RightHash(__instance), out legend) || legend.Form == null) return;
            Player local = Player.m_localPlayer;
            // The local player is skipped, because Turn's own Show flips its models.
            if (local != null && __instance.gameObject == local.gameObject) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            int form = view != null && view.IsValid() && view.GetZDO() != null ? view.GetZDO().GetInt(FormHash, 0) : 0;
            int shown;
            // Shown remembers the last form applied to each instance, so models flip only on a
            // change. A newly made instance is not in the map yet, so it gets flipped.
            if (Shown.TryGetValue(right, out shown) && shown == form) return;
            // Once more than 32 instances are remembered, entries whose objects were destroyed,
            // which Unity compares equal to null, are gathered in Stale and removed afterwards,
            // because a dictionary cannot change while it is enumerated.
            if (Shown.Count > 32)
            {
                foreach (KeyValuePair<GameObject, int> entry in Shown)
                {
                    if (entry.Key == null) Stale.Add(entry.Key);
                }
                foreach (GameObject gone in Stale) Shown.Remove(gone);
                Stale.Clear();
            }
            Shown[right] = form;
            string model = form == 1 ? legend.Form.Model : legend.Model;
            foreach (Transform child in right.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == legend.Model || child.name == legend.Form.Model)
                    child.gameObject.SetActive(child.name == model);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void RestOnSpawn(Player __instance)
        {
            // The press and wind-up state is cleared before the local-player check, so this
            // happens whichever player spawns.
            _pressed = 0f;
            _fired = false;
            _wound = 0f;
            _form = 0;
            if (__instance == null || __instance != Player.m_localPlayer) return;
            Forms.Clear();
            // Setting _published to -1 forces Publish to write 0 even if the ZDO already holds it.
            _published = -1;
            Publish(__instance, 0);
            if (Lessers.Count == 0) return;
            // Gives every legend with a caught own shape its own shape back. Rest skips the
            // others.
            foreach (Legend legend in SupporterLegendaries.All) Rest(legend);
            Plugin.Detail("Supporter legendaries: the shapes were laid to rest on waking.");
        }

        private static void Aura(Player player, bool wanted)
        {
            VisEquipment vis = player == null ? null : player.GetVisEquipment();
            if (vis == null || RightInstance == null) return;
            GameObject right = RightInstance(vis);
            if (right == null) return;
            // The cached state is trusted only for the same right-hand instance, still alive, and
            // only when the aura's presence already matches the request.
            if (_auraKnown && ReferenceEquals(right, _auraRight) && right == _auraRight)
            {
                // When the aura is wanted, a destroyed aura counts as missing. When it is not
                // wanted, only a cleared reference counts as done.
                if (wanted ? _auraWorn != null : (object)_auraWorn == null) return;
            }
            Transform hung = right.transform.Find(AuraName);
            _auraRight = right;
            _auraKnown = true;
            if (!wanted)
            {
                if (hung != null) UnityEngine.Object.Destroy(hung.gameObject);
                _auraWorn = null;
                return;
            }
            if (hung != null)
            {
                _auraWorn = hung;
                return;
            }
            GameObject aura = new GameObject(AuraName);
            _auraWorn = aura.transform;
            aura.transform.SetParent(right.transform, false);
            aura.transform.localPosition = Vector3.zero;
            aura.transform.localRotation = Quaternion.identity;
            // Lamp lights the new child, and Mist is made on the hand instance. The mist is then
            // moved under the aura, keeping its world position, so removing the aura removes the
            // mist too.
            SupporterLegendaries.Lamp(aura);
            SupporterLegendaries.Mist(right);
            Transform mist = right.transform.Find("MP_LegendMist");
            if (mist != null) mist.SetParent(aura.transform, true);
            Plugin.Detail("Supporter legendaries: the aura was hung on " + right.name + ", mist " + (mist != null ? "with it" : "MISSING") + ".");
        }

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            // A pending slash is handled before anything else, even when the key state is reset
            // below. The fields are cleared before the throw, so it leaves once, at grow 1.
            if (_throwAt > 0f && Time.time >= _throwAt)
            {
                Legend throwing = _throwing;
                LegendSlash cut = _throwCut;
                ItemDrop.ItemData with = _throwWith;
                _throwAt = 0f;
                _throwing = null;
                _throwCut = null;
                _throwWith = null;
                if (player != null && !player.IsDead() && throwing != null && cut != null) Throw(player, throwing, with, cut, 1f);
            }
            if (player == null || TurnKey == null)
            {
                _pressed = 0f;
                _fired = false;
                return;
            }
            // Death, the intro or teleporting also drops any wind-up.
            if (player.IsDead() || player.InIntro() || player.IsTeleporting())
            {
                _pressed = 0f;
                _fired = false;
                _wound = 0f;
                return;
            }
            ItemDrop.ItemData worn = player.GetCurrentWeapon();
            Legend legend = worn == null ? null : TurnOf(worn.m_shared);
            Legend any = worn == null ? null : SupporterLegendaries.Of(worn.m_shared);
            // The aura and the published form are refreshed every frame for any held legend with
            // Mist, whether or not it can turn.
            Aura(player, any != null && any.Mist);
            Publish(player, GreaterOf(legend) ? 1 : 0);
            // Menus, the console or chat focus cancel the press without acting on it.
            if (legend == null || Ui.Busy() || Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()))
            {
                _pressed = 0f;
                _fired = false;
                return;
            }
            // Forms marked TapSecond use the key differently, so Tapped handles them and the
            // finisher path below is skipped.
            if (legend.Form.TapSecond)
            {
                Tapped(player, worn, legend);
                return;
            }
            if (Shortcuts.Held(TurnKey.Value))
            {
                _pressed += Time.deltaTime;
                // After 0.85 s of holding, with the charge ready and a slash to throw, wind-up
                // starts once. From then on _wound grows each frame up to 1.5 s.
                if (!_fired && _pressed >= TurnHold && LegendCharge.Ready && Cutting(legend) != null)
                {
                    _fired = true;
                    player.Message(MessageHud.MessageType.Center, Loc.T(LegendCharge.Key(legend, "_finisher_gathering", "legend_finisher_gathering")));
                }
                if (_fired) _wound = Mathf.Min(_wound + Time.deltaTime, WindFull);
                return;
            }
            if (_pressed > 0f)
            {
                bool fired = _fired;
                float wound = _wound;
                float pressed = _pressed;
                _pressed = 0f;
                _fired = false;
                _wound = 0f;
                if (fired && LegendCharge.Ready)
                {
                    // The finisher factor runs from 1 to 2. Example: a wind-up of 0.75 s gives
                    // 1.5, which Finish turns into a slash grow of 2.6 × 1.5 = 3.9.
                    Finish(player, legend, worn, 1f + wound / WindFull);
                    return;
                }
                // Only a short press turns. A long press that never began a wind-up does nothing
                // on release.
                if (pressed < TurnHold) Turn(player, worn);
            }
        }

        /// <summary>For legends whose form taps the key for the secondary attack and holds it to turn.</summary>
        private static void Tapped(Player player, ItemDrop.ItemData held, Legend legend)
        {
            if (Shortcuts.Held(TurnKey.Value))
            {
                _pressed += Time.deltaTime;
                // Holding past the form's own TurnHold turns once, but only while the charge is
                // not filled or the held item has not earned its finisher.
                if (!_turned && _pressed >= legend.Form.TurnHold
                    && (!LegendCharge.Filled || !LegendGrowth.FinisherEarned(held))
                    && Turn(player, held))
                {
                    _turned = true;
                }
                return;
            }
            if (_pressed <= 0f) return;
            // A release counts as a tap only when it came before the form's TurnHold and no turn
            // happened during the hold.
            bool tap = !_turned && _pressed < legend.Form.TurnHold;
            _pressed = 0f;
            _turned = false;
            _fired = false;
            _wound = 0f;
            if (!tap || player.InAttack() || player.InDodge()) return;
            // The try/finally sets _letSecond back to false even if StartAttack throws, so later
            // secondary attacks are held back again.
            _letSecond = true;
            try
            {
                player.StartAttack(null, true);
            }
            finally
            {
                _letSecond = false;
            }
        }

        private static void Finish(Player player, Legend legend, ItemDrop.ItemData held, float wound)
        {
            // The slash grows by FinishWide times the wind-up factor, which is 2.6 to 5.2.
            Throw(player, legend, held, Cutting(legend), FinishWide * wound);
            if (legend.Wave != null && legend.Wave.Made != null)
            {
                Transform eye = player.m_eye != null ? player.m_eye : player.transform;
                // The wave is placed 11 ahead along the full gaze, including its pitch, and is
                // then raised to at least the ground height when ZoneSystem exists.
                Vector3 at = player.transform.position + eye.forward * FinishAhead;
                if (ZoneSystem.instance != null) at.y = Mathf.Max(at.y, ZoneSystem.instance.GetGroundHeight(at));
                GameObject wave = UnityEngine.Object.Instantiate(legend.Wave.Made, at, Quaternion.identity);
                if (!wave.activeSelf) wave.SetActive(true);
                Aoe aoe = wave.GetComponent<Aoe>();
                if (aoe != null)
                {
                    HitData.DamageTypes bite = held.GetDamage();
                    // Damage is the held item's damage times Share times 3.4 times the wind-up
                    // factor. The radius is multiplied by 3.51 times the same factor, for example
                    // ×7.02 at a factor of 2.
                    bite.Modify(legend.Wave.Share * FinishBite * wound);
                    aoe.m_radius *= 3.51f * wound;
                    HitData hit = new HitData();
                    hit.m_damage = bite;
                    hit.SetAttacker(player);
                    aoe.Setup(player, Vector3.zero, -1f, hit, held, null);
                    // The scaled damage is assigned again after Setup, so the Aoe's damage field
                    // holds this value afterwards.
                    aoe.m_damage = bite;
                }
            }
            // The finisher fires the legend's "full_bar" casts, raises the same trigger through
            // the API when Midgard is active, and then spends the charge.
            LegendCasts.Fire(player, held, legend, "full_bar", null, Vector3.zero);
            if (MidgardApi.Active) PowerApi.RaiseTriggered(player, held, "full_bar", null, Vector3.zero);
            LegendCharge.Spend();
            LegendFlourish.Fired(legend);
            LegendHold.Loosed(legend.Prefab, true);
            player.Message(MessageHud.MessageType.Center, Loc.T(LegendCharge.Key(legend, "_finisher_loosed", "legend_finisher_loosed")));
            Plugin.Detail("Supporter legendaries: " + legend.Prefab + " loosed its finisher.");
        }

        /// <summary>
        /// The great-grip shape per legend, built by Setup. Having an entry is what lets TurnOf and
        /// Turn accept a legend.
        /// </summary>
        private static readonly Dictionary<Legend, Shape> Greaters = new Dictionary<Legend, Shape>();
        /// <summary>
        /// The own shape per legend, caught by Catch and used by Rest and OwnSwing.
        /// </summary>
        private static readonly Dictionary<Legend, Shape> Lessers = new Dictionary<Legend, Shape>();
        /// <summary>Swings counted since the legend's great grip was set up, per legend.</summary>
        private static readonly Dictionary<Legend, int> Swung = new Dictionary<Legend, int>();
        /// <summary>Each legend's shape as applied locally: 0 own, 1 great grip.</summary>
        private static readonly Dictionary<Legend, int> Forms = new Dictionary<Legend, int>();
        /// <summary>
        /// Legends keyed by the stable hash of their prefab name, for Seen.
        /// </summary>
        private static readonly Dictionary<int, Legend> ByHash = new Dictionary<int, Legend>();
        /// <summary>
        /// The last form shown on each other player's right-hand instance. Stale is scratch space
        /// for pruning it.
        /// </summary>
        private static readonly Dictionary<GameObject, int> Shown = new Dictionary<GameObject, int>();
        private static readonly List<GameObject> Stale = new List<GameObject>();
        private static readonly int FormHash = FormKey.GetStableHashCode();
        /// <summary>
        /// The form last written by Publish. A value of -1 means nothing has been written since the
        /// last spawn.
        /// </summary>
        private static int _published = -1;
        /// <summary>
        /// Reflected field accessors. SafeAccess may hand back null, and each use checks for that
        /// first.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance = SafeAccess.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftInstance = SafeAccess.FieldRef<VisEquipment, GameObject>("m_leftItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, int> RightHash = SafeAccess.FieldRef<VisEquipment, int>("m_currentRightItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> LeftHash = SafeAccess.FieldRef<VisEquipment, int>("m_currentLeftItemHash");
        private static readonly MethodInfo PoseAgain = AccessTools.Method(typeof(Humanoid), "SetupAnimationState");
        private static readonly AccessTools.FieldRef<Character, ZNetView> BodyView = SafeAccess.FieldRef<Character, ZNetView>("m_nview");

        /// <summary>What an item wears in one of a legend's shapes.</summary>
        internal sealed class Shape
        {
            /// <summary>
            /// Type and pose decide how the item is held. Swing and Second are the Attack objects
            /// that Wear assigns by reference.
            /// </summary>
            internal ItemDrop.ItemData.ItemType Kind;
            internal ItemDrop.ItemData.AnimationState Pose;
            internal Attack Swing;
            internal Attack Second;
            /// <summary>
            /// Damages, attack force and block power. In the great grip they are the own values
            /// scaled by Bite, Reach and 1.2.
            /// </summary>
            internal HitData.DamageTypes Bite;
            internal float Force;
            internal float Block;
            /// <summary>
            /// The name of the child model shown in this shape, matched by Flip and Seen.
            /// </summary>
            internal string Model;
        }
    }
}
