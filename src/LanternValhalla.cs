using System;
using HarmonyLib;
using UnityEngine;
using Jotunn.Utils;

namespace CysaRa.Content
{
    /// <summary>
    /// White: Valhalla.
    /// </summary>
    [HarmonyPatch]
    internal static class LanternValhalla
    {
        internal const int Colour = 6;
        internal const string MeadCall = "MP_LanternRing_Mead";
        private const int FxNeedle = 701;
        private const int FxTorrent = 702;
        private const int FxHill = 703;
        private const int FxStep = 704;
        private const int FxMirror = 705;
        private const int FxLull = 706;
        private const int FxMaidens = 707;
        private const int FxLink = 708;
        private const int FxMercy = 709;
        private const int FxReflect = 710; // the mirror throwing a blow back
        private const int FxFold = 713;    // Valkyrie's Hop's fold, drawn where it lands

        // The ailments Heidrun's mead washes off.
        private static readonly int[] Ills = new[]
        {
            "Burning".GetStableHashCode(), "Frost".GetStableHashCode(), "Poison".GetStableHashCode(),
            "Wet".GetStableHashCode(), "Smoked".GetStableHashCode(), "Tared".GetStableHashCode(),
        };

        private static StatusEffect _sapped, _step, _mirror, _mending, _mercy;
        internal static StatusEffect Passive;            // Heidrun's path: faster healing, lightning resisted
        private static float _formUntil, _maidensUntil;  // your wings and mirror, and the maidens
        private static float _maidensNext;               // when her three next come about
        private static readonly LanternWindup Torrent = new LanternWindup(); // the held needle storming down
        private static UnityEngine.Color Tone => LanternRing.Tones[6];
        private static bool Reflecting; // so the mirror's throw is never thrown back in turn
        private static StatusEffect _horn;

