/*
 * Runs the w3emit suite as a chain of coroutine steps. Settings are switched on first. A
 * contraption body is then assembled on cleared ground a few metres ahead of the player. Each
 * later step spawns beasts in front of one mouth, runs the body for a few seconds, and compares
 * health, status effects and RuneEmit counters from before and after. All steps share the static
 * _body and _spot, so Setup and Body must run first, and later steps only find parts on the body
 * those two built. Made, Beasts and HeldAt track what each step leaves behind, so Slay can clear
 * creatures between steps and Cleanup can clear the area at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Test suite w3emit: a body gets a cradle, a power cell and the four emitters, and they
    /// are run on the ground. The flame burns a boar and spares a tame one, the frost chills
    /// and slows, the shock comes down on a wet thing, and the beam burns a skeleton. A mirror
    /// turns the beam, and a bellows and a water mouth change what the flame does. Close shots
    /// of the mouths and the beam are saved to disk.
    /// </summary>
    internal static class PilotW3Emit
    {
        /// <summary>
        /// Key under which Register stores the suite and under which each step is run, and the name
        /// of the folder the close shots are written into.
        /// </summary>
        private const string Suite = "w3emit";
        /// <summary>
        /// Kind numbers matched against ContraptionPart.Kind by PartOf and counted with _body.Of.
        /// If they disagree with what the parts report, PartOf returns null and the steps stop at
        /// their first Expect.
        /// </summary>
        private const int BellowsKind = 1;
        private const int WaterKind = 7;
        private const int FlameKind = 23;
        private const int FrostKind = 24;
        private const int SparkKind = 25;
        private const int BeamKind = 26;
        /// <summary>
        /// Every object Build placed. Cleanup removes whatever of it still exists, and Mirror takes
        /// its own mirror out of the list after removing it.
        /// </summary>
        private static readonly List<GameObject> Made = new List<GameObject>();
        /// <summary>
        /// Beasts spawned through Beast, so Slay can remove them at the end of each step. A boar
        /// swapped out in Flame is taken off this list before it is removed.
        /// </summary>
        private static readonly List<Character> Beasts = new List<Character>();
        /// <summary>
        /// Feet position each held beast is pinned to. An entry means a Hold coroutine is already
        /// running for that beast, and removing the entry ends that coroutine on its next frame.
        /// </summary>
        private static readonly Dictionary<Character, Vector3> HeldAt = new Dictionary<Character, Vector3>();
        private static Contraption _body;
        private static Vector3 _spot;
        /// <summary>
        /// Glue request counter. It is incremented before each AskGlue, so the first request
        /// carries 7001 and every later one a new number.
        /// </summary>
        private static int _request = 7000;
        /// <summary>
        /// Count of shot files found on disk after each Shot. It only grows, and Shots expects it
        /// to reach at least four.
        /// </summary>
        private static int _shots;

        /// <summary>
        /// Puts All into the pilot's suite table under Suite, replacing any suite already stored
        /// under that name.
        /// </summary>
        internal static void Register() { TestPilot.Suites[Suite] = All; }

        private static IEnumerator All(TestPilot t)
        {
            // Every setting is written before the first step runs, so the features the steps rely
            // on are on from the start of the suite.
            PilotDev5.Day();
            PilotKit.Cfg("3 - Building", "Grab and glue", true);
            PilotKit.Cfg("3 - Building", "Grab and glue pieces", "Your own pieces");
            PilotKit.Cfg("0 - Features", "Dvergr rune devices", true);
            PilotKit.Cfg("0 - Features", "Device batteries", true);
            PilotKit.Cfg("0 - Features", "Rune bellows", true);
            PilotKit.Cfg("0 - Features", "Rune water mouth", true);
            PilotKit.Cfg("0 - Features", "Contraptions", true);
            PilotKit.Cfg("0 - Features", "Rune emitters", true);
            PilotKit.Cfg("4 - Combat", "Rune flame burns buildings", false);
            PilotKit.Cfg("10 - Sailing", "Rune device top speed", 24f);

            // Steps run strictly in this order and share _body. Every step after Body begins by
            // finding its part on that body and stops at its first Expect when the body or the
            // part is missing.
            yield return t.Run(Suite, "dry flat land with the emitter parts known", c => Setup(c), 150);
            yield return t.Run(Suite, "a body with a cradle, a battery and the four emitters", c => Body(c), 90);
            yield return t.Run(Suite, "the flame burns a boar and spares a tame", c => Flame(c), 40);
            yield return t.Run(Suite, "the frost chills and slows a greydwarf", c => Frost(c), 40);
            yield return t.Run(Suite, "the shock arc hits a wet greydwarf harder", c => Spark(c), 40);
            yield return t.Run(Suite, "the beam burns a skeleton and leaves a boar alone", c => Beam(c), 40);
            yield return t.Run(Suite, "a mirror turns the beam onto a skeleton off to the side", c => Mirror(c), 40);
            yield return t.Run(Suite, "a bellows makes the flame reach further", c => Wind(c), 40);
            yield return t.Run(Suite, "a water mouth turns the flame to steam", c => Steam(c), 40);
            yield return t.Run(Suite, "close shots of the mouths and the beam", c => Shots(c), 90);

            // Cleanup runs only once the last step has returned.
            Cleanup();
        }

        // ---------- helpers ---------------------------------------------------------------------

        private static void Cleanup()
        {
            // The loop walks a copy of Contraption.All, so destroying bodies inside it does not
            // touch the collection being walked. Only bodies within 120 m of _spot are destroyed.
            foreach (Contraption c in new List<Contraption>(Contraption.All))
            {
                if (c != null && Vector3.Distance(c.transform.position, _spot) < 120f)
                {
                    ZNetScene.instance.Destroy(c.gameObject);
                }
            }
            // Objects in Made that were already destroyed compare equal to null in Unity and are
            // skipped.
            foreach (GameObject go in Made)
            {
                if (go != null) PilotKit.Remove(go);
            }
            Made.Clear();
            Slay();
            // A last sweep within 60 m of _spot removes any contraption part or wood floor still
            // standing, including pieces that never went through Made.
            foreach (Piece p in PilotKit.Near<Piece>(_spot, 60f))
            {
                if (p != null && (Contraptions.IsPart(Utils.GetPrefabName(p.gameObject))
                                  || Utils.GetPrefabName(p.gameObject) == "wood_floor"))
                {
                    PilotKit.Remove(p.gameObject);
                }
            }
            // _body is dropped so nothing after the suite reaches a destroyed body.
            _body = null;
        }

        private static void Slay()
        {
            // HeldAt is cleared first, so every Hold coroutine finds its key gone and stops on its
            // next frame, whether or not its beast is still alive.
            HeldAt.Clear();
            foreach (Character c in Beasts)
            {
                if (c != null) PilotKit.Remove(c.gameObject);
            }
            Beasts.Clear();
        }

        private static GameObject Build(string prefab, Vector3 at, Quaternion turn)
        {
            // Returns null when PilotKit.Prefab finds nothing. Every caller checks for that,
            // through an Expect or through GlueOn's no-piece branch.
            GameObject wanted = PilotKit.Prefab(prefab);
            if (wanted == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(
                wanted, at, turn);
            Piece p = go.GetComponent<Piece>();
            // The piece is stamped with the local player as its creator. An object without a Piece
            // is placed without this.
            p?.SetCreator(PilotKit.Me.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
            Made.Add(go);
            return go;
        }

        private static Character Beast(string prefab, Vector3 at, bool tame = false)
        {
            // Only x and z of the given point are kept: the height becomes the ground height there
            // plus 0.3 m. So a point taken at mouth height still puts the beast on the ground.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.3f;
            GameObject go = PilotKit.Spawn(prefab, at);
            Character c = go != null ? go.GetComponent<Character>() : null;
            if (c == null) return null;
            BaseAI ai = go.GetComponent<BaseAI>();
            // The AI is switched off so the beast stays where it was put rather than moving on its
            // own.
            if (ai != null) ai.enabled = false;
            if (tame) c.SetTamed(true);
            Beasts.Add(c);
            return c;
        }

        // Holds a beast at a spot for as long as the test wants. Keep pins it there each
        // frame, HoldAt sets the spot, and the pin follows whatever it is set to, so a beast
        // can be moved while it is held.
        private static void HoldAt(Character beast, Vector3 centre)
        {
            if (beast == null || PilotKit.Me == null) return;
            // The target is offset by the gap between the beast's centre point and its transform,
            // so the centre point, not the feet, lands on centre. For example, a centre point 0.8
            // m above the transform, with centre at y 10, gives feet at y 9.2.
            Vector3 feet = centre - (beast.GetCenterPoint() - beast.transform.position);
            bool fresh = !HeldAt.ContainsKey(beast);
            HeldAt[beast] = feet;
            Keep(beast, feet);
            // Only the first call for a beast starts Hold. Later calls just rewrite HeldAt, which
            // the running Hold reads every frame.
            if (fresh) PilotKit.Me.StartCoroutine(Hold(beast));
        }

        private static void Keep(Character beast, Vector3 at)
        {
            // Both the transform and the rigidbody are written and the velocity is zeroed, so
            // motion from the last physics step does not carry the beast off the pin.
            beast.transform.position = at;
            Rigidbody body = beast.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.position = at;
                body.linearVelocity = Vector3.zero;
            }
        }

        private static IEnumerator Hold(Character beast)
        {
            while (true)
            {
                // The loop ends when the beast is destroyed, dies or loses its HeldAt entry, so
                // Slay or death releases the pin without any other signal.
                if (beast == null || beast.IsDead() || !HeldAt.TryGetValue(beast, out Vector3 at)) break;
                Keep(beast, at);
                yield return null;
            }
        }

        private static ZDOID Id(GameObject go)
        {
            ZNetView nv = go != null ? go.GetComponent<ZNetView>() : null;
            // ZDOID.None stands for no network identity. GlueOn treats it as no anchor and sends
            // no request.
            return nv != null && nv.GetZDO() != null ? nv.GetZDO().m_uid : ZDOID.None;
        }

        private static ZDOID BodyId()
        {
            // Read afresh at each use, so every glue in Body and in the later steps anchors to the
            // body's current network id.
            return _body != null && _body.View != null
                   && _body.View.IsValid() ? _body.View.GetZDO().m_uid : ZDOID.None;
        }

        private static Contraption Nearest(Vector3 at)
        {
            Contraption got = null;
            // best starts at 400, which is a squared distance, so only a body within 20 m of the
            // point can be returned. Of those, the closest wins, and null comes back when none is
            // that close.
            float best = 400f;
            foreach (Contraption c in Contraption.All)
            {
                if (c == null) continue;
                float d = (c.transform.position - at).sqrMagnitude;
                if (d < best) { got = c; best = d; }
            }
            return got;
        }

        // Sticks a placed part onto the anchor and notes whether the piece is gone, so a glue
        // that never lands is visible instead of being waited on for nothing.
        private static IEnumerator GlueOn(GameObject piece, ZDOID anchor, TestPilot.Check c)
        {
            // Either missing input is logged as glue_skipped, and no request is sent.
            if (piece == null || anchor == ZDOID.None)
            {
                c?.Put("glue_skipped", piece == null ? "no piece" : "no anchor");
                yield break;
            }
            string name = Utils.GetPrefabName(piece);
            ZDOID id = Id(piece);
            Vector3 at = piece.transform.position;
            Quaternion turn = piece.transform.rotation;
            // Name, id and pose are read before the one-second wait, so the request below uses the
            // pose the piece was placed with.
            yield return new WaitForSeconds(1.0f);
            // LastSaid is emptied so that any reply text seen in the loop below belongs to this
            // request.
            Contraptions.LastSaid = "";
            // The same position and rotation are passed as both source and target, so the part is
            // glued where it already stands.
            Contraptions.AskGlue(++_request, id, at, turn, at, turn, anchor);
            float waited = 0f;
            // Polls every 0.25 s for at most 5 s, stopping early when the piece's instance is gone
            // or Contraptions reports something. For example, a piece that vanishes before the
            // fourth poll leaves waited at 0.75.
            while (waited < 5f && ZNetScene.instance != null
                   && ZNetScene.instance.FindInstance(id) != null
                   && string.IsNullOrEmpty(Contraptions.LastSaid))
            {
                waited += 0.25f;
                yield return new WaitForSeconds(0.25f);
            }
            // Another half second passes before the final check. gone is judged from the piece's
            // old id, so a piece taken into the body counts as glued.
            yield return new WaitForSeconds(0.5f);
            bool gone = ZNetScene.instance == null || ZNetScene.instance.FindInstance(id) == null;
            c?.Put("gone_" + name, gone);
            // Only a piece still present is noted, with both reply texts, so the log shows why the
            // glue failed.
            if (!gone) c?.Note(name + " did not glue after " + waited + " s, said "
                               + Contraptions.LastSaid + " " + GrabCarry.LastSaid);
        }

        private static ContraptionPart PartOf(int kind)
        {
            if (_body == null) return null;
            // Walks the body's children and returns the first part of that kind. If two parts
            // share a kind, only the first one found is ever used.
            foreach (ContraptionPart p in _body.GetComponentsInChildren<ContraptionPart>())
            {
                if (p != null && p.Kind == kind) return p;
            }
            return null;
        }

        // Where a part shoots from.
        private static Vector3 MouthOf(ContraptionPart part)
        {
            // The offset is in world space, straight up from the part's origin, so the mouth stays
            // 0.4 m above the part however the part is turned.
            return part.transform.position + Vector3.up * 0.4f;
        }

        private static IEnumerator Running(float seconds)
        {
            // AskRun is used as a toggle. One call starts the body, and after the wait it is
            // called again only while the body still reports Running, so a body that stopped on
            // its own is not restarted.
            _body.AskRun();
            yield return new WaitForSeconds(seconds);
            if (_body != null && _body.Running) _body.AskRun();
            // The extra half second lets the stop take hold before the caller reads health and
            // counters.
            yield return new WaitForSeconds(0.5f);
        }

        // ---------- 1  a body ------------------------------------------------------------------

        private static IEnumerator Setup(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // OnLand is awaited first, so the spot below is measured from where the player finally
            // stands.
            yield return PilotDev5.OnLand(c);
            PilotKit.ClearBag();
            PilotKit.Heal(p);
            PilotDev5.ClearAround(p.transform.position, 50f, p);
            Vector3 forward = p.transform.forward;
            forward.y = 0;
            forward.Normalize();
            // The spot is 8 m ahead along the player's facing flattened to the ground plane. For
            // example, a player at (100, 30, 200) facing +z gives (100, 30, 208) before y is
            // replaced with the ground height there.
            _spot = p.transform.position + forward * 8f;
            _spot.y = ZoneSystem.instance.GetGroundHeight(_spot);
            c.Put("spot", _spot.ToString("F1"));
            c.Put("cleared", PilotDev5.ClearGrowth(_spot, 30f));
            c.Put("emitters_on", RuneEmit.On);
            // Each part prefab and rune item is recorded for the log, but the Expect calls below
            // require only a subset of them.
            foreach (string name in new[] { "MP_Part_Eldmunnr", "MP_Part_Hrimmunnr",
                                            "MP_Part_Gneistmunnr", "MP_Part_Ljosgeisli",
                                            "MP_Part_Spegill" })
            {
                c.Put("piece_" + name, ZNetScene.instance.GetPrefab(name) != null);
            }
            foreach (string name in new[] { "MP_Rune_Eldmunnr", "MP_Rune_Hrimmunnr",
                                            "MP_Rune_Gneistmunnr", "MP_Rune_Ljosgeisli" })
            {
                c.Put("item_" + name, ObjectDB.instance.GetItemPrefab(name) != null);
            }
            c.Expect(Contraptions.On, "contraptions are not on");
            c.Expect(RuneEmit.On, "rune emitters are not on");
            c.Expect(ZNetScene.instance.GetPrefab("MP_Part_Eldmunnr") != null
                     && ZNetScene.instance.GetPrefab("MP_Part_Ljosgeisli") != null
                     && ZNetScene.instance.GetPrefab("MP_Part_Spegill") != null,
                     "an emitter part piece is missing");
            c.Expect(ObjectDB.instance.GetItemPrefab("MP_Rune_Eldmunnr") != null
                     && ObjectDB.instance.GetItemPrefab("MP_Rune_Ljosgeisli") != null,
                     "an emitter item is missing");
        }

        private static IEnumerator Body(TestPilot.Check c)
        {
            Player p = PilotKit.Me;
            // Flat drops the pitch of the player's facing, so the rotation is yaw only and the
            // floors lie level.
            Quaternion aimed = Quaternion.LookRotation(Flat(p.transform.forward));
            Vector3 floor = Vector3.up * 0.6f;
            GameObject a = Build("wood_floor", _spot + floor, aimed);
            // The second floor sits 2 m along the first floor's local x, because multiplying by
            // aimed turns the offset into the player's facing frame.
            GameObject b = Build("wood_floor", _spot + floor + aimed * new Vector3(2f, 0f, 0f), aimed);
            if (!c.Expect(a != null && b != null, "no wood floor")) yield break;
            // Gluing floor b onto floor a is what produces a contraption body. Nearest then takes
            // the one within 20 m of _spot.
            yield return GlueOn(b, Id(a), c);
            _body = Nearest(_spot);
            if (!c.Expect(_body != null, "no contraption body appeared")) yield break;
            Transform t = _body.transform;
            // A cradle in the middle of the body and one emitter of every kind around it.
            yield return GlueOn(Build("MP_Part_Vogga", t.TransformPoint(new Vector3(1.0f, 0.1f, 0f)), t.rotation), BodyId(), c);
            // Offsets are in the body's own frame: flame at +z facing forward, frost at -x turned
            // -90, shock at +x turned +90, and beam at -z turned 180. Each mouth therefore points
            // outward along a different side of the body.
            yield return GlueOn(Build("MP_Part_Eldmunnr", t.TransformPoint(new Vector3(0f, 0.1f, 0.7f)), t.rotation), BodyId(), c);
            yield return GlueOn(Build("MP_Part_Hrimmunnr", t.TransformPoint(new Vector3(-0.7f, 0.1f, 0f)), t.rotation * Quaternion.Euler(0f, -90f, 0f)), BodyId(), c);
            yield return GlueOn(Build("MP_Part_Gneistmunnr", t.TransformPoint(new Vector3(2.7f, 0.1f, 0f)), t.rotation * Quaternion.Euler(0f, 90f, 0f)), BodyId(), c);
            yield return GlueOn(Build("MP_Part_Ljosgeisli", t.TransformPoint(new Vector3(2f, 0.1f, -0.7f)), t.rotation * Quaternion.Euler(0f, 180f, 0f)), BodyId(), c);
            // The big cell is given to the player and used on the body. used is false when the
            // item is missing or UseItem refuses it.
            ItemDrop.ItemData cell = PilotKit.Give("MP_DeviceBatteryBig", 1);
            bool used = cell != null && _body.UseItem(p, cell);
            yield return new WaitForSeconds(1.5f);
            c.Put("said", Contraptions.LastSaid);
            c.Put("parts", _body.Count);
            c.Put("flames", _body.Of(FlameKind));
            c.Put("frosts", _body.Of(FrostKind));
            c.Put("sparks", _body.Of(SparkKind));
            c.Put("beams", _body.Of(BeamKind));
            c.Put("power", _body.Power);
            c.Put("units", PilotKit.F(_body.Units));
            ContraptionPart flame = PartOf(FlameKind);
            c.Put("mouth_over_ground", flame != null
                ? PilotKit.F(MouthOf(flame).y - ZoneSystem.instance.GetGroundHeight(MouthOf(flame)))
                : "none");
            c.Put("hover", PilotKit.Plain(_body.GetHoverText()));
            // Seven parts means the two floors, the cradle and the four emitters all ended up in
            // one body.
            c.Expect(_body.Count == 7, "the body does not hold seven parts");
            c.Expect(_body.Of(FlameKind) == 1 && _body.Of(FrostKind) == 1
                     && _body.Of(SparkKind) == 1 && _body.Of(BeamKind) == 1,
                     "an emitter did not glue on as its kind");
            // The check asks for Power to be exactly 2 once the big cell is used.
            c.Expect(used && _body.Power == 2, "the big battery did not seat");
        }

        // ---------- 2  the flame, then how the frost and the shock meet a thing --------------

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0;
            // The vertical part is dropped and the rest normalised. A vector that was straight up,
            // or zero, falls back to Vector3.forward, so (0, 1, 0) gives (0, 0, 1).
            return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
        }

        // Tough, so a stray tick cannot kill it and the health asserts mean the mouth behaved.
        private static void Tough(Character beast)
        {
            if (beast == null) return;
            // Max and current health are both set to 100, so every beast given this starts each
            // check from the same known health.
            beast.SetMaxHealth(100f);
            beast.SetHealth(100f);
        }

        // A boar standing in the cone loses a fire tick and burns; a tame boar next to it is
        // never hurt.
        private static IEnumerator Flame(TestPilot.Check c)
        {
            ContraptionPart part = PartOf(FlameKind);
            if (!c.Expect(_body != null && part != null && _body.Power != 0, "no powered body with a flame mouth"))
                yield break;
            Vector3 ahead = Flat(part.transform.forward);
            // The boar stands 3.5 m out along the mouth's flattened facing. The tame stands 2.5 m
            // out and 0.6 m to the right, since up crossed with ahead points right in Unity's
            // frame.
            Character boar = Beast("Boar", MouthOf(part) + ahead * 3.5f);
            Character tame = Beast("Boar", MouthOf(part) + ahead * 2.5f
                                   + Vector3.Cross(Vector3.up, ahead) * 0.6f, true);
            Tough(boar);
            Tough(tame);
            yield return new WaitForSeconds(1f);
            if (!c.Expect(boar != null && tame != null, "no boars")) yield break;
            if (boar.IsDead() || boar.GetHealth() < boar.GetMaxHealth() - 0.5f)
            {
                // A boar hurt or dead before the mouth ran is swapped for a fresh one, so the
                // health is counted off a boar known to be whole.
                c.Put("first_boar", boar.IsDead() ? "died before the mouth ran"
                      : "hurt before the mouth ran, " + PilotKit.F(boar.GetHealth()));
                Beasts.Remove(boar);
                PilotKit.Remove(boar.gameObject);
                boar = Beast("Boar", MouthOf(part) + ahead * 4.5f);
                Tough(boar);
                yield return new WaitForSeconds(1f);
                if (!c.Expect(boar != null && !boar.IsDead(), "the second boar is gone too")) yield break;
            }
            // Health and the RuneEmit counters are captured here, so the checks below use
            // differences and ignore hits from earlier steps.
            float health = boar.GetHealth();
            float tameHealth = tame.GetHealth();
            int burnt = RuneEmit.Burnt, spared = RuneEmit.Spared;
            float units = _body.Units;
            // The cone test takes the mouth-to-centre offset of the boar and a reach of 6 m. The
            // result is only logged and expected, so a boar placed outside the cone fails the step
            // openly.
            bool inCone = RuneEmitMath.InCone(ahead.x, ahead.y, ahead.z,
                                              boar.GetCenterPoint().x - MouthOf(part).x,
                                              boar.GetCenterPoint().y - MouthOf(part).y,
                                              boar.GetCenterPoint().z - MouthOf(part).z,
                                              6f);
            c.Put("boar_in_cone", inCone);
            yield return Running(3.0f);
            bool dead = boar == null || boar.IsDead();
            float left = dead ? 0f : boar.GetHealth();
            bool burning = !dead && boar.GetSEMan() != null && boar.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning);
            c.Put("boar_dead", dead);
            c.Put("health_before", PilotKit.F(health));
            c.Put("health_after", PilotKit.F(left));
            c.Put("burning", burning);
            c.Put("burnt_ticks", RuneEmit.Burnt - burnt);
            c.Put("spared", RuneEmit.Spared - spared);
            c.Put("tame_before", PilotKit.F(tameHealth));
            c.Put("tame_after", tame != null ? PilotKit.F(tame.GetHealth()) : "gone");
            c.Put("units_burnt", PilotKit.F(units - _body.Units));
            c.Put("emits", _body.Emits);
            c.Expect(inCone, "the boar did not stand in the flame cone");
            c.Expect(RuneEmit.Burnt - burnt > 0, "the flame mouth never hit the boar");
            // A fire tick is taken as 5 points, with 0.01 allowed for rounding. For example, 100
            // before needs 95.01 or less after, unless the boar died.
            c.Expect(dead || left <= health - 5f + 0.01f, "the boar did not lose a fire tick of 5");
            c.Expect(dead || burning, "the boar is not burning with the game's own fire");
            c.Expect(tame != null && !tame.IsDead() && Mathf.Abs(tame.GetHealth() - tameHealth) < 0.01f,
                     "the tame in the cone was hurt");
            c.Expect(RuneEmit.Spared - spared > 0, "the tame was never seen and spared");
            // Units fall while the body runs, and the three-second run with all four emitters must
            // use up more than ten.
            c.Expect(units - _body.Units > 10f, "three seconds of four emitters burnt less than ten units");
            // Slay ends the step, so the next one starts with no beasts and no pins.
            Slay();
        }

        // The speed the game gives a thing right now, through its own status mods.
        // 1 when nothing slows it.
        private static float Pace(Character beast)
        {
            // Starts at 1 and lets the status effects scale it, so a slowed beast reads below 1.
            // Frost compares one reading taken before the run with one taken after it.
            float speed = 1f;
            if (beast != null && beast.GetSEMan() != null)
            {
                beast.GetSEMan().ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
            }
            return speed;
        }

        private static IEnumerator Frost(TestPilot.Check c)
        {
            ContraptionPart part = PartOf(FrostKind);
            if (!c.Expect(_body != null && part != null, "no body with a frost mouth")) yield break;
            Vector3 ahead = Flat(part.transform.forward);
            Character dwarf = Beast("Greydwarf_Elite", MouthOf(part) + ahead * 4f);
            yield return new WaitForSeconds(1f);
            if (!c.Expect(dwarf != null, "no greydwarf")) yield break;
            float health = dwarf.GetHealth();
            float speed = Pace(dwarf);
            int frosted = RuneEmit.Frosted;
            yield return Running(2f);
            bool dead = dwarf == null || dwarf.IsDead();
            StatusEffect eff = !dead && dwarf.GetSEMan() != null
                             ? dwarf.GetSEMan().GetStatusEffect(SEMan.s_statusEffectFrost) : null;
            c.Put("dead", dead);
            c.Put("health_before", PilotKit.F(health));
            c.Put("health_after", dead ? "0" : PilotKit.F(dwarf.GetHealth()));
            c.Put("frost_ticks", RuneEmit.Frosted - frosted);
            c.Put("frost_effect", eff != null);
            c.Put("frost_ttl", eff != null ? PilotKit.F(eff.m_ttl) : "none");
            c.Put("speed_before", PilotKit.F(speed));
            c.Put("speed_after", dead ? "dead" : PilotKit.F(Pace(dwarf)));
            c.Expect(RuneEmit.Frosted - frosted > 0, "the frost mouth never hit the greydwarf");
            // A frost tick is taken as 6 points. For example, 150 before must fall to 144.01 or
            // less.
            c.Expect(dead || dwarf.GetHealth() <= health - 6f + 0.01f, "the greydwarf did not lose a frost tick of 6");
            c.Expect(dead || eff != null, "the greydwarf has no frost effect, so it is not slowed");
            // Slowed means the pace read now is below the pace read before the run by more than
            // 0.01.
            c.Expect(dead || Pace(dwarf) < speed - 0.01f, "the frosted greydwarf runs as fast as before");
            Slay();
        }

        // The greydwarf is soaked first, so the shock lands its wet tick; the dry tick is only
        // put down for comparison.
        private static IEnumerator Spark(TestPilot.Check c)
        {
            ContraptionPart part = PartOf(SparkKind);
            if (!c.Expect(_body != null && part != null, "no body with a shock mouth")) yield break;
            Vector3 ahead = Flat(part.transform.forward);
            Character dwarf = Beast("Greydwarf_Elite", MouthOf(part) + ahead * 4f);
            yield return new WaitForSeconds(1f);
            if (!c.Expect(dwarf != null, "no greydwarf")) yield break;
            // Wet is added, with resetTime set, just before the health snapshot and the run.
            dwarf.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, resetTime: true);
            float health = dwarf.GetHealth();
            int sparked = RuneEmit.Sparked;
            yield return Running(1.2f);
            bool dead = dwarf == null || dwarf.IsDead();
            // A dead greydwarf counts as having lost all the health it had at the snapshot.
            float lost = dead ? health : health - dwarf.GetHealth();
            c.Put("dead", dead);
            c.Put("lost", PilotKit.F(lost));
            c.Put("spark_ticks", RuneEmit.Sparked - sparked);
            // Both tick sizes come from RuneEmitMath.Hit, with the wet flag set and cleared. Only
            // the wet one is used in the check below.
            c.Put("wet_tick", PilotKit.F(RuneEmitMath.Hit(SparkKind, true, false)));
            c.Put("dry_tick", PilotKit.F(RuneEmitMath.Hit(SparkKind, false, false)));
            c.Expect(RuneEmit.Sparked - sparked > 0, "the shock mouth never hit the greydwarf");
            // Passing needs a loss of at least one wet tick, less 0.01.
            c.Expect(lost >= RuneEmitMath.Hit(SparkKind, true, false) - 0.01f,
                     "a wet greydwarf lost less than one wet shock tick");
            Slay();
        }

        // ---------- 3  the beam, then a mirror in its line -------------------------------------

        private static IEnumerator Beam(TestPilot.Check c)
        {
            ContraptionPart part = PartOf(BeamKind);
            if (!c.Expect(_body != null && part != null, "no body with a light beam")) yield break;
            Vector3 ahead = Flat(part.transform.forward);
            // The boar stands between the mouth and the skeleton, 4 m against 9 m out. The checks
            // need the beam to leave the boar whole and still reach the skeleton.
            Character boar = Beast("Boar", MouthOf(part) + ahead * 4f);
            Character bones = Beast("Skeleton", MouthOf(part) + ahead * 9f);
            yield return new WaitForSeconds(1f);
            if (!c.Expect(boar != null && bones != null, "no boar or skeleton")) yield break;
            Vector3 from = MouthOf(part);
            // ahead is replaced by RuneEmit.Aim of the part's facing, which can carry pitch. The
            // skeleton is held 9 m along that line, so its centre sits on the aimed beam rather
            // than on the flattened direction.
            ahead = RuneEmit.Aim(part.transform.forward);
            HoldAt(bones, from + ahead * 9f);
            yield return new WaitForSeconds(0.2f);
            Vector3 rel = bones.GetCenterPoint() - from;
            // InBeam takes the aim and the mouth-to-centre offset with a 20 m range, and the 9 m
            // hold lies inside it.
            bool inBeam = RuneEmitMath.InBeam(ahead.x, ahead.y, ahead.z, rel.x, rel.y, rel.z, 20f);
            c.Put("skeleton_in_beam", inBeam);
            c.Put("skeleton_off_line", PilotKit.F(bones.GetCenterPoint().y - from.y));
            c.Put("part_pitch", PilotKit.F(part.transform.forward.y));
            c.Put("aim_pitch", PilotKit.F(RuneEmit.Aim(part.transform.forward).y));
            float boarHealth = boar.GetHealth();
            float health = bones.GetHealth();
            int beamed = RuneEmit.Beamed;
            yield return Running(2f);
            bool dead = bones == null || bones.IsDead();
            // The beam counts as seen when its line has at least two points, a start and an end.
            bool seen = part.Line != null && part.Line.positionCount >= 2;
            c.Put("skeleton_dead", dead);
            c.Put("skeleton_before", PilotKit.F(health));
            c.Put("skeleton_after", dead ? "0" : PilotKit.F(bones.GetHealth()));
            c.Put("boar_before", PilotKit.F(boarHealth));
            c.Put("boar_after", boar != null && !boar.IsDead() ? PilotKit.F(boar.GetHealth()) : "dead");
            c.Put("beam_ticks", RuneEmit.Beamed - beamed);
            c.Put("line", seen);
            c.Expect(inBeam, "the skeleton does not stand in the beam line");
            c.Expect(RuneEmit.Beamed - beamed > 0, "the beam never touched anything");
            // A beam tick is taken as at least 8 points, with 0.01 allowed for rounding.
            c.Expect(dead || bones.GetHealth() <= health - 8f + 0.01f, "the skeleton did not lose a beam tick of 8 or more");
            c.Expect(boar != null && !boar.IsDead() && Mathf.Abs(boar.GetHealth() - boarHealth) < 0.01f,
                     "the beam hurt a boar, it should only burn things of the dark");
            c.Expect(seen, "the beam has no line to see");
            Slay();
        }

        // A mirror in the beam's line turns it, and a skeleton standing off the turned line
        // tells whether the bounce was real. The mirror is removed after.
        private static IEnumerator Mirror(TestPilot.Check c)
        {
            ContraptionPart part = PartOf(BeamKind);
            if (!c.Expect(_body != null && part != null, "no body with a light beam")) yield break;
            Vector3 ahead = Flat(part.transform.forward);
            // side points to the right of ahead.
            Vector3 side = Vector3.Cross(Vector3.up, ahead).normalized;
            Vector3 at = MouthOf(part) + ahead * 8f;
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            // The mirror faces halfway between ahead and left. For example, ahead (0, 0, 1) and
            // side (1, 0, 0) give a facing of (-0.71, 0, 0.71).
            GameObject mirror = Build("MP_Part_Spegill", at,
                Quaternion.LookRotation((ahead - side).normalized));
            // The skeleton starts 5 m to the right of the mirror, off the straight beam. It is
            // moved onto the planned turn further down.
            Character bones = Beast("Skeleton", at + side * 5f);
            yield return new WaitForSeconds(1.5f);
            if (!c.Expect(mirror != null && bones != null, "no mirror or skeleton")) yield break;
            // The mirror stands on the ground, so it is lifted until its box is centred on the
            // mouth's height.
            RuneMirror glass = mirror.GetComponentInChildren<RuneMirror>();
            Bounds box = glass != null ? glass.Box : new Bounds();
            // low is the height gap from the mirror box's centre to the mouth, and only a gap over
            // 0.1 m moves the mirror. For example, a mouth at y 31.2 and a box centre at 30.5 lift
            // it 0.7 m. Without a RuneMirror, the default empty Bounds is only logged.
            float low = MouthOf(part).y - box.center.y;
            if (glass != null && Mathf.Abs(low) > 0.1f)
            {
                mirror.transform.position += Vector3.up * low;
                // One frame passes so that the box is read again at the mirror's new height.
                yield return null;
                box = glass.Box;
            }
            c.Put("mirror_lifted", PilotKit.F(low));
            c.Put("mirror_found", glass != null);
            c.Put("mirror_bounds", box.min.y.ToString("F2") + " to " + box.max.y.ToString("F2"));
            c.Put("beam_height", PilotKit.F(MouthOf(part).y));
            Vector3 from = MouthOf(part);
            ahead = RuneEmit.Aim(part.transform.forward);
            // The nearest mirror face along the aimed line within 20 m gives the hit distance. The
            // planned turn stays as side when no face is met or Reflect returns false.
            Transform face = RuneMirror.Nearest(from, ahead, 20f, out float dist);
            Vector3 hit = from + ahead * dist;
            Vector3 turn = side;
            if (face != null && RuneEmitMath.Reflect(ahead.x, ahead.y, ahead.z,
                                                     face.forward.x, face.forward.y, face.forward.z,
                                                     out float tx, out float ty, out float tz))
            {
                turn = new Vector3(tx, ty, tz).normalized;
            }
            c.Put("mirror_met", face != null);
            c.Put("planned_turn", turn.ToString("F2") + " from " + hit.ToString("F1"));
            // The skeleton is held 4 m along the planned bounce, measured from the hit point.
            HoldAt(bones, hit + turn * 4f);
            yield return new WaitForSeconds(0.2f);
            c.Put("skeleton_at", bones.GetCenterPoint().ToString("F1"));
            int bounced = RuneEmit.Bounced;
            float before = bones.GetHealth();
            int beamed = RuneEmit.Beamed;
            yield return Running(2f);
            bool dead = bones == null || bones.IsDead();
            // If the beam bounced but the skeleton was not hurt, it is moved onto the line the
            // beam really took and the beam runs again.
            if (!dead && RuneEmit.Bounced - bounced > 0 && bones.GetHealth() >= before - 0.5f
                && part.Line != null && part.Line.positionCount >= 3)
            {
                // Line points 1 and 2 are read as the bounce point and the end of the turned beam,
                // so the skeleton is moved 4 m along the line actually drawn.
                Vector3 startAt = part.Line.GetPosition(1);
                Vector3 dir = (part.Line.GetPosition(2) - startAt).normalized;
                Vector3 spot = startAt + dir * 4f;
                c.Put("turned_beam", dir.ToString("F2") + " from " + startAt.ToString("F1"));
                c.Put("skeleton_moved_to", spot.ToString("F1"));
                HoldAt(bones, spot);
                yield return new WaitForSeconds(0.5f);
                // Health is read again so that only the second run counts.
                before = bones.GetHealth();
                yield return Running(2f);
                dead = bones == null || bones.IsDead();
            }
            c.Put("bounces", RuneEmit.Bounced - bounced);
            c.Put("beam_ticks", RuneEmit.Beamed - beamed);
            c.Put("skeleton_dead", dead);
            c.Put("skeleton_before", PilotKit.F(before));
            c.Put("skeleton_after", dead ? "0" : PilotKit.F(bones.GetHealth()));
            c.Put("line_points", part.Line != null ? part.Line.positionCount : 0);
            c.Expect(RuneEmit.Bounced - bounced > 0, "the beam never met the mirror");
            c.Expect(dead || bones.GetHealth() < before - 0.5f, "the turned beam did not reach the skeleton beside the mirror");
            // A missing line passes this check, while a line that is present must have three or
            // more points.
            c.Expect(part.Line == null || part.Line.positionCount >= 3, "the beam line does not show the bend");
            Slay();
            PilotKit.Remove(mirror);
            // The mirror is taken out of Made too, so Cleanup does not visit it again.
            Made.Remove(mirror);
        }

        // ---------- 4  the bellows and the water mouth -----------------------------------------

        // A bellows rides on the body and the flame reaches a boar seven and a half metres out.
        private static IEnumerator Wind(TestPilot.Check c)
        {
            ContraptionPart part = PartOf(FlameKind);
            if (!c.Expect(_body != null && part != null, "no body with a flame mouth")) yield break;
            Transform t = _body.transform;
            // The bellows is glued at local (1.0, 0.1, -0.7), pitched -90 degrees about x,
            // anchored to the body's current id.
            yield return GlueOn(Build("MP_Part_Vindbelgr", t.TransformPoint(new Vector3(1.0f, 0.1f, -0.7f)),
                                      t.rotation * Quaternion.Euler(-90f, 0f, 0f)), BodyId(), c);
            // The flame part is looked up again after the glue, and the boar is placed from its
            // current mouth.
            part = PartOf(FlameKind);
            Vector3 ahead = Flat(part.transform.forward);
            // At 7.5 m the boar stands beyond the 6 m reach used for the cone in Flame. The reach
            // with wind is logged next to the result.
            Character boar = Beast("Boar", MouthOf(part) + ahead * 7.5f);
            yield return new WaitForSeconds(1f);
            if (!c.Expect(boar != null, "no boar")) yield break;
            float health = boar.GetHealth();
            int burnt = RuneEmit.Burnt;
            yield return Running(2.5f);
            bool dead = boar == null || boar.IsDead();
            c.Put("fans", _body.Of(BellowsKind));
            c.Put("reach_with_wind", PilotKit.F(RuneEmitMath.Reach(FlameKind, true)));
            c.Put("boar_dead", dead);
            c.Put("health_before", PilotKit.F(health));
            c.Put("health_after", dead ? "0" : PilotKit.F(boar.GetHealth()));
            c.Put("burnt_ticks", RuneEmit.Burnt - burnt);
            c.Expect(_body.Of(BellowsKind) == 1, "the bellows did not glue on");
            // Passing needs new burn ticks and, unless the boar died, a health loss of more than
            // 0.5.
            c.Expect(RuneEmit.Burnt - burnt > 0 && (dead || boar.GetHealth() < health - 0.5f),
                     "with a bellows the flame did not reach a boar seven and a half metres out");
            Slay();
        }

        // A water mouth rides on the body: the flame turns to steam and the boar in front of it
        // is not burnt.
        private static IEnumerator Steam(TestPilot.Check c)
        {
            ContraptionPart part = PartOf(FlameKind);
            if (!c.Expect(_body != null && part != null, "no body with a flame mouth")) yield break;
            Transform t = _body.transform;
            // The water mouth goes at local (0, 0.1, -0.7), turned 180 degrees, on the side of the
            // body opposite the flame mouth.
            yield return GlueOn(Build("MP_Part_Vatnsmunnr", t.TransformPoint(new Vector3(0f, 0.1f, -0.7f)),
                                      t.rotation * Quaternion.Euler(0f, 180f, 0f)), BodyId(), c);
            part = PartOf(FlameKind);
            Vector3 ahead = Flat(part.transform.forward);
            // At 3 m the boar stands closer than the 3.5 m at which Flame expected a burn.
            Character boar = Beast("Boar", MouthOf(part) + ahead * 3.0f);
            yield return new WaitForSeconds(1f);
            if (!c.Expect(boar != null, "no boar")) yield break;
            float health = boar.GetHealth();
            int burnt = RuneEmit.Burnt, steamed = RuneEmit.Steamed;
            yield return Running(2f);
            bool dead = boar == null || boar.IsDead();
            c.Put("waters", _body.Of(WaterKind));
            c.Put("steam_puffs", RuneEmit.Steamed - steamed);
            c.Put("burnt_ticks", RuneEmit.Burnt - burnt);
            c.Put("boar_dead", dead);
            c.Put("health_before", PilotKit.F(health));
            c.Put("health_after", dead ? "0" : PilotKit.F(boar.GetHealth()));
            c.Expect(_body.Of(WaterKind) == 1, "the water mouth did not glue on");
            c.Expect(RuneEmit.Steamed - steamed > 0, "the flame never turned to steam");
            // Quenched means no burn ticks at all, a living boar, and health unchanged within
            // 0.01.
            c.Expect(RuneEmit.Burnt - burnt == 0 && !dead && Mathf.Abs(boar.GetHealth() - health) < 0.01f,
                     "the quenched flame still burnt the boar");
            Slay();
        }

        // ---------- 5  the shots the test asked for ---------------------------------------------

        private static string ShotFile(string name)
        {
            // The .. climbs out of OutDir before shots is added, and CreateDirectory leaves an
            // existing folder as it is. For example, an OutDir of /run/out gives
            // /run/shots/w3emit/w3emit_mouths_front.png.
            string dir = Path.GetFullPath(Path.Combine(TestPilot.Instance.OutDir, "..", "shots", Suite));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "w3emit_" + name + ".png");
        }

        private static IEnumerator Shot(TestPilot.Check c, string name, Vector3 focus, float turn, float far, float up)
        {
            string file = ShotFile(name);
            // Vista is handed the file path, and the shot counts only if that file exists
            // afterwards, so a failed capture keeps _shots below what Shots expects.
            yield return PilotSoak.Vista(name, focus, turn, far, up, c, null, 1.25f, file);
            if (File.Exists(file)) _shots++;
        }

        private static IEnumerator Shots(TestPilot.Check c)
        {
            if (!c.Expect(_body != null, "no body")) yield break;
            ContraptionPart flame = PartOf(FlameKind);
            ContraptionPart beam = PartOf(BeamKind);
            // A greydwarf 4 m in front of the flame mouth and a skeleton 9 m along the beam stand
            // in view for the shots. No checks are made on them, and Slay removes them at the end.
            if (flame != null) Beast("Greydwarf_Elite", MouthOf(flame) + Flat(flame.transform.forward) * 4f, false);
            if (beam != null) Beast("Skeleton", MouthOf(beam) + Flat(beam.transform.forward) * 9f);
            yield return new WaitForSeconds(1f);
            // The body is started once and left running through all four shots, then stopped only
            // if it still reports Running.
            _body.AskRun();
            yield return new WaitForSeconds(1.5f);
            // Each shot's turn is added to the body's yaw, so the same four views frame the same
            // sides of the body however it was placed.
            float yaw = _body.transform.eulerAngles.y;
            Vector3 focus = _body.transform.position + Vector3.up * 0.8f;
            yield return Shot(c, "mouths_front", focus, yaw + 25f, 7f, 2.5f);
            yield return Shot(c, "mouths_side", focus, yaw + 100f, 6f, 2f);
            yield return Shot(c, "beam_behind", focus, yaw + 200f, 9f, 2.5f);
            yield return Shot(c, "beam_low", focus, yaw + 160f, 5f, 0.8f);
            if (_body.Running) _body.AskRun();
            yield return new WaitForSeconds(0.5f);
            c.Put("shots_taken", _shots);
            // All four shots must have left a file on disk.
            c.Expect(_shots >= 4, "not every close shot landed on disk");
            Slay();
        }
    }
}
