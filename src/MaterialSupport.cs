using Jotunn.Configs;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CysaRa.Content
{
    // What each kind of building material is worth for support: a strength and a reach,
    // each as a multiple of the game's own, read from settings written as material:value.
    internal static class MaterialSupport
    {
        // The lowest and highest multiple a written value is kept within.
        internal const float Least = 0.25f;

        internal const float Most = 5f;

        internal static Synced<string> Strength;

        internal static Synced<string> Reach;

        // The text each table was last parsed from, and the tables.
        private static string _strengthText;

        private static string _reachText;

        private static float[] _strength;

        private static float[] _reach;

        // The highest material kind the game knows of.
        private static int MostKind()
        {
            var most = 0;
            foreach (WearNTear.MaterialType material in Enum.GetValues(typeof(WearNTear.MaterialType)))
            {
                most = Math.Max(most, (int)material);
            }

            return most;
        }

        /// <summary>
        /// The table is sized by the highest value in the enum rather than by how many values it
        /// has, so every value indexes inside it even with gaps.
        /// </summary>
        private static readonly int Kinds = MostKind() + 1;

        // What the setting calls each material.
        internal static bool TryMaterial(string word, out WearNTear.MaterialType material)
        {
            // Spaces, underscores and case are ignored, so "Black Marble", "black_marble" and
            // "blackmarble" all mean marble.
            switch ((word ?? "").Replace(" ", "").Replace("_", "").ToLowerInvariant())
            {
                case "wood": material = WearNTear.MaterialType.Wood; return true;
                case "corewood": case "hardwood": material = WearNTear.MaterialType.HardWood; return true;
                case "stone": material = WearNTear.MaterialType.Stone; return true;
                case "iron": case "metal": material = WearNTear.MaterialType.Iron; return true;
                case "marble": case "blackmarble": material = WearNTear.MaterialType.Marble; return true;
                case "ashstone": case "grausten": material = WearNTear.MaterialType.Ashstone; return true;
                case "ancient": material = WearNTear.MaterialType.Ancient; return true;
                case "ice": material = WearNTear.MaterialType.Ice; return true;
                case "timber": case "timberwood": material = WearNTear.MaterialType.TimberWood; return true;
             }

             // The out value has to be set even on failure; callers must check the return value.
             material = WearNTear.MaterialType.Wood;
             return false;
         }

         // A list of material:value into what each kind is worth. Kinds that are not written
         // keep one; a written value is kept between Least and Most, and a material named
         // more than once takes the last value written. Entries that cannot be read are
         // added to skipped.
         internal static float[] Parse(string text, List<string> skipped)
         {
             var kind = new float[Kinds];
             for (var i = 0; i < kind.Length; i++)
             {
                 kind[i] = 1f;
             }

             foreach (var entry in BossGates.Entries(text))
             {
                 // Either ':' or '=' separates the material from its number; a split at position 0
                 // means there is no name, and the entry is skipped.
                 var split = entry.IndexOfAny(new[] { ':', '=' });
                 if (!(split > 0
                     && TryMaterial(entry.Substring(0, split), out var material)
                     && float.TryParse(entry.Substring(split + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                     && !float.IsNaN(value)
                     && !float.IsInfinity(value)))
                 {
                     skipped?.Add(entry);
                     continue;
                 }

                 var one = (int)material;
                 if (one >= 0 && one < kind.Length)
                 {
                     // With wood:10 wood gets 5 and with wood:0.1 it gets 0.25; a later entry for
                     // the same kind writes over this one.
                     kind[one] = Math.Max(Least, Math.Min(Most, value));
                 }
              }

              return kind;
          }

        private static float[] Table(
            Synced<string> setting,
            ref string known,
            ref float[] table,
            string name)
        {
            var current = setting == null ? string.Empty : setting.Value ?? string.Empty;
            // The table is only parsed again when the setting's text changes, so the skipped
            // warning comes once per change, not once per call.
            if (table != null && current == known)
            {
                return table;
            }

            known = current;
            var skipped = new List<string>();
            table = Parse(current, skipped);
            if (skipped.Count > 0)
            {
                Plugin.Log.LogWarning(name + " skipped " + string.Join(", ", skipped.ToArray())
                    + ". Write a material and a number, like wood:1.5, with wood, corewood, stone, iron, marble, grausten, ancient, ice or timber.");
            }

            return table;
        }

        private static float Of(float[] table, WearNTear.MaterialType material)
        {
            var kind = (int)material;
            // A kind outside the table counts as one, the game's own value.
            return kind >= 0 && kind < table.Length ? table[kind] : 1f;
        }

        internal static float StrengthOf(WearNTear.MaterialType material)
        {
            return Of(Table(Strength, ref _strengthText, ref _strength, "Support strength by material"), material);
        }

        internal static float ReachOf(WearNTear.MaterialType material)
        {
            return Of(Table(Reach, ref _reachText, ref _reach, "Support reach by material"), material);
        }
     }
 }
