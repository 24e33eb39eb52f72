/*
 * Turns entries from a legend's definition into three weapon powers and runs them during play.
 * Each *Class type builds a fresh power object in Attach from keyed settings in a dictionary and
 * returns it as opaque state. Its Forge and Describe cast that state back and return empty text
 * when it is not the matching type. WildHunt waits for a charge bar held on attack or on a form
 * key, then summons wolves beside the player and strikes everyone nearby. RavenScatter fires a fan
 * of projectiles on the secondary button, behind a stamina cost and a cooldown. HallHorn counts
 * biting throws and lets every Nth one schedule a blast one frame later.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Reads the Wild Hunt's settings from a legend's definition.
    /// </summary>
    internal sealed class WildHuntClass : JarlHubClass
    {
        /// <summary>
        /// Name returns this same constant, so the two cannot drift apart.
        /// </summary>
        internal const string Key = "wild_hunt";

        internal override string Name
        {
            get
            {
                return Key;
            }
        }

        /// <summary>
        /// Starts from a WildHunt whose field initializers act as defaults, then overwrites each
        /// setting from p. Each read passes the field's current value as the fallback, plus lower
        /// and upper bounds; for example, "hold" is bounded to 0.2..5 seconds around the 0.8
        /// default.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            WildHunt hunt = new WildHunt();
            hunt.Hold = JarlHubClass.Clamp(p, "hold", hunt.Hold, 0.2f, 5f);
            hunt.Wolves = JarlHubClass.Count(p, "wolves", hunt.Wolves, 1, 5);
            hunt.GrownWolves = JarlHubClass.Count(p, "grown_wolves", hunt.GrownWolves, 1, 5);
            hunt.Most = JarlHubClass.Count(p, "most", hunt.Most, 1, 5);
            hunt.Life = JarlHubClass.Clamp(p, "life", hunt.Life, 3f, 120f);
            hunt.Radius = JarlHubClass.Clamp(p, "radius", hunt.Radius, 1f, 30f);
            hunt.Share = JarlHubClass.Clamp(p, "share", hunt.Share, 0f, 3f);
            hunt.Push = JarlHubClass.Clamp(p, "push", hunt.Push, 0f, 500f);
            hunt.Stagger = JarlHubClass.Clamp(p, "stagger", hunt.Stagger, 0f, 20f);
            hunt.Wolf = LegendDefinitions.Str(p, "wolf", hunt.Wolf);
            hunt.Rise = LegendDefinitions.Str(p, "rise", hunt.Rise);
            hunt.Look = LegendDefinitions.Str(p, "look", hunt.Look);
            hunt.Sound = LegendDefinitions.Str(p, "sound", hunt.Sound);
            hunt.Hit = LegendDefinitions.Str(p, "hit", hunt.Hit);
            // The element text falls back to "lightning", and Bite gets Lightning as its
            // damage-type argument here, where the other two classes pass legend.Element.
            hunt.Element = LegendDefinitions.Bite(LegendDefinitions.Str(p, "element", "lightning"), HitData.DamageType.Lightning);
            return hunt;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            // state is whatever Attach returned; with `as`, a null or foreign object becomes null
            // and yields empty text instead of throwing.
            WildHunt hunt = state as WildHunt;
            if (hunt == null)
            {
                return "";
            }
            // The legend is passed through so the returned text can say whether the bar releases
            // on attack or on the form key.
            return hunt.Forge(legend);
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            WildHunt hunt = state as WildHunt;
            if (hunt == null)
            {
                return "";
            }
            return hunt.Describe(item, legend);
        }

        public WildHuntClass()
        {
        }
    }

    /// <summary>
    /// Reads the Raven Scatter's settings from a legend's definition.
    /// </summary>
    internal sealed class RavenScatterClass : JarlHubClass
    {
        internal const string Key = "raven_scatter";

        internal override string Name
        {
            get
            {
                return Key;
            }
        }

        /// <summary>
        /// Builds a RavenScatter the same way: each field's initializer is the fallback for its
        /// key, and Bolts is bounded to 1..15 while Spread, in degrees, is bounded to 0..120.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            RavenScatter scatter = new RavenScatter();
            scatter.Bolts = JarlHubClass.Count(p, "bolts", scatter.Bolts, 1, 15);
            scatter.Spread = JarlHubClass.Clamp(p, "spread", scatter.Spread, 0f, 120f);
            scatter.Range = JarlHubClass.Clamp(p, "range", scatter.Range, 2f, 60f);
            scatter.Share = JarlHubClass.Clamp(p, "share", scatter.Share, 0f, 3f);
            scatter.Radius = JarlHubClass.Clamp(p, "radius", scatter.Radius, 0f, 6f);
            scatter.Push = JarlHubClass.Clamp(p, "push", scatter.Push, 0f, 500f);
            scatter.Stamina = JarlHubClass.Clamp(p, "stamina", scatter.Stamina, 0f, 200f);
            scatter.Cooldown = JarlHubClass.Clamp(p, "cooldown", scatter.Cooldown, 0.2f, 60f);
            // Unlike the Wild Hunt, the legend's own element is the damage-type argument given to
            // Bite alongside the "lightning" fallback text.
            scatter.Element = LegendDefinitions.Bite(LegendDefinitions.Str(p, "element", "lightning"), legend.Element);
            scatter.Feathers = LegendDefinitions.Str(p, "feathers", scatter.Feathers);
            scatter.Sound = LegendDefinitions.Str(p, "sound", scatter.Sound);
            scatter.Hit = LegendDefinitions.Str(p, "hit", scatter.Hit);
            scatter.Bite = LegendDefinitions.Str(p, "bite", scatter.Bite);
            return scatter;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            RavenScatter scatter = state as RavenScatter;
            if (scatter == null)
            {
                return "";
            }
            return scatter.Forge();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            RavenScatter scatter = state as RavenScatter;
            if (scatter == null)
            {
                return "";
            }
            return scatter.Describe(item, legend);
        }

        public RavenScatterClass()
        {
        }
    }

    /// <summary>
    /// Reads the hall horn's settings from a legend's definition.
    /// </summary>
    internal sealed class HallHornClass : JarlHubClass
    {
        internal const string Key = "hall_horn";

        internal override string Name
        {
            get
            {
                return Key;
            }
        }

        /// <summary>
        /// Builds a HallHorn from the definition; "every" is bounded to 1..50 bites per horn and
        /// "scale" to 0.2..10.
        /// </summary>
        internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems)
        {
            HallHorn horn = new HallHorn();
            horn.Every = JarlHubClass.Count(p, "every", horn.Every, 1, 50);
            horn.Radius = JarlHubClass.Clamp(p, "radius", horn.Radius, 1f, 30f);
            horn.Share = JarlHubClass.Clamp(p, "share", horn.Share, 0f, 3f);
            horn.Push = JarlHubClass.Clamp(p, "push", horn.Push, 0f, 500f);
            horn.Stagger = JarlHubClass.Clamp(p, "stagger", horn.Stagger, 0f, 20f);
            horn.Scale = JarlHubClass.Clamp(p, "scale", horn.Scale, 0.2f, 10f);
            // The element text falls back to "fire", with the legend's element as Bite's
            // damage-type argument.
            horn.Element = LegendDefinitions.Bite(LegendDefinitions.Str(p, "element", "fire"), legend.Element);
            horn.Look = LegendDefinitions.Str(p, "look", horn.Look);
            horn.Sound = LegendDefinitions.Str(p, "sound", horn.Sound);
            horn.Hit = LegendDefinitions.Str(p, "hit", horn.Hit);
            return horn;
        }

        internal override string Forge(GameObject prefab, ItemDrop.ItemData.SharedData shared, Legend legend, object state)
        {
            // A null or foreign state gives empty text rather than an exception.
            HallHorn horn = state as HallHorn;
            if (horn == null)
            {
                return "";
            }
            return horn.Forge();
        }

        internal override string Describe(ItemDrop.ItemData item, Legend legend, object state)
        {
            HallHorn horn = state as HallHorn;
            if (horn == null)
            {
                return "";
            }
            return horn.Describe(item, legend);
        }

        public HallHornClass()
        {
        }
    }

    /// <summary>
    /// The wild hunt: a full bar held on attack calls spirit wolves beside the wielder and
    /// strikes everything around him.
    /// </summary>
    internal sealed class WildHunt
    {
        /// <summary>
        /// Seconds the attack (or the form key) must stay held with a full bar; _pressed collects
        /// Time.deltaTime until it reaches this.
        /// </summary>
        internal float Hold = 0.8f;

        /// <summary>
        /// Pack size while the legend is not fully grown; Pack picks between this and GrownWolves.
        /// </summary>
        internal int Wolves = 2;

        /// <summary>
        /// The pack called once the legend is fully grown (see Pack).
        /// </summary>
        internal int GrownWolves = 3;

        /// <summary>
        /// Caps the number of wolves tried in one call and is also passed to Summon.
        /// </summary>
        internal int Most = 3;

        /// <summary>
        /// Passed to Summon for each wolf; Describe shows it rounded.
        /// </summary>
        internal float Life = 25f;

        /// <summary>
        /// Base strike radius; every use multiplies it by LegendGrowth.Reach(item).
        /// </summary>
        internal float Radius = 9f;

        /// <summary>
        /// Fraction of the item's might dealt as the hunt's damage.
        /// </summary>
        internal float Share = 0.6f;

        internal float Push = 90f;

        internal float Stagger = 2f;

        /// <summary>
        /// Prefab name looked up first in ZNetScene, then through PrefabManager; it must carry a
        /// Character component to be usable.
        /// </summary>
        internal string Wolf = "Wolf_spiritcaller";

        internal string Rise = "fx_summon_spirit_spawn";

        internal string Look = "fx_eikthyr_stomp";

        internal string Sound = "sfx_staffspiritcaller_cast";

        internal string Hit = "fx_lightningweapon_hit";

        internal HitData.DamageType Element = HitData.DamageType.Lightning;

        /// <summary>
        /// Held time for the current attempt; any break in the hold sets it back to zero.
        /// </summary>
        private float _pressed;

        /// <summary>
        /// An attack already held when the bar filled refuses until it comes up.
        /// </summary>
        private bool _tried;
        /// <summary>
        /// Keeps the missing-wolf warning to one log line per WildHunt instance.
        /// </summary>
        private bool _warned;

        /// <summary>
        /// A keyed bar does not begin with the attack: how it releases is the legend's own word.
        /// </summary>
        private static bool ByKey(Legend legend)
        {
            // A null legend or bar counts as not keyed, so those cases take the attack-button path
            // in Tick.
            return legend != null && legend.Bar != null && legend.Bar.Release == "hold_key";
        }

        public WildHunt()
        {
        }

        internal string Forge(Legend legend)
        {
            // Clearing the timer and setting _tried means an attack already down when the item is
            // forged must come up before it can count.
            _pressed = 0f;
            _tried = true;
            return ByKey(legend)
                ? ", and a full bar with the form key held calls the Wild Hunt"
                : ", and a full bar held on attack calls the Wild Hunt";
        }

        /// <summary>
        /// On the attack path the checks run in a fixed order: a bar that is not ready resets the
        /// timer; busy UI resets only the timer; a release clears both the timer and _tried; a
        /// refused press waits. Only after all of that does held time accumulate. At 60 fps the 0.8
        /// s default needs about 48 unbroken frames.
        /// </summary>
        internal void Tick(Player player, ItemDrop.ItemData item, Legend legend)
        {
            if (ByKey(legend))
            {
                Keyed(player, item, legend);
                return;
            }
            bool pressed = Keys.Button("Attack") || Keys.Button("JoyAttack");
            if (!LegendCharge.Ready)
            {
                _pressed = 0f;
                // Remembering a press made while the bar was still filling makes that same press
                // refused once the bar is ready.
                _tried = pressed;
                return;
            }
            if (Ui.Busy())
            {
                // _tried is left alone here, so a refused press stays refused across a menu.
                _pressed = 0f;
                return;
            }
            if (!pressed)
            {
                _pressed = 0f;
                _tried = false;
                return;
            }
            if (_tried)
            {
                // After any attempt, successful or not, holding on does nothing until the button
                // is released.
                return;
            }
            _pressed += Time.deltaTime;
            if (_pressed < Hold)
            {
                return;
            }
            // Set before Call so that a failed call is not retried every frame while the button
            // stays down; the charge is spent only on success, so the bar stays full.
            _tried = true;
            if (Call(player, item))
            {
                LegendCharge.Spend();
                LegendFlourish.Fired(legend);
                LegendHold.Loosed("the Wild Hunt", true);
                player.Message(MessageHud.MessageType.Center, Loc.T(LegendCharge.Key(legend, "_wild_hunt", "legend_norsaras_fang_wild_hunt")), 0, null);
            }
        }

        /// <summary>
        /// A keyed bar's challenge: not an attack but holding the legend's own form key a while
        /// with the bar full.
        /// </summary>
        private void Keyed(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // moving is true only when the player is alive and is not attacking, swimming,
            // teleporting, staggering or busy with the kit; it is handed to the gate.
            bool moving = !player.IsDead() && !player.InAttack() && !player.IsSwimming()
                && !player.IsTeleporting() && !player.IsStaggering() && !LegendKit.Busy(player);
            // Any frame where this legend is not the charging one, or the gate refuses, resets the
            // timer, so the key hold must be unbroken.
            if (LegendCharge.Charging != legend || !LegendHold.Gate(player, "the Wild Hunt", moving, true, null))
            {
                _pressed = 0f;
                return;
            }
            _pressed += Time.deltaTime;
            if (_pressed < Hold)
            {
                return;
            }
            // The timer restarts before the call, so a failed call needs a new full hold. Unlike
            // the attack path, Loosed hears the result whether it succeeded or not.
            _pressed = 0f;
            bool result = Call(player, item);
            LegendHold.Loosed("the Wild Hunt", result);
            if (result)
            {
                LegendCharge.Spend();
                player.Message(MessageHud.MessageType.Center, Loc.T(LegendCharge.Key(legend, "_wild_hunt", "legend_norsaras_fang_wild_hunt")), 0, null);
            }
        }

        /// <summary>
        /// Shields roll their damage as StormwingPowers.Might times share times a random blocking
        /// factor, rounded; might 40, share 0.6 and factor 0.9 give round(21.6) = 22. Without a
        /// player the factor is 1. Other items use OdinsTwinBlades.Roll.
        /// </summary>
        private static float Bite(Player player, ItemDrop.ItemData item, float share)
        {
            if (item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                float factor = (player != (UnityEngine.Object)null) ? player.GetRandomSkillFactor(Skills.SkillType.Blocking) : 1f;
                return Mathf.Round(StormwingPowers.Might(item) * share * factor);
            }
            return OdinsTwinBlades.Roll(player, item, share);
        }

        /// <summary>
        /// The same shield/other split as Bite but without a roll, so Describe can show a steady
        /// figure.
        /// </summary>
        private static float Might(ItemDrop.ItemData item)
        {
            if (item != null && item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
            {
                return StormwingPowers.Might(item);
            }
            return OdinsTwinBlades.Might(item);
        }

        /// <summary>
        /// The smaller pack without the growing charge, the grown one with it.
        /// </summary>
        private int Pack(ItemDrop.ItemData item)
        {
            // Growth at or above 0.999 counts as full; 0.998 keeps the default pack of 2, while
            // 1.0 gives 3.
            return (!(LegendGrowth.Grown(item) >= 0.999f)) ? Wolves : GrownWolves;
        }

        private bool Call(Player player, ItemDrop.ItemData item)
        {
            // Without a ZNetScene the lookup goes straight to PrefabManager.
            GameObject prefab = (ZNetScene.instance != (UnityEngine.Object)null)
                ? ZNetScene.instance.GetPrefab(Wolf)
                : null;
            if (prefab == null)
            {
                prefab = PrefabManager.Instance.GetPrefab(Wolf);
            }
            // A missing prefab, or one without a Character, returns false, so Tick spends nothing
            // and the bar stays full.
            if (prefab == null || prefab.GetComponent<Character>() == null)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Supporter legendaries: the game has no " + Wolf + " to call for the Wild Hunt, so the bar stays full. Everything else is unaffected.");
                }
                return false;
            }
            Vector3 position = player.transform.position;
            // Swimming or a non-finite position stops the call before any wolf is summoned or
            // anyone is struck.
            if (player.IsSwimming() || !JarlPowersFormula.Finite(position))
            {
                return false;
            }
            // back is the flattened facing, with Vector3.forward as the fallback. Wolves are
            // placed 0.8 units opposite it and are summoned and shown along it.
            Vector3 back = JarlPowers.Flat(player.transform.forward, Vector3.forward);
            // A horizontal unit vector across the facing, used to spread wolves to either side.
            Vector3 side = Vector3.Cross(Vector3.up, back).normalized;
            // With the defaults, a grown item gives min(3, 3) = 3 wolves.
            int count = Mathf.Min(Pack(item), Most);
            // dry holds when any liquid at the player's spot lies no more than 0.6 units above
            // their feet.
            bool dry = Floating.GetLiquidLevel(position, 1f, LiquidType.All) <= position.y + 0.6f;
            int called = 0;
            for (int i = 0; i < count; i++)
            {
                // Alternates sides and widens every two wolves: i = 0 gives +1.6, i = 1 gives
                // -1.6, i = 2 gives +3.2, i = 3 gives -3.2 (integer division in i / 2).
                float offset = (((i % 2 == 0) ? 1.6f : (-1.6f)) * (1 + i / 2));
                Vector3 pos = position + (side * offset) - (back * 0.8f);
                float height;
                // Snaps to solid ground only when it lies within 6 units of the player's height,
                // so a wolf is not dropped off a cliff or lifted onto a ledge.
                if (ZoneSystem.instance != (UnityEngine.Object)null && ZoneSystem.instance.GetSolidHeight(pos, out height, 2) && Mathf.Abs(height - position.y) <= 6f)
                {
                    pos.y = height;
                }
                // A spot deep in liquid falls back to the player's own position when the player
                // stands dry; when the player is in deep liquid too, that wolf is skipped.
                if (Floating.GetLiquidLevel(pos, 1f, LiquidType.All) > pos.y + 0.6f)
                {
                    if (!dry)
                    {
                        continue;
                    }
                    pos = position;
                }
                // Only successful summons show the rise effect and count toward called.
                if (JarlPowersFormula.Summon(prefab, player, pos, back, Life, Most))
                {
                    OdinsTwinBlades.Show(Rise, pos);
                    called++;
                }
            }
            JarlPowers.Show(Look, position + (back * 2.5f), back);
            LegendFlourish.Boom(position, Radius * LegendGrowth.Reach(item), new Color(0.45f, 0.68f, 1f, 1f));
            OdinsTwinBlades.Show(Sound, position);
            // Targets are gathered within the grown radius around the player's center point.
            List<Character> list = new System.Collections.Generic.List<Character>(32);
            OdinsTwinBlades.Around(player, player.GetCenterPoint(), Radius * LegendGrowth.Reach(item), list);
            // Damage is rolled once and shared by every target of this call.
            HitData.DamageTypes damage = JarlPowers.Of(Element, Bite(player, item, Share));
            foreach (Character target in list)
            {
                // A zero vector is passed as the push direction for every target.
                JarlPowers.Strike(player, item, target, damage, Push, Stagger, Vector3.zero);
                OdinsTwinBlades.Show(Hit, target.GetCenterPoint());
            }
            Plugin.Detail("Supporter legendaries: the Wild Hunt rose with " + called + " wolf(s) and howled across " + list.Count + ".");
            // The hunt counts as done, and the bar is spent, if any wolf rose or anyone stood in
            // range, so enemies alone are enough.
            return called > 0 || list.Count > 0;
        }

        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            // A legend without a bar shows 12 as its full value.
            int full = ((legend.Bar != null) ? legend.Bar.Full : 12);
            // Arguments are passed in this order: bar size, pack size, life in seconds, grown
            // radius, and unrolled damage; Might is used here instead of Bite, so the figure does
            // not change between looks.
            return Loc.T(LegendCharge.Key(legend, "_power_wild_hunt", "legend_norsaras_fang_power_wild_hunt"),
                full.ToString(CultureInfo.InvariantCulture),
                Mathf.Min(Pack(item), Most).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Life).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Might(item) * Share).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Storm-bolt scatter: the secondary button shakes storm bolts loose in a fan, each carrying
    /// the blade's level as damage and pushing whatever it hits.
    /// </summary>
    internal sealed class RavenScatter
    {
        /// <summary>
        /// Number of projectiles in one fan.
        /// </summary>
        internal int Bolts = 7;

        /// <summary>
        /// Total fan width in degrees, split evenly around the aim direction.
        /// </summary>
        internal float Spread = 40f;

        /// <summary>
        /// Base travel distance; scaled by growth and divided by projectile speed, it gives each
        /// bolt's flight time.
        /// </summary>
        internal float Range = 32f;

        internal float Share = 0.3f;

        internal float Radius = 1.5f;

        internal float Push = 30f;

        internal float Stamina = 25f;

        /// <summary>
        /// Seconds after firing before the fan can fire again.
        /// </summary>
        internal float Cooldown = 2.5f;

        internal HitData.DamageType Element = HitData.DamageType.Lightning;

        internal string Feathers = "vfx_crow_death";

        internal string Sound = "sfx_crow_death";

        /// <summary>
        /// Hit and Bite name on-hit effects; when both are empty, no on-hit handler is attached.
        /// </summary>
        internal string Hit = "";

        internal string Bite = "";

        /// <summary>
        /// Time.time at which the next fan is allowed; zero means ready.
        /// </summary>
        private float _readyAt;

        private bool _warned;

        /// <summary>
        /// A secondary press the fan is holding back until the key comes up.
        /// </summary>
        private bool _waiting;

        /// <summary>
        /// Time.time when the waiting press went down; it is measured against the 0.3 s tap limit.
        /// </summary>
        private float _waitFrom;

        public RavenScatter()
        {
        }

        internal string Forge()
        {
            // Forging clears the cooldown so a freshly forged item can fire at once.
            _readyAt = 0f;
            return ", and the secondary button shakes " + Bolts.ToString(CultureInfo.InvariantCulture) + " storm bolts loose";
        }

        /// <summary>
        /// The key waits while a keyed bar is full, and on a crouch when the legend has a named fire.
        /// </summary>
        private static bool Waits(Player player, Legend legend)
        {
            // A keyed bar that is full claims the secondary button, and so does a crouch when the
            // legend has a FireName state under "fire_name".
            if (legend.Bar != null && legend.Bar.Release == "hold_key" && LegendCharge.Ready)
            {
                return true;
            }
            return player != (UnityEngine.Object)null && player.IsCrouching() && LegendLibrary.StateOf<FireName>(legend, "fire_name") != null;
        }

        /// <summary>
        /// A press that waits fires on its release only if it was a short tap (under a third of a
        /// second); a held one is left to its owner.
        /// </summary>
        internal void Tick(Player player, ItemDrop.ItemData item, Legend legend)
        {
            // ButtonDown is true only on the frame the press begins, so holding the button does
            // not refire.
            bool pressed = Keys.ButtonDown("SecondaryAttack") || Keys.ButtonDown("JoySecondaryAttack");
            if (pressed && Waits(player, legend))
            {
                // The press is held back and nothing fires on this frame.
                _waiting = true;
                _waitFrom = Time.time;
                return;
            }
            if (_waiting)
            {
                // While waiting, nothing happens until the release frame.
                if (!Keys.ButtonUp("SecondaryAttack") && !Keys.ButtonUp("JoySecondaryAttack"))
                {
                    return;
                }
                _waiting = false;
                // A press down at 10.00 and up at 10.25 goes on to fire; one released at 10.40 is
                // dropped.
                if (Time.time - _waitFrom >= 0.3f)
                {
                    return;
                }
            }
            else if (!pressed)
            {
                // Without a waiting press, only the frame of a fresh press gets past here.
                return;
            }
            // Attacking, drawing, dodging, staggering, swimming, placing, busy UI or an active
            // cooldown all block the fan before any stamina is spent.
            if (Ui.Busy() || player.InAttack() || player.GetAttackDrawPercentage() > 0f || player.InDodge() || player.IsStaggering() || player.IsSwimming() || player.InPlaceMode() || Time.time < _readyAt)
            {
                return;
            }
            // The bolts reuse the legend's quiver projectile; without one the fan cannot fire.
            GameObject originalPrefab = legend.Quiver != null ? legend.Quiver.Made : null;
            if (originalPrefab == null)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " has no storm bolt of its own for the Raven Scatter, so the secondary button does nothing. Everything else is unaffected.");
                }
                return;
            }
            // Too little stamina flashes the bar and sets no cooldown, so the next press can try
            // again.
            if (!player.HaveStamina(Stamina))
            {
                if (Hud.instance != (UnityEngine.Object)null)
                {
                    Hud.instance.StaminaBarEmptyFlash();
                }
                return;
            }
            // Stamina and cooldown are taken before spawning, so they are spent even if no
            // projectile spawns.
            player.UseStamina(Stamina);
            _readyAt = Time.time + Cooldown;
            Vector3 hand = OdinsTwinBlades.HandOf(player, true);
            Vector3 aimDir = player.GetAimDir(hand);
            // A near-zero aim vector falls back to the player's facing.
            if (aimDir.sqrMagnitude < 0.01f)
            {
                aimDir = player.transform.forward;
            }
            aimDir.Normalize();
            // Speed has a floor of 5, which keeps the divisor below non-zero; Range 32, Reach 1
            // and speed 40 give 0.8 s of flight.
            float speed = Mathf.Max(5f, legend.Quiver.Speed);
            float flight = ((Range * LegendGrowth.Reach(item)) / speed);
            // A count of one takes the single-bolt branch below, which avoids dividing by count -
            // 1 = 0.
            int count = Mathf.Max(1, Bolts);
            int fired = 0;
            for (int i = 0; i < count; i++)
            {
                // Angles run evenly from -Spread/2 to +Spread/2; seven bolts over 40 degrees land
                // at -20, -13.3, -6.7, 0, 6.7, 13.3 and 20.
                float angle = ((count > 1) ? Mathf.Lerp((0f - Spread) * 0.5f, Spread * 0.5f, (float)i / (float)(count - 1)) : 0f);
                // Despite its name, this is each bolt's direction: the aim turned about the
                // vertical axis.
                Vector3 position = (Quaternion.AngleAxis(angle, Vector3.up) * aimDir).normalized;
                // Each bolt rolls its own damage.
                HitData.DamageTypes damage = JarlPowers.Of(Element, OdinsTwinBlades.Roll(player, item, Share));
                // Each bolt starts 0.6 units from the hand along its own direction.
                Projectile projectile = JarlPowers.Shoot(originalPrefab, player, item, hand + (position * 0.6f), position, speed, damage, Push, flight);
                if ((UnityEngine.Object)projectile != (UnityEngine.Object)null)
                {
                    projectile.m_aoe = Radius;
                    if (Hit.Length > 0 || Bite.Length > 0)
                    {
                        // The handler reads the Hit and Bite fields when it runs, and it shows
                        // nothing for water hits.
                        projectile.m_onHit = delegate (Collider collider, Vector3 point, bool water)
                        {
                            if (!water)
                            {
                                OdinsTwinBlades.Show(Hit, point);
                                OdinsTwinBlades.Show(Bite, point);
                            }
                        };
                    }
                    // fired counts only projectiles that actually spawned; the log reports this
                    // number.
                    fired++;
                }
            }
            LegendFx.Show(Feathers, hand, Quaternion.identity, 1f, 10f, FxNear.Camera);
            OdinsTwinBlades.Show(Sound, hand);
            Plugin.Detail("Supporter legendaries: the ravens shook " + fired.ToString(CultureInfo.InvariantCulture) + " storm bolt(s) loose.");
        }

        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            // Shows bolt count, unrolled damage, grown range and stamina cost, in that order.
            return Loc.T(LegendCharge.Key(legend, "_power_raven_scatter", "legend_galewing_talon_power_raven_scatter"),
                Bolts.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Range * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Stamina).ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// The hall horn: every Nth throw that touches a foe sounds the horn and blasts the ground
    /// around the first one struck.
    /// </summary>
    internal sealed class HallHorn
    {
        /// <summary>
        /// Number of biting throws per horn; Bit treats anything below 1 as 1.
        /// </summary>
        internal int Every = 3;

        internal float Radius = 10f;

        internal float Share = 0.55f;

        internal float Push = 90f;

        internal float Stagger = 2f;

        /// <summary>
        /// LegendFx.Big receives Scale and twice Scale for the blast effect's size.
        /// </summary>
        internal float Scale = 1.5f;

        internal HitData.DamageType Element = HitData.DamageType.Fire;

        internal string Look = "fx_fireskeleton_nova";

        internal string Sound = "sfx_imp_fireball_explode";

        internal string Hit = "";

        /// <summary>
        /// Counts every flight that bites exactly once, however many foes it touches.
        /// </summary>
        private int _bitten;

        /// <summary>
        /// The last flight number counted; a repeat of the same number is ignored, so one throw
        /// that hits several foes counts once. Forge sets it back to -1.
        /// </summary>
        private int _counted = -1;

        internal string Forge()
        {
            // Forging restarts the count toward the next horn.
            _bitten = 0;
            _counted = -1;
            return ", and every " + Every.ToString(CultureInfo.InvariantCulture) + "th throw that bites sounds the hall horn";
        }

        /// <summary>
        /// A flight touched somebody. Every Nth bite sounds the horn at the body that was
        /// struck first; the blast itself waits a frame.
        /// </summary>
        internal void Bit(Player player, ItemDrop.ItemData item, Legend legend, Character first, int flight)
        {
            // Besides a repeated flight, a missing player, item or first target also leaves the
            // count untouched.
            if (flight == _counted || (UnityEngine.Object)player == (UnityEngine.Object)null || item == null || (UnityEngine.Object)first == (UnityEngine.Object)null)
            {
                return;
            }
            _counted = flight;
            _bitten++;
            // With Every 3, the first and second bites return here, and the third resets the count
            // and sounds the horn.
            if (_bitten < Mathf.Max(1, Every))
            {
                return;
            }
            _bitten = 0;
            // Both positions are taken now, so the blast lands where the first foe stood when
            // struck even if it moves or dies during the wait.
            Supporters.Run(Blow(player, item, legend, first.transform.position, first.GetCenterPoint()));
        }

        private IEnumerator Blow(Player player, ItemDrop.ItemData item, Legend legend, Vector3 ground, Vector3 center)
        {
            // Waits one frame before anything is shown or struck.
            yield return null;
            // Stops if the player is gone or dead, the item is null, or the player is not the
            // local one.
            if (!(player != (UnityEngine.Object)null) || player.IsDead() || item == null || player != Player.m_localPlayer)
            {
                yield break;
            }
            if (ZoneSystem.instance != (UnityEngine.Object)null)
            {
                // The effect point drops up to 1.5 units but never below the terrain's ground
                // height.
                ground.y = Mathf.Max(ground.y - 1.5f, ZoneSystem.instance.GetGroundHeight(ground));
            }
            JarlPowersFormula.Show(Look, ground, LegendFx.Big(Scale, Scale * 2f));
            OdinsTwinBlades.Show(Sound, ground);
            List<Character> list = new System.Collections.Generic.List<Character>(32);
            // Targets are gathered around the first foe's center point, within the grown radius.
            OdinsTwinBlades.Around(player, center, Radius * LegendGrowth.Reach(item), list);
            // One roll of damage is shared by everyone in the blast.
            HitData.DamageTypes damage = JarlPowers.Of(Element, OdinsTwinBlades.Roll(player, item, Share));
            foreach (Character target in list)
            {
                // Each target is pushed away from the blast's ground point.
                Vector3 direction = target.transform.position - ground;
                JarlPowers.Strike(player, item, target, damage, Push, Stagger, direction);
                OdinsTwinBlades.Show(Hit, target.GetCenterPoint());
            }
            player.Message(MessageHud.MessageType.TopLeft, Loc.T(LegendCharge.Key(legend, "_hall_horn", "legend_vellerel_lorsatia_hall_horn")));
            Plugin.Detail("Supporter legendaries: the hall horn sounded over " + list.Count.ToString(CultureInfo.InvariantCulture) + ".");
        }

        internal string Describe(ItemDrop.ItemData item, Legend legend)
        {
            // Shows the bite count, grown radius and unrolled damage, in that order.
            return Loc.T(LegendCharge.Key(legend, "_power_hall_horn", "legend_vellerel_lorsatia_power_hall_horn"),
                Every.ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(Radius * LegendGrowth.Reach(item)).ToString(CultureInfo.InvariantCulture),
                Mathf.RoundToInt(OdinsTwinBlades.Might(item) * Share).ToString(CultureInfo.InvariantCulture));
        }
    }
}