        internal static void Register()
        {
            _sapped = LanternKit.Status("MP_LanternRing_Judged", "lantern_se_judged", 2f, se => se.m_speedModifier = -0.35f);
            _step = LanternKit.Status("MP_LanternRing_ValkyrieWings", "lantern_se_valkyriewings", 2.5f, se => {
                se.m_speedModifier = 1f; se.m_mods = LanternKit.Mods(HitData.DamageModifier.Immune, LanternKit.Everything);
            });
            _mirror = LanternKit.Status("MP_LanternRing_ValhallaShield", "lantern_se_valhallashield", 6f);
            _mending = LanternKit.Status("MP_LanternRing_HeidrunsMead", "lantern_se_heidrunsmead", 6f, se => {
                se.m_healthOverTime = 60f; se.m_healthOverTimeDuration = 6f; se.m_healthOverTimeInterval = 1f;
            });
            _mercy = LanternKit.Status("MP_LanternRing_ValhallasGate", "lantern_se_valhallasgate", 10f, se => {
                se.m_mods = LanternKit.Mods(HitData.DamageModifier.Resistant, LanternKit.Everything);
            });
            // What Heidrun's path makes of you: a wound closes faster, and lightning bites less.
            Passive = LanternKit.Status("MP_LanternRing_ValhallaPassive", "lantern_se_valhallapassive", 3f, se => {
                se.m_healthRegenMultiplier = 1.75f;
                se.m_mods = LanternKit.Mods(HitData.DamageModifier.Resistant, new[] { HitData.DamageType.Lightning });
            });

            LanternPowers.Add(colour: 6, slot: 0, new LanternPower
            {
                Id = "white_spear", Cost = 3f, Rest = 0.4f, Cast = Needle,
            });
            LanternPowers.Add(colour: 6, slot: 1, new LanternPower
            {
                Id = "white_choosing", Cost = 20f, Rest = 8f,
                Cast = TorrentStart, Hold = TorrentHold, Release = TorrentRelease, Charged = true, // the spear, held and storming
            });
            LanternPowers.Add(colour: 6, slot: 2, new LanternPower
            {
                Id = "white_field", Lasting = true, Cost = 18f, Rest = 14f, Cast = Hill,
            });
            LanternPowers.Add(colour: 6, slot: 3, new LanternPower
            {
                Id = "white_wings", Lasting = true, Cost = 12f, Rest = 6f, Cast = Step,
            });
            LanternPowers.Add(colour: 6, slot: 4, new LanternPower
            {
                Id = "white_shield", Lasting = true, Cost = 18f, Rest = 22f, Cast = Mirror,
            });
            LanternPowers.Add(colour: 6, slot: 5, new LanternPower
            {
                Id = "white_bragi", Cost = 20f, Rest = 22f, Cast = Lull,
            });
            LanternPowers.Add(colour: 6, slot: 6, new LanternPower
            {
                Id = "white_valkyries", Lasting = true, Cost = 30f, Rest = 40f, Cast = Maidens,
            });
            LanternPowers.Add(colour: 6, slot: 7, new LanternPower
            {
                Id = "white_heidrun", Cost = 18f, Rest = 12f, Cast = Link, // on you, or on a friend you are looking at
            });
            LanternPowers.Add(colour: 6, slot: 10, new LanternPower
            {
                Id = "white_gate", Cost = 70f, Rest = 150f, Cast = Mercy,
            });
            LanternPowers.Add(colour: 6, slot: 8, new LanternPower
            {
                Id = "white_gjallarhorn", Cost = 22f, Rest = 30f, Cast = Gjallarhorn,
            });
            LanternPowers.Add(colour: 6, slot: 9, new LanternPower
            {
                Id = "white_bifrost", Cost = 18f, Rest = 9f, Cast = Bifrost,
            });
            LanternPowers.AddShow(711, ShowGjallarhorn);
            LanternPowers.AddShow(712, ShowBifrost);

            _horn = LanternKit.Status("MP_LanternRing_Gjallarhorn", "lantern_se_gjallarhorn", 12f, se => {
                se.m_staminaRegenMultiplier = 2f; se.m_speedModifier = 0.15f; se.m_damageModifier = 1.1f;
                se.m_modifyAttackSkill = Skills.SkillType.All;
            });

            LanternPowers.AddBits(Bits);
            LanternPowers.SelfLasting.Add(_step);
            LanternPowers.SelfLasting.Add(_mirror);
            // On reset the timers are zeroed, so no form bit or maiden beat outlives a reset.
            // _maidensNext needs no reset because _maidensUntil gates it.
            LanternPowers.Resets.Add(() => { _formUntil = 0f; _maidensUntil = 0f; });
            LanternPowers.AddTick(Tick);

            LanternPowers.AddShow(FxNeedle, ShowNeedle);
            LanternPowers.AddShow(FxTorrent, ShowTorrent);
            LanternPowers.AddShow(FxHill, ShowHill);
            LanternPowers.AddShow(FxStep, ShowStep);
            LanternPowers.AddShow(FxMirror, ShowMirror);
            LanternPowers.AddShow(FxLull, ShowLull);
            LanternPowers.AddShow(FxMaidens, ShowMaidens);
            LanternPowers.AddShow(FxLink, ShowLink);
            LanternPowers.AddShow(FxMercy, ShowMercy);
            LanternPowers.AddShow(FxReflect, ShowReflect);
            LanternPowers.AddShow(FxFold, ShowFold);
        }

        /// <summary>Where one of the three maidens is: at your side, drifting, circling the player.</summary>
        internal static Vector3 MaidenAt(Player player, int i, float time)
        {
            if (player == null) return Vector3.zero;
            // The three maidens sit 120 degrees apart and turn together at 1.6 radians per second.
            // Each bobs 0.25 around 1.6 height, out of phase by its index.
            float angle = time * 1.6f + i * Mathf.PI * 2f / 3f;
            return player.transform.position + Vector3.up * (1.6f + Mathf.Sin(time * 2f + i) * 0.25f)
                 + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 1.5f;
        }

        private static bool Gjallarhorn(Player player)
        {
            Vector3 origin = player.transform.position;
            foreach (var friend in LanternKit.Friends(player, origin, 20f))
                if (friend.IsPlayer()) LanternKit.Give(friend, _horn);
            foreach (var foe in LanternKit.Foes(player, origin, 10f))
            {
                var hit = LanternPowers.Blow(player, foe, origin, LanternKit.Damage(0f, 0f, 0f, 0f, 0f, 0f, 0f, 10f), 50f);
                // The blow deals only 10, and its large stagger is what makes the horn work,
                // knocking foes off balance.
                hit.m_staggerMultiplier = 8f;
                foe.Damage(hit);
            }
            LanternPowers.Pose(player, 8);
            LanternPowers.Fx(711, Colour, origin, new Vector3(20f, 0f, 0f));
            return true;
        }

