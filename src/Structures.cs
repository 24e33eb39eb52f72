using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class Structures
    {
        private const string ReinforcedChestName = "MP_ChestReinforced";
        private const string BaseChest = "piece_chest_wood";

        internal static void Register()
        {
            // clone the vanilla wooden chest so the piece mesh, physics and storage all come for free.
            var clone = PrefabManager.Instance.CreateClonedPrefab(ReinforcedChestName, BaseChest);
            // A null clone means the base prefab could not be found. The method returns before any
            // tracking or registration, so nothing refers to a half-built piece.
            if (clone == null)
            {
                Plugin.Log.LogWarning(
                    "Could not clone 'piece_chest_wood'; the reinforced chest will be unavailable.");
                return;
            }

            // bigger interior, same storage logic underneath.
            var container = clone.GetComponent<Container>();
            if (container != null)
            {
                container.m_name = Loc.Token("featb_chest_name");
                // An 8 by 4 grid gives 32 slots.
                container.m_width = 8;
                container.m_height = 4;
            }

            // hammer palette, furniture tab, so it shows up where a player expects to build a chest.
            var piece = new CustomPiece(clone, false, new PieceConfig
            {
                Name = Loc.Token("featb_chest_name"),
                Description = Loc.Token("featb_chest_desc"),
                Icon = Art.Sprite(ReinforcedChestName),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Furniture,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "FineWood", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "Iron", Amount = 4, Recover = true },
                },
            });
            // The piece is tracked before AddPiece, so it is tracked even if AddPiece returns
            // false.
            Features.TrackChest(piece);
            if (PieceManager.Instance.AddPiece(piece)) Plugin.Log.LogInfo("Registered Reinforced Chest.");
        }
    }

    // Summer heat: stand in the strongest sun and you warm up.
    internal static class SummerHeat
    {
        internal static Synced<bool> Enabled;
        internal const string EffectName = "MP_SummerWarm";
        internal const float StaminaRegen = 0.85f;   // a slower stamina refill while warm
        // what counts as peak sun, as a fraction of the day.
        internal const float NoonFrom = 0.4f;
        internal const float NoonTo = 0.6f;
        // seconds of being in the sun that earn warm.
        internal const float SunNeeded = 20f;
        // seconds under cover before the warm fades.
        internal const float ShadeNeeded = 8f;
        // getting wet or drinking a potion buys this many seconds of not heating up.
        internal const float CoolFor = 120f;
        /// <summary>
        /// This is the radius of the overlap sphere. Any collider whose parent has a TreeBase
        /// within 3.5 units of the player's position counts as shade.
        /// </summary>
        private const float TreeShade = 3.5f;        // that close to a TreeBase collider counts as shaded

        private static SE_Stats _made;
        private static bool _added;
        private static float _sun;
        private static float _shade;
        private static float _coolUntil;
        private static readonly int StatusHash = "MP_SummerWarm".GetStableHashCode();
        // we have no icon image of our own, so the warm status borrows one from a vanilla status we resemble.
        private static readonly string[] IconFrom = { "Warm", "Burning", "Rested" };
        /// <summary>
        /// A fixed buffer of 24 is shared by every Shaded call. OverlapSphereNonAlloc fills at most
        /// 24 hits, so in dense spots a tree beyond the first 24 colliders is not seen.
        /// </summary>
        private static readonly Collider[] Nearby = new Collider[24];
        private static float _last = -1f;
        // roofs and buildings count as shade, so the mask covers default, static, pieces and vehicles.
        private static int _roofMask = -1;
        // standing close to a tree counts as shade: the trunk colliders are looked up around the player.
        private static int _treeMask = -1;

        internal static bool Warm(Player player) =>
            player != null && player.GetSEMan() != null && player.GetSEMan().HaveStatusEffect(StatusHash);

        /// <summary>
        /// Both ends are inclusive. With a day fraction of 0.4 to 0.6, the peak is the middle fifth
        /// of the day.
        /// </summary>
        internal static bool Noon(float fraction) => fraction >= NoonFrom && fraction <= NoonTo;

        internal static bool HotLand(Heightmap.Biome biome) =>
            biome == Heightmap.Biome.Meadows || biome == Heightmap.Biome.Plains || biome == Heightmap.Biome.AshLands;

        // swimming, standing in water, being soaked, or a potion in the status list.
        internal static bool Cooled(Player player)
        {
            if (player.IsSwimming() || player.InWater()) return true;
            var seman = player.GetSEMan();
            if (seman == null) return false;
            if (seman.HaveStatusEffect(SEMan.s_statusEffectWet)) return true;
            var effects = seman.GetStatusEffects();
            for (int i = 0; i < effects.Count; i++)
            {
                StatusEffect effect = effects[i];
                // An ordinal prefix match means any status whose object name starts with "Potion_"
                // counts as cooling.
                if (effect != null && effect.name != null && effect.name.StartsWith("Potion_", System.StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        internal static bool Shaded(Player player)
        {
            if (player.InInterior() || player.InShelter()) return true;
            // The masks are resolved once, on the first call. The -1 sentinel marks them as not
            // yet looked up, since GetMask returns a non-negative mask.
            if (_roofMask < 0)
            {
                _roofMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");
                _treeMask = LayerMask.GetMask("Default", "static_solid", "Default_small");
            }
            // anything above the player's head counts as a roof.
            if (Physics.SphereCast(player.transform.position + Vector3.up * 2f, 0.4f, Vector3.up, out _, 60f,
                    _roofMask, QueryTriggerInteraction.Ignore))
                return true;
            int count = Physics.OverlapSphereNonAlloc(player.transform.position, TreeShade, Nearby, _treeMask,
                QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider collider = Nearby[i];
                if (collider != null && collider.GetComponentInParent<TreeBase>() != null) return true;
            }
            return false;
        }

        internal static bool InTheSun(Player player)
        {
            if (player == null || player.IsDead() || EnvMan.instance == null) return false;
            if (!HotLand(player.GetCurrentBiome())) return false;
            if (!Noon(EnvMan.instance.GetDayFraction())) return false;
            // Rain or night stops heating, but it does not reset the sun count directly. That
            // count is reset in Tick when this returns false.
            if (EnvMan.IsWet() || !EnvMan.IsDaylight()) return false;
            return !Shaded(player);
        }

        internal static void Tick(bool seasonsActive)
        {
            Player player = Player.m_localPlayer;
            float now = Time.time;
            // Falls back to a one-second step on the first tick, and caps the gap at five seconds.
            // A hitch or a paused game therefore banks at most five seconds of sun or shade, so
            // one long frame cannot grant or drop the warm status alone.
            float dt = _last < 0f ? 1f : Mathf.Clamp(now - _last, 0f, 5f);
            _last = now;
            // The clock is read and stored before the player check. After a stretch with no local
            // player, the next real step is still capped rather than measured from a stale time.
            if (player == null) return;
            bool want = seasonsActive && Seasons.Is(Enabled, Seasons.Season.Summer);
            if (!want)
            {
                _sun = 0f;
                Drop(player);
                return;
            }
            // Cooling comes before the sun check and restarts the 120 second window on every tick
            // it holds. A player who stays soaked keeps pushing the window forward, and heating
            // resumes only 120 seconds after the last wet or potion tick.
            if (Cooled(player))
            {
                _coolUntil = now + CoolFor;
                _sun = 0f;
                Drop(player);
                return;
            }
            // During the cool window banked sun is wiped but shade is not counted, and an existing
            // warm status is left alone. Cooled has already dropped it on the tick that opened the
            // window.
            if (now < _coolUntil)
            {
                _sun = 0f;
                return;
            }
            if (InTheSun(player))
            {
                _shade = 0f;
                _sun += dt;
                // The Warm check stops the status being re-added every tick once the sun count
                // passes 20 seconds. The counter keeps growing while the player stays out.
                if (_sun >= SunNeeded && !Warm(player)) Give(player);
                return;
            }
            // Any tick out of the sun resets the sun count to zero, so 20 seconds must be
            // unbroken. Shade builds up separately, and warm drops after 8 seconds of it, for
            // example eight one-second ticks.
            _sun = 0f;
            _shade += dt;
            if (_shade >= ShadeNeeded) Drop(player);
        }

        private static void Drop(Player player)
        {
            // Removal only happens if the status is present, so Drop is safe to call every tick.
            if (Warm(player)) player.GetSEMan().RemoveStatusEffect(StatusHash, true);
        }

        private static void Give(Player player)
        {
            var effect = Made();
            // The status is added only if Made returned one. Made currently always builds it, so
            // this is a guard.
            if (effect != null) player.GetSEMan().AddStatusEffect(effect, true, 0, 0f);
        }

        // writes the warm status straight through the same switch the summer runs.
        internal static void Force(Player player, bool on)
        {
            if (player == null) return;
            if (on) Give(player);
            else Drop(player);
            // Both counters are reset so that the next Tick starts fresh, whether the status was
            // forced on or off. A forced-on warm will still be dropped after 8 seconds of shade.
            _sun = 0f;
            _shade = 0f;
        }

        internal static float SunSeconds => _sun;

        // forget the cooling and the banked sun, for a fresh run
        internal static void ClearCool()
        {
            _coolUntil = 0f;
            _sun = 0f;
            _shade = 0f;
        }

        // the status effect, made lazily on first use.
        private static SE_Stats Made()
        {
            // The SE_Stats is built only once. The ObjectDB steps below run on every call, because
            // ObjectDB can be rebuilt, for example on a world load, and the entry would be lost.
            if (_made == null)
            {
                _made = ScriptableObject.CreateInstance<SE_Stats>();
                _made.name = EffectName;
                _made.m_name = Loc.Token("weather1125_warm");
                _made.m_tooltip = Loc.Token("weather1125_warm_tip");
                _made.m_startMessage = Loc.Token("weather1125_warm_start");
                _made.m_startMessageType = MessageHud.MessageType.TopLeft;
                // no time limit: Drop removes the status once the player cools down or stays in shade.
                _made.m_ttl = 0f;
                _made.m_staminaRegenMultiplier = StaminaRegen;
            }
            var odb = ObjectDB.instance;
            if (odb != null && odb.m_StatusEffects != null)
            {
                // The icon is copied from the first status in the list that exists and has an
                // icon. If none do, the icon stays null and the lookup is tried again on the next
                // call.
                if (_made.m_icon == null)
                    foreach (string icon in IconFrom)
                    {
                        StatusEffect source = odb.GetStatusEffect(icon.GetStableHashCode());
                        if (source != null && source.m_icon != null) { _made.m_icon = source.m_icon; break; }
                    }
                // The Contains check stops the same instance from being added twice to ObjectDB's
                // list.
                if (!odb.m_StatusEffects.Contains(_made)) odb.m_StatusEffects.Add(_made);
            }
            // register through Jotunn once.
            if (!_added)
            {
                // The flag is set before the call. A throw from Jotunn is therefore logged once
                // and not retried, and the effect still works through the direct ObjectDB add.
                _added = true;
                try { Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(_made, false)); }
                catch (System.Exception e) { Plugin.Log.LogWarning("Summer heat could not register its Warm status with Jotunn, it still works on this game: " + e.Message); }
            }
            return _made;
        }
    }

    internal sealed class Hornswoggle
    {
        internal float Range = 16f;        // how far the field reaches along the player's facing
        internal float Lasts = 6f;        // how long the slow lasts, seconds
        /// <summary>
        /// Describe shows this as a rounded percent, for example 0.35 becomes 35.
        /// </summary>
        internal float Slow = 0.35f;       // slow strength, shown as a percent
        internal float Cooldown = 45f;     // seconds between uses
        internal Color Tint = new Color(1f, 0.42f, 0.78f, 1f);

        internal string Describe() => Loc.T("legend_power_melbelio_sassbreaker_horn",
            OdinsGungnirGifts.KeyText(MelbelioSassbreaker.HornKey),
            Mathf.RoundToInt(Range).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Slow * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Lasts).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Cooldown).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    internal sealed class UnicornHerd
    {
        internal int Herd = 5;             // impact bursts per use
        internal float Width = 12f;        // lane width
        internal float Length = 24f;       // how far down the lane the herd reaches
        internal float Share = 0.6f;       // share of the weapon's might each burst carries
        internal float Push = 120f;        // impact push
        internal float Cooldown = 90f;     // seconds between uses
        internal Color Tint = new Color(1f, 0.42f, 0.78f, 1f);

        internal string Describe(ItemDrop.ItemData item) => Loc.T("legend_power_melbelio_sassbreaker_herd",
            OdinsGungnirGifts.KeyText(MelbelioSassbreaker.HerdKey),
            Herd.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Width).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Cooldown).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    internal sealed class ShinyFinish
    {
        internal float Radius = 12f;        // around the hit point
        internal int Waves = 3;             // echo strikes
        internal float Delay = 0.8f;        // seconds between the echoes
        internal float Share = 0.7f;        // share of the weapon's might each echo carries
        internal float Cooldown = 60f;       // seconds between uses
        internal Color Tint = new Color(1f, 0.42f, 0.78f, 1f);

        internal string Describe(ItemDrop.ItemData item) => Loc.T("legend_power_melbelio_sassbreaker_finish",
            OdinsGungnirGifts.KeyText(MelbelioSassbreaker.FinishKey),
            Waves.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Radius).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    internal sealed class NoEncore
    {
        internal int Chain = 3;
        internal float Window = 2f;
        internal int Bursts = 3;            // impacts the encore lands
        internal float Gap = 3.5f;          // spacing between the encore's impacts
        internal float Radius = 3f;
        internal float Share = 0.45f;       // share of the weapon's might per burst
        internal int Shards = 6;            // lightning splits per burst
        internal float ShardShare = 0.15f;   // each split's share
        internal float ShardSpeed = 22f;
        internal string Shard = "projectile_splitner_lightning";
        internal float Push = 80f;
        internal float Cooldown = 5f;
        internal string Sound = "sfx_firework_explode";

        internal string Describe(ItemDrop.ItemData item) => Loc.T("legend_power_melbelio_sassbreaker_encore",
            Chain.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Window.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
            Bursts.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Shards.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    internal sealed class GlitterStorm
    {
        internal float Reach = 7f;
        internal float Time = 0.3f;       // seconds between the bursts down the line
        internal float Lane = 1.4f;
        internal float Share = 0.6f;       // share of the weapon's might per burst
        internal float Push = 60f;         // impact push each burst lands with
        internal int Shards = 8;           // lightning splits per burst
        internal float ShardShare = 0.15f; // each split's share
        internal float ShardSpeed = 20f;
        internal string Shard = "projectile_splitner_lightning";
        internal float Cooldown = 6f;
        internal string Look = "vfx_HitSparks";
        internal string Sound = "sfx_weapons_lightning_impact";

        internal string Describe(ItemDrop.ItemData item) => Loc.T("legend_power_melbelio_sassbreaker_storm",
            Mathf.RoundToInt(Reach).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Shards.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Cooldown).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    internal sealed class FourthWallPoke
    {
        internal int Spears = 4;
        internal float Angle = 12f;         // degrees between the bearings
        internal float Cooldown = 5f;
        internal string Look = "vfx_Firework_Rocket_Cyan";
        internal string Sound = "sfx_haldor_laugh";
        internal Color Tint = new Color(1f, 0.42f, 0.78f, 1f);

        internal string Describe() => Loc.T("legend_power_melbelio_sassbreaker_poke",
            Spears.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Mathf.RoundToInt(Cooldown).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
