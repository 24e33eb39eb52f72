using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// A boss built on the Charred warrior: his own body and fur collar over the Charred's frame, grown to a boss's
    /// size, and armed with copies of the Charred's own attacks set to his numbers and read as a spear's. His beam and
    /// his thrown spear are the Charred's magic and throw, each switched by its own setting. He drops Gungnir, his
    /// trophy and a few materials. Health, damage, size and what he is weak to and resists are configurable.
    /// </summary>
    internal static class RedOne
    {
        internal const string PrefabName = "MP_RedOne";
        const string BaseCreature = "Charred_Melee";
        const string BundleName = "cysara_redone.bundle";
        const string BundleAsset = "MP_RedOne";
        internal const string SpearAsset = "MP_RedOneSpear";

        /// <summary>
        /// What the model's parts are called.
        /// </summary>
        internal const string BodyName = "RedOneBody";
        internal const string CloakName = "Clothe_Cloak";

        internal const string LodsName = "RedOneLods";

        /// <summary>
        /// The collar he is drawn with, named in the model rather than looked for by material, since the same material
        /// is used elsewhere on the body.
        /// </summary>
        internal const string FurPart = "Mantle";
        internal const string FurLook = "MP_RedOneMantle";

        /// <summary>
        /// The grey the fur collar is tinted to.
        /// </summary>
        internal static readonly Color FurTint = new Color(0.73f, 0.715f, 0.69f, 1f);

        /// <summary>
        /// The size his spear is drawn at, at his default size.
        /// </summary>
        internal static readonly Vector3 SpearLook = new Vector3(1.9f, 2.36f, 1.9f);

        /// <summary>
        /// How far up from the grip his spear is shifted, at his default size.
        /// </summary>
        internal const float SpearRaise = 0.84f;

        /// <summary>
        /// The least reach the game's AI is given for each of his attacks.
        /// </summary>
        const float Reach = 2.6f;

        /// <summary>
        /// His settings.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<float> Health;
        internal static Synced<float> Damage;
        internal static Synced<float> Size;
        internal static Synced<string> WeakTo;
        internal static Synced<string> Resists;

        /// <summary>
        /// How long he is in the air when he lands, in seconds.
        /// </summary>
        internal static Synced<float> Arrive;
        internal static Synced<bool> Throws;
        internal static Synced<bool> Beam;
        internal static Synced<bool> Lightning;

        static bool _made;
        /// <summary>
        /// The per-boss switch is ignored while Bosses.Everyone is on.
        /// </summary>
        internal static bool On => Enabled != null && (Enabled.Value || Bosses.Everyone);
        internal static bool ThrowOn => On && Throws != null && Throws.Value;
        internal static bool BeamOn => On && Beam != null && Beam.Value;
        internal static bool LightningOn => On && Lightning != null && Lightning.Value;
        /// <summary>
        /// The setting is clamped to 10–200000. With no setting it is 30000.
        /// </summary>
        static float Hp => Health != null ? Mathf.Clamp(Health.Value, 10f, 200000f) : 30000f;

        /// <summary>
        /// What a blow the spear opens with is counted at, so the several he swings with are this between them.
        /// </summary>
        static float Hit => Damage != null ? Mathf.Clamp(Damage.Value, 1f, 2000f) : 140f;
        internal static float Blow => Hit;
        /// <summary>
        /// The size is clamped to 0.5–3. With no setting it is 1.4, the same default the spear
        /// ratio divides by.
        /// </summary>
        static float Scale => Size != null ? Mathf.Clamp(Size.Value, 0.5f, 3f) : 1.4f;
        internal static string Soft => WeakTo != null ? WeakTo.Value : "Frost";
        internal static string Hard => Resists != null ? Resists.Value : "Lightning";

        /// <summary>
        /// How much of the Charred's own frame he is drawn at.
        /// </summary>
        internal static float BodyScale => Scale;

        /// <summary>
        /// The arrival setting, clamped to between 0 and 90.
        /// </summary>
        internal static float ArriveFrom => Arrive != null ? Mathf.Clamp(Arrive.Value, 0f, 90f) : 26f;

        /// <summary>
        /// What the Red One went at the world with, as sentences.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<string> Carried => Held;
        static UnityEngine.GameObject _spear;
        internal static UnityEngine.GameObject Spear => _spear;
        internal static string BundleFile => BundleName;
        internal static GameObject Model() => Bundles.Prefab(BundleName, BundleAsset);

        /// <summary>
        /// His spear, loaded once from the bundle.
        /// </summary>
        internal static GameObject SpearModel()
        {
            // A missing asset is not cached as found, so every call looks for it in the bundle
            // again.
            if (_spear == null) _spear = Bundles.Prefab(BundleName, SpearAsset);
            return _spear;
        }

        internal static void Register()
        {
            // Register does its work once. It does nothing when the settings were never bound,
            // which leaves Enabled null.
            if (_made || Enabled == null) return;
            MemoryReport.Snap was = MemoryReport.Take();
            GameObject prefab = Bundles.Prefab(BundleName, BundleAsset);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("The Red One has no model in this build, so the boss is unavailable. Everything else is unaffected.");
                return;
            }
            SpearModel();
            MemoryReport.Inside("red one model and spear", was);
            was = MemoryReport.Take();

            GameObject made = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(PrefabName, BaseCreature);
            if (made == null)
            {
                Plugin.Log.LogWarning("Could not clone Charred_Melee, so the Red One is unavailable. Everything else is unaffected.");
                return;
            }
            MemoryReport.Inside("red one charred copy", was);
            was = MemoryReport.Take();
            GameObject body = Object.Instantiate(prefab, made.transform);
            body.name = BodyName;
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            // With an identity transform, the body follows the root exactly, including the scale
            // set below.
            body.transform.localScale = Vector3.one;
            Darken(body);
            MemoryReport.Inside("red one body", was);

            Character character = made.GetComponent<Character>();
            if (character != null)
            {
                character.m_name = Loc.Token("redone_name");
                character.m_health = Hp;
                character.m_faction = Character.Faction.Boss;
                character.m_boss = true;

                BossScaling.Follow(character, "Fader", 7);
                BossFooting.Hold(made, "Fader", 100f);
            }

            // The scale goes on the root, so the body and everything under it grow together.
            made.transform.localScale = Vector3.one * Scale;

            was = MemoryReport.Take();
            Arm(made);
            MemoryReport.Inside("red one spear swings", was);

            was = MemoryReport.Take();
            Loot(made);
            MemoryReport.Inside("red one loot and prize", was);

            BossOrigin.Add(made);
            // These are added only if missing, so each component exists once.
            if (made.GetComponent<RedOneLife>() == null) made.AddComponent<RedOneLife>();
            if (made.GetComponent<RedOnePowers>() == null) made.AddComponent<RedOnePowers>();
            BossWeakness.Apply(made, Soft, Hard, "The Red One");

            if (!Jotunn.Managers.CreatureManager.Instance.AddCreature(new Jotunn.Entities.CustomCreature(made, false, new Jotunn.Configs.CreatureConfig { Faction = Character.Faction.Boss }))) { Plugin.Log.LogWarning("The Red One could not be added as a creature. Everything else is unaffected."); return; }
            // This is set only once the creature is added, so an earlier failure leaves Register
            // able to run again.
            _made = true;
            was = MemoryReport.Take();
            RedOnePowers.RegisterHounds();
            MemoryReport.Inside("red one wolves", was);
            was = MemoryReport.Take();
            RedOneLightning.Register();
            MemoryReport.Inside("red one lightning", was);
            Plugin.Log.LogInfo("The Red One is ready: built on " + BaseCreature + ", " + Mathf.RoundToInt(Hp) + " health, " + Mathf.RoundToInt(Hit) + " damage a blow, standing at " + Scale.ToString("0.00") + " of a Charred warrior's frame, carrying " + (Held.Count == 0 ? "what the game gave him" : string.Join(", ", Held)) + ".");
        }

        /// <summary>
        /// Tints the fur collar's materials to FurTint, on copies of them so the shared materials stay as they are.
        /// </summary>
        static void Darken(UnityEngine.GameObject body)
        {
            int tinted = 0;
            foreach (var part in body.GetComponentsInChildren<UnityEngine.Renderer>(true))
            {
                // The collar is found by its object's name, not by its material.
                if (part == null || part.gameObject.name != FurPart) continue;
                var used = part.sharedMaterials;
                for (int m = 0; m < used.Length; m++)
                {
                    if (used[m] == null || !used[m].HasProperty("_Color")) continue;
                    // This tints a fresh copy of the material, so other renderers sharing the
                    // original are untouched.
                    var copy = new UnityEngine.Material(used[m]);
                    copy.name = used[m].name;
                    copy.color = FurTint;
                    used[m] = copy;
                    tinted++;
                }
                // The whole array is assigned back. Changing an element of the returned array
                // alone does not reach the renderer.
                part.sharedMaterials = used;
            }
            if (tinted == 0) Plugin.Log.LogWarning("The Red One's fur collar was not found on his body, so it keeps its lighter grey. Everything else is unaffected.");
            else Plugin.Detail("The Red One's fur collar is darkened on " + tinted + " material(s), tips still a step lighter.");
        }

        /// <summary>
        /// A weapon's working stats with nothing shared left on them. A shared data block is what that weapon is
        /// wearing, and the one his copy came off is also worn by every Charred the game spawns: dressing his copy
        /// through the shared block in place would dress all of them.
        /// </summary>
        internal static ItemDrop.ItemData.SharedData Apart(ItemDrop.ItemData.SharedData from)
        {
            if (from == null) return null;
            try
            {
                // Every instance field, public or not, is copied by value onto a fresh block.
                // Reference fields such as the attack still point at the same objects as the
                // source.
                var made = new ItemDrop.ItemData.SharedData();
                const System.Reflection.BindingFlags every = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
                foreach (var field in typeof(ItemDrop.ItemData.SharedData).GetFields(every))
                {
                    // Constants and statics belong to the type, not the block, so they are not
                    // copied.
                    if (field == null || field.IsStatic || field.IsLiteral) continue;
                    field.SetValue(made, field.GetValue(from));
                }
                return made;
            }
            catch (System.Exception error)
            {
                Plugin.Detail("The Red One could not copy weapon data: " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// The game's own item by its prefab name, with the Charred armouries behind it where it is not in the prefab
        /// set outright.
        /// </summary>
        internal static GameObject Find(string source)
        {
            GameObject direct = Jotunn.Managers.PrefabManager.Instance.GetPrefab(source);
            if (direct != null) return direct;
            foreach (string armoury in Armouries)
            {
                GameObject template = Jotunn.Managers.PrefabManager.Instance.GetPrefab(armoury);
                Humanoid taught = template == null ? null : template.GetComponent<Humanoid>();
                if (taught == null) continue;
                // The Humanoid's defaults are searched before its random weapons, and the
                // armouries in the order Armouries lists them.
                GameObject held = Among(taught.m_defaultItems, source) ?? Among(taught.m_randomWeapon, source);
                if (held != null) return held;
            }
            return null;
        }
        const string ThrowSource = "charred_twitcher_throw";
        const string BeamSource = "charred_magestaff_fire";

        static GameObject Among(GameObject[] items, string source)
        {
            if (items == null) return null;
            for (var i = 0; i < items.Length; i++)
                if (items[i] != null && items[i].name == source) return items[i];
            return null;
        }

        /// <summary>
        /// Puts away every renderer the copied item carries and hangs his own spear at its attach point, making one
        /// where the item has none.
        /// </summary>
        static void Spearify(UnityEngine.GameObject copy)
        {
            UnityEngine.GameObject was = SpearModel();
            if (copy == null || was == null) return;
            int put = 0;
            var put_away = new System.Collections.Generic.List<string>();
            foreach (var thing in copy.GetComponentsInChildren<UnityEngine.Renderer>(true))
            {
                // His own spear is skipped by name, so it is never turned off along with the
                // item's parts.
                if (thing == null || thing.transform.name == SpearAsset) continue;
                thing.enabled = false;
                thing.forceRenderingOff = true;
                put_away.Add(thing.gameObject.name + " (" + thing.GetType().Name + ")");
                put++;
            }

            // An LOD Group turns renderers back on from the outside as the camera moves, so its groups go off too.
            foreach (var group in copy.GetComponentsInChildren<UnityEngine.LODGroup>(true)) group.enabled = false;
            Plugin.Detail("The Red One's " + copy.name + " turned off: " + string.Join(", ", put_away));

            // The point the game hangs an item in a hand by.
            Transform mount = copy.transform.Find("attach");
            if (mount == null)
            {
                Transform skin = copy.transform.Find("attach_skin");
                // The old skin point is renamed, so only the new "attach" carries the name the
                // game looks for.
                if (skin != null) skin.name = "attach_skin_unused";
                var nothing = new UnityEngine.GameObject("attach") { layer = copy.layer };
                nothing.transform.SetParent(copy.transform, false);
                mount = nothing.transform;
                Plugin.Detail("The Red One's " + copy.name + " had nothing the game hangs in a hand, so his spear gets a grip of its own there.");
            }

            var drawn = UnityEngine.Object.Instantiate(was, mount);
            drawn.name = SpearAsset;

            // Drawn upright, sized and raised in proportion to his size against the default.
            drawn.transform.localRotation = Quaternion.identity;
            // This ratio is his size against the 1.4 default. Example: at size 2.1 it is 1.5, so
            // the spear is drawn at (2.85, 3.54, 2.85) and raised 1.26. At 1.4 it uses SpearLook
            // and SpearRaise as they stand.
            float locals = Scale / 1.4f;
            drawn.transform.localScale = SpearLook * locals;
            drawn.transform.localPosition = Vector3.up * (SpearRaise * locals);

            Plugin.Detail("The Red One's " + copy.name + " wears his own spear now, with " + put + " of the Charred's own part(s) put away.");
        }

        /// <summary>
        /// Turns the beam's fire and slash into lightning, and where it has none, most of its pierce.
        /// </summary>
        static void Spark(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) return;
            HitData.DamageTypes d = shared.m_damages;
            float burned = d.m_fire;
            // Fire and slash are turned into lightning first. Pierce is converted only when
            // neither of them gave any lightning.
            if (burned > 0f) { d.m_lightning += burned; d.m_fire = 0f; }
            if (d.m_slash > 0f)
            {
                d.m_lightning += d.m_slash;
                d.m_slash = 0f;
            }
            // Example: 100 pierce and no lightning becomes 70 lightning and 30 pierce. The total
            // is unchanged.
            if (d.m_lightning <= 0f && d.m_pierce > 0f) { d.m_lightning = d.m_pierce * 0.7f; d.m_pierce *= 0.3f; }
            shared.m_damages = d;
        }

        /// <summary>
        /// The game's own attack read the way a spear reads: a slash is a cut, a pierce is a thrust, and a cut has no
        /// business coming off a point. Everything else on it is kept.
        /// </summary>
        static void Pierce(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) return;
            HitData.DamageTypes d = shared.m_damages;
            if (d.m_slash > 0f)
            {
                d.m_pierce += d.m_slash;
                d.m_slash = 0f;
            }
            shared.m_damages = d;
        }

        /// <summary>
        /// The Red One's own copy of an item the game already has, built from it and then set to his numbers. Only the
        /// numbers and the name change here, and the item in the Charred's hand is untouched.
        /// </summary>
        static GameObject Mine(string source, float share)
        {
            GameObject taken = Find(source);
            if (taken == null)
            {
                Plugin.Log.LogWarning("The Red One looked for the game's own " + source + " to fight with and it is not in this world, so he goes without that one. Everything else is unaffected.");
                return null;
            }
            string name = "MP_RedOne_" + taken.name;
            // An item already registered under this name is reused. That way it is cloned,
            // spearified and added only once.
            GameObject made = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);

            // Registered as an item so the game finds a prefab for it when he draws it.
            if (made == null)
            {
                made = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(name, taken);
                if (made != null)
                {
                    Spearify(made);
                    if (!Jotunn.Managers.ItemManager.Instance.AddItem(new Jotunn.Entities.CustomItem(made, false)))
                        Plugin.Log.LogWarning("The Red One's own " + taken.name + " could not be added to the game's item list, so the game will not find a prefab for it when he draws it and it may not show in his hand. He still fights with it. Everything else is unaffected.");
                }
            }
            // If the clone could not be made, the game's own item is handed back as it is.
            if (made == null) return taken;
            ItemDrop result = made.GetComponent<ItemDrop>();
            if (result == null || result.m_itemData == null || result.m_itemData.m_shared == null) return made;
            // This points the item's drop prefab at his copy instead of the game's original.
            result.m_itemData.m_dropPrefab = made;

            ItemDrop on = taken.GetComponent<ItemDrop>();
            // A copy is made only when his clone still holds the very same shared block as the
            // game's item. Otherwise the changes below would land on every Charred carrying that
            // item.
            if (on != null && on.m_itemData != null && on.m_itemData.m_shared == result.m_itemData.m_shared)
            {
                // If the copy fails, he keeps the item unchanged rather than writing into the
                // shared block.
                ItemDrop.ItemData.SharedData copy = Apart(result.m_itemData.m_shared);
                if (copy == null)
                {
                    Plugin.Log.LogWarning("The Red One shares " + taken.name + " with the Charred he was built from and a copy could not be made, so it is left alone rather than arming every Charred in the world.");
                    return made;
                }
                result.m_itemData.m_shared = copy;
            }

            ItemDrop.ItemData.SharedData shared = result.m_itemData.m_shared;
            HitData.DamageTypes d = shared.m_damages;
            // Example: with Damage at 140, a share of 1.08 and a copied attack totalling 100,
            // Modify scales every damage type by 140 × 1.08 / 100 = 1.512, so the attack totals
            // 151.2. An attack with no damage, or a share of zero, keeps its numbers as they were.
            float was = d.GetTotalDamage();
            if (was > 0f && share > 0f) { d.Modify(Hit * share / was); shared.m_damages = d; }
            // This runs after the scaling, and only moves slash into pierce, so the total set just
            // above stays the same.
            Pierce(shared);
            if (shared.m_aiAttackRange < Reach) shared.m_aiAttackRange = Reach;
            shared.m_name = Loc.Token("redone_spear");
            return made;
        }

        static readonly string[] Swings =
        {
            "charred_greatsword_swing", "charred_greatsword_thrust", "charred_greatsword_feint", "charred_greatsword_thrustfeint"
        };
        /// <summary>
        /// Swings, Shares and Names are read by the same index, so they must keep the same length
        /// and order.
        /// </summary>
        static readonly float[] Shares = { 1.00f, 1.08f, 0.86f, 1.08f };
        static readonly string[] Names = { "swing", "thrust", "feint", "thrusting feint" };
        static readonly System.Collections.Generic.List<string> Held = new System.Collections.Generic.List<string>();
        static readonly string[] Armouries = { "Charred_Melee", "Charred_Twitcher" };
        static void Arm(UnityEngine.GameObject made)
        {
            // Cleared here, so Held lists only what this arming gave him.
            Held.Clear();
            Humanoid arming = made.GetComponent<Humanoid>();
            if (arming == null)
            {
                Plugin.Log.LogWarning("The Red One has no Humanoid to hand a weapon to, so he fights with whatever the Charred was given. Everything else is unaffected.");
                return;
            }
            // The copies the Red One fights with are made here and put into his own defaults last, replacing what the
            // Charred was given.
            var chosen = new System.Collections.Generic.List<UnityEngine.GameObject>();
            for (int s = 0; s < Swings.Length; s++)
            {
                GameObject swung = Mine(Swings[s], Shares[s]);
                if (swung == null) continue;
                chosen.Add(swung);
                Held.Add("his spear on their " + Names[s]);
            }
            // The beam is always built and sparked, so its item exists whatever the setting. It is
            // only handed to him below, while BeamOn is true.
            GameObject beam = Mine(BeamSource, 0.95f);
            if (beam != null)
            {
                ItemDrop made_beam = beam.GetComponent<ItemDrop>();
                if (made_beam != null && made_beam.m_itemData != null) Spark(made_beam.m_itemData.m_shared);
            }
            if (beam != null && BeamOn) { chosen.Add(beam); Held.Add("a beam of lightning out of the spear"); }

            // His throw is only counted as one he has while the throw setting is on: that switch is whether he does
            // it at all.
            GameObject spun = Mine(ThrowSource, 0.9f);
            if (spun != null && ThrowOn) { chosen.Add(spun); Held.Add("a spear he throws"); }
            // When nothing was found, the Charred's own items are left in place.
            if (chosen.Count == 0)
            {
                Plugin.Log.LogWarning("The Red One found none of the Charred's own attacks to build his spear on, so he fights with what the Charred carries. Everything else is unaffected.");
                return;
            }
            for (int c = 0; c < chosen.Count; c++)
            {
                ItemDrop made_on = chosen[c] == null ? null : chosen[c].GetComponent<ItemDrop>();
                ItemDrop.ItemData.SharedData copy = made_on == null || made_on.m_itemData == null ? null : made_on.m_itemData.m_shared;
                if (copy != null)
                    Plugin.Detail("The Red One's " + chosen[c].name + " plays the Charred's '" + (copy.m_attack == null ? "nothing" : copy.m_attack.m_attackAnimation) + "' and reaches " + copy.m_aiAttackRange.ToString("0.0") + " m.");
            }
            // His list replaces the Charred's defaults outright. Emptying the random weapons keeps
            // the Charred's own random picks from joining his.
            arming.m_defaultItems = chosen.ToArray();
            arming.m_randomWeapon = new UnityEngine.GameObject[0];
        }

        /// <summary>
        /// What the Red One leaves where he falls: Gungnir and his trophy once per player, and a fixed set of
        /// materials, each only where the game or the mod has registered it.
        /// </summary>
        static void Loot(GameObject made)
        {
            CharacterDrop drops = made.GetComponent<CharacterDrop>();
            if (drops == null) drops = made.AddComponent<CharacterDrop>();
            RedOnePrize.Register();
            var take = new System.Collections.Generic.List<CharacterDrop.Drop>();
            GameObject gungnir = Jotunn.Managers.PrefabManager.Instance.GetPrefab("MP_Gungnir");
            if (gungnir != null)
                take.Add(new CharacterDrop.Drop { m_prefab = gungnir, m_amountMin = 1, m_amountMax = 1, m_chance = 1f, m_onePerPlayer = true, m_levelMultiplier = false });
            GameObject token = Jotunn.Managers.PrefabManager.Instance.GetPrefab("MP_RedOneTrophy");
            if (token != null)
                take.Add(new CharacterDrop.Drop { m_prefab = token, m_amountMin = 1, m_amountMax = 1, m_chance = 1f, m_onePerPlayer = true, m_levelMultiplier = false });
            for (int i = 0; i < Drops.Length; i++)
            {
                GameObject wanted = Jotunn.Managers.PrefabManager.Instance.GetPrefab(Drops[i]);
                // Any material that is not registered is left out of the drops rather than
                // failing.
                if (wanted == null) continue;
                take.Add(new CharacterDrop.Drop { m_prefab = wanted, m_amountMin = DropCounts[i], m_amountMax = DropCounts[i], m_chance = 1f, m_onePerPlayer = false, m_levelMultiplier = false });
            }
            // This replaces whatever drops the Charred had.
            drops.m_drops = take;
            Plugin.Log.LogInfo("The Red One leaves " + take.Count + " kind(s) of reward where he falls" + (gungnir != null ? ", Gungnir among them" : ", but not Gungnir, which did not register") + ".");
        }
        static readonly string[] Drops = { "FlametalNew", "BlackMetal", "Eitr", "TrophySeekerQueen" };
        /// <summary>
        /// DropCounts is read by the same index as Drops. Each material drops exactly that many,
        /// every time, and does not grow with level.
        /// </summary>
        static readonly int[] DropCounts = { 4, 1, 2, 1 };
    }

    /// <summary>
    /// What the Red One's cloak is fitted with: the Gravejarl's fit, and his own joint map and weights.
    /// </summary>
    internal static class RedOneBind
    {
        internal static float FitScale => GravejarlBind.FitScale;
        internal static UnityEngine.Vector3 FitShift => GravejarlBind.FitShift;

        /// <summary>
        /// How strongly each of the Red One's own joints is weighted.
        /// </summary>
        internal static float Reach(string bone)
        {
            // Order matters here because the checks use EndsWith. "UpLeg" must come before "Leg",
            // and "ForeArm" before "Arm", or those joints would take the wrong weight.
            if (bone == "Head") return 0.65f;
            if (bone.EndsWith("UpLeg")) return 0.55f;
            if (bone == "Neck" || bone.EndsWith("Shoulder")) return 0.3f;
            if (bone.EndsWith("ForeArm")) return 0.4f;
            if (bone.EndsWith("Hand")) return 0.22f;
            // This check only reaches LeftArm and RightArm, since every ForeArm has already
            // returned above.
            if (bone.EndsWith("Arm")) return 0.45f;
            if (bone.EndsWith("Leg") || bone.EndsWith("Foot") || bone.EndsWith("ToeBase")) return 0.25f;
            // Hips get 0.85 and the spine joints 0.6. Any joint not named here gets no weight.
            for (int t = 0; t < Torso.Length; t++) if (Torso[t] == bone) return t == 0 ? 0.85f : 0.6f;
            return 0f;
        }

        internal static bool Retarget(UnityEngine.GameObject creature, UnityEngine.GameObject ours, out string why)
        {
            return GravejarlBind.RetargetCarryingWeights(creature, ours, Joints, out why);
        }

        /// <summary>
        /// Creature bone first and the Red One's own bone second.
        /// </summary>
        internal static readonly string[,] Joints =
        {
            { "Hips", "Hips" }, { "Spine", "Spine" }, { "Spine1", "Spine1" }, { "Spine2", "Spine2" }, { "Neck", "Neck" }, { "Head", "Head" },
            { "LeftShoulder", "LeftShoulder" }, { "LeftArm", "LeftArm" }, { "LeftForeArm", "LeftForeArm" }, { "LeftHand", "LeftHand" },
            { "RightShoulder", "RightShoulder" }, { "RightArm", "RightArm" }, { "RightForeArm", "RightForeArm" }, { "RightHand", "RightHand" },
            { "LeftUpLeg", "LeftUpLeg" }, { "LeftLeg", "LeftLeg" }, { "LeftFoot", "LeftFoot" }, { "LeftToeBase", "LeftToeBase" },
            { "RightUpLeg", "RightUpLeg" }, { "RightLeg", "RightLeg" }, { "RightFoot", "RightFoot" }, { "RightToeBase", "RightToeBase" },
        };
        static readonly string[] Torso = { "Hips", "Spine", "Spine1", "Spine2" };
    }
}
