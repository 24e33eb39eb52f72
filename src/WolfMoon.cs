/*
 * Tracks Quariza's kit for the local player and turns its hits, kills and full-bar events into
 * extra casts, target marks and status effects. Tick rescans worn armour and the held weapon every
 * half second, then keeps the hunt buff, the fury bar and the mark tables up to date. Struck,
 * Killed, FullBar and Heavy are the entry points for hits, kills, full-bar events and heavy
 * attacks, and each returns early unless the player is the local one. All timers, streak counters
 * and the Fate and Gaze mark tables are static, so every piece shares them and Forget resets them
 * together. The WolfMoonClass family attaches each power to a legend and supplies its forge suffix
 * and description line.
 */
using System.Collections;
using System.Collections.Generic;
using CysaRa.Api;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Every field is static, so there is a single set of counters, marks and cached pieces shared by
/// all callers.
/// </summary>
internal static class WolfMoon
{
    internal const string MainPrefab = "MP_Legend_QuarizaMain";
    internal const string SecondPrefab = "MP_Legend_QuarizaSecond";
    internal const string Standalone = "soldeto.bloodofthewolfmoon";
    internal const string OldAddon = "cysara.quariza";
    /// <summary>
    /// Item and bar ids starting with this prefix are the ones StepsAside holds back when the
    /// standalone mod is present.
    /// </summary>
    internal const string KitPrefix = "quariza_";

    internal const float BargainCut = 0.10f;
    internal const float FuryAttackSpeed = 0.12f;

    /// <summary>
    /// Prefabs for the visuals: the crescent projectile for Gravewind, the splash on proc strikes
    /// and the shroud, the burst for the trance and the pulse, and the drop for bleed ticks and
    /// mark signs.
    /// </summary>
    private const string Crescent = "projectile_splitner_blood";
    private const string Splash = "vfx_BloodHit";
    private const string Burst = "vfx_BloodDeath";
    private const string Drop = "fx_TickBloodHit";

    /// <summary>
    /// Hits closer together than this many seconds count as one swing, so a sweep that hits several
    /// enemies advances the swing counters only once.
    /// </summary>
    private const float SwingGap = 0.35f;

    /// <summary>
    /// Bleed can start at most once every 3 seconds and lands 3 ticks of 8% of weapon might, one
    /// second apart; with 100 might that is 8 per tick, 24 in all.
    /// </summary>
    private const float BleedEvery = 3f;
    private const float BleedShare = 0.08f;
    private const int BleedTicks = 3;

    /// <summary>
    /// Every third counted swing with a woken Gravewind weapon fires a crescent for 25% of might.
    /// </summary>
    private const int GravewindEvery = 3;
    private const float GravewindShare = 0.25f;

    /// <summary>
    /// Three swings, each within 2.5 s of the previous one, Fate-mark a target for 10 s; a hit
    /// inside the 1.4 s heavy window on a marked target spends the mark for 45% blunt plus 30%
    /// poison.
    /// </summary>
    private const int FateStreak = 3;
    private const float StreakGap = 2.5f;
    private const float FateLasts = 10f;
    private const float FateSlash = 0.45f;
    private const float FateSpirit = 0.30f;
    private const float HeavyWindow = 1.4f;

    /// <summary>
    /// A target found staggering 0.35 s after a melee hit is Gaze-marked for 8 s; the next hit
    /// spends the mark for 25% poison, or 40% (0.25 × 1.6) while Synergy holds.
    /// </summary>
    private const float GazeLasts = 8f;
    private const float GazeSpirit = 0.25f;
    private const float GazeSynergy = 1.6f;
    private const float GazeCheck = 0.35f;

    /// <summary>
    /// Three swings, each within 3 s of the last, start a 4 s bargain.
    /// </summary>
    private const int BargainHits = 3;
    private const float BargainGap = 3f;
    private const float BargainLasts = 4f;

    /// <summary>
    /// Three hits on the same target, each within 3 s of the previous one, trigger a 10% poison
    /// strike with 2.5 stagger, plus a bleed.
    /// </summary>
    private const int ThreadHits = 3;
    private const float ThreadGap = 3f;
    private const float ThreadSpirit = 0.10f;
    private const float ThreadStagger = 2.5f;

    /// <summary>
    /// Fury rises by 4 per hit and 12 per kill up to 100 and then becomes an 8 s trance; 25 hits
    /// fill it, as do 5 kills plus 10 hits (60 + 40).
    /// </summary>
    private const float FuryFull = 100f;
    private const float FuryPerHit = 4f;
    private const float FuryPerKill = 12f;
    private const float FuryLasts = 8f;

