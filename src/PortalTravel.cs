using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// What a portal does when somebody steps into it: hostile creatures chasing the player may
    /// follow or block the portal, a hitched cart may come along, a toll may be taken from what
    /// cannot normally be teleported, and the loading fade may be shortened.
    /// </summary>
    internal static class PortalTravel
    {
        internal sealed class Trip
        {
            public int Level;
            public bool AllowAll;
            public bool Stone;
        }

        /// <summary>What is being taken from the player who is walking in. Null between trips.</summary>
        internal static Trip Current { get; private set; }

        internal const string CompanionGroup = "CysaRaCompanion";

        internal static bool StationsOn
            => Plugin.PortalStations != null && Plugin.PortalStations.Value != "Off";

        internal static bool StoneOn
            => Plugin.PortalStations != null && Plugin.PortalStations.Value == "Stations and travel stone";

        internal static bool ByTier
            => Plugin.PortalPerksFollowTiers != null && Plugin.PortalPerksFollowTiers.Value;

        internal static float Radius
            => Plugin.PortalTravelRadius == null
                ? 15f
                : Mathf.Clamp(Plugin.PortalTravelRadius.Value, 5f, 50f);

        internal static int Limit
            => Plugin.PortalCreatureLimit == null ? 0 : Mathf.Max(0, Plugin.PortalCreatureLimit.Value);

        internal static string EnemyMode
            => Plugin.EnemiesAtPortals == null ? Off : Plugin.EnemiesAtPortals.Value;

        internal static string TameMode
            => Plugin.TamesThroughPortals == null ? "Following" : Plugin.TamesThroughPortals.Value;

        internal const string BlockMode = "Block the portal";
        internal const string ComeMode = "Come through";

        private const float CartShift = 3.2f;
        private const float CartPatience = 12f;
        private const float EnemyAhead = 6f;
        private const float EnemySpread = 3f;
        private const float RefusalQuiet = 3f;

        private static readonly AccessTools.FieldRef<Player, Vector3> TargetPos =
            SafeAccess.FieldRef<Player, Vector3>("m_teleportTargetPos");

        private static readonly AccessTools.FieldRef<Player, float> Timer =
            SafeAccess.FieldRef<Player, float>("m_teleportTimer");

        private static readonly AccessTools.FieldRef<Player, bool> Distant =
            SafeAccess.FieldRef<Player, bool>("m_distantTeleport");

        private static readonly AccessTools.FieldRef<Vagon, ZNetView> CartView =
            SafeAccess.FieldRef<Vagon, ZNetView>("m_nview");

        private static readonly AccessTools.FieldRef<List<Vagon>> Carts =
            SafeAccess.StaticFieldRef<List<Vagon>>(typeof(Vagon), "m_instances");

        private static readonly MethodInfo DetachMethod = AccessTools.Method(typeof(Vagon), "Detach");

        // The live network instances of the scene, counted to see when the far side stops growing.
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Made =
            SafeAccess.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

        internal static void BeginTrip(int level, bool allowAll, bool stone)
        {
            Current = new Trip { Level = level, AllowAll = allowAll, Stone = stone };
        }

        internal static void EndTrip()
        {
            Current = null;
        }

        /// <summary>Tamed creatures come through at a level-two portal and better when the tier perks are on.</summary>
        internal static bool TamesAt(int level) => !ByTier || level >= 2;

        /// <summary>Hostile ones likewise, and only when they are set to come through at all.</summary>
        internal static bool EnemiesFollowAt(int level)
            => EnemyMode == ComeMode && (!ByTier || level >= 2);

        /// <summary>A cart goes through at a level-three portal and better when the tier perks are on.</summary>
        internal static bool CartsAt(int level, bool stone)
            => Plugin.CartsThroughPortals != null && Plugin.CartsThroughPortals.Value
               && !stone && (!ByTier || level >= 3);

        /// <summary>
        /// What fraction of every kind of material held by the player and the cart is taken, for
        /// one trip at that level. With the tier perks a level-two portal takes half of it and a
        /// level-three one none. The Packhorse skill takes up to half of it off.
        /// </summary>
        internal static float TollShare(int level)
        {
            // A toll setting of zero or below turns the toll off before any skill lookup is made.
            if (Plugin.PortalToll == null || Plugin.PortalToll.Value <= 0) return 0f;
            return TollShareFor(level, MidgardSkills.Factor(MidgardSkills.Packhorse)
                * SkillTuning.Of(SkillTuning.Packhorse));
        }

        /// <summary>
        /// The share for a level and a packhorse factor: a factor of 1 is a halving.
        /// </summary>
        internal static float TollShareFor(int level, float packhorse)
        {
            if (Plugin.PortalToll == null || Plugin.PortalToll.Value <= 0) return 0f;
            // Clamped to 0..90 percent before it is divided.
            float share = Mathf.Clamp(Plugin.PortalToll.Value, 0, 90) / 100f;
            if (ByTier)
            {
                // Tier perks on and level three or higher means no toll at all.
                if (level >= 3) return 0f;
                if (level == 2) share *= 0.5f;
            }
            // Worked example: a toll of 40 gives 0.4. With tier perks on, a level-two portal
            // halves it to 0.2. A packhorse factor of 1 halves it again to 0.1. Factors outside
            // 0..1 are clamped first.
            return share * (1f - 0.5f * Mathf.Clamp01(packhorse));
        }

        internal static string PrefabName(GameObject go)
        {
            if (go == null) return "";
            // Instantiated prefabs come out as 'Wolf(Clone)'.
            string n = go.name;
            int cut = n.IndexOf("(Clone)", StringComparison.Ordinal);
            // The cut is only made when "(Clone)" comes after at least one character. A name that
            // starts with it is returned whole.
            return cut > 0 ? n.Substring(0, cut) : n;
        }

        private static List<string> _names = new List<string>();
        private static string _namesSource;

        private static List<string> CreatureNames()
        {
            string source = Plugin.CreaturesLeftAtPortals == null ? "" : Plugin.CreaturesLeftAtPortals.Value ?? "";
            // The parsed list is only rebuilt when the setting text changes. Otherwise the cached
            // list is reused every call.
            if (!string.Equals(source, _namesSource, StringComparison.Ordinal))
            {
                _namesSource = source;
                _names = Split(source).Select(n => n.ToLowerInvariant()).ToList();
            }
            return _names;
        }

        private static HashSet<string> _never = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static string _neverSource;

        private static HashSet<string> NeverNames()
        {
            string source = Plugin.ItemsPortalsNeverCarry == null ? "" : Plugin.ItemsPortalsNeverCarry.Value ?? "";
            if (!string.Equals(source, _neverSource, StringComparison.Ordinal))
            {
                _neverSource = source;
                _never = new HashSet<string>(Split(source), StringComparer.OrdinalIgnoreCase);
            }
            return _never;
        }

        private static HashSet<string> _free = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static string _freeSource;

        private static HashSet<string> FreeNames()
        {
            string source = Plugin.PortalTollFreeItems == null ? "" : Plugin.PortalTollFreeItems.Value ?? "";
            if (!string.Equals(source, _freeSource, StringComparison.Ordinal))
            {
                _freeSource = source;
                _free = new HashSet<string>(Split(source), StringComparer.OrdinalIgnoreCase);
            }
            return _free;
        }

        internal static IEnumerable<string> Split(string text)
        {
            // Entries may be separated by commas or semicolons. Blanks and empty entries are
            // dropped.
            return (text ?? "").Split(new[] { ',', ';' }).Select(s => s.Trim()).Where(s => s.Length > 0);
        }

        /// <summary>
        /// Whether this creature is one of the ones the setting leaves behind, matched by a part of
        /// its prefab name.
        /// </summary>
        internal static bool LeftAtPortals(Character character)
        {
            List<string> names = CreatureNames();
            if (names.Count == 0 || character == null) return false;

            string prefab = PrefabName(character.gameObject).ToLowerInvariant();
            foreach (string name in names)
            {
                // A substring match on the lowercased prefab name, so an entry of "wolf" also
                // matches every prefab whose name contains it.
                if (prefab.Contains(name)) return true;
            }
            return false;
        }

        /// <summary>Whether a tamed creature is of a kind the player is even allowed through with.</summary>
        internal static bool KindAllowed(Character character)
        {
            string prefab = PrefabName(character.gameObject).ToLowerInvariant();
            // A missing setting counts as allowed. Only an explicit false keeps that kind back.
            if (prefab.StartsWith("wolf", StringComparison.Ordinal)
                && Plugin.PortalsTakeWolves != null && !Plugin.PortalsTakeWolves.Value) return false;
            if (prefab.StartsWith("boar", StringComparison.Ordinal)
                && Plugin.PortalsTakeBoars != null && !Plugin.PortalsTakeBoars.Value) return false;
            if (prefab.StartsWith("lox", StringComparison.Ordinal)
                && Plugin.PortalsTakeLox != null && !Plugin.PortalsTakeLox.Value) return false;
            return !LeftAtPortals(character);
        }

        /// <summary>Whether a tamed creature has been given a name.</summary>
        internal static bool IsNamed(Character character)
        {
            Tameable tame = character.GetComponent<Tameable>();
            return tame != null && !string.IsNullOrEmpty(tame.GetText());
        }

        /// <summary>
        /// Whether a stack of this is never taken into a portal.
        /// </summary>
        internal static bool NeverCarried(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null) return false;
            HashSet<string> never = NeverNames();
            return never.Count > 0 && never.Contains(item.m_dropPrefab.name);
        }

        internal static bool HoldsNeverCarried(Inventory inventory)
        {
            if (inventory == null || NeverNames().Count == 0) return false;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems()) if (NeverCarried(item)) return true;
            return false;
        }

        /// <summary>The cart the player is leading, if there is one.</summary>
        internal static Vagon AttachedCart(Player player)
        {
            if (player == null || Carts == null) return null;
            List<Vagon> carts = Carts.Invoke();
            if (carts == null) return null;
            foreach (Vagon cart in carts)
            {
                if (cart != null && cart.IsAttached(player)) return cart;
            }
            return null;
        }

        /// <summary>
        /// The alerted enemies of the player within the radius, nearest first. For a trip, bosses
        /// and creatures the setting leaves at portals are left out.
        /// </summary>
        internal static List<Character> Enemies(Player player, bool forTrip)
        {
            List<Character> found = new List<Character>();
            if (player == null) return found;

            Vector3 pos = player.transform.position;
            float radius = Radius;
            foreach (Character character in Character.GetAllCharacters())
            {
                // Players, dead, tamed and companion creatures are never counted, even when they
                // are hostile.
                if (character == null || character.IsPlayer() || character.IsDead() || character.IsTamed()) continue;
                if (character.m_group == CompanionGroup) continue;
                if (Vector3.Distance(character.transform.position, pos) > radius) continue;

                if (!BaseAI.IsEnemy(player, character)) continue;

                BaseAI ai = character.GetBaseAI();
                if (ai == null || !ai.IsAlerted()) continue;

                // Bosses and the creatures that are left behind still block a portal, but they are
                // never taken along.
                if (forTrip && (character.IsBoss() || LeftAtPortals(character))) continue;

                found.Add(character);
            }
            // Nearest first, so that the creature limit keeps the closest chasers.
            return found.OrderBy(c => Vector3.Distance(c.transform.position, pos)).ToList();
        }

        /// <summary>
        /// What a refusal would say right now, or nothing when the portal will open.
        /// </summary>
        internal static string Refusal(Player player, int level, bool allowAll, bool stone)
        {
            if (player == null) return null;

            if (EnemyMode == BlockMode)
            {
                // Only alerted hostiles inside the clamped radius block. The radius shown in the
                // message is rounded to whole metres.
                int enemies = Enemies(player, false).Count;
                if (enemies > 0) return Loc.Plural("portals_enemies_block", enemies, Mathf.RoundToInt(Radius));
            }

            if (CartsAt(level, stone))
            {
                Vagon cart = AttachedCart(player);
                if (cart != null)
                {
                    // A cart that someone has open cannot travel, so the portal refuses.
                    if (cart.m_container != null && cart.m_container.IsInUse()) return Loc.T("portals_cart_busy");
                    Inventory load = cart.m_container == null ? null : cart.m_container.GetInventory();
                    if (load != null)
                    {
                        // The load is judged at this portal's level, and the level read before is put back.
                        int saved = TieredPortals.Current;
                        TieredPortals.Current = level;
                        bool refuse;
                        try { refuse = !load.IsTeleportable(allowAll); }
                        finally { TieredPortals.Current = saved; }
                        if (refuse) return Loc.T("portals_cart_load");
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Says what blocks a portal, at the player, but not the same words again within a few
        /// seconds.
        /// </summary>
        internal static void Refuse(Player player, string text)
        {
            if (player == null || string.IsNullOrEmpty(text)) return;
            // The same text is muted for 3 seconds. A different text is shown at once and restarts
            // the quiet time.
            if (text == _lastRefusalText && Time.time - _lastRefusal < RefusalQuiet) return;
            _lastRefusal = Time.time;
            _lastRefusalText = text;
            player.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// Starting at -10 means the very first refusal is never muted.
        /// </summary>
        private static float _lastRefusal = -10f;
        private static string _lastRefusalText;

        /// <summary>
        /// Called once the player is being sent to the far portal: the toll is taken, the cart is
        /// taken along and the enemies follow.
        /// </summary>
        /// <returns>Whether a cart is following.</returns>
        internal static bool AfterTrip(Player player, ref Vector3 pos, Quaternion rot)
        {
            Trip trip = Current;
            if (player == null || trip == null) return false;

            // The speed of the fade follows the level of this trip.
            _speedLevel = trip.Level;
            _readySince = -1f;

            // A cart only comes along on a distant trip.
            Vagon cart = null;
            // On a near trip no cart comes along, although the toll and the enemies still apply
            // below.
            if (Distant != null && Distant(player))
            {
                if (CartsAt(trip.Level, trip.Stone)) cart = AttachedCart(player);
                else if (!_toldCartTier && ByTier
                         && Plugin.CartsThroughPortals != null && Plugin.CartsThroughPortals.Value
                         && !trip.Stone && AttachedCart(player) != null)
                {
                    // Said once: the cart stays behind at a portal of too low a tier.
                    _toldCartTier = true;
                    player.Message(
                        MessageHud.MessageType.Center, Loc.T("portals_cart_tier"));
                }
            }

            Inventory load = cart == null || cart.m_container == null ? null : cart.m_container.GetInventory();
            TakeToll(player, load, trip);

            // The toll is taken before the cart is moved, so the cart's load is charged while it
            // is still known.
            bool held = cart != null && TakeCart(player, cart, ref pos, rot);

            // Enemies are placed relative to pos after TakeCart may have moved it, so they come
            // out ahead of the cart's landing spot.
            if (EnemiesFollowAt(trip.Level)) BringEnemies(player, pos, rot);
            return held;
        }

        /// <summary>
        /// The toll, taken when the trip is made: up to the wanted share of every kind of
        /// non-teleportable item the player and their cart are holding.
        /// </summary>
        private static void TakeToll(Player player, Inventory load, Trip trip)
        {
            // When everything is allowed through, no toll is taken, and the same holds when the
            // world's teleport-all key is set.
            if (trip.AllowAll) return; // What is allowed through anyway costs nothing.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll)) return;

            float share = TollShare(trip.Level);
            if (share <= 0f) return;

            Dictionary<string, int> totals = new Dictionary<string, int>(StringComparer.Ordinal);
            Dictionary<string, string> shown = new Dictionary<string, string>(StringComparer.Ordinal);
            Count(player.GetInventory(), totals, shown);
            Count(load, totals, shown);

            List<string> taken = new List<string>();
            List<string> log = new List<string>();
            foreach (KeyValuePair<string, int> kind in totals)
            {
                // The small epsilon keeps float error from adding one extra item. For example, 10
                // held at a share of 0.3 gives 3.0000001, which should cost 3, not 4. Any nonzero
                // share still costs at least 1: 7 held at 0.1 gives 0.7, which rounds up to 1.
                int due = Mathf.CeilToInt(kind.Value * share - 0.0001f);
                if (due <= 0) continue;
                // Cart first, then the player.
                int all = Take(load, kind.Key, due);
                all += Take(player.GetInventory(), kind.Key, due - all);
                if (all > 0)
                {
                    taken.Add(all + " " + shown[kind.Key]);
                    log.Add(all + " of " + kind.Value + " " + kind.Key);
                }
            }
            if (taken.Count == 0) return;

            player.Message(MessageHud.MessageType.TopLeft, Loc.T("portals_toll_taken", string.Join(", ", taken.ToArray())));
            Plugin.Log.LogInfo("Portal toll of " + Mathf.RoundToInt(share * 100f) + "% from " + player.GetPlayerName()
                + " at a level " + trip.Level + " portal: " + string.Join(", ", log.ToArray()) + ".");
        }

        private static void Count(Inventory inventory, Dictionary<string, int> totals, Dictionary<string, string> shown)
        {
            if (inventory == null) return;
            HashSet<string> free = FreeNames();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Teleportable items, and items named in the toll-free list, are never counted
                // toward the toll.
                if (item == null || item.m_shared == null || item.m_shared.m_teleportable || item.m_dropPrefab == null) continue;
                if (free.Contains(item.m_dropPrefab.name)) continue;
                string key = item.m_dropPrefab.name;
                totals.TryGetValue(key, out int total);
                totals[key] = total + item.m_stack;
                // The display name is only localised once per prefab. When no localisation is
                // loaded, the prefab name is used instead.
                if (!shown.ContainsKey(key)) shown[key] = Localization.instance != null
                    ? Localization.instance.Localize(item.m_shared.m_name) : key;
            }
        }

        /// <summary>
        /// Removes up to <paramref name="due"/> of a prefab from an inventory. Returns how much was
        /// removed.
        /// </summary>
        private static int Take(Inventory inventory, string key, int due)
        {
            if (inventory == null || due <= 0) return 0;
            int removed = 0;
            // The list is copied because RemoveItem changes the inventory while this loop walks
            // it.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToList())
            {
                if (due <= 0) break;
                // Teleportable stacks are skipped here just as they are in Count, so the toll
                // never removes anything that was not counted.
                if (item == null || item.m_dropPrefab == null || item.m_shared.m_teleportable) continue;
                if (item.m_dropPrefab.name != key) continue;
                int from = Mathf.Min(due, item.m_stack);
                if (from <= 0) continue;
                // A failed removal leaves due unchanged, and the next stack of the same prefab is
                // tried instead.
                if (!inventory.RemoveItem(item, from)) continue;
                due -= from;
                removed += from;
            }
            return removed;
        }

        // -- Carts --------------------------------------------------------------------------------
        /// <summary>
        /// Unhitches the cart, places it in front of the far portal and lands the player at it.
        /// The cart is never destroyed; it is frozen until it shows up at the far side.
        /// </summary>
        private static bool TakeCart(Player player, Vagon cart, ref Vector3 pos, Quaternion rot)
        {
            ZNetView view = CartView == null ? null : CartView(cart);
            // Only the owner of the cart's network object moves it. Any other client gives up and
            // leaves the cart in place.
            if (view == null || !view.IsValid() || !view.IsOwner()) return false;
            if (view.GetZDO() == null || TargetPos == null || cart.m_attachPoint == null) return false;

            // If unhitching throws, the trip goes ahead without the cart, and the cart stays where
            // it was.
            try { DetachMethod?.Invoke(cart, null); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Carts through portals: could not unhitch the cart before the trip, "
                    + "so it stays where it is: " + e.Message);
                return false;
            }

            // The cart faces the way the far portal lands the player and sits a set distance ahead.
            Vector3 heading = rot * Vector3.forward;
            heading.y = 0f;
            // A heading that is almost vertical has no usable flat direction, so world forward is
            // used instead.
            if (heading.sqrMagnitude < 0.01f) heading = Vector3.forward;
            heading.Normalize();
            Quaternion rotation = Quaternion.LookRotation(heading, Vector3.up);
            Vector3 position = pos + heading * CartShift;

            // The attach point relative to the cart's pivot, in world scale, so that the attach
            // point and not the pivot ends up where the player lands.
            Vector3 hitch = Vector3.Scale(
                cart.transform.InverseTransformPoint(cart.m_attachPoint.position), cart.transform.lossyScale);
            Vector3 place = position + cart.m_attachOffset - rotation * hitch;

            // The cart is found again by its ZDO id, not by object reference, because the far-side
            // instance is looked up anew after the trip.
            PendingCart pending = new PendingCart { Id = view.GetZDO().m_uid };
            foreach (Rigidbody body in cart.GetComponentsInChildren<Rigidbody>())
            {
                // Only bodies that were moving are frozen and recorded. Bodies that were already
                // kinematic are left out, so Thaw never unfreezes them.
                if (body == null || body.isKinematic) continue;
                // Frozen for the trip, and thawed once it has shown up or been given up on.
                body.isKinematic = true;
                pending.Frozen.Add(body);
            }

            Place(cart, view, place, rotation);
            // The player is retargeted to the point in front of the cart, and the caller gets the
            // same point back through pos.
            TargetPos(player) = position;
            pos = position;

            // A cart still waiting from the last trip is thawed rather than forgotten.
            Thaw(_cart);
            _cart = pending;
            Plugin.Log.LogInfo("Carts through portals: " + player.GetPlayerName()
                + " took a cart through, landing at " + place.ToString("F0") + ".");
            return true;
        }

        private static void Thaw(PendingCart pending)
        {
            if (pending == null) return;
            foreach (Rigidbody body in pending.Frozen) if (body != null) body.isKinematic = false;
            pending.Frozen.Clear();
        }

        /// <summary>Puts the cart where it is wanted, at rest.</summary>
        private static void Place(Vagon cart, ZNetView view, Vector3 position, Quaternion rotation)
        {
            foreach (Rigidbody body in cart.GetComponentsInChildren<Rigidbody>())
            {
                if (body == null || body.isKinematic) continue;
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            cart.transform.SetPositionAndRotation(position, rotation);
            // The transforms are synced at once so that physics sees the new pose before the next
            // step.
            Physics.SyncTransforms();
            // The ZDO is written too, so that other clients and the far-side load see the cart at
            // its new place.
            view.GetZDO().SetPosition(position);
            view.GetZDO().SetRotation(rotation);
        }

        private static void BringEnemies(Player player, Vector3 pos, Quaternion rot)
        {
            List<Character> enemies = Enemies(player, true);
            int limit = Limit;
            // Only the nearest ones up to the limit are moved. The list is already sorted by
            // distance.
            if (limit > 0 && enemies.Count > limit) enemies = enemies.GetRange(0, limit);

            // Ahead of the player's new position, spread a little so they do not come out in a line.
            Vector3 ahead = rot * Vector3.forward;
            ahead.y = 0f;
            if (ahead.sqrMagnitude < 0.01f) ahead = Vector3.forward;
            ahead.Normalize();

            int moved = 0;
            foreach (Character enemy in enemies)
            {
                // Each enemy gets a random offset within 3 metres, centred 6 metres ahead. They
                // are turned to face back toward the player.
                Vector2 spot = UnityEngine.Random.insideUnitCircle * EnemySpread;
                Vector3 at = pos + ahead * EnemyAhead + new Vector3(spot.x, 0f, spot.y);
                if (CreatureMover.Move(enemy, at, Quaternion.LookRotation(-ahead, Vector3.up))) moved++;
            }
            // If no move succeeded, nothing is said or logged.
            if (moved <= 0) return;

            player.Message(MessageHud.MessageType.Center, Loc.Plural("portals_enemies_came", moved));
            Plugin.Log.LogInfo("Enemies at portals: " + moved + " enemies chased " + player.GetPlayerName()
                + " through a portal.");
        }

        // -- Told once ----------------------------------------------------------------------------
        /// <summary>Whether the player has been told that the portal's tier held tamed creatures back.</summary>
        private static bool _toldTier;

        /// <summary>Whether the player has been told that the portal's tier held the cart back.</summary>
        private static bool _toldCartTier;

        internal static void TellTierHeldTames(Player player)
        {
            if (_toldTier || player == null) return;
            _toldTier = true;
            player.Message(MessageHud.MessageType.Center, Loc.T("portals_tier_tames"));
        }

        // -- The trip -----------------------------------------------------------------------------
        /// <summary>A cart, once it has been taken, waiting to show up at the far portal.</summary>
        private sealed class PendingCart
        {
            public ZDOID Id;
            public float Landed = -1f;
            public List<Rigidbody> Frozen = new List<Rigidbody>();
        }

        private static PendingCart _cart;

        /// <summary>
        /// Called after the teleport update: a cart that has shown up at the far portal is hitched
        /// to the player again, and one that does not show up in time is left where it landed.
        /// </summary>
        internal static void AfterTeleportUpdate(Player player)
        {
            PendingCart pending = _cart;
            if (pending == null || player == null || player != Player.m_localPlayer) return;

            // The patience only starts counting once the player has landed.
            if (player.IsTeleporting())
            {
                pending.Landed = -1f;
                return;
            }
            if (pending.Landed < 0f) pending.Landed = Time.time;

            // Once the patience runs out the cart is unfrozen where it was put and forgotten, and
            // the cart is not destroyed.
            if (Time.time - pending.Landed > CartPatience)
            {
                _cart = null;
                Thaw(pending);
                player.Message(MessageHud.MessageType.Center, Loc.T("portals_cart_lost"));
                Plugin.Log.LogWarning("Carts through portals: the cart did not show up at the far portal within "
                    + CartPatience + " seconds. It is left where it landed, nothing was lost.");
                return;
            }

            GameObject go = ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(pending.Id);
            Vagon cart = go == null ? null : go.GetComponent<Vagon>();
            ZNetView view = cart == null || CartView == null ? null : CartView(cart);
            if (cart == null || view == null || !view.IsValid() || cart.m_attachPoint == null) return;

            _cart = null;
            Thaw(pending);
            if (view.IsOwner())
            {
                // This is how far the attach point sits from the player. The cart is only nudged
                // onto the player when that gap is under 6 metres, which is the square root of 36,
                // and only when this client owns it.
                Vector3 offset = player.transform.position + cart.m_attachOffset - cart.m_attachPoint.position;
                if (offset.sqrMagnitude < 36f) Place(cart, view, cart.transform.position + offset, cart.transform.rotation);
            }
            // The cart is hitched again by interacting with it as the player, whether or not it
            // was nudged.
            cart.Interact(player, false, false);
            player.Message(MessageHud.MessageType.TopLeft, Loc.T("portals_cart_came"));
        }

        private static int _speedLevel = -1;
        private static float _readySince = -1f;
        private static int _madeWas = -1;
        private static float _madeSteady = -1f;

        /// <summary>
        /// Called before the teleport update every frame. The fade is cut to the chosen length,
        /// and once the area at the far side is loaded, ready and has stopped growing for a
        /// moment, the rest of the wait is skipped after the chosen settle.
        /// </summary>
        internal static void BeforeTeleportUpdate(Player player, float dt)
        {
            if (player == null || player != Player.m_localPlayer || Timer == null || Distant == null || TargetPos == null)
                return;

            // Any frame that is not mid-teleport clears the ready clock and the trip level, so the
            // next trip starts its settle fresh and falls back to no tier speed until AfterTrip
            // sets one.
            if (!player.IsTeleporting()) { _readySince = -1f; _speedLevel = -1; return; }

            string mode = Plugin.FasterPortalTravel == null ? Off : Plugin.FasterPortalTravel.Value;
            if (mode == Off) return;

            bool distant = Distant(player);
            float fade;
            float settle;
            if (!distant)
            {
                // A near trip needs no building at the far side, so only a short fade is kept.
                fade = 0.1f;
                settle = 0f;
            }
            else if (!Speeds(mode, _speedLevel, out fade, out settle)) return;
            // A ref into the player's own timer field, so writing to left changes the game's
            // countdown directly.
            ref float left = ref Timer(player);
            // Below 2 seconds the fade is still running. Once this frame would carry it past the
            // chosen fade, the timer jumps to 2 and the remaining fade is skipped. For example,
            // with a fade of 0.5, a timer at 0.45 and dt 0.06, it jumps to 2.
            if (left < 2f)
            {
                if (left + dt >= fade) left = 2f;
                return;
            }
            // Between 2 and 8 seconds the wait is left alone on near trips. Past 8 seconds nothing
            // more is shortened.
            if (!distant || left > 8f) return;

            // Loaded, built and steady.
            Vector3 targetPos = TargetPos(player);
            if (ZNetScene.instance == null || ZoneSystem.instance == null
                || !ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(targetPos))
                || !ZNetScene.instance.IsAreaReady(targetPos))
            {
                _readySince = -1f;
                return;
            }
            Dictionary<ZDO, ZNetView> instances = Made == null ? null : Made(ZNetScene.instance);
            int made = instances == null ? -1 : instances.Count;
            // A settle only counts from the first frame the far area is ready. Any frame where it
            // is not ready resets this through _readySince.
            if (_readySince < 0f)
            {
                // The first ready frame: the count is recorded and the settle starts from here.
                _readySince = Time.time;
                _madeWas = made;
                _madeSteady = Time.time;
                return;
            }
            // Each change in the number of live instances restarts the steadiness clock. The wait
            // is only cut once the count has held for MadeSteadyFor seconds and the settle has
            // also passed.
            if (made != _madeWas)
            {
                _madeWas = made;
                _madeSteady = Time.time;
            }
            float waited = Time.time - _readySince;
            // Setting the timer to 8 skips the rest of the wait before arrival.
            if (waited >= settle && Time.time - _madeSteady >= MadeSteadyFor) left = 8f;
        }

        private const float MadeSteadyFor = 0.4f;

        private const string Off = "Off";
        private const string Quick = "Quick";
        private const string TierMode = "By portal tier";

        /// <summary>
        /// The fade and the settle, in seconds, that a speed setting resolves to for a portal
        /// level. False when the setting leaves the trip alone.
        /// </summary>
        internal static bool Speeds(string mode, int level, out float fade, out float settle)
        {
            // The defaults stand for a trip left unchanged, and they are only returned together
            // with false.
            fade = 2f;
            settle = 0f;
            // Quick mode ignores the level.
            if (mode == Quick) { fade = 0.75f; settle = 0.5f; return true; }
            if (mode != TierMode) return false;
            switch (level)
            {
                case 1: fade = 1.5f; settle = 1.5f; return true;
                case 2: fade = 1f; settle = 1f; return true;
                case 3: fade = 0.5f; settle = 0.5f; return true;
                case 4: fade = 0.25f; settle = 0.25f; return true;
                default: return false;
            }
        }

        /// <summary>
        /// The perks a portal of one level carries, as one readable line.
        /// </summary>
        internal static string Perks(int level)
        {
            List<string> kinds = new List<string>();
            if (Plugin.TamesFollowThroughPortals != null && Plugin.TamesFollowThroughPortals.Value && TamesAt(level))
                kinds.Add(Loc.T("portals_perk_tames"));
            if (EnemiesFollowAt(level)) kinds.Add(Loc.T("portals_perk_enemies"));
            // The perk line checks carts as if the trip were not made by stone.
            if (CartsAt(level, false)) kinds.Add(Loc.T("portals_perk_carts"));
            float toll = TollShare(level);
            if (toll > 0f)
                kinds.Add(Loc.T("portals_perk_toll",
                    Mathf.RoundToInt(toll * 100f).ToString(CultureInfo.InvariantCulture)));
            return string.Join(", ", kinds.ToArray());
        }
    }
}
