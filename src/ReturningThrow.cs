using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content;

/// <summary>
/// A thrown weapon that comes back to its thrower's hand. The projectile is a clone of the
/// weapon's own thrown projectile wearing the weapon's look, and it is simulated where its
/// ZNetView is owned. It flies out to its range or to the first wall, striking foes as it
/// passes, then flies back to the thrower's hand, striking again on the way back. A weapon that
/// is not kept is taken out of the hand for the flight and equipped again when it comes home.
///
/// Several powers, which stack: `Keep` leaves the weapon in the hand while it flies, and `Hold`
/// bars the next throw until it is back; `Fan` throws several spears spread by `FanAngle`;
/// `Twin` throws a second spear `TwinAngle` off the first, and the two meet at a crossing point
/// (`Crossed`); `Seek` bends a spear toward the nearest foe in view, `Split` throws extra
/// seeking spears for targets of their own, and `Volley` decides whether a throw fans or seeks,
/// at `SeekShare` more damage. `Struck` is told of every hit.
/// </summary>
[HarmonyPatch]
internal sealed class ReturningThrow : MonoBehaviour, IProjectile
{
    private const string LookName = "MP_ThrowLook";
    private const string SpinName = "MP_ThrowSpin";
    private const float MeetReach = 0.35f;

    // What a throw sweeps: a character is struck as it crosses him, a wall ends the way out.
    private static int _bodies;
    private static int _solids;

    // The rule of each throw invented here, and the weapons whose own throw it lends one to.
    private static readonly Dictionary<string, ThrowRule> Rules = new(StringComparer.Ordinal);
    private static readonly Dictionary<ItemDrop.ItemData.SharedData, ThrowRule> Armed = new();
    // Every weapon that is out and away, by item, so a second throw can be asked not to start.
    private static readonly Dictionary<ItemDrop.ItemData, Flight> Out = new();
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
        SafeAccess.FieldRef<Humanoid, ItemDrop.ItemData>("m_rightItem");
    // The preys taken by the spears of this frame's throws, cleared each frame.
    private static readonly List<Character> Claimed = new(4);
    private static int _claimFrame = -1;

    private readonly HashSet<Character> _struckOut = new();
    private readonly HashSet<Character> _struckBack = new();
    private readonly RaycastHit[] _hits = new RaycastHit[64];

    private ZNetView _view;
    private ThrowRule _rule;
    private Character _owner;
    private ItemDrop.ItemData _item;
    private HitData _hit;
    private Vector3 _dir;
    private float _range;
    private float _flown;
    private float _life;
    private float _orphan;
    private bool _set;
    private bool _back;
    private bool _counted;
    // The pair of spears this one was fired with, when there are two.
    private Pair _pair;
    // A seeking spear steers toward the enemy nearest its line, within reach, at `Seek` degrees
    // a second.
    private bool _seeking;
    private Character _prey;
    private bool _passed;
    private bool _finished;

    // True while this throw's own strike is landing.
    internal static bool Striking { get; private set; }

    // The body this spear is bending for, while it is.
    internal Character Hunted => _seeking ? _prey : null;
    internal bool Seeking => _seeking;

    /// <summary>Returns the prefab for this weapon's throw, creating it once: a clone of the thrown
    /// projectile without its own Projectile, wearing the given look, with a glow when the rule
    /// has one. A weapon with no thrown projectile of its own may be called again later with the
    /// throw it borrows. The prefab is registered once, under the given name; a later call with
    /// that name reuses it and keeps the new rule.</summary>
    internal static GameObject Make(string name, GameObject from, GameObject look, ThrowRule rule, bool tryAgainLater = false)
    {
        if (string.IsNullOrEmpty(name) || rule is null)
        {
            return null;
        }

        GameObject existing = PrefabManager.Instance.GetPrefab(name);
        if (existing != null)
        {
            // A second weapon of the same model shares the prefab — and keeps its own rule.
            Rules[name] = rule;
            rule.Made = existing;
            return existing;
        }

        if (from == null || from.GetComponent<ZNetView>() == null)
        {
            if (tryAgainLater)
            {
                Plugin.Log.LogDebug($"Returning throw: the weapon has no thrown projectile of its own to shape {name} from, so it waits for the throw it borrows.");
            }
            else
            {
                Plugin.Log.LogWarning($"Returning throw: there is no thrown projectile to shape {name} from, so that weapon throws as the game made it.");
            }
            return null;
        }

        GameObject made = PrefabManager.Instance.CreateClonedPrefab(name, from);
        if (made == null)
        {
            return null;
        }

        Projectile mine = made.GetComponent<Projectile>();
        if (mine != null)
        {
            // The hit effects are kept, the rest of the flight is this component's.
            rule.Hits ??= mine.m_hitEffects;
            // DestroyImmediate removes the stock Projectile at once, so the prefab never carries
            // two IProjectile components.
            Object.DestroyImmediate(mine);
        }
        rule.Hits ??= new EffectList();

        // The model: the projectile's own renderers go, the look takes their place.
        if (look != null)
        {
            Wear(made, look, rule);
        }

        if (rule.Glow.a > 0f)
        {
            Light glow = FxCalm.Calm(made.AddComponent<Light>());
            glow.type = LightType.Point;
            glow.color = rule.Glow;
            glow.range = 4f;
            glow.intensity = 1.8f;
            glow.shadows = LightShadows.None;
        }

        made.AddComponent<ReturningThrow>();
        PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
        Rules[name] = rule;
        rule.Made = made;
        Plugin.Detail($"Returning throw: {name} is shaped from {from.name}{(look != null ? " wearing " + look.name : "")}.");
        return made;
    }

