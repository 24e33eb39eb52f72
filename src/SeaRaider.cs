using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The raiding longships of the open sea.
    ///
    /// A Karve or a Longship is cloned into its own prefab, with a raider controller on it.
    /// The Sea King is built as the crew of Viking raids; without him the ships carry draugr.
    /// The prefabs are made in the Jotunn load call.
    /// </summary>
    internal static class SeaRaider
    {
        internal const string KarveName = "MP_RaiderKarve";
        internal const string LongName = "MP_RaiderLongship";
        internal const string KingName = "MP_SeaKing";

        /// <summary>Kind codes this mod stores on a spawned thing.</summary>
        internal const int KindRaider = 2;
        internal const int KindCrew = 3;
        internal const int KindMerchant = 4;

        internal const float AshReach = 2000f;

        internal enum Crew { Auto, Vikings, Fulings, Ashen }

        private static bool _made;

        /// <summary>Cloned ship prefabs and the Sea King are made in the Jotunn load callback.</summary>
        internal static void Register()
        {
            // Guarded so a second load callback does not clone the prefabs or add the creature
            // twice.
            if (_made) return;
            _made = true;
            MakeShip(KarveName, "Karve");
            MakeShip(LongName, "VikingShip");
            MakeKing();
        }

        private static void MakeShip(string name, string from)
        {
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(name, from);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Could not clone the " + from +
                                      ", so Sea King raiders sail without that ship.");
                return;
            }
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = Loc.Token("lw_raider_ship");
                // Raider ships cannot be torn down for their materials.
                piece.m_canBeRemoved = false;
            }
            // The controller is added only when the source prefab lacks one, so the clone never
            // carries two.
            if (prefab.GetComponent<SeaRaiderShip>() == null) prefab.AddComponent<SeaRaiderShip>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        }

        private static void MakeKing()
        {
            GameObject king = VikingBody.Build(KingName);
            if (king == null)
            {
                Plugin.Log.LogWarning("The Sea King crew could not be built, so raiders sail with draugr crews.");
                return;
            }
            Humanoid h = king.GetComponent<Humanoid>();
            if (h != null)
            {
                h.m_name = Loc.Token("lw_seaking_name");
                // The Sea King shares the faction of sea monsters, so the sea creatures do not
                // fight him.
                h.m_faction = Character.Faction.SeaMonsters;
                h.m_group = "CysaRaSeaKings";
                h.m_health = 160f;
            }
            MonsterAI ai = king.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_aggravatable = false;
                ai.m_alertRange = 30f;
                ai.m_viewRange = 40f;
                // A zero threshold means he never flees on low health.
                ai.m_fleeIfLowHealth = 0f;
                ai.m_fleeIfNotAlerted = false;
                // He must walk decks and water, so he does not shy from water.
                ai.m_avoidWater = false;
            }
            // The Sea King is no companion.
            UnityEngine.Object.DestroyImmediate(king.GetComponent<CompanionBehaviour>(), true);
            king.AddComponent<FolkDress>().Kind = KindRaider;
            LivingWater.Drops(king, new List<KeyValuePair<string, int>>
            {
                new KeyValuePair<string, int>("Coins", 20),
                new KeyValuePair<string, int>("LeatherScraps", 3)
            });
            CreatureManager.Instance.AddCreature(new CustomCreature(king, false, new CreatureConfig
            {
                Faction = Character.Faction.SeaMonsters
            }));
        }

        /// <summary>True for the cloned raider Karve or Longship.</summary>
        internal static bool IsRaiderPrefab(GameObject thing)
        {
            if (thing == null) return false;
            string name = Utils.GetPrefabName(thing);
            return name == KarveName || name == LongName;
        }

        /// <summary>
        /// A raider that is out to take something. A merchant is the same prefab marked
        /// with the merchant kind, so it is not hostile.
        /// </summary>
        internal static bool IsHostile(Ship ship)
        {
            if (!LivingWater.On || ship == null || !IsRaiderPrefab(ship.gameObject)) return false;
            ZNetView nv = ship.GetComponent<ZNetView>();
            // Any kind but the merchant code counts as hostile, and a ship with no stored kind
            // reads 0, so it is hostile too.
            return nv != null && nv.IsValid() && nv.GetZDO().GetInt("MP_lw_kind", 0) != KindMerchant;
        }

        /// <summary>Who mans a raid, by the lands around the spot and the tier.</summary>
        internal static Crew Pick(Vector3 at, int tier)
        {
            // Two sample rings of eight points each: Plains nearby, Ashlands farther out.
            bool menlands = false, ash = false;
            if (WorldGenerator.instance != null)
            {
                // The loop stops at the first Plains probe, so menlands holds true once found
                // instead of being overwritten by later probes.
                for (int i = 0; i < 8 && !menlands; i++)
                {
                    // Eight steps of a quarter pi go once round the circle, one probe every 45
                    // degrees.
                    float a = i * Mathf.PI / 4;
                    Vector3 probe = at + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * 450f;
                    menlands = WorldGenerator.instance.GetBiome(probe) == Heightmap.Biome.Plains;
                }
                for (int i = 0; i < 8 && !ash; i++)
                {
                    float a = i * Mathf.PI / 4;
                    Vector3 probe = at + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * AshReach;
                    // Only probes within 10000 of the world centre count as Ashlands; a probe past
                    // that radius never sets the flag, so a raid near the rim gets no Ashen crew
                    // from the outer ring.
                    float d = new Vector2(probe.x, probe.z).magnitude;
                    ash = d < 10000f && WorldGenerator.instance.GetBiome(probe) == Heightmap.Biome.AshLands;
                }
            }
            // One roll serves both checks, so the odds stack: with Ashlands in reach and the queen
            // defeated, a tier 3 raid is Ashen below 0.3, Fulings from 0.3 to 0.7 if Plains are
            // near, and Vikings above that.
            float r = Random.value;
            if (tier >= 3 && ash && LivingWater.Key("defeated_queen") && r < 0.3f) return Crew.Ashen;
            if (tier >= 2 && menlands && r < 0.7f) return Crew.Fulings;
            return Crew.Vikings;
        }

        /// <summary>
        /// Spawns a raider ship facing the given point, fills its hold and mans it with a crew.
        /// </summary>
        internal static GameObject Launch(Vector3 at, int tier, Vector3 facing, Crew crew, GameObject prey)
        {
            if (!LivingWater.On) return null;
            // Clamped to 1..3, because the ship size, the crew roster and the hold size below only
            // reckon with these tiers.
            tier = Mathf.Clamp(tier, 1, 3);
            if (!LivingWater.Deep(at, 6f)) return null;
            // Tier 3 always gets the Longship, tier 2 gets it with odds 0.6, and tier 1 always
            // sails the Karve.
            bool big = tier >= 3 || (tier == 2 && Random.value < 0.6f);
            at.y = LivingWater.Water(at);
            Vector3 to = facing - at; to.y = 0;

            GameObject ship = LivingWater.Spawn(big ? LongName : KarveName, at,
                                                Quaternion.LookRotation(to.sqrMagnitude > 0.01f ? to : Vector3.forward));
            ZNetView nv = ship != null ? ship.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return null;
            ZDO zdo = nv.GetZDO();
            // The kind code is what IsHostile reads; a raider keeps KindRaider, and only the
            // merchant code makes this prefab peaceful.
            zdo.Set("MP_lw_kind", KindRaider);
            zdo.Set("MP_lw_tier", tier);

            // Auto is resolved at the water-level spot, after the spawn has succeeded.
            if (crew == Crew.Auto) crew = Pick(at, tier);

            Container hold = ship.GetComponentInChildren<Container>();     // the cargo hold
            if (hold != null && hold.GetInventory() != null)
                LivingWater.Fill(hold.GetInventory(), tier, 3 + tier * 2, new System.Random(zdo.m_uid.GetHashCode()));

            SeaRaiderShip ctl = ship.GetComponent<SeaRaiderShip>();
            if (ctl != null)
            {
                ctl.Man(crew, tier, big);
                if (prey != null) ctl.Hunt(prey);
            }
            return ship;
        }

        /// <summary>A Karve marked as a merchant, with a filled hold and no crew.</summary>
        internal static GameObject Merchant(Vector3 at, Vector3 facing)
        {
            if (!LivingWater.Deep(at, 6f)) return null;
            at.y = LivingWater.Water(at);
            Vector3 to = facing - at; to.y = 0;
            GameObject ship = LivingWater.Spawn(KarveName, at,
                Quaternion.LookRotation(to.sqrMagnitude > 0.01f ? to : Vector3.forward));
            ZNetView nv = ship != null ? ship.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return null;
            // Merchants reuse the raider Karve prefab; this code alone keeps IsHostile false for
            // them.
            nv.GetZDO().Set("MP_lw_kind", KindMerchant);
            nv.GetZDO().Set("MP_lw_tier", LivingWater.Tier(at));
            Container hold = ship.GetComponentInChildren<Container>();
            if (hold != null && hold.GetInventory() != null)
                LivingWater.Fill(hold.GetInventory(), LivingWater.Tier(at), 4, new System.Random(nv.GetZDO().m_uid.GetHashCode()));
            return ship;
        }

        /// <summary>The prefab names that man a ship of this crew.</summary>
        internal static string[] Roster(Crew crew, int tier)
        {
            switch (crew)
            {
                case Crew.Fulings:
                    // Brutes join a Fuling crew only at tier 3.
                    return tier >= 3
                        ? new[] { "Goblin", "GoblinArcher", "GoblinBrute" }
                        : new[] { "Goblin", "GoblinArcher" };
                case Crew.Ashen:
                    return new[] { "Charred_Melee", "Charred_Archer" };
                default:
                    // Falls back to draugr when the Sea King could not be built, as MakeKing
                    // warns.
                    return LivingWater.Prefab(KingName) != null
                        ? new[] { KingName }
                        : new[] { "Draugr", "Draugr_Ranged" };
            }
        }

        internal static readonly List<SeaRaiderShip> All = new List<SeaRaiderShip>();
    }
}
