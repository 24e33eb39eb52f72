using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class OrePins
    {
        internal static PlayerOption<bool> Enabled;
        internal static PlayerOption<float> Reach;
        internal static PlayerOption<string> Labels;
        internal static ConfigEntry<bool> Skip;
        internal static PlayerOption<string> LeftOut;

        // Reading the strings the player typed back into ore names.
        private static string _leftOutFrom;
        private static readonly HashSet<string> LeftOutNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly char[] LeftOutSplit = { ',', ';' };

        // Found drops on objects that are not themselves ore.
        private static readonly HashSet<string> PlainOre = new HashSet<string> { "Obsidian", "BlackMarble" };
        // Mixed in with ore in the same drop table, and not worth a pin.
        private static readonly HashSet<string> Filler = new HashSet<string> { "Stone", "Grausten" };
        // For each breakable rock, whether its broken pieces carry ore.
        private static readonly Dictionary<GameObject, bool> Fractured = new Dictionary<GameObject, bool>();

        // One rock of ore, kept for as long as it is in the world.
        private sealed class Node
        {
            internal Component Rock;
            internal Vector3 Spot;
            // Where the ore sits, measured from the rock's spot, read from its colliders.
            internal Vector3 Offset;
            internal float Radius;
            // True once there is a pin for it, so the step below is skipped.
            internal bool Done;

            internal Vector3 Middle { get { return Spot + Offset; } }
        }

        // A rock keeps its node, so its colliders are read only once.
        private static readonly Dictionary<int, Node> Nodes = new Dictionary<int, Node>();
        private static readonly List<Node> Around = new List<Node>();

        // Names the player typed over the game's own, read once.
        private static readonly Dictionary<string, string> Yours = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static string _yoursFrom;

        private static void ReadYours()
        {
            // The format is comma-separated "key=value" pairs. "CopperOre=Copper, TinOre=Tin"
            // gives two entries. Keys match without regard to case, and a repeated key keeps the
            // last value.
            string text = ((Labels == null) ? "" : Labels.Value) ?? "";
            string text2 = text.Trim();
            // The parse and the log run only when the trimmed text changes.
            if (text2 == _yoursFrom)
            {
                return;
            }
            _yoursFrom = text2;
            Yours.Clear();
            string[] array = text2.Split(',');
            for (int i = 0; i < array.Length; i++)
            {
                int num = array[i].IndexOf('=');
                // An index above zero rules out an empty key, and pairs with no '=' are dropped.
                if (num > 0)
                {
                    string text3 = array[i].Substring(0, num).Trim();
                    string text4 = array[i].Substring(num + 1).Trim();
                    if (text3.Length != 0 && text4.Length != 0)
                    {
                        Yours[text3] = text4;
                    }
                }
            }
            if (text2.Length != 0)
            {
                Plugin.Log.LogInfo("Ore pins: reading your own names for " + Yours.Count + " kinds of ore from '" + text2 + "'. Anything not listed keeps the game's own name.");
            }
        }

        // The name the player asked for, or the one the game prints.
        private static string Mine(string prefab, string shown)
        {
            ReadYours();
            if (Yours.Count == 0)
            {
                return shown;
            }
            string value;
            // The prefab name is looked up first and the shown name second. "CopperOre=Cu" and
            // "Copper=Co" on the same ore give "Cu".
            if (!string.IsNullOrEmpty(prefab) && Yours.TryGetValue(prefab, out value))
            {
                return value;
            }
            Yours.TryGetValue(shown, out value);
            return value ?? shown;
        }

        // Every pin the player already has in reach.
        private static readonly List<Minimap.PinData> Near = new List<Minimap.PinData>();
        private static bool GatherNear(Minimap map, Vector3 here, float within)
        {
            Near.Clear();
            // The field is looked up only once here. If it is not found, GatherNear always returns
            // false and Tick never marks anything.
            if (!_looked)
            {
                _looked = true;
                _pinsField = AccessTools.Field(typeof(Minimap), "m_pins");
            }
            if (_pinsField == null || !(_pinsField.GetValue(map) is List<Minimap.PinData> list))
            {
                return false;
            }
            for (int i = 0; i < list.Count; i++)
            {
                Minimap.PinData pinData = list[i];
                // Only saved pins are gathered, so pins that are not kept with the map do not
                // cover a rock.
                if (pinData != null && pinData.m_save && Utils.DistanceXZ(pinData.m_pos, here) <= within)
                {
                    Near.Add(pinData);
                }
            }
            return true;
        }

        // The mark goes where the ore actually is, not where the rock stands.
        // Returned as one object, so this is not asked for every rock, a frame.
        private static Node NodeOf(Component rock, Vector3 spot)
        {
            // Nodes are keyed by the instance ID of the GameObject, not by the component.
            int instanceID = rock.gameObject.GetInstanceID();
            if (Nodes.TryGetValue(instanceID, out Node value))
            {
                // A cached node whose component is gone (Unity's null) takes the current
                // component, so that Named reads a live rock.
                if (value.Rock == null)
                {
                    value.Rock = rock;
                }
                // The node keeps up with where the rock stands.
                value.Spot = spot;
                return value;
            }
            // Clearing the cache drops every Done flag. Rocks are then checked again, and Covered
            // finds their existing pins, so no second pin is made.
            if (Nodes.Count > 4096)
            {
                Nodes.Clear();
            }
            Node node = new Node { Rock = rock, Spot = spot };
            Bounds bounds = default;
            bool flag = false;
            Collider[] componentsInChildren = rock.GetComponentsInChildren<Collider>();
            foreach (Collider collider in componentsInChildren)
            {
                // Disabled colliders, triggers and zero-size bounds are left out so they do not
                // stretch the bounds.
                if (!(collider == null) && collider.enabled && !collider.isTrigger)
                {
                    Bounds bounds2 = collider.bounds;
                    if (!(bounds2.size == Vector3.zero))
                    {
                        if (flag)
                        {
                            bounds.Encapsulate(bounds2);
                            continue;
                        }
                        bounds = bounds2;
                        flag = true;
                    }
                }
            }
            if (flag)
            {
                // Only the horizontal offset is kept and it is clamped to Widest, so an oversized
                // collider cannot push the middle more than 40 away.
                Vector3 vector = bounds.center - spot;
                vector.y = 0f;
                node.Offset = Vector3.ClampMagnitude(vector, 40f);
                // The radius is the horizontal half-diagonal of the bounds. Extents of x 3 and z 4
                // give 5, capped at 40. A rock with no usable collider keeps an offset and a
                // radius of zero.
                node.Radius = Mathf.Min(40f, new Vector2(bounds.extents.x, bounds.extents.z).magnitude);
            }
            Nodes[instanceID] = node;
            return node;
        }

        // Whether a pin stands on the spot of another rock nearby, so it
        // belongs to that one and not to this.
        private static bool OthersPin(Vector3 at, Node node)
        {
            for (int i = 0; i < Around.Count; i++)
            {
                Node node2 = Around[i];
                // Another rock counts only if it stands more than Same away from this one, so
                // rocks that share a spot do not take each other's pin away.
                if (node2 != node && Utils.DistanceXZ(node2.Spot, node.Spot) > 1f && Utils.DistanceXZ(at, node2.Spot) <= 1f)
                {
                    return true;
                }
            }
            return false;
        }

        // A pin on the rock's spot, or within the rock's reach of its middle
        // and not on another rock's spot, is taken to be this rock's pin.
        private static bool Covered(Node node)
        {
            // A pin may sit up to Touch beyond the ore's edge. With a radius of 5, pins within 8
            // of the middle count.
            float num = node.Radius + 3f;
            Vector3 middle = node.Middle;
            for (int i = 0; i < Near.Count; i++)
            {
                Vector3 pos = Near[i].m_pos;
                // A pin within Same of the rock's spot always belongs to it, whatever other rocks
                // stand nearby.
                if (Utils.DistanceXZ(pos, node.Spot) <= 1f)
                {
                    return true;
                }
                if (Utils.DistanceXZ(pos, middle) <= num && !OthersPin(pos, node))
                {
                    return true;
                }
            }
            return false;
        }
        // True when the option is on and not set to be skipped.
        internal static bool On { get { return Enabled != null && Enabled.Value && (Skip == null || !Skip.Value); } }
        private static float _next;
        private static int _marked;
        private const float Every = 3f;
        private const float Same = 1f;
        private const float Touch = 3f;
        private const float Widest = 40f;

        private static FieldInfo _pinsField;
        private static bool _looked;
        private static bool _swept;

        private static bool _adding;
        // True while this mod itself is putting its mark on the map.
        internal static bool Adding { get { return _adding; } }


        internal static void Tick()
        {
            if (!On || Time.time < _next)
            {
                return;
            }
            // The next time is set before the player and map checks, so even a missing player
            // waits Every seconds before the next try.
            _next = Time.time + Every;

            Player player = Player.m_localPlayer;
            Minimap map = Minimap.instance;
            if (player == null || map == null)
            {
                return;
            }
            // A mark an older build wrote from a rock's internal name.
            ClearOldPlaceholders(map);
            // With no option, the reach is Widest. Otherwise it is kept between 5 and 200.
            float within = Reach == null ? Widest : Mathf.Clamp(Reach.Value, 5f, 200f);
            Vector3 here = player.transform.position;

            // The rocks found so far. Until then there is nothing to mark.
            List<Component> known = WishboneFinder.Known;
            if (known == null)
            {
                return;
            }

            // Only the rocks near the player are turned into nodes.
            float nearLimit = within + 80f + Touch;
            // The search reaches Widest beyond nearLimit so that pins beside rocks at the edge of
            // the near ring can still count as theirs. With Reach at 40, nearLimit is 40 + 80 + 3
            // = 123 and pins are gathered out to 163.
            if (!GatherNear(map, here, nearLimit + Widest))
            {
                return;
            }
            Around.Clear();
            for (int i = known.Count - 1; i >= 0; i--)
            {
                Component component = known[i];
                if (component == null)
                {
                    continue;
                }
                Vector3 position = component.transform.position;
                if (Utils.DistanceXZ(here, position) <= nearLimit)
                {
                    Around.Add(NodeOf(component, position));
                }
            }
            for (int j = 0; j < Around.Count; j++)
            {
                Node node = Around[j];
                // A rock is marked once any part of its ore comes within reach, because the
                // distance is taken to the middle less the radius. With within 40 and radius 5, a
                // middle 44 away still qualifies.
                if (node.Done || Utils.DistanceXZ(here, node.Middle) - node.Radius > within)
                {
                    continue;
                }
                // A pin put back from a save already names this rock.
                if (Covered(node))
                {
                    node.Done = true;
                    continue;
                }
                string text = Named(node.Rock);
                // An empty name leaves Done false, so this rock is looked at again on the next
                // tick, for example once the language is loaded.
                if (text.Length == 0)
                {
                    continue;
                }
                // Done is set before AddPin, so a rock whose pin fails to add is not tried again
                // on every tick.
                node.Done = true;
                // Adding is raised only around AddPin, and the finally block lowers it again even
                // if AddPin throws, so Adding never stays true afterwards.
                _adding = true;
                Minimap.PinData pinData;
                try
                {
                    pinData = map.AddPin(node.Spot, Minimap.PinType.Icon3, text, true, false, 0L, default(Splatform.PlatformUserID));
                }
                finally
                {
                    _adding = false;
                }
                // The new pin counts as already in reach for the rocks after it.
                if (pinData != null && pinData.m_save)
                {
                    Near.Add(pinData);
                }
                Sprite sprite = Wishbone();
                if (pinData != null && sprite != null)
                {
                    pinData.m_icon = sprite;
                }
                _marked++;
                if (_marked == 1 || _marked % 20 == 0)
                {
                    Plugin.Log.LogInfo("Ore marked on your map: " + _marked + " so far. They are ordinary pins, so you can rename or clear them yourself.");
                }
            }
            Around.Clear();
        }

        // What a rock pays out. The rock kinds share a field but not a base
        // class, so each is named.
        internal static DropTable Yield(Component rock)
        {
            if (rock == null)
            {
                return null;
            }
            if (rock is MineRock5)
            {
                return ((MineRock5)rock).m_dropItems;
            }
            if (rock is MineRock)
            {
                return ((MineRock)rock).m_dropItems;
            }
            if (rock is DropOnDestroyed)
            {
                return ((DropOnDestroyed)rock).m_dropWhenDestroyed;
            }
            // A breakable rock pays out through what it leaves behind.
            if (rock is Destructible)
            {
                return Broken(((Destructible)rock).m_spawnWhenDestroyed);
            }
            return null;
        }

        // What the remains of a broken rock pay out, following a rock that
        // breaks into a smaller rock up to three steps.
        private static DropTable Broken(GameObject prefab)
        {
            // After three steps, or when the chain ends in nothing that pays out, there is no
            // table.
            for (int i = 0; i < 3 && prefab != null; i++)
            {
                MineRock5 component = prefab.GetComponent<MineRock5>();
                if (component != null)
                {
                    return component.m_dropItems;
                }
                MineRock component2 = prefab.GetComponent<MineRock>();
                if (component2 != null)
                {
                    return component2.m_dropItems;
                }
                // Remains that drop their table when broken count only when
                // they are mined.
                DropOnDestroyed bare = prefab.GetComponent<DropOnDestroyed>();
                if (bare != null)
                {
                    // Remains that drop their table when broken count only if a pickaxe works them
                    // and an axe does not.
                    if (!Mined(prefab.GetComponent<Destructible>()))
                    {
                        return null;
                    }
                    return bare.m_dropWhenDestroyed;
                }
                Destructible inner = prefab.GetComponent<Destructible>();
                prefab = (inner != null) ? inner.m_spawnWhenDestroyed : null;
            }
            return null;
        }

        // Whether a drop is ore or scrap, remembered for each item.
        private static readonly Dictionary<GameObject, bool> OreItems = new Dictionary<GameObject, bool>();
        private static int _knownItems = -1;
        private static bool IsOre(GameObject item)
        {
            if (item == null)
            {
                return false;
            }
            // Read when this is asked, and read again whenever it changes.
            string leftOut = ((LeftOut == null) ? "" : LeftOut.Value) ?? "";
            // Every ore verdict depends on the left-out list, so a change clears the cached
            // verdicts in OreItems.
            if (leftOut != _leftOutFrom)
            {
                _leftOutFrom = leftOut;
                LeftOutNames.Clear();
                // Both ',' and ';' separate entries, and empty entries are dropped.
                string[] array = leftOut.Split(LeftOutSplit, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < array.Length; i++)
                {
                    string text = array[i].Trim();
                    if (text.Length > 0)
                    {
                        LeftOutNames.Add(text);
                    }
                }
                OreItems.Clear();
            }
            if (OreItems.TryGetValue(item, out bool value))
            {
                return value;
            }
            string name = item.name;
            // The name suffixes and PlainOre decide first. Otherwise a material that cannot be
            // teleported counts as ore.
            bool flag = name.EndsWith("Ore") || name.EndsWith("OreNew") || name.EndsWith("Scrap") || PlainOre.Contains(name);
            if (!flag)
            {
                ItemDrop component = item.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData shared = (component != null && component.m_itemData != null) ? component.m_itemData.m_shared : null;
                if (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Material && !shared.m_teleportable)
                {
                    flag = true;
                }
            }
            if (flag && LeftOutNames.Count > 0 && IsLeftOut(item, name))
            {
                flag = false;
            }
            // Past 4096 items the cache is emptied rather than trimmed.
            if (OreItems.Count > 4096)
            {
                OreItems.Clear();
            }
            OreItems[item] = flag;
            return flag;
        }

        // Whether the player told us not to call this ore - by the object's
        // name, by the item's token, or by the name its item shows.
        private static bool IsLeftOut(GameObject item, string prefab)
        {
            if (LeftOutNames.Contains(prefab))
            {
                return true;
            }
            ItemDrop component = item.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = (component != null && component.m_itemData != null) ? component.m_itemData.m_shared : null;
            string name = (shared != null) ? shared.m_name : null;
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            // A token matches with or without its leading '$', so "$item_copperore" and
            // "item_copperore" are both accepted.
            if (LeftOutNames.Contains(name) || LeftOutNames.Contains(name.TrimStart('$')))
            {
                return true;
            }
            string text = (Localization.instance != null) ? Localization.instance.Localize(name) : "";
            return text.Length > 0 && LeftOutNames.Contains(text);
        }

        // A table yields ore when ore weighs at least as much as everything
        // else in it, stone aside.
        private static bool HasOre(DropTable drops)
        {
            if (drops == null || drops.m_drops == null)
            {
                return false;
            }
            float num = 0f;
            float num2 = 0f;
            foreach (DropTable.DropData item in drops.m_drops)
            {
                if (!(item.m_item == null))
                {
                    // Negative weights count as zero.
                    float num3 = Mathf.Max(0f, item.m_weight);
                    if (IsOre(item.m_item))
                    {
                        num += num3;
                        continue;
                    }
                    // Stone comes with ore rocks and does not count against them.
                    if (!Filler.Contains(item.m_item.name))
                    {
                        num2 += num3;
                    }
                }
            }
            // Ties go to ore. Ore at 1 and other drops at 1 is ore, while a table with no ore
            // weight never is.
            return num > 0f && num >= num2;
        }

        // A rock a pickaxe can work and an axe cannot.
        private static bool Mined(Destructible whole)
        {
            if (whole == null)
            {
                return false;
            }
            HitData.DamageModifier picked = whole.m_damages.m_pickaxe;
            HitData.DamageModifier chopped = whole.m_damages.m_chop;
            // A rock the pickaxe cannot damage is never counted as mined, whatever the axe does to
            // it.
            if (picked == HitData.DamageModifier.Immune || picked == HitData.DamageModifier.Ignore)
            {
                return false;
            }
            return chopped == HitData.DamageModifier.Immune || chopped == HitData.DamageModifier.Ignore
                || chopped == HitData.DamageModifier.Resistant || chopped == HitData.DamageModifier.VeryResistant;
        }

        // Whether a rock is worth a pin.
        internal static bool Marks(Component rock)
        {
            // A breakable rock is scored by what it breaks into, once for
            // each kind of remains.
            if (rock is Destructible wall)
            {
                GameObject prefab = wall.m_spawnWhenDestroyed;
                // A breakable rock with nothing to spawn is not worth a pin, and this result is
                // not cached.
                if (prefab == null)
                {
                    return false;
                }
                // The cache is keyed by what the rock breaks into, so every rock sharing those
                // remains is scored once.
                if (Fractured.TryGetValue(prefab, out bool scored))
                {
                    return scored;
                }
                scored = HasOre(Broken(prefab));
                Fractured[prefab] = scored;
                return scored;
            }
            if (rock is DropOnDestroyed boulder)
            {
                if (!HasOre(boulder.m_dropWhenDestroyed))
                {
                    return false;
                }
                // Only a boulder that is mined counts.
                return Mined(boulder.GetComponent<Destructible>());
            }
            return HasOre(Yield(rock));
        }

        // The shown name of the heaviest ore a rock drops.
        private static string Named(Component rock)
        {
            DropTable drops = Yield(rock);
            if (drops == null || drops.m_drops == null || Localization.instance == null)
            {
                return "";
            }
            string text = "";
            float num = -1f;
            foreach (DropTable.DropData item in drops.m_drops)
            {
                GameObject prefab = item.m_item;
                // A weight must be strictly higher to replace the current pick, so among equal
                // weights the first ore listed names the pin.
                if (!IsOre(prefab) || item.m_weight <= num)
                {
                    continue;
                }
                ItemDrop component = prefab.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData shared = (component != null && component.m_itemData != null) ? component.m_itemData.m_shared : null;
                if (shared == null || string.IsNullOrEmpty(shared.m_name))
                {
                    continue;
                }
                string text2 = Localization.instance.Localize(shared.m_name);
                // A result starting with '_' or '$' is taken to be a token that was not translated
                // and is skipped.
                if (text2.Length != 0 && !text2.StartsWith("_") && !text2.StartsWith("$"))
                {
                    text = Mine(prefab.name, text2);
                    num = item.m_weight;
                }
            }
            return text;
        }

        // Old builds marked a rock instead, with its own object name. A pin
        // by that name points at nothing, so once is enough to take them off
        // a map that has them, and the real ones come back as the rocks near
        // the player are read.
        private static void ClearOldPlaceholders(Minimap map)
        {
            if (_swept)
            {
                return;
            }
            // This is marked done before the lookup, so the sweep is attempted at most once even
            // if the field is not found.
            _swept = true;
            if (_pinsField == null)
            {
                _pinsField = AccessTools.Field(typeof(Minimap), "m_pins");
            }
            if (_pinsField == null || !(_pinsField.GetValue(map) is List<Minimap.PinData> list))
            {
                return;
            }
            // Matches are collected first and removed afterwards, so the pin list is not changed
            // while it is being walked.
            List<Minimap.PinData> list2 = new List<Minimap.PinData>();
            foreach (Minimap.PinData item in list)
            {
                // Only Icon3 pins whose names start with "___" are taken off.
                if (item != null && item.m_type == Minimap.PinType.Icon3 && item.m_name != null && item.m_name.StartsWith("___"))
                {
                    list2.Add(item);
                }
            }
            foreach (Minimap.PinData item2 in list2)
            {
                map.RemovePin(item2);
            }
            if (list2.Count != 0)
            {
                Plugin.Log.LogInfo("Ore pins: took " + list2.Count + " old pins off your map that carried a rock's internal name instead of its ore. Real ore is marked again as you walk past it.");
            }
        }

        // The icon set on each pin this class makes.
        private static Sprite _wishbone;
        internal static Sprite Wishbone()
        {
            if (_wishbone == null)
            {
                _wishbone = Art.Sprite("MP_WishbonePin");
            }
            return _wishbone;
        }

        // A pin this class made, by the icon or by an ore's name.
        internal static bool IsOrePin(Minimap.PinData pin)
        {
            if (pin == null || !pin.m_save || pin.m_type != Minimap.PinType.Icon3)
            {
                return false;
            }
            Sprite sprite = Wishbone();
            // The icon decides first. The name check below covers pins that no longer carry the
            // icon.
            if (sprite != null && pin.m_icon == sprite)
            {
                return true;
            }
            // Pins that AutoPins owns are never claimed here, even when their name is an ore name.
            if (string.IsNullOrEmpty(pin.m_name) || AutoPins.Owns(pin))
            {
                return false;
            }
            return KnownNames().Contains(pin.m_name);
        }

        // The ore names, kept until the database, language or the player's
        // own names change.
        private static HashSet<string> _known;
        private static ObjectDB _knownDb;
        private static string _knownLanguage;
        private static string _knownLabels;
        private static HashSet<string> KnownNames()
        {
            ObjectDB instance = ObjectDB.instance;
            // Without a database the count is -1, so a database that appears later forces a
            // rebuild.
            int num = (instance != null && instance.m_items != null) ? instance.m_items.Count : -1;
            string text = (Localization.instance != null) ? Localization.instance.GetSelectedLanguage() : "";
            string text2 = ((Labels == null) ? "" : Labels.Value) ?? "";
            // The item count changes when other mods add items.
            if (_known == null || instance != _knownDb || num != _knownItems || !string.Equals(text, _knownLanguage, StringComparison.Ordinal) || !string.Equals(text2, _knownLabels, StringComparison.Ordinal))
            {
                _known = OreNames();
                _knownDb = instance;
                _knownItems = num;
                _knownLanguage = text;
                _knownLabels = text2;
            }
            return _known;
        }

        // Takes off the ore pins this class made, by icon or by ore name.
        // Pins owned by someone else or by the other pin helper stay.
        internal static int ClearPins(Minimap map)
        {
            if (map == null)
            {
                return 0;
            }
            if (_pinsField == null)
            {
                _pinsField = AccessTools.Field(typeof(Minimap), "m_pins");
            }
            if (_pinsField == null || !(_pinsField.GetValue(map) is List<Minimap.PinData> list))
            {
                return 0;
            }
            HashSet<string> names = OreNames();
            Sprite sprite = Art.Sprite("MP_WishbonePin");
            List<Minimap.PinData> list2 = new List<Minimap.PinData>();
            foreach (Minimap.PinData item in list)
            {
                // Pins with an owner are left alone, as are pins that are not saved, not Icon3, or
                // owned by AutoPins.
                if (item == null || !item.m_save || item.m_type != Minimap.PinType.Icon3 || item.m_ownerID != 0L || AutoPins.Owns(item))
                {
                    continue;
                }
                if ((sprite != null && item.m_icon == sprite) || (item.m_name != null && names.Contains(item.m_name)))
                {
                    list2.Add(item);
                }
            }
            foreach (Minimap.PinData item2 in list2)
            {
                map.RemovePin(item2);
            }
            // Every cached rock becomes eligible again, so ore near the player is pinned anew on
            // the next ticks.
            foreach (Node value in Nodes.Values)
            {
                value.Done = false;
            }
            Plugin.Log.LogInfo("Ore pins: cleared " + list2.Count + " ore pins from your map.");
            return list2.Count;
        }

        private static HashSet<string> OreNames()
        {
            // Names match by exact case here, unlike the player's own names.
            HashSet<string> hashSet = new HashSet<string>(StringComparer.Ordinal);
            if (ObjectDB.instance == null || Localization.instance == null)
            {
                return hashSet;
            }
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                if (item == null)
                {
                    continue;
                }
                string name = item.name;
                // Only items named like ore or listed in PlainOre contribute, unlike IsOre, which
                // also accepts materials that cannot be teleported.
                if (!name.EndsWith("Ore") && !name.EndsWith("OreNew") && !name.EndsWith("Scrap") && !PlainOre.Contains(name))
                {
                    continue;
                }
                ItemDrop component = item.GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData shared = (component != null && component.m_itemData != null) ? component.m_itemData.m_shared : null;
                string name2 = (shared != null) ? shared.m_name : null;
                if (string.IsNullOrEmpty(name2))
                {
                    continue;
                }
                string text = Localization.instance.Localize(name2);
                if (text.Length != 0)
                {
                    // The shown name, and the name the player let us call it,
                    // since a pin carries whichever one it was written with.
                    hashSet.Add(text);
                    hashSet.Add(Mine(name, text));
                }
            }
            return hashSet;
        }
    }
}
