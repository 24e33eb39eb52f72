/*
 * drives a raider or merchant ship whose kind and tier live in its zdo, steering its rigidbody by
 * hand rather than through the Ship's own controls. Drive, run each tick, acts only on the owner:
 * once a second it thinks, then it chases, flanks, charges, shoots and rams a target, and boards
 * it after asking for hooks. Think picks the nearest player ship or the prey stored by Hunt, while
 * a merchant instead watches other ships for a living crew. Man spawns the crew and writes their
 * zdo ids onto the ship's zdo, which CrewAlive reads back. A crewless raider stops, and a ship
 * left alone too long is scuttled along with its crew.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    // the raider's ship, and the captain's small mind. it holds the real Ship
    // for its look and its sound, and drives its rigidbody itself, every tick,
    // on its owner.
    internal sealed class SeaRaiderShip : MonoBehaviour
    {
        private ZNetView _view;
        private Ship _ship;
        private Rigidbody _body;
        private WearNTear _wear;
        private bool _dressed;
        /// <summary>
        /// _think, _shoot, _ram and _boardAt are Time.time deadlines; at zero the first think, shot
        /// and ram are free at once, while a zero _boardAt means hooks have not been asked for yet.
        /// </summary>
        private float _think;
        private float _shoot;
        private float _ram;
        /// <summary>
        /// counts thinks, one a second, with no player near; reset to zero when one comes back in
        /// range.
        /// </summary>
        private float _alone;
        private float _boardAt;
        private Ship _target;
        private GameObject _prey;
        /// <summary>
        /// +1 or -1: the side of the target the raider flanks on, and the way it turns away from
        /// shallows.
        /// </summary>
        private int _side = 1;
        /// <summary>
        /// wandering heading in degrees, started at random so ships do not drift alike.
        /// </summary>
        private float _wander;
        /// <summary>
        /// _crewRead marks _crew as parsed from the zdo; Man clears it so a new roster is read
        /// again.
        /// </summary>
        private bool _crewRead;
        private readonly List<ZDOID> _crew = new List<ZDOID>();
        private bool _boarded;
        private bool _thanked;
        private bool _crewless;
        private bool _struck;
        // the merchant remembers having had crewed hunting ships near him:
        // once they are gone, he thanks
        private bool _seenHunted;
        /// <summary>
        /// the horizontal velocity this script wants, eased each tick and written to the body, so
        /// the body's own vertical motion is left to physics.
        /// </summary>
        private Vector3 _vel;

        /// <summary>
        /// a writable ref to Ship's m_speed, used only so the sound follows the speed; it may be
        /// null, and every write checks it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Ship, Ship.Speed> SpeedRef = SafeAccess.FieldRef<Ship, Ship.Speed>("m_speed");

        internal int Kind
        {
            // 0 with no valid view; Update and Drive do nothing for kind 0.
            get { return _view != null && _view.IsValid() ? _view.GetZDO().GetInt("MP_lw_kind", 0) : 0; }
        }
        internal int Tier
        {
            // an unset tier reads 0 and clamps up to 1.
            get { return _view != null && _view.IsValid() ? Mathf.Clamp(_view.GetZDO().GetInt("MP_lw_tier", 0), 1, 3) : 1; }
        }
        private bool Longship
        {
            get { return Utils.GetPrefabName(gameObject) == "MP_RaiderLongship"; }
        }

        private void Awake()
        {
            _view = GetComponent<ZNetView>();
            _ship = GetComponent<Ship>();
            _body = GetComponent<Rigidbody>();
            _wear = GetComponent<WearNTear>();
            _wander = UnityEngine.Random.Range(0f, 360f);
            // registered for the merchant's scan of nearby ships; OnDestroy takes it out again.
            SeaRaider.All.Add(this);
        }
        private void OnDestroy()
        {
            SeaRaider.All.Remove(this);
        }

        // sails are dyed once: the merchant's pale canvas, the raider's dark red.
        private void Update()
        {
            // waits until the zdo holds a nonzero kind, then dresses once; kind 4 gets the
            // merchant canvas.
            if (!_dressed && _view != null && _view.IsValid() && Kind != 0)
            {
                _dressed = true;
                Dress(Kind == 4);
            }
        }
        private void Dress(bool merchant)
        {
            var sails = new Color(0.86f, 0.82f, 0.7f);
            var black = new Color(0.3f, 0.06f, 0.05f);
            // one property block tints each sail renderer without assigning new materials.
            var block = new MaterialPropertyBlock();
            foreach (Renderer r in ShipKit.SailRenderers(_ship))
            {
                if (r == null) continue;
                r.GetPropertyBlock(block);
                block.SetColor("_Color", merchant ? sails : black);
                r.SetPropertyBlock(block);
            }
            // merchants and any raider that is not the longship prefab stop after the sails.
            if (merchant || Longship == false) return;
            // the raider longship shows its shield rows: of the customisation
            // only the storage part and its shields stay, and none of it collides.
            Transform customise = Find(transform, "Customize");
            if (customise == null) return;
            customise.gameObject.SetActive(true);
            // every child but "storage" is hidden, and inside storage only children whose names
            // start with "Shield" stay on.
            foreach (Transform child in customise)
            {
                bool shields = child.name == "storage";
                child.gameObject.SetActive(shields);
                if (shields)
                    foreach (Transform s in child)
                        s.gameObject.SetActive(s.name.StartsWith("Shield", System.StringComparison.Ordinal));
            }
            // the true argument takes inactive colliders too, so nothing under Customize collides,
            // shown or not.
            foreach (Collider c in customise.GetComponentsInChildren<Collider>(true))
                c.enabled = false;
        }
        /// <summary>
        /// depth-first search by exact name, the root included; returns the first match or null.
        /// </summary>
        private static Transform Find(Transform root, string name)
        {
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform t = Find(root.GetChild(i), name);
                if (t != null) return t;
            }
            return null;
        }

        // the crew of a hunting ship. tier one is a shoaling handful; tier three
        // is the largest crew.
        internal void Man(SeaRaider.Crew crew, int tier, bool longship)
        {
            string[] roster = SeaRaider.Roster(crew, tier);
            // base crew of 2, 3 or 4 by tier, scaled by LivingWater.Strength.
            float size = (tier == 1 ? 2 : tier == 2 ? 3 : 4) * LivingWater.Strength;
            // only tier three may add a man, half the time. With Strength 1 at tier three that is
            // 4 or 5, clamped to 4 on a small ship, while a longship keeps either.
            int count = Mathf.Clamp(Mathf.RoundToInt(size + (tier < 3 || UnityEngine.Random.value >= 0.5f ? 0 : 1)), 1, longship ? 8 : 4);
            float half = longship ? 5.5f : 2.6f;
            float deck = longship ? 1.3f : 0.9f;
            var ties = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                // men spread evenly bow to stern and alternate port and starboard: four on a
                // longship stand at z -5.5, -1.83, 1.83 and 5.5, with x at -0.7, 0.7, -0.7, 0.7.
                float z = Mathf.Lerp(-half, half, count == 1 ? 0.5f : (float)i / (count - 1));
                Vector3 pos = transform.TransformPoint(new Vector3((i & 1) == 0 ? -0.7f : 0.7f, deck, z));
                // the last man takes roster[1] when the roster has more than one entry; the rest
                // cycle through it.
                string prefab = roster[i == count - 1 && roster.Length > 1 ? 1 : i % roster.Length];
                GameObject go = LivingWater.Spawn(prefab, pos, transform.rotation);
                if (go == null) continue;
                var ch = go.GetComponent<Character>();
                // tier one is always level 1. Tier two has a 50% chance of level 2, and tier three
                // gets +1 at 75% and another +1 at 25%, up to level 3.
                if (ch != null) ch.SetLevel(1 + (tier < 2 || UnityEngine.Random.value >= 0.25f * tier ? 0 : 1) + (tier >= 3 && UnityEngine.Random.value < 0.25f ? 1 : 0));
                var zn = go.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid())
                {
                    // each man is marked kind 3 with the ship's tier, and "UserID:ID" is added to
                    // the roster string.
                    zn.GetZDO().Set("MP_lw_kind", 3);
                    zn.GetZDO().Set("MP_lw_tier", tier);
                    if (ties.Length > 0) ties.Append(';');
                    ties.Append(zn.GetZDO().m_uid.UserID.ToString(CultureInfo.InvariantCulture))
                        .Append(':').Append(zn.GetZDO().m_uid.ID.ToString(CultureInfo.InvariantCulture));
                }
                // the kit argument is 0 or 1 at tier one, 2 at tier two and 3 or 4 at tier three;
                // if kitting throws, it is logged and the man is kept.
                if (prefab == "MP_SeaKing") try { Factions.KitOut(go, tier == 2 ? 2 : tier == 1 ? UnityEngine.Random.Range(0, 2) : UnityEngine.Random.Range(3, 5), true); } catch (System.Exception e) { Plugin.Detail("A Sea King could not be kitted out: " + e.Message); }
                var crewMind = go.GetComponent<BaseAI>();
                if (crewMind != null) crewMind.SetHuntPlayer(true);
            }
            // the roster goes on the ship's zdo, so whoever owns the ship can read the crew back.
            _view.GetZDO().Set("MP_lw_state", ties.ToString());
            _crewRead = false;
        }

        // point the hunt at a ship the raider must take
        internal void Hunt(GameObject prey)
        {
            _prey = prey;
            ZNetView n = prey != null ? prey.GetComponent<ZNetView>() : null;
            // stored as "ID:UserID", the reverse of the crew roster's order; Think parses it in
            // this order, so the two must change together.
            if (n != null && n.IsValid())
                _view.GetZDO().Set("MP_lw_until", n.GetZDO().m_uid.ID.ToString(CultureInfo.InvariantCulture) + ":" +
                                                  n.GetZDO().m_uid.UserID.ToString(CultureInfo.InvariantCulture));
        }

        private void ReadCrew()
        {
            // parsed once per roster; entries that fail to parse are dropped.
            if (_crewRead) return;
            _crewRead = true;
            _crew.Clear();
            string s = _view.GetZDO().GetString("MP_lw_state", "");
            if (string.IsNullOrEmpty(s)) return;
            foreach (string p in s.Split(';'))
            {
                int c = p.IndexOf(':');
                if (c > 0 && long.TryParse(p.Substring(0, c), NumberStyles.Integer, CultureInfo.InvariantCulture, out long u) &&
                    uint.TryParse(p.Substring(c + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id))
                    _crew.Add(new ZDOID(u, id));
            }
        }
        private int CrewAlive(List<Character> alive)
        {
            ReadCrew();
            int n = 0;
            // a loaded man counts if he is not dead, and is added to alive. A man with no loaded
            // instance still counts while his zdo exists, so an unloaded crew keeps the ship
            // manned but is left out of alive.
            if (ZNetScene.instance == null) return 0;
            foreach (ZDOID z in _crew)
            {
                GameObject go = ZNetScene.instance.FindInstance(z);
                var ch = go != null ? go.GetComponent<Character>() : null;
                if (ch != null && !ch.IsDead()) { n++; if (alive != null) alive.Add(ch); }
                else if (go == null && ZDOMan.instance != null && ZDOMan.instance.GetZDO(z) != null) n++;
            }
            return n;
        }

        internal void Drive(float dt)
        {
            // only the owner of a valid ship with a known kind drives it.
            if (!LivingWater.On || _view == null || !_view.IsValid() || !_view.IsOwner() || _body == null || Kind == 0) return;
            Vector3 here = transform.position;
            // thinking once a second sets the target, prey, side and crewless flag for the ticks
            // between.
            if (Time.time >= _think) { _think = Time.time + 1f; Think(here); }

            bool merchant = Kind == 4;
            // a raider with no crew left stops once, zeroing _vel and setting the speed to Stop,
            // then returns every tick and leaves the hull to physics.
            if (!merchant && _crewless)
            {
                if (!_struck) { _struck = true; _vel = Vector3.zero; if (_ship != null && SpeedRef != null) SpeedRef(_ship) = Ship.Speed.Stop; }
                return;
            }
            Vector3 fwd = transform.forward;
            fwd.y = 0f; fwd.Normalize();
            // a player ship found by Think comes before the prey set by Hunt.
            Transform goal = _target != null ? _target.transform : (_prey != null ? _prey.transform : null);
            Vector3 want; float go;
            if (merchant)
            {
                // the merchant's heading drifts on a slow sine, so it sails lazy curves at 2.6.
                _wander += Mathf.Sin(Time.time * 0.05f) * dt * 4f;
                want = Quaternion.Euler(0f, _wander, 0f) * Vector3.forward;
                go = 2.6f;
            }
            else if (goal != null)
            {
                Vector3 to = goal.position - here; to.y = 0f;
                float d = to.magnitude;
                // full burn for the collision course, a shoulder for the line-up
                if (Time.time >= _ram && Tier >= 2 && d > 18f && d < 70f)
                { want = to; go = Longship ? 8.5f : 7.5f; }
                else
                {
                    // the flank point is 9 m off the target's side on _side and 2 m aft. Within 14
                    // m of it the raider matches the target's horizontal speed, never below 1.5,
                    // and further out it closes at 6.5, or 7.5 as a longship.
                    want = goal.position + goal.right * (_side * 9f) - goal.forward * 2f - here; want.y = 0f;
                    Rigidbody goalBody = goal.GetComponent<Rigidbody>();
                    float moveOn = goalBody != null ? new Vector3(goalBody.linearVelocity.x, 0f, goalBody.linearVelocity.z).magnitude : 0f;
                    go = want.magnitude < 14f ? Mathf.Max(1.5f, moveOn) : (Longship ? 7.5f : 6.5f);
                }
                // close enough: ask on the chain, and when it arrives the crew boards
                if (d < 20f && !_boarded && Time.time >= _boardAt && _boardAt > 0f)
                    Board(goal.GetComponent<Ship>());
                // the hooks are asked for only once, since _boardAt never returns to zero.
                if (d < 22f && _boardAt <= 0f)
                {
                    _boardAt = Time.time + 3f;
                    Ship target = goal.GetComponent<Ship>();
                    if (target != null && _view.IsValid())
                        ShipyardShip.AskPull(target, _view.GetZDO().m_uid, here, 12f, 7f, 1f);
                    SeaLife.Shout(here, "lw_raid_hooks");
                }
            }
            else
            {
                // Perlin noise keyed on the instance id, so each ship wanders its own way at 3.
                _wander += (Mathf.PerlinNoise(Time.time * 0.03f, GetInstanceID() * 0.01f) - 0.5f) * dt * 30f;
                want = Quaternion.Euler(0f, _wander, 0f) * Vector3.forward;
                go = 3f;
            }
            want.y = 0f;
            // a near-zero want has no direction, so the ship holds its heading.
            if (want.sqrMagnitude < 0.01f) want = fwd;

            // keep off the land: if what is ahead is not deep, head out instead
            if (!LivingWater.Deep(here + want.normalized * 25f, 3f))
            { want = Quaternion.Euler(0f, 90f * _side, 0f) * want; go = Mathf.Min(go, 2f); }

            Drive(here, dt, want, go, goal);
        }

        // steer toward what is wanted and move the hull
        private void Drive(Vector3 here, float dt, Vector3 want, float go, Transform goal)
        {
            Vector3 fwd = transform.forward; fwd.y = 0f; fwd.Normalize();
            // the yaw rate is 0.03 per degree off course, clamped to 0.45: 10° gives 0.3, and 15°
            // or more hits the clamp.
            float angle = Vector3.SignedAngle(fwd, want.normalized, Vector3.up);
            Vector3 ang = _body.angularVelocity;
            ang.y = Mathf.Clamp(angle * 0.03f, -0.45f, 0.45f);
            _body.angularVelocity = ang;
            Vector3 vel = _body.linearVelocity;
            // speed is scaled by aim, full when dead ahead, half at 70° and none at 140° or more,
            // so a ship facing away turns before it moves.
            Vector3 toward = fwd * go * Mathf.Clamp01(1f - Mathf.Abs(angle) / 140f);
            // eases at 1.2 per second, so from rest to 6.5 takes about 5.4 s.
            _vel = Vector3.MoveTowards(_vel, toward, 1.2f * dt);
            // the body's own vertical velocity is kept, and only the horizontal part is replaced.
            _body.linearVelocity = new Vector3(_vel.x, vel.y, _vel.z);

            // the sound follows the speed, as it does for the ships a player steers
            if (_ship != null && SpeedRef != null)
                SpeedRef(_ship) = go > 5f ? Ship.Speed.Full : go > 2f ? Ship.Speed.Half : Ship.Speed.Stop;

            // merchants never shoot or ram.
            if (goal != null && Kind != 4)
            { Shoot(here, goal); Ram(here, _vel.magnitude, goal.GetComponent<Ship>()); }
        }

        private void Think(Vector3 here)
        {
            if (Kind == 4) { MerchantThink(here); return; }
            // recomputed every think; a crew lost mid-hunt stops the ship from the next Drive on.
            _crewless = CrewAlive(null) == 0;   // masterless
            if (LivingWater.LeftBehind(_view, here, 240f, 90f)) { Scuttle(); return; }
            // no player near: after long enough alone, the ship goes down
            if (!LivingWater.AnyPlayerNear(here, 240f))
            {
                // one count a think, so about 90 s with no player in 240 m scuttles the raider;
                // merchants allow 120.
                _alone++;
                if (_alone > 90f) Scuttle();
                return;
            }
            _alone = 0f;
            // the hunt is the nearest player ship that is not one of us
            if (_crewless) { _target = null; _prey = null; return; }
            _target = null;
            float bestD = 140f;
            // the nearest player ship within 140 m, skipping this hull and any raider prefab.
            foreach (Player p in Player.GetAllPlayers())
            {
                Ship s = LivingWater.ShipOf(p);
                if (s == null || s == _ship || SeaRaider.IsRaiderPrefab(s.gameObject)) continue;
                float d = Vector3.Distance(s.transform.position, here);
                if (d < bestD) { bestD = d; _target = s; }
            }
            // _prey is set only by Hunt, in memory; when it is missing, it is looked up again from
            // the id Hunt stored on the zdo.
            if (_target == null && _prey == null)
            {
                string until = _view.GetZDO().GetString("MP_lw_until", "");
                int c = until.IndexOf(':');
                if (c > 0 && uint.TryParse(until.Substring(0, c), NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id) &&
                    long.TryParse(until.Substring(c + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out long u) && ZNetScene.instance != null)
                    _prey = ZNetScene.instance.FindInstance(new ZDOID(u, id));
            }
            if (_target != null)
            {
                // the target-local x says which side the raider is on, so it keeps flanking that
                // side rather than crossing over.
                Vector3 side = _target.transform.InverseTransformPoint(here);
                _side = side.x >= 0f ? 1 : -1;
            }
        }

        private void MerchantThink(Vector3 here)
        {
            if (LivingWater.LeftBehind(_view, here, 240f, 120f)) { Scuttle(); return; }
            if (!LivingWater.AnyPlayerNear(here, 240f))
            { _alone++; if (_alone > 120f) Scuttle(); return; }
            _alone = 0f;
            // after thanking once, the merchant only keeps its alone timer.
            if (_thanked) return;
            // he waits while crewed hunting ships are near; once they are gone,
            // he thanks.
            bool hunt = false;
            // any other kind-2 ship within 160 m with crew left counts as hunting.
            foreach (SeaRaiderShip b in SeaRaider.All)
                if (b != null && b != this && b.Kind == 2 &&
                    Vector3.Distance(b.transform.position, here) < 160f && b.CrewAlive(null) > 0) { hunt = true; break; }
            ZDO z = _view.GetZDO();
            if (hunt) { _seenHunted = true; return; }
            if (_seenHunted)
            {
                _thanked = true;
                // stock the chest aboard
                var box = GetComponentInChildren<Container>();
                if (box != null && box.GetInventory() != null)
                    LivingWater.Fill(box.GetInventory(), Tier, 4 + Tier, new System.Random(z.m_uid.GetHashCode() + 7));
                SeaLife.Shout(here, "lw_merchant_thanks");
            }
        }

        private void Shoot(Vector3 here, Transform goal)
        {
            // the 6 s cooldown starts only once range and angle pass, so a missing ammo item still
            // waits 6 s before the next try.
            if (Time.time < _shoot) return;
            Vector3 from = here + transform.forward * (Longship ? 9f : 5f) + Vector3.up * 2.2f;
            Vector3 to = goal.position + Vector3.up * 1.5f;
            Vector3 dir = to - from;
            float d = dir.magnitude;
            // fires only between 6 and 60 m, and within 70° of the bow.
            if (d > 60f || d < 6f || Vector3.Angle(transform.forward, dir) > 70f) return;
            _shoot = Time.time + 6f;
            ItemDrop.ItemData ammo = Ammo();
            if (ammo == null) return;
            // at 50 m the aim is raised by 2.
            Vector3 fire = dir + Vector3.up * (d * 0.04f);   // a little ballistic arc
            // damage is 12 × Tier × Strength: tier two at Strength 1 gives 24.
            ShipCombat.Fire(null, from + transform.forward * 1.5f, fire, ammo, 12f * Tier * LivingWater.Strength);
            LivingWater.Sound("sfx_arbalest_fire", from, 0.8f);
        }
        // a ranged round the bolt prefabs already carry (set on first use)
        private static ItemDrop.ItemData _ammo;
        private static ItemDrop.ItemData Ammo()
        {
            if (_ammo != null || ObjectDB.instance == null) return _ammo;
            foreach (string name in new[] { "BoltIron", "BoltBone", "ArrowIron" })
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // takes the first of the three prefabs whose item has an attack projectile.
                if (drop == null || drop.m_itemData?.m_shared?.m_attack?.m_attackProjectile == null) continue;
                _ammo = drop.m_itemData.Clone();
                _ammo.m_dropPrefab = prefab;
                return _ammo;
            }
            return null;
        }

        // a ramming blow: when the prow meets the other hull, both hulls take
        // the hit (the raider's own prow is under him)
        private void Ram(Vector3 here, float speed, Ship other)
        {
            // a ram needs at least speed 4 and 10 s since the last ram.
            if (other == null || speed < 4f || Time.time < _ram) return;
            Vector3 prow = here + transform.forward * (Longship ? 10f : 5.5f);
            Collider hull = other.GetComponentInChildren<Collider>();
            Vector3 struck = hull != null ? hull.ClosestPoint(prow) : other.transform.position;
            // the prow must be within 4 m of the nearest point on the other hull's first collider.
            if (Vector3.Distance(struck, prow) > 4f) return;
            _ram = Time.time + 10f;
            WearNTear w = other.GetComponent<WearNTear>();
            if (w != null)
                w.Damage(new HitData { m_damage = { m_blunt = 25f * Tier * LivingWater.Strength * Mathf.Clamp01(speed / 8f) }, m_point = struck, m_dir = transform.forward });
            if (_wear != null)
                _wear.Damage(new HitData { m_damage = { m_blunt = 25f }, m_point = prow });
            // the ram cuts the ship's speed to 30%, and the 10 s timer also holds back the next
            // charge.
            _vel *= 0.3f;
            LivingWater.Sound("sfx_ship_waterimpact", struck, 1f);
            SeaLife.Shout(struck, "lw_raid_ram");
        }

        // the moment the hooks catch: the crew comes over the side
        private void Board(Ship ship)
        {
            // _boarded is set first, so a missing ship still ends boarding for good.
            _boarded = true;
            if (ship == null) return;
            var men = new List<Character>();
            CrewAlive(men);
            BoxCollider deck = ship.m_floatCollider;
            int landed = 0;
            foreach (Character ch in men)
            {
                ZNetView zn = ch.GetComponent<ZNetView>();
                // only men owned here, and not already standing on that ship, are moved.
                if (zn == null || !zn.IsValid() || !zn.IsOwner() || ch.GetStandingOnShip() == ship) continue;
                // onto the target's deck, spread along it
                Vector3 local = deck != null
                    ? deck.transform.localPosition + new Vector3(Random.Range(-deck.size.x * 0.25f, deck.size.x * 0.25f),
                        deck.size.y * 0.5f + 1.2f, Random.Range(-deck.size.z * 0.3f, deck.size.z * 0.3f))
                    : new Vector3(Random.Range(-0.6f, 0.6f), 1.4f, Random.Range(-3f, 3f));
                ch.transform.position = ship.transform.TransformPoint(local);
                LivingWater.Sound("sfx_land_water", ch.transform.position, 0.6f);
                landed++;
            }
            if (landed > 0) SeaLife.Shout(ship.transform.position, "lw_raid_board");
        }
        private void Scuttle()
        {
            // loaded crew are claimed and destroyed before the hull; crew counted only by their
            // zdo are not touched.
            if (ZNetScene.instance == null) return;
            var men = new List<Character>();
            CrewAlive(men);
            foreach (Character ch in men)
            {
                ZNetView zn = ch.GetComponent<ZNetView>();
                if (zn != null && zn.IsValid()) { if (!zn.IsOwner()) zn.ClaimOwnership(); ZNetScene.instance.Destroy(ch.gameObject); }
            }
            ZNetScene.instance.Destroy(gameObject);
        }
        internal void Clear()
        {
            // ownership is claimed first, so Scuttle's destroys run as owner.
            if (_view != null && _view.IsValid()) { if (!_view.IsOwner()) _view.ClaimOwnership(); Scuttle(); }
        }
    }
}
