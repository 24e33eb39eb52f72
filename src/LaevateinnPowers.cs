/*
 * Turns each of the wand's five powers from a legendary's parameter dictionary into a state
 * object. Attach builds the state with its own defaults, replaces each setting found under its key
 * and clamps it to that setting's bounds; Forge and Describe then pass through to that state when
 * it has the power's own type, and give empty text otherwise. The shared base refuses the two
 * powers that make network prefabs, the locks and the gates, on any legendary with a positive
 * slot, writing the reason into the problem list and attaching nothing.
 */
using System.Collections.Generic;
using UnityEngine;
namespace CysaRa.Content
{
 /// <summary>The shared ground of the Wand of Harm's powers.</summary>
internal abstract class WandClass : LegendPowerClass
{
    /// <summary>the wand's own prefabs to build from are the ones a legendary ships</summary>
    protected static bool Shipped(Legend legend, string name, List<string> problems)
    {
        // A slot of zero or less passes; any positive slot fails, so slot 3 adds one problem line
        // naming the legend's id and the power and returns false.
        if (legend.Slot <= 0)
        {
            return true;
        }

        // The reason is appended to the caller's list instead of being thrown, and the false
        // result leaves it to Attach to return null.
        problems.Add("legend " + legend.Id + " " + name
            + " makes a new network prefab, so it works only on a shipped legendary, not in a slot");
        return false;
    }

    /// <summary>a number under the key, or the fallback, held within the bounds</summary>
    protected static float Num(Dictionary<string, object> p, string key, float now, float low, float high)
    {
        // The clamp covers the fallback as well as a read value, so a default outside the bounds
        // is pulled in too; a read 0.05 against a low of 0.1 comes back as 0.1.
        return Mathf.Clamp(LegendDefinitions.Num(p, key, now), low, high);
    }

    /// <summary>an integer under the key, or the fallback, held within the bounds</summary>
    protected static int Int(Dictionary<string, object> p, string key, int now, int low, int high)
    {
        // The same clamp for whole numbers: a most of 12 against a high of 9 comes back as 9.
        return Mathf.Clamp(LegendDefinitions.Int(p, key, now), low, high);
    }
}

/// <summary>Nine Locks, the cast.</summary>
internal sealed class NineLocksClass : WandClass
{
    /// <summary>the power's name as a legendary writes it</summary>
    internal const string Key = "nine_locks";

    /// <inheritdoc />
    internal override string Name => Key;

    /// <inheritdoc />
    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        // The check runs before any state is built, so a refused legendary gets null and none of
        // the locks' settings are read.
        if (!Shipped(legend, Key, problems))
        {
            return null;
        }

        // Each setting starts from the new state's own value, so a key missing from the dictionary
        // keeps that default, still clamped into range.
        NineLocks power = new NineLocks();
        power.Share = Num(p, "share", power.Share, 0f, 2f);
        power.Speed = Num(p, "speed", power.Speed, 10f, 150f);
        power.Range = Num(p, "range", power.Range, 4f, 60f);
        power.Cooldown = Num(p, "cooldown", power.Cooldown, 0.1f, 10f);
        power.Life = Num(p, "life", power.Life, 2f, 60f);
        // Capped at nine, the same bound Plant clamps to when it counts the standing locks before
        // opening the chest.
        power.Most = Int(p, "most", power.Most, 1, 9);
        power.Push = Num(p, "push", power.Push, 0f, 200f);
        power.Scale = Num(p, "scale", power.Scale, 0.3f, 4f);
        power.Source = LegendDefinitions.Str(p, "source", power.Source);
        power.Cast = LegendDefinitions.Str(p, "cast", power.Cast);
        power.Land = LegendDefinitions.Str(p, "land", power.Land);
        return power;
    }

    /// <inheritdoc />
    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
    {
        // A state of any other type, null included, forges nothing and yields empty text.
        return state is NineLocks power ? power.Forge(legend) : "";
    }

    /// <inheritdoc />
    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        // Describe stays empty while Made is null, so the tooltip shows nothing for the locks
        // until then.
        return state is NineLocks power && power.Made != null ? power.Describe(item) : "";
    }
}

/// <summary>Sinmara's Chest, opened over the places of the standing locks.</summary>
internal sealed class SinmarasChestClass : WandClass
{
    /// <summary>the power's name as a legendary writes it</summary>
    internal const string Key = "sinmaras_chest";

    /// <inheritdoc />
    internal override string Name => Key;

    /// <inheritdoc />
    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        // Unlike the locks and the gates, the chest makes no shipped check and attaches on any
        // legendary.
        SinmarasChest power = new SinmarasChest();
        power.Radius = Num(p, "radius", power.Radius, 2f, 20f);
        power.Share = Num(p, "share", power.Share, 0f, 3f);
        power.Push = Num(p, "push", power.Push, 0f, 400f);
        power.Stagger = Num(p, "stagger", power.Stagger, 0f, 20f);
        power.Gap = Num(p, "gap", power.Gap, 0.01f, 0.5f);
        // Peel is a count of ladder steps kept between one and four; the ladder has six rungs, so
        // four steps take Immune (rung 0) to Weak (rung 4).
        power.Peel = Int(p, "peel", power.Peel, 1, 4);
        power.Life = Num(p, "life", power.Life, 1f, 30f);
        power.Look = LegendDefinitions.Str(p, "look", power.Look);
        power.Hit = LegendDefinitions.Str(p, "hit", power.Hit);
        power.Sound = LegendDefinitions.Str(p, "sound", power.Sound);
        return power;
    }

    /// <inheritdoc />
    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
    {
        return state is SinmarasChest power ? power.Forge(legend) : "";
    }

    /// <inheritdoc />
    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        return state is SinmarasChest power ? power.Describe(item) : "";
    }
}