    /// <summary>
    /// The shroud absorbs 40 damage for 8 s and can come from a kill at most once every 20 s.
    /// </summary>
    private const float ShroudAbsorb = 40f;
    private const float ShroudLasts = 8f;
    private const float ShroudEvery = 20f;

    /// <summary>
    /// Judgment covers a 10-unit cone within 70 degrees of facing; marked targets take 50% of
    /// might, and the synergy pulse deals 50% within a 12-unit radius.
    /// </summary>
    private const float JudgmentMarked = 0.50f;
    private const float PulseShare = 0.50f;
    private const float PulseRadius = 12f;
    private const float RendRange = 10f;
    private const float RendAngle = 70f;

    /// <summary>
    /// Worn pieces are rescanned at most every half second.
    /// </summary>
    private const float WornEvery = 0.5f;
    private const string BarId = "quariza_fury";

    /// <summary>
    /// Expiry times keyed by target; an entry is spent when used, removed when its target is
    /// killed, and swept in Tick once expired or dead.
    /// </summary>
    private static readonly Dictionary<Character, float> FateMarks = new Dictionary<Character, float>();
    private static readonly Dictionary<Character, float> GazeMarks = new Dictionary<Character, float>();
    /// <summary>
    /// Scratch list reused by Sweep, because a dictionary cannot be changed while it is being
    /// enumerated.
    /// </summary>
    private static readonly List<Character> Gone = new List<Character>();
    /// <summary>
    /// Helm, chest, legs and cape in that order, refilled on each scan; a null slot means that
    /// piece is not worn.
    /// </summary>
    private static readonly ItemDrop.ItemData[] Pieces = new ItemDrop.ItemData[4];

    private static ItemDrop.ItemData _helm;
    private static ItemDrop.ItemData _chest;
    private static ItemDrop.ItemData _legs;
    private static ItemDrop.ItemData _cape;
    /// <summary>
    /// The held weapon, kept only when it carries night_the_moon_bled.
    /// </summary>
    private static ItemDrop.ItemData _held;
    private static float _wornAt;

    /// <summary>
    /// Time of the previous hit, used to tell a new swing from further targets of the same one.
    /// </summary>
    private static float _lastHitAt;

    private static float _bleedReady;
    private static int _gravewind;

    private static int _streak;
    private static float _streakAt;
    private static float _heavyUntil;

    private static int _bargain;
    private static float _bargainAt;
    /// <summary>
    /// Counts how many trances have begun; Fury increments it and Forget leaves it alone.
    /// </summary>
    internal static int Trances;
    private static float _bargainUntil;
    internal static bool Bargained => Time.time < _bargainUntil;

    /// <summary>
    /// The target whose hits the Moonfang thread is counting; a hit on anyone else restarts the
    /// count at 1.
    /// </summary>
    private static Character _thread;
    private static int _threadCount;
    private static float _threadAt;

    /// <summary>
    /// Fury stays where it is during a trance, because Fury returns at once while Trance is true.
    /// </summary>
    private static float _fury;
    private static float _furyUntil;
    internal static bool Trance => Time.time < _furyUntil;

    private static float _shroudReady;

    /// <summary>
    /// Status effects are built on first use and reused after that; Forget does not clear them.
    /// </summary>
    private static SE_Stats _hunt;
    private static SE_Stats _huntTwo;
    private static SE_Stats _trance;
    private static SE_Stats _bargainSign;
    private static SE_Shield _shroud;

    private static bool _barMade;
    /// <summary>
    /// Holds -1 until StandaloneHere first runs, then 1 if the standalone mod is loaded and 0 if
    /// not.
    /// </summary>
    private static int _aside = -1;

    /// <summary>
    /// The number of armour slots filled by the last scan, from 0 to 4.
    /// </summary>
    internal static int Worn => (_helm != null ? 1 : 0) + (_chest != null ? 1 : 0)
        + (_legs != null ? 1 : 0) + (_cape != null ? 1 : 0);

    // Quariza' item and bar keys are public, so another mod can lawfully claim them. Detected per its
    // guid, never per assembly, and cached: it cannot change mid-session.
    internal static bool StandaloneHere
    {
        get
        {
            if (_aside < 0)
            {
                bool there = false;
                // An exception during the lookup counts as not installed, and that answer is
                // cached as well, so the lookup is not retried.
                try
                {
                    there = OtherMods.Loaded(Standalone);
                }
                catch (System.Exception) { }
                _aside = there ? 1 : 0;
                if (there)
                {
                    Plugin.Log.LogInfo("Blood of the Wolf Moon is installed, so CysaRa leaves its own copy of "
                        + "Quariza's kit out of drops. Pieces you already have stay yours.");
                }
            }
            return _aside == 1;
        }
    }

