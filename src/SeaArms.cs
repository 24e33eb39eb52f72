using System;
using CysaRa.Api;
using UnityEngine;
using UnityEngine.Rendering;

namespace CysaRa.Content;

/// <summary>One hull's sea arms. The plates and the casing toughen the hull, the engines
/// lengthen the sail, the hold feeds a ballista that fires at sea creatures and hostile
/// raiders, and a ram hurts whatever lies ahead of the prow.</summary>
internal sealed class SeaArms : MonoBehaviour
{
    private static readonly int ColourId = Shader.PropertyToID("_Color");
    private Ship _ship;
    private ZNetView _view;
    private Rigidbody _body;
    private WearNTear _wear;
    private Container _hold;
    private float _baseHealth = -1f, _shot, _ram, _look, _claim;
    private int _shownBits = -1;
    private bool _wasOwner;
    private MaterialPropertyBlock _block;
    private Collider[] _decks;

    private void Awake()
    {
        _ship = GetComponent<Ship>();
        _view = GetComponent<ZNetView>();
        _body = GetComponent<Rigidbody>();
        _wear = GetComponent<WearNTear>();
        _hold = GetComponentInChildren<Container>(true);
        // The prefab's health is kept once so plating multiplies from it rather than from an
        // already raised value.
        if (_wear != null) _baseHealth = _wear.m_health;
    }

    /// <summary>Whether any player is steering this hull, owner or not.</summary>
    internal static bool Steered(Ship ship)
    {
        foreach (Player p in Player.GetAllPlayers())
            if (p != null && p.GetControlledShip() == ship) return true;
        return false;
    }

    private int Bits
    {
        get
        {
            if (_view == null || !_view.IsValid()) return 0;
            // A bought hull answers to the shipyard switch, a plain hull to the kit's
            if (!(Built ? Shipyard.On : ShipKit.On)) return 0;
            // The kit pieces are stored as bits on the hull's shared record, so every client reads
            // the same arms.
            return _view.GetZDO().GetInt("MP_lsu", 0);
        }
    }

    /// <summary>Whether this hull was bought at the shipyard.</summary>
    private bool Built => _view != null && _view.IsValid() && ShipyardShip.Built(_view.GetZDO());

    /// <summary>GetSailForce lengthened while this hull's engines are mounted.</summary>
    internal static float SailFactor(Ship ship)
    {
        if (!LivingWater.On || ship == null) return 1f;
        SeaArms arms = ship.GetComponent<SeaArms>();
        if (arms == null || arms.Built) return 1f;       // a bought hull carries its own sails
        // Engines raise the sail force by 12 percent, so 100 becomes 112.
        return ShipKit.Has(arms.Bits, 9) ? 1.12f : 1f;
    }

    /// <summary>How much of a hit this hull takes: less with plates, less still with a
    /// casing, and much less of an impact with a ram mounted. 1 on a hull without sea
    /// arms.</summary>
    internal static float DamageFactor(WearNTear wear, HitData hit)
    {
        SeaArms arms = wear.GetComponent<SeaArms>();
        if (arms == null) return 1f;
        float f = 1f;
        if (!arms.Built)
        {
            int bits = arms.Bits;
            // Casing outranks plates: with both mounted the hull takes 0.65 of a hit, not 0.8.
            if (ShipKit.Has(bits, 8)) f = 0.65f;
            else if (ShipKit.Has(bits, 7)) f = 0.8f;
        }
        // A mounted ram takes most of an impact
        if (arms.HasRam && hit.m_hitType == HitData.HitType.Impact) f *= 0.3f;
        return f;
    }

    /// <summary>The kit's ballista or the hull's own ballista mounts, with the mounts on
    /// both sides added.</summary>
    private int Ballistas
    {
        get
        {
            int n = ShipKit.Has(Bits, 11) ? 1 : 0;
            if (_ship != null)
                n = Mathf.Max(n, ShipyardShip.Mounts(_ship, 2, 0))
                    + ShipyardShip.Mounts(_ship, 2, 1)
                    + ShipyardShip.Mounts(_ship, 2, -1);
            return n;
        }
    }

    /// <summary>A kit ram or the hull's own ram mount.</summary>
    private bool HasRam => ShipKit.Has(Bits, 12) || (_ship != null
        && ShipyardShip.Mounts(_ship, 1, 0) > 0);

    private void Update()
    {
        if (!LivingWater.On || _view == null || !_view.IsValid()) return;
        // The look and health are refreshed at most once a second.
        if (Time.time < _look) return;
        _look = Time.time + 1f;
        Refresh();
    }