        private static bool Bifrost(Player player)
        {
            Vector3 from = LanternConstructs.Hand(player);
            Vector3 aim = LanternConstructs.Aim(player);
            Vector3 goal = from + aim * 35f;
            // The bridge stops at the first solid surface within 35, so its length and the blast
            // sit at the wall.
            if (Physics.Raycast(from, aim, out RaycastHit wall, 35f, LanternConstructs.SolidMask, QueryTriggerInteraction.Ignore))
                goal = wall.point;
            LanternKit.Line(player, from, aim, Vector3.Distance(from, goal), 1f,
                LanternKit.Damage(0f, 0f, 0f, 15f, 0f, 15f, 0f, 55f), 40f, 2f, _sapped);
            LanternPowers.Pose(player, 9);
            LanternPowers.Fx(712, Colour, from, goal);
            return true;
        }

        /// <summary>Gjallarhorn, where it is heard: a call pealing across the field, the white
        /// ring expanding from the caster's feet, and feathers over it.</summary>
        private static void ShowGjallarhorn(int colour, Vector3 at, Vector3 size)
        {
            var tone = LanternRing.Tone(colour);
            LanternShow.Nova(at, tone, 10f, "fx_Fader_Roar", "sfx_fader_bell", 1.2f);
            LanternWave.Ring(at + Vector3.up * 1.5f, tone, size.x, 1f);
            LanternLooks.Sound("sfx_trollfire_roar", at, false);
            LanternLooks.Burst("vfx_raven_feathers", at + Vector3.up * 2f, tone, 2f);
        }

        /// <summary>The bridge, drawn rainbow-coloured so the arc reads as the bridge, not as another
        /// beam, ending in a white blast where it strikes.</summary>
        private static void ShowBifrost(int colour, Vector3 from, Vector3 to)
        {
            Vector3 side = Vector3.Cross(Vector3.up, (to - from).normalized);
            for (int i = 0; i < 6; i++)
            {
                // The six bands are spread evenly across the aim at 0.09 spacing, centred by the
                // 2.5 offset, from -0.225 to +0.225.
                Vector3 offset = side * ((i - 2.5f) * 0.09f);
                LanternFlash.Line(from + offset, to + offset, Bow[i], 0.12f, 0.6f);
            }
            LanternLooks.Burst("fx_DvergerMage_Nova_ring", to, LanternRing.Tone(colour), 1.2f);
            LanternLooks.Burst("fx_DvergerMage_Support_start", from, LanternRing.Tone(colour), 0.6f);
            LanternLooks.Sound("sfx_staffthunderblood_thunder", from, false);
            LanternLooks.Flash(to, LanternRing.Tone(colour), 10f, 2.5f, 0.5f);
            LanternLooks.Scorch(to, LanternRing.Tone(colour), 1.2f, 3f);
        }

        // The bridge's six bands, one colour each.
        private static readonly UnityEngine.Color[] Bow =
        {
            new UnityEngine.Color(1f, .25f, .2f, 1f),
            new UnityEngine.Color(1f, .6f, .15f, 1f),
            new UnityEngine.Color(1f, .92f, .3f, 1f),
            new UnityEngine.Color(.3f, 1f, .45f, 1f),
            new UnityEngine.Color(.3f, .6f, 1f, 1f),
            new UnityEngine.Color(.75f, .35f, 1f, 1f),
        };

        private static int Bits(Player player)
        {
            int bits = 0;
            // Bit 21 shows the wings or mirror form and bit 20 the maidens, while each timer runs.
            if (Time.time < _formUntil) bits |= 1 << 21;
            if (Time.time < _maidensUntil) bits |= 1 << 20;
            return bits;
        }