    /// <summary>
    /// Only ids with the kit prefix are affected, compared ordinally, and a null id never steps
    /// aside.
    /// </summary>
    internal static bool StepsAside(string id) =>
        id != null && id.StartsWith(KitPrefix, System.StringComparison.Ordinal) && StandaloneHere;

    /// <summary>
    /// Looks up the legend attached to the item's shared data and checks whether its classes
    /// include the key; a null item or null shared data gives false, with legend null.
    /// </summary>
    private static bool Has(ItemDrop.ItemData item, string key, out Legend legend)
    {
        legend = item == null || item.m_shared == null ? null : SupporterLegendaries.Of(item.m_shared);
        return legend != null && legend.Classes.ContainsKey(key);
    }

    private static bool Has(ItemDrop.ItemData item, string key) => Has(item, key, out _);

    /// <summary>
    /// A power counts only when the item carries it and LegendWaking opens the role that key maps
    /// to.
    /// </summary>
    private static bool Woke(ItemDrop.ItemData item, string key) =>
        Has(item, key) && LegendWaking.Opens(item, LegendWaking.RoleOf(key));

    /// <summary>
    /// Requires all four armour pieces and a held weapon that carries both powers; only their
    /// presence is checked here, not whether they are woken.
    /// </summary>
    internal static bool Synergy() => Worn >= 4 && Has(_held, "night_the_moon_bled") && Has(_held, "gravewind");

    /// <summary>
    /// True when at least two worn pieces have moonfang_thread woken.
    /// </summary>
    private static bool SetTwo()
    {
        int alive = 0;
        foreach (ItemDrop.ItemData item in Pieces)
        {
            if (item != null && Woke(item, "moonfang_thread")) alive++;
        }
        return alive >= 2;
    }

    /// <summary>
    /// Requires all four slots to be filled and every piece woken for bloodmoon_fury; the Worn
    /// check only returns early, since an empty slot would fail Woke anyway.
    /// </summary>
    private static bool SetFour()
    {
        if (Worn < 4) return false;
        foreach (ItemDrop.ItemData item in Pieces)
        {
            if (!Woke(item, "bloodmoon_fury")) return false;
        }
        return true;
    }

    /// <summary>
    /// Resets the marks, the cached pieces, fury, the trance, bargain and heavy windows, and the
    /// streak and thread counters; the built effects, the bar registration and the standalone
    /// answer survive.
    /// </summary>
    internal static void Forget()
    {
        FateMarks.Clear();
        GazeMarks.Clear();
        _held = null;
        _cape = null;
        _legs = null;
        _chest = null;
        _helm = null;
        System.Array.Clear(Pieces, 0, Pieces.Length);
        _fury = 0f;
        _furyUntil = 0f;
        _bargainUntil = 0f;
        _heavyUntil = 0f;
        _thread = null;
        _threadCount = 0;
        _streak = 0;
        _gravewind = 0;
    }

    /// <summary>
    /// Registers the fury bar once; it is visible only while the four-piece set is active and reads
    /// full for the whole of a trance.
    /// </summary>
    private static void MakeBar()
    {
        if (_barMade) return;
        _barMade = true;
        ApiBars.Add(new BarSpec
        {
            Id = BarId,
            LabelToken = Loc.Token("quariza_fury_bar"),
            Fill = new Color(0.557f, 0.294f, 0.839f, 1f),
            Visible = () => Player.m_localPlayer != null && SetFour(),
            Value = () => Trance ? FuryFull : _fury,
            Max = () => FuryFull,
            Word = () => ""
        });
    }

    /// <summary>
    /// Opens the heavy window for a Fatecleaver weapon; a Fate mark is spent only by a hit that
    /// lands inside this window.
    /// </summary>
    internal static void Heavy(Player player, ItemDrop.ItemData item)
    {
        if (player == null || player != Player.m_localPlayer || !Has(item, "fatecleaver")) return;
        _heavyUntil = Time.time + HeavyWindow;
    }

    /// <summary>
    /// False when the last scan found neither the weapon nor any armour piece; hits and kills are
    /// then ignored.
    /// </summary>
    internal static bool Cares => _held != null || Worn > 0;

    /// <summary>
    /// Hits on a dead target are dropped, and errors are logged instead of being passed up to the
    /// caller.
    /// </summary>
    internal static void Struck(Player player, Character target)
    {
        if (player == null || player != Player.m_localPlayer || target == null || target.IsDead() || !Cares) return;
        try
        {
            Hit(player, player.GetCurrentWeapon(), target);
        }
        catch (System.Exception e)
        {
            LegendKit.Warn("the wolf moon slipped on a hit", e);
        }
    }

