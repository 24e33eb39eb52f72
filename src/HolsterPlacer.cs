using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Holster Placer. Moves the two back items (SetBackEquipped) by an offset read from a setting: centimetres and
    // degrees, per item type. The item's original local placement is kept so the offset never accumulates.
    internal sealed class HolsterBase : MonoBehaviour
    {
        public Vector3 Position;
        public Quaternion Rotation;
    }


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

        // An offset read from its setting. Keyed on the text itself, so an unchanged setting is not parsed again.
        // The cache is cleared once it grows past 64 entries.
        private sealed class Offset
        {
            public Vector3 Move;
            public Quaternion Turn;
        }

        private static readonly System.Collections.Generic.Dictionary<string, Offset> Read =
            new System.Collections.Generic.Dictionary<string, Offset>(StringComparer.Ordinal);

        // A setting that does not parse is warned about once.
        private static readonly System.Collections.Generic.HashSet<string> Warned =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

        private static readonly char[] Separators = { ',', ';', ' ', '\t' };

        // Reapplies the placement whenever one of the holster settings changes.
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
                if (player != null)
                {
                    Apply(player.GetComponent<VisEquipment>());
                }
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Could not move the holstered items: " + error.Message);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(VisEquipment), "SetBackEquipped")]
        private static void AfterBackItems(VisEquipment __instance) => Apply(__instance);

        private static void Apply(VisEquipment vis)
        {
            if (vis == null || !vis.m_isPlayer)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || vis.gameObject != player.gameObject)
            {
                return;
            }

            if (LeftBackItem == null || RightBackItem == null || LeftBackHash == null || RightBackHash == null)
            {
                return;
            }

            bool on = Plugin.HolsterWeaponPositions.Value;
            Place(LeftBackItem(vis), LeftBackHash(vis), false, on);
            Place(RightBackItem(vis), RightBackHash(vis), true, on);
        }

        // An item put on the back outside SetBackEquipped. tool says which side's setting it takes.
        internal static void PlaceExtra(GameObject item, int hash, bool tool)
        {
            if (item == null || !Plugin.HolsterWeaponPositions.Value)
            {
                return;
            }

            Place(item, hash, !tool, true);
        }

        // The game's own placement is recorded once as the base, and the offset is written on top of it every time.
        private static void Place(GameObject item, int hash, bool rightHand, bool on)
        {
            if (item == null)
            {
                return;
            }

            CarriedMoved moved = item.GetComponent<CarriedMoved>();
            if (moved != null && moved.Moved)
            {
                return;
            }

            HolsterBase placed = item.GetComponent<HolsterBase>();
            if (placed == null)
            {
                // While the setting is off, an item without a recorded base is left as the game placed it.
                if (!on)
                {
                    return;
                }

                placed = item.AddComponent<HolsterBase>();
                placed.Position = item.transform.localPosition;
                placed.Rotation = item.transform.localRotation;
            }

            // Restated from the base every time, so it never accumulates. No offset means the base itself.
            Offset offset = on ? Parse(SettingFor(hash, rightHand)) : null;
            Vector3 right = offset == null
                ? placed.Position
                : placed.Position + InJoint(item.transform.parent, offset.Move);
            Quaternion turn = offset == null
                ? placed.Rotation
                : offset.Turn * placed.Rotation;

            if (item.transform.localPosition != right)
            {
                item.transform.localPosition = right;
            }

            if (item.transform.localRotation != turn)
            {
                item.transform.localRotation = turn;
            }
        }

        // Converts a distance in metres into the joint's local space by dividing out its scale, so the physical
        // distance stays the same. A scale near zero is not divided by.
        internal static Vector3 InJoint(Transform joint, Vector3 metres)
        {
            if (joint == null)
            {
                return metres;
            }

            Vector3 size = joint.lossyScale;
            return new Vector3(Shrink(metres.x, size.x), Shrink(metres.y, size.y), Shrink(metres.z, size.z));
        }

        private static float Shrink(float metres, float scale)
        {
            float size = Mathf.Abs(scale);
            return size < 0.0001f ? metres : metres / size;
        }

        // The setting for an item by its type, the attach override first. A torch takes the tool setting on the
        // left and the one-handed setting on the right. Empty for anything else or an unknown item.
        private static string SettingFor(int hash, bool rightHand)
        {
            if (hash == 0 || ObjectDB.instance == null)
            {
                return "";
            }

            GameObject prefab = ObjectDB.instance.GetItemPrefab(hash);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                return "";
            }

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            ItemDrop.ItemData.ItemType type = shared.m_attachOverride != ItemDrop.ItemData.ItemType.None
                ? shared.m_attachOverride : shared.m_itemType;

            switch (type)
            {
                case ItemDrop.ItemData.ItemType.Torch:
                    return rightHand ? Plugin.HolsterOffsetOneHanded.Value : Plugin.HolsterOffsetTool.Value;

                case ItemDrop.ItemData.ItemType.Bow: return Plugin.HolsterOffsetBow.Value;
                case ItemDrop.ItemData.ItemType.Tool: return Plugin.HolsterOffsetTool.Value;
                case ItemDrop.ItemData.ItemType.Attach_Atgeir: return Plugin.HolsterOffsetAtgeir.Value;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon: return Plugin.HolsterOffsetOneHanded.Value;

                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return Plugin.HolsterOffsetTwoHanded.Value;

                case ItemDrop.ItemData.ItemType.Shield: return Plugin.HolsterOffsetShield.Value;
                default: return "";
            }
        }

        // The offset for a setting's text, cached. Null when the text is empty or cannot be read, which keeps the
        // game's own placement; an unreadable setting is warned about once.
        private static Offset Parse(string text)
        {
            string trimmed = (text ?? "").Trim();
            if (trimmed.Length == 0)
            {
                return null;
            }

            if (Read.TryGetValue(trimmed, out Offset known))
            {
                return known;
            }

            Offset offset = TryParse(trimmed);
            if (Read.Count > 64)
            {
                Read.Clear();
            }

            Read[trimmed] = offset;
            if (offset == null && Warned.Add(trimmed))
            {
                Plugin.Log.LogWarning("A Holster offset setting reads '" + trimmed
                    + "', which is not x, y, z | pitch, yaw, roll, so the game's own position is used for it.");
            }

            return offset;
        }

        // Reads "x, y, z | pitch, yaw, roll": either part may be empty, which reads as zero, and a part that is
        // present needs exactly three numbers.
        internal static bool TryRead(string text, out Vector3 move, out Vector3 turn)
        {
            move = Vector3.zero;
            turn = Vector3.zero;

            string[] parts = (text ?? "").Split('|');
            if (parts.Length > 2)
            {
                return false;
            }

            return Three(parts[0], out move)
                && (parts.Length == 1 || Three(parts[1], out turn));
        }

        private static Offset TryParse(string text)
        {
            Vector3 at, turn;
            if (!TryRead(text, out at, out turn))
            {
                return null;
            }

            // Clamped to ±200 cm and turned into metres.
            return new Offset
            {
                Move = new Vector3(
                    Mathf.Clamp(at.x, -200f, 200f),
                    Mathf.Clamp(at.y, -200f, 200f),
                    Mathf.Clamp(at.z, -200f, 200f)) / 100f,
                Turn = Quaternion.Euler(turn.x, turn.y, turn.z)
            };
        }

        private static bool Three(string part, out Vector3 value)
        {
            value = Vector3.zero;
            string[] numbers = part.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
            if (numbers.Length == 0)
            {
                return true;
            }

            if (numbers.Length != 3)
            {
                return false;
            }

            float[] values = new float[3];
            for (int i = 0; i < 3; i++)
            {
                if (!float.TryParse(numbers[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])
                    || float.IsNaN(values[i]) || float.IsInfinity(values[i]))
                {
                    return false;
                }
            }

            value = new Vector3(values[0], values[1], values[2]);
            return true;
        }
    }
}
