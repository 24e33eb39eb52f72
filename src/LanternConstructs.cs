/*
 * Builds the Lantern Ring's five construct prefabs and two status effects, and registers the
 * ring's powers, movement, tick, state flags and effect handlers with LanternPowers. Register runs
 * once: each prefab goes through Make, whose build callback adds the geometry before Make attaches
 * the life, sound and burst. A cast runs against the wearer and records its progress in static
 * timers (dash, chain, orb, beam, fist charge), and Move, Tick and Bits read those timers. Effects
 * go out as an Fx id with a colour and two vectors, and the Show handler registered for that id
 * draws them. Delayed blows wait in Later until Tick runs them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// What the Lantern Ring calls into the world. There are five prefabs (wall, fist,
    /// bridge, spikes and dome), and each carries its own sound, burst and life span.
    /// There are also two status effects, and the cast, hold, movement, tick and effect
    /// handlers that the ring's powers register with LanternPowers.
    ///
    /// The constructs are unsaved world objects. Their ZNetView is not persistent.
    /// </summary>
    internal static class LanternConstructs
    {
        /// <summary>
        /// Prefab names that Make registers and Spawn looks up through PrefabManager. The last two
        /// name the status effects that MakeStatus creates.
        /// </summary>
        internal const string WallName = "MP_LanternRing_Wall";
        internal const string FistName = "MP_LanternRing_Fist";
        internal const string BridgeName = "MP_LanternRing_Bridge";
        internal const string SpikesName = "MP_LanternRing_Spikes";
        internal const string DomeName = "MP_LanternRing_Dome";
        internal const string SnaredName = "MP_LanternRing_Snared";
        internal const string ShelteredName = "MP_LanternRing_Sheltered";

        /// <summary>Poses the ring plays on the wearer.</summary>
        internal const int PosePush = 1, PoseSlam = 2, PoseSweep = 3, PoseDash = 4,
                           PoseThrust = 5, PoseSummon = 6, PoseCrouch = 7, PoseRaise = 8,
                           PoseBeam = 9, PoseBolt = 10, PoseCharge = 11, PoseUltimate = 12;

        /// <summary>
        /// Effect ids. Register pairs each id with exactly one Show handler, and casts send them
        /// through LanternPowers.Fx.
        /// </summary>
        private const int FxDash = 101, FxChain = 102, FxBolt = 103, FxOrb = 104, FxBeam = 105,
                          FxShot = 106, FxSlam = 107, FxRoots = 108, FxPillar = 109,
                          FxGather = 110, FxRooted = 111, FxShove = 112, FxClip = 113;

        /// <summary>
        /// Tuning values. Several are also used outside their names: ChainSpeed is the wall panels'
        /// turn in degrees, OrbEvery is the fist core's height and the Sheltered life span,
        /// BeamDrain is the spikes' Rest, and ShotReach is the wrath ring's pierce damage. Changing
        /// one of these changes every place that uses it.
        /// </summary>
        private const float WallLife = 6f, FistReach = 18f, FistRadius = 3.5f, FistFull = 1.4f,
                            FistMost = 2.6f, BridgeLife = 15f, BridgeLength = 10f, DashTime = .25f,
                            DashSpeed = 28, ChainReach = 30, ChainSpeed = 22f, ChainTime = 1.5f,
                            LightFoe = 600, OrbLife = 15f, OrbRange = 15, OrbEvery = 1.2f,
                            SpikeReach = 18f, SpikeLife = 6f,
                            DomeLife = 10f, BeamReach = 25, BeamDrain = 12f, BeamEvery = .2f,
                            ShotReach = 40, WrathRadius = 11, WallModelWidth = 2.6f,
                            BridgeModelLength = BridgeLength, SpikeModelWidth = .76f,
                            SpikeModelTall = 1.48f, DomeModelRadius = 3.12f;

        /// <summary>
        /// DomeRadius sets the size of the dome's look and the radius of the shove that Dome gives
        /// on casting.
        /// </summary>
        internal const float SpikeRadius = 4f, DomeRadius = 5f;

        /// <summary>
        /// These are set in MakeStatus only when ItemManager accepts the effect, and stay null
        /// otherwise.
        /// </summary>
        internal static StatusEffect Snared, Sheltered;

        /// <summary>What a construct will stand on.</summary>
        internal static int SolidMask => _solid != 0 ? _solid
            : (_solid = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain",
                                          "vehicle"));

        /// <summary>What a blow looks for: the solid layers plus characters and hitboxes.</summary>
        internal static int StruckMask => _struck != 0 ? _struck
            : (_struck = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain",
                                           "vehicle", "character", "character_net", "character_ghost",
                                           "hitbox", "character_noenv"));

        /// <summary>
        /// Cached layer masks for SolidMask and StruckMask. A value of 0 means the mask has not
        /// been computed yet.
        /// </summary>
        private static int _solid, _struck;
        /// <summary>
        /// Guard for Register.
        /// </summary>
        private static bool _made;
        /// <summary>
        /// Time until which Move drives a dash. Setting it to 0 ends the dash at once.
        /// </summary>
        private static float _dashUntil;
        /// <summary>
        /// Normalised direction of the current dash. Move multiplies it by DashSpeed.
        /// </summary>
        private static Vector3 _dashWay;
        /// <summary>
        /// End time of a chain pull. Move clears it early when the wearer comes within 2 m of the
        /// target or dies.
        /// </summary>
        private static float _chainUntil;
        /// <summary>
        /// World point that a chain pull drags the wearer towards.
        /// </summary>
        private static Vector3 _chainTo;
        /// <summary>
        /// Time at which the orb ends. Bits and Tick both compare Time.time against it.
        /// </summary>
        private static float _orbUntil;
        /// <summary>
        /// Earliest time at which Tick may fire the orb's next shot.
        /// </summary>
        private static float _orbNext;
        /// <summary>
        /// Earliest time at which the beam may strike again. This limits the beam to one blow per
        /// BeamEvery.
        /// </summary>
        private static float _beamNext;
        /// <summary>
        /// Time of the last beam impact sound. It holds that sound to at most one every 0.6 s.
        /// </summary>
        private static float _beamSoundAt;
        /// <summary>
        /// Time at which the full-charge cue played. A value of 0 means that the current charge has
        /// not reached full yet.
        /// </summary>
        private static float _chargeSoundAt;

        /// <summary>
        /// Order matters: prefabs first, then the two status effects, then the power slots, mover,
        /// tick and Show handlers that reference them.
        /// </summary>
        internal static void Register()
        {
            // The prefabs and powers must go up exactly once.
            if (_made) return;
            // The flag is set before anything is built, so a later call returns early even if an
            // earlier attempt stopped partway.
            _made = true;

            // Meshes and materials are made once here and shared by every prefab below: three
            // green glows at different strengths.
            Mesh cube = LanternLooks.Primitive(PrimitiveType.Cube);
            Mesh ball = LanternLooks.Primitive(PrimitiveType.Sphere);
            Mesh rod = LanternLooks.Primitive(PrimitiveType.Cylinder);
            Mesh spike = LanternLooks.Cone(8);
            Material energy = LanternLooks.Glow(Green, 0.6f);
            Material bright = LanternLooks.Glow(Green, 0.9f);
            Material faint = LanternLooks.Glow(Green, 0.22f);

            // The wall lives for WallLife (6 s). It has three panels at i = -1, 0 and 1. The side
            // panels sit 2.05 m to either side, set 0.45 m back, and are turned by ±22° (the value
            // of ChainSpeed).
            Make(WallName, WallLife, "sfx_shieldgenerator_startup", "fx_DvergerMage_Support_start", made =>
            {
                // Three solid, angled panels. When a model exists, it gives them their look.
                GameObject model = LanternLooks.Model("MP_LanternConstruct_ShieldWall");
                for (int i = -1; i <= 1; i++)
                {
                    // These blocks are solid, so each panel keeps its BoxCollider even when a
                    // model takes over the look. The wall blocks the same way in both looks.
                    GameObject piece = Block(made.transform, cube, energy,
                        new Vector3(i * 2.05f, 1.6f, -Mathf.Abs(i) * .45f),
                        Quaternion.Euler(0, i * ChainSpeed, 0), new Vector3(2.2f, 3.4f, .3f), true);
                    if (model != null)
                    {
                        // Only the renderer is hidden. The collider stays active.
                        piece.GetComponent<MeshRenderer>().enabled = false;
                        // The x scale of 2.2 / WallModelWidth ≈ 0.85 fits the model to the 2.2 m
                        // panel width. The model sits at y 0, and the box is centred at 1.6 m.
                        Dress(made.transform, model,
                            new Vector3(i * 2.05f, 0, -Mathf.Abs(i) * .45f),
                            Quaternion.Euler(0, i * ChainSpeed, 0),
                            new Vector3(2.2f / WallModelWidth, 1f, 1f));
                    }
                }
                if (model == null)
                {
                    // Without a model, each panel gets a glowing frame and a glyph. These use the
                    // same offset and turn as its box, so frame and box line up.
                    for (int i = -1; i <= 1; i++)
                    {
                        Quaternion turn = Quaternion.Euler(0, i * ChainSpeed, 0);
                        Vector3 at = new Vector3(i * 2.05f, 0, -Mathf.Abs(i) * .45f);
                        // Rods turned 90° about z lie flat. The top bar is at 3.35 m, just above
                        // the box top at 3.3 m, and the bottom bar is at 0.05 m.
                        LanternLooks.Part(made.transform, rod, bright, at + turn * new Vector3(0, 3.35f, 0), turn * Quaternion.Euler(0, 0, 90), new Vector3(0.12f, 1.15f, 0.12f));
                        LanternLooks.Part(made.transform, rod, bright, at + turn * new Vector3(0, .05f, 0), turn * Quaternion.Euler(0, 0, 90), new Vector3(0.1f, 1.1f, 0.1f));
                        LanternLooks.Part(made.transform, rod, bright, at + turn * new Vector3(-1.08f, 1.7f, 0), turn, new Vector3(0.1f, 1.7f, 0.1f));
                        LanternLooks.Part(made.transform, rod, bright, at + turn * new Vector3(1.08f, 1.7f, 0), turn, new Vector3(0.1f, 1.7f, 0.1f));
                        // Glyph(i + 4) gives glyphs 3, 4 and 5 across the three panels. The quad
                        // is turned 180° and pushed 0.17 m forward, just past the 0.3 m thick
                        // panel's face.
                        LanternLooks.Quad(made.transform, LanternLooks.Lit(LanternLooks.Glyph(i + 4), Green, 0.9f), at + turn * new Vector3(0, 1.7f, 0.17f), turn * Quaternion.Euler(0, 180, 0), 1.1f);
                    }
                }
                LanternLooks.Lamp(made.transform, new Vector3(0, 1.6f, 0.6f), Green, 7f, 1.3f, true);
                // Spawn looks for this LanternGrow and passes the scaled size to it when the
                // wearer is larger than normal.
                made.AddComponent<LanternGrow>();
                made.AddComponent<OwnWall>();
            });

            // The fist lives for FistFull (1.4 s), the same constant as the full-charge time.
            Make(FistName, FistFull, "sfx_stonegolem_attack_hit", "fx_goblinking_groundpunch", made =>
            {
                // When there is no model, a fist is built from packed spheres.
                GameObject model = LanternLooks.Model("MP_LanternConstruct_Fist");
                if (model != null) Dress(made.transform, model, Vector3.zero, Quaternion.identity, Vector3.one);
                else
                {
                    // None of the fist's parts are solid, so it has no colliders. The core ball
                    // sits at OrbEvery (1.2 m) height.
                    Block(made.transform, ball, energy, new Vector3(0f, OrbEvery, 0f), Quaternion.identity, new Vector3(2.6f, 2.2f, 2.6f), false);
                    // Four knuckles, for i = -1 to 2, at x ≈ -0.92, -0.3, 0.32 and 0.94, all 1.15
                    // m forward of the core.
                    for (int i = -1; i <= 2; i++) Block(made.transform, ball, bright, new Vector3(i * .62f - .3f, 1.05f, 1.15f), Quaternion.identity, new Vector3(.62f, .62f, .7f), false);
                    Block(made.transform, ball, bright, new Vector3(-1.2f, 1.3f, 0.5f), Quaternion.Euler(0, 0, 30), new Vector3(.6f, .9f, .6f), false);
                    Block(made.transform, cube, energy, new Vector3(0, 2.6f, 0), Quaternion.identity, new Vector3(FistFull, 1.6f, FistFull), false);
                    LanternLooks.Part(made.transform, LanternLooks.Torus(.5f, .05f, 32, 6), bright, new Vector3(0, 3.2f, 0), Quaternion.identity, new Vector3(1.7f, 1f, 1.7f));
                }
                LanternLooks.Lamp(made.transform, new Vector3(0, 1.5f, 0), Green, 9f, 1.6f, true);
                made.AddComponent<LanternFistDrop>();
            });

            // The bridge lives for BridgeLife (15 s).
            Make(BridgeName, BridgeLife, "sfx_staffspiritcaller_cast", "fx_DvergerMage_Support_start", made =>
            {
                // The prefab is built lying flat. Bridge pitches it when it is placed.
                GameObject model = LanternLooks.Model("MP_LanternConstruct_Bridge");
                // The floor is 10 m long and centred at z 5, so it runs from the prefab's origin
                // to 10 m ahead. Bridge's pitch therefore tilts it about the near end, at the
                // wearer's feet. Its top face is at y 0.
                GameObject floor = Block(made.transform, cube, energy, new Vector3(0, -0.1f, 5), Quaternion.identity, new Vector3(2.0f, .2f, 10f), true);
                if (model != null)
                {
                    floor.GetComponent<MeshRenderer>().enabled = false;
                    // The model is turned 180° to face along +z. Its x scale is 2.0 / 2 = 1.
                    Dress(made.transform, model, Vector3.zero, Quaternion.Euler(0, 180, 0), new Vector3(2.0f / 2f, 1f, 1f));
                }
                else
                {
                    // side takes only -1 and 1: a rail and a row of posts on each edge.
                    for (int side = -1; side <= 1; side += 2)
                    {
                        LanternLooks.Part(made.transform, cube, bright, new Vector3(side * .95f, .45f, 5), Quaternion.identity, new Vector3(.08f, .08f, 10f));
                        float length = 10f;
                        // Six posts, at z = 0, 2, 4, 6, 8 and 10 m.
                        for (int i = 0; i <= 5; i++) LanternLooks.Part(made.transform, cube, bright, new Vector3(side * .95f, .2f, i * length / 5f), Quaternion.identity, new Vector3(.07f, .5f, .07f));
                    }
                    // Five glyphs at z = 1, 3, 5, 7 and 9, laid flat by the 90° x turn. They sit
                    // 0.01 m above the floor's top face.
                    for (int i = 0; i < 5; i++) LanternLooks.Quad(made.transform, LanternLooks.Lit(LanternLooks.Glyph(i), Green, 0.8f), new Vector3(0, 0.01f, 1f + i * 2f), Quaternion.Euler(90, 0, 0), .9f);
                }
                LanternLooks.Lamp(made.transform, new Vector3(0, .6f, 5), Green, 8f, 1.3f, true);
            });

            // The spike field lives for SpikeLife (6 s).
            Make(SpikesName, SpikeLife, "sfx_staff_elder_root_hit", "fx_gdking_rootspawn", made =>
            {
                // Twenty-six spikes. A fixed seed places them the same way on every machine.
                GameObject model = LanternLooks.Model("MP_LanternConstruct_Spike");
                // Each spike draws four values in a fixed order. Adding or removing a draw shifts
                // every spike after it.
                System.Random rng = new System.Random(7703);
                for (int i = 0; i < 26; i++)
                {
                    float angle = (float)rng.NextDouble() * Mathf.PI * 2f;
                    // The square root spreads spikes evenly over the 3.7 m disc instead of
                    // bunching them at the centre. For example, a draw of 0.5 lands at 3.7 × 0.707
                    // ≈ 2.6 m.
                    float range = Mathf.Sqrt((float)rng.NextDouble()) * 3.7f;
                    // Heights run from 0.7 to 1.8 m, and leans from -15° to +15°.
                    float tall = 0.7f + (float)rng.NextDouble() * 1.1f;
                    float lean = ((float)rng.NextDouble() - .5f) * 30f;
                    // Bases sit 0.15 m below the origin so that the spikes come out of the ground.
                    Vector3 at = new Vector3(Mathf.Cos(angle) * range, -.15f, Mathf.Sin(angle) * range);
                    Quaternion turn = Quaternion.Euler(lean, angle * Mathf.Rad2Deg, 0);
                    // Without a model, every third spike (i % 3 == 0), 9 of the 26, uses the
                    // brighter material.
                    if (model != null)
                    {
                        // Girth is 0.45 / 0.76 ≈ 0.59, and the height scale is tall / 1.48.
                        // Together they turn the model's own size into the drawn height.
                        float girth = .45f / SpikeModelWidth;
                        Dress(made.transform, model, at, turn, new Vector3(girth, tall / SpikeModelTall, girth));
                    }
                    else LanternLooks.Part(made.transform, spike, i % 3 == 0 ? bright : energy, at, turn, new Vector3(0.32f, tall, 0.32f));
                }
                // A faint, very thin disc 8 m wide marks the field's area on the ground.
                LanternLooks.Part(made.transform, rod, faint, new Vector3(0, .02f, 0), Quaternion.identity, new Vector3(8, .02f, 8));
                LanternLooks.Lamp(made.transform, new Vector3(0, 1, 0), Green, 8f, OrbEvery, true);
                made.AddComponent<LanternRise>();
                made.AddComponent<LanternSpikeField>();
            });

            // The dome lives for DomeLife (10 s).
            Make(DomeName, DomeLife, "sfx_shieldgenerator_startup", "fx_DvergerMage_Nova_ring", made =>
            {
                // A faint sphere with a ground ring and three upright rings. A model replaces them when present.
                GameObject model = LanternLooks.Model("MP_LanternConstruct_Dome");
                if (model != null)
                {
                    // The scale DomeRadius / DomeModelRadius = 5 / 3.12 ≈ 1.6 makes the model
                    // reach the same 5 m radius as the drawn version.
                    Dress(made.transform, model, Vector3.zero, Quaternion.identity, Vector3.one * (DomeRadius / DomeModelRadius));
                }
                else
                {
                    // A unit-diameter sphere scaled by 2 × DomeRadius = 10 gives the 5 m radius.
                    LanternLooks.Part(made.transform, ball, faint, Vector3.zero, Quaternion.identity, Vector3.one * (DomeRadius * 2));
                    // A torus with major radius 0.5, scaled by 10, lays a 5 m ring just above the
                    // ground.
                    LanternLooks.Part(made.transform, LanternLooks.Torus(.5f, .012f, 48, 8), energy, new Vector3(0, .05f, 0), Quaternion.identity, Vector3.one * (DomeRadius * 2));
                    // Three upright rings, turned 0°, 60° and 120° about the vertical, outline the
                    // sphere.
                    for (int i = 0; i < 3; i++)
                        LanternLooks.Part(made.transform, LanternLooks.Torus(.5f, .008f, 48, 6), energy, Vector3.zero, Quaternion.Euler(90, i * 60, 0), Vector3.one * (DomeRadius * 2));
                }
                LanternLooks.Lamp(made.transform, new Vector3(0, 2.5f, 0), Green, 10, 1.1f, true);
                made.AddComponent<LanternGrow>();
                made.AddComponent<LanternDome>();
            });

            // The wearer keeps two conditions.
            MakeStatus();

            // Slots 0 to 10. Fist and beam give Hold and Release, so they run as held presses. The
            // others act once through Cast, whose bool return reports whether the cast went off.
            LanternPowers.Add(0, 0, new LanternPower { Id = "bolt", Cost = 3f, Rest = .35f, Cast = Bolt });
            LanternPowers.Add(0, 1, new LanternPower { Id = "fist", Cost = 20f, Rest = 8f, Cast = FistStart, Hold = FistHold, Release = FistRelease });
            // The spikes' Rest is BeamDrain's value, 12.
            LanternPowers.Add(0, 2, new LanternPower { Id = "spikes", Lasting = true, Cost = 18f, Rest = BeamDrain, Cast = Spikes });
            LanternPowers.Add(0, 3, new LanternPower { Id = "dash", Cost = 8f, Rest = 3f, Cast = Dash });
            LanternPowers.Add(0, 4, new LanternPower { Id = "wall", Lasting = true, Cost = 15f, Rest = 10f, Cast = Wall });
            LanternPowers.Add(0, 5, new LanternPower { Id = "chain", Cost = 10f, Rest = 4f, Cast = Chain });
            LanternPowers.Add(0, 6, new LanternPower { Id = "orb", Lasting = true, Cost = 20f, Rest = 20f, Cast = Orb });
            // The dome's Cost and Rest are the values of BeamReach (25) and ChainReach (30).
            LanternPowers.Add(0, 7, new LanternPower { Id = "dome", Lasting = true, Cost = BeamReach, Rest = ChainReach, Cast = Dome });
            LanternPowers.Add(0, 8, new LanternPower { Id = "beam", Cost = 4f, Rest = 1f, Cast = BeamStart, Hold = BeamHold, Release = BeamStop });
            LanternPowers.Add(0, 9, new LanternPower { Id = "bridge", Lasting = true, Cost = BeamDrain, Rest = 5f, Cast = Bridge });
            // Slot 10 is written as PoseBolt, whose value is 10.
            LanternPowers.Add(0, PoseBolt, new LanternPower { Id = "wrath", Cost = 60f, Rest = 120f, Cast = Wrath });
            // Move, Bits and Tick all read the static timers set by the casts.
            LanternPowers.AddMover(Move);
            LanternPowers.AddBits(Bits);
            // Clearing these timers stops a running orb, dash, chain pull and fist charge. Move,
            // Tick and Bits then see nothing active.
            LanternPowers.Resets.Add(() =>
            {
                _orbUntil = 0f;
                _dashUntil = 0f;
                _chainUntil = 0f;
                _chargeFrom = -1f;
            });
            LanternPowers.AddTick(Tick);
            // Each Show handler gets the ring colour and two vectors. What those vectors hold
            // depends on the handler: from and to, a point and a direction, or a point and a size.
            LanternPowers.AddShow(FxDash, ShowDash);
            LanternPowers.AddShow(FxChain, ShowChain);
            LanternPowers.AddShow(FxBolt, ShowBolt);
            LanternPowers.AddShow(FxOrb, ShowOrb);
            LanternPowers.AddShow(FxBeam, ShowBeam);
            LanternPowers.AddShow(FxShot, ShowShot);
            LanternPowers.AddShow(FxSlam, ShowSlam);
            LanternPowers.AddShow(FxRoots, ShowRoots);
            LanternPowers.AddShow(FxPillar, ShowPillar);
            LanternPowers.AddShow(FxGather, ShowGather);
            LanternPowers.AddShow(FxRooted, ShowRooted);
            LanternPowers.AddShow(FxShove, ShowShove);
            LanternPowers.AddShow(FxClip, ShowClip);
        }

        /// <summary>
        /// Every model is dressed in the ring green with the same 2.2 value.
        /// </summary>
        private static void Dress(Transform parent, GameObject look, Vector3 at, Quaternion turn, Vector3 size)
        {
            LanternLooks.Dress(parent, look, at, turn, size, Green, 2.2f);
        }

        /// <summary>Creates the two conditions and gives them icons and names. If the icon
        /// is missing, each condition still works without one.</summary>
        private static void MakeStatus()
        {
            // The first sprite is used for both effects. When there are no sprites, the icon stays
            // null.
            Sprite[] icons = Art.Icons("MP_LanternRing_Green");
            Sprite icon = icons != null && icons.Length > 0 ? icons[0] : null;
            SE_Stats snare = ScriptableObject.CreateInstance<SE_Stats>();
            snare.name = SnaredName;
            snare.m_name = Loc.Token("lantern_ring_snared_name");
            snare.m_tooltip = Loc.Token("lantern_ring_snared_tooltip");
            snare.m_icon = icon;
            // Snared lasts 1.6 s and has a speed modifier of -0.4.
            snare.m_ttl = 1.6f;
            snare.m_speedModifier = -0.4f;

            SE_Stats shield = ScriptableObject.CreateInstance<SE_Stats>();
            shield.name = ShelteredName;
            shield.m_name = Loc.Token("lantern_ring_sheltered_name");
            shield.m_tooltip = Loc.Token("lantern_ring_sheltered_tooltip");
            shield.m_icon = icon;
            // Sheltered lasts OrbEvery (1.2 s) and has a stamina regen multiplier of ChainTime
            // (1.5).
            shield.m_ttl = OrbEvery;
            shield.m_staminaRegenMultiplier = ChainTime;
            shield.m_mods = new List<HitData.DamageModPair>();
            // Sheltered makes the holder Resistant to each of these eight damage types.
            foreach (HitData.DamageType type in new[]
            {
                HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce,
                HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning,
                HitData.DamageType.Poison, HitData.DamageType.Spirit
            })
                shield.m_mods.Add(new HitData.DamageModPair { m_type = type, m_modifier = HitData.DamageModifier.Resistant });

            // The public fields are set only when registration succeeds, so a rejected effect
            // leaves its field null.
            if (ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(snare, false))) Snared = snare;
            if (ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(shield, false))) Sheltered = shield;
        }

        /// <summary>Builds one construct prefab. It is stripped, made unsaved and added to the game.</summary>
        private static void Make(string name, float life, string sound, string burst, Action<GameObject> build)
        {
            // When a prefab with this name already exists, nothing is rebuilt and the build
            // callback does not run.
            if (PrefabManager.Instance.GetPrefab(name) != null) return;
            // The second argument asks for a ZNetView, which the lines below read directly.
            GameObject made = PrefabManager.Instance.CreateEmptyPrefab(name, true);
            if (made == null) return;
            PaintedWard.Strip(made);
            // NameToLayer returns -1 for an unknown layer, and then the root keeps its layer.
            // "piece" is part of SolidMask, so Ground and Aimed can treat a placed construct as
            // ground.
            int solid = LayerMask.NameToLayer("piece");
            if (solid >= 0) made.layer = solid;
            // Non-persistent views are not saved with the world. The scale sync pairs with Spawn
            // writing the scaled size to the ZDO's scale field.
            made.GetComponent<ZNetView>().m_persistent = false;
            made.GetComponent<ZNetView>().m_syncInitialScale = true;
            // The geometry is built before LanternConstructLife is added, so the life component is
            // added after the parts exist.
            build(made);
            LanternConstructLife cue = made.AddComponent<LanternConstructLife>();
            cue.Life = life;
            cue.Sound = sound;
            cue.Burst = burst;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(made, false));
        }

        /// <summary>One part of a construct. It gets a box collider when solid.</summary>
        private static GameObject Block(Transform parent, Mesh mesh, Material material, Vector3 at,
                                        Quaternion turn, Vector3 size, bool solid)
        {
            // Only solid parts get a BoxCollider. Unity sizes it to the part's mesh bounds.
            GameObject part = LanternLooks.Part(parent, mesh, material, at, turn, size);
            if (solid) part.AddComponent<BoxCollider>();
            return part;
        }

        // --- what a cast aims at ---

        /// <summary>The way the wearer faces on level ground.</summary>
        internal static Vector3 Flat(Player player)
        {
            // The vertical part is dropped, so casts that place things on the ground stay level.
            Vector3 look = player.GetLookDir();
            look.y = 0;
            // Looking straight up or down leaves almost nothing after flattening. For example, (0,
            // -1, 0) becomes (0, 0, 0), so the body's forward is used instead.
            if (look.sqrMagnitude < .01f)
            {
                look = player.transform.forward;
                look.y = 0;
            }
            return look.normalized;
        }

        /// <summary>Where a ranged cast points. This is the camera's forward when there is a
        /// camera, and otherwise the character's look direction.</summary>
        internal static Vector3 Aim(Player player)
        {
            // Unlike Flat, this keeps the vertical part, so ranged casts can aim up and down.
            return GameCamera.instance != null ? GameCamera.instance.transform.forward : player.GetLookDir();
        }

        /// <summary>The first thing along the camera's forward. Hits on the wearer, and hits
        /// between the camera and the body, are not counted.</summary>
        internal static bool Seen(Player player, float reach, int mask, out RaycastHit hit)
        {
            // Seen uses the same camera-or-look fallback as Aim.
            return SeenAlong(player, GameCamera.instance != null ? GameCamera.instance.transform.forward
                                                                 : player.GetLookDir(), reach, mask, out hit);
        }

        internal static bool SeenAlong(Player player, Vector3 way, float reach, int mask, out RaycastHit hit)
        {
            hit = default;
            // The ray starts at the camera, so it follows the crosshair rather than the head.
            Vector3 camera = GameCamera.instance != null ? GameCamera.instance.transform.position
                                                         : player.GetHeadPoint();
            // The reach is lengthened by this setback, so it counts roughly from the body, not the
            // camera.
            float setback = Vector3.Distance(camera, player.GetHeadPoint());   // the camera can sit metres off the body
            // Results go into the shared 64-entry Rays buffer, and any hits beyond 64 are dropped.
            // RaycastNonAlloc does not sort its hits, so the loop finds the nearest itself.
            int hits = Physics.RaycastNonAlloc(camera, way, Rays, reach + setback, mask,
                                               QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            bool found = false;
            for (int i = 0; i < hits; i++)
            {
                RaycastHit touched = Rays[i];
                // For example, with the camera 4 m behind the head, hits nearer than 3.2 m are
                // skipped as lying between camera and body. Hits on any collider that belongs to
                // the wearer are skipped too.
                if (touched.distance < setback * 0.8f || touched.distance >= nearest ||
                    touched.collider.GetComponentInParent<Character>() == player) continue;
                nearest = touched.distance;
                hit = touched;
                found = true;
            }
            return found;
        }

        /// <summary>The solid surface under a point, or the point itself when nothing is found.</summary>
        internal static Vector3 Ground(Vector3 point)
        {
            // The ray starts 3 m above the point and reaches down ShotReach (40 m). A surface
            // within those 3 m, such as a low roof, is found before the floor.
            if (Physics.Raycast(point + Vector3.up * 3f, Vector3.down, out RaycastHit hit, ShotReach,
                                SolidMask, QueryTriggerInteraction.Ignore))
                return hit.point;
            return point;
        }

        /// <summary>Where a strike lands. It goes along the facing, is cut short by whatever
        /// the crosshair sees first, and is then dropped to the ground.</summary>
        internal static Vector3 Aimed(Player player, float reach)
        {
            Vector3 from = player.GetHeadPoint();
            // Without a crosshair hit, the strike lands reach metres along the level facing from
            // head height.
            Vector3 to = from + Flat(player) * reach;
            // Seen's ray is longer than reach by the camera setback, so a hit can lie beyond reach
            // from the head.
            if (Seen(player, reach, SolidMask, out RaycastHit hit))
            {
                Vector3 away = hit.point - from;
                // The distance is cut to reach along the direction of the hit. For example, with
                // reach 18 and a hit 25 m away, the point lands 18 m towards the hit.
                to = from + away.normalized * Mathf.Min(away.magnitude, reach);
            }
            return Ground(to);
        }

        /// <summary>Places a construct and marks the wearer as its creator. The construct
        /// grows with the wearer's size.</summary>
        internal static bool Spawn(Player player, string name, Vector3 at, Quaternion turn)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            // Returns false without placing anything when the prefab was never registered.
            if (prefab == null) return false;
            GameObject made = UnityEngine.Object.Instantiate(prefab, at, turn);
            ZNetView view = made != null ? made.GetComponent<ZNetView>() : null;
            // Ownership and scaling are applied only when the instance has a valid view and there
            // is a player.
            if (view != null && view.IsValid() && player != null)
            {
                view.GetZDO().Set(ZDOVars.s_creator, player.GetPlayerID());
                LanternPowers.Own(view);
                float size = LanternGrowth.Size(player);
                // Only sizes above 1 change the scale. A wearer at or below normal size gets the
                // prefab's own scale.
                if (size > 1.001f)
                {
                    made.transform.localScale = prefab.transform.localScale * size;
                    // Writing the scale to the ZDO pairs with m_syncInitialScale in Make.
                    view.GetZDO().Set(ZDOVars.s_scaleHash, made.transform.localScale);
                    LanternGrow grow = made.GetComponent<LanternGrow>();
                    if (grow != null) grow.Size(made.transform.localScale);
                }
            }
            // Reports success whenever an instance exists, even if it could not be marked or
            // scaled.
            return made != null;
        }

        /// <summary>The wearer's ring colour. It is never negative.</summary>
        internal static int Colour(Player player) => Mathf.Max(0, LanternPowers.ColourNow(player));

        /// <summary>Where a ring cast leaves the body. This is the palm when it can be found.</summary>
        internal static Vector3 Hand(Player player)
        {
            Transform palm = LanternBody.RightHand(player);
            // Without a palm, casts leave from 0.3 m right of the body's centre.
            return palm != null ? palm.position : player.GetCenterPoint() + player.transform.right * 0.3f;
        }

        /// <summary>Runs an action after a delay. The action is bound to the power in force.</summary>
        internal static void AfterLasting(float delay, Action act)
        {
            // Like After, except the action passes through LanternPowers.Bound first.
            After(delay, LanternPowers.Bound(act));
        }

        /// <summary>Runs an action this many seconds from now. Tick runs it.</summary>
        internal static void After(float delay, Action act)
        {
            // Due time is Time.time plus the delay. Tick checks the queue, so an action runs on
            // the first Tick at or after that time.
            Later.Add(new KeyValuePair<float, Action>(Time.time + delay, act));
        }

        /// <summary>Strikes every living foe within a radius of a point, and returns how many
        /// were struck.</summary>
        internal static int Hurt(Player player, Vector3 at, float radius, HitData.DamageTypes damage,
                                 float push, float stagger, bool lift)
        {
            int hurt = 0;
            // Near is a shared scratch list. It is cleared before filling and again after use, so
            // it does not hold characters between calls.
            Near.Clear();
            Character.GetCharactersInRange(at, radius, Near);
            foreach (Character foe in Near)
            {
                // Only living characters that LegendPowers.Foe accepts are struck and counted.
                if (foe == null || foe.IsDead() || !LegendPowers.Foe(player, foe)) continue;
                HitData hit = LanternPowers.Blow(player, foe, at, damage, push);
                hit.m_staggerMultiplier = stagger;
                // These blows cannot be blocked or dodged.
                hit.m_blockable = false;
                hit.m_dodgeable = false;
                // Lift tilts the blow upward. For example, a level direction (1, 0, 0) plus 1.4 up
                // normalises to about (0.58, 0.81, 0).
                if (lift) hit.m_dir = (hit.m_dir + Vector3.up * FistFull).normalized;
                foe.Damage(hit);
                hurt++;
            }
            Near.Clear();
            return hurt;
        }

        // --- the powers ---

        private static bool Bolt(Player player)
        {
            bool flying = LanternRing.Flying;
            Vector3 from = Hand(player), aim = Aim(player);
            for (int i = flying ? 3 : 1, shot = 0; shot < i; shot++)      // flying turns one bolt into three
            {
                // Three bolts fan out at -7°, 0° and +7° about the vertical. A single bolt uses
                // the aim unchanged.
                Vector3 way = i == 1 ? aim : Quaternion.AngleAxis((shot - 1) * 7f, Vector3.up) * aim;
                Vector3 to = from + way * ShotReach;
                Character struck = null;
                // The ray runs from the camera, but the shot starts at the hand, so the effect
                // line goes from the hand to the point the crosshair found.
                if (SeenAlong(player, way, ShotReach, StruckMask, out RaycastHit hit))
                {
                    to = hit.point;
                    struck = hit.collider.GetComponentInParent<Character>();
                }
                // Damage is dealt only to a living foe. Anything else still shows the shot.
                if (struck != null && !struck.IsDead() && LegendPowers.Foe(player, struck))
                {
                    bool snared = LanternKit.Has(struck, Snared);
                    // On a snared foe, pierce is multiplied by 1.6: 14 becomes 22.4 on foot, and 9
                    // becomes 14.4 when flying. The push is BeamDrain's value, 12.
                    HitData.DamageTypes damage = new HitData.DamageTypes
                    {
                        m_pierce = (flying ? 9f : 14f) * (snared ? 1.6f : 1f),
                        m_spirit = flying ? 5f : 8f
                    };
                    HitData hit_ = LanternPowers.Blow(player, struck, from, damage, BeamDrain);
                    hit_.m_point = to;
                    hit_.m_dir = way;
                    struck.Damage(hit_);
                    // The rooted effect plays only on an already snared target, grounded under the
                    // point that was hit.
                    if (snared)
                        LanternPowers.Fx(FxRooted, Colour(player), Ground(to), Vector3.zero);
                }
                LanternPowers.Fx(FxShot, Colour(player), from, to);
            }

            // Reports success whether or not anything was hit.
            LanternPowers.Pose(player, PoseBolt);
            return true;
        }

        /// <summary>Starts the fist's charge.</summary>
        private static bool FistStart(Player player)
        {
            // _chargeFrom holds the charge's start time, and -1 means no charge. Clearing
            // _chargeSoundAt lets the full-charge cue play again.
            _chargeFrom = Time.time;
            _chargeSoundAt = 0f;
            LanternPowers.Pose(player, PoseCharge);
            LanternPowers.Fx(FxGather, Colour(player), Hand(player), Vector3.zero);
            return true;
        }

        /// <summary>Holds the charge. A sound and a flash mark a full charge, and the hold
        /// ends on its own after the longest charge.</summary>
        private static bool FistHold(Player player, float dt)
        {
            // Reports false when no charge is running, for example after Tick has dropped it.
            if (_chargeFrom < 0f) return false;
            float held = Time.time - _chargeFrom;
            // At FistFull (1.4 s) the cue fires once, because _chargeSoundAt is then non-zero.
            if (held >= FistFull && _chargeSoundAt == 0f)
            {
                _chargeSoundAt = Time.time;
                LanternLooks.Sound("sfx_StaffLightning_charge", Hand(player), true);
                LanternLooks.Flash(Hand(player), Green, 4f, 2.5f, .3f);
            }
            // Returning false once FistMost (2.6 s) has passed is what ends the hold.
            return held < FistMost;
        }

        /// <summary>Lets the press go. The fist lands where the aim points, and its strength
        /// and breadth grow with how long the charge was held.</summary>
        private static void FistRelease(Player player)
        {
            if (_chargeFrom < 0f) return;
            // Power rises from 0 to 1 over FistFull. For example, 0.7 s gives 0.5, and anything
            // from 1.4 s on gives 1.
            float power = Mathf.Clamp01((Time.time - _chargeFrom) / FistFull);
            // The charge is cleared before anything else, so a failed spawn still ends it.
            _chargeFrom = -1f;
            Vector3 point = Aimed(player, FistReach);
            if (!Spawn(player, FistName, point, Quaternion.LookRotation(Flat(player)))) return;
            LanternPowers.Pose(player, PoseSlam);
            // The radius goes from 3.5 to 5.95 m, times the wearer's size. For example, power 0.5
            // at normal size gives 4.725 m.
            float radius = Mathf.Lerp(FistRadius, 5.95f, power) * LanternGrowth.Size(player);
            // The blow comes BeamEvery (0.2 s) after the fist appears. The point and radius are
            // fixed now, so the wearer moving does not move the blow.
            After(BeamEvery, () =>
            {
                HitData.DamageTypes hurt = new HitData.DamageTypes
                {
                    m_blunt = Mathf.Lerp(50f, 130f, power),
                    m_spirit = Mathf.Lerp(BeamDrain, 35f, power)
                };
                // At power 0.5: blunt 90, spirit 23.5, push 80. Foes are lifted only when power is
                // above 0.9, that is, held longer than about 1.26 s.
                Hurt(player, point, radius, hurt, Mathf.Lerp(50f, 110f, power), 3f, power > .9f);
                LanternPowers.Fx(FxSlam, Colour(player), point, new Vector3(radius, power, 0));
            });
        }

        private static bool Wall(Player player)
        {
            Vector3 way = Flat(player);
            // The wall stands 2.2 m ahead on the ground, facing the way the wearer looks.
            Vector3 at = Ground(player.transform.position + way * 2.2f);
            // If the wall cannot be placed, no shove is given and the cast reports failure.
            if (!Spawn(player, WallName, at, Quaternion.LookRotation(way))) return false;
            // The shove is centred 1.2 m (OrbEvery) past the wall, with a 3 m radius, and pushes
            // 80 along the facing.
            Shove(player, at + way * OrbEvery, 3f, LanternKit.Damage(10f, 0f, 0f, 0f, 0f, 0f, 0f, 0f), 80f, way);
            LanternPowers.Pose(player, PosePush);
            return true;
        }

        private static bool Bridge(Player player)
        {
            Vector3 way = Flat(player);
            // Elevation comes from the aim's y (the sine of the angle), negated into Unity's x
            // rotation, where a negative value tilts up. For example, looking up 20° gives -20.
            // Pitch is kept between 30° up and 15° down.
            float pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(Aim(player).y, -1f, 1f)) * Mathf.Rad2Deg, -30f, 15f);
            // The bridge starts 0.3 m ahead of the feet and 0.05 m below them.
            Vector3 at = player.transform.position + way * 0.3f + Vector3.down * 0.05f;

            // Follows the ground ahead so that the bridge meets it where it rises.
            float rise = 0f;
            // Samples the ground at 1 m to 10 m ahead. Each ray starts 12 m up and reaches 24 m
            // down.
            for (int at_ = 1; at_ <= 10; at_++)
            {
                float ahead = BridgeLength * at_ / 10f;
                if (Physics.Raycast(at + way * ahead + Vector3.up * BeamDrain, Vector3.down, out RaycastHit hit,
                                    24f, SolidMask, QueryTriggerInteraction.Ignore))
                {
                    // Climb is the ground height plus 0.15 m above the start. For example, ground
                    // 2 m higher at 4 m ahead gives atan(2.15 / 4) ≈ 28.3°.
                    float climb = hit.point.y + .15f - at.y;
                    if (climb > 0f) rise = Mathf.Max(rise, Mathf.Atan2(climb, ahead) * Mathf.Rad2Deg);
                }
            }
            // The bridge cannot climb a slope this steep.
            if (rise > ChainReach)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("lantern_ring_bridge_blocked"), 0, null, false);
                return false;
            }
            // A more negative pitch tilts further up, so the bridge climbs at least the steepest
            // rise. For example, an aim of -10 with a rise of 28.3 gives -28.3, while a steeper
            // upward aim keeps its own pitch.
            pitch = Mathf.Min(pitch, -rise);

            // The facing is turned first and then pitched about its own x axis, so the tilt
            // follows the facing.
            if (!Spawn(player, BridgeName, at, Quaternion.LookRotation(way) * Quaternion.Euler(pitch, 0, 0)))
                return false;
            LanternPowers.Pose(player, PoseSweep);
            return true;
        }

        /// <summary>A short, fast run along the aim. Move drives the run, and it strikes and
        /// snares each foe that it passes through.</summary>
        private static bool Dash(Player player)
        {
            Vector3 way = Aim(player);
            if (player.IsOnGround() && way.y < .35f) way.y = Mathf.Max(0, way.y);   // along the ground, not through it
            // On the ground, looking straight down clamps the way to (0, 0, 0), so the body's
            // forward is used instead.
            if (way.sqrMagnitude < .01f) way = player.transform.forward;
            _dashWay = way.normalized;
            // 0.25 s at 28 m/s covers about 7 m.
            _dashUntil = Time.time + DashTime;
            // Cleared so that each foe can be struck once per dash.
            Dashed.Clear();
            // Clearing the chain timer keeps an earlier chain pull from taking over in Move once
            // the dash ends.
            _chainUntil = 0f;
            LanternPowers.Pose(player, PoseDash);
            LanternPowers.Fx(FxDash, Colour(player), player.GetCenterPoint(), _dashWay);
            return true;
        }

        private static bool Chain(Player player)
        {
            // A cast needs something within 30 m on the struck layers. Otherwise it reports
            // failure.
            if (!Seen(player, ChainReach, StruckMask, out RaycastHit hit))
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("lantern_ring_chain_none"), 0, null, false);
                return false;
            }
            Character light = hit.collider.GetComponentInParent<Character>();
            Vector3 hand = Hand(player);
            // A foe is light when it is alive, a foe, not a boss, and has at most LightFoe (600)
            // max health.
            if (light != null && !light.IsDead() && LegendPowers.Foe(player, light) &&
                !light.IsBoss() && light.GetMaxHealth() <= LightFoe)
            {
                LanternPowers.Pose(player, PoseThrust);
                Vector3 away = player.transform.position - light.transform.position;
                // The foe is dragged to 1.8 m short of the wearer.
                float length = Mathf.Max(0, away.magnitude - 1.8f);
                Rigidbody body = BodyOf != null ? BodyOf(light) : null;
                float mass = body != null ? Mathf.Max(1f, body.mass) : 50f;
                // For example, 10 m away with the default mass of 50: length 8.2, √1640 ≈ 40.5,
                // 40.5 × 50 / 2.5 ≈ 810. The push is capped at 4000.
                float push = Mathf.Min(Mathf.Sqrt(200f * length) * mass / 2.5f, 4000f);
                HitData hit_ = LanternPowers.Blow(player, light, player.transform.position,
                    new HitData.DamageTypes { m_blunt = 6f }, push);
                // The blow points towards the wearer. When the two share a spot, it points behind
                // the wearer.
                hit_.m_dir = away.sqrMagnitude < .01f ? -player.transform.forward : away.normalized;
                hit_.m_staggerMultiplier = 2f;
                light.Damage(hit_);
                LanternPowers.Fx(FxChain, Colour(player), hand, light.GetCenterPoint());
                return true;
            }
            // Any other character that is hit refuses with the heavy message. This includes a
            // boss, one over 600 max health, a dead one and a non-foe.
            if (light != null)
            {
                player.Message(MessageHud.MessageType.TopLeft, Loc.T("lantern_ring_chain_heavy"), 0, null, false);
                return false;
            }

            // The hit was not a character, so the wearer is pulled to the point for up to
            // ChainTime instead.
            LanternPowers.Pose(player, PoseThrust);
            _chainTo = hit.point;
            _chainUntil = Time.time + ChainTime;
            // A chain pull ends any dash, because Move checks the dash first.
            _dashUntil = 0f;
            LanternPowers.Fx(FxChain, Colour(player), hand, hit.point);
            return true;
        }

        /// <summary>Calls up an orb beside the wearer. While it lasts, Tick shoots the
        /// nearest visible foe.</summary>
        private static bool Orb(Player player)
        {
            // The orb lasts 15 s. Its first shot comes 0.6 s after the cast.
            _orbUntil = Time.time + OrbLife;
            _orbNext = Time.time + 0.6f;
            LanternPowers.Pose(player, PoseSummon);
            LanternPowers.Fx(FxOrb, Colour(player), LanternBody.OrbAt(player, Time.time), Vector3.zero);
            return true;
        }

        /// <summary>A field of spikes where the wearer aims.</summary>
        private static bool Spikes(Player player)
        {
            // The spikes land up to SpikeReach (18 m) along the aim, dropped to the ground.
            Vector3 at = Aimed(player, SpikeReach);
            if (!Spawn(player, SpikesName, at, Quaternion.LookRotation(Flat(player)))) return false;
            LanternPowers.Pose(player, PoseCrouch);
            return true;
        }

        /// <summary>A dome around the wearer. It shoves away the foes that are already inside.</summary>
        private static bool Dome(Player player)
        {
            if (!Spawn(player, DomeName, player.transform.position, Quaternion.LookRotation(Flat(player)))) return false;
            // The radius grows with the wearer's size. A zero way keeps each blow's own direction,
            // because Shove overwrites m_dir only for a non-zero way.
            Shove(player, player.transform.position, DomeRadius * LanternGrowth.Size(player),
                LanternKit.Damage(8f, 0f, 0f, 0f, 0f, 0f, 0f, 0f), 90f, Vector3.zero);
            LanternPowers.Pose(player, PoseRaise);
            return true;
        }

        /// <summary>The ultimate. Three rings spread out from the wearer and throw up and snare
        /// the foes that they reach. Then a pillar strikes everything around the wearer.</summary>
        private static bool Wrath(Player player)
        {
            Vector3 centre = player.transform.position;
            int colour = Colour(player);
            LanternPowers.Pose(player, PoseUltimate);
            LanternPowers.Fx(FxGather, colour, centre + Vector3.up * 2.5f, Vector3.one);
            // Ring radii are 3.5, 7 and 10.5 m. They land at 0.65, 0.93 and 1.21 s.
            for (int i = 0; i < 3; i++)
            {
                float radius = FistRadius + i * FistRadius;
                // Copied to a local because a closure over the loop variable i would see its final
                // value.
                int ring = i;
                After(0.65f + i * 0.28f, () =>
                {
                    // Each ring follows the wearer. Only if the player is gone does it use the
                    // spot where the cast began.
                    Vector3 here = player != null ? player.transform.position : centre;
                    LanternPowers.Fx(FxRoots, colour, here, new Vector3(radius, ring, 0));
                    // Pierce is ShotReach's value (40), and spirit is BeamReach's value (25).
                    HitData.DamageTypes damage = new HitData.DamageTypes { m_pierce = ShotReach, m_spirit = BeamReach };
                    Near.Clear();
                    Character.GetCharactersInRange(here, radius, Near);
                    // The loop works on a copy, and the shared Near list is cleared before any
                    // blow is dealt.
                    List<Character> among = new List<Character>(Near);
                    Near.Clear();
                    foreach (Character foe in among)
                    {
                        if (foe == null || foe.IsDead() || !LegendPowers.Foe(player, foe)) continue;
                        // Only foes in the outer 3.6 m of each ring are struck. For the 7 m ring,
                        // those closer than 3.4 m are skipped. For the 3.5 m ring the limit is
                        // -0.1, so every foe inside counts.
                        if (Vector3.Distance(foe.transform.position, here) < radius - 3.6f) continue;
                        // A push of 40 straight up throws each foe. It is unblockable and
                        // undodgeable, and the foe is then snared.
                        HitData hit = LanternPowers.Blow(player, foe, here, damage, ShotReach);
                        hit.m_dir = Vector3.up;
                        hit.m_blockable = false;
                        hit.m_dodgeable = false;
                        hit.m_staggerMultiplier = 2f;
                        foe.Damage(hit);
                        LanternKit.Give(foe, Snared);
                    }
                });
            }
            // The pillar comes at 1.55 s, after the last ring. It strikes within 11 m with blunt
            // 110 and spirit 50, a push of 130, stagger 5 and lift.
            After(1.55f, () =>
            {
                Vector3 here = player != null ? player.transform.position : centre;
                HitData.DamageTypes hurt = new HitData.DamageTypes { m_blunt = 110f, m_spirit = 50f };
                Hurt(player, here, WrathRadius, hurt, 130f, 5f, true);
                LanternPowers.Fx(FxPillar, colour, here, new Vector3(WrathRadius, 0, 0));
            });
            return true;
        }

        /// <summary>A held beam. It drains charge while it runs and strikes what it touches at
        /// the tick rate.</summary>
        private static bool BeamStart(Player player)
        {
            // The first strike can come 0.1 s after the start.
            _beamNext = Time.time + 0.1f;
            LanternPowers.Pose(player, PoseBeam);
            LanternPowers.Fx(FxBeam, Colour(player), Hand(player), Vector3.zero);
            // A dt of 0 skips the drain, so starting the beam costs no charge here.
            return BeamHold(player, 0f);
        }

        private static bool BeamHold(Player player, float dt)
        {
            // The drain is 12 × CostTimes per second. For example, a 0.02 s frame at CostTimes 1
            // spends 0.24. When spending fails, the hold ends with a flash.
            if (dt > 0f && !LanternCharge.Spend(player, BeamDrain * LanternPowers.CostTimes * dt, false))
            {
                LanternCharge.Flash();
                return false;
            }
            Vector3 from = Hand(player);
            // Without a hit, the beam ends BeamReach (25 m) along the aim.
            Vector3 to = from + Aim(player) * BeamReach;
            Character struck = null;
            if (Seen(player, BeamReach, StruckMask, out RaycastHit hit))
            {
                to = hit.point;
                struck = hit.collider.GetComponentInParent<Character>();
            }
            // BeamStop sets this back to Vector3.zero.
            LanternBody.LocalBeamEnd = to;
            LanternPowers.Beam(player, to);
            // At one strike per 0.2 s, a foe takes up to five strikes a second. Each gives spirit
            // 6 and blunt 4, pushes 4 and snares.
            if (struck != null && Time.time >= _beamNext && !struck.IsDead() && LegendPowers.Foe(player, struck))
            {
                _beamNext = Time.time + BeamEvery;  // one strike per tick, not per frame
                HitData.DamageTypes damage = new HitData.DamageTypes { m_spirit = 6f, m_blunt = 4f };
                HitData hit_ = LanternPowers.Blow(player, struck, from, damage, 4f);
                hit_.m_point = to;
                struck.Damage(hit_);
                LanternKit.Give(struck, Snared);
                // The impact sound plays at most once every 0.6 s, however often the beam strikes.
                if (Time.time - _beamSoundAt > .6f)
                {
                    _beamSoundAt = Time.time;
                    LanternLooks.Sound("sfx_weapons_lightning_impact", to, true);
                }
            }
            return true;
        }

        private static void BeamStop(Player player)
        {
            LanternBody.LocalBeamEnd = Vector3.zero;
        }

        /// <summary>Flags for what the wearer is doing now: beam, fist charge or orb.</summary>
        private static int Bits(Player player)
        {
            int bits = 0;
            // Flag values: 4 for beam, 64 for fist and 8 for orb. The fist flag needs both a held
            // press and a running charge.
            if (LanternPowers.Holding("beam")) bits |= 4;
            if (LanternPowers.Holding("fist") && _chargeFrom >= 0f) bits |= 64;
            if (Time.time < _orbUntil) bits |= 8;
            return bits;
        }

        /// <summary>Runs the delayed blows that are due. While the orb lives, this also lets it
        /// shoot the nearest visible foe.</summary>
        private static void Tick(Player player)
        {
            // Walking backwards lets RemoveAt work without skipping entries. An action that queues
            // another appends it past i, so the new one waits for a later Tick.
            for (int i = Later.Count - 1; i >= 0; i--)
            {
                if (Time.time < Later[i].Key) continue;
                Action act = Later[i].Value;
                // The entry is removed before it runs, so an action that throws is logged and not
                // run again.
                Later.RemoveAt(i);
                try
                {
                    act();
                }
                catch (Exception e)
                {
                    Plugin.Detail("A Lantern Ring blow could not land: " + e.Message);
                }
            }
            // Whenever the fist is not held, any charge is dropped, so FistHold and FistRelease
            // then find -1 and do nothing.
            if (!LanternPowers.Holding("fist")) _chargeFrom = -1f;

            // Orb work runs only while the orb lives and its next shot is due.
            if (Time.time >= _orbUntil || Time.time < _orbNext) return;
            _orbNext = Time.time + OrbEvery;
            // A dead wearer or no worn ring ends the orb at once.
            if (player.IsDead() || LanternRing.WornRing(player) == null)
            {
                _orbUntil = 0f;
                return;
            }
            Vector3 orb = LanternBody.OrbAt(player, Time.time);
            Character target = null;
            // Starts at 15² = 225, so only foes within 15 m can be picked, and each closer one
            // replaces the last. Squared distances avoid square roots.
            float nearest = OrbRange * OrbRange;
            Near.Clear();
            Character.GetCharactersInRange(orb, OrbRange, Near);
            foreach (Character foe in Near)
            {
                if (foe == null || foe.IsDead() || !LegendPowers.Foe(player, foe)) continue;
                Vector3 centre = foe.GetCenterPoint();
                float distance = (centre - orb).sqrMagnitude;
                // A foe is skipped when a solid layer blocks the line from the orb to the foe's
                // centre.
                if (distance >= nearest || Physics.Linecast(orb, centre, SolidMask, QueryTriggerInteraction.Ignore)) continue;
                target = foe;
                nearest = distance;
            }
            Near.Clear();
            if (target == null)
            {
                // With no target, the orb looks again in 0.4 s instead of the full 1.2 s.
                _orbNext = Time.time + 0.4f;
                return;
            }
            // Pierce 10 and spirit 6, with a push of 8, from the orb's position.
            HitData.DamageTypes damage = new HitData.DamageTypes { m_pierce = 10f, m_spirit = 6f };
            HitData hit = LanternPowers.Blow(player, target, orb, damage, 8f);
            target.Damage(hit);
            LanternPowers.Fx(FxBolt, Colour(player), orb, target.GetCenterPoint());
        }

        /// <summary>Drives the wearer's body during a dash or a chain pull.</summary>
        private static bool Move(Player player, Rigidbody body, float dt)
        {
            // A dash takes priority over a chain pull. Velocity is overwritten every call, so
            // gravity and input do not bend it.
            if (Time.time < _dashUntil)
            {
                body.linearVelocity = _dashWay * DashSpeed;
                // Foes are taken within 2 m of a point 1 m ahead of the body centre along the
                // dash.
                foreach (Character foe in LanternKit.Foes(player, player.GetCenterPoint() + _dashWay, 2f))
                {
                    // Add returns false for a foe already struck during this dash, so each foe is
                    // struck once.
                    if (!Dashed.Add(foe)) continue;
                    LanternKit.Strike(player, foe, player.transform.position,
                        LanternKit.Damage(15f, 0f, 0f, 0f, 0f, 0f, 0f, 5f), 20f, ChainTime);
                    LanternKit.Give(foe, Snared);
                    LanternPowers.Fx(FxClip, Colour(player), foe.GetCenterPoint(), Vector3.zero);
                }
                return true;
            }
            if (Time.time < _chainUntil)
            {
                Vector3 away = _chainTo - player.transform.position;
                // The pull ends within 2 m of the point, or on death.
                if (away.magnitude < 2f || player.IsDead())
                {
                    _chainUntil = 0f;
                    // The body keeps 30% of its velocity on arrival instead of stopping dead.
                    body.linearVelocity = body.linearVelocity * 0.3f;
                    return false;
                }
                // At 22 m/s for up to 1.5 s, the pull can cover 33 m, more than the 30 m chain
                // reach.
                body.linearVelocity = away.normalized * ChainSpeed;
                return true;
            }
            return false;
        }

        private static void Shove(Player player, Vector3 at, float radius, HitData.DamageTypes hurt, float push,
                                  Vector3 way)
        {
            // Each foe is struck once.
            foreach (Character foe in LanternKit.Foes(player, at, radius))
            {
                // Bosses take the damage but get zero push.
                HitData hit = LanternPowers.Blow(player, foe, at, hurt, foe.IsBoss() ? 0 : push);
                if (way.sqrMagnitude > .01f) hit.m_dir = way.normalized;
                hit.m_staggerMultiplier = 2f;
                foe.Damage(hit);
            }
            // The effect is grounded, and the radius goes in size.x for ShowShove.
            LanternPowers.Fx(FxShove, Colour(player), Ground(at), new Vector3(radius, 0, 0));
        }

        // --- what every player sees ---

        private static void ShowRooted(int colour, Vector3 at, Vector3 unused)
        {
            Color tone = LanternRing.Tone(colour);
            for (int i = 0; i < 4; i++)                    // four shoots up out of the ground under the foe
            {
                // Angles are 0.4 plus multiples of 90°, with spires 0.7 m out from the point, each
                // dropped to the ground.
                float angle = i * Mathf.PI * .5f + .4f;
                LanternSpire.Raise(Ground(at + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * .7f),
                              tone, .9f);
            }
            LanternLooks.Burst("fx_vines_hit", at + Vector3.up * .4f, tone, .9f, false);
            LanternLooks.Sound("sfx_staff_elder_root_hit", at, false);
        }

        private static void ShowShove(int colour, Vector3 at, Vector3 size)
        {
            Color tone = LanternRing.Tone(colour);
            // The radius is at least 1 m. The upper ring is 0.8 times as wide, 0.7 m higher.
            float radius = Mathf.Max(1f, size.x);
            LanternWave.Ring(at + Vector3.up * .2f, tone, radius, .45f);
            LanternWave.Ring(at + Vector3.up * .9f, tone, radius * .8f, .35f);
            LanternLooks.Burst("fx_goblinking_groundpunch", at, tone, .6f, false);
            LanternLooks.Sound("sfx_metal_shield_blocked", at, false);
        }

        private static void ShowClip(int colour, Vector3 at, Vector3 unused)
        {
            Color tone = LanternRing.Tone(colour);
            LanternLooks.Burst("fx_vines_hit", at, tone, .8f, false);
            LanternLooks.Sound("sfx_weapons_nature_root", at, false);
            // The ring sits 0.6 m under the point, which is the foe's centre.
            LanternWave.Ring(at - Vector3.up * .6f, tone, 1.2f, .3f);
        }

        private static void ShowDash(int colour, Vector3 at, Vector3 way)
        {
            Color tone = LanternRing.Tone(colour);
            // The point is the wearer's centre at the dash start.
            LanternLooks.Burst("fx_frozenking_chain_rush", at, tone, .8f, false);
            LanternLooks.Sound("sfx_frozenking_frozentwirl_wind", at, false);
            LanternWave.Ring(at, tone, 2.5f, .3f);
        }

        private static void ShowChain(int colour, Vector3 from, Vector3 to)
        {
            Color tone = LanternRing.Tone(colour);
            // The line runs from the wearer's hand to the foe's centre or the hit point.
            LanternFlash.Line(from, to, tone, 0.07f, .55f, true);
            LanternLooks.Burst("fx_frozenking_chain_sparks", to, tone, .7f, false);
            LanternLooks.Sound("sfx_frozenking_chainflurry_chain", from, false);
            LanternLooks.Flash(to, tone, 4f, 1.6f, .3f);
        }

        /// <summary>The orb's bolt: a short flashed line, sparks and a crack.</summary>
        private static void ShowBolt(int colour, Vector3 from, Vector3 to)
        {
            Color tone = LanternRing.Tone(colour);
            // A brief line: 0.15 s, against 0.55 s for the chain.
            LanternFlash.Line(from, to, tone, 0.05f, .15f, false);
            LanternLooks.Burst("vfx_HitSparks", to, tone, .8f, false);
            LanternLooks.Sound("sfx_arbalest_fire", from, false);
        }

        /// <summary>The aimed bolt: a shot that travels to where it strikes.</summary>
        private static void ShowShot(int colour, Vector3 from, Vector3 to)
        {
            Color tone = LanternRing.Tone(colour);
            // Unlike ShowBolt's line, LanternShot carries the visible shot to the point that was
            // hit.
            LanternShot.Fire(from, to, tone);
            LanternLooks.Sound("sfx_StaffLightning_fire", from, false);
            LanternLooks.Flash(from, tone, 3f, FistFull, .12f);
        }

        private static void ShowOrb(int colour, Vector3 at, Vector3 unused)
        {
            Color tone = LanternRing.Tone(colour);
            LanternLooks.Burst("fx_summon_spirit_spawn", at, tone, .5f, false);
            LanternLooks.Sound("sfx_dverger_ball_start", at, false);
        }

        private static void ShowBeam(int colour, Vector3 at, Vector3 unused)
        {
            Color tone = LanternRing.Tone(colour);
            LanternLooks.Burst("fx_lightningstaff_charge", at, tone, .6f, false);
            LanternLooks.Sound("sfx_staff_lightning_charge", at, false);
        }

        /// <summary>A gathering light. A non-zero size gives the bigger version, which the
        /// ultimate uses.</summary>
        private static void ShowGather(int colour, Vector3 at, Vector3 big)
        {
            Color tone = LanternRing.Tone(colour);
            // Wrath passes Vector3.one (squared length 3), and FistStart passes zero, so only
            // wrath gets the big version.
            bool full = big.sqrMagnitude > .5f;
            LanternLooks.Burst(full ? "fx_JotunWitch_MagicBlast_Charge" : "fx_lightningstaff_charge", at,
                               tone, full ? FistFull : .6f, false);
            LanternLooks.Sound(full ? "sfx_jotunwitch_attackbuildup" : "sfx_StaffLightning_charge", at, false);
            // The big version uses 12, 3 and 1.2, and the small one uses 4, 1.5 and 0.4.
            LanternLooks.Flash(at, tone, full ? BeamDrain : 4f, full ? 3f : ChainTime, full ? OrbEvery : .4f);
        }

        /// <summary>The fist striking. The size carries the radius, the power and whether
        /// this is the strongest strike.</summary>
        private static void ShowSlam(int colour, Vector3 at, Vector3 size)
        {
            Color tone = LanternRing.Tone(colour);
            // Radius, clamped to at least 1 m. For example, 4.725 gives a ground burst scale of
            // 0.8 + 0.57 ≈ 1.37.
            float spread = Mathf.Max(1f, size.x);
            float power = Mathf.Clamp01(size.y);
            // The strongest strike is flagged when size.z is above 0.5.
            bool most = size.z > .5f;
            LanternLooks.Burst("vfx_troll_groundslam", at, tone, .8f + spread * .12f, false);
            LanternLooks.Burst(most ? "fx_eikthyr_stomp" : "fx_goblinking_groundpunch", at, tone,
                               .8f + power * .6f, false);
            LanternLooks.Sound(most ? "sfx_frozenking_doubleslam_explosion" : "sfx_seeker_brute_groundslam_impact",
                               at, false);
            LanternLooks.Impact(at, tone, .6f + power * .8f + (most ? .6f : 0f));
            // The ring is drawn 1.15 times the strike radius.
            LanternWave.Ring(at + Vector3.up * .2f, tone, spread * 1.15f, .45f);
        }

        /// <summary>A ring of spires rising around a point. Their number grows with the radius.</summary>
        private static void ShowRoots(int colour, Vector3 at, Vector3 size)
        {
            Color tone = LanternRing.Tone(colour);
            float spread = Mathf.Max(1f, size.x);
            // For example, radius 3.5 gives 6 + 5 = 11 spires, 7 gives 15, and 10.5 gives 20.
            int count = 6 + Mathf.RoundToInt(spread * 1.3f);
            // Wrath passes the ring index in y, so each ring is turned 0.37 rad more and its
            // spires do not line up with the last ring.
            float phase = size.y * .37f;
            for (int i = 0; i < count; i++)
            {
                float angle = phase + i * Mathf.PI * 2f / count;
                // Each spire sits on the ring's edge, dropped to the ground.
                Vector3 on = Ground(at + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * spread);
                LanternSpire.Raise(on, tone, OrbEvery + spread * .12f);
                // Every third spire also gets a root burst.
                if (i % 3 == 0) LanternLooks.Burst("fx_gdking_rootspawn", on, tone, .7f, false);
            }
            LanternLooks.Sound("sfx_staff_elder_root_hit", at, false);
            LanternLooks.Sound("sfx_weapons_nature_root", at, false);
            LanternLooks.Shake(at, BeamReach, .8f + size.y * .3f);
            LanternWave.Ring(at + Vector3.up * .15f, tone, spread + 1f, .4f);
        }

        /// <summary>The ultimate's pillar. It has bursts, thunder, a flash, a shake, a scorch
        /// mark and two rings.</summary>
        private static void ShowPillar(int colour, Vector3 at, Vector3 size)
        {
            Color tone = LanternRing.Tone(colour);
            // The spread is at least 2 m. Wrath passes WrathRadius (11).
            float spread = Mathf.Max(2f, size.x);
            LanternPillar.Raise(at, tone);
            LanternLooks.Burst("fx_fader_meteor_hit", at, tone, OrbEvery, false);
            LanternLooks.Burst("fx_eikthyr_stomp", at, tone, 1.6f, false);
            LanternLooks.Burst("fx_DvergerMage_Nova_ring", at + Vector3.up * .5f, tone, 2f, false);
            LanternLooks.Sound("sfx_frozenking_doubleslam_explosion", at, false);
            LanternLooks.Sound("sfx_staffthunderblood_thunder", at, false);
            LanternLooks.Flash(at + Vector3.up * 4f, tone, 14f, 2.5f, .6f);
            LanternLooks.Shake(at, 50f, 2.4f);
            // The scorch covers the spread radius, and the rings reach 1.3 and 0.8 times it.
            LanternLooks.Scorch(at, tone, spread, 6f);
            LanternWave.Ring(at + Vector3.up * .3f, tone, spread * 1.3f, .7f);
            LanternWave.Ring(at + Vector3.up * 2.5f, tone, spread * .8f, .55f);
        }

        /// <summary>The foes a dash has already struck.</summary>
        private static readonly HashSet<Character> Dashed = new HashSet<Character>();
        /// <summary>
        /// The ring green used for all construct materials, lamps and dressed models.
        /// </summary>
        private static readonly Color Green = LanternLooks.Green;
        /// <summary>
        /// Shared scratch list for GetCharactersInRange in Hurt, Wrath and Tick. Each of them
        /// clears it before and after use.
        /// </summary>
        private static readonly List<Character> Near = new List<Character>();
        /// <summary>
        /// Shared hit buffer for SeenAlong. Its size of 64 caps how many hits one ray can report.
        /// </summary>
        private static readonly RaycastHit[] Rays = new RaycastHit[64];
        /// <summary>
        /// Delayed actions, each paired with its due time. After and AfterLasting add to it, and
        /// Tick runs and removes due entries.
        /// </summary>
        internal static readonly List<KeyValuePair<float, Action>> Later = new List<KeyValuePair<float, Action>>();
        /// <summary>
        /// Field access to each character's m_body. Chain checks it for null and falls back to a
        /// mass of 50.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> BodyOf =
            SafeAccess.FieldRef<Character, Rigidbody>("m_body");

        /// <summary>
        /// Starts at -1, meaning no fist charge is running. FistStart sets a start time, and
        /// FistRelease, Tick and Resets set it back to -1.
        /// </summary>
        private static float _chargeFrom = -1f;
    }
}
