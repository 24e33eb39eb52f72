/*
 * Turns a clone of the game's player prefab into a companion body, then gives that body its looks.
 * Build swaps the Player component for a Humanoid, calls StripPlayerOnly to remove player-bound
 * components, and adds a MonsterAI. Dress rolls looks from the companion's name into its ZDO.
 * Remember and Recall keep one role's looks in the recruiting player's m_customData under LookKey,
 * so a later companion of that role can reuse them. DressRagdoll copies the ZDO looks onto a
 * ragdoll, and Customizations lists the hair and beard items that Dress picks from.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Builds Midgard's companion from the engine's own player body. The clone keeps
    /// the player's visuals and network parts. The Player component is replaced by a
    /// Humanoid carrying the same field values, player-only parts are taken off, and a
    /// MonsterAI copied from the Dverger prefab drives the body.
    /// </summary>
    internal static class VikingBody
    {
        private const string BasePrefab = "Player";
        private const string AiDonor = "Dverger";
        private const string LookKey = "MP_CompanionLook_";

        private static readonly HashSet<string> Women =
            new HashSet<string>(StringComparer.Ordinal) { "Sigrid", "Astrid", "Solveig", "Ingrid", "Runa", "Freydis", "Yrsa", "Dagny" };

        // The hair colours a companion can be given; beards share the hair colour.
        private static readonly Vector3[] HairColours = new[]
        {
            new Vector3(0.90f, 0.78f, 0.50f), new Vector3(0.62f, 0.32f, 0.16f), new Vector3(0.36f, 0.25f, 0.15f),
            new Vector3(0.14f, 0.11f, 0.10f), new Vector3(0.72f, 0.70f, 0.66f), new Vector3(0.50f, 0.38f, 0.24f)
        };

        /// <summary>
        /// Set the first time another mod's components are stripped, so the long notice in
        /// StripPlayerOnly is logged only once while this process runs.
        /// </summary>
        private static bool _toldOthers;

        /// <summary>
        /// Returns null on every failure path, and the log lines say the caller then falls back to
        /// a Dverger. The steps run in a fixed order: clone, copy the Player's values, destroy the
        /// Player, strip, add the AI, then set the companion's own values.
        /// </summary>
        internal static GameObject Build(string name)
        {
            GameObject go;
            try
            {
                go = PrefabManager.Instance.CreateClonedPrefab(name, BasePrefab);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not clone the player body for " + name + ": " + e.Message);
                return null;
            }
            if (go == null)
            {
                Plugin.Log.LogWarning("The 'Player' prefab was not found; " + name + " falls back to a Dverger.");
                return null;
            }

            Player player = go.GetComponent<Player>();
            if (player == null)
            {
                Plugin.Log.LogWarning("The cloned player body has no Player component; " + name + " falls back to a Dverger.");
                return null;
            }

            // Humanoid beside the Player component, carrying the Player's field values.
            Humanoid humanoid = go.AddComponent<Humanoid>();
            if (humanoid == null)
            {
                Plugin.Log.LogWarning("Could not add a Humanoid beside the Player component; " + name + " falls back to a Dverger.");
                return null;
            }
            // Must run before the Player is destroyed, because the values are read from it. The
            // walk covers Humanoid and its base types, which Player shares.
            CopyFields(typeof(Humanoid), player, humanoid);

            // Removed at once rather than at the end of the frame, so the strip scan that follows
            // no longer finds it. The true flag allows destroying a component on a prefab asset.
            UnityEngine.Object.DestroyImmediate(player, true);
            StripPlayerOnly(go);

            // The monster behaviour, with the Dverger's settings when its prefab is there.
            GameObject donor = PrefabManager.Instance.GetPrefab(AiDonor);
            MonsterAI donorAi = donor != null ? donor.GetComponent<MonsterAI>() : null;
            MonsterAI monsterAi = go.AddComponent<MonsterAI>();
            if (donorAi != null)
            {
                CopyFields(typeof(MonsterAI), donorAi, monsterAi);
            }
            // Set after the donor copy, which would otherwise overwrite these two flags with the
            // Dverger's values.
            monsterAi.m_afraidOfFire = false;
            monsterAi.m_avoidFire = false;

            VisEquipment visEquipment = go.GetComponent<VisEquipment>();
            if (visEquipment != null)
            {
                // Marks the visuals as a player's, to match the player models, hair and beard
                // items these bodies are dressed in.
                visEquipment.m_isPlayer = true;
            }

            humanoid.m_name = "Viking";
            humanoid.m_faction = Character.Faction.Players;
            humanoid.m_group = "CysaRaCompanion";
            // Emptied after the copy, so item lists carried over from the player's values hand the
            // companion no starting or random gear.
            humanoid.m_defaultItems = new GameObject[0];
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomArmor = new GameObject[0];
            humanoid.m_randomShield = new GameObject[0];
            humanoid.m_randomSets = new Humanoid.ItemSet[0];
            humanoid.m_randomItems = new Humanoid.RandomItem[0];
            CompanionCombat.PrepareFists(humanoid);
            // The companion's own mind; the bodies built here for others take it off again.
            go.AddComponent<CompanionBehaviour>();
            Plugin.Log.LogInfo("Built " + name + " from the player body (Humanoid on the Dverger's behaviour).");
            return go;
        }

        /// <summary>
        /// True only for characters whose VisEquipment has at least one model. A null character, or
        /// one without VisEquipment, gives false.
        /// </summary>
        internal static bool IsViking(Character character)
        {
            VisEquipment ve = character != null ? character.GetComponent<VisEquipment>() : null;
            return ve != null && ve.m_models != null && ve.m_models.Length > 0;
        }

        /// <summary>
        /// Removes PlayerController and Skills by type. It then checks every MonoBehaviour on the
        /// object and its children, inactive ones included, except the new Humanoid and MonsterAI.
        /// </summary>
        private static void StripPlayerOnly(GameObject go)
        {
            List<string> removed = new List<string>();
            List<string> fromOthers = new List<string>();
            // Other mods can put their own player parts on the "Player" prefab, and the
            // clone carries them too. Those holding a Player are taken off the companion.
            PlayerController controller = go.GetComponent<PlayerController>();
            if (controller != null) { UnityEngine.Object.DestroyImmediate(controller, true); removed.Add("PlayerController"); }
            Skills skills = go.GetComponent<Skills>();
            if (skills != null) { UnityEngine.Object.DestroyImmediate(skills, true); removed.Add("Skills"); }
            foreach (MonoBehaviour behaviour in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour == null || behaviour is Humanoid || behaviour is MonsterAI) { continue; }
                Type type = behaviour.GetType();
                // m_character is tried first. If a type has an m_character of another type,
                // m_player is never looked at, and the type is only removed through the other-mod
                // rule.
                FieldInfo holder = type.GetField("m_character", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) ??
                                   type.GetField("m_player", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                bool claimedPlayer = FromOtherMod(type) && HoldsPlayer(type);
                // A component is removed if its holder field is typed exactly Player, or if it
                // comes from another mod and has any Player field.
                if (!claimedPlayer && (holder == null || holder.FieldType != typeof(Player))) { continue; }
                try
                {
                    UnityEngine.Object.DestroyImmediate(behaviour, true);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Could not take " + type.Name + " off the companion body: " + e.Message);
                    // A component that could not be destroyed is left out of the removed list and
                    // the notice.
                    continue;
                }
                removed.Add(type.Name);
                if (claimedPlayer) { fromOthers.Add(type.Name + " from " + type.Assembly.GetName().Name); }
            }
            if (removed.Count > 0)
            {
                Plugin.Log.LogInfo("Took the player-only parts off the companion body: " + string.Join(", ", removed) + ".");
            }

            if (fromOthers.Count > 0 && !_toldOthers)
            {
                _toldOthers = true;
                Plugin.Log.LogInfo("Companions, villagers and Megin folk are built from the player body, and another mod had put its own player parts on it: " + string.Join(", ", fromOthers) + ". Those look after a player and find none on a companion, but some still did their work on every frame for every companion and villager in sight, which is how a character mod and CysaRa together could cost a lot of frames. They are left on you and taken off the companion bodies only.");
            }
        }

        /// <summary>
        /// Returns false for the game's assembly, this mod's assembly, and any assembly whose name
        /// starts with assembly_, Unity or Jotunn, ignoring case. For example, "assembly_utils"
        /// gives false. An assembly with a null name counts as another mod.
        /// </summary>
        private static bool FromOtherMod(Type type)
        {
            Assembly assembly = type.Assembly;
            if (assembly == typeof(Player).Assembly || assembly == typeof(VikingBody).Assembly) { return false; }
            string name = assembly.GetName().Name ?? "";
            return !name.StartsWith("assembly_", StringComparison.OrdinalIgnoreCase) &&
                   !name.StartsWith("Unity", StringComparison.OrdinalIgnoreCase) &&
                   !name.StartsWith("Jotunn", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks the fields each class declares, walking up to MonoBehaviour. Only fields whose
        /// type is exactly Player count, so a List&lt;Player&gt; or a subclass-typed field does
        /// not.
        /// </summary>
        private static bool HoldsPlayer(Type type)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.FieldType == typeof(Player)) { return true; }
                }
            }
            return false;
        }

        /// <summary>
        /// Walks from upTo through its base types and stops before MonoBehaviour. Each declared
        /// instance field is copied from one object to the other, and readonly fields are skipped.
        /// </summary>
        private static void CopyFields(Type upTo, object from, object to)
        {
            for (Type t = upTo; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsStatic || field.IsInitOnly) { continue; }
                    // Copies a value only when it is null or fits the field's type. A field that
                    // still refuses the value is skipped silently by the empty catch.
                    if (field.FieldType.IsInstanceOfType(field.GetValue(from)) || field.GetValue(from) == null)
                    {
                        try { field.SetValue(to, field.GetValue(from)); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Rolls the looks of a new companion from its name and stores them in its ZDO.
        /// </summary>
        internal static void Dress(ZDO zdo, string fullName)
        {
            if (zdo == null || string.IsNullOrEmpty(fullName)) { return; }
            // Only the first word decides the model, so "Astrid" followed by any surname counts as
            // a woman.
            string first = fullName.Split(' ')[0];
            bool woman = Women.Contains(first);
            // Seeding with the name's stable hash makes one full name always roll the same looks.
            // The draws run in a fixed order: skin, hair colour, hair item, beard chance, beard
            // item. Reordering them, or an empty hair list that skips one draw, changes which
            // looks every later draw picks.
            System.Random random = new System.Random(fullName.GetStableHashCode());

            // 0 and 1 are the game's own Viking models.
            zdo.Set(ZDOVars.s_modelIndex, woman ? 1 : 0);
            // A pale-to-fair range.
            float skin = 0.62f + (float)random.NextDouble() * 0.36f;
            // NextDouble lies in [0,1), so skin lies in [0.62,0.98). A draw of 0.5 gives 0.80, and
            // the colour becomes (0.80, 0.744, 0.688), a little warmer in green and blue.
            zdo.Set(ZDOVars.s_skinColor, new Vector3(skin, skin * 0.93f, skin * 0.86f));
            Vector3 hairColour = HairColours[random.Next(HairColours.Length)];
            zdo.Set(ZDOVars.s_hairColor, hairColour);

            List<string> hair = Customizations("Hair");
            List<string> beard = Customizations("Beard");
            if (hair.Count > 0)
            {
                // Items are stored as the stable hash of their prefab name, not the name itself.
                zdo.Set(ZDOVars.s_hairItem, hair[random.Next(hair.Count)].GetStableHashCode());
            }
            // Women get no beard, and about one man in four is shaven.
            if (!woman && beard.Count > 0 && random.Next(4) != 0)
            {
                zdo.Set(ZDOVars.s_beardItem, beard[random.Next(beard.Count)].GetStableHashCode());
            }
        }

        /// <summary>
        /// Stores one role's looks on the recruiting player, so the next companion of the
        /// same role looks the same rather than re-rolling. One memory per role.
        /// </summary>
        internal static void Remember(Player player, Character companion)
        {
            // Does nothing unless the player, the companion's valid ZDO, player custom data and a
            // model-carrying body are all present.
            ZNetView view = companion != null ? companion.GetComponent<ZNetView>() : null;
            if (player == null || view == null || !view.IsValid() || view.GetZDO() == null || !IsViking(companion) || player.m_customData == null)
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            Role role = CompanionRole.Read(view);
            // Pipes in the name become spaces, so the stored text always splits into exactly six
            // parts.
            string companionName = (companion.m_name ?? "").Replace("|", " ").Trim();
            // Writes "name|model|hair|beard|x,y,z|x,y,z" under LookKey plus the role's number, for
            // example MP_CompanionLook_2. Any earlier memory for that role is replaced.
            player.m_customData[LookKey + ((int)role).ToString()] = string.Join("|",
                companionName,
                zdo.GetInt(ZDOVars.s_modelIndex, 0).ToString(CultureInfo.InvariantCulture),
                zdo.GetInt(ZDOVars.s_hairItem, 0).ToString(CultureInfo.InvariantCulture),
                zdo.GetInt(ZDOVars.s_beardItem, 0).ToString(CultureInfo.InvariantCulture),
                Write(zdo.GetVec3(ZDOVars.s_skinColor, Vector3.one)),
                Write(zdo.GetVec3(ZDOVars.s_hairColor, Vector3.one)));
        }

        internal static bool HasMemory(Player player, Role role)
        {
            // Checks only that the key exists. An entry that Memory rejects still makes this true,
            // while Recall returns false for it.
            return player != null && player.m_customData != null && player.m_customData.ContainsKey(LookKey + ((int)role).ToString());
        }

        // Name, model, hair, beard, skin, hair colour.
        private static string[] Memory(Player player, Role role)
        {
            string data;
            if (player == null || player.m_customData == null || !player.m_customData.TryGetValue(LookKey + ((int)role).ToString(), out data) || string.IsNullOrEmpty(data))
            {
                return null;
            }
            string[] parts = data.Split('|');
            // An entry with any count other than six parts, or with an empty name, is treated as
            // no memory and gives null.
            return parts.Length == 6 && parts[0].Length > 0 ? parts : null;
        }

        /// <summary>The name last given to a role's companion.</summary>
        internal static string RecallName(Player player, Role role)
        {
            string[] memory = Memory(player, role);
            return memory != null ? memory[0] : null;
        }

        /// <summary>Applies one role's remembered looks to a fresh companion; returns false when it
        /// has none, and the caller then rolls new ones. The name is the caller's concern.</summary>
        internal static bool Recall(Player player, Role role, ZDO zdo)
        {
            string[] memory = Memory(player, role);
            // Every value is parsed before anything is written, so bad or partial data returns
            // false and leaves the ZDO untouched.
            if (memory == null || zdo == null ||
                !int.TryParse(memory[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int model) ||
                !int.TryParse(memory[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int hair) ||
                !int.TryParse(memory[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int beard) ||
                !Read(memory[4], out Vector3 skin) || !Read(memory[5], out Vector3 hairColour))
            {
                return false;
            }
            // The model index is forced into 0..1, the two Viking models. A stored 3 becomes 1.
            zdo.Set(ZDOVars.s_modelIndex, Mathf.Clamp(model, 0, 1));
            zdo.Set(ZDOVars.s_hairItem, hair);
            zdo.Set(ZDOVars.s_beardItem, beard);
            zdo.Set(ZDOVars.s_skinColor, skin);
            zdo.Set(ZDOVars.s_hairColor, hairColour);
            return true;
        }

        private static string Write(Vector3 v)
        {
            // Keeps at most three decimals, so 0.7440001 is written as "0.744". The invariant
            // culture keeps the decimal separator from being a comma, which would break the split
            // on ',' in Read.
            return v.x.ToString("0.###", CultureInfo.InvariantCulture) + "," +
                   v.y.ToString("0.###", CultureInfo.InvariantCulture) + "," +
                   v.z.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static bool Read(string text, out Vector3 value)
        {
            // Defaults to white so that a failed parse still leaves a usable colour. A null text
            // becomes an empty string, splits into one part, and returns false.
            value = Vector3.one;
            string[] parts = (text ?? "").Split(',');
            if (parts.Length != 3 ||
                !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) ||
                !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
            {
                return false;
            }
            value = new Vector3(x, y, z);
            return true;
        }

        /// <summary>
        /// Gives a companion's ragdoll the looks the companion had. Only the ragdoll's
        /// owner applies them.
        /// </summary>
        internal static void DressRagdoll(Character companion, Ragdoll ragdoll)
        {
            ZNetView view = companion != null ? companion.GetComponent<ZNetView>() : null;
            VisEquipment visuals = ragdoll != null ? ragdoll.GetComponent<VisEquipment>() : null;
            ZNetView netview = ragdoll != null ? ragdoll.GetComponent<ZNetView>() : null;
            // Returns without change unless both network views are valid and this peer owns the
            // ragdoll, so one peer sets the looks rather than every client.
            if (view == null || !view.IsValid() || view.GetZDO() == null || visuals == null || netview == null || !netview.IsValid() || !netview.IsOwner())
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            // Values missing from the ZDO fall back to model 0, white colours and item hash 0.
            visuals.SetModel(zdo.GetInt(ZDOVars.s_modelIndex, 0));
            visuals.SetSkinColor(zdo.GetVec3(ZDOVars.s_skinColor, Vector3.one));
            visuals.SetHairColor(zdo.GetVec3(ZDOVars.s_hairColor, Vector3.one));
            visuals.SetHairItem(zdo.GetInt(ZDOVars.s_hairItem, 0));
            visuals.SetBeardItem(zdo.GetInt(ZDOVars.s_beardItem, 0));
        }

        /// <summary>
        /// Every customisation of one kind in the game's item database. These are read
        /// out of ObjectDB rather than copied, so hairstyles added by any mod are
        /// available straight away.
        /// </summary>
        internal static List<string> Customizations(string prefix)
        {
            List<string> names = new List<string>();
            ObjectDB db = ObjectDB.instance;
            // Returns an empty list before ObjectDB is loaded, and Dress then gives no hair or
            // beard item.
            if (db == null || db.m_items == null)
            {
                return names;
            }
            foreach (GameObject prefab in db.m_items)
            {
                // The prefix match is ordinal and case-sensitive, and the prefab must also be a
                // Customization item. So "Hair" finds prefabs such as HairNN but not "hair…".
                if (prefab == null || !prefab.name.StartsWith(prefix, StringComparison.Ordinal))
                {
                    continue;
                }
                ItemDrop drop = prefab.GetComponent<ItemDrop>();
                if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null &&
                    drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Customization)
                {
                    names.Add(prefab.name);
                }
            }
            // Sorting makes the seeded index in Dress land on the same item whatever order
            // ObjectDB lists them in, as long as the set of items is the same.
            names.Sort(StringComparer.Ordinal);
            return names;
        }
    }
}