/// <summary>The Runecut, the secondary blow.</summary>
internal sealed class RunecutClass : WandClass
{
    /// <summary>the power's name as a legendary writes it</summary>
    internal const string Key = "runecut";

    /// <inheritdoc />
    internal override string Name => Key;

    /// <inheritdoc />
    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        // Attaches on any legendary with no shipped check; this state is also the one Tick keeps
        // as the bestiary that makes known kinds' spirit Weak.
        Runecut power = new Runecut();
        power.Share = Num(p, "share", power.Share, 0f, 2f);
        power.Reach = Num(p, "reach", power.Reach, 1f, 10f);
        power.Angle = Num(p, "angle", power.Angle, 10f, 180f);
        power.Push = Num(p, "push", power.Push, 0f, 300f);
        power.Stagger = Num(p, "stagger", power.Stagger, 0f, 20f);
        power.Stamina = Num(p, "stamina", power.Stamina, 0f, 100f);
        power.Cooldown = Num(p, "cooldown", power.Cooldown, 0f, 30f);
        power.Most = Int(p, "most", power.Most, 1, 64);
        power.Look = LegendDefinitions.Str(p, "look", power.Look);
        power.Sound = LegendDefinitions.Str(p, "sound", power.Sound);
        power.Mark = LegendDefinitions.Str(p, "mark", power.Mark);
        return power;
    }

    /// <inheritdoc />
    internal override void Forget(Legend legend, object state)
    {
        (state as Runecut)?.Forget();
    }

    /// <inheritdoc />
    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
    {
        return state is Runecut power ? power.Forge(legend) : "";
    }

    /// <inheritdoc />
    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        return state is Runecut power ? power.Describe(item) : "";
    }
}

/// <summary>Vidofnir's Fall, the thrust on a landed hit.</summary>
internal sealed class VidofnirsFallClass : WandClass
{
    /// <summary>the power's name as a legendary writes it</summary>
    internal const string Key = "vidofnirs_fall";

    /// <inheritdoc />
    internal override string Name => Key;

    /// <inheritdoc />
    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        VidofnirsFall power = new VidofnirsFall();
        // Chain is held to 1 to 12; Landed passes Vidofnir's Fall the chain level that Trigger
        // recorded from the last casting swing.
        power.Chain = Int(p, "chain", power.Chain, 1, 12);
        power.Peel = Int(p, "peel", power.Peel, 1, 4);
        power.Life = Num(p, "life", power.Life, 1f, 30f);
        // Held to eight, the same number Laevateinn.Peel uses as its default ceiling on steps per
        // kind.
        power.Most = Int(p, "most", power.Most, 1, 8);
        power.Look = LegendDefinitions.Str(p, "look", power.Look);
        power.Sound = LegendDefinitions.Str(p, "sound", power.Sound);
        return power;
    }

    /// <inheritdoc />
    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
    {
        return state is VidofnirsFall power ? power.Forge(legend) : "";
    }

    /// <inheritdoc />
    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        return state is VidofnirsFall power ? power.Describe(item) : "";
    }
}

/// <summary>Gates of Death, the gate set over a place by a held key.</summary>
internal sealed class GatesOfDeathClass : WandClass
{
    /// <summary>the power's name as a legendary writes it</summary>
    internal const string Key = "gates_of_death";

    /// <inheritdoc />
    internal override string Name => Key;

    /// <inheritdoc />
    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        // The gates make a network prefab, so they take the same shipped check as the locks and
        // give null on a slotted legendary.
        if (!Shipped(legend, Key, problems))
        {
            return null;
        }

        GatesOfDeath power = new GatesOfDeath();
        // Hold is floored at 0.2 here and again in Throw, which takes the larger of 0.2 and Hold;
        // with Hold 1 the rising line is said at 0.5 seconds held and the gate is loosed at 1
        // second.
        power.Hold = Num(p, "hold", power.Hold, 0.2f, 4f);
        power.Radius = Num(p, "radius", power.Radius, 2f, 24f);
        power.Range = Num(p, "range", power.Range, 4f, 80f);
        power.Lasts = Num(p, "lasts", power.Lasts, 1f, 20f);
        // At most 1.5, so Weigh scales a hit under a gate by at most 1 + 1.5 = 2.5; a gain of 0
        // leaves hits unscaled, though the gate still lifts resistances to Normal.
        power.Gain = Num(p, "gain", power.Gain, 0f, 1.5f);
        power.Share = Num(p, "share", power.Share, 0f, 4f);
        power.Speed = Num(p, "speed", power.Speed, 10f, 150f);
        power.Push = Num(p, "push", power.Push, 0f, 300f);
        power.Stamina = Num(p, "stamina", power.Stamina, 0f, 100f);
        // The cooldown floor of one second is higher than that of the other powers, whose
        // cooldowns may go down to 0.1 or 0.
        power.Cooldown = Num(p, "cooldown", power.Cooldown, 1f, 120f);
        power.Source = LegendDefinitions.Str(p, "source", power.Source);
        power.Gate = LegendDefinitions.Str(p, "gate", power.Gate);
        power.Charge = LegendDefinitions.Str(p, "charge", power.Charge);
        power.Burst = LegendDefinitions.Str(p, "burst", power.Burst);
        power.Sound = LegendDefinitions.Str(p, "sound", power.Sound);
        return power;
    }

    /// <inheritdoc />
    internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
    {
        return state is GatesOfDeath power ? power.Forge(legend) : "";
    }

    /// <inheritdoc />
    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
    {
        // As with the locks, nothing is described while Made is null; Throw also resets the held
        // key and does nothing while Made is null.
        return state is GatesOfDeath power && power.Made != null ? power.Describe(item) : "";
    }
}
}
