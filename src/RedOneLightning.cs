using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The Red One's lightning: a ranged strike built on a copy of Eikthyr's Eikthyr_charge.
    ///
    /// Its shared data is copied before anything changes, so the bolt's values belong to the Red One
    /// alone, and where no separate copy can be made no bolt is made at all. The spear he carries is
    /// only the look of it. With his lightning off he is not given the weapon.
    ///
    /// The wave he throws is a clone of the game's fx_eikthyr_forwardshockwave under a name of ours,
    /// recoloured red; without the original he goes with Eikthyr's own wave or none.
    /// </summary>
    internal static class RedOneLightning
    {
        internal const string ItemName = "MP_RedOne_Lightning";
        internal const string WaveName = "MP_RedOne_LightningWave";
        private const string Source = "Eikthyr_charge";
        private const string SourceWave = "fx_eikthyr_forwardshockwave";
        private const string Keeper = "Eikthyr";
        private const string Grip = "charred_greatsword_thrust";
        private const string Animation = "attack_fireaoe";

        // What share of his blow the bolt hurts with, and the part of that which is lightning.
        private const float Share = 0.9f;
        private const float LightningPart = 0.7f;

        // How far off he uses it, how near is too near, and how often.
        private const float AiReach = 15f;
        private const float AiNearest = 5f;
        private const float AiRest = 14f;

        private const string Thunder = "sfx_thunder";
        private const string Burst = "fx_redlightning_burst";
        private const string Sparks = "vfx_HitSparks";
        /// <summary>
        /// Two spellings are tried in order, and the first one that is loaded is used. If neither
        /// is loaded, the charge plays no sound.
        /// </summary>
        private static readonly string[] ChargeSounds = new[] { "sfx_StaffLightning_charge", "sfx_staff_lightning_charge" };

        // The red the wave is given, the materials already reddened, and the red wave itself
        // (null until Register makes or finds it).
        private static readonly Color Red = new Color(1f, 0.16f, 0.08f, 1f);
        private static readonly Dictionary<Material, Material> Reddened = new Dictionary<Material, Material>();
        private static GameObject _wave;

        internal static GameObject Item { get { return _item; } }

        internal static void Register()
        {
            // Register runs its work once; later calls return here after the first one that
            // reached the end.
            if (_item != null) return;
            GameObject source = Origin();
            if (source == null) { Plugin.Log.LogWarning("The Red One looked for Eikthyr's own " + Source + " to build his lightning on and it is not in this world, so he goes without it. Everything else is unaffected."); return; }
            // The wave has to exist before Shape runs, because Shape reads _wave to choose between
            // the red copy and Eikthyr's own wave.
            _wave = Wave();
            // A prefab already registered under our name is reused rather than cloned a second
            // time.
            GameObject copy = PrefabManager.Instance.GetPrefab(ItemName)
                ?? PrefabManager.Instance.CreateClonedPrefab(ItemName, source);
            if (copy == null) { Plugin.Log.LogWarning("Could not copy Eikthyr's " + Source + " for the Red One, so he goes without his lightning. Everything else is unaffected."); return; }
            ItemDrop drop = copy.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                Plugin.Log.LogWarning("Eikthyr's " + Source + " carries no weapon data, so the Red One goes without his lightning. Everything else is unaffected.");
                return;
            }
            // The copy may still hold Eikthyr's shared data; it is separated before anything changes,
            // and if it cannot be separated the lightning is left out rather than changing Eikthyr's values.
            ItemDrop thrown = source.GetComponent<ItemDrop>();
            // The copy is only given fresh shared data when it holds the very same object as the
            // source. Editing a shared object would change Eikthyr's own charge as well.
            if (thrown != null && thrown.m_itemData != null && thrown.m_itemData.m_shared == drop.m_itemData.m_shared)
            {
                ItemDrop.ItemData.SharedData mine = RedOne.Apart(drop.m_itemData.m_shared);
                // Returning here leaves _item null, so Arm never hands out an item that still
                // shares Eikthyr's data.
                if (mine == null) { Plugin.Log.LogWarning("The Red One's lightning shares its data with Eikthyr's and a copy could not be made, so it is left alone rather than changing Eikthyr."); return; }
                drop.m_itemData.m_shared = mine;
            }
            // The item drops as its own copy rather than as Eikthyr's.
            drop.m_itemData.m_dropPrefab = copy;
            Shape(drop.m_itemData.m_shared);
            Strike(drop.m_itemData.m_shared);
            Hold(copy);
            if (!Jotunn.Managers.ItemManager.Instance.AddItem(new CustomItem(copy, false)))
            {
                Plugin.Log.LogWarning("The Red One's lightning could not be added to the game's item list, so his spear may not show while he calls it. He still calls it. Everything else is unaffected.");
            }
            // _item is only set after every step has run, so any early return above leaves it null
            // and a later Register call tries again from the start.
            _item = copy;
            Plugin.Detail("The Red One's lightning is built on Eikthyr's " + source.name + ", played on the Charred's '" + Animation + "', reaching " + drop.m_itemData.m_shared.m_attack.m_attackRange.ToString("0") + " m along the ground, used from " + AiNearest.ToString("0") + " to " + AiReach.ToString("0") + " m every " + AiRest.ToString("0") + " s" + (_wave != null ? ", in red." : ", in Eikthyr's own blue, because the red copy could not be made."));
        }

        private static GameObject _item;

        // What he throws with: Eikthyr_charge, looked up by name and otherwise among Eikthyr's own
        // default items.
        private static GameObject Origin()
        {
            // The name lookup comes first. Eikthyr's default items are only searched when the
            // charge is not registered under its own name.
            GameObject direct = PrefabManager.Instance.GetPrefab(Source);
            if (direct != null) return direct;
            GameObject keeper = PrefabManager.Instance.GetPrefab(Keeper);
            Humanoid eikthyr = keeper == null ? null : keeper.GetComponent<Humanoid>();
            if (eikthyr == null || eikthyr.m_defaultItems == null) return null;
            for (int i = 0; i < eikthyr.m_defaultItems.Length; i++)
            {
                if (eikthyr.m_defaultItems[i] != null && eikthyr.m_defaultItems[i].name == Source) return eikthyr.m_defaultItems[i];
            }
            return null;
        }

        private static void Shape(ItemDrop.ItemData.SharedData mine)
        {
            // The name is used in Arm to recognise the item in his inventory, so changing this
            // token also changes that match.
            mine.m_name = Loc.Token("redone_lightning");
            mine.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            mine.m_animationState = ItemDrop.ItemData.AnimationState.Greatsword;
            if (mine.m_attack != null)
            {
                // The attack is swapped for a clone before its animation and friendly-fire flag
                // are set, so the attack object the source item refers to is left as it was.
                mine.m_attack = mine.m_attack.Clone();
                mine.m_attack.m_attackAnimation = Animation;

                // The bolt does not hurt his own side.
                mine.m_attack.m_hitFriendly = false;
            }
            // He uses the bolt only between AiNearest and AiReach, 5 to 15 m, and waits at least
            // AiRest, 14 s, between uses.
            mine.m_aiAttackRange = AiReach;
            mine.m_aiAttackRangeMin = AiNearest;
            mine.m_aiAttackInterval = AiRest;

            // A lightning charge sound while it is gathered, the wave and a thunderclap where it is
            // thrown, and sparks with a burst where it hits.
            mine.m_startEffect = Effects(Pick(ChargeSounds));
            // When the red copy is missing, Eikthyr's wave is used instead. Any prefab not loaded
            // comes through as null and is dropped by Effects.
            mine.m_triggerEffect = Effects(_wave != null ? _wave : PrefabManager.Instance.GetPrefab(SourceWave), PrefabManager.Instance.GetPrefab(Thunder));
            mine.m_hitEffect = Effects(PrefabManager.Instance.GetPrefab(Sparks), PrefabManager.Instance.GetPrefab(Burst));
        }

        // The first of the named prefabs that is loaded, or null when none is.
        private static GameObject Pick(string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(names[i]);
                if (prefab != null) return prefab;
            }
            return null;
        }

        private static EffectList Effects(params GameObject[] prefabs)
        {
            List<EffectList.EffectData> found = new List<EffectList.EffectData>();
            for (int i = 0; i < prefabs.Length; i++)
            {
                if (prefabs[i] == null) continue;
                found.Add(new EffectList.EffectData { m_prefab = prefabs[i], m_enabled = true, m_variant = -1 });
            }
            // If every prefab is null, this gives an empty list, and that effect plays nothing.
            return new EffectList { m_effectPrefabs = found.ToArray() };
        }

        // What the bolt hurts with: a share of his blow, split between lightning and pierce.
        private static void Strike(ItemDrop.ItemData.SharedData mine)
        {
            float share = RedOne.Blow * Share;
            // Worked example: with a Blow of 100, share is 90, giving 63 lightning and 27 pierce.
            // The two parts always add up to Share times Blow.
            mine.m_damages = new HitData.DamageTypes { m_lightning = share * LightningPart, m_pierce = share - share * LightningPart };
        }

        // The spear he carries: his spear model under an "attach" placed like the charred greatsword's
        // own where that is found. Without the model, or where the copy already has an attach, nothing
        // is added.
        private static void Hold(GameObject copy)
        {
            GameObject model = RedOne.SpearModel();
            // An existing "attach" means this copy already carries a held model, so a second spear
            // is not stacked on it.
            if (model == null || copy.transform.Find("attach") != null) return;

            GameObject keeper = RedOne.Find(Grip);
            Transform named = keeper == null ? null : keeper.transform.Find("attach");
            GameObject mount = new GameObject("attach");
            // Passing false keeps the local values, so the pose copied below is relative to the
            // item, as it is on the greatsword.
            mount.transform.SetParent(copy.transform, false);
            // Without the greatsword's attach, the mount stays at the item's origin with no
            // rotation.
            if (named != null)
            {
                mount.transform.localPosition = named.localPosition;
                mount.transform.localRotation = named.localRotation;
                mount.transform.localScale = named.localScale;
            }
            GameObject held = Object.Instantiate(model, mount.transform);
            held.name = "MP_RedOneSpear";
            held.transform.localPosition = Vector3.zero;
            held.transform.localRotation = Quaternion.identity;
            held.transform.localScale = RedOne.SpearLook;
        }

        // The wave, in red: a clone of the game's fx_eikthyr_forwardshockwave under a name of ours, so
        // what is changed here belongs to nothing else. A clone already made under that name is reused.
        private static GameObject Wave()
        {
            GameObject made = PrefabManager.Instance.GetPrefab(WaveName);
            if (made != null) return made;
            if (PrefabManager.Instance.GetPrefab(SourceWave) == null) return null;
            GameObject wave = PrefabManager.Instance.CreateClonedPrefab(WaveName, SourceWave);
            if (wave == null) return null;
            Redden(wave);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(wave, false));
            return wave;
        }

        // Every particle and light in the cloned wave made red, each colour keeping its brightness and
        // alpha. Glowing materials are replaced by red copies rather than changed in place, so nothing
        // else that uses them is touched.
        private static void Redden(GameObject wave)
        {
            foreach (ParticleSystem source in wave.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = source.main;
                // The particle modules write through to their system, so assigning to main and
                // over changes the cloned wave itself.
                main.startColor = Tint(main.startColor);
                ParticleSystem.ColorOverLifetimeModule over = source.colorOverLifetime;
                if (over.enabled) over.color = Tint(over.color);
            }
            foreach (Light source in wave.GetComponentsInChildren<Light>(true)) source.color = Red;
            foreach (Renderer visible in wave.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials gives back an array. Changing its entries has no effect until
                // the whole array is assigned back to the renderer.
                Material[] set = visible.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < set.Length; i++)
                {
                    Material other = Redder(set[i]);
                    if (other != set[i]) { set[i] = other; changed = true; }
                }
                if (changed) visible.sharedMaterials = set;
            }
        }

        // A material for the red wave: a copy with its emission recoloured where it has one that glows,
        // the original itself where it has none; the copy is made once per original.
        private static Material Redder(Material from)
        {
            if (from == null || !from.HasProperty("_EmissionColor")) return from;
            Color glow = from.GetColor("_EmissionColor");
            float level = Mathf.Max(glow.r, Mathf.Max(glow.g, glow.b));
            // An emission with no brightness would stay black once tinted, so the original
            // material is kept and no copy is made.
            if (level <= 0f) return from;
            Material done;
            // The done != null test catches a cached copy that Unity has since destroyed; a new
            // one is made in its place.
            if (Reddened.TryGetValue(from, out done) && done != null) return done;
            Material red = new Material(from);
            red.name = from.name + "_RedOne";
            // Worked example: an emission of (0.2, 0.5, 1.0) has level 1.0 and becomes (1.0, 0.16,
            // 0.08). Its alpha is carried over unchanged.
            red.SetColor("_EmissionColor", new Color(level * Red.r, level * Red.g, level * Red.b, glow.a));
            Reddened[from] = red;
            return red;
        }

        // A colour set as red at the level it was given, its alpha left as it is.
        private static Color Tint(Color c)
        {
            float level = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            // The brightest channel sets the level of the red. For example, (0.4, 0.6, 0.2, 0.5)
            // becomes (0.6, 0.096, 0.048, 0.5).
            return new Color(level * Red.r, level * Red.g, level * Red.b, c.a);
        }

        private static Gradient Tint(Gradient g)
        {
            if (g == null) return null;
            GradientColorKey[] keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++) keys[i].color = Tint(keys[i].color);
            // colorKeys hands back a copy, so the tinted keys are set on a new gradient. The
            // original gradient object is left untouched, and its alpha keys and blend mode are
            // kept.
            Gradient made = new Gradient { mode = g.mode };
            made.SetKeys(keys, g.alphaKeys);
            return made;
        }

        private static ParticleSystem.MinMaxGradient Tint(ParticleSystem.MinMaxGradient g)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(Tint(g.color));
                case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(Tint(g.colorMin), Tint(g.colorMax));
                case ParticleSystemGradientMode.Gradient: return new ParticleSystem.MinMaxGradient(Tint(g.gradient));
                case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(Tint(g.gradientMin), Tint(g.gradientMax));
                case ParticleSystemGradientMode.RandomColor:
                    // This constructor sets the mode to Gradient, so RandomColor is set again
                    // afterwards. That way colours are still drawn at random from the tinted
                    // gradient.
                    return new ParticleSystem.MinMaxGradient(Tint(g.gradient)) { mode = ParticleSystemGradientMode.RandomColor };
                // Any other mode passes through unchanged and keeps its original colour.
                default: return g;
            }
        }

        // Gives him the lightning when his lightning is on and his inventory does not hold it yet; its
        // damage is worked out afresh from his blow just before he takes it up.
        internal static void Arm(Humanoid humanoid)
        {
            // All three are required. If Register has failed or the lightning is switched off, the
            // boss fights without it.
            if (humanoid == null || _item == null || !RedOne.LightningOn) return;
            Inventory backpack = humanoid.GetInventory();
            if (backpack == null) return;
            ItemDrop drop = _item.GetComponent<ItemDrop>();
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return;
            string name = drop.m_itemData.m_shared.m_name;
            foreach (ItemDrop.ItemData kept in backpack.GetAllItems())
            {
                if (kept == null) continue;
                // Matching by name as well as by prefab means a copy he already carries is still
                // found even when it does not point at _item, so he is never given the lightning
                // twice.
                if (kept.m_dropPrefab == _item || (kept.m_shared != null && kept.m_shared.m_name == name)) return;
            }
            Strike(drop.m_itemData.m_shared);
            // Strike has just written this damage into the prefab's shared data, so the item he
            // takes up carries his current blow.
            ItemDrop.ItemData took = humanoid.PickupPrefab(_item, 0, false);
            if (took == null) { Plugin.Log.LogWarning("The Red One could not take up his lightning, so he fights without it this time. Everything else is unaffected."); return; }
            Plugin.Detail("The Red One carries the Allfather's lightning: " + Mathf.RoundToInt(took.m_shared.m_damages.m_lightning) + " lightning and " + Mathf.RoundToInt(took.m_shared.m_damages.m_pierce) + " pierce before his stages.");
        }
    }
}
