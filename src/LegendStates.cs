using HarmonyLib;
using Jotunn.Managers;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A legendary's several movesets. Each is taken from a grip when the
    /// legendary is built, and the one it wears can be switched while it is
    /// held: a held weapon is unequipped and equipped again so the game picks
    /// up the new attacks.
    ///
    /// The state is written on the player's own record, where other machines
    /// read it, and every legendary goes back to its first state on waking.
    /// </summary>
    [HarmonyPatch]
    internal static class LegendStates
    {
        // The state a player is shouting, written on their own avatar
        internal const string Key = "MP_LegendState";

        /// <summary>
        /// The key hashed once, the same value on every machine, since other machines read the
        /// state by it.
        /// </summary>
        private static readonly int KeyHash = StringExtensionMethods.GetStableHashCode(Key);

        private static readonly System.Reflection.MethodInfo PoseAgain =
            AccessTools.Method(typeof(Humanoid), "SetupAnimationState");

        // Every legendary's movesets
        private static readonly Dictionary<Legend, LegendForms.Shape[]> Known =
            new Dictionary<Legend, LegendForms.Shape[]>();

        // The state each is meant to be wearing, and the one it is wearing now
        private static readonly Dictionary<Legend, int> Wanted =
            new Dictionary<Legend, int>();

        private static readonly Dictionary<Legend, int> Worn =
            new Dictionary<Legend, int>();

        /// <summary>
        /// The frame Tick last ran, so it does its work at most once a frame however often it is
        /// called.
        /// </summary>
        private static int _ticked = -1;

        /// <summary>
        /// Raised when the state a legendary is meant to wear changes: the
        /// player, the legendary, the state before and the state after.
        /// </summary>
        internal static event System.Action<Player, Legend, int, int> Changed;

        // The state a legendary is meant to be wearing, 0 where none is known.
        internal static int Of(Legend legend) =>
            legend != null && Wanted.TryGetValue(legend, out int state) ? state : 0;

        /// <summary>
        /// Whether <paramref name="legend"/>'s movesets are known.
        /// </summary>
        internal static bool Knows(Legend legend) => legend != null && Known.ContainsKey(legend);

        /// <summary>
        /// Takes a legendary's movesets, one for each entry of
        /// <paramref name="moves"/>, and sets it wearing its first.
        ///
        /// Returns how many states it has, or zero where it keeps the one
        /// moveset its grip gave it.
        /// </summary>
        internal static int Learn(Legend legend, ItemDrop.ItemData.SharedData shared,
            IList<LegendMoves> moves)
        {
            if (legend == null || shared == null || moves == null || moves.Count == 0
                || shared.m_attack == null)
            {
                return 0;
            }
            // Old movesets are cleared first, so a failure below leaves the legendary with none
            // known.
            Forget(legend);
            var shapes = new LegendForms.Shape[moves.Count];
            for (int i = 0; i < moves.Count; i++)
            {
                shapes[i] = Take(legend, shared, moves[i]);
                if (shapes[i] == null)
                {
                    Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab
                        + " could not take its state " + i + " from "
                        + moves[i].Grip + ", so it keeps one moveset.");
                    // One state that cannot be taken drops them all, rather than leaving a
                    // legendary with a gap in its states.
                    return 0;
                }
            }
            // It wears its first state from the start.
            LegendForms.Wear(shared, shapes[0]);
            Known[legend] = shapes;
            Wanted[legend] = 0;
            Worn[legend] = 0;
            return shapes.Length;
        }

        private static LegendForms.Shape Take(Legend legend, ItemDrop.ItemData.SharedData shared,
            LegendMoves moves)
        {
            // The blade a moveset borrows its fields from: the legendary's own
            // when the state names no grip, that grip's otherwise
            ItemDrop.ItemData.SharedData from = shared;
            if (!string.IsNullOrEmpty(moves.Grip))
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(moves.Grip);
                ItemDrop grip = prefab == null ? null : prefab.GetComponent<ItemDrop>();
                if (grip == null || grip.m_itemData == null || grip.m_itemData.m_shared == null
                    || grip.m_itemData.m_shared.m_attack == null)
                {
                    return null;
                }
                from = grip.m_itemData.m_shared;
            }

            // The borrowed blade's original attack where one was kept.
            Attack swing = (SpearsForward.Original(from) ?? from.m_attack).Clone();
            if (moves.Stamina > 0f)
            {
                swing.m_attackStamina = moves.Stamina;
            }
            Attack alt = moves.Heavy == LegendMoves.FromSwing ? swing.Clone()
                : moves.Heavy == LegendMoves.NoHeavy ? swing.Clone()
                : (from.m_secondaryAttack ?? swing).Clone();
            if (moves.Heavy == LegendMoves.NoHeavy)
            {
                // Nothing to play, so the heavy does nothing in this state:
                // a clone with no animation never starts, and the grip's own
                // field is left as it was.
                alt.m_attackAnimation = "";
            }
            if (moves.HeavyStamina > 0f)
            {
                alt.m_attackStamina = moves.HeavyStamina;
            }
            if (moves.Shot != null)
            {
                // A state's own projectile, fired without spending anything.
                swing.m_attackProjectile = moves.Shot;
                swing.m_consumeItem = false;
            }
            if (moves.HeavyShot != null)
            {
                alt.m_attackProjectile = moves.HeavyShot;
                alt.m_consumeItem = false;
            }
            if (moves.Free)
            {
                // Everything a swing costs its wielder is switched off, on
                // both attacks.
                Unburden(swing);
                Unburden(alt);
            }

            // DamageTypes is a struct, so this is a copy and the legendary's own damage is left as
            // it was.
            HitData.DamageTypes bite = shared.m_damages;
            // For example, a Bite of 20 is held to 10, and one of 0 to 0.05, so a state never
            // deals nothing.
            bite.Modify(Mathf.Clamp(moves.Bite, 0.05f, 10f));
            if (moves.Element != 0)
            {
                bite = Kindle(bite, moves.Element);
            }
            return new LegendForms.Shape
            {
                Kind = from.m_itemType, Pose = from.m_animationState,
                Swing = swing, Second = alt, Bite = bite,
                Force = shared.m_attackForce * Mathf.Clamp(moves.Force, 0f, 10f),
                Block = shared.m_blockPower * Mathf.Clamp(moves.Block, 0f, 10f),
                // An empty entry keeps the legendary's own look.
                Model = string.IsNullOrEmpty(moves.Model) ? legend.Model : moves.Model,
            };
        }

        private static void Unburden(Attack attack)
        {
            attack.m_attackEitr = 0f;
            attack.m_drawEitrDrain = 0f;
            attack.m_reloadEitrDrain = 0f;
            attack.m_attackHealth = 0f;
            attack.m_attackHealthPercentage = 0f;
            attack.m_attackKillsSelf = false;
            attack.m_consumeItem = false;
            attack.m_selfDamage = 0;
        }

        /// <summary>
        /// Moves all of a bite's elemental damage into <paramref name="kind"/>,
        /// keeping the total; a kind that is no element takes it as blunt.
        /// </summary>
        internal static HitData.DamageTypes Kindle(HitData.DamageTypes bite,
            HitData.DamageType kind)
        {
            // For example, 10 fire and 5 frost switched to Lightning give 15 lightning; physical
            // damage is untouched.
            float elemental = bite.m_fire + bite.m_frost + bite.m_lightning + bite.m_poison
                + bite.m_spirit;
            if (elemental <= 0f)
            {
                return bite;
            }
            bite.m_fire = 0f;
            bite.m_frost = 0f;
            bite.m_lightning = 0f;
            bite.m_poison = 0f;
            bite.m_spirit = 0f;
            switch (kind)
            {
                case HitData.DamageType.Fire:
                    bite.m_fire = elemental;
                    break;
                case HitData.DamageType.Frost:
                    bite.m_frost = elemental;
                    break;
                case HitData.DamageType.Lightning:
                    bite.m_lightning = elemental;
                    break;
                case HitData.DamageType.Poison:
                    bite.m_poison = elemental;
                    break;
                case HitData.DamageType.Spirit:
                    bite.m_spirit = elemental;
                    break;
                default:
                    bite.m_blunt += elemental;
                    break;
            }
            return bite;
        }

        internal static void Forget(Legend legend)
        {
            if (legend == null)
            {
                return;
            }
            Known.Remove(legend);
            Wanted.Remove(legend);
            Worn.Remove(legend);
        }

        /// <summary>
        /// Switches a legendary to one of its states now: its fields are folded
        /// into the blade, and a blade held then is unequipped and equipped
        /// again, so the game times the next hit with the new times.
        /// </summary>
        internal static bool Become(Player player, Legend legend, int state)
        {
            if (!Known.TryGetValue(legend, out LegendForms.Shape[] shapes)
                || state < 0 || state >= shapes.Length)
            {
                return false;
            }
            int before = Of(legend);
            // Wanted is set before Apply, which reads it.
            Wanted[legend] = state;
            Publish(player, state);
            Apply(player, legend);
            if (before != state)
            {
                Changed?.Invoke(player, legend, before, state);
            }
            return true;
        }

        /// <summary>
        /// Switches a legendary's state, but leaves the blade alone while the
        /// player is swinging it: <see cref="Tick"/> folds the new state in
        /// once the swing is over.
        /// </summary>
        internal static bool Soon(Player player, Legend legend, int state)
        {
            if (!Known.TryGetValue(legend, out LegendForms.Shape[] shapes)
                || state < 0 || state >= shapes.Length)
            {
                return false;
            }
            int before = Of(legend);
            Wanted[legend] = state;
            Publish(player, state);
            // With no player there is no swing to wait for, so the state is folded in at once.
            if (player == null || !player.InAttack())
            {
                Apply(player, legend);
            }
            if (before != state)
            {
                Changed?.Invoke(player, legend, before, state);
            }
            return true;
        }

        private static void Apply(Player player, Legend legend)
        {
            if (!Known.TryGetValue(legend, out LegendForms.Shape[] shapes))
            {
                return;
            }
            int want = Of(legend);
            // A legendary already wearing the state it wants is left alone.
            if (Worn.TryGetValue(legend, out int already) && already == want)
            {
                return;
            }
            GameObject made = legend.Made;
            ItemDrop drop = made == null ? null : made.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop == null || drop.m_itemData == null
                ? null : drop.m_itemData.m_shared;
            if (shared == null)
            {
                return;
            }
            ItemDrop.ItemData held = player == null ? null : player.GetCurrentWeapon();
            // Only a blade that is equipped now is swapped out and back; the same shared data on
            // another item is not.
            bool onHand = held != null && held.m_shared == shared && player.IsItemEquiped(held);
            if (onHand)
            {
                // Taken off before Wear so the game drops the old attacks, and put back after so
                // it picks up the new ones.
                player.UnequipItem(held, false);
            }
            LegendForms.Wear(shared, shapes[want]);
            // Recorded only after Wear, so a state that is not yet worn stays due for Tick.
            Worn[legend] = want;
            if (onHand)
            {
                player.EquipItem(held, false);
                // Re-equipping sets the animation state up again for the new
                // moveset.
                if (PoseAgain != null)
                {
                    PoseAgain.Invoke(player, null);
                }
            }
            Plugin.Detail("Supporter legendaries: " + legend.Prefab
                + " took its moveset " + want + ".");
        }

        /// <summary>
        /// Once a frame, while the local player is alive and not swinging or
        /// teleporting, brings the first legendary whose worn state is not the
        /// wanted one up to date.
        /// </summary>
        internal static void Tick()
        {
            if (_ticked == Time.frameCount || Worn.Count == 0)
            {
                return;
            }
            _ticked = Time.frameCount;
            Player local = Player.m_localPlayer;
            if (local == null || local.IsDead() || local.InAttack() || local.IsTeleporting())
            {
                return;
            }
            foreach (KeyValuePair<Legend, int> wanted in Wanted)
            {
                // Only one legendary is brought up to date per frame, since each may re-equip the
                // held weapon.
                if (!Worn.TryGetValue(wanted.Key, out int worn) || worn != wanted.Value)
                {
                    Apply(local, wanted.Key);
                    return;
                }
            }
        }

        /// <summary>
        /// Writes a state into the player's own record, where other machines
        /// read it. Only the record's owner writes.
        /// </summary>
        private static void Publish(Player player, int state)
        {
            ZNetView view = player == null ? null : player.GetComponent<ZNetView>();
            // Only the owner may write the record; on other machines this does nothing.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            view.GetZDO().Set(KeyHash, state, false);
        }

        /// <summary>
        /// The state a player's record shows, 0 where none was written.
        /// </summary>
        internal static int Seen(Component worn)
        {
            if (worn == null)
            {
                return 0;
            }
            // The component may be the view itself or anything under the player.
            ZNetView view = worn as ZNetView ?? worn.GetComponentInParent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO() == null)
            {
                return 0;
            }
            return view.GetZDO().GetInt(KeyHash, 0);
        }

        /// <summary>
        /// On waking, the local player's record is set back to the first state,
        /// and so is every legendary whose movesets are known.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void Rest(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }
            // Published even when no movesets are known, so other machines never read a state left
            // from an earlier life.
            Publish(__instance, 0);
            if (Known.Count == 0)
            {
                return;
            }
            // Copied first because Apply writes Worn and Wanted while the keys are walked.
            foreach (Legend legend in new List<Legend>(Known.Keys))
            {
                int before = Of(legend);
                Wanted[legend] = 0;
                // No player is passed, so nothing is unequipped; the blade's fields are changed in
                // place.
                Apply(null, legend);
                if (before != 0)
                {
                    Changed?.Invoke(__instance, legend, before, 0);
                }
            }
            Plugin.Detail("Supporter legendaries: the movesets were laid to rest on waking.");
        }
    }
}
