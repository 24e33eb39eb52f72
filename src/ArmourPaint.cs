using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Painted armour. A worn piece carries a main colour, an accent and a pattern in its custom
    /// data; the local player publishes each slot's paint on its ZDO, and every player model is
    /// drawn with recoloured copies of its textures set through property blocks, never on a
    /// shared asset.
    /// </summary>
    [HarmonyPatch]
    internal static class ArmourPaint
    {
        internal const string DataKey = "MP_Paint";
        internal static Synced<bool> Enabled;
        internal static Synced<string> Cost;
        internal static ConfigEntry<KeyboardShortcut> Key;

        // Five visible slots: helmet, chest, legs, cape and shield, which is held rather than worn.
        private const int Slots = 5;
        private const int ShieldSlot = 4;

        // How many model parts: the five slots, then the shield carried on the back, which takes
        // the shield's paint.
        private const int Parts = 6;

        // Bit 62 marks the packed value as painted.
        private const long Painted = 1L << 62;

        // The patterns: 0 everything at the main colour, 1 the lighter half at the main colour and
        // the darker at the accent, 2 only the lightest parts at the accent and the rest bare.
        internal const int Patterns = 3;

        private const string SchemesKey = "MP_PaintSchemes";

        private const int SlotOfCape = 3;

        // The largest recoloured texture the dye holds; what it costs is GPU memory.
        private const int Largest = 1024;

        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainColorId = Shader.PropertyToID("_MainColor");
        private static readonly int ChestTex = Shader.PropertyToID("_ChestTex");
        private static readonly int LegsTex = Shader.PropertyToID("_LegsTex");

        private static readonly AccessTools.FieldRef<VisEquipment, ZNetView> VisView =
            SafeAccess.FieldRef<VisEquipment, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> HelmetShown =
            SafeAccess.FieldRef<VisEquipment, GameObject>("m_helmetItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> ChestShown =
            SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_chestItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> LegsShown =
            SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_legItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> CapeShown =
            SafeAccess.FieldRef<VisEquipment, List<GameObject>>("m_shoulderItemInstances");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftShown =
            SafeAccess.FieldRef<VisEquipment, GameObject>("m_leftItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftBackShown =
            SafeAccess.FieldRef<VisEquipment, GameObject>("m_leftBackItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, int> HelmetHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentHelmetItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> ChestHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentChestItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> LegsHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentLegItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> CapeHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentShoulderItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> LeftHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentLeftItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> LeftBackHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentLeftBackItemHash");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftHeld =
            SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_leftItem");
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftHidden =
            SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");

        // MaterialMan rebuilds the property blocks of the renderers it has queued, which wipes the
        // tint. The painted models whose blocks are queued are noted before its Update and
        // repainted after it.
        private static readonly AccessTools.FieldRef<MaterialMan, System.Collections.IDictionary> MaterialBlocks =
            SafeAccess.FieldRef<MaterialMan, System.Collections.IDictionary>("m_blocks");
        private static readonly AccessTools.FieldRef<MaterialMan, System.Collections.IList> MaterialQueue =
            SafeAccess.FieldRef<MaterialMan, System.Collections.IList>("m_containersToUpdate");
        private static readonly List<VisEquipment> Wiped = new List<VisEquipment>();

        internal static readonly Dictionary<VisEquipment, long[]> Staged = new Dictionary<VisEquipment, long[]>();
        private static readonly Dictionary<VisEquipment, Look> Looks =
            new Dictionary<VisEquipment, Look>();

        // Recoloured textures, kept for as long as one is in use. Renderers painted the same way
        // from the same source texture share one.
        private static readonly Dictionary<(int, long), Texture2D> Dyed = new Dictionary<(int, long), Texture2D>();
        private static readonly Dictionary<int, bool> Shields = new Dictionary<int, bool>();
        private static readonly List<Renderer> Found = new List<Renderer>();
        private static readonly List<Material> Distinct = new List<Material>();
        private static MaterialPropertyBlock _block;
        private static bool _failed;
        private static int _sweepAt = 32;

        internal static bool On => Enabled != null && Enabled.Value;

        internal static void Init()
        {
            // Any config change republishes, since Enabled and Cost are synced settings.
            ConfigSync.Changed += () => Publish(Player.m_localPlayer);
        }

        internal static bool Paintable(ItemDrop.ItemData item) => SlotOf(item) >= 0;

        internal static int SlotOf(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return -1;
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Helmet: return 0;
                case ItemDrop.ItemData.ItemType.Chest: return 1;
                case ItemDrop.ItemData.ItemType.Legs: return 2;
                case ItemDrop.ItemData.ItemType.Shoulder: return SlotOfCape;
                case ItemDrop.ItemData.ItemType.Shield: return ShieldSlot;
                default: return -1;
            }
        }

        /// <summary>
        /// The slot a model part takes its paint from; the shield on the back uses the shield's.
        /// </summary>
        private static int SlotOfPart(int part) => part >= ShieldSlot ? ShieldSlot : part;

        /// <summary>Whether the player is at a paint table.</summary>
        internal static bool AtTable(Player player) => PaintTable.Near(player);

        /// <summary>
        /// The item the player wears in a slot. For the shield slot this is also a shield held or
        /// hidden in the left hand, as long as it is still in the inventory.
        /// </summary>
        internal static ItemDrop.ItemData Worn(Player player, int slot)
        {
            Inventory inv = player?.GetInventory();
            if (inv == null) return null;
            foreach (ItemDrop.ItemData item in inv.GetEquippedItems())
            {
                if (SlotOf(item) == slot) return item;
            }
            if (slot != ShieldSlot) return null;
            ItemDrop.ItemData held = LeftHeld != null ? LeftHeld(player) : null;
            if (held == null && LeftHidden != null) held = LeftHidden(player);
            // A held shield counts only while it is still in the inventory, so one just dropped is
            // not taken as worn.
            return SlotOf(held) == ShieldSlot && inv.ContainsItem(held) ? held : null;
        }

        internal static bool IsWorn(Player player, ItemDrop.ItemData item)
        {
            int slot = SlotOf(item);
            return slot >= 0 && Worn(player, slot) == item;
        }

        internal static bool Matches(ItemDrop.ItemData item, Color main, Color accent, int pattern)
        {
            if (item?.m_customData == null
                || !item.m_customData.TryGetValue(DataKey, out string value)) return false;
            // Compared as formatted text, so colours are matched at eight bits per channel as they
            // are stored.
            return value == Format(main, accent, pattern);
        }

        internal static long Pack(Color main, Color accent, int pattern)
        {
            // Out-of-range patterns are packed as 0, matching how Parse and Format treat them.
            pattern = pattern > 0 && pattern < Patterns ? pattern : 0;
            // Each colour takes 24 bits and the pattern sits at bit 48, under the flag at 62, so
            // any painted value is nonzero and an unpainted one reads as 0.
            return Painted | ((long)pattern << 48) | ((long)Rgb(main) << 24) | Rgb(accent);
        }

        /// <summary>The packed paint an item carries, or 0 where it has none.</summary>
        internal static long PackOf(ItemDrop.ItemData item) => PackedOf(item);

        /// <summary>
        /// Drop any paint staged for a model and the look recorded for it.
        /// </summary>
        internal static void Unstage(VisEquipment vis)
        {
            if (vis != null)
            {
                Staged.Remove(vis);
                Looks.Remove(vis);
            }
        }

        /// <summary>
        /// The prefab one coat of paint costs, or null where painting is free.
        /// </summary>
        internal static string CostPrefab()
        {
            switch (Cost != null ? Cost.Value : "Free")
            {
                case "Raspberries": return "Raspberry";
                case "Blueberries": return "Blueberries";
                case "Resin": return "Resin";
                case "Coal": return "Coal";
                case "Guck": return "Guck";
                default: return null;
            }
        }

        internal static ItemDrop.ItemData CostItem()
        {
            string name = CostPrefab();
            if (name == null || ObjectDB.instance == null) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop != null && drop.m_itemData?.m_shared != null ? drop.m_itemData : null;
        }

        /// <summary>
        /// Take one coat's cost from the player.
        /// </summary>
        internal static bool Pay(Player player) => Pay(player, 1);

        /// <summary>
        /// Take the cost of the given number of coats; false when the player does not carry enough.
        /// </summary>
        internal static bool Pay(Player player, int coats)
        {
            // Zero or negative coats and a free cost both succeed without touching the inventory.
            if (coats <= 0) return true;
            ItemDrop.ItemData cost = CostItem();
            if (cost == null) return true;
            Inventory inv = player?.GetInventory();
            // Nothing is removed unless the whole count is present, so a failed payment leaves the
            // inventory unchanged.
            if (inv == null || inv.CountItems(cost.m_shared.m_name) < coats) return false;
            inv.RemoveItem(cost.m_shared.m_name, coats);
            return true;
        }

        internal static bool TryRead(ItemDrop.ItemData item, out Color main, out Color accent)
            => TryRead(item, out main, out accent, out _);

        internal static bool TryRead(ItemDrop.ItemData item, out Color main, out Color accent, out int pattern)
        {
            main = accent = Color.white;
            pattern = 0;
            if (item?.m_customData == null || !item.m_customData.TryGetValue(DataKey, out string value)
                || string.IsNullOrEmpty(value)) return false;
            return Parse(value, out main, out accent, out pattern);
        }

        /// <summary>Main colour and accent as six hex digits each, then an optional pattern number.</summary>
        private static bool Parse(string value, out Color main, out Color accent, out int pattern)
        {
            main = accent = Color.white;
            pattern = 0;
            string[] parts = value.Split(':');
            // Exactly two or three fields are accepted; anything that does not parse resets both
            // colours to white and reports no paint.
            if (parts.Length < 2 || parts.Length > 3 || !ColorUtility.TryParseHtmlString("#" + parts[0], out main)
                || !ColorUtility.TryParseHtmlString("#" + parts[1], out accent))
            {
                main = accent = Color.white;
                return false;
            }
            // A missing or out-of-range pattern is read as 0, so stored text stays compatible with
            // Format, which omits 0.
            if (parts.Length == 3 && int.TryParse(parts[2], out int p) && p > 0 && p < Patterns) pattern = p;
            return true;
        }

        private static string Format(Color main, Color accent, int pattern)
        {
            string value = ColorUtility.ToHtmlStringRGB(main) + ":"
                + ColorUtility.ToHtmlStringRGB(accent);
            if (pattern > 0 && pattern < Patterns) value += ":" + pattern;
            return value;
        }

        /// <summary>
        /// Write the paint to the item's custom data.
        /// </summary>
        internal static void Write(ItemDrop.ItemData item, Color main, Color accent, int pattern)
        {
            if (item == null) return;
            if (item.m_customData == null) item.m_customData = new Dictionary<string, string>();
            item.m_customData[DataKey] = Format(main, accent, pattern);
        }

        internal static List<Scheme> Schemes(Player player)
        {
            List<Scheme> result = new List<Scheme>();
            if (player?.m_customData == null
                || !player.m_customData.TryGetValue(SchemesKey, out string value)
                || string.IsNullOrEmpty(value)) return result;
            foreach (string entry in value.Split('|'))
            {
                int split = entry.IndexOf(';');
                // Entries with no name or no paint after the separator are skipped without ending
                // the read.
                if (split <= 0 || split >= entry.Length - 1) continue;
                if (Parse(entry.Substring(split + 1), out Color main, out Color accent, out int pattern))
                    result.Add(new Scheme { Name = entry.Substring(0, split), Main = main, Accent = accent, Pattern = pattern });
                // At most SchemeLimit schemes are returned, even when more are stored.
                if (result.Count >= SchemeLimit) break;
            }
            return result;
        }

        internal const int SchemeLimit = 6;

        internal static string CleanName(string name)
        {
            if (name == null) return "";
            // The separators used in storage and the angle brackets of rich text are taken out, so
            // a name cannot break the stored list or the markup around it.
            string clean = name.Replace("|", "").Replace(";", "").Replace("\n", " ")
                .Replace("\r", " ").Replace("<", "").Replace(">", "").Trim();
            // Trimmed again after cutting to 20 characters, so a cut never leaves a trailing
            // space.
            return clean.Length > 20 ? clean.Substring(0, 20).Trim() : clean;
        }

        internal static void SaveSchemes(Player player, List<Scheme> list)
        {
            if (player == null) return;
            if (player.m_customData == null) player.m_customData = new Dictionary<string, string>();
            List<string> parts = new List<string>();
            foreach (Scheme scheme in list)
            {
                string name = CleanName(scheme.Name);
                if (name.Length > 0 && parts.Count < SchemeLimit)
                    parts.Add(name + ";" + Format(scheme.Main, scheme.Accent, scheme.Pattern));
            }
            // Saving an empty list removes the key rather than storing an empty string.
            if (parts.Count == 0) player.m_customData.Remove(SchemesKey);
            else player.m_customData[SchemesKey] = string.Join("|", parts);
        }

        /// <summary>
        /// Remove the paint, so the item renders with its own colours.
        /// </summary>
        internal static bool Erase(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null) return false;
            return item.m_customData.Remove(DataKey);
        }

        /// <summary>
        /// The paint flag, the pattern from bit 48, then the main colour's 24 bits above the accent's,
        /// or 0 where the item carries no paint.
        /// </summary>
        private static long PackedOf(ItemDrop.ItemData item)
            => TryRead(item, out Color main, out Color accent, out int pattern)
                ? Painted | ((long)pattern << 48) | ((long)Rgb(main) << 24) | Rgb(accent) : 0L;

        private static int Rgb(Color colour)
        {
            Color32 c = colour;
            return (c.r << 16) | (c.g << 8) | c.b;
        }

        private static Color FromRgb(int value)
            => new Color32((byte)(value >> 16 & 255), (byte)(value >> 8 & 255), (byte)(value & 255), 255);

        private static bool Unpack(long packed, out Color main, out Color accent, out int pattern)
        {
            main = accent = Color.white;
            pattern = 0;
            if ((packed & Painted) == 0) return false;
            main = FromRgb((int)((packed >> 24) & 0xFFFFFF));
            accent = FromRgb((int)(packed & 0xFFFFFF));
            // Two bits are read for the pattern; the value 3 is outside the range and falls back
            // to 0.
            pattern = (int)((packed >> 48) & 3);
            if (pattern >= Patterns) pattern = 0;
            return true;
        }

        // ------------------------------------------------------------------ publish

        internal static void Publish(Player player)
        {
            // Only the local player owns and publishes its paint; other players' models are read
            // from their ZDOs.
            if (player == null || player != Player.m_localPlayer) return;
            ZNetView nview = player.GetComponent<ZNetView>();
            ZDO zdo = nview != null && nview.IsValid() && nview.IsOwner() ? nview.GetZDO() : null;
            Inventory inv = player.GetInventory();
            if (zdo == null || inv == null) return;
            long[] slots = new long[Slots];
            foreach (ItemDrop.ItemData item in inv.GetEquippedItems())
            {
                int slot = SlotOf(item);
                if (slot >= 0) slots[slot] = PackedOf(item);
            }
            // A shield in the left hand, held or hidden, is published too.
            ItemDrop.ItemData held = LeftHeld != null ? LeftHeld(player) : null;
            if (held == null && LeftHidden != null) held = LeftHidden(player);
            // The left hand overrides the equipped list's shield, so a held or hidden shield is
            // what others see.
            if (SlotOf(held) == ShieldSlot) slots[ShieldSlot] = PackedOf(held);
            for (int i = 0; i < Slots; i++)
            {
                // The ZDO is written only when a value differs, since every set marks it changed
                // and sends it to other players.
                if (zdo.GetLong(SlotHashes[i], 0) != slots[i]) zdo.Set(SlotHashes[i], slots[i]);
            }
        }

        /// <summary>
        /// The ZDO keys each slot's paint is published under.
        /// </summary>
        private static readonly int[] SlotHashes =
        {
            "MP_Paint_Helmet".GetStableHashCode(),
            "MP_Paint_Chest".GetStableHashCode(),
            "MP_Paint_Legs".GetStableHashCode(),
            "MP_Paint_Cape".GetStableHashCode(),
            "MP_Paint_Shield".GetStableHashCode(),
        };

        /// <summary>
        /// Publishes the local player's paint whenever it dresses, and hands it on to its ragdoll.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "SetupVisEquipment")]
        private static void PublishOnDress(Humanoid __instance, VisEquipment visEq, bool isRagdoll)
        {
            if (!(__instance is Player player) || player != Player.m_localPlayer) return;
            Publish(player);
            // The ragdoll has its own ZDO, so without this copy it would show unpainted.
            if (isRagdoll && On) Hand(player, visEq);
        }

        private static void Hand(Player player, VisEquipment ragdoll)
        {
            if (ragdoll == null || VisView == null) return;
            ZNetView target = player.GetComponent<ZNetView>();
            ZNetView pose = VisView(ragdoll);
            ZDO from = target != null && target.IsValid() ? target.GetZDO() : null;
            ZDO to = pose != null && pose.IsValid() && pose.IsOwner() ? pose.GetZDO() : null;
            // The ragdoll must be owned here and differ from the player's ZDO; only nonzero slots
            // are copied, so an empty slot leaves the ragdoll's value alone.
            if (from == null || to == null || from == to) return;
            for (int i = 0; i < Slots; i++)
            {
                long value = from.GetLong(SlotHashes[i], 0);
                if (value != 0) to.Set(SlotHashes[i], value);
            }
        }

        // ------------------------------------------------------------------ render

        /// <summary>
        /// Tints a player model's parts after the game updates its equipment, from the staged paint
        /// or the model's ZDO. A part is redressed only when its paint, item or instance changed.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
        private static void Tint(VisEquipment __instance)
        {
            if (__instance == null || !__instance.m_isPlayer || __instance.m_isArmorStand || VisView == null)
                return;
            bool active = On;
            Look look;
            Looks.TryGetValue(__instance, out look);
            if (!active && look == null) { return; }
            // A headless graphics device cannot create or blit textures, so tinting is skipped
            // entirely.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;

            long[] staged;
            Staged.TryGetValue(__instance, out staged);
            ZDO zdo = null;
            // Staged paint takes priority over the ZDO, so a model can preview paint that is not
            // yet published.
            if (staged == null)
            {
                ZNetView nview = VisView(__instance);
                zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
                if (zdo == null) return;
            }
            if (look == null) { look = new Look(); Looks[__instance] = look; }
            bool any = false;
            for (int part = 0; part < Parts; part++)
            {
                // With paint off, every part is redressed with 0 so earlier tints are undone; the
                // look is dropped only after that pass, once no part holds paint.
                long packed = !active ? 0
                    : (staged != null ? staged[SlotOfPart(part)]
                        : zdo.GetLong(SlotHashes[SlotOfPart(part)]));
                any |= packed != 0;
                object shown = ShownOf(__instance, part, out int hash);
                long old = look.Paint[part];
                // The hash catches a different item and the reference catches a rebuilt instance
                // of the same item; either one forces a redress even when the paint is unchanged.
                bool same = hash == look.Hash[part] && ReferenceEquals(shown, look.Shown[part]);
                if (packed == old && same)
                {
                    continue;
                }
                look.Paint[part] = packed;
                look.Hash[part] = hash;
                look.Shown[part] = shown;
                look.Used[part].Clear();
                // A part already bare, or one whose model instance or item changed, needs no
                // undoing: a new instance starts with its own colours. Only a part that lost paint
                // on the same instance is dressed bare.
                if (packed == 0 && (old == 0 || !same))
                {
                    continue;
                }
                try
                {
                    Dress(__instance, part, packed, hash, shown, look.Used[part]);
                }
                catch (Exception exception)
                {
                    // Only the first failure is logged, because Tint runs on every equipment
                    // update.
                    if (!_failed)
                    {
                        _failed = true;
                        Plugin.Log.LogWarning("Armour painting could not colour a piece, so it shows its own colours. "
                            + "This is only logged once. " + exception);
                    }
                }
            }
            if (!active && !any)
            {
                Looks.Remove(__instance);
            }
        }

        /// <summary>
        /// Notes the painted models whose property blocks MaterialMan is about to rebuild.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(MaterialMan), "Update")]
        private static void SeeWipe(MaterialMan __instance)
        {
            // Wiped is cleared even when nothing is checked, so the postfix never repaints a list
            // left from an earlier frame.
            Wiped.Clear();
            if (Looks.Count == 0 || MaterialBlocks == null || MaterialQueue == null) return;
            System.Collections.IList queued = MaterialQueue(__instance);
            if (queued == null || queued.Count == 0) return;
            System.Collections.IDictionary blocks = MaterialBlocks(__instance);
            if (blocks == null) return;
            foreach (var record in Looks)
            {
                if (record.Key == null || !AnyPaint(record.Value)) continue;
                // The blocks dictionary is keyed by the model's game object instance id; a missing
                // key gives null from a non-generic IDictionary index, so unknown models are
                // skipped.
                object block = blocks[record.Key.gameObject.GetInstanceID()];
                if (block != null && queued.Contains(block)) Wiped.Add(record.Key);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(MaterialMan), "Update")]
        private static void Repaint()
        {
            if (Wiped.Count == 0) return;
            foreach (VisEquipment vis in Wiped)
            {
                Look look;
                if (vis != null && Looks.TryGetValue(vis, out look))
                {
                    // Clearing what was shown makes the next pass treat every model as new.
                    Array.Clear(look.Shown, 0, look.Shown.Length);
                    // Tint reads the On setting and ZDO afresh, so a model whose paint went away
                    // meanwhile is undone rather than repainted.
                    Tint(vis);
                }
            }
            Wiped.Clear();
        }

        private static bool AnyPaint(Look look)
        {
            foreach (long p in look.Paint) if (p != 0) return true;
            return false;
        }

        private static object ShownOf(VisEquipment vis, int part, out int hash)
        {
            switch (part)
            {
                case 0: hash = HelmetHash != null ? HelmetHash(vis) : 0;
                    return HelmetShown != null ? (object)HelmetShown(vis) : null;
                case 1: hash = ChestHash != null ? ChestHash(vis) : 0;
                    return ChestShown != null ? (object)ChestShown(vis) : null;
                case 2: hash = LegsHash != null ? LegsHash(vis) : 0;
                    return LegsShown != null ? (object)LegsShown(vis) : null;
                case 3: hash = CapeHash != null ? CapeHash(vis) : 0;
                    return CapeShown != null ? (object)CapeShown(vis) : null;
                case ShieldSlot: hash = LeftHash != null ? LeftHash(vis) : 0;
                    return LeftShown != null ? (object)LeftShown(vis) : null;
                default: hash = LeftBackHash != null ? LeftBackHash(vis) : 0;
                    return LeftBackShown != null ? (object)LeftBackShown(vis) : null;
            }
        }

        private static bool IsShield(int hash)
        {
            if (hash == 0 || ObjectDB.instance == null) return false;
            // The answer for each hash is cached, including false, so ObjectDB is searched once
            // per item.
            if (Shields.TryGetValue(hash, out bool known)) return known;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            bool shield = drop != null && drop.m_itemData?.m_shared != null
                && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            Shields[hash] = shield;
            return shield;
        }

        /// <summary>
        /// One part of one model, tinted or not according to the paint its own slot packs. Called
        /// with no paint where paint was removed, which repaints it bare.
        /// </summary>
        private static void Dress(VisEquipment vis, int part, long packed, int hash, object shown,
            HashSet<(int, long)> used)
        {
            bool painted = Unpack(packed, out Color main, out Color accent, out int pattern);
            // The left hand parts are only painted while they show a shield.
            if (part >= ShieldSlot && !IsShield(hash)) return;
            Found.Clear();
            if (shown is GameObject single) Collect(single);
            else if (shown is List<GameObject> many) foreach (GameObject piece in many) Collect(piece);

            Color colour = main;
            Color edge = accent;
            int kind = pattern;
            bool paint = painted;
            HashSet<(int, long)> mark = used;
            Colour(colour, edge, kind, paint, mark, part == 1 ? ChestTex : part == 2 ? LegsTex : -1);
            Found.Clear();

            // Chest and legs also colour their texture on the body model.
            if (part == 1) Body(vis, ChestTex, hash, main, accent, pattern, painted, used);
            else if (part == 2) Body(vis, LegsTex, hash, main, accent, pattern, painted, used);

            // The sweep runs only once the cache grows 32 past its size after the last sweep, so
            // its cost is spread over many new textures.
            if (Dyed.Count > _sweepAt) Sweep();
        }

        private static void Collect(GameObject piece)
        {
            if (piece == null) return;
            foreach (Renderer renderer in piece.GetComponentsInChildren<Renderer>(true))
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer) Found.Add(renderer);
        }

        /// <summary>Materials with a main texture or a colour to tint.</summary>
        private static bool Takes(Material material)
            => material != null && (material.HasProperty(MainTex) || material.HasProperty(ColorId)
                || material.HasProperty(MainColorId));

        /// <summary>
        /// A material whose texture sits in the given property rather than in _MainTex.
        /// </summary>
        private static bool Skin(Material material, int skin)
            => skin != -1 && material != null && material.HasProperty(skin) && material.GetTexture(skin) != null
                && (!material.HasProperty(MainTex) || material.GetTexture(MainTex) == null);

        private static void Colour(Color main, Color accent, int pattern, bool painted,
            HashSet<(int, long)> used, int skin)
        {
            Distinct.Clear();
            foreach (Renderer renderer in Found)
                foreach (Material material in renderer.sharedMaterials)
                    if (Takes(material) && !Distinct.Contains(material)) Distinct.Add(material);
            // A skin property is still checked when no material qualifies, since chest and leg
            // textures can sit outside _MainTex.
            if (Distinct.Count == 0 && skin == -1) return;

            // For example main pure red and accent black: the accent goes to a quarter grey, then
            // 30 per cent of the way there from red, giving roughly (0.78, 0.08, 0.08).
            Color washed = Color.Lerp(main, Color.Lerp(accent, Color.white, 0.25f), 0.3f);
            _block = _block ?? new MaterialPropertyBlock();
            foreach (Renderer renderer in Found)
            {
                Material[] materials = renderer.sharedMaterials;
                for (int m = 0; m < materials.Length; m++)
                {
                    Material material = materials[m];
                    bool texture = Skin(material, skin);
                    if (!texture && !Takes(material)) continue;
                    // With a texture or a pattern every material takes the main colour. A solid
                    // coat on textureless materials: a single material gets the main colour washed
                    // towards a lightened accent, otherwise the first distinct material gets the
                    // main colour and all others the accent.
                    Color colour = texture || pattern != 0 ? main
                        : Distinct.Count == 1 ? washed : ReferenceEquals(material, Distinct[0]) ? main : accent;
                    bool whole = materials.Length == 1;
                    // A renderer with one material uses the whole-renderer block; with several,
                    // each material index has its own block so one slot's tint does not spill into
                    // another.
                    if (whole) renderer.GetPropertyBlock(_block);
                    else renderer.GetPropertyBlock(_block, m);
                    Texture source = material.HasProperty(MainTex) ? material.GetTexture(MainTex) : null;
                    if (source != null)
                    {
                        // When not painted the source is written back explicitly, so a block left
                        // from an earlier tint is overwritten instead of kept.
                        _block.SetTexture(MainTex, painted ? Recolour(source, colour, accent, pattern, used) : source);
                    }
                    else if (texture)
                    {
                        Texture carried = material.GetTexture(skin);
                        _block.SetTexture(skin, painted ? Recolour(carried, colour, accent, pattern, used) : carried);
                    }
                    else
                    {
                        // Without a texture only the material's colours are tinted.
                        if (material.HasProperty(ColorId))
                        {
                            Color own = material.GetColor(ColorId);
                            _block.SetColor(ColorId, painted ? Plain(own, colour, accent, pattern) : own);
                        }
                        if (material.HasProperty(MainColorId))
                        {
                            Color own = material.GetColor(MainColorId);
                            _block.SetColor(MainColorId, painted ? Plain(own, colour, accent, pattern) : own);
                        }
                    }
                    if (whole) renderer.SetPropertyBlock(_block);
                    else renderer.SetPropertyBlock(_block, m);
                }
            }
            Distinct.Clear();
        }

        /// <summary>A material colour tinted by the paint.</summary>
        /// <param name="own">the colour the material has without paint</param>
        /// <param name="main">the main colour</param>
        /// <param name="accent">the accent</param>
        /// <param name="pattern">how the two are shared out, below <see cref="Patterns"/></param>
        private static Color Plain(Color own, Color main, Color accent, int pattern)
        {
            switch (pattern)
            {
                case 1: return own * Color.Lerp(main, accent, 0.35f);
                case 2: return Color.Lerp(own, own * accent, 0.35f);
                default: return own * main;
            }
        }

        /// <summary>
        /// Paint the body model's chest or legs texture, taken from the armour material of the item
        /// the part shows.
        /// </summary>
        private static void Body(VisEquipment vis, int property, int hash, Color colour, Color accent,
            int pattern, bool painted, HashSet<(int, long)> used)
        {
            if (vis.m_bodyModel == null || hash == 0 || ObjectDB.instance == null) return;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Material authored = drop != null && drop.m_itemData?.m_shared != null
                ? drop.m_itemData.m_shared.m_armorMaterial : null;
            // Only the item prefab's authored armour material is read, so the source is the item's
            // texture and never a texture this class already dyed.
            if (authored == null || !authored.HasProperty(property)) return;
            Texture original = authored.GetTexture(property);
            Material material = vis.m_bodyModel.material;
            if (original == null || material == null || !material.HasProperty(property)) return;
            // This sets the body model's own material instance, not a property block, so the
            // armour texture is restored by writing the original back when unpainted.
            material.SetTexture(property, painted ? Recolour(original, colour, accent, pattern, used) : original);
        }

        /// <summary>A recoloured texture, from the cache when an equal one has been made.</summary>
        private static Texture Recolour(Texture source, Color colour, Color accent, int pattern, HashSet<(int, long)> used)
        {
            // Cache key bits: the pattern from bit 48, the main colour above the accent. The
            // accent is left out for pattern 0, since Make ignores it there, so solid coats
            // sharing a main colour share one texture. The painted flag is not part of this key.
            long packed = ((long)pattern << 48) | ((long)Rgb(colour) << 24) | (pattern != 0 ? Rgb(accent) : 0L);
            (int, long) key = (source.GetInstanceID(), packed);
            // A cached texture destroyed elsewhere compares equal to null in Unity, so it is made
            // again rather than returned.
            if (Dyed.TryGetValue(key, out Texture2D made) && made != null)
            {
                used.Add(key);
                return made;
            }
            Texture2D result = Make(source, colour, accent, pattern);
            // Make never returns null here, but if it did the source itself would be used and
            // nothing cached.
            if (result == null) return source;
            Dyed[key] = result;
            used.Add(key);
            return result;
        }

        /// <summary>
        /// A copy of the texture, at most <see cref="Largest"/> pixels a side, with every pixel dyed
        /// towards the colour by its luminance; the pattern decides where the accent goes.
        /// </summary>
        private static Texture2D Make(Texture source, Color colour, Color accent, int pattern)
        {
            int width = source.width;
            int height = source.height;
            // Halving keeps the aspect ratio: 4096 by 2048 becomes 1024 by 512; neither side drops
            // below 1.
            while (width > Largest || height > Largest)
            {
                width = Mathf.Max(1, width / 2);
                height = Mathf.Max(1, height / 2);
            }
            RenderTexture buffer = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            Texture2D texture;
            try
            {
                // The blit copies into a temporary sRGB buffer at the reduced size, which also
                // works for textures that are not readable from script.
                Graphics.Blit(source, buffer);
                RenderTexture.active = buffer;
                texture = new Texture2D(width, height, TextureFormat.RGBA32, true, false);
                texture.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            }
            finally
            {
                // The active render texture is restored and the buffer released even if reading
                // fails, so other rendering keeps its target.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(buffer);
            }

            Color32[] pixels = texture.GetPixels32();
            // Pattern 1 splits at the median luminance and pattern 2 at the 80th percentile, so
            // only about the lightest fifth takes the accent.
            float cut = pattern == 0 ? 0f : Cut(pixels, pattern == 1 ? 0.5f : 0.8f);
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 p = pixels[i];
                float luminance = (0.299f * p.r + 0.587f * p.g + 0.114f * p.b) / 255f;
                // Luminance is brightened by 1.8 and capped at 1.4, so a mid-grey pixel of 0.5
                // takes the colour at 0.9 strength and white stays bright without going flat.
                float lower = Mathf.Min(1.8f * luminance, 1.4f);

                if (pattern == 0)
                {
                    pixels[i] = Dye(p, colour, lower);
                    continue;
                }
                // Above the cut the main colour, below it the accent.
                float mask = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(cut - 0.05f, cut + 0.05f, luminance));
                if (pattern == 1)
                {
                    pixels[i] = Dye(p, Color.Lerp(accent, colour, mask), lower);
                    continue;
                }
                // The lightest parts take the accent and the rest keeps its own colours.
                pixels[i] = Color32.Lerp(p, Dye(p, accent, lower), mask);
            }
            texture.SetPixels32(pixels);
            texture.Apply(true, false);
            // Compressed and no longer readable, to save memory while the tint lasts.
            texture.Compress(true);
            texture.Apply(false, true);
            texture.wrapMode = source.wrapMode;
            texture.filterMode = source.filterMode;
            texture.anisoLevel = source.anisoLevel;
            texture.name = source.name + "_mp_paint";
            return texture;
        }

        private static Color32 Dye(Color32 p, Color colour, float light)
            => new Color32(Mix(p.r, colour.r * light), Mix(p.g, colour.g * light), Mix(p.b, colour.b * light), p.a);

        /// <summary>
        /// Where to split a texture into two tones: the luminance below which roughly the given share
        /// of its opaque pixels falls.
        /// </summary>
        private static float Cut(Color32[] pixels, float share)
        {
            int[] histogram = new int[64];
            int drawn = 0;
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 p = pixels[i];
                // Nearly transparent pixels are left out so empty atlas areas do not pull the cut
                // down.
                if (p.a < 16) continue;
                int bin = Mathf.Clamp((int)((0.299f * p.r + 0.587f * p.g + 0.114f * p.b) / 255f * 64f), 0, 63);
                histogram[bin]++;
                drawn++;
            }
            // A fully transparent texture falls back to the middle luminance.
            if (drawn == 0) return 0.5f;
            int wanted = Mathf.RoundToInt(drawn * share);
            int seen = 0;
            for (int bin = 0; bin < 64; bin++)
            {
                seen += histogram[bin];
                // The cut is the centre of the bin reaching the share: with 1000 opaque pixels and
                // share 0.5, the first bin whose running count reaches 500.
                if (seen >= wanted) return (bin + 0.5f) / 64f;
            }
            return 0.5f;
        }

        /// <summary>
        /// 15 per cent of the original survives under the paint.
        /// </summary>
        private static byte Mix(byte own, float painted)
            => (byte)Mathf.RoundToInt(Mathf.Clamp01(own / 255f * 0.15f + Mathf.Clamp01(painted) * 0.85f) * 255f);

        /// <summary>
        /// Forget looks of destroyed models and destroy every dyed texture no look uses any more.
        /// </summary>
        private static void Sweep()
        {
            HashSet<(int, long)> held = new HashSet<(int, long)>();
            List<VisEquipment> lost = new List<VisEquipment>();
            foreach (var record in Looks)
            {
                // A destroyed model's key compares equal to null through Unity's operator, so its
                // look is collected here and removed after the loop, never while enumerating.
                if (record.Key == null) { lost.Add(record.Key); continue; }
                foreach (HashSet<(int, long)> used in record.Value.Used) held.UnionWith(used);
            }
            foreach (VisEquipment vis in lost) Looks.Remove(vis);
            List<(int, long)> stale = new List<(int, long)>();
            // A texture is kept only while some part of some live look lists its key in Used; Tint
            // clears a part's set before redressing, so replaced tints fall out.
            foreach (var entry in Dyed) if (!held.Contains(entry.Key)) stale.Add(entry.Key);
            foreach ((int, long) key in stale)
            {
                if (Dyed.TryGetValue(key, out Texture2D texture) && texture != null)
                    UnityEngine.Object.Destroy(texture);
                Dyed.Remove(key);
            }
            // With 40 textures kept, the next sweep waits until there are more than 72.
            _sweepAt = Dyed.Count + 32;
        }

        // ------------------------------------------------------------------ tooltip

        /// <summary>The colours an item carries, shown in its tooltip.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
            new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static void TooltipShowsPaint(ItemDrop.ItemData item, ref string __result)
        {
            if (!On || __result == null || !TryRead(item, out Color main, out Color accent, out int pattern)) return;
            __result += "\n\n<color=#" + ColorUtility.ToHtmlStringRGB(main) + ">"
                + Loc.T("armpaint_tooltip") + "</color> <color=#" + ColorUtility.ToHtmlStringRGB(accent) + ">"
                + Loc.T("armpaint_tooltip_accent") + "</color>" + (pattern != 0 ? " (" + PatternName(pattern) + ")" : "");
        }

        internal static string PatternName(int pattern)
        {
            switch (pattern)
            {
                case 1: return Loc.T("armpaint_pattern_split");
                case 2: return Loc.T("armpaint_pattern_trim");
                default: return Loc.T("armpaint_pattern_solid");
            }
        }

        /// <summary>What a model shows and was painted with, by part.</summary>
        private sealed class Look
        {
            internal readonly long[] Paint = new long[Parts];
            internal readonly object[] Shown = new object[Parts];
            internal readonly int[] Hash = new int[Parts];
            internal readonly HashSet<(int, long)>[] Used =
            {
                new HashSet<(int, long)>(),
                new HashSet<(int, long)>(),
                new HashSet<(int, long)>(),
                new HashSet<(int, long)>(),
                new HashSet<(int, long)>(),
                new HashSet<(int, long)>(),
            };
        }

        /// <summary>A saved, named paint.</summary>
        internal sealed class Scheme
        {
            internal string Name;
            internal Color Main;
            internal Color Accent;
            internal int Pattern;
        }
    }
}
