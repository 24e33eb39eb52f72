using System;
using UnityEngine;

namespace CysaRa.Content
{
  /// <summary>A look over loose drops close by, and less stagger on hits taken.</summary>
  internal sealed class TidyMind
  {
    /// <summary>
    /// Distance within which loose drops get a look.
    /// </summary>
    internal float Reach = 20f;
    /// <summary>A share off the hit's stagger, kept this side of total.</summary>
    internal float Stagger = 0.2f;
    internal float GrownStagger = 0.4f;
    /// <summary>At most one look over the ground this often.</summary>
    internal float Every = 3f;
    internal string Look = "vfx_HitSparks";

    /// <summary>
    /// Mathf.Lerp clamps growth to 0–1, so growth 0.5 with the defaults gives 0.3, shown as 30.
    /// </summary>
    internal float StaggerOf(float growth)
      => Mathf.Lerp(Stagger, GrownStagger, growth);

    internal string Describe(ItemDrop.ItemData item)
    {
      var growth = TelroriaSet.Growth(item);
      return Loc.T("legend_power_telroria_tidy",
        Mathf.RoundToInt(Reach).ToString(System.Globalization.CultureInfo.InvariantCulture),
        Mathf.RoundToInt(StaggerOf(growth) * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
  }


  /// <summary>Half off a hit, and then nothing for ten seconds.</summary>
  internal sealed class Spotless
  {
    internal float Every = 10f;
    internal float Cut = 0.5f;
    internal float GrownCut = 0.75f;
    internal string Look = "vfx_stonegolem_attack_hit";

    /// <summary>
    /// 0.5 at no growth and 0.75 at full; the caller takes this share off the hit.
    /// </summary>
    internal float CutOf(float growth)
      => Mathf.Lerp(Cut, GrownCut, growth);

    internal string Describe(ItemDrop.ItemData item)
    {
      var growth = TelroriaSet.Growth(item);
      return Loc.T("legend_power_telroria_spotless",
        Mathf.RoundToInt(Every).ToString(System.Globalization.CultureInfo.InvariantCulture),
        Mathf.RoundToInt(CutOf(growth) * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
  }


  /// <summary>A touch more speed once the carrier has been out of a fight for a while.</summary>
  internal sealed class SwiftService
  {
    /// <summary>
    /// Fractions of extra run speed; 0.08 is shown as 8.
    /// </summary>
    internal float Run = 0.08f;
    internal float GrownRun = 0.15f;
    /// <summary>How long the carrier must have been quiet before the speed returns.</summary>
    internal float Calm = 8f;

    internal float RunOf(float growth)
      => Mathf.Lerp(Run, GrownRun, growth);

    internal string Describe(ItemDrop.ItemData item)
    {
      var growth = TelroriaSet.Growth(item);
      return Loc.T("legend_power_telroria_swift",
        Mathf.RoundToInt(RunOf(growth) * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture),
        Mathf.RoundToInt(Calm).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
  }


  /// <summary>A poof of cold-powder on everything close.</summary>
  internal sealed class DustOff
  {
    internal float Radius = 3f;
    internal float Slow = 0.25f;
    internal float Lasts = 3f;
    internal float Cooldown = 8f;
    internal string Look = "vfx_stonegolem_attack_hit";

    /// <summary>
    /// Slow is shown as a percent, and Lasts is rounded to a whole number.
    /// </summary>
    internal string Describe(ItemDrop.ItemData item)
      => Loc.T("legend_power_telroria_dust",
        Mathf.RoundToInt(Radius).ToString(System.Globalization.CultureInfo.InvariantCulture),
        Mathf.RoundToInt(Slow * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture),
        Lasts.ToString("0", System.Globalization.CultureInfo.InvariantCulture),
        Mathf.RoundToInt(Cooldown).ToString(System.Globalization.CultureInfo.InvariantCulture));
  }


  /// <summary>
  /// A set edge counts only at its own listed worn count and only over
  /// the pieces that actually carry it.
  /// </summary>
  internal abstract class TelroriaSetPower
  {
    /// <summary>
    /// Only pieces whose Set strings match exactly count together toward one threshold.
    /// </summary>
    internal string Set = "telroria";
    /// <summary>
    /// Worn pieces needed before the power works.
    /// </summary>
    internal int Pieces = 2;
  }


  internal sealed class HouseProud : TelroriaSetPower
  {
    internal float Cut = 0.1f;
    internal float GrownCut = 0.2f;
    /// <summary>
    /// Share of each piece's maximum durability restored per mend, from 0.01 up to 0.03 with
    /// growth.
    /// </summary>
    internal float Mend = 0.01f;
    internal float GrownMend = 0.03f;

    internal float CutOf(float growth) => Mathf.Lerp(Cut, GrownCut, growth);

    internal float MendOf(float growth) => Mathf.Lerp(Mend, GrownMend, growth);

    internal string Describe(ItemDrop.ItemData item)
    {
      var growth = TelroriaSet.Growth(item);
      return Loc.T("legend_power_telroria_house_proud",
        TelroriaSet.WornOf("house_proud", Set).ToString(System.Globalization.CultureInfo.InvariantCulture),
        Pieces.ToString(System.Globalization.CultureInfo.InvariantCulture),
        Mathf.RoundToInt(CutOf(growth) * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture),
        Mathf.RoundToInt(MendOf(growth) * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
  }


  internal sealed class HeadMaid : TelroriaSetPower
  {
    internal float Mend = 0.01f;
    internal float GrownMend = 0.02f;
    internal string Look = "vfx_HitSparks";

    internal HeadMaid()
    {
      // Needs four worn pieces instead of the base two.
      Pieces = 4;
    }

    internal float MendOf(float growth) => Mathf.Lerp(Mend, GrownMend, growth);

    internal string Describe(ItemDrop.ItemData item)
    {
      var growth = TelroriaSet.Growth(item);
      // The worn count shown ignores whether pieces open, so it can read higher than what the
      // power counts.
      return Loc.T("legend_power_telroria_head_maid",
        TelroriaSet.WornOf("head_maid", Set).ToString(System.Globalization.CultureInfo.InvariantCulture),
        Pieces.ToString(System.Globalization.CultureInfo.InvariantCulture),
        Mathf.RoundToInt(MendOf(growth) * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
  }
}