    /// <summary>Tougher hull while plated or cased, and the hull and the sails tinted to
    /// match.</summary>
    private void Refresh()
    {
        int bits = Bits;
        {
            bool built = Built;
            if (_wear != null && _baseHealth > 0f && !built)
            {
                float hm = ShipKit.Has(bits, 8) ? 2f
                         : ShipKit.Has(bits, 7) ? 1.5f : 1f;
                // Set from the base each time, so removing plates brings health back down: a base
                // of 400 becomes 800 cased, 600 plated.
                _wear.m_health = _baseHealth * hm;
            }
            // A bought hull keeps its health and looks; an unchanged set of bits skips the
            // repaint.
            if (bits == _shownBits | built) return;     // a bought hull keeps its own look
        }
        _shownBits = bits;
        Color tint = ShipKit.Has(bits, 8) ? new Color(0.78f, 0.62f, 0.7f)
            : ShipKit.Has(bits, 7) ? new Color(0.72f, 0.72f, 0.74f) : Color.white;
        _block ??= new MaterialPropertyBlock();
        foreach (Renderer r in GetComponentsInChildren<Renderer>())
        {
            if (r == null || r is ParticleSystemRenderer || r.sharedMaterial == null
                || !r.sharedMaterial.HasProperty(ColourId)) continue;
            // Sails are skipped here and tinted only when engines are mounted below.
            if (r.name.IndexOf("sail", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            if (!r.transform.IsChildOf(transform)) continue;
            if (r.name.IndexOf("hull", StringComparison.OrdinalIgnoreCase) < 0) continue;
            r.GetPropertyBlock(_block);
            // The tint multiplies the material's own colour, so white leaves it unchanged.
            _block.SetColor(ColourId, r.sharedMaterial.GetColor(ColourId) * tint);
            r.SetPropertyBlock(_block);
        }
        if (ShipKit.Has(bits, 9))
            foreach (Renderer r in ShipKit.SailRenderers(_ship))
            {
                if (r == null) continue;
                r.GetPropertyBlock(_block);
                _block.SetColor(ColourId, new Color(0.35f, 0.32f, 0.3f));
                r.SetPropertyBlock(_block);
            }
    }

    /// <summary>Fires and rams while the local player steers this hull. A steering player
    /// who does not own the hull claims it first.</summary>
    private void FixedUpdate()
    {
        if (!LivingWater.On || _view == null || !_view.IsValid() || _ship == null) return;
        Player me = Player.m_localPlayer;
        if (me == null || me.GetControlledShip() != _ship) return;
        if (!_view.IsOwner())
        {
            // Claim the hull a while after losing it, and never while its hold is open
            // somewhere
            if (_wasOwner) { _wasOwner = false; _claim = Time.time + 3f; }
            // Only a hull with a ballista or a ram is claimed, and not while its hold is open on
            // any client, so its contents are not taken from under another player.
            if (Time.time >= _claim && (Ballistas > 0 || HasRam)
                && (_hold == null || !SharedChests.InUseAnywhere(_hold)))
            {
                _claim = Time.time + 2f;
                _view.ClaimOwnership();
            }
            return;
        }
        _wasOwner = true;
        if (Time.time >= _shot && Ballistas > 0)
        {
            // Three seconds between shots split across mounts: three ballistas fire once a second.
            _shot = Time.time + 3f / Mathf.Max(1, Ballistas);
            Shoot(me);
        }
        if (Time.time >= _ram && HasRam) Ram(me);
    }

    /// <summary>The nearest living water thing or hostile raider near this ship, with a
    /// point to aim at: a creature's middle, a raider's masthead.</summary>
    private Transform Nearest(out Vector3 aimAt)
    {
        aimAt = Vector3.zero;
        Vector3 me = transform.position;
        // Only targets within 50 units are chosen.
        float best = 50f;
        Transform bestT = null;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
            if (c.m_faction != Character.Faction.SeaMonsters && !LivingWater.Is(c, "MP_Kraken")) continue;
            float d = Vector3.Distance(c.transform.position, me);
            if (d >= best) continue;
            best = d;
            bestT = c.transform;
            aimAt = c.GetCenterPoint();
        }
        foreach (SeaRaiderShip s in SeaRaider.All)
        {
            // Only raider ships of kind 2 are aimed at.
            if (s == null || s.Kind != 2) continue;
            float d = Vector3.Distance(s.transform.position, me);
            if (d >= best) continue;
            best = d;
            bestT = s.transform;
            aimAt = s.transform.position + Vector3.up * 1.5f;
        }
        return bestT;
    }

    private void Shoot(Player me)
    {
        Transform target = Nearest(out Vector3 at);
        if (target == null || _hold == null || _hold.GetInventory() == null) return;
        // Bolts, else arrows, out of the hold, fired as the steering player's own shot
        Inventory inv = _hold.IsInUse() ? null : _hold.GetInventory();
        ItemDrop.ItemData ammo = inv?.GetAmmoItem("$ammo_bolts") ?? inv?.GetAmmoItem("$ammo_arrows");
        if (ammo == null) return;
        Vector3 from = transform.position + transform.forward * 6f + Vector3.up * 2.4f;
        Vector3 aim = at - from;
        // Aim is raised 3 percent of the distance to allow for drop: 0.9 up at 30 units.
        aim += Vector3.up * (aim.magnitude * 0.03f);
        ItemDrop.ItemData one = ammo.Clone();
        one.m_stack = 1;
        if (!ShipCombat.Fire(me, from, aim, one, 40f)) return;
        // Ammo is removed only after the shot actually fires.
        inv.RemoveItem(ammo, 1);
        LivingWater.Sound("sfx_arbalest_fire", from, 0.8f);
    }

    /// <summary>Tamed creatures, companions and guarded characters are spared.</summary>
    internal static bool Spared(Character creature)
        => creature.IsTamed() || CompanionFight.IsCompanion(creature) || NpcGuard.IsGuarded(creature);

    /// <summary>A creature on this hull's own deck: standing on the hull, or inside one of
    /// its trigger colliders (the float collider aside).</summary>
    private bool Aboard(Character creature)
    {
        if (creature.GetStandingOnShip() == _ship) return true;
        // A creature in no ship volume cannot be in a deck trigger, so the collider search is
        // skipped.
        if (creature.InNumShipVolumes <= 0) return false;
        if (_decks == null)
        {
            var found = new System.Collections.Generic.List<Collider>();
            foreach (Collider c in GetComponentsInChildren<Collider>(true))
            {
                if (c == null || !c.isTrigger || c == _ship?.m_floatCollider) continue;
                if (c is not BoxCollider && c is not SphereCollider && c is not CapsuleCollider
                    && c is not MeshCollider { convex: true }) continue;
                found.Add(c);
            }
            // The deck colliders are gathered once and kept for the hull's life.
            _decks = found.ToArray();
        }
        Vector3 at = creature.transform.position;
        foreach (Collider c in _decks)
            if (c != null && c.enabled && c.gameObject.activeInHierarchy
                && (c.ClosestPoint(at) - at).sqrMagnitude < 0.01f) return true;
        return false;
    }

    private static int _ramMask;

    private static readonly Collider[] RamHits = new Collider[64];

    private void Ram(Player me)
    {
        if (_body == null) return;
        Vector3 v = _body.linearVelocity;
        float speed = new Vector3(v.x, 0f, v.z).magnitude;
        // The ram works only at 4 or more sideways speed while moving mostly forward.
        if (speed < 4f || Vector3.Dot(v.normalized, transform.forward) < 0.6f) return;
        Vector3 face = transform.position + transform.forward * 9f;
        if (_ramMask == 0) _ramMask = LayerMask.GetMask("character", "character_net",
            "character_ghost", "character_noenv", "hitbox", "vehicle");
        int n = Physics.OverlapSphereNonAlloc(face, 3.5f, RamHits, _ramMask);
        for (int i = 0; i < n; i++)
        {
            Collider c = RamHits[i];
            // The ship's own colliders are ignored.
            if (c == null || c.transform.IsChildOf(transform)) continue;
            Character victim = c.GetComponentInParent<Character>();
            if (victim != null && (Spared(victim) || Aboard(victim))) continue;
            Ship hit = c.GetComponentInParent<Ship>();
            // Damage scales with speed: 30 percent at 4, full from 8.2; at 7 it is 300 × 0.8 =
            // 240, and a ram mount makes it 1.5 times that.
            float push = 300f * Mathf.Clamp01((speed - 4f) / 6f + 0.3f)
                              * (ShipArms.On && ShipyardShip.Mounts(_ship, 7, 0) > 0 ? 1.5f : 1f);
            // Players and the dead are not hurt; the first creature or hostile ship struck ends
            // the sweep and starts the three-second wait.
            if (victim != null && !victim.IsPlayer() && !victim.IsDead())
            {
                var hit2 = new HitData();
                hit2.m_damage.m_blunt = push;
                hit2.m_point = face;
                hit2.m_dir = transform.forward;
                hit2.m_pushForce = 40f;
                hit2.SetAttacker(me);
                victim.Damage(hit2);
                _ram = Time.time + 3f;
                LivingWater.Sound("sfx_ship_waterimpact", face, 1f);
                return;
            }
            if (hit != null && hit != _ship && SeaRaider.IsHostile(hit))
            {
                WearNTear wear = hit.GetComponent<WearNTear>();
                if (wear != null)
                {
                    var hit2 = new HitData();
                    hit2.m_damage.m_blunt = push;
                    hit2.m_point = face;
                    hit2.m_dir = transform.forward;
                    wear.Damage(hit2);
                }
                _ram = Time.time + 3f;
                LivingWater.Sound("sfx_ship_waterimpact", face, 1f);
                return;
            }
        }
    }
}
