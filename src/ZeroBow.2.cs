using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace CysaRa.Content
{
    /// <summary>
    /// The Winter Yew's powers on the bow: frost arrows that shatter where they land, hoarfrost that counts hits on a body, frost wolves on the secondary attack, and the ice lance and the blizzard volley on a held full draw.
    /// </summary>
    [HarmonyPatch]
    internal static class ZeroBow
    {
        /// <summary>
        /// The name tails of the prefabs the yew's powers make.
        /// </summary>
        internal const string ShardTail = "_Shard";
        /// <summary>
        /// These tails are added to the legend's prefab name, so each power's clone gets a distinct
        /// prefab name.
        /// </summary>
        internal const string LanceTail = "_IceLance";
        internal const string HailTail = "_Hail";
        internal const string WolfTail = "_FrostWolf";

        /// <summary>
        /// The draw that counts as full.
        /// </summary>
        private const float Full = 0.999f;

        /// <summary>
        /// A shot taken at the loose is forgotten after this many seconds, so a later arrow is not sent down its path.
        /// </summary>
        private const float Stale = 2.5f;

        /// <summary>
        /// The status that says a hit came from this mod's own scripts and nothing should count it again.
        /// </summary>
        private static bool _quiet;

        /// <summary>
        /// Whether the Lance and the Blizzard were already said ready during this full draw.
        /// </summary>
        private static bool _saidLance;
        private static bool _saidBlizzard;

        /// <summary>
        /// The shot taken at the loose, and the draw it was taken at.
        /// </summary>
        private static Shot _next;
        /// <summary>
        /// The draw is read at the loose, because by the time the projectile is set up the draw has
        /// reset.
        /// </summary>
        private static float _draw;

        /// <summary>
        /// True while a hit is one this mod has scripted, so the weapon's own on-hit never counts it.
        /// </summary>
        internal static bool Quiet
        {
            get { return _quiet; }
        }

        /// <summary>
        /// The state of a power on a legend, null when the legend lacks it.
        /// </summary>
        private static T Power<T>(Legend legend, string name) where T : class
        {
            return LegendLibrary.StateOf<T>(legend, name);
        }

        /// <summary>
        /// The weapon in hand when it is a drawn bow carrying one of this weapon's powers, and when the player holding it is this machine's user.
        /// </summary>
        private static bool Mine(Player player, out ItemDrop.ItemData held, out Legend legend)
        {
            held = null;
            legend = null;

            // Only this machine's player counts. Every piece of state here is static, so one local
            // user is assumed.
            if (player == null || player != Player.m_localPlayer) return false;

            held = player.GetCurrentWeapon();
            legend = held != null ? SupporterLegendaries.Of(held) : null;

            // The bow-draw check keeps this to drawn bows, even when the legend sits on another
            // kind of weapon.
            if (legend == null || held.m_shared == null || held.m_shared.m_attack == null || !held.m_shared.m_attack.m_bowDraw) return false;

            return Power<FrostArrows>(legend, "frost_arrows") != null || Power<FrostWolves>(legend, "frost_wolves") != null || Power<Hoarfrost>(legend, "hoarfrost") != null || Power<BlizzardVolley>(legend, "blizzard_volley") != null || Power<IceLance>(legend, "ice_lance") != null;
        }

        /// <summary>
        /// Strikes a foe with the given damage and push, marked quiet so the weapon's own on-hit does not count it.
        /// </summary>
        internal static void Hush(Player player, ItemDrop.ItemData item, Character who, HitData.DamageTypes bite, float push, Vector3 away)
        {
            if (player == null || item == null || who == null || !LegendPowers.Foe(player, who)) return;

            // The earlier value is saved and put back in finally, so a nested Hush or an exception
            // cannot leave Quiet stuck on or switched off too early.
            bool quiet = _quiet;
            _quiet = true;

            try
            {
                OdinsTwinBlades.Strike(player, item, who, bite, push, away);
            }
            finally
            {
                _quiet = quiet;
            }
        }

        /// <summary>
        /// How long the full draw has been held, or zero when it is not full.
        /// </summary>
        private static float Held(Player player)
        {
            if (_fullSince < 0) return 0;
            // The draw is checked again here, because Tick may not have run since the draw
            // dropped.
            if (player.GetAttackDrawPercentage() < Full) return 0;
            return Time.time - _fullSince;
        }

        /// <summary>
        /// How long the full draw has been held, and the holds at which the Lance and the Blizzard come out, -1 for one that is not ready.
        /// </summary>
        internal static bool HoldMarks(Player player, out float held, out float lance, out float volley)
        {
            held = 0;
            lance = -1;
            volley = -1;

            Legend legend;
            ItemDrop.ItemData item;
            if (!Mine(player, out item, out legend)) return false;

            IceLance spear = Power<IceLance>(legend, "ice_lance");
            BlizzardVolley storm = Power<BlizzardVolley>(legend, "blizzard_volley");

            // The Lance depends on the shared legend charge, while the Blizzard has its own Ready
            // state.
            if (spear != null && spear.Made != null && LegendCharge.Ready) lance = spear.Hold;
            if (storm != null && storm.Made != null && storm.Ready) volley = storm.Hold;

            // False means no hold mark needs to be shown at all.
            if (lance < 0 && volley < 0) return false;

            held = Held(player);
            return true;
        }

        /// <summary>
        /// Watches the full draw and says once when the Lance or the Blizzard is ready.
        /// </summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            Legend legend;
            ItemDrop.ItemData item;
            if (!Mine(player, out item, out legend))
            {
                // Switching weapon resets the hold timer. The said flags are kept until the draw
                // drops or the shot is loosed.
                _fullSince = -1;
                return;
            }

            if (player.GetAttackDrawPercentage() < Full)
            {
                _fullSince = -1;
                _saidLance = false;
                _saidBlizzard = false;
                return;
            }

            // The hold is timed from the first frame the draw reads as full.
            if (_fullSince < 0) _fullSince = Time.time;
            float held = Time.time - _fullSince;

            IceLance spear = Power<IceLance>(legend, "ice_lance");
            BlizzardVolley storm = Power<BlizzardVolley>(legend, "blizzard_volley");

            // Said once, when the choice is offered.
            if (spear != null && spear.Made != null && !_saidLance && LegendCharge.Ready && held >= spear.Hold)
            {
                _saidLance = true;
                LegendKit.Shout(player, "legend_zero_lance_ready");
                // The early return delays the Blizzard notice by at least a frame. With equal
                // holds the Lance is announced first.
                return;
            }

            if (storm != null && storm.Made != null && !_saidBlizzard && storm.Ready && held >= storm.Hold)
            {
                _saidBlizzard = true;
                LegendKit.Say(player, "legend_zero_blizzard_ready");
            }
        }

        /// <summary>
        /// The secondary attack with the bow idle lets the frost wolves loose.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static void Wolves(Player __instance, bool secondaryAttack)
        {
            if (!secondaryAttack || __instance == null || __instance != Player.m_localPlayer) return;

            ItemDrop.ItemData item;
            Legend legend;
            if (!Mine(__instance, out item, out legend)) return;

            FrostWolves wolves = Power<FrostWolves>(legend, "frost_wolves");
            if (wolves == null || __instance.IsDead() || __instance.IsDrawingBow() || __instance.GetAttackDrawPercentage() > 0 || __instance.InAttack() || __instance.InDodge() || __instance.IsStaggering() || __instance.IsAttached() || __instance.IsSwimming() || __instance.IsTeleporting()) return;

            try
            {
                wolves.Loose(__instance, item, legend);
            }
            catch (Exception error)
            {
                LegendKit.Warn("the frost wolves stayed home", error);
            }
        }

        /// <summary>
        /// Once a shot begins to be loosed, with the draw still in hand. The hold decides which shot the Projectile created a moment later becomes.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static void Loosed(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            // Only a primary attack that actually started chooses a special shot.
            if (!__result || secondaryAttack) return;

            Player player = __instance as Player;

            Legend legend;
            ItemDrop.ItemData item;
            if (!Mine(player, out item, out legend)) return;

            _draw = player.GetAttackDrawPercentage();
            float held = Held(player);

            // Plain is set first, so any early exit below still leaves a plain shot on record.
            _next = Shot.Plain;
            _nextAt = Time.time;

            IceLance spear = Power<IceLance>(legend, "ice_lance");
            BlizzardVolley storm = Power<BlizzardVolley>(legend, "blizzard_volley");

            // The Lance is read first and spends the charge here; the Blizzard spends nothing here.
            if (spear != null && spear.Made != null && LegendCharge.Ready && held >= spear.Hold)
            {
                // The charge is spent at the loose, before the spear exists. If Loose later fails,
                // the charge is already gone.
                LegendCharge.Spend();
                _next = Shot.Lance;
                LegendFlourish.Fired(legend);
                LegendHold.Loosed(legend.Prefab, true);
            }
            else if (storm != null && storm.Made != null && storm.Ready && held >= storm.Hold)
            {
                _next = Shot.Blizzard;
            }

            // Reset after each loose, so the next draw has to be held in full again.
            _fullSince = -1;
            _saidLance = false;
            _saidBlizzard = false;
        }

        /// <summary>
        /// When the arrow is set up: the Lance takes its place, the Blizzard goes out with it, and the arrow's hit becomes the shatter.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static void Flew(Projectile __instance, Character owner, Vector3 velocity, ItemDrop.ItemData item)
        {
            // Only energy projectiles from the local player are taken over; other projectiles pass
            // by.
            if (__instance == null || item == null || owner == null || owner != Player.m_localPlayer || !LegendEnergy.IsEnergy(__instance)) return;

            Player player = owner as Player;

            Legend legend;
            ItemDrop.ItemData held;
            // The item has to be the one in hand, so a projectile set up for another item is left
            // alone.
            if (!Mine(player, out held, out legend) || held != item) return;

            // The shot recorded at the loose is used only within 2.5 s, and it is cleared at once,
            // so it is used once.
            Shot what = (Time.time - _nextAt) <= Stale ? _next : Shot.Plain;
            _next = Shot.Plain;
            // The draw is copied before any of it is used, since a new loose can overwrite _draw.
            float draw = _draw;

            try
            {
                FrostArrows arrows = Power<FrostArrows>(legend, "frost_arrows");

                if (what == Shot.Lance)
                {
                    IceLance spear = Power<IceLance>(legend, "ice_lance");
                    if (spear != null && spear.Loose(player, item, __instance, velocity, arrows))
                    {
                        LegendKit.Shout(player, "legend_zero_lance_loosed");
                        // Return only when the spear took the arrow's place. If Loose failed, the
                        // arrow carries on as a plain frost arrow.
                        return;
                    }
                }

                // The Blizzard goes out alongside the arrow; the arrow itself still shatters as
                // usual.
                if (what == Shot.Blizzard) Power<BlizzardVolley>(legend, "blizzard_volley")?.Loose(player, item);

                Hoarfrost frost = Power<Hoarfrost>(legend, "hoarfrost");

                // The arrow's hit is taken over, once; water is ignored.
                bool[] spent = new bool[1];

                // This replaces any m_onHit set before, so the shatter and the hoarfrost count are
                // the arrow's only hit behaviour.
                __instance.m_onHit = (Collider hit, Vector3 point, bool water) =>
                {
                    if (spent[0] || water) return;
                    spent[0] = true;
                    Landed(player, item, hit, point, velocity, draw, arrows, frost);
                };
            }
            catch (Exception error)
            {
                LegendKit.Warn("the Winter Yew's shot failed", error);
            }
        }

        /// <summary>
        /// The shatter where the arrow lands, then the hoarfrost count when it struck a foe.
        /// </summary>
        private static void Landed(Player player, ItemDrop.ItemData item, Collider hit, Vector3 point, Vector3 velocity, float draw, FrostArrows arrows, Hoarfrost frost)
        {
            if (player == null || item == null) return;

            try
            {
                Character body = LegendKit.Struck(hit);
                // A dead body or a non-foe still gets the shatter at the point, but with no target
                // and no hoarfrost count.
                bool foe = body != null && !body.IsDead() && LegendPowers.Foe(player, body);

                arrows?.Shatter(player, item, foe ? body : null, point, velocity, draw);

                if (foe) frost?.Land(player, item, body, arrows);
            }
            catch (Exception error)
            {
                LegendKit.Warn("the Winter Yew's arrow did not shatter", error);
            }
        }

        /// <summary>
        /// A projectile marked quiet has its hit left uncounted.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static void Striking(Projectile __instance)
        {
            // Set for each projectile hit from a marker component. A prefix runs before OnHit, so
            // on-hit logic called inside sees the flag.
            _quiet = __instance != null && __instance.GetComponent<ZeroBowQuiet>() != null;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static void Struck()
        {
            // Cleared after OnHit ends, so the flag only covers that one hit.
            _quiet = false;
        }

        /// <summary>
        /// When the draw filled, or -1 when it has not.
        /// </summary>
        private static float _fullSince = -1;

        /// <summary>
        /// Which shot the current hold means, taken at the loose.
        /// </summary>
        private enum Shot
        {
            Plain,
            Lance,
            Blizzard
        }

        /// <summary>
        /// It starts far in the past, so no shot counts as recent before the first loose.
        /// </summary>
        private static float _nextAt = -100;
    }

    /// <summary>
    /// The shared ground of the Winter Yew's powers: each reads its numbers from a legend's definition, clamped to its limits.
    /// </summary>
    internal abstract class YewClass : LegendPowerClass
    {
        /// <summary>
        /// A power that makes a new network prefab works only on a shipped legendary, not in a slot.
        /// </summary>
        protected static bool Shipped(Legend legend, string name, List<string> problems)
        {
            // A slot number of zero or less means a shipped legendary, which may own network
            // prefabs.
            if (legend.Slot <= 0) return true;

            problems.Add("legend " + legend.Id + " " + name + " makes a new network prefab, so it works only on a shipped legendary, not in a slot");
            return false;
        }

        /// <summary>
        /// The value from the definition, or the current value when the key is absent, clamped to
        /// low and high.
        /// </summary>
        protected static float Num(Dictionary<string, object> p, string key, float now, float low, float high)
        {
            return Mathf.Clamp(LegendDefinitions.Num(p, key, now), low, high);
        }

        protected static int Int(Dictionary<string, object> p, string key, int now, int low, int high)
        {
            // Mathf.Clamp takes the lower bound when low is above high.
            return Mathf.Clamp(LegendDefinitions.Int(p, key, now), low, high);
        }
    }

    internal sealed class FrostArrowsClass : YewClass
    {
        internal const string Key = "frost_arrows";

        internal override string Name
        {
            get { return Key; }
        }
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Key, problems)) return null;

            FrostArrows arrows = new FrostArrows();
            arrows.Shards = Int(p, "shards", arrows.Shards, 1, 16);
            arrows.Share = Num(p, "share", arrows.Share, 0, 2);
            arrows.Cone = Num(p, "cone", arrows.Cone, 0, 90);
            arrows.Speed = Num(p, "speed", arrows.Speed, 5, 120);
            arrows.Life = Num(p, "life", arrows.Life, 0.1f, 5);
            arrows.Draw = Num(p, "draw", arrows.Draw, 0, 1);
            arrows.Push = Num(p, "push", arrows.Push, 0, 300);
            arrows.Source = LegendDefinitions.Str(p, "source", arrows.Source);
            arrows.Hit = LegendDefinitions.Str(p, "hit", arrows.Hit);
            return arrows;
        }
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            FrostArrows arrows = state as FrostArrows;
            return arrows == null ? "" : arrows.Forge(legend);
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            FrostArrows arrows = state as FrostArrows;
            return arrows != null && arrows.Made != null ? arrows.Describe(item) : "";
        }
    }

    internal sealed class FrostWolvesClass : YewClass
    {
        internal const string Key = "frost_wolves";

        internal override string Name
        {
            get { return Key; }
        }
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Key, problems)) return null;

            FrostWolves wolves = new FrostWolves();
            wolves.Wolves = Int(p, "wolves", wolves.Wolves, 1, 8);
            // The grown count has Wolves as its floor, so it is never below the base count.
            wolves.GrownWolves = Int(p, "grown_wolves", wolves.GrownWolves, wolves.Wolves, 10);
            wolves.Range = Num(p, "range", wolves.Range, 4, 60);
            wolves.Share = Num(p, "share", wolves.Share, 0, 3);
            wolves.Speed = Num(p, "speed", wolves.Speed, 4, 80);
            wolves.Turn = Num(p, "turn", wolves.Turn, 0.5f, 20);
            wolves.Burst = Num(p, "burst", wolves.Burst, 0.5f, 12);
            wolves.BurstShare = Num(p, "burst_share", wolves.BurstShare, 0, 2);
            wolves.Stamina = Num(p, "stamina", wolves.Stamina, 0, 100);
            wolves.Cooldown = Num(p, "cooldown", wolves.Cooldown, 0, 120);
            wolves.Source = LegendDefinitions.Str(p, "source", wolves.Source);
            wolves.Howl = LegendDefinitions.Str(p, "howl", wolves.Howl);
            wolves.Bite = LegendDefinitions.Str(p, "bite", wolves.Bite);
            wolves.Slow = LegendDefinitions.Str(p, "slow", wolves.Slow);
            return wolves;
        }
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            FrostWolves wolves = state as FrostWolves;
            return wolves == null ? "" : wolves.Forge(legend);
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            FrostWolves wolves = state as FrostWolves;
            return wolves != null && wolves.Made != null ? wolves.Describe(item) : "";
        }
    }

    internal sealed class HoarfrostClass : YewClass
    {
        internal const string Key = "hoarfrost";

        internal override string Name
        {
            get { return Key; }
        }
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            // No Shipped gate here.
            Hoarfrost frost = new Hoarfrost();
            frost.Hits = Int(p, "hits", frost.Hits, 2, 20);
            frost.Window = Num(p, "window", frost.Window, 0.5f, 30);
            frost.Shards = Int(p, "shards", frost.Shards, 1, 24);
            frost.Share = Num(p, "share", frost.Share, 0, 2);
            frost.Speed = Num(p, "speed", frost.Speed, 4, 120);
            frost.Life = Num(p, "life", frost.Life, 0.1f, 5);
            frost.Freeze = LegendDefinitions.Str(p, "freeze", frost.Freeze);
            frost.Look = LegendDefinitions.Str(p, "look", frost.Look);
            frost.Sound = LegendDefinitions.Str(p, "sound", frost.Sound);
            return frost;
        }
        internal override void Forget(Legend legend, object state)
        {
            Hoarfrost frost = state as Hoarfrost;
            // Forget hands clearing the hoarfrost state to the power itself.
            if (frost != null) frost.Forget();
        }
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            Hoarfrost frost = state as Hoarfrost;
            return frost == null ? "" : frost.Forge(legend);
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            Hoarfrost frost = state as Hoarfrost;
            // Unlike the others, Hoarfrost describes itself whether or not it made a prefab.
            return frost == null ? "" : frost.Describe(item);
        }
    }

    internal sealed class BlizzardVolleyClass : YewClass
    {
        internal const string Key = "blizzard_volley";

        internal override string Name
        {
            get { return Key; }
        }
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Key, problems)) return null;

            BlizzardVolley volley = new BlizzardVolley();
            volley.Hold = Num(p, "hold", volley.Hold, 0.2f, 5);
            volley.Cooldown = Num(p, "cooldown", volley.Cooldown, 0, 120);
            volley.Shards = Int(p, "shards", volley.Shards, 1, 80);
            volley.Radius = Num(p, "radius", volley.Radius, 2, 30);
            volley.Range = Num(p, "range", volley.Range, 5, 100);
            volley.Share = Num(p, "share", volley.Share, 0, 2);
            volley.Blast = Num(p, "blast", volley.Blast, 0, 6);
            volley.Lasts = Num(p, "time", volley.Lasts, 0.2f, 10);
            volley.Height = Num(p, "height", volley.Height, 4, 60);
            volley.Speed = Num(p, "speed", volley.Speed, 5, 150);
            volley.Slow = LegendDefinitions.Str(p, "slow", volley.Slow);
            volley.Source = LegendDefinitions.Str(p, "source", volley.Source);
            volley.Ring = LegendDefinitions.Str(p, "ring", volley.Ring);
            volley.Sound = LegendDefinitions.Str(p, "sound", volley.Sound);
            return volley;
        }
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            BlizzardVolley volley = state as BlizzardVolley;
            return volley == null ? "" : volley.Forge(legend);
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            BlizzardVolley volley = state as BlizzardVolley;
            return volley != null && volley.Made != null ? volley.Describe(item) : "";
        }
    }

    internal sealed class IceLanceClass : YewClass
    {
        internal const string Key = "ice_lance";

        internal override string Name
        {
            get { return Key; }
        }
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Key, problems)) return null;

            IceLance lance = new IceLance();
            lance.Hold = Num(p, "hold", lance.Hold, 0.2f, 6);
            lance.Share = Num(p, "share", lance.Share, 0, 5);
            lance.Range = Num(p, "range", lance.Range, 10, 150);
            lance.Speed = Num(p, "speed", lance.Speed, 10, 200);
            lance.Scale = Num(p, "scale", lance.Scale, 0.5f, 5);
            // Zero is allowed here, which turns the splinters off in Pierced.
            lance.Shards = Int(p, "shards", lance.Shards, 0, 16);
            lance.Nova = Num(p, "nova", lance.Nova, 1, 30);
            lance.NovaShare = Num(p, "nova_share", lance.NovaShare, 0, 3);
            lance.Freeze = LegendDefinitions.Str(p, "freeze", lance.Freeze);
            lance.Source = LegendDefinitions.Str(p, "source", lance.Source);
            lance.Launch = LegendDefinitions.Str(p, "launch", lance.Launch);
            lance.Sound = LegendDefinitions.Str(p, "sound", lance.Sound);
            lance.Burst = LegendDefinitions.Str(p, "burst", lance.Burst);
            return lance;
        }
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            IceLance lance = state as IceLance;
            return lance == null ? "" : lance.Forge(legend);
        }
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            IceLance lance = state as IceLance;
            // A Lance whose prefab was never made gets no description.
            return lance != null && lance.Made != null ? lance.Describe(item, legend) : "";
        }
    }
}