        /// <summary>One tick: while the maidens are out, a beat every 1.5 seconds heals around the
        /// player, and the next maiden strikes the nearest foe she can see within 15.</summary>
        private static void Tick(Player player)
        {
            // Returns at once while the maidens are gone or before their next beat is due.
            // _maidensNext is set 0.8 seconds after the call, so the first beat comes before the
            // steady 1.5-second rhythm.
            if (Time.time >= _maidensUntil || Time.time < _maidensNext) return;
            _maidensNext = Time.time + 1.5f;
            // A dead wearer, or one who took the ring off, ends the maidens for good by clearing
            // _maidensUntil rather than skipping one beat.
            if (player.IsDead() || LanternRing.WornRing(player) == null) { _maidensUntil = 0f; return; }
            LanternKit.Heal(player, player.transform.position, 10f, 6f);
            // The striking maiden is picked by whole seconds, so with 1.5-second beats the order
            // runs 0, 1, 0, 2, 1, 2 and so on, not a strict rotation.
            int who = Mathf.FloorToInt(Time.time) % 3;
            Vector3 at = MaidenAt(player, who, Time.time);
            Character best = null;
            // This is the squared reach: 225 equals 15 squared, matching the 15 radius of the
            // search, so every distance compare stays squared and needs no square root.
            float nearest = 225f;
            foreach (var foe in LanternKit.Foes(player, at, 15f))
            {
                float d = (foe.GetCenterPoint() - at).sqrMagnitude;
                if (d >= nearest) continue;
                // A foe behind solid ground is passed over even when it is nearest, so a maiden
                // never strikes through a wall.
                if (Physics.Linecast(at, foe.GetCenterPoint(), LanternConstructs.SolidMask, QueryTriggerInteraction.Ignore)) continue;
                nearest = d;
                best = foe;
            }
            if (best == null) return;
            LanternKit.Strike(player, best, at, LanternKit.Damage(0f, 0f, 0f, 0f, 0f, 0f, 0f, 12f), 6f, 1f);
            LanternPowers.Fx(FxNeedle, Colour, at, best.GetCenterPoint());
        }

        // ---------------------------------------------------------------------------------------
        // Powers
        // ---------------------------------------------------------------------------------------

        /// <summary>The spear bolt: one straight ahead, three fanned while flying, each foe struck
        /// healing the caster a little.</summary>
        private static bool Needle(Player player)
        {
            Vector3 from = LanternConstructs.Hand(player);
            Vector3 aim = LanternConstructs.Aim(player);
            bool flying = LanternRing.Flying;
            int blades = flying ? 3 : 1;
            float cast = 0f;
            for (int i = 0; i < blades; i++)
            {
                // Three blades fan out at -6, 0 and +6 degrees around the horizontal axis across
                // the aim, so they spread sideways.
                Vector3 way = blades == 1 ? aim : Quaternion.AngleAxis((i - 1) * 6f, Vector3.Cross(Vector3.up, aim).normalized) * aim;
                Character hit;
                Vector3 end = LanternKit.End(player, from, way, 40f, out hit);
                if (hit != null && LegendPowers.Foe(player, hit))
                {
                    LanternKit.Strike(player, hit, from, LanternKit.Damage(0f, 0f, flying ? 8f : 10f, 0f, 0f, 0f, 0f, flying ? 6f : 8f), 6f, 1f);
                    // The self-heal counts 4 for each foe struck, however much damage landed.
                    // Hitting all three blades gives 12 before DamageTimes.
                    cast += 4f;
                }
                LanternPowers.Fx(FxNeedle, Colour, from, end);
            }
            if (cast > 0f) player.Heal(cast * LanternPowers.DamageTimes, true);
            LanternPowers.Pose(player, 10);
            return true;
        }

        private static bool TorrentStart(Player player) { Torrent.Start(); LanternPowers.Pose(player, 11); return true; }

        private static bool TorrentHold(Player player, float dt) => Torrent.Hold(player, 1.4f, 2.6f, Tone);

        /// <summary>Lets the held spear go: a cone ahead that strikes foes and heals friends in it,
        /// stronger the longer it was held.</summary>
        private static void TorrentRelease(Player player)
        {
            float into = Torrent.Release(1.4f);
            // A negative value from Release means the charge was not held long enough to fire, so
            // nothing is struck or healed.
            if (into < 0f) return;
            Vector3 at = player.GetCenterPoint();
            Vector3 way = LanternConstructs.Flat(player);
            // into runs from 0 to 1. At 0.5, damage is 72.5, push is 50 and the friend heal is 30
            // before DamageTimes.
            LanternKit.Cone(player, at, way, 11f, 80f, LanternKit.Damage(0f, 0f, 0f, 0f, 0f, 0f, 0f, Mathf.Lerp(35f, 110f, into)),
                            Mathf.Lerp(30f, 70f, into), 2f, _sapped);
            float back = Mathf.Lerp(15f, 45f, into) * LanternPowers.DamageTimes;
            foreach (var friend in LanternKit.Friends(player, at, 11f))
            {
                var to = friend.GetCenterPoint() - at; to.y = 0f;
                // The caster and anyone almost on top of her, within 0.5 m flat, are healed
                // wherever they face. Others must lie within 40 degrees of aim, which is half of
                // the cone's 80.
                if (friend == player || to.sqrMagnitude < .25f || Vector3.Angle(way, to) <= 40f)
                    friend.Heal(back, true);
            }
            LanternPowers.Pose(player, 1);
            // The way vector is shortened between 0.6 and 1 so ShowTorrent can read the charge
            // back from its magnitude for the shake strength.
            LanternPowers.Fx(FxTorrent, Colour, at, way * Mathf.Lerp(.6f, 1f, into));
        }