    /// <summary>
    /// Unlike Struck, the target may be null or dead here; Kill only touches the marks when the
    /// target is not null.
    /// </summary>
    internal static void Killed(Player player, Character target)
    {
        if (player == null || player != Player.m_localPlayer || !Cares) return;
        try
        {
            Kill(player, target);
        }
        catch (System.Exception e)
        {
            LegendKit.Warn("the wolf moon slipped on a kill", e);
        }
    }

    /// <summary>
    /// Runs Judgment only when the item has garmrs_judgment woken.
    /// </summary>
    internal static void FullBar(Player player, ItemDrop.ItemData item)
    {
        if (player == null || player != Player.m_localPlayer || !Woke(item, "garmrs_judgment")) return;
        try
        {
            Judgment(player, item);
        }
        catch (System.Exception e)
        {
            LegendKit.Warn("Garmr's Judgment slipped", e);
        }
    }

    /// <summary>
    /// One- and two-handed weapon types count as melee unless their skill is bows, crossbows or
    /// either kind of magic.
    /// </summary>
    private static bool Melee(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                switch (item.m_shared.m_skillType)
                {
                    case Skills.SkillType.Bows:
                    case Skills.SkillType.Crossbows:
                    case Skills.SkillType.ElementalMagic:
                    case Skills.SkillType.BloodMagic:
                        return false;
                }
                return true;
        }
        return false;
    }

    /// <summary>
    /// Weapon powers apply to any weapon that carries them; armour and set effects apply only to
    /// melee weapons.
    /// </summary>
    private static void Hit(Player player, ItemDrop.ItemData item, Character target)
    {
        float now = Time.time;
        // With hits at 0.0, 0.2 and 0.6 s, the 0.2 hit belongs to the first swing and the 0.6 hit,
        // 0.4 s later, is a new one; _lastHitAt moves on every hit, so a run of close hits stays a
        // single swing.
        bool swing = now - _lastHitAt > SwingGap;
        _lastHitAt = now;

        // Bleed is not tied to swings: any hit after the 3 s cooldown starts one.
        if (Woke(item, "moon_bleed") && now >= _bleedReady)
        {
            _bleedReady = now + BleedEvery;
            Bleed(player, item, target);
        }

        // Short-circuiting means the counter advances only on swings with a woken Gravewind
        // weapon, so the 3rd, 6th and later such swings fire.
        if (Woke(item, "gravewind") && swing && ++_gravewind % GravewindEvery == 0)
        {
            Gravewind(player, item);
        }

        if (Woke(item, "fatecleaver"))
        {
            Fatecleaver(player, item, target, now, swing);
        }

        if (!Melee(item)) return;

        if (_helm != null && Woke(_helm, "hels_gaze"))
        {
            Gaze(player, item, target, now);
        }

        // Bargain counts swings, not targets.
        if (_chest != null && swing && Woke(_chest, "hels_bargain"))
        {
            Bargain(player, now);
        }

        // Thread counts every hit, not only the swings.
        if (SetTwo())
        {
            Thread(player, item, target, now);
        }

        if (SetFour())
        {
            Fury(player, FuryPerHit);
        }
    }

    private static void Kill(Player player, Character target)
    {
        float now = Time.time;

        // A killed target loses its marks at once, without waiting for Sweep.
        if (target != null)
        {
            FateMarks.Remove(target);
            GazeMarks.Remove(target);
        }

        if (_cape != null && now >= _shroudReady && Woke(_cape, "forgotten_shroud"))
        {
            _shroudReady = now + ShroudEvery;
            Shroud(player);
        }

        if (SetFour())
        {
            Fury(player, FuryPerKill);
        }
    }

    private static void Strike(Player player, ItemDrop.ItemData item, Character target,
        HitData.DamageType element, float share, float radius, string look, float delay, float stagger, float scale)
    {
        // Falls back to the current weapon when no item is passed; no weapon, zero might or a zero
        // share casts nothing.
        ItemDrop.ItemData weapon = item ?? player.GetCurrentWeapon();
        float might = weapon != null ? PowerApi.WeaponMight(weapon) : 0f;
        if (might <= 0f || share <= 0f) return;

        // Damage is might times share; with a target the cast aims at it, and without one it
        // splashes within the radius.
        CastSpec spec = new CastSpec
        {
            Id = "quariza",
            Kind = CastKind.Show,
            Aim = target != null ? CastAim.Target : CastAim.Splash,
            Prefab = look,
            Element = element,
            Damage = might * share,
            Radius = radius,
            Scale = scale,
            Delay = delay,
            Stagger = stagger,
            Push = 0f
        };
        PowerApi.CastOwn(player, spec, target, default);
    }

    private static void Bleed(Player player, ItemDrop.ItemData item, Character target)
    {
        // Queues three strikes whose delays of 1, 2 and 3 s match the tick number.
        for (int tick = 1; tick <= BleedTicks; tick++)
        {
            Strike(player, item, target, HitData.DamageType.Blunt, BleedShare, 0.8f, Drop, tick, 0f, 0.4f);
        }
    }

    /// <summary>
    /// Fires a poison crescent along the player's aim at speed 40 with a range of 20, for 25% of
    /// might.
    /// </summary>
    private static void Gravewind(Player player, ItemDrop.ItemData item)
    {
        float might = PowerApi.WeaponMight(item);
        if (might <= 0f) return;

        CastSpec spec = new CastSpec
        {
            Id = "quariza_gravewind",
            Kind = CastKind.Shot,
            Aim = CastAim.Aim,
            Prefab = Crescent,
            Element = HitData.DamageType.Poison,
            Damage = might * GravewindShare,
            Speed = 40f,
            Range = ShroudEvery,
            Radius = 1.5f,
            Push = 10f
        };
        PowerApi.CastOwn(player, spec, null, default);
    }

    private static void Fatecleaver(Player player, ItemDrop.ItemData item, Character target, float now, bool swing)
    {
        // A hit in the heavy window on a marked target uses up both the mark and the window, so
        // one heavy attack detonates one mark.
        if (now < _heavyUntil && Marked(FateMarks, target, now))
        {
            FateMarks.Remove(target);
            _heavyUntil = 0f;
            Strike(player, item, target, HitData.DamageType.Blunt, FateSlash, 1.2f, Splash, 0f, 1.5f, 0.8f);
            Strike(player, item, target, HitData.DamageType.Poison, FateSpirit, 1.2f, Splash, 0.1f, 0f, 0.6f);
            return;
        }

        // The streak counts only swings.
        if (!swing) return;

        // Swings at 0, 2 and 4 s give streaks of 1, 2 and 3, which marks the target of the third
        // swing; a gap of more than 2.5 s restarts the count at 1.
        _streak = now - _streakAt <= StreakGap ? _streak + 1 : 1;
        _streakAt = now;
        if (_streak >= FateStreak)
        {
            _streak = 0;
            FateMarks[target] = now + FateLasts;
            Sign(target, 0.6f);
        }
    }

    private static void Gaze(Player player, ItemDrop.ItemData item, Character target, float now)
    {
        // The Gaze bleed is called directly, so it ignores the bleed cooldown.
        if (Marked(GazeMarks, target, now))
        {
            GazeMarks.Remove(target);
            float share = GazeSpirit * (Synergy() ? GazeSynergy : 1f);
            Strike(player, item, target, HitData.DamageType.Poison, share, 1.2f, Splash, 0f, 0f, 0.7f);
            Bleed(player, item, target);
            return;
        }

        MidgardApi.Run(Watch(target));
    }

    /// <summary>
    /// Runs as a coroutine through MidgardApi.Run; only a target that is still alive and staggering
    /// after 0.35 s gets marked, and a repeat mark just refreshes the expiry.
    /// </summary>
    private static IEnumerator Watch(Character target)
    {
        yield return new WaitForSeconds(GazeCheck);
        if (target != null && !target.IsDead() && target.IsStaggering())
        {
            GazeMarks[target] = Time.time + GazeLasts;
            Sign(target, 0.8f);
        }
    }

    private static void Bargain(Player player, float now)
    {
        // Swings at 0, 2.5 and 5 s reach 3 and start the bargain; the count then goes back to 0,
        // so three more swings are needed for the next one.
        _bargain = now - _bargainAt <= BargainGap ? _bargain + 1 : 1;
        _bargainAt = now;
        if (_bargain < BargainHits) return;

        _bargain = 0;
        _bargainUntil = now + BargainLasts;

        // Built on the first bargain and reused after that.
        if (_bargainSign == null)
        {
            _bargainSign = Stats("SE_MP_QuarizaBargain", "quariza_bargain_name", "quariza_bargain_tooltip", BargainLasts);
        }
        player.GetSEMan().AddStatusEffect(_bargainSign, true);
    }

    /// <summary>
    /// The third hit triggers the strike and the count starts again from 0.
    /// </summary>
    private static void Thread(Player player, ItemDrop.ItemData item, Character target, float now)
    {
        if (target == _thread && now - _threadAt <= ThreadGap) _threadCount++;
        else { _thread = target; _threadCount = 1; }
        _threadAt = now;

        if (_threadCount < ThreadHits) return;
        _threadCount = 0;

        Strike(player, item, target, HitData.DamageType.Poison, ThreadSpirit, 1f, Splash, 0f, ThreadStagger, 0.6f);
        Bleed(player, item, target);
    }

    private static void Fury(Player player, float amount)
    {
        // Gains made during a trance are discarded.
        if (Trance) return;

        _fury += amount;
        if (_fury < FuryFull) return;

        _fury = 0f;
        _furyUntil = Time.time + FuryLasts;
        Trances++;

        // Built on the first trance, with +8% speed and 15% less attack stamina.
        if (_trance == null)
        {
            _trance = Stats("SE_MP_QuarizaFury", "quariza_fury_full", "quariza_trance_tooltip", FuryLasts);
            _trance.m_speedModifier = 0.08f;
            _trance.m_attackStaminaUseModifier = -0.15f;
        }

        player.GetSEMan().AddStatusEffect(_trance, true);
        player.Message(MessageHud.MessageType.Center, Loc.T("quariza_fury_full"));
        FxApi.ShowOwn(Burst, player.transform.position, Quaternion.identity, 0.8f, 2f);
    }

    /// <summary>
    /// Copies the game's Staff_shield effect when the ObjectDB has it, or creates a bare SE_Shield
    /// otherwise, then sets it to a flat 40-point, 8 s shield with no scaling, skill gain,
    /// animation or start effects.
    /// </summary>
    private static void Shroud(Player player)
    {
        if (_shroud == null)
        {
            ObjectDB db = ObjectDB.instance;
            SE_Shield staff = db != null ? db.GetStatusEffect("Staff_shield".GetStableHashCode()) as SE_Shield : null;
            SE_Shield shield = staff != null ? Object.Instantiate(staff) : ScriptableObject.CreateInstance<SE_Shield>();
            shield.name = "SE_MP_QuarizaShroud";
            shield.m_name = Loc.Token("quariza_shroud_name");
            shield.m_tooltip = Loc.Token("quariza_shroud_tooltip");
            shield.m_ttl = ShroudLasts;
            shield.m_absorbDamage = ShroudAbsorb;
            shield.m_absorbDamageWorldLevel = 0f;
            shield.m_absorbDamagePerSkillLevel = 0f;
            shield.m_ttlPerItemLevel = 0;
            shield.m_levelUpSkillOnBreak = Skills.SkillType.None;
            shield.m_activationAnimation = "";
            shield.m_startEffects = new EffectList();
            _shroud = shield;
        }
        player.GetSEMan().AddStatusEffect(_shroud, true);
        FxApi.ShowOwn(Splash, player.GetCenterPoint(), Quaternion.identity, 0.6f, 1.5f);
    }

    private static void Judgment(Player player, ItemDrop.ItemData item)
    {
        float now = Time.time;
        Vector3 at = player.transform.position;
        Vector3 forward = player.transform.forward;

        // Iterates over a copy, so strikes cast during the loop do not depend on the live
        // character collection staying unchanged.
        foreach (Character character in new List<Character>(Character.GetAllCharacters()))
        {
            if (character == null || character.IsDead() || !PowerApi.CanHit(player, character, false)) continue;
            Vector3 delta = character.transform.position - at;
            // Height is ignored, so range and angle are measured on the ground plane.
            delta.y = 0f;
            // The cone is 140 degrees wide in total.
            if (delta.magnitude > RendRange || Vector3.Angle(forward, delta) > RendAngle) continue;

            bool bled = Marked(GazeMarks, character, now);
            if (bled || Marked(FateMarks, character, now))
            {
                // With 100 might, a Fate-marked target takes 50, and a Gaze-marked one takes 80
                // while Synergy holds.
                float share = JudgmentMarked * (bled && Synergy() ? GazeSynergy : 1f);
                Strike(player, item, character, HitData.DamageType.Poison, share, 1.2f, Splash, 0.2f, 2f, 0.9f);
            }
            // Every target in the cone, marked or not, then gets a fresh 10 s Fate mark and a
            // bleed, so a second Judgment treats it as marked.
            FateMarks[character] = now + FateLasts;
            Bleed(player, item, character);
        }

        // The pulse is untargeted, so it splashes around the player with a 0.3 s delay at scale
        // 1.6.
        if (Synergy() && Trance)
        {
            Strike(player, item, null, HitData.DamageType.Poison, PulseShare, PulseRadius, Burst,
                FateSpirit, 2f, GazeSynergy);
        }
    }

    /// <summary>
    /// A target is marked only while now is before its stored expiry; an expired entry stays until
    /// Sweep or a kill removes it.
    /// </summary>
    private static bool Marked(Dictionary<Character, float> marks, Character target, float now)
    {
        return target != null && marks.TryGetValue(target, out float until) && now < until;
    }

    private static void Sign(Character target, float scale)
    {
        if (target != null)
        {
            FxApi.ShowOwn(Drop, target.GetCenterPoint(), Quaternion.identity, scale, 1.2f);
        }
    }

    /// <summary>
    /// Creates a named SE_Stats with localized name and tooltip; the hunt effects pass a ttl of 0
    /// and are added and removed by Keep.
    /// </summary>
    private static SE_Stats Stats(string id, string nameKey, string tipKey, float ttl)
    {
        SE_Stats stats = ScriptableObject.CreateInstance<SE_Stats>();
        stats.name = id;
        stats.m_name = Loc.Token(nameKey);
        stats.m_tooltip = Loc.Token(tipKey);
        stats.m_ttl = ttl;
        return stats;
    }

    internal static void Tick()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;

        float now = Time.time;
        // Between scans only the bar is updated.
        if (now - _wornAt < WornEvery)
        {
            if (_barMade) ApiBars.Tick();
            return;
        }
        _wornAt = now;

        try
        {
            // The slots are cleared before each scan so that pieces taken off drop out.
            _cape = null;
            _legs = null;
            _chest = null;
            _helm = null;
            foreach (ItemDrop.ItemData piece in LegendGrowth.WornCached(player))
            {
                // Each piece fills the first slot whose power it carries, checked in the order
                // helm, chest, legs, cape; a later piece with the same power replaces an earlier
                // one.
                if (Has(piece, "hels_gaze")) _helm = piece;
                else if (Has(piece, "hels_bargain")) _chest = piece;
                else if (Has(piece, "relentless_hunt")) _legs = piece;
                else if (Has(piece, "forgotten_shroud")) _cape = piece;
            }
            Pieces[0] = _helm;
            Pieces[1] = _chest;
            Pieces[2] = _legs;
            Pieces[3] = _cape;

            ItemDrop.ItemData held = player.GetCurrentWeapon();
            _held = held != null && Has(held, "night_the_moon_bled") ? held : null;

            // The bar is made the first time any kit item shows up.
            if (Worn > 0 || _held != null) MakeBar();

            Hunt(player);
            Sweep(now);
        }
        catch (System.Exception e)
        {
            LegendKit.Warn("the wolf moon lost track of its pieces", e);
        }

        // Runs even when the scan failed.
        if (_barMade) ApiBars.Tick();
    }

    /// <summary>
    /// Builds nothing until the legs have been seen; from then on both effects are kept up to date
    /// on every scan, including removal once the legs come off or stop being woken.
    /// </summary>
    private static void Hunt(Player player)
    {
        if (_hunt == null)
        {
            if (_legs == null) return;
            _hunt = Stats("SE_MP_QuarizaHunt", "quariza_hunt_name", "quariza_hunt_tooltip", 0f);
            _hunt.m_speedModifier = 0.04f;
            _hunt.m_dodgeStaminaUseModifier = -0.10f;

            _huntTwo = Stats("SE_MP_QuarizaHuntTwo", "quariza_hunt_name", "quariza_hunt_tooltip", 0f);
            _huntTwo.m_speedModifier = 0.04f;
            _huntTwo.m_dodgeStaminaUseModifier = -0.10f;
            _huntTwo.m_attackStaminaUseModifier = -0.10f;
        }

        SEMan seman = player.GetSEMan();
        ItemDrop.ItemData weapon = player.GetCurrentWeapon();
        bool legs = _legs != null && Woke(_legs, "relentless_hunt");
        // A two-handed weapon picks the variant that also cuts attack stamina by 10%.
        bool close = legs && weapon != null && weapon.m_shared != null
            && (weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft);

        Keep(seman, _huntTwo, legs && close);
        Keep(seman, _hunt, legs && !close);
    }

    /// <summary>
    /// Matches effects by the stable hash of their object name and adds or removes one only when
    /// the current state differs, so repeated scans do not restart it.
    /// </summary>
    private static void Keep(SEMan seman, StatusEffect effect, bool want)
    {
        int key = effect.name.GetStableHashCode();
        bool have = seman.HaveStatusEffect(key);
        if (want && !have) seman.AddStatusEffect(effect);
        else if (!want && have) seman.RemoveStatusEffect(key, true);
    }

    /// <summary>
    /// Removes null, dead or expired entries from both mark tables.
    /// </summary>
    private static void Sweep(float now)
    {
        Gone.Clear();
        foreach (KeyValuePair<Character, float> mark in FateMarks)
        {
            if (mark.Key == null || mark.Key.IsDead() || now >= mark.Value) Gone.Add(mark.Key);
        }
        foreach (Character c in Gone) FateMarks.Remove(c);

        Gone.Clear();
        foreach (KeyValuePair<Character, float> mark in GazeMarks)
        {
            if (mark.Key == null || mark.Key.IsDead() || now >= mark.Value) Gone.Add(mark.Key);
        }
        foreach (Character c in Gone) GazeMarks.Remove(c);
    }
}

