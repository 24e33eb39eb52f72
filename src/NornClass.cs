/*
 * Turns a legend's parameter dictionary into the state object for each Norn weapon power, and
 * answers later calls with that state. Every Attach first runs Shipped and returns null for a
 * slotted legend. Form classes then create their form, let Form fill the shared keys, and read
 * their own keys. Each number is clamped to a fixed range and each string is taken as given. The
 * object Attach returns comes back as state to Forget, Describe and Forge, so each override checks
 * its type before using it. The wheel and the fate's thread skip Form and override Forget and
 * Describe for their own state types.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal abstract class NornClass : LegendPowerClass
    {
        /// <summary>
        /// Gate called first by every Attach in this file. A Slot of zero or below passes. Any
        /// positive Slot adds exactly one problem naming the legend and the power, and the caller
        /// then returns null, so no state is attached.
        /// </summary>
        protected static bool Shipped(Legend legend, string name, List<string> problems)
        {
            if (legend.Slot <= 0) { return true; }
            problems.Add("legend " + legend.Id + " " + name + " belongs to the Norns' wheel, which makes new "
                + "network prefabs, so it works only on a shipped legendary, not in a slot");
            return false;
        }

        /// <summary>
        /// Reads a float through LegendDefinitions.Num, passing the field's current value as now,
        /// then clamps whatever comes back to the range low to high. The clamp also covers that
        /// current value, so a default outside the range is pulled in. For example, a configured
        /// stamina of 120 with range 0 to 80 becomes 80.
        /// </summary>
        protected static float Num(Dictionary<string, object> p, string key, float now, float low, float high)
        {
            return Mathf.Clamp(LegendDefinitions.Num(p, key, now), low, high);
        }

        /// <summary>
        /// Integer counterpart of Num using Mathf.Clamp's int overload, so no rounding happens
        /// here. For example, a chain of 11 with range 0 to 8 yields 8.
        /// </summary>
        protected static int Int(Dictionary<string, object> p, string key, int now, int low, int high)
        {
            return Mathf.Clamp(LegendDefinitions.Int(p, key, now), low, high);
        }

        /// <summary>
        /// Fills the fields every NornForm shares and returns the same instance, so a caller can
        /// keep assigning its own keys on it. Callers construct the form first, so the
        /// constructor's values are what each key here receives as now. The form-specific keys are
        /// read only after this returns.
        /// </summary>
        protected static T Form<T>(T made, Dictionary<string, object> p) where T : NornForm
        {
            // Grip is a plain string with no range check.
            made.Grip = LegendDefinitions.Str(p, "grip", made.Grip);
            made.Bite = Num(p, "bite", made.Bite, 0.05f, 6f);
            made.Force = Num(p, "force", made.Force, 0f, 6f);
            made.Block = Num(p, "block", made.Block, 0f, 6f);
            made.Stamina = Num(p, "stamina", made.Stamina, 0f, 80f);
            made.HeavyStamina = Num(p, "heavy_stamina", made.HeavyStamina, 0f, 100f);
            // Uses is a whole count from 1 to 60, and Lasts stays between 5 and 600.
            made.Uses = Int(p, "uses", made.Uses, 1, 60);
            made.Lasts = Num(p, "lasts", made.Lasts, 5f, 600f);
            made.Weight = Num(p, "weight", made.Weight, 0f, 100f);
            // The element key is read with an empty default and handed to LegendDefinitions.Bite
            // together with the current Element, which turns it into a damage type. Unlike the
            // numbers above, it has no clamp.
            made.Element = LegendDefinitions.Bite(LegendDefinitions.Str(p, "element", ""), made.Element);
            return made;
        }

        /// <summary>
        /// Default cleanup: only a NornForm state is told to forget. Any other state, including
        /// null, is ignored.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            if (state is NornForm form) { form.Forget(); }
        }

        /// <summary>
        /// Returns empty text unless the state is a NornForm and Nornahjol reports the legend as
        /// learned. Only then does the form describe the item.
        /// </summary>
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            if (!(state is NornForm) || !Nornahjol.Learned(legend)) { return ""; }
            return ((NornForm)state).Describe(item);
        }
    }

    /// <summary>
    /// Wheel power. Its state is a NornWheel built directly rather than through Form, so none of
    /// the shared form keys such as bite, uses or element are read for it.
    /// </summary>
    internal sealed class NornsWheelClass : NornClass
    {
        internal const string Key = "norns_wheel";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Key, problems)) { return null; }
            NornWheel made = new NornWheel();
            // Only the wheel's own keys are read. Stamina here uses the same 0 to 80 range as the
            // form key of that name.
            made.Spin = Num(p, "spin", made.Spin, 0.4f, 5f);
            made.Stamina = Num(p, "stamina", made.Stamina, 0f, 80f);
            made.Rest = Num(p, "rest", made.Rest, 0f, 30f);
            made.Charge = LegendDefinitions.Str(p, "charge", made.Charge);
            made.Land = LegendDefinitions.Str(p, "land", made.Land);
            made.Boon = LegendDefinitions.Str(p, "boon", made.Boon);
            made.SpinSound = LegendDefinitions.Str(p, "spin_sound", made.SpinSound);
            made.LandSound = LegendDefinitions.Str(p, "land_sound", made.LandSound);
            made.BoonSound = LegendDefinitions.Str(p, "boon_sound", made.BoonSound);
            return made;
        }

        /// <summary>
        /// Replaces the base cleanup without inspecting state. Nornahjol and then LegendStates drop
        /// what they hold for this legend.
        /// </summary>
        internal override void Forget(Legend legend, object state)
        {
            Nornahjol.Forget(legend);
            LegendStates.Forget(legend);
        }

        /// <summary>
        /// Forging happens only when the state is a NornWheel, and Nornahjol.Forge supplies the
        /// resulting text. Any other state yields an empty string.
        /// </summary>
        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            if (!(state is NornWheel)) { return ""; }
            return Nornahjol.Forge(prefab, shared, legend);
        }

        /// <summary>
        /// Same learned gate as the base, but the wheel describes itself without being given the
        /// item.
        /// </summary>
        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            NornWheel wheel = state as NornWheel;
            if (wheel == null || !Nornahjol.Learned(legend)) { return ""; }
            return wheel.Describe();
        }
    }

    /// <summary>
    /// Scythe power. Form fills the shared keys, then this reads the reap keys used by the forward
    /// cone, radius and pull for the wide sweep, and harvest, push and stagger for the delayed
    /// burst.
    /// </summary>
    internal sealed class NornScytheClass : NornClass
    {
        internal const string Key = "norn_scythe";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Key, problems)) { return null; }
            NornScythe made = Form(new NornScythe(), p);
            made.ReapShare = Num(p, "reap_share", made.ReapShare, 0f, 4f);
            made.ReapReach = Num(p, "reap_reach", made.ReapReach, 1f, 12f);
            // The angle is the full width of the cone, so 360 lets the swing reach every
            // direction.
            made.ReapAngle = Num(p, "reap_angle", made.ReapAngle, 10f, 360f);
            made.Radius = Num(p, "radius", made.Radius, 2f, 25f);
            made.Pull = Num(p, "pull", made.Pull, 0f, 400f);
            made.HarvestShare = Num(p, "harvest_share", made.HarvestShare, 0f, 8f);
            made.HarvestReach = Num(p, "harvest_reach", made.HarvestReach, 1f, 12f);
            made.Push = Num(p, "push", made.Push, 0f, 400f);
            made.Stagger = Num(p, "stagger", made.Stagger, 0f, 20f);
            made.Look = LegendDefinitions.Str(p, "look", made.Look);
            made.Sweep = LegendDefinitions.Str(p, "sweep", made.Sweep);
            made.Sound = LegendDefinitions.Str(p, "sound", made.Sound);
            made.Hit = LegendDefinitions.Str(p, "hit", made.Hit);
            return made;
        }
    }

    /// <summary>
    /// Spear power. Every and chain are whole counts read through Int. Chain may be 0, while every
    /// is at least 1.
    /// </summary>
    internal sealed class NornSpearClass : NornClass
    {
        internal const string Key = "norn_spear";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Key, problems)) { return null; }
            NornSpear made = Form(new NornSpear(), p);
            made.Every = Int(p, "every", made.Every, 1, 12);
            made.Reach = Num(p, "reach", made.Reach, 1f, 25f);
            made.LineShare = Num(p, "line_share", made.LineShare, 0f, 6f);
            made.Chain = Int(p, "chain", made.Chain, 0, 8);
            made.ChainShare = Num(p, "chain_share", made.ChainShare, 0f, 4f);
            made.ChainReach = Num(p, "chain_reach", made.ChainReach, 1f, 25f);
            made.Push = Num(p, "push", made.Push, 0f, 400f);
            made.Source = LegendDefinitions.Str(p, "source", made.Source);
            made.Look = LegendDefinitions.Str(p, "look", made.Look);
            made.Line = LegendDefinitions.Str(p, "line", made.Line);
            made.Sound = LegendDefinitions.Str(p, "sound", made.Sound);
            return made;
        }
    }

    /// <summary>
    /// Greatsword power, built through Form like the other weapon forms.
    /// </summary>
    internal sealed class NornGreatswordClass : NornClass
    {
        internal const string Key = "norn_greatsword";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Key, problems)) { return null; }
            NornGreatsword made = Form(new NornGreatsword(), p);
            made.ArcShare = Num(p, "arc_share", made.ArcShare, 0f, 4f);
            made.Speed = Num(p, "speed", made.Speed, 5f, 120f);
            made.Range = Num(p, "range", made.Range, 3f, 60f);
            made.Reach = Num(p, "reach", made.Reach, 2f, 30f);
            // Bursts is a whole count from 1 to 10.
            made.Bursts = Int(p, "bursts", made.Bursts, 1, 10);
            made.BurstShare = Num(p, "burst_share", made.BurstShare, 0f, 6f);
            made.BurstRadius = Num(p, "burst_radius", made.BurstRadius, 0.5f, 10f);
            made.Push = Num(p, "push", made.Push, 0f, 400f);
            made.Stagger = Num(p, "stagger", made.Stagger, 0f, 20f);
            made.Source = LegendDefinitions.Str(p, "source", made.Source);
            made.Look = LegendDefinitions.Str(p, "look", made.Look);
            made.Sound = LegendDefinitions.Str(p, "sound", made.Sound);
            return made;
        }
    }

    /// <summary>
    /// Bow power. Extra arrows may be 0 while hail is at least 1, and hail_rest has a floor of 0.5.
    /// </summary>
    internal sealed class NornBowClass : NornClass
    {
        internal const string Key = "norn_bow";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Key, problems)) { return null; }
            NornBow made = Form(new NornBow(), p);
            made.Extra = Int(p, "extra", made.Extra, 0, 6);
            made.Fan = Num(p, "fan", made.Fan, 0f, 40f);
            made.ExtraShare = Num(p, "extra_share", made.ExtraShare, 0f, 4f);
            made.Speed = Num(p, "speed", made.Speed, 10f, 150f);
            made.Hail = Int(p, "hail", made.Hail, 1, 20);
            made.HailShare = Num(p, "hail_share", made.HailShare, 0f, 4f);
            made.HailRadius = Num(p, "hail_radius", made.HailRadius, 1f, 15f);
            made.HailRange = Num(p, "hail_range", made.HailRange, 5f, 80f);
            made.HailStamina = Num(p, "hail_stamina", made.HailStamina, 0f, 80f);
            made.HailRest = Num(p, "hail_rest", made.HailRest, 0.5f, 60f);
            made.Source = LegendDefinitions.Str(p, "source", made.Source);
            made.Mark = LegendDefinitions.Str(p, "mark", made.Mark);
            made.Sound = LegendDefinitions.Str(p, "sound", made.Sound);
            return made;
        }
    }

    /// <summary>
    /// Staff power. The well keys size its area and share, and the source, well_source, ring, look
    /// and sound keys are plain strings.
    /// </summary>
    internal sealed class NornStaffClass : NornClass
    {
        internal const string Key = "norn_staff";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Key, problems)) { return null; }
            NornStaff made = Form(new NornStaff(), p);
            made.WellRadius = Num(p, "well_radius", made.WellRadius, 1f, 25f);
            made.WellShare = Num(p, "well_share", made.WellShare, 0f, 8f);
            made.Push = Num(p, "push", made.Push, 0f, 400f);
            made.Stagger = Num(p, "stagger", made.Stagger, 0f, 20f);
            made.Source = LegendDefinitions.Str(p, "source", made.Source);
            made.WellSource = LegendDefinitions.Str(p, "well_source", made.WellSource);
            made.Ring = LegendDefinitions.Str(p, "ring", made.Ring);
            made.Look = LegendDefinitions.Str(p, "look", made.Look);
            made.Sound = LegendDefinitions.Str(p, "sound", made.Sound);
            return made;
        }
    }

    /// <summary>
    /// Maul power. Push and stagger allow wider ranges here, up to 600 and 30, than the scythe,
    /// greatsword and staff, which cap them at 400 and 20.
    /// </summary>
    internal sealed class NornMaulClass : NornClass
    {
        internal const string Key = "norn_maul";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Key, problems)) { return null; }
            NornMaul made = Form(new NornMaul(), p);
            made.QuakeRadius = Num(p, "quake_radius", made.QuakeRadius, 1f, 20f);
            made.QuakeShare = Num(p, "quake_share", made.QuakeShare, 0f, 4f);
            made.KnellRadius = Num(p, "knell_radius", made.KnellRadius, 2f, 30f);
            made.KnellShare = Num(p, "knell_share", made.KnellShare, 0f, 8f);
            made.Push = Num(p, "push", made.Push, 0f, 600f);
            made.Stagger = Num(p, "stagger", made.Stagger, 0f, 30f);
            made.Look = LegendDefinitions.Str(p, "look", made.Look);
            made.Ring = LegendDefinitions.Str(p, "ring", made.Ring);
            made.Knell = LegendDefinitions.Str(p, "knell", made.Knell);
            made.Sound = LegendDefinitions.Str(p, "sound", made.Sound);
            return made;
        }
    }

    /// <summary>
    /// Jester power. Fling, burst, purse and blink are clamped, and the dodge and coin effects are
    /// plain strings.
    /// </summary>
    internal sealed class NornJesterClass : NornClass
    {
        internal const string Key = "norn_jester";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Key, problems)) { return null; }
            NornJester made = Form(new NornJester(), p);
            made.Fling = Num(p, "fling", made.Fling, 0f, 800f);
            made.BurstRadius = Num(p, "burst_radius", made.BurstRadius, 1f, 12f);
            made.BurstShare = Num(p, "burst_share", made.BurstShare, 0f, 4f);
            made.Purse = Num(p, "purse", made.Purse, 0f, 100f);
            made.Blink = Num(p, "blink", made.Blink, 1f, 15f);
            made.Dodge = LegendDefinitions.Str(p, "dodge", made.Dodge);
            made.DodgeSound = LegendDefinitions.Str(p, "dodge_sound", made.DodgeSound);
            made.Coins = LegendDefinitions.Str(p, "coins", made.Coins);
            made.CoinSound = LegendDefinitions.Str(p, "coin_sound", made.CoinSound);
            return made;
        }
    }

    /// <summary>
    /// Ladle power, registered under the key skulds_ladle.
    /// </summary>
    internal sealed class NornLadleClass : NornClass
    {
        internal const string Key = "skulds_ladle";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Key, problems)) { return null; }
            NornLadle made = Form(new NornLadle(), p);
            // Bitten stays between 0 and 0.9, and heal stays between 0 and 1.
            made.Bitten = Num(p, "bitten", made.Bitten, 0f, 0.9f);
            made.Heal = Num(p, "heal", made.Heal, 0f, 1f);
            made.Refresh = Num(p, "refresh", made.Refresh, 0f, 100f);
            made.Blood = LegendDefinitions.Str(p, "blood", made.Blood);
            made.BiteSound = LegendDefinitions.Str(p, "bite_sound", made.BiteSound);
            made.Splash = LegendDefinitions.Str(p, "splash", made.Splash);
            made.Slurp = LegendDefinitions.Str(p, "slurp", made.Slurp);
            made.Bonk = LegendDefinitions.Str(p, "bonk", made.Bonk);
            return made;
        }
    }

    /// <summary>
    /// Orlog power, with the largest key set. Push may reach 800 here.
    /// </summary>
    internal sealed class NornOrlogClass : NornClass
    {
        internal const string Key = "orlog";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Key, problems)) { return null; }
            NornOrlog made = Form(new NornOrlog(), p);
            made.Arcs = Int(p, "arcs", made.Arcs, 1, 9);
            made.ArcShare = Num(p, "arc_share", made.ArcShare, 0f, 4f);
            made.Speed = Num(p, "speed", made.Speed, 5f, 120f);
            made.Range = Num(p, "range", made.Range, 3f, 60f);
            made.Hold = Num(p, "hold", made.Hold, 0.2f, 4f);
            made.Share = Num(p, "share", made.Share, 0f, 20f);
            made.Radius = Num(p, "radius", made.Radius, 2f, 30f);
            made.Inner = Num(p, "inner", made.Inner, 0.5f, 15f);
            // Outer may be 0 while inner keeps a 0.5 floor. Judgement stays between 0.1 and 1.
            made.Outer = Num(p, "outer", made.Outer, 0f, 2f);
            made.Judgement = Num(p, "judgement", made.Judgement, 0.1f, 1f);
            made.Push = Num(p, "push", made.Push, 0f, 800f);
            // The stagger key is stored in StaggerBy.
            made.StaggerBy = Num(p, "stagger", made.StaggerBy, 0f, 30f);
            made.VerdictStamina = Num(p, "verdict_stamina", made.VerdictStamina, 0f, 100f);
            made.Cooldown = Num(p, "cooldown", made.Cooldown, 1f, 120f);
            made.Source = LegendDefinitions.Str(p, "source", made.Source);
            made.Gate = LegendDefinitions.Str(p, "gate", made.Gate);
            made.Vanish = LegendDefinitions.Str(p, "vanish", made.Vanish);
            made.Ring = LegendDefinitions.Str(p, "ring", made.Ring);
            made.Charge = LegendDefinitions.Str(p, "charge", made.Charge);
            made.Sound = LegendDefinitions.Str(p, "sound", made.Sound);
            made.Thunder = LegendDefinitions.Str(p, "thunder", made.Thunder);
            return made;
        }
    }

    /// <summary>
    /// Fate's thread is built directly, like the wheel, so only its own keys are read. Forget and
    /// Describe are overridden to act on a FatesThread state.
    /// </summary>
    internal sealed class FatesThreadClass : NornClass
    {
        internal const string Key = "fates_thread";
        internal override string Name { get { return Key; } }

        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            if (!Shipped(legend, Key, problems)) { return null; }
            FatesThread made = new FatesThread();
            made.Window = Num(p, "window", made.Window, 0.3f, 10f);
            // Need is a whole count of at least 2.
            made.Need = Int(p, "need", made.Need, 2, 20);
            made.Share = Num(p, "share", made.Share, 0f, 6f);
            made.Extend = Int(p, "extend", made.Extend, 0, 5);
            made.Radius = Num(p, "radius", made.Radius, 0.5f, 12f);
            made.Look = LegendDefinitions.Str(p, "look", made.Look);
            made.Sound = LegendDefinitions.Str(p, "sound", made.Sound);
            return made;
        }

        internal override void Forget(Legend legend, object state)
        {
            // Only a FatesThread state is told to forget. Any other state is ignored.
            if (state is FatesThread thread) { thread.Forget(); }
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            FatesThread thread = state as FatesThread;
            // Uses the same learned gate as the other Describe methods.
            if (thread == null || !Nornahjol.Learned(legend)) { return ""; }
            return thread.Describe(item);
        }
    }
}