        /// <summary>Her field: eight pulses where the caster aims, each healing friends and striking
        /// and slowing foes within it.</summary>
        private static bool Hill(Player player)
        {
            Vector3 centre = LanternConstructs.Aimed(player, 18f);
            LanternPowers.Pose(player, 7);
            LanternPowers.Fx(FxHill, Colour, centre, new Vector3(6f, 8f, 0f));
            for (int i = 0; i < 8; i++)
                LanternConstructs.AfterLasting(0.5f + i, () => {
                    LanternKit.Heal(player, centre, 6f, 6f);
                    LanternKit.Area(player, centre, 6f, LanternKit.Damage(0f, 0f, 0f, 0f, 0f, 0f, 0f, 9f), 0f, 0f, _sapped);
                });
            return true;
        }

        /// <summary>Her wings: faster and shut off from every blow for a moment, then a heal around
        /// where the wings fold.</summary>
        private static bool Step(Player player)
        {
            LanternKit.Give(player, _step);
            // This matches _step's 2.5-second duration, so bit 21 stays on while the wings last.
            _formUntil = Time.time + 2.5f;
            LanternConstructs.AfterLasting(2.5f, () => {
                // The player may have died or been removed during the wait, so no fold is drawn.
                if (player == null || player.IsDead()) return;
                var at = player.transform.position;
                LanternKit.Heal(player, at, 5f, 15f);
                LanternPowers.Fx(FxFold, Colour, player.GetCenterPoint(), new Vector3(5f, 0f, 0f));
            });
            LanternPowers.Pose(player, 4);
            LanternPowers.Fx(FxStep, Colour, player.GetCenterPoint(), Vector3.zero);
            return true;
        }

        /// <summary>Her shield: while it is up, blows that reach you are halved and thrown back.</summary>
        private static bool Mirror(Player player)
        {
            LanternKit.Give(player, _mirror);
            // Wings and mirror share _formUntil, so casting one replaces the other's end time.
            _formUntil = Time.time + 6f;
            LanternPowers.Pose(player, 8);
            LanternPowers.Fx(FxMirror, Colour, player.GetCenterPoint(), Vector3.zero);
            return true;
        }

        private static bool Lull(Player player)
        {
            Vector3 at = player.transform.position;
            // Bosses are never lulled.
            foreach (var foe in LanternKit.Foes(player, at, 10f)) if (!foe.IsBoss()) LanternKit.Give(foe, LanternKit.Lulled);
            LanternPowers.Pose(player, 8);
            LanternPowers.Fx(FxLull, Colour, at, new Vector3(10f, 0f, 0f));
            return true;
        }

        private static bool Maidens(Player player)
        {
            _maidensUntil = Time.time + 20f;
            _maidensNext = Time.time + .8f;
            LanternPowers.Pose(player, 6);
            LanternPowers.Fx(FxMaidens, Colour, player.GetCenterPoint() + Vector3.up, Vector3.zero);
            return true;
        }

        /// <summary>Her mead: on a player or tame you are looking at, or else on yourself; it heals over
        /// time and washes ailments off, and healing a friend heals you a little too.</summary>
        private static bool Link(Player player)
        {
            Character friend = null;
            // A look that hits something other than a living player or tame falls back to the
            // caster, so the mead is never wasted.
            if (LanternConstructs.Seen(player, 25f, LanternConstructs.StruckMask, out RaycastHit hit))
            {
                var looked = hit.collider.GetComponentInParent<Character>();
                if (looked != null && !looked.IsDead() && (looked.IsPlayer() || looked.IsTamed())) friend = looked;
            }
            if (friend == null) friend = player;
            LanternKit.Give(friend, _mending);
            Wash(friend);
            // The caster gets a 15 bonus only when healing someone else, scaled by DamageTimes
            // like the other self-heals.
            if (friend != player) player.Heal(15f * LanternPowers.DamageTimes, true);
            LanternPowers.Pose(player, 5);
            LanternPowers.Fx(FxLink, Colour, LanternConstructs.Hand(player), friend.GetCenterPoint());
            return true;
        }

