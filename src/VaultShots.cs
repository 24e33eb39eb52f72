using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content {

    // A gear whose projectile shots carry their own colour shoots prefabs made for that colour, and every
    // local ItemData that fires that recipe carries the same prefab names. A projectile is its own network
    // object, so each one flies in the colour it was built with even when the receiving screen never loaded
    // the gear; a shared vanilla projectile is left untouched.
    internal static class VaultShots {
        // The cap on own projectile looks.
        internal const int MostShots = 400;

        internal const string ShotPrefix = "MP_VaultShot_";

        // How strongly a recoloured shot glows.
        internal const float CastGlow = 1.6f;

        /// <summary>
        /// Made holds names only, ordinal and unique, so registering the same prefab twice counts
        /// once toward the cap.
        /// </summary>
        private static readonly HashSet<string> Made = new HashSet<string>(StringComparer.Ordinal);

        internal static int Count {
            get { return Made.Count; }
        }

        // A new shot look is a new local prefab, so what is already here is reused past the cap.
        internal static bool Room {
            // Room only blocks making new prefabs; Tinted returns an existing one before it
            // checks.
            get { return Made.Count < MostShots; }
        }

        // A short mark for a recipe text: the first eight hex digits of its hash.
        internal static string Mark(string recipe) {
            // A null recipe hashes as an empty text, so the result is always eight characters.
            return VaultSignature.Sha256Hex(Encoding.UTF8.GetBytes(recipe ?? "")).Substring(0, 8);
        }

        // The record text a mark is made of: the source asset and everything the look draws on, so a
        // change of the tone or of any number under it rebuilds the prefab instead of reusing the old one.
        // Colours print as hex, or "none" when they are clear.
        internal static string Recipe(params object[] parts) {
            StringBuilder text = new StringBuilder();
            // Parts are joined with "|", so ("Arrow", 1.5f) reads "Arrow|1.5".
            foreach (object part in parts ?? new object[0]) {
                if (text.Length > 0) {
                    text.Append('|');
                }
                if (part is float number) {
                    // Floats use the invariant culture with at most four decimals, so 1.23456
                    // prints as "1.2346" on every machine.
                    text.Append(number.ToString("0.####", CultureInfo.InvariantCulture));
                    continue;
                }
                if (part is Color tone) {
                    // Any colour with zero or less alpha reads "none", whatever its RGB, so every
                    // clear colour gives the same recipe.
                    text.Append(tone.a > 0f ? Hex(tone) : "none");
                    continue;
                }
                if (part is string[] many) {
                    text.Append(string.Join(",", many));
                    continue;
                }
                text.Append(Convert.ToString(part, CultureInfo.InvariantCulture));
            }
            return text.ToString();
        }

        // A colour as six hex digits, the way LegendKit reads it; the alpha is not part of it.
        internal static string Hex(Color tone) {
            return LegendKit.Rgb(tone).ToString("X6", CultureInfo.InvariantCulture);
        }

        // The name of a shot prefab in a gear's own colour.
        internal static string TintedName(string source, Color tint) {
            // The tint's alpha is left out of the name, so two tints that differ only in alpha
            // share one prefab.
            return ShotPrefix + source + "_" + Hex(tint);
        }

        // Join the game's prefab list, and only when missing: on a restart a clone from before is already
        // in the custom game objects and adding it again warns and does nothing.
        internal static void Keep(GameObject made) {
            if (made == null) {
                return;
            }
            // The clone is added only when no custom prefab of that name exists yet, which avoids
            // the warning on a restart.
            if (!CustomPrefab.IsCustomPrefab(made.name)) {
                PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
            }
            // The clone is registered with the network scene only once that scene exists.
            if (ZNetScene.instance != null) {
                PrefabManager.Instance.RegisterToZNetScene(made);
            }
            Made.Add(made.name);
        }

        // Own projectile of the same fire, in the gear's own colour; one already made is reused.
        internal static GameObject Tinted(GameObject source, Color tint) {
            // A clear tint gives no clone, so the caller keeps the source projectile.
            if (source == null || tint.a <= 0f) {
                return null;
            }
            string name = TintedName(source.name, tint);
            // The name holds the source and the hex colour, so the same pair always finds the same
            // clone.
            GameObject found = PrefabManager.Instance.GetPrefab(name);
            if (found != null) {
                return found;
            }
            if (!Room) {
                Plugin.Log.LogWarning("Legendary vault: " + MostShots +
                                      " own projectile looks are made already, so " + name +
                                      " flies in the game's colours on other screens. Everything else is unaffected.");
                return null;
            }
            GameObject made = PrefabManager.Instance.CreateClonedPrefab(name, source);
            if (made == null) {
                return null;
            }
            LegendKit.Drench(made, tint, CastGlow);
            Keep(made);
            Plugin.Detail("Legendary vault: " + name + " is " + source.name + " in its own colour, so every player sees it the same.");
            return made;
        }
    }
}
