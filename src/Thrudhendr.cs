/*
 * Registers Thrudhendr's six powers and runs them for the local player. Each ThunderClass subclass
 * builds a power object from a settings dictionary in Attach. It then sends Forget, Forge and
 * Describe to that object after a type check, and any other state gives an empty string. The
 * static Thrudhendr class finds those states by key through Power and Mine, and its per-frame Tick
 * handles the belt, the held leap charge and the glove glow. Harmony patches rewrite controls,
 * block attacks during a slip or leap, speed up animations and movement, add lightning to hits,
 * fire the thunderbolt, and dodge or skip incoming damage. Static fields shared by Tick and the
 * patches hold the current belt, the charge timer and the last attack that landed, and a player
 * spawn resets them.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CysaRa.Content
{
    // Thrudhendr's powers: each class reads its settings into the power it attaches to a legend.
    internal sealed class ThrudrPalmsClass : ThunderClass
    {
        /// <summary>
        /// The key under which this power's state is stored on a legend and looked up again by
        /// Thrudhendr.Power and Mine.
        /// </summary>
        internal const string Key = "thrudr_palms";
        internal override string Name => Key;

        internal override object Attach(Legend legend, System.Collections.Generic.Dictionary<string, object> p,
            System.Collections.Generic.List<string> problems)
        {
            // Each Num, Int or Str call passes the property's current value as the fallback, so a
            // setting missing from p leaves the power's own starting value. The two numbers after
            // it are the lower and upper bounds handed to the reader, for example chain between 2
            // and 12.
            var power = new ThrudrPalms();
            power.Share = Num(p, "share", power.Share, 0f, 2f);
            power.Stun = Num(p, "stun", power.Stun, 0f, 1f);
            power.Chain = Int(p, "chain", power.Chain, 2, 12);
            power.Window = Num(p, "window", power.Window, 0.2f, 6f);
            power.Clap = Num(p, "clap", power.Clap, 0f, 6f);
            power.Radius = Num(p, "radius", power.Radius, 1f, 15f);
            power.Push = Num(p, "push", power.Push, 0f, 400f);
            power.Stagger = Num(p, "stagger", power.Stagger, 0f, 20f);
            power.Look = Str(p, "look", power.Look);
            power.Sound = Str(p, "sound", power.Sound);
            power.ClapLook = Str(p, "clap_look", power.ClapLook);
            power.ClapSound = Str(p, "clap_sound", power.ClapSound);
            return power;
        }

        /// <summary>
        /// A state that is not a ThrudrPalms, or a null state, is ignored by the as-cast and
        /// null-conditional call.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            (state as ThrudrPalms)?.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend,
            object state)
        {
            // Any state of another type gives an empty string rather than throwing.
            return state is ThrudrPalms power ? power.Forge(legend) : "";
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            return state is ThrudrPalms power ? power.Describe(item) : "";
        }
    }

    internal sealed class MegingjordClass : ThunderClass
    {
        internal const string Key = "megingjord";
        internal override string Name => Key;

        internal override object Attach(Legend legend, System.Collections.Generic.Dictionary<string, object> p,
            System.Collections.Generic.List<string> problems)
        {
            // Rise and Cooldown are the only settings here with a lower bound above zero (0.5 and
            // 0.2), and every other number may be read as zero.
            var power = new Megingjord();
            power.Speed = Num(p, "speed", power.Speed, 0f, 1f);
            power.Haste = Num(p, "haste", power.Haste, 0f, 1f);
            power.Share = Num(p, "share", power.Share, 0f, 2f);
            power.Start = Num(p, "start", power.Start, 0f, 1f);
            power.Rise = Num(p, "rise", power.Rise, 0.5f, 60f);
            power.PerHit = Num(p, "per_hit", power.PerHit, 0f, 1f);
            power.Drain = Num(p, "drain", power.Drain, 0f, 30f);
            power.Eitr = Num(p, "eitr", power.Eitr, 0f, 30f);
            power.Stamina = Num(p, "stamina", power.Stamina, 0f, 100f);
            power.Cooldown = Num(p, "cooldown", power.Cooldown, 0.2f, 30f);
            power.Look = Str(p, "look", power.Look);
            power.Spark = Str(p, "spark", power.Spark);
            power.Sound = Str(p, "sound", power.Sound);
            power.Full = Str(p, "full", power.Full);
            return power;
        }

        internal override void Forget(Legend legend, object state)
        {
            (state as Megingjord)?.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend,
            object state)
        {
            return state is Megingjord power ? power.Forge(legend) : "";
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            return state is Megingjord power ? power.Describe(item) : "";
        }
    }

    internal sealed class ThjalfisStrideClass : ThunderClass
    {
        internal const string Key = "thjalfis_stride";
        internal override string Name => Key;

        internal override object Attach(Legend legend, System.Collections.Generic.Dictionary<string, object> p,
            System.Collections.Generic.List<string> problems)
        {
            // Took, Lane, Range, Girded, Cooldown and Quick all have lower bounds above zero.
            // Share, Push, Stagger, Stamina, Cheap and Grace may be zero.
            var power = new ThjalfisStride();
            power.Range = Num(p, "range", power.Range, 2f, 30f);
            power.Girded = Num(p, "girded", power.Girded, 2f, 30f);
            power.Took = Num(p, "took", power.Took, 0.04f, 0.5f);
            power.Lane = Num(p, "lane", power.Lane, 0.5f, 5f);
            power.Share = Num(p, "share", power.Share, 0f, 6f);
            power.Push = Num(p, "push", power.Push, 0f, 400f);
            power.Stagger = Num(p, "stagger", power.Stagger, 0f, 20f);
            power.Stamina = Num(p, "stamina", power.Stamina, 0f, 100f);
            power.Cheap = Num(p, "cheap", power.Cheap, 0f, 100f);
            power.Cooldown = Num(p, "cooldown", power.Cooldown, 0.1f, 30f);
            power.Quick = Num(p, "quick", power.Quick, 0.1f, 30f);
            power.Grace = Num(p, "grace", power.Grace, 0f, 1f);
            power.Look = Str(p, "look", power.Look);
            power.Leave = Str(p, "leave", power.Leave);
            power.Sound = Str(p, "sound", power.Sound);
            return power;
        }

        internal override void Forget(Legend legend, object state)
        {
            (state as ThjalfisStride)?.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend,
            object state)
        {
            return state is ThjalfisStride power ? power.Forge(legend) : "";
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            return state is ThjalfisStride power ? power.Describe(item) : "";
        }
    }

    internal sealed class QuickAsThoughtClass : ThunderClass
    {
        internal const string Key = "quick_as_thought";
        internal override string Name => Key;

        internal override object Attach(Legend legend, System.Collections.Generic.Dictionary<string, object> p,
            System.Collections.Generic.List<string> problems)
        {
            // This class overrides no Forget, so whatever ThunderClass does in Forget applies to
            // this power.
            var power = new QuickAsThought();
            power.Need = Num(p, "need", power.Need, 0.1f, 1f);
            power.Cooldown = Num(p, "cooldown", power.Cooldown, 0.5f, 60f);
            power.Step = Num(p, "step", power.Step, 0.8f, 6f);
            power.Cost = Num(p, "cost", power.Cost, 0f, 1f);
            power.Look = Str(p, "look", power.Look);
            power.Sound = Str(p, "sound", power.Sound);
            return power;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend,
            object state)
        {
            return state is QuickAsThought power ? power.Forge(legend) : "";
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            return state is QuickAsThought power ? power.Describe(item) : "";
        }
    }

    // Hrungnir's Bane: a thunderbolt loosed from her strike that forks on to nearby foes. Only a legend that
    // ships it may carry it.
    internal sealed class HrungnirsBaneClass : ThunderClass
    {
        internal const string Key = "hrungnirs_bane";
        internal override string Name => Key;

        internal override object Attach(Legend legend, System.Collections.Generic.Dictionary<string, object> p,
            System.Collections.Generic.List<string> problems)
        {
            // Shipped decides whether this legend may carry the bolt and is given the problems
            // list. When it returns false, Attach returns null and no state is created.
            if (!Shipped(legend, Key, problems))
            {
                return null;
            }

            var power = new HrungnirsBane();
            power.Share = Num(p, "share", power.Share, 0f, 4f);
            power.Speed = Num(p, "speed", power.Speed, 8f, 120f);
            power.Range = Num(p, "range", power.Range, 4f, 80f);
            power.Reach = Num(p, "reach", power.Reach, 1f, 6f);
            power.Cooldown = Num(p, "cooldown", power.Cooldown, 0.1f, 10f);
            // Forks may be zero, and ForkRange and ForkShare are still read in that case.
            power.Forks = Int(p, "forks", power.Forks, 0, 6);
            power.ForkRange = Num(p, "fork_range", power.ForkRange, 1f, 20f);
            power.ForkShare = Num(p, "fork_share", power.ForkShare, 0f, 1f);
            power.Push = Num(p, "push", power.Push, 0f, 400f);
            power.Scale = Num(p, "scale", power.Scale, 0.3f, 4f);
            power.Source = Str(p, "source", power.Source);
            power.Hit = Str(p, "hit", power.Hit);
            power.Cast = Str(p, "cast", power.Cast);
            return power;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend,
            object state)
        {
            return state is HrungnirsBane power ? power.Forge(legend) : "";
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            // Nothing to describe until the bolt has been made.
            return state is HrungnirsBane power && power.Made != null ? power.Describe(item) : "";
        }
    }

    // Bilskirnir: held still on the wrist, the charge launches her up, and she comes down in a burst with bolts
    // striking around the landing.
    internal sealed class BilskirnirClass : ThunderClass
    {
        internal const string Key = "bilskirnir";
        internal override string Name => Key;

        internal override object Attach(Legend legend, System.Collections.Generic.Dictionary<string, object> p,
            System.Collections.Generic.List<string> problems)
        {
            // Hold is the number of seconds Thrudhendr.Drop waits, counted in Time.deltaTime,
            // before it looses the leap.
            var power = new Bilskirnir();
            power.Hold = Num(p, "hold", power.Hold, 0.2f, 4f);
            power.Leap = Num(p, "leap", power.Leap, 2f, 14f);
            power.Rise = Num(p, "rise", power.Rise, 0.1f, 1.5f);
            power.Hang = Num(p, "hang", power.Hang, 0f, 1f);
            power.Fall = Num(p, "fall", power.Fall, 0.05f, 1f);
            power.Ahead = Num(p, "ahead", power.Ahead, 0f, 10f);
            power.Radius = Num(p, "radius", power.Radius, 3f, 30f);
            power.Share = Num(p, "share", power.Share, 0f, 10f);
            power.Outer = Num(p, "outer", power.Outer, 0f, 1f);
            // Bolts is an integer from 0 to 16, and Cooldown may run as high as 300.
            power.Bolts = Int(p, "bolts", power.Bolts, 0, 16);
            power.BoltShare = Num(p, "bolt_share", power.BoltShare, 0f, 4f);
            power.Push = Num(p, "push", power.Push, 0f, 600f);
            power.Stagger = Num(p, "stagger", power.Stagger, 0f, 20f);
            power.Stamina = Num(p, "stamina", power.Stamina, 0f, 100f);
            power.Cooldown = Num(p, "cooldown", power.Cooldown, 1f, 300f);
            power.Grace = Num(p, "grace", power.Grace, 0f, 2f);
            power.Gather = Str(p, "gather", power.Gather);
            power.Pillar = Str(p, "pillar", power.Pillar);
            power.Nova = Str(p, "nova", power.Nova);
            power.Thunder = Str(p, "thunder", power.Thunder);
            power.Hit = Str(p, "hit", power.Hit);
            power.Sky = Str(p, "sky", power.Sky);
            return power;
        }

        internal override void Forget(Legend legend, object state)
        {
            (state as Bilskirnir)?.Forget();
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend,
            object state)
        {
            return state is Bilskirnir power ? power.Forge(legend) : "";
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            return state is Bilskirnir power ? power.Describe(item) : "";
        }
    }

    // The host: every power the legend owns, driven from vanilla Harmony patches for the local player.
    [HarmonyPatch]
    internal static class Thrudhendr
    {
        internal const string Prefab = "MP_Legend_Thrudhendr";

        internal const string BoltTail = "_Bolt";

        // The mesh name Unity imported; a renderer's sharedMesh.name may carry a suffix, so it is matched by prefix.
        internal const string SkinMesh = "MP_LegendModel_Thrudhendr";

        /// <summary>
        /// The Attack whose hit Landed last handled, so later hits of that same attack skip the
        /// landing work. Woke clears it on spawn.
        /// </summary>
        private static Attack _lastLanded;
        /// <summary>
        /// Seconds the leap charge has been held so far. It goes back to zero when the gate
        /// refuses, when the legend is not held, or when the leap is loosed.
        /// </summary>
        private static float _keyHeld;
        /// <summary>
        /// Whether the halfway rising line has been said for the current hold, so it is said once
        /// per hold.
        /// </summary>
        private static bool _saidReady;
        /// <summary>
        /// Time.time of the last glow repaint, used to hold repaints to one per tenth of a second.
        /// </summary>
        private static float _paintedAt;
        /// <summary>
        /// The belt that Tick last worked on. It is kept so that it can be loosened when the legend
        /// is put away or a different belt is held.
        /// </summary>
        private static Megingjord _belt;

        // The charge's damage: mostly lightning, the rest blunt.
        internal static HitData.DamageTypes Bolt(float amount)
        {
            // For example, 100 gives 70 lightning and 30 blunt, and the two parts always add up to
            // the amount.
            return new HitData.DamageTypes {m_lightning = amount * 0.7f, m_blunt = amount * 0.3f};
        }

        // Shows a look at a point.
        internal static void Show(string look, Vector3 at)
        {
            if (!string.IsNullOrEmpty(look))
            {
                // A null or empty look returns without calling LegendFx.
                LegendFx.Show(look, at, Quaternion.identity, 1f, 6f, FxNear.Push);
            }
        }

        // Strikes a foe through the shared strike, never the player herself.
        internal static void Strike(Player player, ItemDrop.ItemData item, Character who, HitData.DamageTypes bite, float push,
            float stagger, Vector3 away)
        {
            // A null player, item or target, the player herself, or a target that LegendPowers.Foe
            // rejects all return without striking.
            if (player == null || item == null || who == null || who == (Character)player || !LegendPowers.Foe(player, who))
            {
                return;
            }

            JarlPowers.Strike(player, item, who, bite, push, stagger, away);
        }

        // A power's state on this legend, by its key.
        private static T Power<T>(Legend legend, string name) where T : class => LegendLibrary.StateOf<T>(legend, name);

        // The local player's held weapon, if its legend carries any of these powers.
        private static bool Mine(Humanoid who, out ItemDrop.ItemData held, out Legend legend)
        {
            // The outputs are cleared first, so callers see null on the early non-local exit.
            held = null;
            legend = null;
            if (who == null || who != Player.m_localPlayer)
            {
                return false;
            }

            // Held and legend stay set even when the legend has none of the six powers and the
            // method returns false.
            held = who.GetCurrentWeapon();
            legend = held != null ? SupporterLegendaries.Of(held) : null;
            // A legend counts as soon as any one of the six states exists under its Key, and the
            // || chain stops at the first one found.
            return legend != null && (
                Power<ThrudrPalms>(legend, ThrudrPalmsClass.Key) != null
                || Power<Megingjord>(legend, MegingjordClass.Key) != null
                || Power<ThjalfisStride>(legend, ThjalfisStrideClass.Key) != null
                || Power<QuickAsThought>(legend, QuickAsThoughtClass.Key) != null
                || Power<HrungnirsBane>(legend, HrungnirsBaneClass.Key) != null
                || Power<Bilskirnir>(legend, BilskirnirClass.Key) != null);
        }

        // The belt on the held legend.
        private static Megingjord BeltOf(Legend legend) => Power<Megingjord>(legend, MegingjordClass.Key);

        // The local player's work, once a frame: the belt, the held charge and the glow.
        internal static void Tick()
        {
            // Nothing runs without a local player, so the static state is left as it is until one
            // exists.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // When she is not holding such a legend, the belt she last wore is loosened with the
            // cloak-off line. The charge, the ready flag and the found gloves are all reset too.
            if (!Mine(player, out ItemDrop.ItemData held, out Legend legend))
            {
                if (_belt != null)
                {
                    _belt.Loosen(player, "legend_thrudhendr_cloak_off");
                    _belt = null;
                }

                _keyHeld = 0f;
                _saidReady = false;
                Worn.Clear();
                return;
            }

            // An exception from any power is logged through LegendKit.Warn and not passed on, so
            // one failing frame does not stop the following ones.
            try
            {
                Megingjord belt = BeltOf(legend);
                // A belt that is no longer the held one is loosened.
                if (_belt != null && _belt != belt)
                {
                    // This belt is loosened with a null line, unlike the put-away case above, and
                    // the new belt replaces it straight after.
                    _belt.Loosen(player, null);
                }

                _belt = belt;
                // The belt is ticked before Drop and Glow, so Glow reads belt.Power after this
                // frame's Tick.
                belt?.Tick(player);
                Drop(player, held, legend);
                Glow(player, held, legend, belt);
            }
            catch (Exception caught)
            {
                LegendKit.Warn("the strength-hands lost the storm", caught);
            }
        }

        // The held charge: while she stands ready, holding builds it up, and when full the leap is loosed.
        private static void Drop(Player player, ItemDrop.ItemData held, Legend legend)
        {
            // Without Bilskirnir on the held legend there is nothing to charge, so the timer is
            // zeroed each frame.
            Bilskirnir wagon = Power<Bilskirnir>(legend, BilskirnirClass.Key);
            if (wagon == null)
            {
                _keyHeld = 0f;
                return;
            }

            // Body is false in every state where she may not build the charge, including an active
            // slip or leap.
            bool body = !player.IsDead() && !player.InAttack() && !player.IsSwimming() && !player.IsTeleporting()
                        && !player.IsStaggering() && !LegendKit.Busy(player) && !ThjalfisStride.Striding
                        && !Bilskirnir.Leaping;
            // LegendHold.Gate weighs the body check and the wagon's readiness and decides whether
            // holding counts this frame. When it refuses, the charge and the ready line start
            // over.
            if (!LegendHold.Gate(player, "Thrudhendr", body, wagon.Ready && !Bilskirnir.Leaping,
                    "a flash step or a leap is under way"))
            {
                _keyHeld = 0f;
                _saidReady = false;

                return;
            }

            // Worked example with Hold 1.5: the rising line is said once _keyHeld reaches 0.75
            // seconds, and the leap is loosed when it reaches 1.5.
            _keyHeld += Time.deltaTime;
            // Hum is given the running total on every frame the hold continues, before the
            // full-charge check.
            wagon.Hum(player, _keyHeld);
            // The 0.2 floor matches the lower bound that BilskirnirClass gives hold.
            float need = Mathf.Max(0.2f, wagon.Hold);
            if (!_saidReady && _keyHeld >= need * 0.5f)
            {
                _saidReady = true;
                LegendKit.Say(player, "legend_thrudhendr_drop_rising");
            }

            if (_keyHeld < need)
            {
                return;
            }

            // The timer and flag are cleared before Loose, so the next hold starts from zero
            // whatever Loose returns.
            _keyHeld = 0f;
            _saidReady = false;
            bool spent = wagon.Loose(player, held, legend);
            // LegendHold is told whether the leap was spent either way, but only a spent leap
            // calls LegendCharge.Spend.
            LegendHold.Loosed("Thrudhendr", spent);
            if (spent)
            {
                LegendCharge.Spend();
            }
        }

        /// <summary>
        /// The property ID is cached, so SetColor does not look up the name on every repaint.
        /// </summary>
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// One property block is reused for every glove renderer and created on the first paint.
        /// </summary>
        private static MaterialPropertyBlock _block;
        /// <summary>
        /// Time.time of the last search for glove renderers, which keeps a failed search from
        /// repeating more than once a second.
        /// </summary>
        private static float _foundAt;
        /// <summary>
        /// The glove renderers found so far, with room for the left and right glove.
        /// </summary>
        private static readonly System.Collections.Generic.List<SkinnedMeshRenderer> Worn = new System.Collections.Generic.List<SkinnedMeshRenderer>(2);

        // The gloves' glow: the legend's colour, brighter with growth and with the belt's power, flickering while
        // the belt burns.
        private static void Glow(Player player, ItemDrop.ItemData held, Legend legend, Megingjord belt)
        {
            // Repainted ten times a second at most.
            if (Time.time - _paintedAt < 0.1f)
            {
                return;
            }

            // The time is stamped before the search, so a frame that finds no gloves still waits
            // the full tenth of a second.
            _paintedAt = Time.time;

            // The gloves are found again, at most once a second, when none are known or one has gone away.
            if ((Worn.Count == 0 || Worn.Exists(one => one == null || !one.gameObject.activeInHierarchy))
                && Time.time - _foundAt > 1f)
            {
                _foundAt = Time.time;
                Worn.Clear();
                foreach (SkinnedMeshRenderer one in player.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    // A renderer counts as a glove only when its GameObject is named Left or Right
                    // and its mesh name starts with SkinMesh.
                    if (one != null && one.sharedMesh != null
                                    && (one.gameObject.name == "Left" || one.gameObject.name == "Right")
                                    && one.sharedMesh.name.StartsWith(Thrudhendr.SkinMesh, StringComparison.Ordinal))
                    {
                        Worn.Add(one);
                    }
                }
            }

            if (Worn.Count == 0)
            {
                return;
            }

            // A Lit colour with zero alpha counts as unset, and HaloColour is used instead.
            Color colour = legend.Lit.a > 0f ? legend.Lit : legend.HaloColour;
            float forged = LegendGrowth.Grown(held);
            // The belt's power adds light and a flicker.
            float gain = belt != null ? belt.Power : 0f;
            float off = gain > 0f ? UnityEngine.Random.Range(0.75f, 1.15f) : 1f;
            // Worked example: growth 0.5 with no belt power gives 0.35 + 0.85 = 1.2, so the
            // emission is the colour times 3.6. With belt power 1 the base rises to 2.8, and the
            // flicker puts it between 2.1 and 3.22 on each repaint.
            float glow = (0.35f + 1.7f * forged + 1.6f * gain) * off;
            _block = _block ?? new MaterialPropertyBlock();
            foreach (SkinnedMeshRenderer one in Worn)
            {
                if (one == null)
                {
                    continue;
                }

                // Reading the renderer's block first keeps any other properties already set on it,
                // so only the emission colour changes.
                one.GetPropertyBlock(_block);
                _block.SetColor(Thrudhendr.EmissionId, colour * 3f * glow);
                one.SetPropertyBlock(_block);
            }
        }

        /// <summary>
        /// These are accessors into private game fields. Each use below checks the accessor for
        /// null before calling it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Attack, Humanoid> AttackOwner =
            SafeAccess.FieldRef<Attack, Humanoid>("m_character");

        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> AttackWeapon =
            SafeAccess.FieldRef<Attack, ItemDrop.ItemData>("m_weapon");

        private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
            SafeAccess.FieldRef<Humanoid, Attack>("m_currentAttack");

        // Attack while blocking toggles the belt; the secondary attack is the slip and never reaches the game
        // while she carries it; no attack starts during a slip or a leap.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static void Controls(Player __instance, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, bool block, bool blockHold)
        {
            // The patch runs for every player, but only the local player holding such a legend has
            // her input rewritten.
            if (__instance == null || __instance != Player.m_localPlayer
                                   || !Mine(__instance, out ItemDrop.ItemData held, out Legend legend))
            {
                return;
            }

            Megingjord belt = BeltOf(legend);
            ThjalfisStride slip = Power<ThjalfisStride>(legend, ThjalfisStrideClass.Key);
            try
            {
                // Because | binds tighter than &&, this reads as attack and (block or blockHold).
                // Attacking while blocking toggles the belt and swallows the attack, but only when
                // she is not already in an attack.
                if (attack && block|blockHold && belt != null && !__instance.InAttack())
                {
                    belt.Toggle(__instance, held);
                    attack = false;
                    attackHold = false;
                }

                // A secondary press calls Try only when the legend has the slip and she is not in
                // an attack. The belt may be null here.
                if (secondaryAttack && slip != null && !__instance.InAttack())
                {
                    slip.Try(__instance, held, legend, belt);
                }
            }
            catch (Exception caught)
            {
                LegendKit.Warn("the strength-hands could not read the buttons", caught);
            }

            // This sits outside the try, so the secondary attack is still cleared for a legend
            // with the slip even if Try threw.
            if (slip != null)
            {
                secondaryAttack = false;
                secondaryAttackHold = false;
            }

            // Attack input is dropped whenever a slip or leap is under way, whichever of the six
            // powers the held legend has.
            if (ThjalfisStride.Striding || Bilskirnir.Leaping)
            {
                attack = false;
                attackHold = false;
            }
        }

        // No attack starts while she slips or leaps.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static bool Hush(Humanoid __instance, ref bool __result)
        {
            // Returning true lets the game's StartAttack run, unless the local player holds such a
            // legend during a slip or leap.
            if (!(__instance is Player player) || player != Player.m_localPlayer
                                               || (!ThjalfisStride.Striding && !Bilskirnir.Leaping)
                                               || !Mine(player, out ItemDrop.ItemData held, out Legend _))
            {
                return true;
            }

            // Returning false skips the original method, and __result false reports the attack as
            // not started.
            __result = false;
            return false;
        }

        // With the belt on, an attack that really began plays faster.
        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> AnimOwner =
            SafeAccess.FieldRef<CharacterAnimEvent, Character>("m_character");

        private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> AnimBody =
            SafeAccess.FieldRef<CharacterAnimEvent, Animator>("m_animator");

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack), typeof(Character), typeof(bool))]
        private static void Begun(Humanoid __instance, bool __result)
        {
            // This runs only when StartAttack returned true, so attacks refused by Hush or by the
            // game are not sped up.
            if (!__result || AnimBody == null || !Mine(__instance, out ItemDrop.ItemData held, out Legend legend))
            {
                return;
            }

            Megingjord belt = BeltOf(legend);
            if (belt == null || !belt.On)
            {
                return;
            }

            // The is pattern only checks for a CLR null, so the added != null also rejects a
            // destroyed Unity component before AnimBody reads it.
            Animator body = __instance.GetComponentInChildren<CharacterAnimEvent>() is CharacterAnimEvent anim && anim != null
                ? AnimBody(anim)
                : null;
            if (body != null)
            {
                // Quicker replaces the animator speed outright here, while Hurried later
                // multiplies it into any speed the game sets.
                body.speed = belt.Quicker;
            }
        }

        // CharacterAnimEvent.Speed sets the animator's speed, so during her attacks the belt's scale is applied
        // again on top of it.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.Speed))]
        private static void Hurried(CharacterAnimEvent __instance, float speedScale)
        {
            // The patch runs for every character's animation speed change, and a missing accessor
            // ends it quietly.
            if (__instance == null || AnimOwner == null || AnimBody == null)
            {
                return;
            }

            Character character = AnimOwner(__instance);
            // Only the local player's own attacks with such a legend held are changed, and
            // InAttack keeps the scale off between attacks.
            if (character == null || character != Player.m_localPlayer || !character.InAttack()
                || !Mine(character as Humanoid, out ItemDrop.ItemData held, out Legend legend))
            {
                return;
            }

            Megingjord belt = BeltOf(legend);
            Animator body = AnimBody(__instance);
            if (belt != null && belt.On && body != null)
            {
                // For example, a game speedScale of 1.1 with Quicker 1.3 leaves the animator at
                // 1.43.
                body.speed = speedScale * belt.Quicker;
            }
        }

        // Her own melee attack trigger looses the thunderbolt.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static void Trigger(Attack __instance)
        {
            if (__instance == null || AttackOwner == null || AttackWeapon == null)
            {
                return;
            }

            Humanoid who = AttackOwner(__instance);
            // The attack must be hers and made with the weapon she holds now, so a trigger from
            // another weapon's attack fires no bolt.
            if (who == null || who != Player.m_localPlayer || !Mine(who, out ItemDrop.ItemData held, out Legend legend)
                || AttackWeapon(__instance) != held)
            {
                return;
            }

            // Projectile attacks are left alone.
            if (__instance.m_attackType == Attack.AttackType.Projectile)
            {
                return;
            }

            try
            {
                // Punched is given the belt too, which is null when the legend has none.
                Power<HrungnirsBane>(legend, HrungnirsBaneClass.Key)?.Punched(who as Player, held, legend, BeltOf(legend));
            }
            catch (Exception caught)
            {
                LegendKit.Warn("the thunderbolt would not leave the hand", caught);
            }
        }

        // Her melee hits on a foe take the palms' and the belt's lightning in the prefix; the postfix marks the
        // landing.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Weigh(Character __instance, HitData hit, out bool __state)
        {
            // Harmony passes this out value on to Landed, telling it whether the hit qualified. It
            // stays false on every early return.
            __state = false;
            // Hits on players, hits on the dead and ranged hits are left alone.
            if (__instance == null || hit == null || __instance.IsPlayer() || __instance.IsDead()
                || hit.m_ranged)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // GameAccess.ByLocal must place the hit with the local player, and the target must be
            // a foe.
            if (player == null || !GameAccess.ByLocal(hit, player) || !Mine(player, out ItemDrop.ItemData held, out Legend legend)
                || !LegendPowers.Foe(player, __instance))
            {
                return;
            }

            // This is set before the try, so Landed still does its work even if adding the charge
            // throws.
            __state = true;
            try
            {
                float charge = 0f;
                ThrudrPalms palms = Power<ThrudrPalms>(legend, ThrudrPalmsClass.Key);
                if (palms != null)
                {
                    charge += palms.Rider(player, held);
                }

                Megingjord joits = BeltOf(legend);
                if (joits != null)
                {
                    charge += joits.Bite(player, held);
                }

                // The palms' and belt's amounts are summed and added once to the hit's lightning,
                // and a sum of zero or less changes nothing.
                if (charge > 0f)
                {
                    hit.m_damage.m_lightning += charge;
                }
            }
            catch (Exception caught)
            {
                LegendKit.Warn("the palms lost their lightning", caught);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void Landed(Character __instance, HitData hit, bool __state)
        {
            if (!__state || __instance == null || hit == null)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (!Mine(player, out ItemDrop.ItemData held, out Legend legend))
            {
                return;
            }

            // One landing per attack.
            Attack current = CurrentAttack != null ? CurrentAttack(player) : null;
            // When no current attack can be read, current is null and every qualifying hit lands.
            // Otherwise the second and later hits of the same attack stop here.
            if (current != null && current == _lastLanded)
            {
                return;
            }

            // The attack is recorded before the try, so a landing that throws is still not
            // repeated for this attack.
            _lastLanded = current;
            try
            {
                // A hit point within 0.1 units of the origin is treated as unset, and the target's
                // centre point is used instead.
                Vector3 point = hit.m_point.sqrMagnitude > 0.01f ? hit.m_point : __instance.GetCenterPoint();
                Megingjord belt = BeltOf(legend);
                // The belt's landing and spark happen only while the belt is on, but the palms'
                // landing runs either way.
                if (belt != null && belt.On)
                {
                    belt.Landed(player);
                    ThrudhendrLooks.Show(belt.Spark, point, 1f);
                }

                Power<ThrudrPalms>(legend, ThrudrPalmsClass.Key)?.Landed(player, held, legend, __instance, point);
            }
            catch (Exception caught)
            {
                LegendKit.Warn("the palms missed a clap", caught);
            }
        }

        // While she slips or leaps she takes no damage; otherwise her blink may dodge the hit.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static bool Untouched(Character __instance, HitData hit)
        {
            // Returning true lets the game apply the damage. Other characters and a dead local
            // player are passed through unchanged.
            if (__instance == null || __instance != Player.m_localPlayer || __instance.IsDead())
            {
                return true;
            }

            var player = (Player)__instance;
            // During a slip or leap the whole RPC is skipped, so the hit deals nothing at all.
            if ((ThjalfisStride.Striding || Bilskirnir.Leaping)
                && Mine(player, out ItemDrop.ItemData held, out Legend _))
            {
                return false;
            }

            // Debug flight, teleporting or a null hit skip the blink and let the damage through.
            if (hit == null || player.IsDebugFlying() || player.IsTeleporting()
                || !Mine(player, out ItemDrop.ItemData item, out Legend legend))
            {
                return true;
            }

            try
            {
                QuickAsThought blink = Power<QuickAsThought>(legend, QuickAsThoughtClass.Key);
                // A true result from Dodge skips the damage. The belt is passed along and may be
                // null.
                if (blink != null && blink.Dodge(player, BeltOf(legend), hit))
                {
                    return false;
                }
            }
            catch (Exception caught)
            {
                LegendKit.Warn("thought was not quick enough", caught);
            }

            // This is also reached when Dodge throws, so an error lets the damage through.
            return true;
        }

        // The belt, when on, speeds her up.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
        private static void Swift(SEMan __instance, ref float speed)
        {
            // SemanOwner is a static field set when the class is initialised, so it is ready
            // before this patch first runs. A null accessor ends the patch.
            if (__instance == null || SemanOwner == null)
            {
                return;
            }

            Character holder = SemanOwner(__instance);
            if (!(holder is Player player) || player != Player.m_localPlayer
                || !Mine(player, out ItemDrop.ItemData held, out Legend legend))
            {
                return;
            }

            Megingjord belt = BeltOf(legend);
            if (belt != null && belt.On)
            {
                // This multiplies the speed left by the game's own status-effect mods. For
                // example, Swifter 1.2 on a speed of 0.9 gives 1.08.
                speed *= belt.Swifter;
            }
        }

        private static readonly AccessTools.FieldRef<SEMan, Character> SemanOwner =
            SafeAccess.FieldRef<SEMan, Character>("m_character");

        // A fresh spawn clears the charge, the belt, the found gloves and every legend's power state.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static void Woke()
        {
            // These are the same static fields Tick uses. They are reset here without loosening
            // the old belt first.
            _keyHeld = 0f;
            _saidReady = false;
            _lastLanded = null;

            _belt = null;
            Worn.Clear();

            // Forget is called for the palms, the belt, the stride and Bilskirnir on every legend
            // in SupporterLegendaries.All, not only the one she holds.
            foreach (Legend claim in SupporterLegendaries.All)
            {
                Power<ThrudrPalms>(claim, ThrudrPalmsClass.Key)?.Forget();
                Power<Megingjord>(claim, MegingjordClass.Key)?.Forget();
                Power<ThjalfisStride>(claim, ThjalfisStrideClass.Key)?.Forget();
                Power<Bilskirnir>(claim, BilskirnirClass.Key)?.Forget();
            }
        }
    }
}