        /// <summary>
        /// Washes the friend's ailments: here, when this client owns them, otherwise by asking their
        /// owner to.
        /// </summary>
        private static void Wash(Character friend)
        {
            // The ailments sit on the character's owner, so removing them here only sticks on the
            // owning client. Anyone else routes the request to that owner.
            var view = LanternPowers.View(friend);
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return;
            if (view.IsOwner()) { Cleanse(friend); return; }
            var owner = zdo.GetOwner();
            // An owner of 0 means no peer holds the object, and the call is then dropped.
            if (owner != 0L && ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, MeadCall, zdo.m_uid);
        }

        private static void Cleanse(Character who)
        {
            var se = who.GetSEMan();
            if (se == null) return;
            foreach (var hash in Ills) se.RemoveStatusEffect(hash, true);
        }

        /// <summary>
        /// Registers once the game is up, so the routed call is answered on every client and on the
        /// dedicated process.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void RegisterMead()
        {
            if (ZRoutedRpc.instance == null) return;
            // Registration can throw, for example when a name is registered twice. The catch keeps
            // Game.Start running and only costs the remote wash for this session.
            try { ZRoutedRpc.instance.Register<ZDOID>(MeadCall, Washed); }
            catch (Exception e) { Plugin.Log.LogWarning("Heidrun's mead could not wash a friend this session: " + e.Message); }
        }

        /// <summary>
        /// Someone's Heidrun's Link asked for this friend to be washed. Refuses on anything that is not
        /// a living player or tame this client owns.
        /// </summary>
        private static void Washed(long sender, ZDOID id)
        {
            try
            {
                var found = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                var friend = found != null ? found.GetComponent<Character>() : null;
                // The receiver checks the target again and never trusts the sender. Only a living
                // player or tame that this client owns is washed.
                if (friend == null || friend.IsDead() || !(friend.IsPlayer() || friend.IsTamed())) return;
                var view = LanternPowers.View(friend);
                if (view == null || !view.IsValid() || !view.IsOwner()) return;
                Cleanse(friend);
            }
            catch (Exception e) { Plugin.Detail("Heidrun's mead could not wash a friend (" + e.Message + ")."); }
        }

        private static bool Mercy(Player player)
        {
            Vector3 at = player.transform.position;
            LanternPowers.Pose(player, 12);
            LanternPowers.Fx(FxMercy, Colour, at, new Vector3(25f, 0f, 0f));
            // The origin is fixed at cast time, so moving during the 0.9-second wind-up doesn't
            // shift the gate.
            LanternConstructs.After(delay: 0.9f, () => {
                foreach (var friend in LanternKit.Friends(player, at, 25f))
                {
                    friend.Heal(friend.GetMaxHealth(), true);
                    LanternKit.Give(friend, _mercy);
                    // Every friend in range is fully healed and shielded, but only the caster's
                    // own ailments are removed here, so no routed call is needed.
                    if (friend != player) continue;
                    var se = friend.GetSEMan();
                    foreach (var hash in Ills) se?.RemoveStatusEffect(hash, true);
                }
                foreach (var foe in LanternKit.Foes(player, at, 15f))
                    LanternKit.Strike(player, foe, at, LanternKit.Damage(0f, 0f, 0f, 0f, 0f, 0f, 0f, 100f), 90f, 4f);
            });
            return true;
        }

        // ---------------------------------------------------------------------------------------
        // The mirror, throwing a blow back
        // ---------------------------------------------------------------------------------------

