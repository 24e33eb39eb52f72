using System.Collections.Generic;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // The drowned king: a boss cloned from Abomination, wearing his own body from
    // his bundle, with his own name, health, damage, size, weapons, loot and powers.
    // Opt-in only.
    internal static class Vordr
    {
        internal const string PrefabName = "MP_Vordr";
        // The loaded body, named so a copy that woke up before it was attached can
        // be found and dressed.
        internal const string BodyName = "VordrBody";
        private const string BundleName = "cysara_vordr.bundle";
        private const string BundleAsset = "MP_Vordr";
        private const string BaseCreature = "Abomination";
        // His own switch; the shared boss switch turns him on as well.
        internal static Synced<bool> Enabled;
        internal static Synced<float> Health;
        internal static Synced<float> Damage;
        internal static Synced<float> Size;
        private static bool _made;
        internal const string WeakTo = "Fire";
        // How far from the altar he rises.
        internal const float RiseFrom = 8f;
        // The damage of the hardest stock weapon he carries, so every copy is
        // scaled against the same number.
        private static float _hardest;

        internal static bool On
        {
            get { return Enabled != null && (Enabled.Value || Bosses.Everyone); }
        }

        private static float Hp
        {
            get { return Health != null ? Mathf.Clamp(Health.Value, 10f, 100000f) : 8000f; }
        }

        private static float Hit
        {
            get { return Damage != null ? Mathf.Clamp(Damage.Value, 1f, 2000f) : 135f; }
        }

        private static float Scale
        {
            // Floored so a typo cannot make him a point.
            get { return Size != null ? Mathf.Clamp(Size.Value, 0.2f, 4f) : 1f; }
        }

        // His own scale, for the code outside this class.
        internal static float BodyScale
        {
            get { return Scale; }
        }

        internal static string BundleFile
        {
            get { return BundleName; }
        }

        internal static GameObject Model()
        {
            return Bundles.Prefab(BundleName, BundleAsset);
        }

        // Builds the boss once: the Abomination clone, his body, his numbers, his
        // weapons, his loot and his powers.
        internal static void Register()
        {
            if (_made || Enabled == null) return;

            // Before the bundle is drawn, so the journal shows what the body cost.
            MemoryReport.Snap before = MemoryReport.Take();

            // Without a body for this process the registration still runs in full,
            // and the body is put on once its bundle is ready.
            bool proxyBody = LegendArt.Mode(true) == LegendArt.Later;
            GameObject dressed = proxyBody ? null : Model();
            if (proxyBody ? !Bundles.Holds(BundleName, BundleAsset) : dressed == null)
            {
                Plugin.Log.LogWarning("Vordr has no model in this build, so the boss is unavailable. Everything else is unaffected.");
                return;
            }
            MemoryReport.Inside("vordr model", before);

            before = MemoryReport.Take();
            GameObject made = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseCreature);
            if (made == null)
            {
                Plugin.Log.LogWarning("Could not clone Abomination, so Vordr is unavailable. Everything else is unaffected.");
                return;
            }
            MemoryReport.Inside("vordr abomination copy", before);
            before = MemoryReport.Take();

            int hidden = Hide(made);
            if (dressed != null) Wear(made, dressed);

            // Uniform, on top of everything the clone inherited.
            made.transform.localScale = Vector3.one * Scale;

            var character = made.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = Loc.Token("vordr_name");
                character.m_health = Hp;
                character.m_faction = Character.Faction.Boss;
                character.m_boss = true;
                BossScaling.Follow(character, "gd_king", 2);
                BossFooting.Hold(made, "gd_king", 100f);
            }
            MemoryReport.Inside("vordr body", before);
            before = MemoryReport.Take();

            Tune(made);
            MemoryReport.Inside("vordr swings", before);
            before = MemoryReport.Take();

            // The reward first, so the loot below can name it.
            VordrPrize.Register();
            Loot(made);

            MemoryReport.Inside("vordr prize and loot", before);
            before = MemoryReport.Take();

            VordrPowers.RegisterKin();
            MemoryReport.Inside("vordr kin", before);

            BossOrigin.Add(made);

            if (made.GetComponent<VordrLife>() == null) made.AddComponent<VordrLife>();

            if (made.GetComponent<VordrPowers>() == null) made.AddComponent<VordrPowers>();

            BossWeakness.Apply(made, WeakTo, "None", "Vordr");

            var cm = new CustomCreature(made, false, new CreatureConfig
            {
                Faction = Character.Faction.Boss
            });
            if (!CreatureManager.Instance.AddCreature(cm))
            {
                Plugin.Log.LogWarning("Vordr could not be added as a creature. Everything else is unaffected.");
                return;
            }

            // Without a body now, he is dressed once the bundle is ready.
            if (dressed == null) LegendArt.Wait(made, () => Clothe(made), null);

            _made = true;

            Plugin.Log.LogInfo(
                "Vordr is ready: built on Abomination, " + hidden +
                " of its own renderers hidden, " + Mathf.RoundToInt(Hp) +
                " health, " + Mathf.RoundToInt(Hit) + " damage a blow, standing at " +
                Scale.ToString("0.00") + " of an abomination's frame" +
                (dressed == null ? ", his body waiting in its bundle until he is first needed." : "."));
        }

        // His body in place of what the clone was dressed in, parented to the clone.
        private static void Wear(GameObject made, GameObject dressed)
        {
            var body = Object.Instantiate(dressed, made.transform);
            body.name = BodyName;
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            body.transform.localScale = Vector3.one;
        }

        // Called once the bundle is ready. A no-op once Wear has run.
        private static string Clothe(GameObject made)
        {
            if (made == null || made.transform.Find(BodyName) != null) return "";
            GameObject dressed = Model();
            if (dressed == null) return ", but his model could not be loaded";
            Wear(made, dressed);
            Bundles.Release(BundleName);
            return "";
        }

        // The body on a live copy, put on it now if he woke before it was loaded.
        // Taken from his prefab's own body where there is one, else from the bundle.
        internal static Transform Dress(GameObject live)
        {
            if (live == null) return null;
            Transform mine = live.transform.Find(BodyName);
            if (mine != null) return mine;
            GameObject made = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
            if (made != null) LegendArt.Ready(made);
            Transform own = made != null ? made.transform.Find(BodyName) : null;
            GameObject model = own != null ? own.gameObject : Model();
            if (model == null) return null;
            GameObject body = Object.Instantiate(model, live.transform);
            body.name = BodyName;
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            body.transform.localScale = Vector3.one;
            Plugin.Log.LogInfo("Vordr stood up before his body was on, so he put it on where he stands.");
            return body.transform;
        }

        // Every renderer the clone carries is switched off, except those of his
        // own. Returns how many were hidden.
        private static int Hide(GameObject made)
        {
            int count = 0;
            foreach (Renderer r in made.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                string n = r.gameObject.name;
                if (n.StartsWith("Vordr", System.StringComparison.OrdinalIgnoreCase)) continue;
                r.forceRenderingOff = true;
                count++;
            }
            return count;
        }

        // His weapons become his own copies, scaled to his damage, and his brain
        // gets a boss's ranges and resolve.
        private static void Tune(GameObject made)
        {
            var human = made.GetComponent<Humanoid>();
            if (human != null)
            {
                _hardest = Hardest(human);
                var owned = new Dictionary<GameObject, GameObject>();
                human.m_defaultItems = Copies(human.m_defaultItems, owned);
                human.m_randomWeapon = Copies(human.m_randomWeapon, owned);
                // Random sets are copied too, so a shared asset cannot be changed
                // underneath the stock creature.
                if (human.m_randomSets != null)
                {
                    var renamed = new Humanoid.ItemSet[human.m_randomSets.Length];
                    for (int i = 0; i < renamed.Length; i++)
                    {
                        var set = human.m_randomSets[i];
                        if (set == null) continue;
                        renamed[i] = new Humanoid.ItemSet
                        {
                            m_name = set.m_name,
                            m_items = Copies(set.m_items, owned)
                        };
                    }
                    human.m_randomSets = renamed;
                }
            }

            // Taken up to a boss's distance, so he notices a player in time.
            var ai = made.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_alertRange = Mathf.Max(ai.m_alertRange, 40f);
                ai.m_viewRange = Mathf.Max(ai.m_viewRange, 50f);
                ai.m_maxChaseDistance = 0f;
                ai.m_attackPlayerObjects = true;
                // A boss does not flee.
                ai.m_fleeIfHurtWhenTargetCantBeReached = false;
                ai.m_fleeIfLowHealth = 0f;
                ai.m_wakeUpDelayMin = 1f;
                ai.m_wakeUpDelayMax = 2.5f;
            }
        }

        // The highest total among the stock weapons he carries, the number every
        // scaled hit is measured against.
        private static float Hardest(Humanoid human)
        {
            float best = 0f;
            GameObject[][] groups = { human.m_defaultItems, human.m_randomWeapon };
            foreach (GameObject[] group in groups)
            {
                if (group == null) continue;
                foreach (GameObject item in group)
                {
                    var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                    best = Mathf.Max(best, Total(drop.m_itemData.m_shared.m_damages));
                }
            }
            return best;
        }

        private static float Total(HitData.DamageTypes d)
        {
            return d.GetTotalBlockableDamage() > 0 ? d.GetTotalBlockableDamage() : d.GetTotalDamage();
        }

        // His own leavings where he falls: a fixed list, the hearth lantern and his
        // trophy. A name the game does not have costs that one prize, not the boss.
        private static void Loot(GameObject made)
        {
            var drop = made.GetComponent<CharacterDrop>();
            if (drop == null) drop = made.AddComponent<CharacterDrop>();
            var table = new List<CharacterDrop.Drop>();
            var names = new List<string>(Drops);
            var counts = new List<int>(DropCounts);
            names.Add("MP_HearthLantern"); counts.Add(1);
            names.Add("MP_VordrTrophy"); counts.Add(1);
            for (int i = 0; i < names.Count; i++)
            {
                GameObject source = PrefabManager.Instance.GetPrefab(names[i]);
                if (source == null)
                {
                    Plugin.Log.LogWarning("Vordr was to leave " + names[i] + " where he falls and the game has none, so that one is left out. Everything else is unaffected.");
                    continue;
                }
                int amount = counts[i];
                table.Add(new CharacterDrop.Drop
                {
                    m_prefab = source,
                    m_amountMin = amount,
                    m_amountMax = amount,
                    m_chance = 1f,
                    m_onePerPlayer = false,
                    m_levelMultiplier = false
                });
            }
            drop.m_drops = table;
            Plugin.Detail("Vordr leaves " + table.Count + " kinds of reward where he falls.");
        }

        // One copy per base prefab, shared across all his pools.
        private static GameObject[] Copies(GameObject[] was, Dictionary<GameObject, GameObject> mine)
        {
            if (was == null) return null;
            var result = new GameObject[was.Length];
            for (int i = 0; i < result.Length; i++)
            {
                GameObject source = was[i];
                if (source == null) continue;
                if (!mine.TryGetValue(source, out var owned))
                {
                    owned = Mine(source);
                    mine[source] = owned;
                }
                result[i] = owned;
            }
            return result;
        }

        // A named copy of one of his weapons, registered as its own item and scaled
        // to his damage. The stock prefab is returned when no copy can be made.
        private static GameObject Mine(GameObject source)
        {
            string name = PrefabName + "_" + source.name;
            GameObject copy = PrefabManager.Instance.GetPrefab(name);
            if (copy == null)
            {
                copy = PrefabManager.Instance.CreateClonedPrefab(name, source);
                if (copy != null && copy.GetComponent<ItemDrop>() != null)
                {
                    var mine = new CustomItem(copy, false);
                    if (!ItemManager.Instance.AddItem(mine))
                        Plugin.Log.LogWarning("Vordr's own " + source.name + " could not be added to the game's item list, so the game will not find a prefab for it when he draws it. He still fights with it. Everything else is unaffected.");
                }
            }
            if (copy == null)
            {
                Plugin.Log.LogWarning("Vordr could not copy " + source.name + ", so he fights with the abomination's own and its damage is left alone rather than changing every abomination in the world.");
                return source;
            }

            var drop = copy.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                return copy;

            // The copy drops as itself.
            drop.m_itemData.m_dropPrefab = copy;

            // Data still shared with the stock weapon gets its own copy first.
            var item = source.GetComponent<ItemDrop>();
            if (item != null && item.m_itemData != null &&
                ReferenceEquals(item.m_itemData.m_shared, drop.m_itemData.m_shared))
            {
                var own = Apart(drop.m_itemData.m_shared);
                if (own == null)
                {
                    Plugin.Log.LogWarning("Vordr shares " + copy.name + " with the abomination it was built from and a copy could not be made, so its damage is left alone rather than changing every abomination in the world.");
                    return copy;
                }
                drop.m_itemData.m_shared = own;
            }

            HitData.DamageTypes d = drop.m_itemData.m_shared.m_damages;
            float before = Total(d);
            if (before > 0f)
            {
                float hardest = _hardest > 0f ? Hit / _hardest : Hit / before;
                d.Modify(hardest);
                drop.m_itemData.m_shared.m_damages = d;
            }

            return copy;
        }

        // A field-by-field copy of a weapon's shared data, so editing it does not
        // change the stock weapon.
        private static ItemDrop.ItemData.SharedData Apart(ItemDrop.ItemData.SharedData from)
        {
            try
            {
                var to = new ItemDrop.ItemData.SharedData();
                FieldInfo[] fields = typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int i = 0; i < fields.Length; i++) fields[i].SetValue(to, fields[i].GetValue(from));
                return to;
            }
            catch (System.Exception ex)
            {
                Plugin.Detail("Vordr could not copy weapon data: " + ex.Message);
                return null;
            }
        }

        // The console handle: he rises in front of the local player.
        internal static List<string> Summon()
        {
            var lines = new List<string>();
            if (!On)
            {
                lines.Add("Vordr is off. Turn the Vordr boss setting on and load a world again.");
                return lines;
            }
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(PrefabName) : null;
            if (prefab == null)
            {
                lines.Add("Vordr is not in this world's prefab list. The log says why he could not be built.");
                return lines;
            }
            var player = Player.m_localPlayer;
            if (player == null)
            {
                lines.Add("There is nobody here to put him in front of.");
                return lines;
            }
            Vector3 where = player.transform.position + player.transform.forward * 14f;
            GameObject made = BossOrigin.Raise(prefab, where, Quaternion.LookRotation(-player.transform.forward));
            if (made == null)
            {
                lines.Add("He would not rise.");
                return lines;
            }
            var character = made.GetComponent<Character>();
            lines.Add("Vordr of the Reeds rises " + Mathf.RoundToInt(Vector3.Distance(where, player.transform.position)) +
                      " m away with " + (character != null ? Mathf.RoundToInt(character.GetMaxHealth()).ToString() : "unknown") + " health.");
            lines.Add("He lies under the bog until you come within twenty metres, then stands up out of it. He hunts, he hits, and he can be killed.");
            return lines;
        }

        private static readonly string[] Drops = { "Iron", "Guck", "Chain", "Root", "TrophyAbomination" };
        private static readonly int[] DropCounts = { 3, 10, 3, 10, 1 };
    }
}
