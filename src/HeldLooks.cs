using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Loot rarity glow on a weapon held in hand. The element look is drawn on the weapon's own
    // instance, so it follows the hand through every swing. The local player's hands are read
    // straight from the items; other players' hands are read from their synced ZDO keys.
    internal static class HeldLooks
    {
        // Rarity tier and kind of both hands, packed into one synced key. Each key is only written
        // when its value changed. Missing or zero keys read as plain.
        // Only the gear components are packed here; local display settings never enter this
        // synced ZDO.
        private static readonly int HandsKey = StringExtensionMethods.GetStableHashCode("MP_RarityHands");
        // Enchanting mark for each hand, read on every peer's held glow.
        private static readonly int RightEtchKey = StringExtensionMethods.GetStableHashCode("MP_RarityEtchRight");
        private static readonly int LeftEtchKey = StringExtensionMethods.GetStableHashCode("MP_RarityEtchLeft");
        // VisEquipment keeps the instantiated weapon and the hash it was built from as private
        // fields. The hash tells which item another player holds; the instance is the parent the
        // look is drawn to.
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance =
            SafeAccess.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftInstance =
            SafeAccess.FieldRef<VisEquipment, GameObject>("m_leftItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, int> RightHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentRightItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> LeftHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentLeftItemHash");
        private const int Fire = 3;
        // How many times one weapon's unchanged look may be rebuilt after something else took
        // parts of it off. After that the weapon is left as it is, so it costs nothing more.
        private const int MaxRebuilds = 4;
        private const float HandShare = 0.55f;
        // Everyone else within this reach gets the look drawn on the weapon in their hand.
        // The scan walks every player in the loaded world, so the reach is also its cost.
        private const float OthersReach = 45f;
        // At most this many other players are scanned in one pass.
        private const int MaxOthers = 8;

        private sealed class Seen
        {
            internal ZNetView View;
            internal VisEquipment Vis;
            internal bool Alive;
            internal readonly HeldLook Right = new HeldLook();
            internal readonly HeldLook Left = new HeldLook();
        }

        private static readonly HeldLook MyRight = new HeldLook();
        private static readonly HeldLook MyLeft = new HeldLook();
        private static readonly Dictionary<Player, Seen> Others = new Dictionary<Player, Seen>();
        private static readonly List<Player> Gone = new List<Player>();

        private static ZNetView _myView;
        private static Player _myPlayer;

        private static ItemDrop.ItemData _saidItem;
        private static int _saidWhy;
        private static ItemDrop.ItemData _priorItem;
        private static int _priorWhy;
        private const float LoudStep = 0.05f;

        // Bumped whenever a look is built.
        internal static int Version;

        internal static bool Busy
        {
            // Any built look on either hand, or any tracked other player, counts as busy, even
            // when that player's looks are cleared.
            get { return MyRight.Built || MyLeft.Built || Others.Count > 0; }
        }

        // Whether a transform belongs to one of the auras a held look put up. Checked by
        // ancestry instead of matching the exact object.
        internal static bool Aura(Transform part)
        {
            if (part == null)
            {
                return false;
            }
            if (Within(MyRight, part) || Within(MyLeft, part))
            {
                return true;
            }
            foreach (KeyValuePair<Player, Seen> seen in Others)
            {
                if (Within(seen.Value.Right, part) || Within(seen.Value.Left, part))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// IsChildOf is true for the aura itself too, so a part matches when it is the aura or
        /// anything below it. Destroyed auras are skipped.
        /// </summary>
        private static bool Within(HeldLook look, Transform part)
        {
            for (int i = 0; i < look.Auras.Count; i++)
            {
                GameObject aura = look.Auras[i];
                if (aura != null && part.IsChildOf(aura.transform))
                {
                    return true;
                }
            }
            return false;
        }

        // The gear looks are the components here; local display settings must never enter this
        // synced ZDO.
        internal static void Publish(Player player)
        {
            if (player == null)
            {
                return;
            }
            // The view is looked up again only when the player object changes, so a new local
            // player after a respawn is picked up.
            if (_myPlayer != player)
            {
                _myPlayer = player;
                _myView = player.GetComponent<ZNetView>();
            }
            // Only the owner of the player ZDO may write its keys; on any other peer this returns
            // without touching them.
            if (_myView == null || !_myView.IsValid() || !_myView.IsOwner())
            {
                return;
            }

            // With rarity off every key is written back to 0, which readers take as plain, so the
            // glow stops showing on other peers too.
            int packed = 0;
            int rightEtch = 0;
            int leftEtch = 0;
            if (LootRarity.On)
            {
                packed = Pack(LootRarity.TierOf(player.RightItem), Infusion(player.RightItem),
                    LootRarity.TierOf(player.LeftItem), Infusion(player.LeftItem));
                rightEtch = EtchOf(player.RightItem);
                leftEtch = EtchOf(player.LeftItem);
            }
            ZDO z = _myView.GetZDO();
            // Comparing before Set keeps an unchanged value from being sent again on every call.
            if (z != null && z.GetInt(HandsKey, 0) != packed)
            {
                z.Set(HandsKey, packed);
            }
            // The enchant mark is not part of the packed hands, so it is broadcast separately per hand.
            if (z != null && z.GetInt(RightEtchKey, 0) != rightEtch)
            {
                z.Set(RightEtchKey, rightEtch);
            }
            if (z != null && z.GetInt(LeftEtchKey, 0) != leftEtch)
            {
                z.Set(LeftEtchKey, leftEtch);
            }
        }

        internal static void Mine(Player player, VisEquipment vis)
        {
            // Whether the camera is in first person decides the near variant of the look.
            bool near = FirstPerson.Inside(GameCamera.instance);
            ItemDrop.ItemData right = player.RightItem;
            ItemDrop.ItemData left = player.LeftItem;
            // A missing private field leaves the instance null, and Show then clears that hand's
            // look.
            GameObject rightInst = RightInstance == null ? null : RightInstance(vis);
            GameObject leftInst = LeftInstance == null ? null : LeftInstance(vis);
            Explain(rightInst, right);
            Explain(leftInst, left);
            // Only the local hands pass a loudness; other players always use the default of 1.
            Show(MyRight, rightInst, right == null ? null : right.m_shared, LootRarity.TierOf(right), Infusion(right), EtchOf(right), near, false, LegendGrowth.Loud(right));
            Show(MyLeft, leftInst, left == null ? null : left.m_shared, LootRarity.TierOf(left), Infusion(left), EtchOf(left), near, false, LegendGrowth.Loud(left));
        }

        internal static void Theirs(Player me)
        {
            // Every entry starts as not seen; whatever is not reached by the scan below is cleared
            // and dropped.
            foreach (KeyValuePair<Player, Seen> entry in Others)
            {
                entry.Value.Alive = false;
            }

            List<Player> all = Player.GetAllPlayers();
            Vector3 here = me.transform.position;
            int scanned = 0;
            // Once MaxOthers players have been shown the loop stops, so players later in the list
            // lose their looks this pass.
            for (int i = 0; i < all.Count && scanned < MaxOthers; i++)
            {
                Player player = all[i];
                // Squared distances avoid a square root: 45 squared is 2025, so a player 40 units
                // away (1600) is in reach.
                if (player == null || player == me || (player.transform.position - here).sqrMagnitude > OthersReach * OthersReach)
                {
                    continue;
                }
                Seen seen;
                if (!Others.TryGetValue(player, out seen))
                {
                    // The view and equipment are looked up once per player and kept while that
                    // player stays tracked.
                    seen = new Seen { View = player.GetComponent<ZNetView>(), Vis = player.GetVisEquipment() };
                    Others[player] = seen;
                }
                ZDO z = seen.View != null && seen.View.IsValid() ? seen.View.GetZDO() : null;
                // A player with no valid ZDO yet is skipped without being marked seen, so its
                // entry is cleared this pass.
                if (z == null || seen.Vis == null)
                {
                    continue;
                }

                int right;
                int rightKind;
                int left;
                int leftKind;
                // A missing hands key reads as 0, which unpacks to tier 0 and kind -1 on both
                // hands.
                Unpack(z.GetInt(HandsKey, 0), out right, out rightKind, out left, out leftKind);

                GameObject rightInst = RightInstance == null ? null : RightInstance(seen.Vis);
                GameObject leftInst = LeftInstance == null ? null : LeftInstance(seen.Vis);
                // Display settings are each observer's own choice; the synced inputs stay authoritative.
                Show(seen.Right, rightInst, SharedOf(seen.Vis, RightHash, right, rightInst), right, rightKind, z.GetInt(RightEtchKey, 0), false, true);
                Show(seen.Left, leftInst, SharedOf(seen.Vis, LeftHash, left, leftInst), left, leftKind, z.GetInt(LeftEtchKey, 0), false, true);
                seen.Alive = true;
                scanned++;
            }

            // Removal is done after the loop through Gone, since the dictionary cannot change
            // while it is enumerated.
            foreach (KeyValuePair<Player, Seen> entry in Others)
            {
                if (!entry.Value.Alive)
                {
                    Clear(entry.Value.Right);
                    Clear(entry.Value.Left);
                    Gone.Add(entry.Key);
                }
            }
            for (int i = 0; i < Gone.Count; i++)
            {
                Others.Remove(Gone[i]);
            }
            Gone.Clear();
        }

        internal static void ClearAll()
        {
            Clear(MyRight);
            Clear(MyLeft);
            foreach (KeyValuePair<Player, Seen> entry in Others)
            {
                Clear(entry.Value.Right);
                Clear(entry.Value.Left);
            }
            Others.Clear();
        }

        // The packed enchant mark of an item in hand. Only rarity-marked gear that is not a
        // supporter legendary carries one.
        private static int EtchOf(ItemDrop.ItemData item)
        {
            // Supporter legendaries and items with no rarity tier publish 0, so nothing is drawn
            // from a mark for them.
            return item == null || item.m_shared == null || SupporterLegendaries.Is(item) || LootRarity.TierOf(item) <= 0
                ? 0
                : RarityEtch.Pack(RarityEtch.MarkOf(item));
        }

        internal static void Show(HeldLook look, GameObject held, ItemDrop.ItemData.SharedData shared, int tier, int kind, int etch, bool near, bool remote, float loud = 1f)
        {
            // No weapon instance or no tier tears down whatever this slot had built.
            if (held == null || tier <= 0)
            {
                Clear(look);
                return;
            }
            // Only element kinds from Fire upward get an element look, and only while kinds are
            // on or the weapon is a supporter legendary.
            if (kind < Fire || (!LootRarity.Kinds && SupporterLegendaries.Of(shared) == null))
            {
                // -1 means no element, so an element look is never raised for it.
                kind = -1;
            }

            // An unchanged look is not rebuilt on every refresh. It is only rebuilt when something
            // else took parts of it off, and that only a few times; any real change rebuilds it
            // and resets the count.
            if (look.Built && held == look.Host && tier == look.Tier && kind == look.Kind
                && near == look.Near && etch == look.Etch && Mathf.Abs(loud - look.Loud) < LoudStep)
            {
                if (Whole(look))
                {
                    return;
                }
                if (look.Tries >= MaxRebuilds)
                {
                    // The log line is written once, when Tries first passes the limit; after that
                    // Tries stays at 5 and this returns silently.
                    if (look.Tries == MaxRebuilds)
                    {
                        look.Tries++;
                        Plugin.Detail("Loot rarity glow: the look on a weapon in hand keeps being taken off by something else, so that weapon is left as it is.");
                    }
                    return;
                }
                look.Tries++;
            }
            else
            {
                look.Tries = 0;
            }
            // Kept across the rebuild and written back after it, so the budget actually ends.
            int rebuilds = look.Tries;

            Clear(look);
            look.Tries = rebuilds;
            look.Host = held;
            look.Tier = tier;
            look.Kind = kind;
            look.Near = near;
            look.Loud = loud;
            look.Etch = etch;
            look.Built = true;
            look.Supporter = SupporterLegendaries.Of(shared) != null;
            // Version goes up on every build, including the limited rebuilds.
            Version++;
            if (kind >= Fire && !LowSpec.Lighter)
            {
                ElementLook.Raise(held, shared, kind, tier, near, remote, look.Auras, loud);
                // WantsAura is set only when at least one aura was actually raised, so Whole
                // checks auras only then.
                look.WantsAura = look.Auras.Count > 0;
            }
            // A supporter weapon keeps its own mark; every other weapon gets the rarity's.
            if (!look.Supporter)
            {
                // The etch gets its own glow only when there is no aura.
                RarityEtch.Put(held, shared, RarityEtch.Unpack(tier, etch), look.Etched, !look.WantsAura, false);
            }
        }

        internal static void Clear(HeldLook look)
        {
            RarityShell.Unwrap(look.Shells);
            RarityEtch.Take(look.Etched);
            for (int i = 0; i < look.Auras.Count; i++)
            {
                if (look.Auras[i] != null)
                {
                    Object.Destroy(look.Auras[i]);
                }
            }
            look.Auras.Clear();
            // Unpaint is called only on a host that still exists.
            if (look.Painted && look.Host != null)
            {
                RarityGlow.Unpaint(look.Host);
            }
            look.Painted = false;
            look.Host = null;
            look.Tier = 0;
            look.Kind = -1;
            look.Near = false;
            look.Loud = 1f;
            look.Etch = 0;
            look.Supporter = false;
            look.Built = false;
            look.WantsAura = false;
            look.Tries = 0;
        }

        // Whether every part of a built look is still in place. The auras are checked by reference.
        private static bool Whole(HeldLook look)
        {
            if (!RarityShell.Intact(look.Shells) || !RarityEtch.Whole(look.Etched))
            {
                return false;
            }
            if (!look.WantsAura)
            {
                return true;
            }
            for (int i = 0; i < look.Auras.Count; i++)
            {
                if (look.Auras[i] == null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Other players' items are resolved from the private item hash through ObjectDB. Without a
        /// tier, the field or a held instance there is nothing to look up.
        /// </summary>
        private static ItemDrop.ItemData.SharedData SharedOf(VisEquipment vis, AccessTools.FieldRef<VisEquipment, int> field, int tier, GameObject held)
        {
            if (tier <= 0 || field == null || ObjectDB.instance == null || held == null)
            {
                return null;
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(field(vis));
            ItemDrop item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            return item == null || item.m_itemData == null ? null : item.m_itemData.m_shared;
        }

        private static int Infusion(ItemDrop.ItemData item)
        {
            // -1 is the same no-element value as kind -1 in Show.
            if (item == null || item.m_shared == null)
            {
                return -1;
            }
            int kind = LootRarity.KindOf(item);
            if (kind < Fire)
            {
                return -1;
            }
            return kind;
        }

        // Three bits of tier and four bits of kind+1 per hand, so 0 means plain. The reader caps
        // the tier at 4.
        private static int Pack(int rightTier, int rightKind, int leftTier, int leftKind)
        {
            // Example: right tier 2 kind 3, left plain (0, -1) packs to 2 | (4 << 3) = 34. Bits
            // run 0–2 tier, 3–6 kind+1, 7–9 left tier, 10–13 left kind+1.
            return (Mathf.Clamp(rightTier, 0, 7))
                | (Mathf.Clamp(rightKind + 1, 0, 15) << 3)
                | (Mathf.Clamp(leftTier, 0, 7) << 7)
                | (Mathf.Clamp(leftKind + 1, 0, 15) << 10);
        }

        private static void Unpack(int packed, out int rightTier, out int rightKind, out int leftTier, out int leftKind)
        {
            // A tier of 5 to 7 from the wire is read as 4.
            rightTier = Mathf.Min(packed & 7, 4);
            rightKind = ((packed >> 3) & 15) - 1;
            leftTier = Mathf.Min((packed >> 7) & 7, 4);
            leftKind = ((packed >> 10) & 15) - 1;
        }

        // Only one line per weapon and reason, so the log is not flooded every refresh.
        private static void Explain(GameObject held, ItemDrop.ItemData item)
        {
            if (held == null || item == null || !LootRarity.CanCarry(item) || SupporterLegendaries.Is(item))
            {
                return;
            }
            int tier = LootRarity.TierOf(item);
            int kind = Infusion(item);
            // The first reason that applies wins; 0 means the weapon does wear an element, so
            // nothing is logged.
            int why = LowSpec.Lighter ? 1
                    : tier <= 0 ? 2
                    : !LootRarity.Kinds ? 3
                    : kind < 3 ? 4
                    : 0;
            // Only the last two items and reasons are kept, one for each hand, so switching among
            // more weapons logs each switch again.
            if (why == 0 || (item == _saidItem && why == _saidWhy) || (item == _priorItem && why == _priorWhy))
            {
                return;
            }
            _priorItem = _saidItem;
            _priorWhy = _saidWhy;
            _saidItem = item;
            _saidWhy = why;
            string reason;
            switch (why)
            {
                case 1: reason = "Lighter graphics is on, which takes the element off a weapon in hand."; break;
                case 2: reason = "it carries no rarity mark at all. Only gear that dropped as loot while Loot rarity was on, or that has been through the enchanting table, carries one."; break;
                case 3: reason = "Loot rarity damage type marks is off, so no mark carries an element."; break;
                default: reason = "it is marked, but its mark holds no element. A mark only gets one when it is drawn while Loot rarity damage type marks is on, so gear marked before that was turned on stays plain until it is rerolled at the enchanting table."; break;
            }
            Plugin.Detail("Loot rarity glow: the weapon in hand (" + (item.m_shared == null ? "?" : item.m_shared.m_name) + ") wears no element because " + reason);
        }
    }
}