/// <summary>
/// State for an attached power: the localization key of its description line.
/// </summary>
internal sealed class WolfMoonPower
{
    internal string Line = "";
}

/// <summary>
/// Base for every Wolf Moon power; all of them share the static state in WolfMoon.
/// </summary>
internal abstract class WolfMoonClass : UlfhednarClass
{
    protected abstract string Line { get; }

    protected object Made() => new WolfMoonPower { Line = Line };

    /// <summary>
    /// Rejects a legend on a worn item and records why in problems; weapon powers attach through
    /// this.
    /// </summary>
    protected object Held(Legend legend, List<string> problems)
    {
        if (legend.Worn)
        {
            problems.Add("legend " + legend.Id + " " + Name + " is a power for the Wolf Moon weapons, so it is left off armour");
            return null;
        }
        return Made();
    }

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems) =>
        Held(legend, problems);

    /// <summary>
    /// Forgetting any one power resets all of the shared Wolf Moon state.
    /// </summary>
    internal override void Forget(Legend legend, object state) => WolfMoon.Forget();

    /// <summary>
    /// Adds the power name with underscores replaced by spaces, such as ", moon bleed", only when
    /// this class attached the state.
    /// </summary>
    internal override string Forge(UnityEngine.GameObject prefab, ItemDrop.ItemData.SharedData shared,
        Legend legend, object state) =>
        state is WolfMoonPower ? ", " + Name.Replace('_', ' ') : "";

    /// <summary>
    /// Returns the localized line, or nothing when the line key is empty, as with Garmr's Judgment
    /// and the two set bonuses.
    /// </summary>
    internal override string Describe(ItemDrop.ItemData item, Legend legend, object state) =>
        state is WolfMoonPower note && note.Line.Length > 0 ? Loc.T(note.Line) : "";
}