        /// <summary>The mirror while it is up: a blow that reaches the local wearer is halved, and three
        /// quarters of what it would have cost is struck back at whoever gave it. Never at a player,
        /// never at herself, and never again on a reply of her own.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Reflect(Character __instance, HitData hit)
        {
            // Reflecting guards against re-entry: the return blow can bring another damage call
            // back through this prefix, and without the flag that call could reflect again. Only
            // the local player's own damage call is handled.
            if (Reflecting || hit == null || _mirror == null || !LanternRing.On || __instance != Player.m_localPlayer) return;
            try
            {
                var player = (Player)__instance;
                var se = player.GetSEMan();
                // The mirror's reflection holds only while its status effect is present, which
                // ends after 6 seconds. _formUntil only drives the shown bits.
                if (se == null || !se.HaveStatusEffect(_mirror.NameHash())) return;
                if (player.IsDead() || player.IsTeleporting() || player.GetHealth() <= 0f) return;
                // A dodged blow is left alone, so the mirror neither halves nor returns a hit that
                // would have missed anyway.
                if (hit.m_dodgeable && player.IsDodgeInvincible()) return;
                var attacker = hit.GetAttacker();
                // Total is read before the halving, so the reply is 0.75 of the full blow. A 40
                // hit lands as 20 and sends back 30.
                float total = hit.GetTotalDamage();
                if (total <= 0f) return;
                // The halving comes before the attacker checks. Blows from players, from the
                // wearer herself or from an attacker that is gone are still halved, only not
                // returned.
                hit.ApplyModifier(.5f);
                if (attacker == null || attacker == player || attacker.IsPlayer() || attacker.IsDead()) return;
                Reflecting = true;
                LanternKit.Strike(player, attacker, player.GetCenterPoint(), LanternKit.Damage(0f, 0f, 0f, 0f, 0f, 0f, 0f, total * .75f), 10f, 1.5f);
                LanternPowers.Fx(FxReflect, Colour, player.GetCenterPoint(), attacker.GetCenterPoint());
            }
            catch (Exception e) { Plugin.Detail("The pain mirror could not throw a blow back: " + e.Message); }
            finally { Reflecting = false; }
        }

        // ---------------------------------------------------------------------------------------
        // Shows
        // ---------------------------------------------------------------------------------------

        /// <summary>The mirror by the blow it threw back: one thread from the wearer to the striker,
        /// a hit where it left and where it landed.</summary>
        private static void ShowReflect(int colour, Vector3 from, Vector3 to)
        {
            var tone = LanternRing.Tone(colour);
            LanternFlash.Line(from, to, tone, 0.12f, 0.3f);
            LanternLooks.Burst("fx_StaffShield_Hit", from, tone, 1f);
            LanternLooks.Burst("vfx_ghost_hit", to, tone, 1f);
            LanternLooks.Sound("sfx_stafffrostorbs_shield_bounce", from);
        }

        /// <summary>Valkyrie's Hop's fold-in, drawn where the wings fold: feathers, a heal and a ring.</summary>
        private static void ShowFold(int colour, Vector3 at, Vector3 size)
        {
            var tone = LanternRing.Tone(colour);
            LanternLooks.Burst("vfx_raven_feathers", at, tone, 1.4f);
            LanternLooks.Burst("vfx_Potion_health_medium", at, tone, 0.8f);
            LanternLooks.Sound("sfx_valkyrie_flapwing", at);
            LanternWave.Ring(at - Vector3.up * 0.8f, tone, Mathf.Max(1f, size.x), 0.5f);
        }

        /// <summary>The spear bolt: a tracer and hit, with a short flash alongside.</summary>
        private static void ShowNeedle(int colour, Vector3 from, Vector3 to)
        {
            LanternShow.Shot(from, to, LanternRing.Tone(colour), 0.8f,
                             "fx_FallenValkyrie_projectile_explosion", "sfx_fallenvalkyrie_attack_spit_projectile");
            LanternFlash.Line(from, to, LanternRing.Tone(colour), 0.06f, 0.2f);
        }

        private static void ShowTorrent(int colour, Vector3 at, Vector3 way)
        {
            var tone = LanternRing.Tone(colour);
            LanternShow.Cone(at, way, tone, 11f, 80f, 0.5f,
                             "fx_fallenfalkyrie_spin", "sfx_fallenvalkyrie_screech");
            LanternLooks.Burst("vfx_Potion_health_medium", at, tone, 1.2f);
            LanternLooks.Shake(at, 15f, 0.4f + way.magnitude * 0.6f);
        }

        /// <summary>Her field: the spirit spawn where it takes, a ring of white spires, and two notes.</summary>
        private static void ShowHill(int colour, Vector3 at, Vector3 size)
        {
            var tone = LanternRing.Tone(colour);
            LanternShow.Field(at, tone, size.x, size.y, 1f, 0.5f, "fx_summon_spirit_spawn");
            LanternShow.Spires(at, tone, size.x, 10, 1.4f);
            LanternLooks.Sound("sfx_metal_shield_blocked", at);
            LanternLooks.Sound("sfx_dverger_heal_start", at);
        }

