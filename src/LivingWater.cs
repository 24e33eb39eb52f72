/*
 * Builds the sea content and puts all of it behind one synced switch, and holds the shared helpers
 * the sea classes call. Register runs once, after the config entries exist. It gives the switch to
 * other systems, makes the items and the ink slow, registers the sea classes, and hooks Apply so
 * recipes and Kraken health follow the live settings. Apply also creates a persistent host for the
 * sea-event loop, but only once and only while the switch is on. The rest are static helpers:
 * ocean and depth tests, tiered loot, a pooled and rate-limited sound player, player proximity,
 * drop tables and the console command dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Living Water: the Kraken and its spawn, Sea King raiders, sea events, sea hazards and sea life, with the items and the ink slow they need.
    /// It all sits on one switch: with it off the recipes are disabled and the sea-event host is never made.
    /// </summary>
    internal static class LivingWater
    {
        /// <summary>
        /// These stay null until they are assigned. Every reader below checks for null and falls
        /// back to a default, so reading them early is harmless.
        /// </summary>
        internal static Synced<bool> Enabled;
        internal static Synced<float> KrakenHealth;
        internal static Synced<float> KrakenDamage;
        internal static Synced<float> EventRate;
        internal static Synced<bool> Raiders;
        internal static Synced<float> RaiderStrength;

        /// <summary>
        /// On reads false while Enabled is unset, so nothing switches on before the config is
        /// bound. RaidersOn needs both switches.
        /// </summary>
        internal static bool On => Enabled != null && Enabled.Value;
        internal static bool RaidersOn => On && Raiders != null && Raiders.Value;

        /// <summary>
        /// These are clamped reads with defaults for when the entry is unset. For example, an
        /// EventRate of 8 reads as 5, a RaiderStrength of 0.1 reads as 0.25, and an unset
        /// KrakenHealth reads as 16000.
        /// </summary>
        internal static float Rate => EventRate != null ? Mathf.Clamp(EventRate.Value, 0f, 5f) : 1f;
        internal static float Strength => RaiderStrength != null ? Mathf.Clamp(RaiderStrength.Value, 0.25f, 3f) : 1f;
        internal static float KrakenHp => KrakenHealth != null ? Mathf.Clamp(KrakenHealth.Value, 1000f, 200000f) : 16000f;
        internal static float KrakenHit => KrakenDamage != null ? Mathf.Clamp(KrakenDamage.Value, 1f, 1000f) : 125f;

        /// <summary>
        /// These are keys for per-object state in network data. SeenKey is written by LeftBehind
        /// below as a time in whole seconds.
        /// </summary>
        internal const string KindKey = "MP_lw_kind";
        internal const string TierKey = "MP_lw_tier";
        internal const string UntilKey = "MP_lw_until";
        internal const string StateKey = "MP_lw_state";
        internal const string SeenKey = "MP_lw_seen";

        // Prefab names.
        internal const string PlateName = "MP_KrakenPlate";
        internal const string SinewName = "MP_KrakenSinew";
        internal const string InkName = "MP_KrakenInk";
        internal const string BaitName = "MP_KrakenBait";
        internal const string TrophyName = "MP_KrakenTrophy";
        internal const string InkedName = "MP_Inked";

        /// <summary>
        /// Holds the recipes Item actually created, so Apply can flip their enabled flag when the
        /// switch changes.
        /// </summary>
        private static readonly List<Recipe> Recipes = new List<Recipe>();
        /// <summary>
        /// Set by the first complete Register, so the hooks are not subscribed twice and the items
        /// are not added twice.
        /// </summary>
        private static bool _made;

        internal static void Register()
        {
            // When the config is not bound yet, this returns before setting _made, so a later call
            // can still register.
            if (_made || Enabled == null) return;
            _made = true;

            // The one switch: the option itself, and Living Water behind it.
            Shipyard.LivingWaterOn = () => On;
            Fishing.LivingWaterOn = () => On;
            // ShipCombat's test for whether a ship is hostile is handed to SeaRaider.
            ShipCombat.HostileShip = SeaRaider.IsHostile;

            MakeItems();
            MakeInked();

            SeaKraken.Register();
            SeaRaider.Register();
            SeaEvents.Register();
            SeaHazard.Register();

            // Apply is hooked to both config changes and item registration, and is also called
            // now. That way the recipe flags and Kraken health match the setting whichever of
            // these happens first.
            ConfigSync.Changed += Apply;
            ItemManager.OnItemsRegistered += Apply;
            Apply();

            Plugin.Log.LogInfo("Living Water is ready: the Kraken, its spawn, Sea King raiders and sea events, waiting on the Living Water setting.");
        }

        /// <summary>Recipes follow the option; the Kraken's weapon keeps its live health.</summary>
        internal static void Apply()
        {
            // Null entries are skipped. With the switch off, every recorded recipe is disabled,
            // but the items themselves stay registered.
            foreach (var recipe in Recipes) if (recipe != null) recipe.m_enabled = On;
            SeaKraken.ApplyHealth();
            // One long-lived home for the sea-event loop, made the moment the config lands.
            if (On && _host == null) { _host = new GameObject("MP_LivingWater"); UnityEngine.Object.DontDestroyOnLoad(_host); _host.AddComponent<SeaEvents>(); }
        }

        // ----- items ------------------------------------------------------------------------------------

        private static void MakeItems()
        {
            // No requirements are passed for these four items, so they get no recipe. They enter
            // play only by other means, such as the loot lists in Fill.
            Item(PlateName, "SerpentScale", "lw_plate_name", "lw_plate_desc", 50, 2f, new Color(0.62f, 0.32f, 0.22f), null, 0, null);
            Item(SinewName, "Entrails", "lw_sinew_name", "lw_sinew_desc", 50, 0.5f, new Color(0.36f, 0.16f, 0.4f), null, 0, null);
            Item(InkName, "Ooze", "lw_ink_name", "lw_ink_desc", 50, 0.3f, new Color(0.06f, 0.06f, 0.1f), null, 0, null);
            Item(TrophyName, "TrophySerpent", "lw_trophy_name", "lw_trophy_desc", 20, 4f, new Color(0.3f, 0.38f, 0.48f), null, 0, null);

            // Kraken bait: ink, chitin and serpent meat, cooked at the cauldron.
            var bait = Item(BaitName, "Ooze", "lw_bait_name", "lw_bait_desc", 5, 1f, new Color(0.45f, 0.12f, 0.2f), "piece_cauldron", 1,
                new[]
                {
                    new RequirementConfig { Item = InkName, Amount = 4 },
                    new RequirementConfig { Item = "Chitin", Amount = 6 },
                    new RequirementConfig { Item = "SerpentMeat", Amount = 2 }
                });
            // A consumable with no food value and no status effect of its own.
            if (bait?.ItemDrop?.m_itemData?.m_shared != null)
            {
                // The item keeps the source prefab's look, but its type becomes Consumable.
                var s = bait.ItemDrop.m_itemData.m_shared;
                s.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                // The food, stamina, eitr and burn time copied from the source are zeroed and its
                // consume effect is cleared, so using the bait grants none of them.
                s.m_food = 0f; s.m_foodStamina = 0f; s.m_foodEitr = 0f; s.m_foodBurnTime = 0f; s.m_consumeStatusEffect = null;
            }
        }

        /// <summary>
        /// Clones a prefab under a new name with localized text, then sets stack size, weight,
        /// teleport, icon and tint, and records any recipe. Returns null with a warning if the
        /// source prefab is missing or Jotunn refuses the item.
        /// </summary>
        private static CustomItem Item(string name, string from, string nameKey, string descKey, int stack, float weight, Color tint,
            string station, int level, RequirementConfig[] needs = null)
        {
            if (PrefabManager.Instance.GetPrefab(from) == null)
            {
                Plugin.Log.LogWarning($"Living Water has no {from} to shape {name} from, so it is left out.");
                return null;
            }

            var config = new ItemConfig
            {
                Name = Loc.Token(nameKey),
                Description = Loc.Token(descKey),
                Enabled = needs != null
            };
            if (needs != null)
            {
                config.CraftingStation = station;
                config.MinStationLevel = level;
                config.Amount = 1;
                config.Requirements = needs;
            }

            var item = new CustomItem(name, from, config);
            if (!ItemManager.Instance.AddItem(item))
            {
                Plugin.Log.LogWarning($"{name} could not be added to the game, so it is left out.");
                return null;
            }

            var drop = item.ItemDrop;
            if (drop?.m_itemData?.m_shared != null)
            {
                drop.m_itemData.m_shared.m_maxStackSize = stack;
                drop.m_itemData.m_shared.m_weight = weight;
                // Every item made here can be teleported, whatever the source prefab allowed.
                drop.m_itemData.m_shared.m_teleportable = true;
                // Their own icon when it ships.
                var icon = Art.Sprite(name);
                // The icon is replaced only when Art has a sprite under this name; otherwise the
                // source prefab's icons stay.
                if (icon != null) drop.m_itemData.m_shared.m_icons = new[] { icon };
            }

            Tint(item.ItemPrefab, tint);

            // Only recipes that really exist are recorded for Apply to toggle.
            if (item.Recipe?.Recipe != null) Recipes.Add(item.Recipe.Recipe);
            return item;
        }

        /// <summary>Tints a copy of every material so the shared ones stay as they were.</summary>
        private static void Tint(GameObject prefab, Color tint)
        {
            if (prefab == null) return;
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped so effects keep their colours.
                if (r == null || r is ParticleSystemRenderer) continue;
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // Every non-null material is copied, even one without _Color, which keeps its
                    // colour but is no longer shared.
                    var copy = new Material(mats[i]);
                    if (copy.HasProperty("_Color")) copy.SetColor("_Color", tint);
                    mats[i] = copy;
                }
                // Renderer.sharedMaterials returns an array copy, so the edited array has to be
                // assigned back before anything changes on the renderer.
                r.sharedMaterials = mats;
            }
        }

        // ----- shared rules -----------------------------------------------------------------------------

        private static void MakeInked()
        {
            // Builds a stats effect lasting 6 s with a speed modifier of -0.2. It is registered
            // under InkedName so other code can look it up by name, and its icon borrows the ink
            // item's sprite.
            var effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = InkedName;
            effect.m_name = Loc.Token("lw_inked_name");
            effect.m_tooltip = Loc.Token("lw_inked_tip");
            effect.m_icon = Art.Sprite(InkName);
            effect.m_ttl = 6f;
            effect.m_speedModifier = -0.2f;
            // A failure here is only logged, and Register carries on without the slow.
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false)))
                Plugin.Log.LogWarning("The ink slow could not be added, so the Kraken's ink only darkens the water.");
        }

        /// <summary>How strong the Kraken is: a <c>1</c> near spawn to a <c>3</c> far out, and never stronger than the progression allows.</summary>
        internal static int Tier(Vector3 at)
        {
            // Uses horizontal distance from the world origin and ignores height. For example,
            // (3000, y, 4000) is 5000 away, which is tier 2 by distance. With neither key set it
            // comes back as 1, and with only defeated_bonemass set it comes back as 2.
            float distance = new Vector2(at.x, at.z).magnitude;
            int byDistance = distance < 2500f ? 1 : (distance < 5500f ? 2 : 3);
            int ceil = 1;
            if (Key("defeated_bonemass")) ceil = 2;
            // defeated_dragon is checked last, so on its own it raises the cap to 3 even without
            // defeated_bonemass.
            if (Key("defeated_dragon")) ceil = 3;
            return Mathf.Min(byDistance, ceil);
        }

        /// <summary>
        /// Reads false when there is no zone system, for example before a world is loaded.
        /// </summary>
        internal static bool Key(string key)
            => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);

        /// <summary>True where the world map calls the spot ocean.</summary>
        internal static bool Ocean(Vector3 at)
            => WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(at) == Heightmap.Biome.Ocean;

        /// <summary>
        /// Returns the zone system's single global water level and does not use the position. It
        /// falls back to 30 when there is no zone system.
        /// </summary>
        internal static float Water(Vector3 at) => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;

        /// <summary>How far the floor sits below the water here. Only trust this after Ocean(at) says it is ocean.</summary>
        internal static float Depth(Vector3 at)
        {
            // A positive depth means the floor is below the water. For example, a water level of
            // 30 over a floor at -20 gives 50.
            if (ZoneSystem.instance == null) return 0f;
            return Water(at) - Floor(at);
        }

        /// <summary>How high the floor sits at a spot: the higher of the generated height and the ground height, or the water level when neither is known.</summary>
        internal static float Floor(Vector3 at)
        {
            bool found = false;
            float floor = 0f;
            if (WorldGenerator.instance != null) { floor = WorldGenerator.instance.GetHeight(at.x, at.z); found = true; }
            // Takes the higher of the two readings, so the shallower floor wins. For example, a
            // generated height of 10 and a ground height of 12 give 12.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float ground)) { floor = found ? Mathf.Max(floor, ground) : ground; found = true; }
            // With neither height known, the floor is the water level itself, so Depth comes out
            // as 0.
            return found ? floor : Water(at);
        }

        /// <summary>True when the spot is ocean with at least <paramref name="depth"/> of water over its floor.</summary>
        internal static bool Deep(Vector3 at, float depth)
            => Ocean(at) && Depth(at) >= depth;

        /// <summary>True when the spot is deep enough and three rings out to <paramref name="clear"/> around it are ocean at least 8 m deep, optionally away from player bases.</summary>
        internal static bool OpenSea(Vector3 at, float depth, float clear, bool bases)
        {
            // Only the centre has to meet the requested depth; the ring samples use a fixed 8 m.
            if (!Deep(at, depth)) return false;
            for (int ring = 1; ring <= 3; ring++)
            {
                // The rings sit at one, two and three thirds of clear. For example, clear 90 gives
                // radii 30, 60 and 90.
                float radius = clear * ring / 3f;
                for (int i = 0; i < 16; i++)
                {
                    // Sixteen points per ring are spaced 22.5° apart. Rings 1 and 3 are turned
                    // half a step (11.25°), so their points fall between ring 2's. That makes 48
                    // samples in all, and the first failure returns false.
                    float angle = (i + 0.5f * (ring & 1)) * Mathf.PI / 8f;
                    var around = at + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                    if (!Ocean(around) || Depth(around) < 8f) return false;
                }
            }
            if (bases)
            {
                // The base check is made at water level, with clear as the radius.
                var level = at; level.y = Water(at);
                if (EffectArea.IsPointInsideArea(level, EffectArea.Type.PlayerBase, clear) != null) return false;
            }
            return true;
        }

        internal static GameObject Prefab(string name)
        {
            // Returns null before the network scene exists or for an unknown name.
            return ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        }

        internal static GameObject Spawn(string name, Vector3 at, Quaternion facing)
        {
            var prefab = Prefab(name);
            // A plain local Instantiate that returns null when the prefab is missing.
            return prefab != null ? UnityEngine.Object.Instantiate(prefab, at, facing) : null;
        }

        // ----- sound -------------------------------------------------------------------------------------

        private static readonly AudioSource[] Pool = new AudioSource[8];
        /// <summary>
        /// LastPlayed keeps the last play time per name. _secondStart and _thisSecond form a fixed
        /// window that resets once 1 s has passed since it began, not a sliding one.
        /// </summary>
        private static readonly Dictionary<string, float> LastPlayed = new Dictionary<string, float>();
        private static float _secondStart;
        private static int _thisSecond;
        internal const float ShoreDepth = 8f;
        /// <summary>
        /// SoundShare scales the volume of every sound played through Sound.
        /// </summary>
        internal const float SoundShare = 0.55f;
        /// <summary>
        /// Voices must not exceed Pool's length, since Voice indexes Pool up to it.
        /// </summary>
        private const int Voices = 8;

        /// <summary>Plays one of a ZSFX prefab's clips at a point through a small pool of voices, borrowing the prefab's audio source settings.</summary>
        internal static void Sound(string name, Vector3 at, float volume = 1f)
        {
            // Empty names are ignored, and nothing plays while BossFx.NoScreen() reports true.
            if (string.IsNullOrEmpty(name) || BossFx.NoScreen()) return;

            // The rules: each sound at most once every 0.3 s, no more than five in any second.
            var now = Time.time;
            // For example, a name played at 10.0 is refused until 10.3. A window that starts at
            // 10.0 allows five plays until a call at 11.0 or later resets it.
            if (LastPlayed.TryGetValue(name, out var last) && now - last < 0.3f) return;
            if (now - _secondStart >= 1f) { _secondStart = now; _thisSecond = 0; }
            if (_thisSecond >= 5) return;

            var prefab = Prefab(name);
            var zsfx = prefab != null ? prefab.GetComponentInChildren<ZSFX>(true) : null;
            if (zsfx == null || zsfx.m_audioClips == null || zsfx.m_audioClips.Length == 0) return;

            // Random.Range with ints excludes the upper bound, so any clip index can be picked.
            var clip = zsfx.m_audioClips[UnityEngine.Random.Range(0, zsfx.m_audioClips.Length)];
            if (clip == null) return;
            // Settings come from an AudioSource on the ZSFX object first, then from any
            // AudioSource among the prefab's children.
            var source = zsfx.GetComponent<AudioSource>() ?? prefab.GetComponentInChildren<AudioSource>(true);

            var voice = Voice();
            if (voice == null) return;

            // Both limits are updated only after a voice is found, so refused sounds count against
            // neither.
            LastPlayed[name] = now;
            _thisSecond++;
            voice.transform.position = at;
            voice.outputAudioMixerGroup = source != null ? source.outputAudioMixerGroup : null;
            voice.spatialBlend = 1f;
            voice.rolloffMode = source != null ? source.rolloffMode : AudioRolloffMode.Logarithmic;
            voice.minDistance = source != null ? source.minDistance : 5f;
            // Without a source the defaults are 5 m and 120 m. With one, the range is stretched to
            // at least 60 m.
            voice.maxDistance = source != null ? Mathf.Max(source.maxDistance, 60f) : 120f;
            voice.dopplerLevel = 0f;
            // Full 3D with no doppler, and the pitch varies by up to 5% each way.
            voice.pitch = UnityEngine.Random.Range(0.95f, 1.05f);
            // For example, a volume of 1.5 is clamped to 1 and then scaled to 0.55.
            voice.PlayOneShot(clip, Mathf.Clamp01(volume) * SoundShare);
        }

        /// <summary>
        /// Creates up to eight persistent sources on demand and hands out the first one that is not
        /// playing. It returns null when all are busy, and the sound is dropped.
        /// </summary>
        private static AudioSource Voice()
        {
            for (int i = 0; i < Voices; i++)
            {
                if (Pool[i] == null)
                {
                    var host = new GameObject("MP_SeaVoice" + i);
                    UnityEngine.Object.DontDestroyOnLoad(host);
                    Pool[i] = host.AddComponent<AudioSource>();
                    Pool[i].playOnAwake = false;
                }
                if (!Pool[i].isPlaying) return Pool[i];
            }
            return null;
        }

        // ----- messages ---------------------------------------------------------------------------------

        internal static void Tell(Vector3 at, float within, string key, params object[] args)
        {
            var player = Player.m_localPlayer;
            // Only the local player is told, and only when within range.
            if (player == null || Vector3.Distance(player.transform.position, at) > within) return;
            player.Message(MessageHud.MessageType.Center, Loc.T(key, args), 0, null);
        }

        internal static Player NearestPlayer(Vector3 at, float within)
        {
            Player best = null;
            // Starting the search at within means only players strictly closer than that qualify.
            // Dead players are skipped, and on a tie the first one found is kept.
            float bestDy = within;
            foreach (var player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead()) continue;
                float d = Vector3.Distance(player.transform.position, at);
                if (d < bestDy) { bestDy = d; best = player; }
            }
            return best;
        }

        internal static bool AnyPlayerNear(Vector3 at, float within)
            => NearestPlayer(at, within) != null;

        /// <summary>True on the owner only, once no player has been near this object for <paramref name="after"/> seconds.</summary>
        internal static bool LeftBehind(ZNetView view, Vector3 at, float within, float after)
        {
            // Reads false on non-owners, on invalid views and without a ZNet instance.
            if (view == null || !view.IsValid() || !view.IsOwner() || ZNet.instance == null) return false;
            var zdo = view.GetZDO();
            long now = (long)ZNet.instance.GetTimeSeconds();
            long seen = zdo.GetLong(SeenKey, 0);
            // The stamp only moves forward while a player is near. It is stored in whole seconds,
            // and after is truncated the same way, so 60.9 acts as 60.
            if (AnyPlayerNear(at, within)) { if (now > seen) { zdo.Set(SeenKey, now); seen = now; } }
            // An object never seen has a stamp of 0 and never counts as left behind. For example,
            // a stamp of 100 with now at 161 and after 60 returns true.
            return seen > 0 && now - seen > (long)after;
        }

        /// <summary>The ship a player is standing on or steering, if any.</summary>
        internal static Ship ShipOf(Player player)
        {
            if (player == null) return null;
            // The ship being steered is preferred over the one stood on.
            return player.GetControlledShip() ?? player.GetStandingOnShip();
        }

        // ----- drops ----------------------------------------------------------------------------------

        internal static void Drops(GameObject made, List<KeyValuePair<string, int>> drops, string trophy = null)
        {
            // Replaces any existing drop list wholesale. The CharacterDrop is added when missing.
            var character = made.GetComponent<CharacterDrop>() ?? made.AddComponent<CharacterDrop>();
            var list = new List<CharacterDrop.Drop>();
            foreach (var pair in drops)
            {
                var item = PrefabManager.Instance.GetPrefab(pair.Key);
                // Unknown prefab names are skipped silently.
                if (item == null) continue;
                list.Add(new CharacterDrop.Drop
                {
                    m_prefab = item,
                    m_amountMin = Mathf.Max(1, pair.Value / 2),
                    m_amountMax = pair.Value,
                    m_chance = 1f,
                    m_levelMultiplier = true
                });
            }
            if (!string.IsNullOrEmpty(trophy))
            {
                var item = PrefabManager.Instance.GetPrefab(trophy);
                // The trophy drops once per player and does not scale with level.
                if (item != null) list.Add(new CharacterDrop.Drop
                {
                    m_prefab = item, m_amountMin = 1, m_amountMax = 1, m_chance = 1f, m_onePerPlayer = true, m_levelMultiplier = false
                });
            }
            character.m_drops = list;
        }

        /// <summary>Hides a prefab's meshes, for pieces that do their own drawing and would only add their box.</summary>
        internal static void Hide(GameObject made)
        {
            foreach (var rend in made.GetComponentsInChildren<Renderer>(true))
                if (rend != null) rend.forceRenderingOff = true;
        }

        internal static System.Func<T> Once<T>(System.Func<T> make)
        {
            T value = default;
            bool done = false;
            // Each returned function has its own cache. It keeps its first result, even null or
            // default, and never calls make again.
            return () => { if (!done) { done = true; value = make(); } return value; };
        }

        /// <summary>Treasure off a find: a list of loot per tier, each roll capped at its prefab's own stack size.</summary>
        internal static void Fill(Inventory hold, int tier, int rolls, System.Random rng)
        {
            // The lists and amounts are parallel arrays indexed by tier. Index 0 is empty and is
            // never reached, because tier is clamped to 1–3.
            if (hold == null || ObjectDB.instance == null) return;
            string[][] lists = {
                new string[0],
                new[] { "Coins", "Resin", "LeatherScraps", "DeerHide", "BronzeNails", "Amber", "TrophyDeer", "Feathers" },
                new[] { "Coins", "Iron", "Chitin", "IronNails", "Amber", "AmberPearl", "SerpentScale", InkName },
                new[] { "Coins", "Silver", "BlackMetal", "Chitin", "AmberPearl", "Ruby", "SerpentScale", SinewName, BaitName }
            };
            int[][] amounts = {
                new int[0],
                new[] { 30, 10, 8, 4, 10, 2, 1, 6 },
                new[] { 60, 6, 6, 15, 3, 2, 4, 4 },
                new[] { 120, 6, 6, 10, 3, 2, 6, 2, 1 }
            };
            tier = Mathf.Clamp(tier, 1, 3);
            for (int r = 0; r < rolls; r++)
            {
                // A roll whose prefab is missing adds nothing, so fewer stacks than rolls can
                // land.
                int i = rng.Next(lists[tier].Length);
                var item = ObjectDB.instance.GetItemPrefab(lists[tier][i]);
                if (item == null) continue;
                // The base amount is scaled by 0.5 to just under 1.5. For example, Iron at tier 2
                // has a base of 6 and gives 3 to 8, while Coins at tier 3 give 60 to 179 before
                // the stack cap.
                int amount = Mathf.Max(1, (int)(amounts[tier][i] * (0.5 + rng.NextDouble())));
                var drop = item.GetComponent<ItemDrop>();
                int stack = drop != null ? Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize) : 1;
                hold.AddItem(item, Mathf.Min(amount, stack));
            }
        }

        // ----- console ------------------------------------------------------------------------------

        /// <summary>cysara sea kraken | hitbox | spawn | raider | wreck | survivors | merchant | swarm | trader | fisher | serpent | clear | time | wave | spout | whirlpool | drift | ice | fish | whale | shoal</summary>
        internal static List<string> Command(string[] args)
        {
            var lines = new List<string>();
            // args[1] picks the subcommand; when it is missing, the default help is shown.
            string cmd = args != null && args.Length > 1 ? args[1].ToLowerInvariant() : "";
            var player = Player.m_localPlayer;
            // The switch and the local player are checked before any subcommand runs.
            if (!On) { lines.Add("Living Water is off. Turn the Living Water setting on first."); return lines; }
            if (player == null) { lines.Add("There is nobody here to show it to."); return lines; }

            // Many subcommands aim 60 m along the player's facing.
            var ahead = player.transform.position + player.transform.forward * 60f;
            switch (cmd)
            {
                case "kraken":
                    lines.Add(SeaKraken.Summon(ahead, player.transform.position) ? "The water bulges 60 m ahead. Here it comes." : "The Kraken would not come. It needs open ocean, 10 m deep or more and away from land, ahead of you.");
                    break;
                case "hitbox":
                case "hitboxes":
                    lines.Add(KrakenBody.ToggleBoxes());
                    break;
                case "raider":
                    // The raider is placed 110 m ahead, but its tier comes from the player's
                    // position. Spawn, by contrast, uses the point ahead.
                    lines.Add(SeaRaider.Launch(player.transform.position + player.transform.forward * 110f, Tier(player.transform.position), player.transform.position, SeaRaider.Crew.Auto, null) != null
                        ? "A Sea King raider is out there, 110 m ahead."
                        : "No raider could be put on the water there.");
                    break;
                case "spawn":
                    lines.Add("Octopus spawn: " + SeaKraken.Spawns(ahead, Tier(ahead), 4) + " climbed out of the water.");
                    break;
                case "wave": case "spout": case "whirlpool": case "drift": case "ice":
                {
                    var ship = ShipOf(player);
                    // wave is 1, spout 2, whirlpool 3 and ice 5; drift falls through to 4.
                    int kind = cmd == "wave" ? 1 : cmd == "spout" ? 2 : cmd == "whirlpool" ? 3 : cmd == "ice" ? 5 : 4;
                    // The ship is checked before the hazards setting, so with no ship that message
                    // wins.
                    if (ship == null) { lines.Add("Stand on or steer a ship first. Hazards come at the ship."); break; }
                    if (!SeaTime.HazardsOn) { lines.Add("Sea hazards is off. Turn the Sea hazards setting on first."); break; }
                    lines.Add(SeaHazard.Start(kind, ship) ? "A " + cmd + " is coming at your ship." : "That hazard needs deep water ahead of the ship.");
                    break;
                }
                case "fish":
                case "whale":
                case "shoal":
                {
                    var ship = ShipOf(player);
                    // With no ship it stops at once and SeaLife is not called.
                    bool did = ship != null && (cmd == "fish" ? SeaLife.Jump(ship) : cmd == "whale" ? SeaLife.Whale(ship) : SeaLife.Shoal(ship));
                    lines.Add(did ? "Look over the side." : ship == null ? "Stand on or steer a ship first." : "Nothing came up. It needs deeper water, and a shoal needs Fishing minigame on too.");
                    break;
                }
                case "clear":
                    lines.Add("Cleared " + SeaEvents.ClearAll() + " sea things near you.");
                    break;
                case "wreck": case "survivors": case "merchant":
                case "swarm": case "trader": case "fisher": case "serpent":
                    // The event name is passed to SeaEvents exactly as typed, in lower case.
                    lines.Add(SeaEvents.Start(cmd, ahead)
                        ? "Started a " + cmd + " event 60 m ahead."
                        : "That event needs open water ahead.");
                    break;
                case "time":
                    // SeaTime gets the whole argument array.
                    lines.AddRange(SeaTime.Command(args));
                    break;
                default:
                    lines.Add("cysara sea kraken | hitbox | spawn | raider | wreck | survivors | merchant | swarm | trader | fisher | serpent | clear");
                    lines.Add("cysara sea time [0 to 100] | wave | spout | whirlpool | drift | ice | fish | whale | shoal");
                    break;
            }
            return lines;
        }

        /// <summary>
        /// Uses up to two decimals and a dot separator everywhere. For example, 3 gives "3" and
        /// 1.234 gives "1.23".
        /// </summary>
        internal static string Format(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>True when the thing's prefab name is exactly <paramref name="prefab"/>: works on live and Instantiate-cloned objects alike.</summary>
        internal static bool Is(Character character, string prefab)
            => character != null && Utils.GetPrefabName(character.gameObject) == prefab;
        /// <summary>
        /// The same test for a bare GameObject.
        /// </summary>
        internal static bool Is(GameObject thing, string prefab)
            => thing != null && Utils.GetPrefabName(thing) == prefab;

        /// <summary>
        /// Assigned only in Apply.
        /// </summary>
        private static GameObject _host;
    }
}
