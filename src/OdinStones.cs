using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Odin the Red beside the spawn stones.
    ///
    /// He is built from the player body, cannot be hurt, does not attack or wander, and is dressed once through his ZDO.
    /// The alt use key on a boss stone or the rune stone near the spawn stones opens his pages.
    /// </summary>
    [HarmonyPatch]
    internal static class OdinStones
    {
        internal const string PrefabName = "MP_OdinTheRed";
        /// <summary>
        /// Stable hash of the prefab name, so every client computes the same value for the same
        /// name.
        /// </summary>
        internal static readonly int PrefabHash = PrefabName.GetStableHashCode();

        private const string StartTemple = "StartTemple";
        private const string MetKey = "MP_odin_met";
        private const float Near = 60f;

        /// <summary>
        /// One switch in the configuration, so a server that does not want Odin at the stones can say so.
        /// </summary>
        internal static ConfigEntry<bool> Wanted;
        /// <summary>
        /// A missing configuration entry counts as on.
        /// </summary>
        internal static bool On { get { return Wanted == null || Wanted.Value; } }

        /// <summary>
        /// The configuration keys behind each feature, written as section|key, and the value each must hold for the
        /// feature to count as on.
        /// </summary>
        internal static readonly Wake[] Wakes = new Wake[]
        {
            new Wake { Id = "bosses", Keys = new[] { "0 - Features|All CysaRa bosses" } },
            new Wake { Id = "dragons", Keys = new[] { "0 - Features|Wild dragons", "0 - Features|Baby dragons", "0 - Features|Dragon riding" } },
            new Wake { Id = "ring", Keys = new[] { "0 - Features|Lantern Ring" } },
            new Wake { Id = "heirloom", Keys = new[] { "6 - World|Legendary balance" }, Value = "Heirloom" },
            new Wake { Id = "underwater", Keys = new[] { "0 - Features|Underwater world" } },
            new Wake { Id = "seasons", Keys = new[] { "6 - World|Seasons" } },
            new Wake { Id = "village", Keys = new[] { "6 - World|Village" } },
            new Wake { Id = "companions", Keys = new[] { "0 - Features|Companions" } },
            new Wake { Id = "mounts", Keys = new[] { "0 - Features|Mounts", "6 - World|Tameable deer" } },
            new Wake { Id = "devices", Keys = new[] { "3 - Building|Grab and glue", "3 - Building|Leap stones" } },
            new Wake { Id = "loot", Keys = new[] { "6 - World|Loot rarity", "6 - World|Enchanting" } },
            new Wake { Id = "saga", Keys = new[] { "0 - Features|Saga Book" } },
        };

        /// <summary>
        /// Each champion, its configuration key, and the global key and name of the boss that must fall before it.
        /// </summary>
        internal static readonly Champion[] Champions = new[]
        {
            new Champion { Id = "mosskin", Key = "Mosskin boss", Gate = "defeated_eikthyr", GateName = "$enemy_eikthyr" },
            new Champion { Id = "vordr", Key = "Vordr boss", Gate = "defeated_gdking", GateName = "$enemy_gdking" },
            new Champion { Id = "gravejarl", Key = "Gravejarl boss", Gate = "defeated_gdking", GateName = "$enemy_gdking" },
            new Champion { Id = "ulfarr", Key = "Ulfarr boss", Gate = "defeated_dragon", GateName = "$enemy_dragon" },
            new Champion { Id = "hraevengr", Key = "Hraevengr boss", Gate = "defeated_dragon", GateName = "$enemy_dragon" },
            new Champion { Id = "bokr", Key = "Bokr boss", Gate = "defeated_goblinking", GateName = "$enemy_goblinking" },
            new Champion { Id = "thogn", Key = "Thogn boss", Gate = "defeated_queen", GateName = "$enemy_seekerqueen" },
            new Champion { Id = "redone", Key = "Red One boss", Gate = "defeated_fader", GateName = "$enemy_fader" },
        };

        /// <summary>
        /// Next time the Update tick may run its check; this limits the work to once every three
        /// seconds.
        /// </summary>
        private static float _nextCheck;
        /// <summary>
        /// The pages hint is shown at most once per game session, separate from the saved met flag.
        /// </summary>
        private static bool _hinted;

        /// <summary>
        /// The hair and beard he is given. The environment overrides can ask for a different cut.
        /// </summary>
        internal static string HairWanted = "Hair27", BeardWanted = "Beard18";

        internal static void Register()
        {
            GameObject body = VikingBody.Build(PrefabName);
            if (body == null)
            {
                Plugin.Log.LogWarning("Could not build Odin the Red from the player body, so he stays away from the spawn stones.");
                return;
            }
            Humanoid spirit = body.GetComponent<Humanoid>();
            if (spirit == null)
            {
                return;
            }
            spirit.m_name = Loc.Token("odin_name");
            // The players' faction and a health the hits cannot empty, immune to every kind of damage.
            spirit.m_faction = Character.Faction.Players;
            spirit.m_boss = false;
            // Together with immunity to every damage type, this health gives damage nothing to
            // remove.
            spirit.m_health = 100000f;
            spirit.m_staggerDamageFactor = 0f;
            spirit.m_damageModifiers = new HitData.DamageModifiers
            {
                m_blunt = HitData.DamageModifier.Immune, m_slash = HitData.DamageModifier.Immune,
                m_pierce = HitData.DamageModifier.Immune, m_chop = HitData.DamageModifier.Immune,
                m_pickaxe = HitData.DamageModifier.Immune, m_fire = HitData.DamageModifier.Immune,
                m_frost = HitData.DamageModifier.Immune, m_lightning = HitData.DamageModifier.Immune,
                m_poison = HitData.DamageModifier.Immune, m_spirit = HitData.DamageModifier.Immune,
            };
            MonsterAI ai = body.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_idleSoundChance = 0f;
                ai.m_idleSound = new EffectList();
                ai.m_alertedEffects = new EffectList();
                ai.m_attackPlayerObjects = false;
                ai.m_aggravatable = false;
                ai.m_enableHuntPlayer = false;
                ai.m_randomMoveRange = 0f;
                // The AI component is kept but disabled, and its sounds, aggression and wandering
                // are switched off as well.
                ai.enabled = false;
            }
            foreach (Tameable tame in body.GetComponentsInChildren<Tameable>(true))
            {
                // The parts copied from the player body that would make him tameable, a companion
                // or a talker are removed so that none of them act on Odin.
                UnityEngine.Object.DestroyImmediate(tame, true);
            }
            foreach (CompanionBehaviour watch in body.GetComponentsInChildren<CompanionBehaviour>(true))
            {
                UnityEngine.Object.DestroyImmediate(watch, true);
            }
            foreach (NpcTalk talk in body.GetComponentsInChildren<NpcTalk>(true))
            {
                UnityEngine.Object.DestroyImmediate(talk, true);
            }
            CharacterDrop drops = body.GetComponent<CharacterDrop>();
            if (drops != null && drops.m_drops != null)
            {
                drops.m_drops.Clear();
            }
            Rigidbody body2 = body.GetComponent<Rigidbody>();
            if (body2 != null)
            {
                // The heavy mass makes him hard for players and creatures to push aside.
                body2.mass = 400f;
            }
            ZNetView view = body.GetComponent<ZNetView>();
            if (view != null)
            {
                // He is not saved with the world; Present finds him among the characters that are
                // already loaded.
                view.m_persistent = false;
            }
            // A box over the torso takes the interaction ray.
            GameObject pick = new GameObject("OdinPick");
            pick.transform.SetParent(body.transform, false);
            pick.transform.localPosition = new Vector3(0f, 1.05f, 0f);
            // The layer is only set when it exists, since NameToLayer returns -1 for an unknown
            // name.
            int layer = LayerMask.NameToLayer("piece_nonsolid");
            if (layer >= 0)
            {
                pick.layer = layer;
            }
            pick.AddComponent<BoxCollider>().size = new Vector3(0.6f, 1.9f, 0.6f);
            body.AddComponent<OdinBody>();
            PrefabManager.Instance.AddPrefab(body);
            Plugin.Log.LogInfo("Registered Odin the Red for the spawn stones.");
        }

        /// <summary>
        /// The face and the kit, given once per ZDO.
        /// </summary>
        internal static void Dress(ZDO zdo)
        {
            // The dressed flag lives on the ZDO, so each instance is dressed once and later loads
            // keep what was set.
            if (zdo == null || zdo.GetInt("MP_odin_dressed", 0) == 1)
            {
                return;
            }
            zdo.Set("MP_odin_dressed", 1);
            zdo.Set(ZDOVars.s_modelIndex, 0);
            zdo.Set(ZDOVars.s_skinColor, new Vector3(1f, 0.86f, 0.74f));
            zdo.Set(ZDOVars.s_hairColor, new Vector3(0.95f, 0.95f, 0.93f));
            List<string> hair = VikingBody.Customizations("Hair");
            List<string> beard = VikingBody.Customizations("Beard");
            if (hair.Count > 0)
            {
                zdo.Set(ZDOVars.s_hairItem, Longest(hair, HairWanted).GetStableHashCode());
            }
            if (beard.Count > 0)
            {
                zdo.Set(ZDOVars.s_beardItem, Longest(beard, BeardWanted).GetStableHashCode());
            }
            // Each piece of regalia falls back to a vanilla wolf piece when the mod's item is not
            // in the ObjectDB.
            zdo.Set(ZDOVars.s_chestItem, CompanionSteward.ItemHash(Regalia("MP_Legend_AdminRegaliaChest", "ArmorWolfChest")));
            zdo.Set(ZDOVars.s_legItem, CompanionSteward.ItemHash(Regalia("MP_Legend_AdminRegaliaLegs", "ArmorWolfLegs")));
            zdo.Set(ZDOVars.s_shoulderItem, CompanionSteward.ItemHash(Regalia("MP_Legend_AdminRegaliaCape", "CapeWolf")));
            zdo.Set(ZDOVars.s_helmetItem, 0);
            // The Carapace Spear stands in while the Gungnir is not registered.
            string spear = ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab("MP_Legend_OdinsGungnir") != null
                ? "MP_Legend_OdinsGungnir" : "SpearCarapace";
            zdo.Set(ZDOVars.s_rightItem, CompanionSteward.ItemHash(spear));
        }

        /// <summary>
        /// The requested name if the list has it, or the environment's override of it, and the last entry of the list
        /// if the name is not in it.
        /// </summary>
        internal static string Longest(List<string> list, string want)
        {
            // The environment variable is picked by the prefix of the wanted name, so only names
            // starting with Hair read the hair override.
            string forced = Environment.GetEnvironmentVariable(want.StartsWith("Hair") ? "MP_ODIN_HAIR" : "MP_ODIN_BEARD");
            return Pick(list, string.IsNullOrEmpty(forced) ? want : forced);
        }

        internal static string Regalia(string want, string fallback)
        {
            return ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(want) != null ? want : fallback;
        }

        private static string Pick(List<string> list, string want)
        {
            foreach (string name in list)
            {
                if (name == want)
                {
                    return name;
                }
            }
            // Without a match the last entry is used; callers check that the list is not empty
            // first, because an empty list would throw here.
            return list[list.Count - 1];
        }

        /// <summary>
        /// The stones, by the location icon the world marks for them.
        /// </summary>
        internal static bool Stones(out Vector3 at)
        {
            at = Vector3.zero;
            // False when there is no zone system or the world has no start temple icon, and the
            // position is then zero.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetLocationIcon(StartTemple, out at);
        }

        /// <summary>
        /// The Odin on the ground already, by his body and near a point, so a revisit lets him sit where he did.
        /// </summary>
        internal static GameObject Present(Vector3 near, float far)
        {
            foreach (Character spirit in Character.GetAllCharacters())
            {
                if (spirit != null && spirit.GetComponent<OdinBody>() != null && Vector3.Distance(spirit.transform.position, near) < far)
                {
                    return spirit.gameObject;
                }
            }
            return null;
        }

        /// <summary>
        /// Odin's foot: a few rings around the stones, taking the first point with solid ground and room for a man to
        /// stand. If none is found, a point six metres north of the stones at the ground's height.
        /// </summary>
        internal static Vector3 Spot(Vector3 centre)
        {
            // Three rings at 5.5, 7 and 8.5 m, with twelve points each, 30 degrees apart and
            // starting at 15 degrees, so that 36 spots are tried.
            for (int ring = 0; ring < 3; ring++)
            {
                float reach = 5.5f + ring * 1.5f;
                for (int step = 0; step < 12; step++)
                {
                    float at = (step * 30f + 15f) * Mathf.Deg2Rad;
                    Vector3 foot = centre + new Vector3(Mathf.Sin(at), 0f, Mathf.Cos(at)) * reach;
                    float ground;
                    if (!ZoneSystem.instance.GetSolidHeight(foot, out ground, 1000))
                    {
                        continue;
                    }
                    // The foot is lifted 5 cm above the ground so the clearance capsule does not
                    // touch the ground itself.
                    foot.y = ground + 0.05f;
                    // The capsule runs from 0.5 to 1.7 m with a radius of 0.45, which rejects
                    // spots blocked by terrain clutter or built pieces.
                    if (Physics.CheckCapsule(foot + Vector3.up * 0.5f, foot + Vector3.up * 1.7f, 0.45f,
                        LayerMask.GetMask("Default", "static_solid", "Default_small", "piece")))
                    {
                        continue;
                    }
                    return foot;
                }
            }
            float his;
            // The height returned by the fallback call is used even when it fails.
            ZoneSystem.instance.GetSolidHeight(centre + Vector3.forward * 6f, out his, 1000);
            return new Vector3(centre.x, his, centre.z + 6f);
        }

        /// <summary>
        /// The pages key as the player sees it, the alt key with the use key, through the game's own localisation.
        /// </summary>
        internal static string PagesKey()
        {
            if (Localization.instance == null)
            {
                // Shown when localisation has not loaded yet.
                return "Shift + E";
            }
            return Localization.instance.Localize("$KEY_AltPlace") + " + " + Localization.instance.Localize("$KEY_Use");
        }

        /// <summary>
        /// A boss stone near the spawn stones.
        /// </summary>
        internal static bool AtStones(ItemStand stand)
        {
            Vector3 at;
            // Only stands with a guardian power count, which limits this to boss stones, and only
            // within 35 m of the stones.
            return On && stand != null && stand.m_guardianPower != null && Stones(out at) && Vector3.Distance(stand.transform.position, at) < 35f;
        }

        /// <summary>
        /// Opens his pages for the local player, unless his arrival is still under way.
        /// </summary>
        internal static bool OpenPages(Player player)
        {
            // No pages while the arrival is playing, so the panel cannot open over it.
            if (player == null || player != Player.m_localPlayer || OdinArrival.Running != null)
            {
                return false;
            }
            // Opening the pages marks the player as met, which stops the hint in Tick.
            Met(player);
            OdinPanel.Open(OdinPanel.Page.Welcome);
            Plugin.Log.LogInfo("Odin the Red: his pages were opened at a boss stone by the spawn stones.");
            return true;
        }

        [HarmonyPatch(typeof(ItemStand), "Interact")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool PagesAtTheStone(ItemStand __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            // Only the local player's alt press goes further; a held key or any other user keeps
            // the vanilla interaction.
            if (!alt || hold || user != (Humanoid)Player.m_localPlayer)
            {
                return true;
            }
            try
            {
                // Returning true lets the vanilla interaction run, whether the stone is out of
                // range or the pages cannot open yet.
                if (!AtStones(__instance) || !OpenPages(Player.m_localPlayer))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                // On an error the vanilla interaction still runs, so the stone keeps working.
                Plugin.Log.LogDebug("Odin's pages at the stone: " + ex.Message);
                return true;
            }
            // The vanilla interaction is skipped and the interaction is reported as handled.
            __result = true;
            return false;
        }

        /// <summary>
        /// Anything near the spawn stones, such as the rune stone, which answers to the same key as a boss stone.
        /// </summary>
        internal static bool NearStones(UnityEngine.Component part)
        {
            Vector3 at;
            return On && part != null && Stones(out at) && Vector3.Distance(part.transform.position, at) < 35f;
        }

        [HarmonyPatch(typeof(RuneStone), "Interact")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        private static bool PagesAtTheRuneStone(RuneStone __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            if (!alt || hold || character != (Humanoid)Player.m_localPlayer)
            {
                return true;
            }
            try
            {
                if (!NearStones(__instance) || !OpenPages(Player.m_localPlayer))
                {
                    return true;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Odin's pages at the rune stone: " + ex.Message);
                return true;
            }
            __result = true;
            return false;
        }

        [HarmonyPatch(typeof(RuneStone), "GetHoverText")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void PagesLineOnRuneStone(RuneStone __instance, ref string __result)
        {
            // An empty hover text means the stone shows nothing, so no line is added to it.
            if (string.IsNullOrEmpty(__result))
            {
                return;
            }
            try
            {
                if (NearStones(__instance))
                {
                    __result += "\n" + Loc.T("odin_stones_pages", PagesKey());
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Odin's pages line on the rune stone: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds the pages line to a boss stone's hover text. Whatever it said before stays.
        /// </summary>
        [HarmonyPatch(typeof(ItemStand), "GetHoverText")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void PagesLine(ItemStand __instance, ref string __result)
        {
            if (string.IsNullOrEmpty(__result))
            {
                return;
            }
            try
            {
                if (AtStones(__instance))
                {
                    __result += "\n" + Loc.T("odin_stones_pages", PagesKey());
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Odin's pages line: " + ex.Message);
            }
        }

        /// <summary>
        /// Every few seconds near the stones: Odin's arrival begins when the player comes close, and once he has
        /// arrived, a player who has not yet met him is told once where his pages wait.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        private static void Tick(Player __instance)
        {
            // Only the local player's update counts, so the timer is not advanced by other
            // players.
            if (__instance != Player.m_localPlayer || Time.time < _nextCheck)
            {
                return;
            }
            // The timer is set before the checks, so even an early return waits three seconds
            // before the next look.
            _nextCheck = Time.time + 3f;
            try
            {
                Vector3 at;
                if (!On || __instance.IsDead() || !Stones(out at))
                {
                    return;
                }
                float far = Vector3.Distance(__instance.transform.position, at);
                if (far > Near)
                {
                    return;
                }
                // Nothing else happens while the arrival is under way.
                if (OdinArrival.Running != null)
                {
                    return;
                }
                if (!OdinArrival.Arrived(__instance))
                {
                    // The arrival begins only inside 22 m, even though the check itself starts at
                    // 60 m.
                    if (far < 22f)
                    {
                        OdinArrival.Begin(__instance, at);
                    }
                    return;
                }
                // The hint needs the player within 20 m, not yet met per the saved custom data,
                // and not already hinted this session.
                if (!_hinted && far < 20f && __instance.m_customData != null && !__instance.m_customData.ContainsKey(MetKey))
                {
                    _hinted = true;
                    __instance.Message(MessageHud.MessageType.Center, Loc.T("odin_stones_hint", PagesKey()), 0, null);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogDebug("Odin at the spawn stones: " + ex.Message);
            }
        }

        internal static void Met(Player player)
        {
            if (player != null && player.m_customData != null)
            {
                // Stored in the player's custom data, so the met flag travels with the character.
                player.m_customData[MetKey] = "1";
            }
        }

        /// <summary>
        /// The value of a configuration entry as text, or empty when there is none.
        /// </summary>
        internal static string Get(string section, string key)
        {
            ConfigFile settings = Plugin.Settings;
            if (settings == null)
            {
                return "";
            }
            // A linear search over every entry, comparing section and key exactly, with case.
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> entry in settings)
            {
                if (entry.Key.Section == section && entry.Key.Key == key)
                {
                    object raw = entry.Value.BoxedValue;
                    // The value is turned into text, so a bool reads as "True"; callers compare it
                    // without case.
                    return raw == null ? "" : raw.ToString();
                }
            }
            return "";
        }

        internal static bool Awake(Wake wake)
        {
            foreach (string both in wake.Keys)
            {
                // A key without a '|' would make parts[1] throw.
                string[] parts = both.Split('|');
                if (!string.Equals(Get(parts[0], parts[1]), wake.Value, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            return true;
        }

        internal static bool ChampionOn(Champion champion)
        {
            // A champion is on if its own switch is true or the switch for all bosses is true.
            return string.Equals(Get("0 - Features", champion.Key), "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(Get("0 - Features", "All CysaRa bosses"), "true", StringComparison.OrdinalIgnoreCase);
        }

        internal static bool Beaten(string key)
        {
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);
        }

        internal sealed class Wake
        {
            public string Id;
            public string[] Keys;
            public string Value = "true";
        }

        internal sealed class Champion
        {
            public string Id;
            public string Key;
            public string Gate;
            public string GateName;
        }
    }
}
