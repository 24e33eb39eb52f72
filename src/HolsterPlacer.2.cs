using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>Remembers where a holstered item stood before any offset was applied to it.</summary>
    internal sealed class HolsterBase : MonoBehaviour
    {
        /// <summary>The item's local position before any offset.</summary>
        public Vector3 Position;

        /// <summary>The item's local rotation before any offset.</summary>
        public Quaternion Rotation;
    }

    /// <summary>Places each kind of weapon or tool carried on the back at its own spot and angle.</summary>
    [HarmonyPatch]
    internal static class HolsterPlacer
    {
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftBackItem =
            SafeAccess.FieldRef<VisEquipment, GameObject>("m_leftBackItemInstance");

        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightBackItem =
            SafeAccess.FieldRef<VisEquipment, GameObject>("m_rightBackItemInstance");

        private static readonly AccessTools.FieldRef<VisEquipment, int> LeftBackHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentLeftBackItemHash");

        private static readonly AccessTools.FieldRef<VisEquipment, int> RightBackHash =
            SafeAccess.FieldRef<VisEquipment, int>("m_currentRightBackItemHash");

        /// <summary>The reading of each setting line, by its own text, so each text is parsed once.</summary>
        private static readonly Dictionary<string, Offset> Read = new Dictionary<string, Offset>(StringComparer.Ordinal);

        /// <summary>The texts that could not be read, warned about once each.</summary>
        private static readonly HashSet<string> Warned = new HashSet<string>(StringComparer.Ordinal);

        private static readonly char[] Separators = { ',', ';', ' ', '\t' };

        internal static void Hook()
        {
            Plugin.HolsterWeaponPositions.Entry.SettingChanged += Changed;
            Plugin.HolsterOffsetOneHanded.Entry.SettingChanged += Changed;
            Plugin.HolsterOffsetTwoHanded.Entry.SettingChanged += Changed;
            Plugin.HolsterOffsetBow.Entry.SettingChanged += Changed;
            Plugin.HolsterOffsetShield.Entry.SettingChanged += Changed;
            Plugin.HolsterOffsetTool.Entry.SettingChanged += Changed;
            Plugin.HolsterOffsetAtgeir.Entry.SettingChanged += Changed;
        }

        private static void Changed(object sender, EventArgs e)
        {
            try
            {
                Player player = Player.m_localPlayer;
                if (player != null) Apply(player.GetComponent<VisEquipment>());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not move the holstered items: " + ex.Message);
            }
        }

        /// <summary>Runs after the game sets the back items, so the placement follows them.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(VisEquipment), "SetBackEquipped")]
        private static void AfterBackItems(VisEquipment __instance)
        {
            Apply(__instance);
        }

        private static void Apply(VisEquipment vis)
        {
            if (vis == null || !vis.m_isPlayer) return;
            // Only the local player's own back items are placed.
            Player player = Player.m_localPlayer;
            // Back items of other players are never moved.
            if (player == null || vis.gameObject != player.gameObject) return;

            if (LeftBackItem == null || RightBackItem == null || LeftBackHash == null || RightBackHash == null) return;

            // Off, the items go back to where they were.
            bool allowed = Plugin.HolsterWeaponPositions.Value;
            Place(LeftBackItem(vis), LeftBackHash(vis), false, allowed);
            Place(RightBackItem(vis), RightBackHash(vis), true, allowed);
        }

        /// <summary>Places an extra holstered copy while the feature is on; a tool goes by the left side's setting.</summary>
        internal static void PlaceExtra(GameObject item, int hash, bool tool)
        {
            if (item == null || !Plugin.HolsterWeaponPositions.Value) return;
            // The extra copy takes the other side's setting, so a tool goes by the left side's
            // setting.
            Place(item, hash, !tool, true);
        }

        private static void Place(GameObject item, int hash, bool rightHand, bool on)
        {
            if (item == null) return;
            // An item already moved elsewhere is left alone.
            var moved = item.GetComponent<CarriedMoved>();
            // An item moved by another feature keeps its place.
            if (moved != null && moved.Moved) return;

            var holder = item.GetComponent<HolsterBase>();
            if (holder == null)
            {
                // With the feature off, an item never placed needs nothing put back.
                if (!on) return;
                // The first placement records the game's own pose; every later offset is added to
                // it, so repeated placing does not pile up offsets.
                holder = item.AddComponent<HolsterBase>();
                holder.Position = item.transform.localPosition;
                holder.Rotation = item.transform.localRotation;
            }

            // Off, no offset is read, so the item returns to its recorded pose.
            Offset offset = on ? Parse(SettingFor(hash, rightHand)) : null;

            // A line giving nothing, or not a place at all, is the original position.
            Vector3 position = offset == null ? holder.Position : holder.Position + InJoint(item.transform.parent, offset.Move);
            // The turn is applied on top of the recorded rotation, in the parent's space.
            Quaternion rotation = offset == null ? holder.Rotation : offset.Turn * holder.Rotation;

            // Equal values are left unwritten.
            if (item.transform.localPosition != position) item.transform.localPosition = position;
            if (item.transform.localRotation != rotation) item.transform.localRotation = rotation;
        }

        /// <summary>
        ///     The joint an item hangs from carries a scale of its own, so the move is divided by it to come out in
        ///     metres rather than scaled along with the joint.
        /// </summary>
        internal static Vector3 InJoint(Transform joint, Vector3 metres)
        {
            if (joint == null) return metres;
            Vector3 scale = joint.lossyScale;
            return new Vector3(Shrink(metres.x, scale.x), Shrink(metres.y, scale.y), Shrink(metres.z, scale.z));
        }

        private static float Shrink(float metres, float scale)
        {
            // A scale near zero is taken as 1, to avoid dividing by nearly nothing.
            float divide = Mathf.Abs(scale);
            return divide < 0.0001f ? metres : metres / divide;
        }

        /// <summary>The setting that applies to the held item, by the kind of item it is.</summary>
        private static string SettingFor(int hash, bool rightHand)
        {
            if (hash == 0 || ObjectDB.instance == null) return "";

            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return "";

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            // An attach override decides the setting over the item's own type.
            var type = shared.m_attachOverride != ItemDrop.ItemData.ItemType.None
                ? shared.m_attachOverride : shared.m_itemType;

            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Torch:
                    // A torch on the right side goes by the one-handed setting, on the left by the
                    // tool setting.
                    return rightHand ? Plugin.HolsterOffsetOneHanded.Value : Plugin.HolsterOffsetTool.Value;
                case ItemDrop.ItemData.ItemType.Bow:
                    return Plugin.HolsterOffsetBow.Value;
                case ItemDrop.ItemData.ItemType.Tool:
                    return Plugin.HolsterOffsetTool.Value;
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                    return Plugin.HolsterOffsetAtgeir.Value;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    return Plugin.HolsterOffsetOneHanded.Value;
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return Plugin.HolsterOffsetTwoHanded.Value;
                case ItemDrop.ItemData.ItemType.Shield:
                    return Plugin.HolsterOffsetShield.Value;
                default:
                    return "";
            }
        }

        /// <summary>Reads a setting line, once per text; an unreadable line is warned about once and means no offset.</summary>
        private static Offset Parse(string text)
        {
            string line = (text ?? "").Trim();
            if (line.Length == 0) return null;

            Offset offset;
            // Unreadable lines are cached as null too, so they are not parsed again every time.
            if (Read.TryGetValue(line, out offset)) return offset;

            Offset reading = TryParse(line);

            // Bounded, so a setting edited many times cannot grow the cache without end.
            if (Read.Count > 64) Read.Clear();
            Read[line] = reading;
            if (reading == null && Warned.Add(line))
                Plugin.Log.LogWarning("A Holster offset setting reads '" + line
                    + "', which is not x, y, z | pitch, yaw, roll, so the game's own position is used for it.");
            return reading;
        }

        /// <summary>Whether a place reads as one it accepts: at most a move and a turn, each three numbers or none.</summary>
        internal static bool TryRead(string text, out Vector3 move, out Vector3 turn)
        {
            move = Vector3.zero;
            turn = Vector3.zero;
            string[] parts = (text ?? "").Split('|');
            // More than one bar can never be read.
            if (parts.Length > 2) return false;
            if (!Three(parts[0], out move)) return false;
            // A move alone is allowed; the turn then stays zero.
            return parts.Length == 1 || Three(parts[1], out turn);
        }

        /// <summary>A line's place: a move in centimetres, then a turn in degrees.</summary>
        private static Offset TryParse(string text)
        {
            Vector3 move, turn;
            if (!TryRead(text, out move, out turn)) return null;

            // Clamped, so a mistyped number cannot push an item far off.
            return new Offset
            {
                Move = new Vector3(Mathf.Clamp(move.x, -200f, 200f), Mathf.Clamp(move.y, -200f, 200f), Mathf.Clamp(move.z, -200f, 200f)) / 100f,
                Turn = Quaternion.Euler(turn.x, turn.y, turn.z),
            };
        }

        private static bool Three(string part, out Vector3 value)
        {
            value = Vector3.zero;
            string[] fields = part.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            // An empty half counts as zero, so "| 0, 90, 0" turns the item without moving it.
            if (fields.Length == 0) return true;             // the half left out is nothing of its own
            if (fields.Length != 3) return false;

            var numbers = new float[3];
            for (int i = 0; i < 3; i++)
            {
                if (!float.TryParse(fields[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i]))
                    return false;
                // Infinity and NaN parse but are refused, so they never reach the transform.
                if (float.IsNaN(numbers[i]) || float.IsInfinity(numbers[i])) return false;
            }

            value = new Vector3(numbers[0], numbers[1], numbers[2]);
            return true;
        }


        private sealed class Offset
        {
            public Vector3 Move;
            public Quaternion Turn;
        }
    }
}