// Held weapon.

internal sealed class GravewindClass : WolfMoonClass
{
    internal const string Key = "gravewind";
    internal override string Name => Key;
    protected override string Line => "quariza_gravewind";
}

internal sealed class MoonBleedClass : WolfMoonClass
{
    internal const string Key = "moon_bleed";
    internal override string Name => Key;
    protected override string Line => "quariza_bleed";
}

internal sealed class FatecleaverClass : WolfMoonClass
{
    internal const string Key = "fatecleaver";
    internal override string Name => Key;
    protected override string Line => "quariza_fatecleaver";
}

internal sealed class GarmrsJudgmentClass : WolfMoonClass
{
    internal const string Key = "garmrs_judgment";
    internal override string Name => Key;
    protected override string Line => "";
}

internal sealed class NightTheMoonBledClass : WolfMoonClass
{
    internal const string Key = "night_the_moon_bled";
    internal override string Name => Key;
    protected override string Line => "quariza_synergy";
}

// Worn pieces.

internal sealed class HelsGazeClass : WolfMoonClass
{
    internal const string Key = "hels_gaze";
    internal override string Name => Key;
    protected override string Line => "quariza_gaze";

    /// <summary>
    /// Armour powers replace Held: they attach only when the base Worn check passes for this key.
    /// </summary>
    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        return Worn(legend, Key, problems) ? Made() : null;
    }
}

