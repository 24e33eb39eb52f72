/*
 * Registers the tier portals as hammer pieces and decides, per portal level, which
 * non-teleportable items may go through. Register clones the base portal once per entry in Tiers,
 * recolours its particles, materials and lights with the tier glow, and builds the metal cost. A
 * portal's level comes from the prefab hash of its ZDO through the ByHash lookup. LetsThrough
 * reads the thread-static Current, which callers set before asking, and applies the item sets.
 * ByTier and Brightness read plugin config, and ReportBlocked logs the game's non-teleportable
 * items once.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    // Tiered portals: bronze, iron, silver and black metal, plus the portal
    // station. Each one is a clone of portal_wood with its own glow colour and
    // metal cost; each tier lets through a fixed list of items the game would
    // otherwise refuse to teleport.
    internal static class TieredPortals
    {
        private const string BasePortal = "portal_wood";
        /// <summary>
        /// Used both as the metal amount for every tier except the station and as the station's
        /// Eitr amount.
        /// </summary>
        private const int MetalCost = 10;
        /// <summary>
        /// Only this exact level accepts the black metal items; the station's level 4 does not.
        /// </summary>
        internal const int BlackMetalLevel = 5;
        internal const int StationLevel = 4;
        internal const string StationPrefab = "MP_PortalStation";

        /// <summary>
        /// Level of the portal being checked, set by the caller before LetsThrough runs. It is per
        /// thread, and 0 or below makes LetsThrough refuse.
        /// </summary>
        [ThreadStatic]
        internal static int Current;

        /// <summary>
        /// Set once ReportBlocked has logged, so the report is written at most once per session.
        /// </summary>
        private static bool _reported;

        /// <summary>
        /// FoundPeak caps the connected colour, SwirlShare scales particle start colours, and
        /// LampPeak caps light intensity. Each cap is multiplied by Brightness whenever Brightness
        /// is above 1.
        /// </summary>
        internal const float FoundPeak = 0.8f;
        internal const float SwirlShare = 0.6f;
        internal const float LampPeak = 0.9f;

        /// <summary>
        /// Every tier with a positive level accepts these names, because Carries checks this set
        /// before any level test.
        /// </summary>
        private static readonly HashSet<string> BronzeItems = new HashSet<string>
        {
            "CopperOre", "CopperScrap", "TinOre", "Copper", "Tin", "Bronze", "BronzeScrap", "chest_hildir1", "chest_hildir3"
        };

        private static readonly HashSet<string> IronItems = new HashSet<string>
        {
            "IronScrap", "IronOre", "Iron", "Ironpit"
        };

        private static readonly HashSet<string> SilverItems = new HashSet<string>
        {
            "SilverOre", "Silver", "DragonEgg", "chest_hildir2"
        };

        private static readonly HashSet<string> BlackMetalItems = new HashSet<string>
        {
            "BlackMetalScrap", "BlackMetal"
        };

        /// <summary>
        /// Levels run 1 to 5. The station sits at 4, between silver and black metal, so the level
        /// &gt;= 3 silver rule covers it.
        /// </summary>
        private static readonly Tier[] Tiers = new Tier[]
        {
            new Tier
            {
                Level = 1, Prefab = "MP_PortalBronze", Name = "Bronze portal", Key = "bronze", Metal = "Bronze",
                Carries = "copper, tin and bronze may pass", Hex = "#E39A52", Glow = new Color(1f, 0.55f, 0.2f)
            },
            new Tier
            {
                Level = 2, Prefab = "MP_PortalIron", Name = "Iron portal", Key = "iron", Metal = "Iron",
                Carries = "copper, tin, bronze and iron may pass", Hex = "#9FC3E6", Glow = new Color(0.5f, 0.75f, 1f)
            },
            new Tier
            {
                Level = 3, Prefab = "MP_PortalSilver", Name = "Silver portal", Key = "silver", Metal = "Silver",
                Carries = "silver, dragon eggs and everything the lower tiers carry may pass", Hex = "#D2C2F2", Glow = new Color(0.8f, 0.65f, 1f)
            },
            new Tier
            {
                Level = 4, Prefab = "MP_PortalStation", Name = "Portal station", Key = "station", Metal = "BlackMetal",
                Carries = "what the Silver portal carries may pass", Hex = "#F2C94C", Glow = new Color(1f, 0.8f, 0.3f)
            },
            new Tier
            {
                Level = 5, Prefab = "MP_PortalBlackMetal", Name = "Black metal portal", Key = "blackmetal", Metal = "BlackMetal",
                Carries = "black metal and everything the Silver portal carries may pass", Hex = "#7FD18B", Glow = new Color(0.35f, 0.9f, 0.45f)
            }
        };

        /// <summary>
        /// Static fields initialise in textual order, so Tiers is already filled when BuildLookup
        /// runs for ByHash; moving ByHash above Tiers would leave it without entries.
        /// </summary>
        private static readonly int StationHash = StationPrefab.GetStableHashCode();
        private static readonly Dictionary<int, Tier> ByHash = BuildLookup();
        /// <summary>
        /// Particle material colour properties that Tint recolours whenever a material has them.
        /// </summary>
        private static readonly string[] ParticleColours = new string[] { "_TintColor", "_Color", "_EmissionColor" };

        internal static bool IsStationPrefab(int prefabHash)
        {
            return prefabHash == StationHash;
        }

        /// <summary>
        /// True only for a live portal whose ZDO prefab is the station.
        /// </summary>
        internal static bool IsStation(TeleportWorld portal)
        {
            return LevelOf(portal) == StationLevel;
        }

        private static Dictionary<int, Tier> BuildLookup()
        {
            var lookup = new Dictionary<int, Tier>();
            foreach (var tier in Tiers)
                lookup[tier.Prefab.GetStableHashCode()] = tier;
            return lookup;
        }

        internal static int LevelOfPrefab(int prefabHash)
        {
            Tier tier;
            // Any hash not in Tiers, including the plain wooden portal, gives level 0.
            return ByHash.TryGetValue(prefabHash, out tier) ? tier.Level : 0;
        }

        /// <summary>
        /// Returns 0 for a null portal, a missing or invalid ZNetView, or a missing ZDO, so
        /// unsynced portals count as no tier.
        /// </summary>
        internal static int LevelOf(TeleportWorld portal)
        {
            if (portal == null) return 0;
            var view = portal.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return 0;
            return LevelOfPrefab(zdo.GetPrefab());
        }

        /// <summary>
        /// False when the config entry is absent, so levels 3 and above then take every item except
        /// those with tool tier 1000 or more.
        /// </summary>
        internal static bool ByTier
        {
            get { return Plugin.SilverPortalFollowsItsTier != null && Plugin.SilverPortalFollowsItsTier.Value; }
        }

        internal static string Describe(int level)
        {
            foreach (var tier in Tiers)
            {
                if (tier.Level != level) continue;
                // With ByTier off, levels 3 to 5 all show the shared carries-all text instead of
                // their own key.
                string carries = tier.Level >= 3 && !ByTier
                    ? "featb_tier_silver_carries_all"
                    : "featb_tier_" + tier.Key + "_carries";
                // Returns "" for a level that matches no tier.
                return "<color=" + tier.Hex + ">" + Loc.T("featb_tier_" + tier.Key + "_name") + "</color>: " + Loc.T(carries);
            }
            return "";
        }

        /// <summary>
        /// Level 2 with "IronOre" returns true through the iron set, while level 2 with "SilverOre"
        /// falls through every test and returns false. An empty name is refused before any set is
        /// checked.
        /// </summary>
        private static bool Carries(int level, string item)
        {
            if (item.Length == 0) return false;
            if (BronzeItems.Contains(item)) return true;
            if (level >= 2 && IronItems.Contains(item)) return true;
            if (level >= 3 && SilverItems.Contains(item)) return true;
            if (level == BlackMetalLevel && BlackMetalItems.Contains(item)) return true;
            return false;
        }

        /// <summary>
        /// An empty inventory passes whenever the level is positive, and a null inventory never
        /// passes.
        /// </summary>
        internal static bool LetsThrough(Inventory inventory)
        {
            int level = Current;
            if (level <= 0 || inventory == null) return false;
            // Levels 1 and 2 always check the lists; from level 3 the lists apply only while
            // ByTier is on.
            bool byList = level < 3 || ByTier;
            foreach (var item in inventory.GetAllItems())
            {
                if (item == null) continue;
                // An item with tool tier 1000 or more blocks every tier, whatever the lists say.
                if (item.m_shared.m_toolTier >= 1000) return false;
                if (byList && !item.m_shared.m_teleportable)
                {
                    // Items that are already teleportable never reach this check. A
                    // non-teleportable item with no drop prefab gets "" and is refused.
                    string name = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
                    if (!Carries(level, name)) return false;
                }
            }
            return true;
        }

        internal static void ReportBlocked()
        {
            // Waits until ObjectDB holds at least 100 items, so a call made before the item list
            // is loaded does nothing and can run again later.
            if (_reported || ObjectDB.instance == null || ObjectDB.instance.m_items == null || ObjectDB.instance.m_items.Count < 100)
                return;
            _reported = true;

            var never = new List<string>();
            var blocked = new List<string>();
            foreach (var prefab in ObjectDB.instance.m_items)
            {
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                var shared = ReferenceEquals(drop, null) ? null : drop.m_itemData?.m_shared;
                // Teleportable items and prefabs without ItemDrop data are left out of both lists.
                if (shared == null || shared.m_teleportable) continue;

                if (shared.m_toolTier >= 1000)
                {
                    never.Add(prefab.name + " (tier " + shared.m_toolTier + ")");
                }
                else
                {
                    // The name is localised when Localization exists; otherwise the raw token is
                    // shown.
                    string shown = Localization.instance != null ? Localization.instance.Localize(shared.m_name) : shared.m_name;
                    blocked.Add(prefab.name + " [" + shown + "]");
                }
            }

            Plugin.Log.LogInfo("Tiered portals: read " + ObjectDB.instance.m_items.Count + " items. " + blocked.Count +
                               " the game will not teleport: " + string.Join(", ", blocked.ToArray()));
            Plugin.Log.LogInfo("Tiered portals: " + never.Count + " item(s) no portal of ours will ever take: " +
                               string.Join(", ", never.ToArray()));
        }

        /// <summary>
        /// Adds the hash of each tier, the station included, only when absent, so repeated calls
        /// leave no duplicates.
        /// </summary>
        internal static void AddToPortalList(Game game)
        {
            if (game == null) return;
            foreach (int hash in ByHash.Keys)
            {
                if (!game.PortalPrefabHash.Contains(hash))
                    game.PortalPrefabHash.Add(hash);
            }
        }

        /// <summary>
        /// Stops early when portal_wood or its Piece is missing. A tier whose clone fails is
        /// skipped while the others continue, and added counts only pieces that AddPiece accepted.
        /// </summary>
        internal static void Register()
        {
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(BasePortal);
            Piece basePiece = basePrefab != null ? basePrefab.GetComponent<Piece>() : null;
            if (basePiece == null)
            {
                Plugin.Log.LogWarning("Could not find 'portal_wood'; the tiered portals will be unavailable.");
                return;
            }

            int added = 0;
            foreach (var tier in Tiers)
            {
                GameObject clone = PrefabManager.Instance.CreateClonedPrefab(tier.Prefab, BasePortal);
                if (clone == null)
                {
                    Plugin.Log.LogWarning("Could not clone 'portal_wood' for the " + tier.Name + ".");
                    continue;
                }

                var teleport = clone.GetComponent<TeleportWorld>();
                if (teleport != null)
                {
                    // Turning off allow-all makes the clone subject to item checks even where the
                    // base portal took everything.
                    teleport.m_allowAllItems = false;
                    // With original peak 1, Brightness 2 and bronze glow (1, 0.55, 0.2), Recolour
                    // gives (2, 1.1, 0.4). The cap is 0.8 × 2 = 1.6, so the scale is 0.8 and the
                    // colour becomes (1.6, 0.88, 0.32).
                    teleport.m_colorTargetfound = Capped(Recolour(teleport.m_colorTargetfound, tier.Glow, Brightness),
                        FoundPeak * Mathf.Max(1f, Brightness));
                    teleport.m_colorUnconnected = Recolour(teleport.m_colorUnconnected, tier.Glow, 1f);
                }
                Tint(clone, tier.Glow, Brightness, tier.Metal);

                var config = new PieceConfig
                {
                    Name = Loc.Token("featb_tier_" + tier.Key + "_name"),
                    Description = Loc.Token("featb_tier_" + tier.Key + "_desc"),
                    PieceTable = PieceTables.Hammer,
                    Category = PieceCategories.Misc
                };
                // The tier's own sprite is used when Art has one; otherwise IconVariants is asked,
                // and the silver portal sprite is the last fallback.
                Sprite fallback = Art.Sprite("MP_PortalSilver");
                Sprite icon = Art.Carries(tier.Prefab) ? Art.Sprite(tier.Prefab) : null;
                if (ReferenceEquals(icon, null))
                    icon = IconVariants.For(tier.Prefab, fallback) ?? fallback;
                config.Icon = icon;

                // The base portal's own cost is copied first, skipping empty entries, so each tier
                // costs at least what the wooden portal costs.
                foreach (var requirement in basePiece.m_resources)
                {
                    if (requirement != null && requirement.m_resItem != null)
                    {
                        config.AddRequirement(new RequirementConfig
                        {
                            Item = requirement.m_resItem.name,
                            Amount = requirement.m_amount,
                            Recover = requirement.m_recover
                        });
                    }
                }
                // The station takes 20 of its metal and 10 Eitr; every other tier takes 10 of its
                // metal. All of it is recoverable.
                config.AddRequirement(new RequirementConfig
                {
                    Item = tier.Metal,
                    Amount = tier.Level == StationLevel ? 20 : MetalCost,
                    Recover = true
                });
                if (tier.Level == StationLevel)
                    config.AddRequirement(new RequirementConfig { Item = "Eitr", Amount = MetalCost, Recover = true });
                if (basePiece.m_craftingStation != null)
                    config.CraftingStation = basePiece.m_craftingStation.name;

                // The station is tracked separately from the other portals before the piece is
                // added.
                var piece = new CustomPiece(clone, false, config);
                if (tier.Level == StationLevel)
                    Features.TrackStation(piece);
                else
                    Features.TrackPortal(piece);
                if (PieceManager.Instance.AddPiece(piece))
                    added++;
            }

            Plugin.Log.LogInfo("Registered " + added + " tiered portals, the portal station among them.");
        }

        /// <summary>
        /// Unknown hashes report white and false, so callers should check the return before using
        /// the colour.
        /// </summary>
        internal static bool GlowOf(int prefabHash, out Color glow)
        {
            Tier tier;
            if (ByHash.TryGetValue(prefabHash, out tier))
            {
                glow = tier.Glow;
                return true;
            }
            glow = Color.white;
            return false;
        }

        /// <summary>
        /// The config value is clamped to 0.25..5; 1 is used when the entry is absent.
        /// </summary>
        internal static float Brightness
        {
            get
            {
                if (Plugin.TieredPortalGlow != null)
                    return Mathf.Clamp(Plugin.TieredPortalGlow.Value, 0.25f, 5f);
                return 1f;
            }
        }

        /// <summary>
        /// Scales all three channels so the strongest equals most, which keeps the hue and alpha;
        /// colours already at or under the cap, or black, come back unchanged.
        /// </summary>
        private static Color Capped(Color colour, float most)
        {
            float peak = Mathf.Max(colour.r, Mathf.Max(colour.g, colour.b));
            if (peak <= most || peak <= 0f) return colour;
            float scale = most / peak;
            return new Color(colour.r * scale, colour.g * scale, colour.b * scale, colour.a);
        }

        /// <summary>
        /// Keeps the original's strongest channel as intensity but takes the hue from glow.
        /// Original (0.2, 0.4, 0.6) with iron glow (0.5, 0.75, 1) at brightness 1 gives (0.3, 0.45,
        /// 0.6). A black original is treated as peak 1 and becomes the glow itself.
        /// </summary>
        private static Color Recolour(Color original, Color glow, float brightness)
        {
            float peak = Mathf.Max(original.r, Mathf.Max(original.g, original.b));
            if (peak <= 0f) peak = 1f;
            peak *= brightness;
            return new Color(glow.r * peak, glow.g * peak, glow.b * peak, original.a);
        }

        /// <summary>
        /// Builds a new Gradient with recoloured colour keys and the original alpha keys and mode;
        /// null stays null.
        /// </summary>
        private static Gradient Recolour(Gradient source, Color glow, float brightness)
        {
            if (source == null) return null;
            GradientColorKey[] keys = source.colorKeys;
            for (int i = 0; i < keys.Length; i++)
                keys[i].color = Recolour(keys[i].color, glow, brightness);
            var gradient = new Gradient { mode = source.mode };
            gradient.SetKeys(keys, source.alphaKeys);
            return gradient;
        }

        /// <summary>
        /// Recolours whichever colours the current mode uses. RandomColor is rebuilt from the
        /// single gradient, and any other mode is treated as a single colour.
        /// </summary>
        private static ParticleSystem.MinMaxGradient Recolour(ParticleSystem.MinMaxGradient source, Color glow, float brightness)
        {
            switch (source.mode)
            {
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Recolour(source.colorMin, glow, brightness), Recolour(source.colorMax, glow, brightness));
                case ParticleSystemGradientMode.Gradient:
                case ParticleSystemGradientMode.RandomColor:
                    return new ParticleSystem.MinMaxGradient(Recolour(source.gradient, glow, brightness));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Recolour(source.gradientMin, glow, brightness), Recolour(source.gradientMax, glow, brightness));
                default:
                    return new ParticleSystem.MinMaxGradient(Recolour(source.color, glow, brightness));
            }
        }

        /// <summary>
        /// Works on the clone's children, inactive ones included. The particle start colour is
        /// dimmed by SwirlShare, and colour-over-lifetime is recoloured at brightness 1 only when
        /// that module is enabled.
        /// </summary>
        private static void Tint(GameObject prefab, Color glow, float brightness, string suffix)
        {
            foreach (var particles in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particles.main;
                main.startColor = Recolour(main.startColor, glow, brightness * SwirlShare);
                var overLifetime = particles.colorOverLifetime;
                if (overLifetime.enabled)
                    overLifetime.color = Recolour(overLifetime.color, glow, 1f);
            }

            foreach (var renderer in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material material = materials[i];
                    if (material == null) continue;
                    Material copy = null;
                    foreach (string property in ParticleColours)
                    {
                        if (!material.HasProperty(property)) continue;
                        // One copy per material, made only on the first matching property, so the
                        // shared source material keeps its colours. The copy's name gets the tier
                        // metal as suffix.
                        if (copy == null)
                            copy = new Material(material) { name = material.name + "_MP" + suffix };
                        // Only the emission colour follows Brightness; tint and base colour keep
                        // the original intensity.
                        copy.SetColor(property, Recolour(copy.GetColor(property), glow, property == "_EmissionColor" ? brightness : 1f));
                    }
                    if (copy != null)
                    {
                        materials[i] = copy;
                        changed = true;
                    }
                }
                // The edited array is written back only when some material changed, since editing
                // the array alone does not update the renderer.
                if (changed)
                    renderer.sharedMaterials = materials;
            }

            foreach (var light in prefab.GetComponentsInChildren<Light>(true))
            {
                light.color = Recolour(light.color, glow, 1f);
                // Intensity 1.5 at brightness 2 gives min(3, 0.9 × 2) = 1.8; at brightness 0.5 it
                // gives min(0.75, 0.9) = 0.75.
                light.intensity = Mathf.Min(light.intensity * brightness, LampPeak * Mathf.Max(1f, brightness));
            }
        }

        /// <summary>
        /// One row of Tiers: level, prefab name, display and localisation keys, crafting metal, hex
        /// colour for Describe and the glow used for tinting.
        /// </summary>
        private sealed class Tier
        {
            public int Level;
            public string Prefab;
            public string Name;
            public string Key;
            public string Metal;
            public string Carries;
            public string Hex;
            public Color Glow;
        }
    }
}