    /// <summary>Puts a look on a throw made earlier without one, as the legend's looks arrive when the
    /// piece is first seen. False when there is no look to put on or the throw already wears one.</summary>
    internal static bool Clothe(GameObject made, GameObject look, ThrowRule rule)
    {
        if (made == null || look == null || rule is null)
        {
            return false;
        }
        foreach (Transform part in made.GetComponentsInChildren<Transform>(true))
        {
            if (part.name == LookName)
            {
                return false;
            }
        }
        Wear(made, look, rule);
        return true;
    }

    /// <summary>Swaps the throw's own mesh renderers for the look.</summary>
    private static void Wear(GameObject made, GameObject look, ThrowRule rule)
    {
        foreach (Renderer old in made.GetComponentsInChildren<Renderer>(true))
        {
            // Particle renderers are kept so the projectile's trails stay; only mesh renderers
            // and their filters are swapped for the look.
            if (old == null || old is ParticleSystemRenderer)
            {
                continue;
            }
            MeshFilter gone = old.GetComponent<MeshFilter>();
            Object.DestroyImmediate(old);
            if (gone != null)
            {
                Object.DestroyImmediate(gone);
            }
        }

        Transform stage = made.transform;
        if (rule.Spin > 0f)
        {
            // The model turns by its own spin, on a child of its own, so the turning of the
            // flight never meets what turns the mesh.
            GameObject pivot = new(SpinName);
            pivot.transform.SetParent(made.transform, false);
            pivot.transform.localPosition = Vector3.zero;
            pivot.transform.localRotation = Quaternion.identity;
            pivot.layer = made.layer;
            pivot.AddComponent<ThrowSpin>().Speed = rule.Spin;
            stage = pivot.transform;
        }
        GameObject shown = Object.Instantiate(look, stage, false);
        shown.name = LookName;
        shown.transform.localPosition = rule.LookOffset;
        shown.transform.localRotation = Quaternion.Euler(rule.LookTurn);
        shown.transform.localScale = Vector3.one;
        foreach (Transform part in shown.GetComponentsInChildren<Transform>(true))
        {
            part.gameObject.layer = made.layer;
        }
        // Colliders on the look are removed so the sweep never meets the spear's own model.
        foreach (Collider c in shown.GetComponentsInChildren<Collider>(true))
        {
            Object.DestroyImmediate(c);
        }
    }

    /// <summary>Puts the throw on the weapon's own secondary attack (or on the attack it borrows)
    /// — the throw's projectile, ammo-less, at the rule's speed.</summary>
    internal static bool Arm(ItemDrop.ItemData.SharedData shared, GameObject projectile, ThrowRule rule, Attack borrow = null)
    {
        if (shared is null || projectile == null || rule is null)
        {
            return false;
        }

        // The weapon's own secondary is used only when it is already a projectile attack;
        // otherwise the borrowed attack stands in.
        Attack throwing = shared.m_secondaryAttack is { m_attackType: Attack.AttackType.Projectile } own
            ? own : borrow;
        if (throwing is null)
        {
            Plugin.Log.LogWarning($"Returning throw: {projectile.name} has no throwing attack to ride on, so it is left out.");
            return false;
        }

        // One throw speed, whatever gait the projectile is thrown at. Both speeds, for the same
        // reason.
        Attack mine = throwing.Clone();
        mine.m_attackType = Attack.AttackType.Projectile;
        mine.m_attackProjectile = projectile;
        mine.m_consumeItem = false;
        mine.m_projectileVel = rule.Speed;
        mine.m_projectileVelMin = rule.Speed;
        // The weapon's own accuracy is set aside: any spread is dealt out by the throw itself.
        mine.m_projectileAccuracy = 0f;
        mine.m_projectileAccuracyMin = 0f;
        mine.m_projectiles = 1;
        mine.m_projectileBursts = 1;
        if (rule.Stamina > 0f)
        {
            mine.m_attackStamina = rule.Stamina;
        }
        shared.m_secondaryAttack = mine;
        Armed[shared] = rule;
        return true;
    }