internal sealed class HelsBargainClass : WolfMoonClass
{
    internal const string Key = "hels_bargain";
    internal override string Name => Key;
    protected override string Line => "quariza_bargain";

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        return Worn(legend, Key, problems) ? Made() : null;
    }
}

internal sealed class RelentlessHuntClass : WolfMoonClass
{
    internal const string Key = "relentless_hunt";
    internal override string Name => Key;
    protected override string Line => "quariza_hunt";

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        return Worn(legend, Key, problems) ? Made() : null;
    }
}

internal sealed class ForgottenShroudClass : WolfMoonClass
{
    internal const string Key = "forgotten_shroud";
    internal override string Name => Key;
    protected override string Line => "quariza_shroud";

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        return Worn(legend, Key, problems) ? Made() : null;
    }
}

// Set bonuses, for two and for four woken pieces.

internal sealed class MoonfangThreadClass : WolfMoonClass
{
    internal const string Key = "moonfang_thread";
    internal override string Name => Key;
    protected override string Line => "";

    /// <summary>
    /// SetTwo and SetFour look for these keys on the worn pieces.
    /// </summary>
    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        return Worn(legend, Key, problems) ? Made() : null;
    }
}

internal sealed class BloodmoonFuryClass : WolfMoonClass
{
    internal const string Key = "bloodmoon_fury";
    internal override string Name => Key;
    protected override string Line => "";

    internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
    {
        return Worn(legend, Key, problems) ? Made() : null;
    }
}