        /// <summary>Her own wings, the whole of it in her colour.</summary>
        private static void ShowStep(int colour, Vector3 at, Vector3 unused)
        {
            var tone = LanternRing.Tone(colour);
            LanternLooks.Burst("vfx_raven_feathers", at, tone, 1.6f);      // the beat of wings, fanned
            LanternLooks.Burst("fx_fallenfalkyrie_spin", at, tone, 0.8f);
            LanternLooks.Sound("sfx_valkyrie_flapwing", at);
            LanternWave.Ring(at - Vector3.up * 1f, tone, 2f, 0.3f);
        }

        /// <summary>The shield going up: the staff shield's bubble and its cue.</summary>
        private static void ShowMirror(int colour, Vector3 at, Vector3 unused)
        {
            var tone = LanternRing.Tone(colour);
            LanternLooks.Burst("vfx_StaffShield", at, tone, 1.2f);
            LanternLooks.Sound("sfx_stafffrostorbs_shield_spawn", at);
            LanternWave.Ring(at, tone, 1.8f, 0.4f);
        }

        /// <summary>Heidrun's mead: a line to the one who drinks it, a splash of mead and the heal's note.</summary>
        private static void ShowLink(int colour, Vector3 from, Vector3 to)
        {
            var tone = LanternRing.Tone(colour);
            LanternFlash.Line(from, to, tone, 0.1f, 1f, true);
            LanternLooks.Burst("vfx_MeadSplash", to, tone, 1.2f);
            LanternLooks.Burst("vfx_Potion_health_medium", to, tone, 1f);
            LanternLooks.Sound("sfx_greydwarf_shaman_heal", to);
        }

        /// <summary>Bragi's lull: a soothing wave out over the foes around the caster.</summary>
        private static void ShowLull(int colour, Vector3 at, Vector3 size)
        {
            var tone = LanternRing.Tone(colour);
            LanternShow.Nova(at, tone, size.x, "fx_DvergerMage_Support_hit", "sfx_dverger_heal_finish", 0f);
            LanternLooks.Burst("vfx_lox_soothed", at + Vector3.up, tone, 1.6f);
            LanternLooks.Burst("fx_DvergerMage_Support_start", at, tone, 1.2f);
        }

        /// <summary>The maidens called: a spirit spawn, feathers, their alert and a flash.</summary>
        private static void ShowMaidens(int colour, Vector3 at, Vector3 unused)
        {
            var tone = LanternRing.Tone(colour);
            LanternLooks.Burst("fx_summon_spirit_spawn", at, tone, 1f);
            LanternLooks.Burst("vfx_raven_feathers", at, tone, 1.2f);
            LanternLooks.Sound("sfx_fallenvalkyrie_alert", at);
            LanternLooks.Flash(at, tone, 8f, 2.5f, 0.6f);
        }

        /// <summary>Valhalla's gate thrown wide: a pillar, a field, rings and the screech over it.</summary>
        private static void ShowMercy(int colour, Vector3 at, Vector3 size)
        {
            var tone = LanternRing.Tone(colour);
            LanternPillar.Raise(at, tone);
            LanternShow.Field(at, tone, 8f, 3f, 2f, 1f, "fx_DvergerMage_Support_start");
            LanternLooks.Burst("fx_DvergerMage_Nova_ring", at + Vector3.up, tone, 1.2f);
            LanternLooks.Burst("vfx_raven_feathers", at + Vector3.up * 3f, tone, 3f);
            LanternLooks.Burst("fx_DvergerMage_Nova_ring", at, tone, 2f);
            LanternLooks.Sound("sfx_fallenvalkyrie_screech", at);
            LanternLooks.Sound("sfx_dverger_heal_start", at);
            LanternLooks.Sound("sfx_Potion_health_large", at);
            LanternLooks.Flash(at + Vector3.up * 5f, tone, 14f, 2.5f, 0.6f);
            LanternLooks.Shake(at, 30f, 1f);
            LanternWave.Ring(at, tone, 15f, 0.8f);
            LanternWave.Ring(at + Vector3.up * 1.5f, tone, 25f, 1f);
        }
    }
}
