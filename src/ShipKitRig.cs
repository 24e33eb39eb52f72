/*
 * Keeps a ship's upgrades showing and working from the values stored on its network object. Setup
 * registers the ship-kit calls on the view and hooks the wreck event. On a longship it also
 * snapshots the hull's mass, finds the hidden fittings, and builds a kinematic child that holds a
 * post, a brazier and arms. Update runs Refresh every half second, and Refresh reapplies the
 * fittings, mast, sails, fire, arms and hold size only when the stored data or a setting has
 * changed. Update also handles the boost key for the ship the local player controls. FixedUpdate,
 * on the view's owner only, pushes the hull and burns charges while boost is set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>Longship upgrades keep going after a reload: they live on the vessel's own save data.</summary>
internal sealed class ShipKitRig : MonoBehaviour
{
    /// <summary>
    /// Set by Setup, which must run first; Update, Refresh and FixedUpdate all read Ship and View,
    /// and nothing else assigns them.
    /// </summary>
    internal Ship Ship;
    internal ZNetView View;
    internal Container Hold;
    /// <summary>
    /// True only when the prefab name is exactly "VikingShip"; fittings, hold growth and arms are
    /// skipped for every other ship.
    /// </summary>
    internal bool Longship;
    private Rigidbody _body;
    private WearNTear _wear;
    /// <summary>
    /// Mass snapshot taken once by Measure; _measured keeps KeepMass from writing these back when
    /// no rigidbody was there to read.
    /// </summary>
    private Vector3 _centre;
    private Vector3 _tensor;
    private Quaternion _tensorTurn;
    private bool _measured;
    private Transform _customize;
    private GameObject _lamp;
    /// <summary>
    /// Filled once by FindParts from the hidden children under Customize, then only switched on and
    /// off by Refresh.
    /// </summary>
    private readonly List<GameObject> _tent = new List<GameObject>();
    private readonly List<GameObject> _shields = new List<GameObject>();
    private readonly List<GameObject> _barrels = new List<GameObject>();
    private readonly List<GameObject> _crates = new List<GameObject>();
    private readonly List<Light> _lampLights = new List<Light>();
    private readonly List<ParticleSystem> _lampFlares = new List<ParticleSystem>();
    /// <summary>
    /// Root built by BuildKit under the ship; the post, brazier and arms all hang off it.
    /// </summary>
    private GameObject _kit;
    private GameObject _post;
    private GameObject _brazier;
    private GameObject _fire;
    private GameObject _arms;
    /// <summary>
    /// Set on the first successful SeatBrazier, so the brazier is moved down to the floor only
    /// once.
    /// </summary>
    private bool _brazierSeated;
    private bool _shownSea;
    /// <summary>
    /// Starts at -1 so the first Refresh always calls DressArms; it stays -1 while the ship has no
    /// ShipyardShip, so arms are retried on later refreshes.
    /// </summary>
    private int _shownArms = -1;
    private readonly List<Renderer> _mastRenderers = new List<Renderer>();
    private readonly List<Collider> _mastColliders = new List<Collider>();
    private List<Renderer> _sails = new List<Renderer>();
    private MaterialPropertyBlock _block;
    private bool _shownOn;
    private bool _shownYard;
    private bool _shownBoost;
    private float _nextLook;
    /// <summary>
    /// Extra hold rows already applied; Setup starts it at the current ExtraRows so rows present at
    /// spawn are not added twice.
    /// </summary>
    private int _appliedStore;
    private bool _mastDown;
    /// <summary>
    /// Seconds of boost left from the current charge, kept locally and copied to "MP_boost_left" at
    /// most every two seconds.
    /// </summary>
    private float _burnLeft;
    private float _nextWrite;
    /// <summary>
    /// Cleared whenever boost is off, so the next boost stretch reloads the saved remainder,
    /// including after the owner changes.
    /// </summary>
    private bool _burnRead;
    private bool _wasBoosting;
    /// <summary>
    /// Cached water volume handed by ref to Floating.GetWaterLevel.
    /// </summary>
    private WaterVolume _water;
    /// <summary>
    /// Static, so the missing-fittings warning is logged once per session across all ships.
    /// </summary>
    private static bool _toldMissing;
    /// <summary>
    /// These starting values can never match a real state: alpha is always between 0.1 and 1, and
    /// the parts string always contains "w". So the first Refresh always runs in full and calls
    /// IgnoreOwnHull.
    /// </summary>
    private uint _seen = uint.MaxValue;
    private float _shownAlpha = -1f;
    private string _shownParts = "";
    private string _prefab;
    // The arms bits (7, 8, 11, 12), and just the weapon and beam bits (11, 12).
    private const int ArmsBits = (1 << 7) | (1 << 8) | (1 << 11) | (1 << 12);
    private const int KitWeapons = (1 << 11) | (1 << 12);

    internal bool MastIsDown => _mastDown;

    /// <summary>
    /// Upgrade bitmask from the "MP_lsu" key, or 0 while the view is missing or invalid; Installed
    /// tests one part number in it.
    /// </summary>
    internal int Bits
    {
        get
        {
            if (View == null || !View.IsValid())
            {
                return 0;
            }
            return View.GetZDO().GetInt("MP_lsu", 0);
        }
    }

    internal bool Installed(int part) => ShipKit.Has(Bits, part);

    private bool _shownShieldPaint;

    /// <summary>
    /// Order matters. TellFirst needs _prefab and Hold. Measure runs before Refresh can toggle any
    /// mast collider, so the snapshot is the untouched hull. FindParts and BuildKit run only for
    /// longships.
    /// </summary>
    internal void Setup(Ship ship)
    {
        Ship = ship;
        View = GetComponent<ZNetView>();
        _body = GetComponent<Rigidbody>();
        _wear = GetComponent<WearNTear>();
        Hold = GetComponentInChildren<Container>(true);
        _prefab = Utils.GetPrefabName(gameObject);
        Longship = _prefab == "VikingShip";
        TellFirst();
        // Both handlers pass this rig to ShipKit along with the sender and package.
        View.Register<ZPackage>("MP_ShipKit", (sender, pkg) => ShipKit.OnRpc(this, sender, pkg));
        View.Register<ZPackage>("MP_ShipKitNo", (sender, pkg) => ShipKit.OnRefused(this, sender, pkg));
        if (_wear != null)
        {
            // A wrecked or dismantled ship logs its position and refunds its upgrades through
            // OnWrecked.
            _wear.m_onDestroyed += OnWrecked;
        }
        // Other ships keep the calls, logging, wreck refund and boost, but get no fittings.
        if (!Longship)
        {
            return;
        }
        Measure();
        _appliedStore = ShipKit.ExtraRows(gameObject);
        FindParts();
        BuildKit();
    }

    // The hull's mass properties as first set up, put back when the mast's colliders are switched.
    private void Measure()
    {
        if (_body == null)
        {
            return;
        }
        // Read before any collider changes. KeepMass writes these back after the mast colliders
        // are toggled, so the hull's balance does not follow the mast.
        _centre = _body.centerOfMass;
        _tensor = _body.inertiaTensor;
        _tensorTurn = _body.inertiaTensorRotation;
        _measured = true;
    }
    private void KeepMass()
    {
        if (!_measured || _body == null)
        {
            return;
        }
        _body.centerOfMass = _centre;
        _body.inertiaTensorRotation = _tensorTurn;
        _body.inertiaTensor = _tensor;
    }

    /// <summary>
    /// Depth-first search that checks the root itself first and returns the first match in that
    /// order, or null for a null root.
    /// </summary>
    private static Transform Find(Transform root, string name)
    {
        if (root == null)
        {
            return null;
        }
        if (root.name == name)
        {
            return root;
        }
        for (int i = 0; i < root.childCount; i++)
        {
            Transform hit = Find(root.GetChild(i), name);
            if (hit != null)
            {
                return hit;
            }
        }
        return null;
    }

    // Everything we hang off the longship already exists inside it under a fixed name, hidden.
    private void FindParts()
    {
        _customize = Find(transform, "Customize");
        if (_customize != null)
        {
            // Only direct children of Customize and of its "storage" child are sorted. Under
            // storage, names starting with "Shield" (case-sensitive) are shields, names starting
            // with "barrel" in any case are barrels, and everything else is a crate.
            foreach (Transform part in _customize)
            {
                if (part.name.StartsWith("ShipTen", StringComparison.Ordinal))
                {
                    _tent.Add(part.gameObject);
                }
                else if (part.name.StartsWith("TraderLamp", StringComparison.Ordinal))
                {
                    _lamp = part.gameObject;
                }
                else if (part.name == "storage")
                {
                    foreach (Transform crate in part)
                    {
                        if (crate.name.StartsWith("Shield", StringComparison.Ordinal))
                        {
                            _shields.Add(crate.gameObject);
                        }
                        else if (crate.name.StartsWith("barrel", StringComparison.OrdinalIgnoreCase))
                        {
                            _barrels.Add(crate.gameObject);
                        }
                        else
                        {
                            _crates.Add(crate.gameObject);
                        }
                    }
                }
            }
            if (_lamp != null)
            {
                // Inactive children are included, so the lights and flames can be switched even
                // while the lantern is hidden.
                _lampLights.AddRange(_lamp.GetComponentsInChildren<Light>(true));
                _lampFlares.AddRange(_lamp.GetComponentsInChildren<ParticleSystem>(true));
            }
            // A kinematic rigidbody, added when missing, so the fittings add no weight to the hull.
            Rigidbody body = _customize.gameObject.GetComponent<Rigidbody>()
                             ?? _customize.gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
        }
        // The warning needs Customize, the lantern and at least one tent part; an empty shield
        // list alone does not trigger it.
        if (_customize == null || _lamp == null || _tent.Count == 0)
        {
            if (!_toldMissing)
            {
                _toldMissing = true;
                Plugin.Log.LogWarning("Longship upgrades could not find all of the longship's own hidden fittings (tent "
                                      + _tent.Count + ", lantern " + (_lamp != null) + ", shields " + _shields.Count
                                      + "). A game update may have moved them. The upgrades still work, some just will not show.");
            }
        }

        // The mast and its ropes are hidden while the cover is down.
        if (Ship.m_mastObject != null)
        {
            // Renderers include inactive ones; trigger colliders are left out, so only solid mast
            // colliders are turned off with the cover.
            foreach (Renderer render in Ship.m_mastObject.GetComponentsInChildren<Renderer>(true))
            {
                _mastRenderers.Add(render);
            }
            foreach (Collider hit in Ship.m_mastObject.GetComponentsInChildren<Collider>(true))
            {
                if (!hit.isTrigger)
                {
                    _mastColliders.Add(hit);
                }
            }
        }
        // The ropes are found anywhere under the ship by name, and their renderers are hidden
        // along with the mast.
        Transform ropes = Find(transform, "ropes");
        if (ropes != null)
        {
            _mastRenderers.AddRange(ropes.GetComponentsInChildren<Renderer>(true));
        }
        _sails = ShipKit.SailRenderers(Ship);
    }

    // The kit is a kinematic child of the ship, so it moves with the hull without adding weight.
    private void BuildKit()
    {
        _kit = new GameObject("MP_ShipKit");
        _kit.transform.SetParent(transform, false);
        Rigidbody body = _kit.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;

        // Local fallback position for when the ship has no mast object.
        Vector3 postHere = new Vector3(0f, 1.5f, 0.55f);
        if (Ship.m_mastObject != null)
        {
            // The mast position is taken into the ship's local space; the post keeps a height of
            // 1.5 and sits 0.25 forward in z. A mast at local (0, y, 0.3) gives the same (0, 1.5,
            // 0.55) as the fallback.
            Vector3 mast = transform.InverseTransformPoint(Ship.m_mastObject.transform.position);
            postHere = new Vector3(mast.x, 1.5f, mast.z + 0.25f);
        }
        _post = new GameObject("MP_ShipKitPost");
        _post.layer = LayerMask.NameToLayer("piece_nonsolid");
        _post.transform.SetParent(_kit.transform, false);
        _post.transform.localPosition = postHere;
        // Box of 1.1 by 2.8 by 1.1, centred 0.25 behind the post's origin; the ShipKitPost on it
        // gets this rig.
        BoxCollider hit = _post.AddComponent<BoxCollider>();
        hit.size = new Vector3(1.1f, 2.8f, 1.1f);
        hit.center = new Vector3(0f, 0.15f, -0.25f);
        _post.AddComponent<ShipKitPost>().Rig = this;
        // A carved upright behind the mast marks the post.
        ShipyardFrame.Tint(ShipyardFrame.Lay("log", _post.transform,
            new Vector3(0f, -1.15f, -0.25f), new Vector3(0f, -0.7f, -0.25f), Vector3.forward, 0.42f, 0.42f), ShipyardFrame.Carved);
        // Raised by 0.55 inside BuildBrazier, so the brazier starts at local height 1.5;
        // SeatBrazier later swaps that height for the floor height.
        _brazier = BuildBrazier(new Vector3(0f, 0.95f, 1.9f));
        _post.SetActive(ShipKit.On);
    }

    private GameObject BuildBrazier(Vector3 deck)
    {
        // With no scene or no brazier prefab this returns null, and Refresh then skips the brazier
        // and its fire.
        GameObject piece = ZNetScene.instance != null
            ? ZNetScene.instance.GetPrefab("piece_brazierfloor01")
            : null;
        if (piece == null)
        {
            return null;
        }
        GameObject holder = new GameObject("MP_ShipBrazier");
        holder.transform.SetParent(_kit.transform, false);
        holder.transform.localPosition = deck + Vector3.up * 0.55f;
        holder.transform.localScale = Vector3.one * 0.55f;
        VehicleLooks.CopyLooks(piece, holder.transform, 99f, null);
        // Copies the prefab's "_enabled_high" child as the fire. Every child except the light,
        // flames, fire sound and warmth is removed. The strays are collected first so the
        // transform is not changed while it is being enumerated.
        Transform lit = piece.transform.Find("_enabled_high");
        if (lit != null)
        {
            _fire = Instantiate(lit.gameObject, holder.transform, false);
            _fire.SetActive(false);
            var strays = new List<GameObject>();
            foreach (Transform part in _fire.transform)
            {
                string name = part.name;
                if (name != "Point light" && name != "fx_Brazier_flames" && name != "sfx_fire_loop" && name != "FireWarmth")
                {
                    strays.Add(part.gameObject);
                }
            }
            foreach (GameObject stray in strays)
            {
                DestroyImmediate(stray);
            }
        }
        // Hidden until Refresh finds bit 6 set.
        holder.SetActive(false);
        return holder;
    }
    // Our own fittings do not collide with the hull they sit on.
    private void IgnoreOwnHull()
    {
        // Pairs every enabled, solid fitting collider with every enabled, solid hull collider
        // outside Customize and the kit. Without the include-inactive flag,
        // GetComponentsInChildren returns only colliders on active objects. Unity drops ignore
        // pairs when a collider is deactivated, so Refresh calls this again whenever the set of
        // shown parts changes.
        if (_body == null)
        {
            return;
        }
        var mine = new List<Collider>();
        foreach (Collider hull in GetComponentsInChildren<Collider>())
        {
            if (hull != null && hull.enabled && !hull.isTrigger && !Mine(hull.transform))
            {
                mine.Add(hull);
            }
        }
        var ours = new List<Collider>();
        if (_customize != null && _customize.gameObject.activeInHierarchy)
        {
            ours.AddRange(_customize.GetComponentsInChildren<Collider>());
        }
        if (_kit != null && _kit.activeInHierarchy)
        {
            ours.AddRange(_kit.GetComponentsInChildren<Collider>());
        }
        foreach (Collider part in ours)
        {
            if (part == null || part.isTrigger || !part.enabled)
            {
                continue;
            }
            foreach (Collider off in mine)
            {
                Physics.IgnoreCollision(part, off, true);
            }
        }
    }

    /// <summary>
    /// Walks up the parents, stopping at the ship root; true when the collider sits under Customize
    /// or the kit.
    /// </summary>
    private bool Mine(Transform t)
    {
        for (; t != null && t != transform; t = t.parent)
        {
            if (t == _customize || (_kit != null && t == _kit.transform))
            {
                return true;
            }
        }
        return false;
    }

    // One line the first time each kind of ship is seen this session.
    private static readonly HashSet<string> SeenPrefabs = new HashSet<string>();
    private void TellFirst()
    {
        // HashSet.Add returns false for a prefab already seen, so each prefab is logged once per
        // session.
        if (_prefab == null || !SeenPrefabs.Add(_prefab))
        {
            return;
        }
        int showing = 0;
        int total = 0;
        // The total counts inactive renderers too; only enabled renderers on active objects count
        // as showing.
        foreach (Renderer render in GetComponentsInChildren<Renderer>(true))
        {
            total++;
            if (render.enabled && render.gameObject.activeInHierarchy)
            {
                showing++;
            }
        }
        Vector3 at = transform.position;
        Plugin.Log.LogInfo("Ships: first " + _prefab + " this session at "
                           + at.x.ToString("0", CultureInfo.InvariantCulture) + " "
                           + at.y.ToString("0", CultureInfo.InvariantCulture) + " "
                           + at.z.ToString("0", CultureInfo.InvariantCulture) + ", "
                           + showing + " of " + total + " parts showing, hold "
                           + (Hold != null ? Hold.m_width + " by " + Hold.m_height : "none") + ".");
    }

    // Logs where a ship was destroyed, then refunds its upgrades.
    private void OnWrecked()
    {
        Vector3 at = transform.position;
        Plugin.Log.LogInfo("Ships: a " + (_prefab ?? "ship") + " was wrecked or taken apart at "
                           + at.x.ToString("0", CultureInfo.InvariantCulture) + " "
                           + at.y.ToString("0", CultureInfo.InvariantCulture) + " "
                           + at.z.ToString("0", CultureInfo.InvariantCulture) + ".");
        ShipKit.Refund(this);
    }

    private void Update()
    {
        if (View == null || !View.IsValid())
        {
            return;
        }
        // Refresh runs at most twice a second. After an exception it waits 30 seconds, so a
        // repeating failure is not logged on every check.
        if (Time.time >= _nextLook)
        {
            _nextLook = Time.time + 0.5f;
            try
            {
                Refresh();
            }
            catch (Exception e)
            {
                _nextLook = Time.time + 30f;
                Plugin.Log.LogWarning("Longship upgrades could not update a ship's look: " + e.Message);
            }
        }

        // The boost message and key are handled only on the client whose player steers this ship;
        // any other client resets _wasBoosting.
        Player local = Player.m_localPlayer;
        if (local == null || local.GetControlledShip() != Ship)
        {
            _wasBoosting = false;
            return;
        }
        bool now = View.GetZDO().GetBool("MP_boost", false);
        // Boost that turned itself off with no cores left aboard, for example when FixedUpdate
        // cleared "MP_boost" because TakeCore failed, tells the player why.
        if (_wasBoosting && !now && ShipKit.CoresAboard(this) <= 0)
        {
            local.Message(MessageHud.MessageType.Center, Loc.T("shipkit_boost_empty"));
        }
        _wasBoosting = now;

        // The toggle needs the boost feature on, a key configured, no busy UI, and the key pressed
        // this frame.
        if (!ShipKit.BoostOn || ShipKit.BoostKeyEntry == null || Ui.Busy() || !Shortcuts.Down(ShipKit.BoostKeyEntry.Value))
        {
            return;
        }
        ShipKit.ToggleBoost(this, local);
    }

    private void Refresh()
    {
        ZDO zdo = View.GetZDO();
        bool on = ShipKit.On;
        bool yard = Shipyard.On;
        bool waterLook = LivingWater.On;
        bool boost = ShipKit.BoostOn && zdo.GetBool("MP_boost", false);
        bool shieldPaint = ShipKit.ShieldPaintOn;
        float alpha = SailAlpha();
        // Nothing is redone unless the ZDO revision, a setting, the boost state or the sail alpha
        // changed.
        if (zdo.DataRevision == _seen && on == _shownOn && yard == _shownYard && boost == _shownBoost
            && waterLook == _shownSea && shieldPaint == _shownShieldPaint && Mathf.Approximately(alpha, _shownAlpha))
        {
            return;
        }
        // The shown state is recorded before the longship check, so other ships also stop at the
        // change test next time.
        _seen = zdo.DataRevision;
        _shownShieldPaint = shieldPaint;
        _shownSea = waterLook;
        _shownOn = on;
        _shownYard = yard;
        _shownBoost = boost;
        _shownAlpha = alpha;
        if (!Longship)
        {
            return;
        }
        GrowHold(zdo);

        // With the fittings setting off, bits and store read as 0, but anything the ship was built
        // with at the yard still counts through extras.
        int bits = on ? zdo.GetInt("MP_lsu", 0) : 0;
        int flags = zdo.GetInt("MP_lsu_flags", 0);
        // Store level 1 shows the barrels and level 2 shows the barrels and crates.
        int store = on ? Mathf.Clamp(zdo.GetInt("MP_lsu_store", 0), 0, 2) : 0;
        // What the ship was built with counts too, even with the fittings off.
        ShipyardLooks.Extras extras = ShipyardLooks.ExtrasFor(Ship);
        store = Mathf.Max(store, extras.Store);
        // Flag 1 puts the cover on (only with bit 0), flag 2 unlights the lantern, and flag 4
        // hides the tent. Flags 6 on a ship with the lantern and tent give a dark lantern and no
        // tent.
        bool cap = ShipKit.Has(bits, 0) && (flags & 1) != 0;
        bool tent = (ShipKit.Has(bits, 3) || extras.Tent) && (flags & 4) == 0;
        bool lamp = ShipKit.Has(bits, 1);
        bool lit = lamp && (flags & 2) == 0;
        bool shields = ShipKit.Has(bits, 4) || extras.Shields;

        if (_customize != null)
        {
            // Customize is shown only when something under it is shown.
            _customize.gameObject.SetActive(shields || tent || lamp || store > 0);
            foreach (GameObject shape in _tent)
            {
                shape.SetActive(tent);
            }
            if (_lamp != null)
            {
                // The lantern is hidden while the cover is on.
                _lamp.SetActive(lamp && !cap);
            }
            foreach (Light light in _lampLights)
            {
                light.enabled = lit;
            }
            foreach (ParticleSystem flame in _lampFlares)
            {
                // Particle systems whose names start with "insects" stay off; the other flames
                // follow the lantern being lit.
                flame.gameObject.SetActive(lit && !flame.name.StartsWith("insects", StringComparison.Ordinal));
            }
            foreach (GameObject shield in _shields)
            {
                shield.SetActive(shields);
            }
            ShipyardLooks.PaintShields(_shields, extras.Shields, ShipKit.ShieldColours(zdo));
            foreach (GameObject barrel in _barrels)
            {
                barrel.SetActive(store >= 1);
            }
            foreach (GameObject crate in _crates)
            {
                crate.SetActive(store >= 2);
            }
        }

        // Mast parts are touched only when the cover state changes, and the mass snapshot is
        // restored right after the colliders switch.
        if (cap != _mastDown)
        {
            _mastDown = cap;
            foreach (Renderer render in _mastRenderers)
            {
                if (render != null)
                {
                    render.enabled = !cap;
                }
            }
            foreach (Collider hit in _mastColliders)
            {
                if (hit != null)
                {
                    hit.enabled = !cap;
                }
            }
            KeepMass();
        }

        bool styled = ShipKit.Has(bits, 2);
        DressSails(styled, zdo, alpha);

        if (_brazier != null)
        {
            bool there = ShipKit.Has(bits, 6);
            if (there && !_brazierSeated)
            {
                SeatBrazier();
            }
            _brazier.SetActive(there);
            if (_fire != null)
            {
                // The fire burns when the brazier holds fuel, or while boosting.
                _fire.SetActive(there && (zdo.GetInt("MP_lsu_fuel", 0) > 0 || boost));
            }
        }
        if (_post != null)
        {
            _post.SetActive(on);
        }

        // Arms show only with the water look on; a yard-built ship shows only the weapons it was not built with.
        int arms = waterLook ? bits & (ShipyardShip.Built(zdo) ? KitWeapons & ~ShipyardShip.FitBits(zdo) : ArmsBits) : 0;
        if (arms != _shownArms)
        {
            DressArms(arms);
        }

        // Signature of every collider-bearing choice. Shields, tent, store 1, fittings on and
        // lantern with arms 0 give "atbpslw0"; any change re-runs IgnoreOwnHull.
        string parts = (shields || tent || lamp || store > 0 ? "a" : "") + (tent ? "t" : "") + (store >= 1 ? "b" : "") + (store >= 2 ? "c" : "")
                       + (on ? "p" : "") + (cap ? "m" : "") + (shields ? "s" : "") + (lamp ? "l" : "")
                       + (ShipKit.Has(bits, 6) ? "f" : "") + "w" + arms.ToString(CultureInfo.InvariantCulture);
        if (parts != _shownParts)
        {
            _shownParts = parts;
            IgnoreOwnHull();
        }
    }

    private void SeatBrazier()
    {
        // Without a ShipyardShip nothing moves and _brazierSeated stays false, so Refresh tries
        // again on its next full run with bit 6 set.
        ShipyardShip yard = GetComponent<ShipyardShip>();
        if (yard == null || _brazier == null)
        {
            return;
        }
        _brazierSeated = true;
        Vector3 p = _brazier.transform.localPosition;
        _brazier.transform.localPosition = new Vector3(p.x, yard.FloorAt(p.x, p.z), p.z);
    }

    // Rebuilds the bands, the turret and the beam that the arms bits ask for.
    private void DressArms(int arms)
    {
        // Without a ShipyardShip or a kit this returns before recording _shownArms. Otherwise the
        // old arms object is destroyed and rebuilt from scratch, or left empty for 0.
        ShipyardShip yard = GetComponent<ShipyardShip>();
        if (yard == null || _kit == null)
        {
            return;
        }
        _shownArms = arms;
        if (_arms != null)
        {
            Destroy(_arms);
            _arms = null;
        }
        if (arms == 0)
        {
            return;
        }
        _arms = new GameObject("MP_ShipKitArms");
        _arms.transform.SetParent(_kit.transform, false);
        Transform on = _arms.transform;
        // Only one band is shown; the kraken band wins over the iron one.
        if (ShipKit.Has(arms, 8))
        {
            ShipyardLooks.Bands(on, yard, ShipyardFrame.Kraken, 0.34f, false);
        }
        else if (ShipKit.Has(arms, 7))
        {
            ShipyardLooks.Bands(on, yard, ShipyardFrame.Iron, 0.14f, true);
        }
        if (ShipKit.Has(arms, 11))
        {
            // With HullCentre 0, HullLength 10 and HullFront 5, stern is 3.6 and front is min(3.6,
            // 3.4) = 3.4. It falls to 1.2 when BowTaken is true. The turret then sits on the floor
            // height there.
            float stern = yard.HullCentre + yard.HullLength * 0.36f;
            float front = Mathf.Min(stern, yard.HullFront - 1.6f);
            if (ShipyardShip.BowTaken(Ship))
            {
                front -= 2.2f;
            }
            float floor = yard.FloorAt(0f, front);
            Vector3 at = new Vector3(0f, floor, front);
            Vector3 w = ShipyardFrame.TurretRoom(yard.HullBeam, 1.7f);
            ShipyardFrame.Put("turret", on, at, Quaternion.identity, w);
        }
        if (ShipKit.Has(arms, 12))
        {
            // For centre 0 and length 10, the beam runs from z 4.4 to 6.1, dropping from DeckY -
            // 0.9 to DeckY - 1.05.
            float z = yard.HullCentre + yard.HullLength * 0.44f;
            GameObject beam = ShipyardFrame.Lay("beam", on, new Vector3(0f, yard.DeckY - 0.9f, z),
                new Vector3(0f, yard.DeckY - 1.05f, yard.HullCentre + yard.HullLength * 0.5f + 1.1f), Vector3.up, 0.32f, 0.28f);
            ShipyardFrame.Tint(beam, ShipyardFrame.Dark);
        }
    }

    // Sail opacity, never below a tenth.
    private static float SailAlpha()
    {
        float s = ClearSails.Strength();
        // No clearing strength gives full opacity; otherwise 1 - s, clamped to at least 0.1. So s
        // = 0.3 gives 0.7 and s = 0.95 gives 0.1.
        return s <= 0f ? 1f : Mathf.Clamp(1f - s, .1f, 1f);
    }

    private void DressSails(bool styled, ZDO zdo, float alpha)
    {
        if (_sails == null || _sails.Count == 0)
        {
            return;
        }
        // A sail built in at the yard counts as styled too.
        styled |= ShipyardLooks.Sail(Ship, out Texture built, out Color crafted);
        if (!styled)
        {
            foreach (Renderer render in _sails)
            {
                if (render != null)
                {
                    // A null block removes every per-renderer override, so the sails fall back to
                    // their material.
                    render.SetPropertyBlock(null);
                }
            }
            return;
        }
        if (_block == null)
        {
            _block = new MaterialPropertyBlock();
        }
        // Clamped to a valid index of ShipKit.Tints, so a bad stored value picks the first or last
        // tint.
        int tint = Mathf.Clamp(zdo.GetInt("MP_lsu_tint", 0), 0, ShipKit.Tints.Length - 1);
        Texture pattern = ShipKit.PatternTexture(zdo.GetInt("MP_lsu_pattern", 0));
        // The dye and pattern apply only with fittings on and bit 2 installed; a sail styled only
        // at the yard uses Tints[0] and the built texture.
        bool custom = ShipKit.On && ShipKit.Has(zdo.GetInt("MP_lsu", 0), 2);
        if (custom && tint > 0)
        {
            crafted = Color.white; // an explicit dye wins over the built-in colour
        }
        // Component-wise product: the chosen tint times the yard colour, which is white when an
        // explicit dye is set.
        Color colour = ShipKit.Tints[custom ? tint : 0] * crafted;
        Texture picture = custom && pattern != null ? pattern : built;
        foreach (Renderer render in _sails)
        {
            if (render == null)
            {
                continue;
            }
            // The existing block is read first so overrides not touched here are kept.
            render.GetPropertyBlock(_block);
            Material shared = render.sharedMaterial;
            Color was = shared != null && shared.HasProperty(ColourId) ? shared.GetColor(ColourId) : Color.white;
            // Each channel of the material's colour, or white when it has none, is multiplied by
            // the tint; alpha is replaced by the sail alpha.
            Color tinted = new Color(was.r * colour.r, was.g * colour.g, was.b * colour.b, alpha);
            if (shared != null && shared.HasProperty(ColourId))
            {
                _block.SetColor(ColourId, tinted);
            }
            if (picture != null && shared != null && shared.HasProperty(MainTexId))
            {
                _block.SetTexture(MainTexId, picture);
            }
            else if (picture == null)
            {
                // With no picture the block is cleared to drop a texture set earlier, and the
                // colour is then put back.
                _block.Clear();
                if (shared != null && shared.HasProperty(ColourId))
                {
                    _block.SetColor(ColourId, tinted);
                }
            }
            render.SetPropertyBlock(_block);
        }
    }

    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    private static readonly int ColourId = Shader.PropertyToID("_Color");

    // Inventory keeps its height in a private field.
    private static readonly AccessTools.FieldRef<Inventory, int> InventoryHeight =
        SafeAccess.FieldRef<Inventory, int>("m_height");

    // The hold only grows: shrinking it would strand what is stored there.
    private void GrowHold(ZDO zdo)
    {
        // Applied rows at 0, ExtraRows at 2 and height 4 give height 6, clamped to between 1 and
        // 20. A lower ExtraRows does nothing.
        int now = ShipKit.ExtraRows(gameObject);
        if (now <= _appliedStore || Hold == null)
        {
            return;
        }
        int grew = now - _appliedStore;
        _appliedStore = now;
        Hold.m_height = Mathf.Clamp(Hold.m_height + grew, 1, 20);
        Inventory inv = Hold.GetInventory();
        // The inventory was already sized from the old height, so its own height is set as well.
        if (inv != null && InventoryHeight != null)
        {
            InventoryHeight(inv) = Hold.m_height;
        }
        Plugin.Detail("Longship upgrades grew a longship's hold to " + Hold.m_width + " by " + Hold.m_height + ".");
    }

    private void FixedUpdate()
    {
        // Only the view's owner pushes the hull and burns charges, so one client applies boost for
        // each ship.
        if (!ShipKit.BoostOn || View == null || !View.IsValid() || !View.IsOwner() || _body == null)
        {
            return;
        }
        ZDO zdo = View.GetZDO();
        if (!zdo.GetBool("MP_boost", false))
        {
            _burnRead = false;
            return;
        }
        // Zero push for the current speed setting means no force and no burning.
        float direction = ShipKit.BoostPush(Ship.GetSpeedSetting());
        if (Mathf.Approximately(direction, 0f))
        {
            return;
        }
        // A ship out of the water gets no push and burns nothing.
        Vector3 hull = _body.worldCenterOfMass;
        // A hull centre of mass more than 1.5 above the water level counts as out of the water.
        if (hull.y - Floating.GetWaterLevel(hull, ref _water) > 1.5f)
        {
            return;
        }
        if (!_burnRead)
        {
            _burnRead = true;
            _burnLeft = zdo.GetFloat("MP_boost_left", 0f);
        }
        float dt = Time.fixedDeltaTime;
        // When the charge is spent, a new core is taken. If none is found, boost and the saved
        // remainder are cleared on the ZDO; otherwise the skill-based core seconds are added.
        if (_burnLeft <= 0f)
        {
            if (!TakeCore(zdo))
            {
                zdo.Set("MP_boost", false);
                zdo.Set("MP_boost_left", 0f);
                _burnLeft = 0f;
                return;
            }
            _burnLeft += ShipKit.CoreSeconds(zdo.GetFloat("MP_boost_skill", 0f));
        }
        // Burn scales with the size of the push, so a push of 0.5 makes a charge last twice as
        // long.
        _burnLeft -= dt * Mathf.Abs(direction);

        if (Time.time >= _nextWrite)
        {
            // The remainder is shared at most every two seconds, not on every physics step.
            _nextWrite = Time.time + 2f;
            zdo.Set("MP_boost_left", Mathf.Max(0f, _burnLeft));
        }
        // At a 0.02 s fixed step, dt * 50 is 1. Because the impulse is multiplied by mass, each
        // step changes speed by the same amount whatever the hull weighs.
        float strength = Ship.m_sailForceFactor * ShipKit.Strength() * direction * (dt * 50f);
        _body.AddForce(transform.forward * (strength * _body.mass), ForceMode.Impulse);
    }

    // One charge from the brazier if it has fuel, otherwise one from the hold, and nothing at all when both are empty.
    private bool TakeCore(ZDO zdo)
    {
        // Brazier fuel is used first, but only on a longship with fittings on and bit 6 installed.
        if (Longship && ShipKit.On && Installed(6))
        {
            int fuel = zdo.GetInt("MP_lsu_fuel", 0);
            if (fuel > 0)
            {
                zdo.Set("MP_lsu_fuel", fuel - 1);
                return true;
            }
        }
        // No core is taken from a hold someone has open, and boost then stops for lack of a
        // charge.
        if (Hold == null || Hold.IsInUse())
        {
            return false;
        }
        Inventory hold = Hold.GetInventory();
        string core = ShipKit.CoreShared();
        if (hold == null || hold.CountItems(core) <= 0)
        {
            return false;
        }
        hold.RemoveItem(core, 1);
        return true;
    }
}
