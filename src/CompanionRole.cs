/*
 * Maps a companion's role and body to the prefab name it is spawned from, and keeps the role as an
 * integer on the creature's zdo. PrefabFor picks a name from the role and either a viking flag or
 * a body name. BodyOf reads the body back from the prefix of the spawned prefab's name. Read and
 * Write carry the role to and from the zdo under RoleKey. Anything unrecognised falls back: a role
 * becomes the warrior prefab or Role.Warrior, and a body becomes dvergr.
 */
using UnityEngine;

namespace CysaRa.Content
{
    // What a companion does, and which prefab each role and body is spawned
    // from.
    internal static class CompanionRole
    {
        /// <summary>
        /// Write stores the role's integer value under this zdo key, and Read looks it up there.
        /// </summary>
        internal const string RoleKey = "MP_CompanionRole";
        internal const string Group = "CysaRaCompanion";

        // The dvergr body's prefab for each role.
        internal const string WarriorPrefab = "MP_Companion";
        internal const string GathererPrefab = "MP_CompanionGatherer";
        internal const string BuilderPrefab = "MP_CompanionBuilder";
        internal const string GardenerPrefab = "MP_CompanionGardener";
        internal const string HealerPrefab = "MP_CompanionHealer";

        // The horn for each role.
        internal const string WarriorHorn = "MP_CompanionHorn";
        internal const string GathererHorn = "MP_GathererHorn";
        internal const string BuilderHorn = "MP_BuilderHorn";
        internal const string GardenerHorn = "MP_GardenerHorn";
        internal const string HealerHorn = "MP_HealerHorn";

        // The bodies a companion can have.
        internal const string Viking = "Viking";
        internal const string Dverger = "Dverger";
        internal const string Fuling = "Fuling";

        internal static readonly string[] Bodies = { Viking, Dverger, Fuling };

        internal static string PrefabFor(Role role)
        {
            // With no body given, the dvergr prefabs are used, so Role.Healer gives HealerPrefab.
            return PrefabFor(role, false);
        }

        internal static string PrefabFor(Role role, bool viking)
        {
            if (viking)
            {
                switch (role)
                {
                    case Role.Gatherer: return "MP_VikingGatherer";
                    case Role.Builder: return "MP_VikingBuilder";
                    case Role.Gardener: return "MP_VikingGardener";
                    case Role.Healer: return "MP_VikingHealer";
                    // Warrior, and any role not listed above, takes the plain viking prefab.
                    default: return "MP_Viking";
                }
            }
            switch (role)
            {
                case Role.Gatherer: return GathererPrefab;
                case Role.Builder: return BuilderPrefab;
                case Role.Gardener: return GardenerPrefab;
                case Role.Healer: return HealerPrefab;
                default: return WarriorPrefab;
            }
        }

        // The same, keyed by the name of the body.
        internal static string PrefabFor(Role role, string body)
        {
            // Any body name other than Viking or Fuling takes the dvergr prefabs, including
            // Dverger, null or an unknown name. For example, "Troll" with Role.Builder yields
            // BuilderPrefab.
            if (body == Viking) return PrefabFor(role, true);
            if (body != Fuling) return PrefabFor(role, false);
            switch (role)
            {
                case Role.Gatherer: return "MP_FulingGatherer";
                case Role.Builder: return "MP_FulingBuilder";
                case Role.Gardener: return "MP_FulingGardener";
                case Role.Healer: return "MP_FulingHealer";
                default: return "MP_Fuling";
            }
        }

        // Which body a creature has, read from the prefab it was spawned
        // from. Dvergr for anything that is not one of the other two.
        internal static string BodyOf(Character character)
        {
            ZNetView nview = character != null ? character.GetComponent<ZNetView>() : null;
            ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            // Without a valid zdo, or without a scene to look the prefab up in, the body cannot be
            // told, so dvergr is assumed.
            if (zdo == null || ZNetScene.instance == null) return Dverger;
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            string name = prefab != null ? prefab.name : "";
            // These prefixes match the viking and fuling names PrefabFor returns, so
            // "MP_VikingHealer" reads as Viking. The dvergr names start "MP_Companion" and match
            // neither. The comparison is ordinal, so case must match exactly.
            if (name.StartsWith("MP_Viking", System.StringComparison.Ordinal)) return Viking;
            if (name.StartsWith("MP_Fuling", System.StringComparison.Ordinal)) return Fuling;
            return Dverger;
        }

        internal static Role Read(ZNetView nview)
        {
            if (nview == null || !nview.IsValid()) return Role.Warrior;
            ZDO zdo = nview.GetZDO();
            if (zdo == null) return Role.Warrior;
            // A missing key reads as Warrior. An integer outside the listed roles also maps to
            // Warrior, so callers always get a defined role.
            switch (zdo.GetInt(RoleKey, (int)Role.Warrior))
            {
                case (int)Role.Gatherer: return Role.Gatherer;
                case (int)Role.Builder: return Role.Builder;
                case (int)Role.Gardener: return Role.Gardener;
                case (int)Role.Healer: return Role.Healer;
                default: return Role.Warrior;
            }
        }

        internal static void Write(ZNetView nview, Role role)
        {
            // Nothing is written when the view is missing or invalid, so a later Read through such
            // a view yields Warrior.
            if (nview == null || !nview.IsValid()) return;
            ZDO zdo = nview.GetZDO();
            zdo?.Set(RoleKey, (int)role);
        }
    }
}
