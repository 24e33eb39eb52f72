using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // Tame any creature - gives big four legged and flying wild creatures a Tameable,
    // so the taming bar and the food work
    [HarmonyPatch]
    internal static class TameAny
    {
        internal static Synced<bool> Enabled;

        // A copied taming time does not follow a bigger animal, so it is stretched by health
        private const float TemplateHealth = 80f;
        // Last resort taming time and feeding time, if no template is found
        private const float FallbackTamingTime = 1800f;
        private const float FallbackFedDuration = 600f;
        private const string ArenaTicketKey = "MPL_ArenaT";
        private static bool _hooked;

        internal static bool On { get { return Enabled != null && Enabled.Value; } }

        internal static void Hook()
        {
            if (_hooked) { return; }
            _hooked = true;
            ConfigSync.Changed += Sync;
        }
        // Runs after the other postfixes on the scene
        [HarmonyPriority(Priority.Last)]
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        [HarmonyPostfix]
        private static void SceneReady()
        {
            Hook();
            // Food lists hold ItemDrop objects from the scene that was loaded before, so the cache
            // is dropped before this scene's pass.
            Fallbacks.Clear();
            Sync();
        }
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        [HarmonyPostfix]
        private static void GameStarted()
        {
            Sync();
        }
        // Fits the creatures when the option is on and takes them back when it is off
        internal static void Sync()
        {
            // Config changes can arrive from the main menu before any scene exists. Nothing is
            // done then, and Awake runs Sync again later.
            if (ZNetScene.instance == null) { return; }
            try
            {
                // Either direction happens here, so a switch never waits for the next world load
                if (On)
                {
                    AddAll(ZNetScene.instance);
                    FitLoaded();
                }
                else if (Touched.Count > 0)
                {
                    RemoveAll();
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Tame any creature could not finish going through the creatures: " + e.Message);
            }
        }
        // Every creature prefab, whichever list keeps it
        private static IEnumerable<GameObject> Prefabs(ZNetScene scene)
        {
            HashSet<GameObject> seen = new HashSet<GameObject>();
            if (scene.m_prefabs != null)
            {
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    if (prefab != null && seen.Add(prefab)) { yield return prefab; }
                }
            }
            Dictionary<int, GameObject> named = NamedPrefabs != null ? NamedPrefabs(scene) : null;
            if (named == null) { yield break; }
            // The dictionary values are copied into a list before the caller's work, so the
            // enumeration does not depend on the scene's collection staying unchanged during the
            // pass.
            foreach (GameObject prefab in new List<GameObject>(named.Values))
            {
                if (prefab != null && seen.Add(prefab)) { yield return prefab; }
            }
        }
        private static void AddAll(ZNetScene scene)
        {
            float health;
            Tameable template = Template(scene, out health);
            int food = 0;
            List<string> made = new List<string>();
            foreach (GameObject prefab in Prefabs(scene))
            {
                // Each prefab is judged once per session. A creature already in Touched or Skipped
                // is not judged again, even when the setting flips back on.
                if (Touched.ContainsKey(prefab.name) || Skipped.Contains(prefab.name)) { continue; }
                Added record = AddOne(prefab, template, health);
                if (record == null) { continue; }
                if (record.FoodChanged) { food++; }
                if (record.Tameable != null) { made.Add(prefab.name); }
            }
            if (made.Count > 0 || food > 0)
            {
                made.Sort(StringComparer.Ordinal);
                Plugin.Log.LogInfo("Tame any creature is on: it made " + made.Count + " more creatures tameable and gave " + food
                    + " a food list. Big four legged beasts and flyers it lets you tame, beside the animals the game tames: "
                    + (made.Count > 0 ? string.Join(", ", made) : "none") + ".");
            }
        }
        // Returns the record when this prefab now has the taming bar or a food list, or null when it was left alone
        private static Added AddOne(GameObject prefab, Tameable template, float templateHealth)
        {
            Character character;
            MonsterAI ai;
            if (Judge(prefab, out character, out ai) != Refusal.None) { Skipped.Add(prefab.name); return null; }
            Tameable tameable = prefab.GetComponent<Tameable>();
            Added record = new Added { Prefab = prefab, Ai = ai, OldFood = ai.m_consumeItems };
            // An animal built without a food list gets one by its size
            if (ai.m_consumeItems == null || ai.m_consumeItems.Count == 0)
            {
                List<ItemDrop> food = FallbackFood(character);
                if (food.Count > 0) { ai.m_consumeItems = new List<ItemDrop>(food); record.FoodChanged = true; }
            }
            // No Tameable at all when the food list cannot be built either
            if (tameable == null)
            {
                if (ai.m_consumeItems == null || ai.m_consumeItems.Count == 0)
                {
                    // The AI's food list is put back when it is left without a Tameable, so a kind
                    // the rule gave up on does not keep food it cannot use. OldFood is the
                    // reference held before the list was replaced.
                    if (record.FoodChanged) { ai.m_consumeItems = record.OldFood; }
                    return null;
                }
                tameable = prefab.AddComponent<Tameable>();
                Fill(tameable, template, templateHealth, character);
                record.Tameable = tameable;
            }
            // A prefab that already had a Tameable and kept its own food list gets no record.
            // Skipped stops the next pass from judging it again.
            if (record.Tameable == null && !record.FoodChanged) { Skipped.Add(prefab.name); return null; }
            Touched[prefab.name] = record;
            // Only kinds that got a made Tameable are guarded. Blocked ignores every other prefab
            // hash, so Tameables the game builds itself are never held back by this rule.
            if (record.Tameable != null) { Guarded.Add(prefab.name.GetStableHashCode()); }
            return record;
        }
        // Makes every animal of a kind that is already loaded tameable the way a freshly made one is
        private static void FitLoaded()
        {
            if (Touched.Count == 0) { return; }
            int fitted = 0;
            foreach (Character character in new List<Character>(Character.GetAllCharacters()))
            {
                // Creatures that already have a Tameable are passed over, so running Sync again
                // never stacks a second component on one animal.
                if (character == null || character.IsPlayer() || character.GetComponent<Tameable>() != null) { continue; }
                Added record;
                if (!Touched.TryGetValue(Utils.GetPrefabName(character.gameObject), out record)) { continue; }
                if (record.Tameable == null) { continue; }
                if (Fit(character, record) != null) { fitted++; }
            }
            if (fitted > 0) { Plugin.Log.LogInfo("Tame any creature made " + fitted + " creatures already nearby tameable too."); }
        }
        // Gives one animal the same Tameable a freshly made one gets
        private static Tameable Fit(Character creature, Added record)
        {
            MonsterAI ai = creature.GetComponent<MonsterAI>();
            ZNetView view = creature.GetComponent<ZNetView>();
            if (ai == null || view == null || !view.IsValid() || record?.Tameable == null) { return null; }
            try
            {
                // A loaded animal without a food list takes the prefab's
                if (ai.m_consumeItems == null || ai.m_consumeItems.Count == 0)
                {
                    if (record.Ai != null && record.Ai.m_consumeItems != null)
                    {
                        // The list is copied, so later edits to one creature's list do not change
                        // the prefab's list.
                        ai.m_consumeItems = new List<ItemDrop>(record.Ai.m_consumeItems);
                    }
                }
                Tameable tameable = creature.gameObject.AddComponent<Tameable>();
                Match(tameable, record.Tameable);
                // Awake ran before the component existed, so wire the ai by hand
                if (AiTame != null) { AiTame(ai) = tameable; }
                return tameable;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Tame any creature could not make " + creature.name + " tameable where it stands: " + e.Message);
                return null;
            }
        }
        // Copies the prefab's made Tameable onto a live one
        private static void Match(Tameable tameable, Tameable source)
        {
            tameable.m_tamingTime = source.m_tamingTime;
            tameable.m_fedDuration = source.m_fedDuration;
            tameable.m_commandable = source.m_commandable;
            // A wild-born animal never starts tamed
            tameable.m_startsTamed = false;
            tameable.m_tamedEffect = Copy(source.m_tamedEffect);
            tameable.m_sootheEffect = Copy(source.m_sootheEffect);
            tameable.m_petEffect = Copy(source.m_petEffect);
            tameable.m_levelUpOwnerSkill = source.m_levelUpOwnerSkill;
            tameable.m_levelUpFactor = source.m_levelUpFactor;
            tameable.m_tamingSpeedMultiplierRange = source.m_tamingSpeedMultiplierRange;
            tameable.m_tamingBoostMultiplier = source.m_tamingBoostMultiplier;
        }
        // Decides and fits one creature where it stands - for the mounting and taming gates
        internal static Refusal Ready(Character creature, out Tameable tameable)
        {
            tameable = creature != null ? creature.GetComponent<Tameable>() : null;
            if (creature == null) { return Refusal.Kept; }
            // A creature that already carries a Tameable is never refitted here. It is only
            // checked against the blocks, and while the option is off the answer is Off rather
            // than Kept.
            if (tameable != null) { return Blocked(tameable) ? (On ? Refusal.Kept : Refusal.Off) : Refusal.None; }
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab(Utils.GetPrefabName(creature.gameObject)) : null;
            if (prefab == null) { return Refusal.Kept; }
            if (!On)
            {
                // A creature the rule would take is refused because the option is off
                Refusal off = Judge(prefab, out _, out _);
                // The option being off outranks a None verdict only. A creature the rule would
                // refuse anyway keeps its own reason.
                return off == Refusal.None ? Refusal.Off : off;
            }
            Added record;
            if (!Touched.TryGetValue(prefab.name, out record))
            {
                // Not gone through yet, so it is decided the same way the pass would
                Refusal judged = Judge(prefab, out _, out _);
                if (judged != Refusal.None) { return judged; }
                // Judge found it tameable, so a stale Skipped entry from an earlier pass must not
                // stop the next AddAll from seeing it.
                Skipped.Remove(prefab.name);
                // Same path as the pass, with the health-stretched taming time
                float health;
                Tameable template = Template(scene, out health);
                record = AddOne(prefab, template, health);
            }
            // AddOne can return null, or a record without a Tameable. Fit then returns null, and
            // the answer is Kept.
            tameable = Fit(creature, record);
            if (tameable == null) { return Refusal.Kept; }
            return Blocked(tameable) ? Refusal.Kept : Refusal.None;
        }
        // Takes the added Tameables and food lists back off
        private static void RemoveAll()
        {
            foreach (Added record in Touched.Values)
            {
                try
                {
                    if (record.Ai != null && record.FoodChanged) { record.Ai.m_consumeItems = record.OldFood; }
                    // The second argument allows destroying a component that sits on a prefab
                    // asset. Creatures already given a Tameable in the world by Fit are not in
                    // Touched and keep theirs. Blocked then stops them while the option is off.
                    if (record.Tameable != null) { UnityEngine.Object.DestroyImmediate(record.Tameable, true); }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogDebug("Tame any creature left " + (record.Prefab != null ? record.Prefab.name : "a creature")
                        + " as it was: " + e.Message);
                }
            }
            Plugin.Log.LogInfo("Tame any creature is off, so " + Touched.Count + " creatures went back to how they were.");
            // Touched is cleared but Guarded is not. Prefab hashes stay guarded, which lets
            // Blocked keep stopping taming on live creatures while the option is off.
            Touched.Clear();
        }
        // How the tame any creature rule reads one creature - None is flagged
        internal enum Refusal { None, Off, Folk, Shape, Kept, Shy }
        private static Refusal Judge(GameObject prefab, out Character character, out MonsterAI ai)
        {
            character = null;
            ai = null;
            // Only inactive prefab templates with a ZNetView are judged. An active object is a
            // live instance, not a prefab.
            if (prefab == null || prefab.activeInHierarchy || prefab.GetComponent<ZNetView>() == null) { return Refusal.Kept; }
            // This mod's own prefabs are never flagged
            foreach (string prefix in OwnPrefixes)
            {
                if (prefab.name.StartsWith(prefix, StringComparison.Ordinal)) { return Refusal.Kept; }
            }
            character = prefab.GetComponent<Character>();
            ai = prefab.GetComponent<MonsterAI>();
            if (character == null || character is Player || character.m_boss || character.m_faction == Character.Faction.Boss
                || character.m_faction == Character.Faction.Players) { return Refusal.Kept; }
            // This mod's own creatures, whichever prefab they use
            if (!string.IsNullOrEmpty(character.m_group) && character.m_group.StartsWith("CysaRa", StringComparison.Ordinal)) { return Refusal.Kept; }
            // Sea creatures are refused whatever their size or shape.
            if (prefab.name.IndexOf("Serpent", StringComparison.OrdinalIgnoreCase) >= 0
                || prefab.name.IndexOf("Leviathan", StringComparison.OrdinalIgnoreCase) >= 0) { return Refusal.Kept; }
            // Aspects, companions, creatures with a timer and growing young are not wild animals to raise
            if (prefab.name.StartsWith("Aspect_", StringComparison.Ordinal)) { return Refusal.Kept; }
            if (prefab.GetComponent<CompanionBehaviour>() != null || prefab.GetComponent<CharacterTimedDestruction>() != null
                || prefab.GetComponent<Growup>() != null) { return Refusal.Kept; }
            if (ai == null) { return Refusal.Shy; }
            if (IsFolk(prefab.name)) { return Refusal.Folk; }
            // Big enough, and either flying or on all fours
            if (!MountsBySize.BigEnough(prefab) || (!character.m_flying && !FourLegged(prefab))) { return Refusal.Shape; }
            return Refusal.None;
        }
        // Whether a creature stands on all fours - a known kind, else read once from its bones
        internal static bool FourLegged(GameObject prefab)
        {
            if (prefab == null) { return false; }
            bool remembered;
            if (Legs.TryGetValue(prefab.name, out remembered)) { return remembered; }
            bool yes = Known(prefab.name);
            if (!yes)
            {
                try { yes = Stands(prefab); }
                catch (Exception e) { Plugin.Log.LogDebug("Tame any creature could not read the legs of " + prefab.name + ": " + e.Message); }
            }
            // Read once
            Legs[prefab.name] = yes;
            return yes;
        }
        // A known four legged kind, or a variant of one - a name with a suffix after an underscore
        private static bool Known(string name)
        {
            foreach (string beast in Quadrupeds)
            {
                if (name.Equals(beast, StringComparison.Ordinal) || name.StartsWith(beast + "_", StringComparison.Ordinal)) { return true; }
            }
            return false;
        }
        // Counts the limb end bones near the ground, measured against the creature's hitbox
        private static bool Stands(GameObject prefab)
        {
            Transform root = prefab.transform;
            CapsuleCollider hitbox = prefab.GetComponent<CapsuleCollider>();
            float height = 1f;
            // direction 1 is the Y axis, an upright capsule whose height counts. Otherwise the
            // capsule lies sideways and only its diameter gives the height. Example: radius 0.5
            // and height 3 upright gives 3, so reach is 0.6.
            if (hitbox != null) { height = hitbox.direction == 1 ? Mathf.Max(hitbox.height, hitbox.radius * 2f) : hitbox.radius * 2f; }
            // The reach never goes below 0.25, so small creatures still have their feet counted as
            // near the ground.
            float reach = Mathf.Max(0.25f, height * 0.2f);
            bool walks = false;
            bool walksArms = false;
            bool claws = false;
            int standing = 0;
            foreach (Transform bone in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (bone == root) { continue; }
                string name = bone.name.ToLowerInvariant();
                walks |= name.Contains("upleg");
                walksArms |= name.Contains("forearm");
                claws |= name.Contains("horselink");
                // Only the topmost low limb-end bone in a chain counts. A foot with a toe below it
                // counts as one limb, not two.
                if (Ground(bone, root, reach) && !GroundAbove(bone, root, reach)) { standing++; }
            }
            // Upper legs and forearms without horse-like legs is a two legged body
            if (walks && walksArms && !claws) { return false; }
            // Four or more grounded limb ends mean the creature stands on all fours. A flyer is
            // let through by m_flying in Judge instead.
            return standing >= 4;
        }
        // Whether a parent bone already counts as the limb end, so a nested one is not counted twice
        private static bool GroundAbove(Transform bone, Transform root, float reach)
        {
            for (Transform step = bone.parent; step != null && step != root; step = step.parent)
            {
                if (Ground(step, root, reach)) { return true; }
            }
            return false;
        }
        // A limb end bone that sits low against the root
        private static bool Ground(Transform bone, Transform root, float reach)
        {
            string name = bone.name.ToLowerInvariant();
            bool limb = false;
            foreach (string end in LimbEnds)
            {
                if (name.Contains(end)) { limb = true; break; }
            }
            // End copies, attach points and finger bones are not the limb end
            if (!limb) { return false; }
            foreach (string extra in NotLimbEnds)
            {
                if (name.Contains(extra)) { return false; }
            }
            // The height is measured in the root's local space, so a prefab placed or rotated
            // anywhere reads the same.
            return root.InverseTransformPoint(bone.position).y <= reach;
        }
        // Kinds the rule leaves alone
        private static bool IsFolk(string name)
        {
            foreach (string beast in Folk)
            {
                // The match is a prefix ignoring case, so every variant named after a folk kind is
                // refused as well.
                if (name.StartsWith(beast, StringComparison.OrdinalIgnoreCase)) { return true; }
            }
            return false;
        }
        // The first template animal with a Tameable, and its health
        private static Tameable Template(ZNetScene scene, out float health)
        {
            health = TemplateHealth;
            foreach (string name in Templates)
            {
                GameObject prefab = scene.GetPrefab(name);
                Tameable tameable = prefab != null ? prefab.GetComponent<Tameable>() : null;
                if (tameable == null) { continue; }
                Character character = prefab.GetComponent<Character>();
                // Health stays at 80 when the template has no usable health, so Fill never divides
                // by a template value of zero.
                if (character != null && character.m_health > 0f) { health = character.m_health; }
                return tameable;
            }
            return null;
        }
        private static EffectList Copy(EffectList source)
        {
            EffectList copy = new EffectList();
            if (source != null && source.m_effectPrefabs != null)
            {
                // A shallow array clone: the new array is separate, but the EffectData entries in
                // it are shared with the template.
                copy.m_effectPrefabs = (EffectList.EffectData[])source.m_effectPrefabs.Clone();
            }
            return copy;
        }
        // Sets up a made Tameable from the template, with the taming time stretched by the creature's health
        private static void Fill(Tameable tameable, Tameable template, float templateHealth, Character character)
        {
            float tamingTime = template != null ? template.m_tamingTime : FallbackTamingTime;
            float health = character != null && character.m_health > 0f ? character.m_health : templateHealth;
            // Worked numbers: with a template of 80 health and a 1800 taming time, a creature of
            // 240 health gets 1800 * 3 = 5400. One of 20 health is held at the 0.5 floor and gets
            // 900. One of 1000 health is capped at 4 and gets 7200. The Max(1, ...) keeps the
            // division finite when the template health is zero.
            tameable.m_tamingTime = Mathf.Round(tamingTime * Mathf.Clamp(health / Mathf.Max(1f, templateHealth), 0.5f, 4f));
            tameable.m_fedDuration = template != null ? template.m_fedDuration : FallbackFedDuration;
            tameable.m_commandable = false;
            tameable.m_startsTamed = false;
            if (template != null)
            {
                tameable.m_tamedEffect = Copy(template.m_tamedEffect);
                tameable.m_sootheEffect = Copy(template.m_sootheEffect);
                tameable.m_petEffect = Copy(template.m_petEffect);
                tameable.m_levelUpOwnerSkill = template.m_levelUpOwnerSkill;
                tameable.m_levelUpFactor = template.m_levelUpFactor;
                tameable.m_tamingSpeedMultiplierRange = template.m_tamingSpeedMultiplierRange;
                tameable.m_tamingBoostMultiplier = template.m_tamingBoostMultiplier;
            }
        }
        // Size tier by health
        private static int Tier(Character character)
        {
            float health = character != null ? character.m_health : 0f;
            if (health >= 1000f) { return 3; }
            if (health >= 400f) { return 2; }
            if (health >= 100f) { return 1; }
            return 0;
        }
        // Food for a creature without a food list - every tier up to its own
        internal static List<ItemDrop> FallbackFood(Character character)
        {
            int tier = Tier(character);
            List<ItemDrop> cached;
            // Only lists that are not empty are cached. If ObjectDB was not ready, a later call
            // tries the item lookups again.
            if (Fallbacks.TryGetValue(tier, out cached)) { return cached; }
            List<ItemDrop> food = new List<ItemDrop>();
            string[][] tiers = { SmallFood, MiddleFood, BigFood, HugeFood };
            // Tiers add up. A tier 2 creature of 400 to 999 health gets the small, middle and big
            // lists, with no item twice.
            for (int i = 0; i <= tier; i++)
            {
                foreach (string name in tiers[i])
                {
                    ItemDrop item = Item(name);
                    if (item != null && !food.Contains(item)) { food.Add(item); }
                }
            }
            if (food.Count > 0) { Fallbacks[tier] = food; }
            return food;
        }
        private static ItemDrop Item(string name)
        {
            // ObjectDB is searched first. The scene is the fallback for items registered only
            // there.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (prefab == null && ZNetScene.instance != null) { prefab = ZNetScene.instance.GetPrefab(name); }
            ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null) { return null; }
            return item;
        }
        // Animals the game builds as tameable, used as what a made one matches
        private static readonly string[] Templates = { "Wolf", "Boar" };
        // Last resort food for an animal whose build list is empty, counted out by how big it is
        private static readonly string[] SmallFood = { "RawMeat", "DeerMeat", "NeckTail", "FishRaw", "Raspberry", "Blueberries", "Mushroom", "Carrot" };
        private static readonly string[] MiddleFood = { "WolfMeat", "SerpentMeat", "Turnip", "Onion", "MushroomYellow" };
        private static readonly string[] BigFood = { "LoxMeat", "ChickenMeat", "HareMeat", "Barley", "Cloudberry", "BugMeat" };
        private static readonly string[] HugeFood = { "AsksvinMeat", "VoltureMeat", "BoneMawSerpentMeat", "Vineberry" };
        // This mod's own prefabs
        private static readonly string[] OwnPrefixes = { "MP_", "MPL_" };
        // Kinds the rule leaves alone
        private static readonly string[] Folk = { "Troll", "Greydwarf", "Greyling", "Draugr", "Goblin", "Skeleton", "Dverger", "Ghost", "Wraith", "Charred",
            "Fenring", "Ulv", "Cultist", "BogWitch", "Morgen", "Fader", "Abomination", "Gjall", "Tick", "Surtling", "Blob", "Leech", "Hare", "Deer", "Chicken" };
        // Kinds known to stand on all fours
        private static readonly string[] Quadrupeds = { "Wolf", "Boar", "Lox", "Asksvin", "Bjorn", "Unbjorn", "Moose", "SeekerBrute", "Writhan" };
        // End name words of a limb bone, and parts of names that are on the limb but not its end
        private static readonly string[] LimbEnds = { "foot", "hand", "hoof", "paw", "toe", "finger0" };
        private static readonly string[] NotLimbEnds = { "_end", "attach", "thumb", "index", "middle", "ring", "pinky" };
        private static readonly Dictionary<string, bool> Legs = new Dictionary<string, bool>(StringComparer.Ordinal);
        private static readonly AccessTools.FieldRef<BaseAI, Tameable> AiTame = SafeAccess.FieldRef<BaseAI, Tameable>("m_tamable");
        // This mod's faction and arena marks on a creature
        private static readonly int SideHash = "MP_FactionSide".GetStableHashCode();
        private static readonly int FighterHash = "MP_FactionFighter".GetStableHashCode();
        private static readonly int ArenaHash = "MPL_ArenaT".GetStableHashCode();
        // What the pass did to each animal, so the setting can be taken back
        private static readonly Dictionary<string, Added> Touched = new Dictionary<string, Added>();
        // Animals the rule does not reach, so the pass does not judge them again
        private static readonly HashSet<string> Skipped = new HashSet<string>();
        // Prefab hashes of the kinds the pass gave a Tameable
        private static readonly HashSet<int> Guarded = new HashSet<int>();
        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> AiView = SafeAccess.FieldRef<BaseAI, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Tameable, ZNetView> TameView = SafeAccess.FieldRef<Tameable, ZNetView>("m_nview");
        // Food per size tier, built once
        private static readonly Dictionary<int, List<ItemDrop>> Fallbacks = new Dictionary<int, List<ItemDrop>>();
        // Named prefabs the scene keeps beside its plain list
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedPrefabs = SafeAccess.FieldRef<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");

        private sealed class Added
        {
            internal GameObject Prefab;
            internal Tameable Tameable;
            internal MonsterAI Ai;
            internal List<ItemDrop> OldFood;
            internal bool FoodChanged;
        }

        // Whether a creature is kept out of taming - blocked, bosses, players, this mod's creatures, companions and marked ones
        internal static bool Excluded(Tameable tameable)
        {
            if (tameable == null || Blocked(tameable)) { return true; }
            Character character = tameable.GetComponent<Character>();
            if (character == null || character is Player || character.IsBoss() || character.m_boss || character.m_faction == Character.Faction.Boss
                || character.m_faction == Character.Faction.Players) { return true; }
            if (!string.IsNullOrEmpty(character.m_group) && character.m_group.StartsWith("CysaRa", StringComparison.Ordinal)) { return true; }
            if (tameable.GetComponent<CompanionBehaviour>() != null || CompanionFight.IsCompanion(character)) { return true; }
            ZNetView view = TameView != null ? TameView(tameable) : tameable.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // A nonzero faction, fighter or arena mark in the ZDO keeps the creature out, even
            // when its kind was never guarded.
            return zdo != null && (zdo.GetInt(SideHash, 0) != 0 || zdo.GetInt(FighterHash, 0) != 0 || zdo.GetLong(ArenaHash, 0L) != 0L);
        }
        // A blocked creature that is not tamed yet
        private static bool BlockedWild(Tameable tameable)
        {
            if (!Blocked(tameable)) { return false; }
            Character character = tameable.GetComponent<Character>();
            // Already tamed creatures keep petting and hover text even while blocked. Only the
            // wild ones lose them.
            return character == null || !character.IsTamed();
        }

        // The taming bar, the petting and the hover, stopped on a blocked creature
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.TamingUpdate))]
        [HarmonyPrefix]
        private static bool HoldTaming(Tameable __instance)
        {
            // Skipping TamingUpdate freezes taming progress. The blocked state is worked out again
            // every update, so turning the option back on resumes it.
            return !Blocked(__instance);
        }
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
        [HarmonyPrefix]
        private static bool HoldPetting(Tameable __instance, ref bool __result)
        {
            if (!BlockedWild(__instance)) { return true; }
            __result = false;
            return false;
        }
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        [HarmonyPrefix]
        private static bool HoldHover(Tameable __instance, ref string __result)
        {
            if (!BlockedWild(__instance)) { return true; }
            __result = string.Empty;
            return false;
        }

        // A kind the pass made tameable is blocked while the option is off, and when it is a boss or carries a mark
        private static bool Blocked(ZNetView view, Character character)
        {
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null || !Guarded.Contains(zdo.GetPrefab())) { return false; }
            if (!On) { return true; }
            if (character != null)
            {
                if (character.IsBoss() || character.m_faction == Character.Faction.Boss) { return true; }
            }
            return zdo.GetInt(SideHash, 0) != 0 || zdo.GetInt(FighterHash, 0) != 0 || zdo.GetLong(ArenaHash, 0L) != 0L;
        }
        internal static bool Blocked(Tameable tameable)
        {
            if (Guarded.Count == 0 || tameable == null) { return false; }
            return Blocked(TameView != null ? TameView(tameable) : tameable.GetComponent<ZNetView>(), tameable.GetComponent<Character>());
        }
        // A blocked wild creature does not eat
        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateConsumeItem))]
        [HarmonyPrefix]
        private static bool HoldEating(MonsterAI __instance, ref bool __result)
        {
            if (Guarded.Count == 0 || __instance == null
                || !Blocked(AiView != null ? AiView(__instance) : __instance.GetComponent<ZNetView>(), null)) { return true; }
            Character character = __instance.GetComponent<Character>();
            // A tamed creature keeps eating when blocked, so its fed timer still runs.
            if (character != null && character.IsTamed()) { return true; }
            __result = false;
            return false;
        }
    }
}