    /// <summary>The returning throw a weapon's own throw is, or null.</summary>
    internal static ThrowRule RuleOf(ItemDrop.ItemData.SharedData shared)
    {
        // Armed is keyed by the SharedData instance, so only the very object passed to Arm is
        // found; a copy of the shared data has no rule.
        return shared is not null && Armed.Count > 0 && Armed.TryGetValue(shared, out ThrowRule rule)
            ? rule : null;
    }

    /// <summary>A returning throw the wearer has thrown and not had back, or null.</summary>
    internal static ItemDrop.ItemData Flying(Character owner)
    {
        if (owner == null || Out.Count == 0)
        {
            return null;
        }
        foreach (KeyValuePair<ItemDrop.ItemData, Flight> flight in Out)
        {
            if (flight.Value.Owner == owner && flight.Value.Count > 0)
            {
                return flight.Key;
            }
        }
        return null;
    }

    internal static bool IsOut(ItemDrop.ItemData item) => item != null && Out.TryGetValue(item, out Flight flight) && flight.Count > 0;

    private static void Masks()
    {
        // Masks are filled once; a zero mask means not yet filled.
        if (_bodies != 0)
        {
            return;
        }
        _bodies = LayerMask.GetMask("character", "character_net", "character_ghost", "hitbox", "character_noenv");
        _solids = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    }

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        _rule = Rules.TryGetValue(Utils.GetPrefabName(gameObject), out ThrowRule rule) ? rule : null;
        Masks();
    }

    /// <summary>Nothing to show.</summary>
    public string GetTooltipString(int itemQuality) => "";

    /// <summary>The game calls this once, as it launches the projectile: this spear is sent off,
    /// and the other spears of the shot with it.</summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        if (_set)
        {
            return;
        }

        Vector3 dir = velocity.sqrMagnitude > 0.0001f ? velocity.normalized : owner != null ? owner.transform.forward : transform.forward;

        // Which spears this shot is, decided before any of them is launched: a twin pair, or a
        // fanned or seeking shot when the rule's Volley allows it.
        bool twin = _rule is not null && _rule.Twin is not null && _rule.Twin.Made != null;
        bool fanned = !twin && _rule is not null && (_rule.Fan > 1 || _rule.Seek > 0f)
            && _rule.Volley is not null && _rule.Volley.Invoke(owner, item);
        bool fanning = fanned && _rule.Fan > 1;
        // The first spear is turned by +TwinAngle and the second by −TwinAngle, so a pair opens
        // symmetrically about the aim.
        Launch(owner, twin ? Quaternion.AngleAxis(_rule.TwinAngle, Vector3.up) * dir : dir, hitData, item);
        // Launch can refuse the throw and destroy this object; nothing else is sent off then, and
        // the weapon stays in the hand.
        if (!_set)
        {
            return;
        }
        if (fanned && _rule.Seek > 0f)
        {
            Hunt(dir, bonus: true);
        }
        // A split shot: extra seeking spears, each for a target of its own.
        int split = !twin && !fanned && _rule.Split is not null && _rule.Seek > 0f
            ? _rule.Split(owner, item) : 0;
        if (split > 1)
        {
            // The front spear picks its target first, so no other spear takes it.
            Hunt(dir, bonus: false);
            for (int more = 1; more < split; more++)
            {
                // Split spears alternate sides and widen each pair: with SplitAngle 10, spears 1,
                // 2, 3, 4 go at +10, −10, +20, −20 degrees.
                Vector3 aim = Quaternion.AngleAxis((more % 2 == 1 ? 1f : -1f) * _rule.SplitAngle * ((more + 1) / 2), Vector3.up) * dir;
                GameObject extra = Object.Instantiate(_rule.Made, transform.position, Quaternion.LookRotation(aim));
                if (extra.GetComponent<ReturningThrow>() is ReturningThrow more_) { more_.Launch(owner, aim, hitData, item); more_.Hunt(aim, bonus: false); }
            }
        }
        if (twin)
        {
            Vector3 other = Quaternion.AngleAxis(-_rule.TwinAngle, Vector3.up) * dir;
            GameObject second = Object.Instantiate(_rule.Twin.Made, transform.position, Quaternion.LookRotation(other));
            if (second.GetComponent<ReturningThrow>() is ReturningThrow spear)
            {
                spear.Launch(owner, other, hitData, item);
                // The other half of the pair — the cross is where both spears meet, on the line
                // of the throw (Settle / Arrive).
                Vector3 meeting = dir;
                meeting.y = 0f;
                if (meeting.sqrMagnitude < 0.001f)
                {
                    meeting = owner.transform.forward;
                    meeting.y = 0f;
                }
                Pair pair = new() { Origin = transform.position, Aim = meeting.normalized, Lead = _rule };
                _pair = pair;
                spear._pair = pair;
            }
        }
        else if (fanning)
        {
            for (int extra = 1; extra < _rule.Fan; extra++)
            {
                // Spread outward from the centre: +s, –s, +2s, –2s ….
                Vector3 dir1 = Quaternion.AngleAxis((extra % 2 == 1 ? 1f : -1f) * _rule.FanAngle * ((extra + 1) / 2), Vector3.up) * dir;
                GameObject second = Object.Instantiate(_rule.Made, transform.position, Quaternion.LookRotation(dir1));
                if (second.GetComponent<ReturningThrow>() is ReturningThrow spear)
                {
                    spear.Launch(owner, dir1, hitData, item);
                    // A seeking fan: each spear steers to its own nearest target within reach.
                    if (_rule.Seek > 0f)
                    {
                        spear.Hunt(dir1, bonus: true);
                    }
                }
            }
        }

        // A weapon that is not kept leaves the hand for the flight and is equipped again when it
        // comes home (Return).
        if (!_rule.Keep && owner is Humanoid wearer && item is not null && wearer.IsItemEquiped(item))
        {
            // The weapon is unequipped after all spears are launched, so the launch still sees it
            // in hand.
            wearer.UnequipItem(item, triggerEquipEffects: false);
        }
    }

    /// <summary>Sends this spear off along the direction given.</summary>
    private void Launch(Character owner, Vector3 dir, HitData hitData, ItemDrop.ItemData item)
    {
        if (_rule is null || owner == null || _view == null || !_view.IsValid())
        {
            Plugin.Detail("Returning throw: a throw had no rule or owner and was dropped.");
            if (_view != null && _view.IsValid() && _view.IsOwner())
            {
                ZNetScene.instance.Destroy(gameObject);
            }
            return;
        }

        _set = true;
        _owner = owner;
        _item = item;
        _hit = hitData is not null ? hitData.Clone() : new HitData();
        _dir = dir.normalized;
        float reach = _rule.Reach is not null ? _rule.Reach(owner, item) : 1f;
        // Reach scales the range but is floored at 0.1, so a zero or negative reach still leaves a
        // short flight instead of none.
        _range = _rule.Range * Mathf.Max(0.1f, reach);
        transform.rotation = Quaternion.LookRotation(_dir);

        // Only a weapon that leaves the hand is counted in Out; kept weapons are never tracked, so
        // Hold cannot bar after them.
        if (item is not null && !_rule.Keep)
        {
            if (!Out.TryGetValue(item, out Flight flight))
            {
                flight = new Flight();
                Out[item] = flight;
            }
            // Every spear of one shot adds to the same count, so the weapon returns only when the
            // last of them comes home.
            flight.Count++;
            flight.Owner = owner;
            _counted = true;
        }
    }

    /// <summary>A seeking spear: toward the enemy nearest its line, within reach.</summary>
    private void Hunt(Vector3 dir, bool bonus)
    {
        if (_rule is null || _owner == null || _rule.Seek <= 0f)
        {
            return;
        }
        _seeking = true;
        // A seeker strikes for more.
        if (bonus)
        {
            // The bonus multiplies the stored damage once, before any hit is cloned from it, so
            // every strike of this spear carries it.
            _hit.m_damage.Modify(1f + _rule.SeekShare);
        }
        // Seeking spears fly at least SeekRange out, even when the rule's own range is shorter.
        _range = Mathf.Max(_range, _rule.SeekRange);
        _prey = Prey(transform.position, dir);
        // A seeking spear glows harder.
        Light lamp = GetComponent<Light>();
        if (lamp != null)
        {
            lamp.intensity = FxCalm.RawIntensity(lamp) * 2.2f;
            lamp.range = FxCalm.RawRange(lamp) * 1.8f;
        }
    }

    /// <summary>The enemy nearest a spear's line within reach and within 60° of it, preferring
    /// one no spear of this throw is already flying at — a fan should spread over a field of
    /// enemies before it doubles on one.</summary>
    private Character Prey(Vector3 from, Vector3 dir)
    {
        // One frame is one throw: a second throw belongs to a later frame, and the claims are
        // cleared then.
        if (_claimFrame != Time.frameCount)
        {
            _claimFrame = Time.frameCount;
            Claimed.Clear();
        }

        Character best = null;
        float bestScore = float.MaxValue;
        float range = _rule.SeekRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c == _owner || c.IsDead() || _struckOut.Contains(c) || !Foe(c))
            {
                continue;
            }
            Vector3 to = c.GetCenterPoint() - from;
            float along = to.magnitude;
            // Bodies closer than half a metre are skipped, since the angle to them is unstable and
            // the spear is already upon them.
            if (along > range || along < 0.5f)
            {
                continue;
            }
            float off = Vector3.Angle(dir, to);
            if (off > 60f)
            {
                continue;
            }
            // The straighter at its line, the better — and a target already claimed by another
            // spear of this throw costs, so the fan spreads before it doubles.
            float score = along * (1f + off / 30f) * (Claimed.Contains(c) ? 4f : 1f);
            if (score < bestScore)
            {
                bestScore = score;
                best = c;
            }
        }
        if (best != null)
        {
            Claimed.Add(best);
        }
        return best;
    }

    private void FixedUpdate()
    {
        if (_view == null || !_view.IsValid() || !_view.IsOwner())
        {
            return;
        }
        float step = Time.fixedDeltaTime;

        // Only a spear whose Setup ran is flown; one left unset is destroyed after a second of
        // waiting.
        if (!_set)
        {
            // A throw that was never set up is no throw at all: letting it fly on would shoot a
            // hit from nothing into the world.
            _orphan += step;
            if (_orphan > 1f)
            {
                ZNetScene.instance.Destroy(gameObject);
            }
            return;
        }

        // A dead or missing owner ends the flight without a return, but Release still removes the
        // throw from Out.
        if (_owner == null || _owner.IsDead())
        {
            Finish(home: false);
            return;
        }
        _life += step;
        // Life caps any flight, so a spear that can never reach its goal still ends and returns
        // the weapon.
        if (_life > _rule.Life)
        {
            Finish(home: true);
            return;
        }

        Vector3 from = transform.position;
        Vector3 move;

        if (!_back)
        {
            if (_seeking)
            {
                // Steer toward the prey, picking a new one when it is gone, and stretch the
                // range so the spear can reach it.
                if (_prey == null || _prey.IsDead() || _struckOut.Contains(_prey))
                {
                    _prey = Prey(from, _dir);
                }
                if (_prey != null)
                {
                    Vector3 toPrey = _prey.GetCenterPoint() - from;
                    if (toPrey.sqrMagnitude > 0.0001f)
                    {
                        _dir = Vector3.RotateTowards(_dir, toPrey.normalized, _rule.Seek * Mathf.Deg2Rad * step, 0f).normalized;
                        // The range is stretched to reach the prey plus 2 m, and never shrunk
                        // here, so a seeking spear does not turn back short of its target.
                        _range = Mathf.Max(_range, _flown + toPrey.magnitude + 2f);
                    }
                }
            }

            float advance = _rule.Speed * step;
            float left = _range - _flown;
            bool ended = false;
            if (advance >= left)
            {
                advance = Mathf.Max(left, 0f);
                ended = true;
            }

            Vector3 goal = from + _dir * advance;
            if (Sweep(from, goal, back: false, out Vector3 wall))
            {
                goal = wall;
                ended = true;
                if (LegendFx.Allow())
                {
                    LegendSound.Tune(_rule.Hits?.Create(wall, Quaternion.identity));
                }
            }
            _flown += Vector3.Distance(from, goal);
            transform.position = goal;
            move = _dir;
            if (ended)
            {
                _back = true;
                // The pair of spears flying this way, when there are two: record where they meet.
                Settle(goal);
            }
        }
        else
        {
            Vector3 hand = Hand();
            Vector3 toHand = hand - from;
            // Past the Leash distance the weapon is handed back at once, wherever the spear is.
            if (toHand.magnitude > _rule.Leash)
            {
                // The owner got too far away: the flight ends here.
                Finish(home: true);
                return;
            }

            // A paired spear flies first to the meeting point and only then, with _passed set, to
            // the hand; without a settled point it goes straight home.
            bool paired = _pair is { Set: true } && !_passed;
            Vector3 meet = paired ? _pair.Meet : hand;
            Vector3 toGoal = meet - from;
            float left = toGoal.magnitude;
            float advance = _rule.BackSpeed * step;
            Vector3 dir = left > 0.001f ? toGoal / left : _dir;
            // MeetReach widens the arrival test so a spear whose step would carry it just past the
            // meeting point still counts as arrived there, rather than overshooting and circling
            // back.
            if (paired && left <= advance + MeetReach)
            {
                // The meeting point of both spears: the cross happens here (Arrive).
                Sweep(from, meet, back: true, out _);
                transform.position = meet;
                _passed = true;
                Arrive();
                return;
            }
            if (!paired && left <= advance + _rule.Catch)
            {
                Sweep(from, hand, back: true, out _);
                transform.position = hand;
                Finish(home: true);
                return;
            }
            Sweep(from, from + dir * advance, back: true, out _);
            transform.position = transform.position + dir * advance;
            move = dir;
        }

        if (move.sqrMagnitude > 0.0001f)
        {
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(move), _rule.Turn * step);
        }
    }

    /// <summary>Where the thrown weapon comes home to: the owner's hand, where she holds it.</summary>
    private Vector3 Hand()
    {
        if (_owner is Humanoid human)
        {
            VisEquipment vis = human.GetVisEquipment();
            Transform wanted = vis == null ? null : _rule.LeftHand && vis.m_leftHand != null ? vis.m_leftHand : vis.m_rightHand;
            if (wanted != null)
            {
                return wanted.position;
            }
        }
        return _owner.GetCenterPoint();
    }

    /// <summary>Records the meeting point on the pair — at most once, from the first of the two
    /// to turn back: a point along the throw's line at the rule's MeetAt share of the distance
    /// flown.</summary>
    private void Settle(Vector3 at)
    {
        // Only the first spear to turn back settles the point; the second keeps it, so both head
        // for the same place.
        if (_pair is null || _pair.Set)
        {
            return;
        }
        // The distance flown is measured along the throw's level line, so a spear that bent
        // sideways counts only its forward part; a spear that ended behind the thrower counts as
        // zero. With 20 m flown and MeetAt 0.5 the meeting point is 10 m along the line, halfway
        // up in height.
        float flown = Mathf.Max(0f, Vector3.Dot(at - _pair.Origin, _pair.Aim));
        Vector3 point = _pair.Origin + _pair.Aim * (flown * Mathf.Clamp01(_pair.Lead.MeetAt));
        point.y = Mathf.Lerp(_pair.Origin.y, at.y, Mathf.Clamp01(_pair.Lead.MeetAt));
        _pair.Meet = point;
        _pair.Set = true;
    }

    /// <summary>Counts a spear's arrival at the meeting point; the second spear to arrive fires
    /// the pair's cross. A failing hook must not matter to anyone but this throw.</summary>
    private void Arrive()
    {
        if (_pair is null)
        {
            return;
        }
        _pair.Arrived++;
        // Arrived counts both spears; Fired keeps the hook from firing again should a third call
        // come, and a spear that never arrives leaves the cross unfired.
        if (_pair.Arrived < 2 || _pair.Fired)
        {
            return;
        }
        _pair.Fired = true;
        // A fallen thrower throws nothing onward.
        if (_pair.Lead.Crossed is null || _owner == null || _owner.IsDead())
        {
            return;
        }
        try
        {
            _pair.Lead.Crossed(_owner, _item, _pair.Meet);
        }
        catch (Exception ex)
        {
            Plugin.Detail($"Returning throw: the crossing hook failed ({ex.Message}).");
        }
    }

    /// <summary>Casts the sphere along a flight: everyone it meets on the way out, and on the
    /// way back too unless it had already been struck on the way back (each flight strikes a
    /// target once). Returns true, with the wall in `wall`, when the way out ended against a
    /// solid. The way back asks no wall at all.</summary>
    private bool Sweep(Vector3 from, Vector3 to, bool back, out Vector3 wall)
    {
        wall = to;
        Vector3 seg = to - from;
        float length = seg.magnitude;
        if (length < 0.0001f)
        {
            return false;
        }

        int mask = back ? _bodies : _bodies | _solids;
        int hits = Physics.SphereCastNonAlloc(from, _rule.Radius, seg / length, _hits, length, mask, QueryTriggerInteraction.Ignore);
        if (hits == 0)
        {
            return false;
        }
        // SphereCastNonAlloc returns hits in no set order; sorting by distance makes a wall stop
        // the way out only after the foes in front of it are struck, and foes behind it are never
        // reached.
        Array.Sort(_hits, 0, hits, Nearer.First);

        for (int i = 0; i < hits; i++)
        {
            RaycastHit hit = _hits[i];
            if (hit.collider == null)
            {
                continue;
            }

            // A sweep that begins already touching a collider reports distance zero and no useful
            // point, so the start of the segment stands in for it.
            Vector3 mark = hit.distance <= 0f ? from : hit.point;

            GameObject obj = Projectile.FindHitObject(hit.collider);
            if (obj != null && obj.GetComponent<Character>() is Character target)
            {
                Strike(target, hit.collider, mark, seg / length, back);
                continue;
            }

            // A character is handled above and never ends the way out; only a collider on a solid
            // layer counts as a wall, and only on the way out, since the way back's mask has no
            // solids.
            if (!back && (_solids & 1 << hit.collider.gameObject.layer) != 0)
            {
                // The stop point is pulled back by half the radius so the spear rests short of the
                // surface; a hit at distance zero clamps to the start of the step.
                wall = from + (seg / length) * Mathf.Max(0f, hit.distance - _rule.Radius * 0.5f);
                return true;
            }
        }
        return false;
    }

    private bool Foe(Character target)
    {
        if (target == null || target == _owner || target.IsDead())
        {
            return false;
        }
        bool provoked = BaseAI.IsEnemy(_owner, target) || (target.GetBaseAI() != null && target.GetBaseAI().IsAggravatable() && _owner.IsPlayer());
        // With no hostility between them, a target is struck only when the thrower is a player
        // with PVP on.
        if (!provoked && !(_owner.IsPlayer() && _owner.IsPVPEnabled()))
        {
            return false;
        }
        // A dodgeable hit passes over a target in its dodge frames; a non-dodgeable one still
        // lands.
        return !(_hit.m_dodgeable && target.IsDodgeInvincible());
    }

    /// <summary>Strikes a target the throw meets — with the owner's damage, through the game's own
    /// damage rules: in full on the way out, at the rule's BackShare on the way back.
    /// <see cref="Striking"/> is set while the damage lands.</summary>
    private void Strike(Character target, Collider part, Vector3 point, Vector3 dir, bool back)
    {
        // Separate sets let one target be struck once going out and once coming back, never twice
        // in one direction.
        HashSet<Character> once = back ? _struckBack : _struckOut;
        if (once.Contains(target) || !Foe(target))
        {
            return;
        }
        once.Add(target);

        // The prey is taken: a spear that was bending for this body is done seeking, and its
        // flight ends where the prey was.
        if (!back && _seeking && target == _prey)
        {
            if (!string.IsNullOrEmpty(_rule.SeekStrike))
            {
                // The seeking strike's own effect at the prey, tinted with the throw's glow.
                GameObject struck = LegendFx.Show(_rule.SeekStrike, target.transform.position, Quaternion.identity, 1.4f, 2.0f, FxNear.Push);
                if (struck != null && _rule.Glow.a > 0f)
                {
                    LegendKit.Drench(struck, _rule.Glow, 3f);
                }
            }
            _seeking = false;
            _prey = null;
            // Setting the range to the distance flown ends the way out on the next step, so the
            // spear turns home from the prey.
            _range = _flown;
        }

        HitData hit = _hit.Clone();
        if (back)
        {
            // The way back strikes with BackShare of the damage, applied to a clone so the stored
            // hit stays whole for later strikes.
            hit.m_damage.Modify(_rule.BackShare);
        }
        hit.m_point = point;
        hit.m_dir = dir;
        hit.m_hitCollider = part;
        hit.m_ranged = true;
        hit.SetAttacker(_owner);
        _rule.Shape?.Invoke(hit);

        // Striking lets other code tell this damage from the game's own hits; the finally clears
        // it even when Damage throws.
        Striking = true;
        try
        {
            target.Damage(hit);
        }
        finally
        {
            Striking = false;
        }
        if (LegendFx.Allow())
        {
            LegendSound.Tune(_rule.Hits?.Create(point, Quaternion.identity));
        }
        _owner.RaiseSkill(_hit.m_skill, _hit.m_skillRaiseAmount);
        BaseAI.DoProjectileHitNoise(point, 40f, _owner);
        if (_rule.Struck is not null)
        {
            try
            {
                _rule.Struck(_owner, _item, target, back);
            }
            catch (Exception ex)
            {
                Plugin.Detail($"Returning throw: the strike hook failed ({ex.Message}).");
            }
        }
    }

    private void Finish(bool home)
    {
        if (_finished)
        {
            return;
        }
        _finished = true;
        // Release runs first so the count is correct before deciding if this was the weapon's last
        // flight.
        bool wholly = Release();

        // The last flight of a weapon that left the hand brings it back there; a kept weapon
        // only reports the catch.
        if (home && wholly)
        {
            // Only the last spear home re-equips; earlier ones return nothing and fire no catch
            // hook.
            Return(_owner, _item, _rule);
        }
        else if (home && _rule is { Keep: true, Caught: not null } && _owner != null && !_owner.IsDead())
        {
            try
            {
                _rule.Caught(_owner, _item);
            }
            catch (Exception ex)
            {
                Plugin.Detail($"Returning throw: the catch hook failed ({ex.Message}).");
            }
        }

        if (_view != null && _view.IsValid() && _view.IsOwner())
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    /// <summary>Takes this throw back out of the registry. Returns whether that was all the
    /// weapon out — the last flight of it.</summary>
    private bool Release()
    {
        if (!_counted)
        {
            return false;
        }
        _counted = false;
        if (_item is null || !Out.TryGetValue(_item, out Flight flight))
        {
            // A counted throw whose entry is gone counts as the last flight.
            return true;
        }
        flight.Count--;
        if (flight.Count > 0)
        {
            return false;
        }
        Out.Remove(_item);
        return true;
    }

    /// <summary>
    /// A spear destroyed by other means still drops its count, so the weapon is not left barred
    /// forever; _counted makes the second call after Finish do nothing.
    /// </summary>
    private void OnDestroy() => Release();

    /// <summary>The weapon back in the hand where the throw began: equipped again, unless the
    /// wearer is dead, no longer carries it, already holds it, or holds something else in the
    /// right hand.</summary>
    private static void Return(Character owner, ItemDrop.ItemData item, ThrowRule rule)
    {
        Humanoid wearer = owner as Humanoid;
        if (wearer == null || item is null || wearer.IsDead())
        {
            return;
        }
        Inventory inventory = wearer.GetInventory();
        if (inventory is null || !inventory.ContainsItem(item) || wearer.IsItemEquiped(item))
        {
            return;
        }
        // The weapon is not forced over something the wearer took into the right hand meanwhile.
        if (RightItem != null && RightItem(wearer) != null)
        {
            return;
        }
        wearer.EquipItem(item, triggerEquipEffects: true);
        if (rule is not null && rule.Caught is not null)
        {
            try
            {
                rule.Caught(owner, item);
            }
            catch (Exception ex)
            {
                Plugin.Detail($"Returning throw: the catch hook failed ({ex.Message}).");
            }
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static bool StillFlying(Humanoid __instance, bool secondaryAttack, ref bool __result)
    {
        if (Out.Count == 0 || __instance == null)
        {
            return true;
        }
        // With Hold, any attack of this wearer is refused while any of his held weapons is away,
        // not just the throw.
        ItemDrop.ItemData flying = Flying(__instance);
        ThrowRule rule = flying is null ? null : RuleOf(flying.m_shared);

        // A weapon whose rule holds bars every attack until it is back.
        if (rule is not null && rule.Hold)
        {
            if (__instance == Player.m_localPlayer)
            {
                __instance.Message(MessageHud.MessageType.TopLeft, Loc.T(!string.IsNullOrEmpty(rule.FlyingKey) ? rule.FlyingKey : "throw_still_flying"), 0, null, false);
            }
            __result = false;
            return false;
        }
        // Otherwise only a second throw of the weapon that is still out is refused.
        if (!secondaryAttack)
        {
            return true;
        }
        ItemDrop.ItemData current = __instance.GetCurrentWeapon();
        if (!IsOut(current))
        {
            return true;
        }
        rule = RuleOf(current.m_shared);
        if (__instance == Player.m_localPlayer)
        {
            __instance.Message(MessageHud.MessageType.TopLeft, Loc.T(rule is not null && !string.IsNullOrEmpty(rule.FlyingKey) ? rule.FlyingKey : "throw_still_flying"), 0, null, false);
        }
        __result = false;
        return false;
    }

    /// <summary>A weapon's throws in flight: how many are out, and whose they are.</summary>
    private sealed class Flight
    {
        internal int Count;
        internal Character Owner;
    }

    /// <summary>The two spears of one shot: the line they were thrown along, the point where they
    /// meet, and the rule of the first spear, whose Crossed hook fires.</summary>
    private sealed class Pair
    {
        internal Vector3 Origin;
        internal Vector3 Aim;
        internal bool Set;
        internal Vector3 Meet;
        internal int Arrived;
        internal bool Fired;
        internal ThrowRule Lead;
    }

    /// <summary>Hits in the order the blade would meet them.</summary>
    private sealed class Nearer : IComparer<RaycastHit>
    {
        internal static readonly Nearer First = new();
        public int Compare(RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance);
    }
}
