// The size of area one click covers, for building, shaping ground and planting: the size the player picked, within the server's most.
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class AreaSize
    {
        // The order is the index into Wide and Long.
        internal enum Kind
        {
            Build,
            Terrain,
            Planting
        }

        // The width and length the player picked for each kind, set up on first use at one spot.
        private static int[] Wide;
        private static int[] Long;

        private static void SetUp()
        {
            if (Wide != null && Long != null)
            {
                return;
            }
            Wide = new[] { 1, 1, 1 };
            Long = new[] { 1, 1, 1 };
        }

        // The server's most; a setting below 1 (or not bound) counts as 1.
        internal static int MaxWidth(Kind kind)
        {
            return Most(kind == Kind.Build ? Plugin.BuildAreaWidth
                : kind == Kind.Terrain ? Plugin.TerrainAreaWidth
                : Plugin.PlantingRowWidth);
        }

        internal static int MaxLength(Kind kind)
        {
            return Most(kind == Kind.Build ? Plugin.BuildAreaLength
                : kind == Kind.Terrain ? Plugin.TerrainAreaLength
                : Plugin.PlantingRowLength);
        }

        private static int Most(Synced<int> setting)
        {
            return setting != null ? Mathf.Max(1, setting.Value) : 1;
        }

        // 1 by 1 is a single spot per click, which is the game's own way: both at 1 switches the kind off.
        internal static bool Allowed(Kind kind)
        {
            return MaxWidth(kind) * MaxLength(kind) > 1;
        }

        internal static int Width(Kind kind)
        {
            SetUp();
            return Mathf.Clamp(Wide[(int)kind], 1, MaxWidth(kind));
        }

        internal static int Length(Kind kind)
        {
            SetUp();
            return Mathf.Clamp(Long[(int)kind], 1, MaxLength(kind));
        }

        // The index of the middle spot of a row of this many: 1 of 3, 1 of 4.
        internal static int Centre(int count)
        {
            return Mathf.Max(0, (count - 1) / 2);
        }

        // A step both ways at once, each held within its most, and the new size said to the player.
        internal static void Grow(Player player, Kind kind, int step)
        {
            SetUp();
            int index = (int)kind;
            Wide[index] = Mathf.Clamp(Width(kind) + step, 1, MaxWidth(kind));
            Long[index] = Mathf.Clamp(Length(kind) + step, 1, MaxLength(kind));
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center,
                    Loc.T("area_size_" + Word(kind), Wide[index], Long[index]));
            }
        }

        internal static string HintId(Kind kind)
        {
            return "area_" + Word(kind);
        }

        internal static string Hint(Kind kind)
        {
            return Loc.T("guide_hint_area_" + Word(kind), MaxWidth(kind), MaxLength(kind),
                Keys() ?? Loc.T("guide_area_keys_unset"));
        }

        // The keys that change the size, or null when none is set.
        internal static string Keys()
        {
            List<string> keys = new List<string>();
            foreach (ConfigEntry<KeyboardShortcut> entry in new[]
                     { Plugin.AreaWiderKey, Plugin.AreaNarrowerKey, Plugin.AreaLongerKey, Plugin.AreaShorterKey })
            {
                string key = Guide.KeyText(entry);
                if (key != null)
                {
                    keys.Add(key);
                }
            }
            return keys.Count > 0 ? string.Join(", ", keys) : null;
        }

        // The sentence about the key that turns a build area to the other side, or null when it is not set.
        internal static string SideKey()
        {
            string key = Guide.KeyText(Plugin.AreaSideKey);
            return key != null ? Loc.T("guide_area_side", key) : null;
        }

        private static string Word(Kind kind)
        {
            return kind == Kind.Build ? "build" : kind == Kind.Terrain ? "terrain" : "planting";
        }
    }
}
