/*
 * Builds networked bodies out of part pieces and handles gluing and ungluing on the host. Clients
 * send requests on the "MP_CtGlue" routed RPC from AskGlue and AskUnglue. The host checks them in
 * GlueOn or UnglueOn, then rewrites the body's encoded parts list in its ZDO. It replies on
 * "MP_GlueResult" or with an op-99 message that the receiving peer shows on screen. The parts
 * list, a revision counter and the creator id all live on the body's ZDO, and every host-side
 * change goes through Write, which replaces the whole list at once. A console command saves a body
 * to a JSON file, lists saved names, and spawns a saved design after charging its summed piece
 * costs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using HarmonyLib;

namespace CysaRa.Content
{
    /// <summary>
    /// Machines glued together out of part pieces. Registers the body and the parts, answers glue and unglue
    /// requests on the host, and saves, lists and spawns designs from the console.
    /// </summary>
    [HarmonyPatch]
    internal static class Contraptions
    {
        /// <summary>The synced switch for the whole feature.</summary>
        internal static Synced<bool> Enabled;

        /// <summary>
        /// The feature counts as on only when Glue and RuneDevices are both on and the synced
        /// switch exists and holds true. A null Enabled reads as off, so every entry point that
        /// tests On does nothing before the switch is set up.
        /// </summary>
        internal static bool On
        {
            get { return Glue.On && RuneDevices.On && Enabled != null && Enabled.Value; }
        }

        // Marks a message that is only shown to the player it is sent to.
        private const int OpSaid = 99;
        /// <summary>
        /// Every part piece is cloned from this prefab. If it cannot be found at registration, no
        /// parts are made, but the body prefab has already been added by then.
        /// </summary>
        private const string Base = "piece_dvergr_lantern_pole";

        /// <summary>
        /// The body prefab's name. Its stable hash, BodyHash, is how any ZDO is recognised as a
        /// body, since ZDOs store prefab hashes and not names.
        /// </summary>
        private const string BodyName = "MP_Contraption";
        /// <summary>
        /// ZDO string key holding the whole parts list as encoded by ContraptionMath.Encode and
        /// read back by Decode.
        /// </summary>
        private const string ZdoData = "MP_ct_parts";
        /// <summary>
        /// ZDO int key raised by one on each Write. Spawn starts it at 1.
        /// </summary>
        private const string RevData = "MP_ct_rev";
        /// <summary>
        /// ZDO long key with the player id of whoever made the body. AllowBody tests it in "Your
        /// own pieces" mode, and ungluing falls back to the acting player when it is missing.
        /// </summary>
        private const string BodyCreator = "MP_ct_creator";

        /// <summary>
        /// Computed on every read. GlueOn, UnglueOn and Spawn compare or look up prefabs by this
        /// hash.
        /// </summary>
        internal static int BodyHash
        {
            get { return BodyName.GetStableHashCode(); }
        }

        /// <summary>
        /// One row of the part catalogue: the prefab to clone, the look and behaviour number, its
        /// text tokens, its unlock rules and its build cost.
        /// </summary>
        private sealed class PartKind
        {
            public string Name;
            /// <summary>
            /// Passed to ContraptionLooks.Dress for the look and to RuneMoveMath.IsMove to decide
            /// whether the piece also waits for RuneMove. Kind 22 is the one UnglueOn counts when
            /// deciding whether carried goods spill.
            /// </summary>
            public int Kind;
            public string Title;      // in Loc as Title + "_name" and Title + "_desc"
            public string Gate;       // the boss that must have fallen
            public Func<bool> Also;   // a second rule on top, or null
            /// <summary>
            /// Hammer build requirements. Every row marks each requirement Recover = true.
            /// </summary>
            public RequirementConfig[] Needs;
        }

        /// <summary>
        /// The kind numbers are not contiguous: 9 and 16 to 19 do not appear. Parts are registered
        /// in this array's order, not by kind. Five rows add an Also rule on top of the boss gate.
        /// </summary>
        private static readonly PartKind[] Kinds = new PartKind[]
        {
            new PartKind { Name = "MP_Part_Vindbelgr", Kind = 1, Title = "ct_fan",
                Gate = "defeated_gdking", Needs = new[] { new RequirementConfig { Item = "MP_Rune_Vindbelgr", Amount = 1, Recover = true } } },
            new PartKind { Name = "MP_Part_Loftbelgr", Kind = 2, Title = "ct_balloon",
                Gate = "defeated_dragon", Needs = new[] { new RequirementConfig { Item = "MP_Rune_Loftbelgr", Amount = 1, Recover = true } } },
            new PartKind { Name = "MP_Part_Hvel", Kind = 3, Title = "ct_wheel",
                Gate = "defeated_eikthyr", Needs = new[] { new RequirementConfig { Item = "FineWood", Amount = 4, Recover = true }, new RequirementConfig { Item = "BronzeNails", Amount = 2, Recover = true } } },
            new PartKind { Name = "MP_Part_Vogga", Kind = 4, Title = "ct_cradle",
                Gate = "defeated_bonemass", Needs = new[] { new RequirementConfig { Item = "FineWood", Amount = 2, Recover = true }, new RequirementConfig { Item = "Copper", Amount = 1, Recover = true } } },
            new PartKind { Name = "MP_Part_Vaengr", Kind = 5, Title = "ct_wing",
                Gate = "defeated_gdking", Needs = new[] { new RequirementConfig { Item = "TrollHide", Amount = 4, Recover = true }, new RequirementConfig { Item = "FineWood", Amount = 2, Recover = true } } },
            new PartKind { Name = "MP_Part_Eldkoll", Kind = 6, Title = "ct_bomb",
                Gate = "defeated_bonemass", Needs = new[] { new RequirementConfig { Item = "MP_Rune_Eldkoll", Amount = 1, Recover = true } } },
            new PartKind { Name = "MP_Part_Vatnsmunnr", Kind = 7, Title = "ct_water",
                Gate = "defeated_bonemass", Needs = new[] { new RequirementConfig { Item = "MP_Rune_Vatnsmunnr", Amount = 1, Recover = true } } },
            new PartKind { Name = "MP_Part_Gneistasteinn", Kind = 8, Title = "ct_shock",
                Gate = "defeated_dragon", Needs = new[] { new RequirementConfig { Item = "Thunderstone", Amount = 1, Recover = true }, new RequirementConfig { Item = "Copper", Amount = 2, Recover = true } } },
            new PartKind { Name = "MP_Part_Eldmunnr", Kind = 23, Title = "ct_flame",
                Gate = "defeated_bonemass", Needs = new[] { new RequirementConfig { Item = "MP_Rune_Eldmunnr", Amount = 1, Recover = true } } },
            new PartKind { Name = "MP_Part_Hrimmunnr", Kind = 24, Title = "ct_frost",
                Gate = "defeated_bonemass", Needs = new[] { new RequirementConfig { Item = "MP_Rune_Hrimmunnr", Amount = 1, Recover = true } } },
            new PartKind { Name = "MP_Part_Gneistmunnr", Kind = 25, Title = "ct_spark",
                Gate = "defeated_bonemass", Needs = new[] { new RequirementConfig { Item = "MP_Rune_Gneistmunnr", Amount = 1, Recover = true } } },
            new PartKind { Name = "MP_Part_Ljosgeisli", Kind = 26, Title = "ct_beam",
                Gate = "defeated_dragon", Needs = new[] { new RequirementConfig { Item = "MP_Rune_Ljosgeisli", Amount = 1, Recover = true } } },
            new PartKind { Name = "MP_Part_Spegill", Kind = 27, Title = "ct_mirror",
                Gate = "defeated_dragon", Needs = new[] { new RequirementConfig { Item = "Crystal", Amount = 2, Recover = true }, new RequirementConfig { Item = "FineWood", Amount = 2, Recover = true } } },
            new PartKind { Name = "MP_Part_Eldflaug", Kind = 20, Title = "ct_rocket",
                Gate = "defeated_gdking", Also = () => DeviceBattery.On,
                Needs = new[] { new RequirementConfig { Item = "MP_Rune_Eldflaug", Amount = 1, Recover = true } } },
            new PartKind { Name = "MP_Part_Skotbelgr", Kind = 21, Title = "ct_cannon",
                Gate = "defeated_bonemass", Also = () => RuneArms.CannonOn,
                Needs = new[] { new RequirementConfig { Item = "MP_Rune_Skotbelgr", Amount = 1, Recover = true } } },
            new PartKind { Name = "MP_Part_Smidshofud", Kind = 22, Title = "ct_head",
                Gate = "defeated_bonemass", Also = () => RuneRest.HeadsOn,
                Needs = new[] { new RequirementConfig { Item = "Stone", Amount = 8, Recover = true }, new RequirementConfig { Item = "Copper", Amount = 4, Recover = true }, new RequirementConfig { Item = "SurtlingCore", Amount = 2, Recover = true } } },
            new PartKind { Name = "MP_Part_Fjodr", Kind = 28, Title = "ct_spring",
                Gate = "defeated_gdking", Also = () => RuneFeel.PartsOn,
                Needs = new[] { new RequirementConfig { Item = "FineWood", Amount = 4, Recover = true }, new RequirementConfig { Item = "BronzeNails", Amount = 6, Recover = true }, new RequirementConfig { Item = "Bronze", Amount = 1, Recover = true } } },
            new PartKind { Name = "MP_Part_Stikill", Kind = 29, Title = "ct_stake",
                Gate = "defeated_eikthyr", Also = () => RuneFeel.PartsOn,
                Needs = new[] { new RequirementConfig { Item = "Wood", Amount = 6, Recover = true }, new RequirementConfig { Item = "Copper", Amount = 2, Recover = true } } },
            new PartKind { Name = "MP_Part_Leidarsteinn", Kind = 10, Title = "rune_steer",
                Gate = "defeated_eikthyr", Needs = new[] { new RequirementConfig { Item = "Stone", Amount = 4, Recover = true }, new RequirementConfig { Item = "Copper", Amount = 2, Recover = true } } },
            new PartKind { Name = "MP_Part_Svifsteinn", Kind = 11, Title = "rune_hover",
                Gate = "defeated_bonemass", Needs = new[] { new RequirementConfig { Item = "Stone", Amount = 4, Recover = true }, new RequirementConfig { Item = "Iron", Amount = 2, Recover = true }, new RequirementConfig { Item = "SurtlingCore", Amount = 1, Recover = true } } },
            new PartKind { Name = "MP_Part_Jafnsteinn", Kind = 12, Title = "rune_level",
                Gate = "defeated_gdking", Needs = new[] { new RequirementConfig { Item = "Stone", Amount = 4, Recover = true }, new RequirementConfig { Item = "Bronze", Amount = 2, Recover = true } } },
            new PartKind { Name = "MP_Part_Fylgivagn", Kind = 13, Title = "rune_follow",
                Gate = "defeated_gdking", Needs = new[] { new RequirementConfig { Item = "FineWood", Amount = 6, Recover = true }, new RequirementConfig { Item = "BronzeNails", Amount = 4, Recover = true }, new RequirementConfig { Item = "SurtlingCore", Amount = 1, Recover = true } } },
            new PartKind { Name = "MP_Part_Sled", Kind = 14, Title = "rune_sled",
                Gate = "defeated_eikthyr", Needs = new[] { new RequirementConfig { Item = "FineWood", Amount = 6, Recover = true }, new RequirementConfig { Item = "LeatherScraps", Amount = 4, Recover = true } } },
            new PartKind { Name = "MP_Part_HvelStor", Kind = 15, Title = "rune_bigwheel",
                Gate = "defeated_gdking", Needs = new[] { new RequirementConfig { Item = "FineWood", Amount = 8, Recover = true }, new RequirementConfig { Item = "BronzeNails", Amount = 4, Recover = true } } }
        };

        /// <summary>
        /// Filled by MakePart only after PieceManager accepted a piece. Its count goes into the
        /// registration log.
        /// </summary>
        private static readonly List<Piece> Pieces = new List<Piece>();

        // ----- the prefabs, at first start --------------------------------------------------------------------------

        private static bool _registered;

        /// <summary>
        /// The flag is set before any work is done, so an early return, for example when the body
        /// prefab cannot be made, is not retried on a later call either.
        /// </summary>
        internal static void Register()
        {
            if (_registered) return;
            _registered = true;

            // The true argument asks Jotunn for a ZNetView on the empty prefab. The lines below
            // fetch and configure that view without a null check.
            GameObject body = PrefabManager.Instance.CreateEmptyPrefab(BodyName, true);
            if (body == null)
            {
                Plugin.Log.LogWarning("Contraptions could not make their body prefab, so they are left out.");
                return;
            }

            // The empty prefab comes with a collider and a mesh; the body keeps none of them.
            foreach (Collider solid in body.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(solid);
            MeshRenderer flat = body.GetComponent<MeshRenderer>();
            if (flat != null) UnityEngine.Object.DestroyImmediate(flat);
            MeshFilter flatMesh = body.GetComponent<MeshFilter>();
            if (flatMesh != null) UnityEngine.Object.DestroyImmediate(flatMesh);

            ZNetView view = body.GetComponent<ZNetView>();
            // Persistent keeps the body's ZDO across saves. Not distant means it only streams in
            // near players, and the Default type gives it the ordinary object priority.
            view.m_persistent = true;
            view.m_distant = false;
            view.m_type = ZDO.ObjectType.Default;

            // Continuous collision keeps a fast body from passing through thin colliders between
            // frames. A depenetration cap of 2 keeps a body that starts overlapping something from
            // being flung away.
            Rigidbody rb = body.AddComponent<Rigidbody>();
            rb.mass = 50f;
            rb.linearDamping = 0.3f;
            rb.angularDamping = 1f;
            rb.collisionDetectionMode = CollisionDetectionMode.Continuous;
            rb.maxDepenetrationVelocity = 2f;

            // Position, rotation and body velocity are all synced, so peers that do not own the
            // body follow the owner's physics.
            ZSyncTransform sync = body.AddComponent<ZSyncTransform>();
            sync.m_syncPosition = true;
            sync.m_syncRotation = true;
            sync.m_syncBodyVelocity = true;

            // These behaviours ride on every body instance. Spawn and Scatter reach the
            // Contraption one, and UnglueOn and Scatter spill through ConstructHead, which reads
            // the body's ZDO.
            body.AddComponent<Contraption>();
            body.AddComponent<ContraptionRest>();
            body.AddComponent<ContraptionFeel>();
            body.AddComponent<ConstructHold>();

            // The body is added through Jotunn so that the later ZNetScene lookups by BodyHash, in
            // GlueOn and Spawn, can find it.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(body, false));

            GameObject source = PrefabManager.Instance.GetPrefab(Base);
            if (source == null)
            {
                Plugin.Log.LogWarning("Could not find 'piece_dvergr_lantern_pole', so the contraption parts are left out.");
                return;
            }
            // Makes one piece for each row of Kinds, in table order, all sharing the same source
            // pole.
            foreach (PartKind kind in Kinds) MakePart(source, kind);

            // Only the console command is lost if adding it throws. The body and the parts stay
            // registered.
            try { CommandManager.Instance.AddConsoleCommand(new Command()); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not add the contraption console command this session: " + e.Message); }
            Plugin.Log.LogInfo("Registered contraptions and " + Pieces.Count + " part pieces.");
        }

        /// <summary>
        /// Makes one part piece out of the pole: strips its lights, effects, meshes, areas and colliders, dresses it
        /// with the part's own look and gives it a box collider measured off that look.
        /// </summary>
        private static void MakePart(GameObject source, PartKind kind)
        {
            // A clone that fails or lacks a Piece is skipped quietly, so that part is simply
            // absent and does not count in Pieces.
            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(kind.Name, source);
            if (prefab == null || prefab.GetComponent<Piece>() == null) return;

            // Each light's flicker and LOD helpers on the same object are destroyed before the
            // light itself.
            foreach (Light glow in prefab.GetComponentsInChildren<Light>(true))
            {
                foreach (LightFlicker flicker in glow.GetComponents<LightFlicker>()) UnityEngine.Object.DestroyImmediate(flicker);
                foreach (LightLod lod in glow.GetComponents<LightLod>()) UnityEngine.Object.DestroyImmediate(lod);
                UnityEngine.Object.DestroyImmediate(glow);
            }
            // The whole game object of each particle system goes, together with any children under
            // it.
            foreach (ParticleSystem sparks in prefab.GetComponentsInChildren<ParticleSystem>(true)) if (sparks != null) UnityEngine.Object.DestroyImmediate(sparks.gameObject);
            // The MeshFilter is fetched before its renderer is destroyed and is then removed as
            // well, so no bare mesh data is left on the clone.
            foreach (MeshRenderer mesh in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter own = mesh.GetComponent<MeshFilter>();
                UnityEngine.Object.DestroyImmediate(mesh);
                if (own != null) UnityEngine.Object.DestroyImmediate(own);
            }
            foreach (EffectArea area in prefab.GetComponentsInChildren<EffectArea>(true)) UnityEngine.Object.DestroyImmediate(area);
            // Every collider the pole had is removed. The BoxCollider added below is the only one
            // the part keeps.
            foreach (Collider leftover in prefab.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(leftover);

            GameObject look = new GameObject("look");
            look.transform.SetParent(prefab.transform, false);
            // The part's visible shape is built under a child named "look", so it can be measured
            // apart from the prefab root.
            ContraptionLooks.Dress(kind.Kind, null, look.transform, false);

            // The collider is fitted to the dressed look, with each side at least 0.3. For
            // example, a look measuring 0.1 by 0.8 by 0.2 gives a 0.3 by 0.8 by 0.3 box at the
            // look's centre. A look with near-zero size, where the squared size is 0.0001 or less,
            // gets a 1 m cube centred 0.5 up instead.
            Bounds box = VehicleLooks.Measure(look.transform);
            BoxCollider collider = prefab.AddComponent<BoxCollider>();
            if (box.size.sqrMagnitude > 0.0001f)
            {
                collider.center = box.center;
                collider.size = new Vector3(Mathf.Max(0.3f, box.size.x), Mathf.Max(0.3f, box.size.y), Mathf.Max(0.3f, box.size.z));
            }
            else
            {
                collider.center = new Vector3(0f, 0.5f, 0f);
                collider.size = Vector3.one;
            }
            Piece made = prefab.GetComponent<Piece>();
            // Parts cannot be placed in dungeons and are not restricted to the ground.
            made.m_allowedInDungeons = false;
            made.m_groundPiece = false;
            made.m_groundOnly = false;

            // Built with the hammer under Misc, needing a workbench. The name and description are
            // localisation tokens built from the row's Title.
            CustomPiece piece = new CustomPiece(prefab, false, new PieceConfig
            {
                Name = Loc.Token(kind.Title + "_name"),
                Description = Loc.Token(kind.Title + "_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench,
                // The pole's own icon is reused.
                Icon = source.GetComponent<Piece>().m_icon,
                Requirements = kind.Needs
            });
            // The gate's inputs are copied into locals so the lambda below captures them, not the
            // loop's row. The gate then needs the feature on, the row's Also rule if it has one,
            // the row's boss beaten, and RuneMove on for moving kinds.
            string gateBoss = kind.Gate;
            // A moving part also waits for the movement runes to be on.
            bool move = RuneMoveMath.IsMove(kind.Kind);
            Func<bool> alsoGate = kind.Also;
            Features.TrackGated(piece, () => On && (alsoGate == null || alsoGate()) && BossGates.Beaten(gateBoss) && (!move || RuneMove.On));

            // A hover text is added only if the cloned pole brought none of its own.
            if (prefab.GetComponent<Hoverable>() == null) prefab.AddComponent<ContraptionPartHover>();
            // Pieces start with m_enabled false. Only those PieceManager accepted, and that carry
            // a Piece, are kept in Pieces.
            if (PieceManager.Instance.AddPiece(piece) && piece.Piece != null) { piece.Piece.m_enabled = false; Pieces.Add(piece.Piece); }
        }

        // ----- making it -------------------------------------------------------------------------------------------

        /// <summary>True for any of the part pieces here, so a placed one can be recognised by its prefab name alone.</summary>
        internal static bool IsPart(string prefab) { return ContraptionMath.KindOf(prefab) != 0; }

        /// <summary>
        /// Cached on first use, with zero meaning not yet computed. It covers world, piece and
        /// vehicle layers so AimedPart's ray stops on whatever surface is in front.
        /// </summary>
        private static int _mask;
        private static int Mask()
        {
            if (_mask == 0) _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vehicle");
            return _mask;
        }

        /// <summary>
        /// Runs after Game.Start on every peer. The same handler serves both host-bound requests
        /// and the op-99 replies sent back to players. It is skipped when ZRoutedRpc does not exist
        /// yet.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void Listen()
        {
            if (ZRoutedRpc.instance == null) return;
            try { ZRoutedRpc.instance.Register<ZPackage>("MP_CtGlue", Heard); }
            catch (Exception e) { Plugin.Log.LogWarning("Contraptions could not talk to the server this session: " + e.Message); }
        }

        // ----- making a piece part of the build, or taking one off it ----------------------------------------------

        private static void Said(long to, string key, int number = 0)
        {
            // Op-99 layout is the op, the localisation key and one number for the text. Heard
            // reads it back in that order.
            ZPackage pkg = new ZPackage();
            pkg.Write(OpSaid); pkg.Write(key); pkg.Write(number);
            ZRoutedRpc.instance.InvokeRoutedRPC(to, "MP_CtGlue", pkg);
        }

        /// <summary>
        /// The first int selects the op: 0 glue, 1 unglue, 99 a message. Messages are handled on
        /// any peer before the host check. Requests are handled only on the host, and the second
        /// int is a request number that is echoed back for glue.
        /// </summary>
        private static void Heard(long sender, ZPackage pkg)
        {
            try
            {
                int what = pkg.ReadInt();
                if (what == OpSaid)
                {
                    string key = pkg.ReadString(); int number = pkg.ReadInt();
                    // The key is remembered in LastSaid before it is shown as a centred message.
                    LastSaid = key;
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.T(key, number));
                    // Either of these two keys also records tutorial mark 16.
                    if (key == "ct_unglued" || key == "ct_taken_apart") ZeldaTutorial.Mark(16);
                    return;
                }
                // Non-host peers drop glue and unglue requests without reading further.
                if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                // Read for both ops. AskUnglue always sends 0 here, so the read order matches
                // AskGlue's header.
                int request = pkg.ReadInt();
                if (what == 0)
                {
                    ZDOID moved = pkg.ReadZDOID();
                    Vector3 from = pkg.ReadVector3(); Quaternion fromTurn = pkg.ReadQuaternion();
                    Vector3 to = pkg.ReadVector3(); Quaternion toTurn = pkg.ReadQuaternion();
                    ZDOID anchor = pkg.ReadZDOID();
                    string said;
                    // GlueOn returns null on success or a localisation key naming why the glue was
                    // refused. An exception becomes "grab_failed" and is logged.
                    try { said = GlueOn(sender, moved, from, fromTurn, to, toTurn, anchor); }
                    catch (Exception e) { said = "grab_failed"; ServerFar.Warn("A contraption glue could not be done", e); }
                    if (said != null)
                    {
                        LastSaid = said;
                        Plugin.Log.LogInfo("Contraption glue of " + moved + " for " + sender + " was refused: " + said + ".");
                    }
                    // The reply carries the request number, the refusal key or "" on success, the
                    // moved id and the drop pose. It goes on "MP_GlueResult" to the asking peer.
                    ZPackage back = new ZPackage();
                    back.Write(request); back.Write(said ?? ""); back.Write(moved); back.Write(to); back.Write(toTurn);
                    // The detail log notes when the asker is this host itself, because the answer
                    // is then handled inside the same call.
                    Plugin.Detail("Contraption glue answer " + request + " for " + moved + " goes to " + sender + (sender == ZDOMan.GetSessionID() ? ", this host, answered inside the ask" : "") + ", said '" + said + "'.");
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, "MP_GlueResult", back);
                }
                else if (what == 1)
                {
                    ZDOID body = pkg.ReadZDOID(); int index = pkg.ReadInt();
                    string said;
                    // A null result from UnglueOn is sent as "ct_unglued", so the asker always
                    // gets a message back.
                    try { said = UnglueOn(sender, body, index); }
                    catch (Exception e) { said = "grab_failed"; ServerFar.Warn("A contraption unglue could not be done", e); }
                    Said(sender, said ?? "ct_unglued");
                }
            }
            catch (Exception e) { ServerFar.Warn("A contraption message could not be read", e); }
        }

        // The rules for gluing onto a single placed piece: it must be movable, free, and allowed by the grab mode and wards.
        private static string AllowPiece(long sender, long playerId, ZDO zdo)
        {
            // Checks run in this order: movable, then not busy, then the admin pass, then the grab
            // mode, the creator and the ward. Because of that order, even admins cannot take a
            // piece that is unmovable or in use.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            if (!Glue.Movable(prefab)) return "grab_not_this";
            if (Glue.Busy(zdo)) return "grab_in_use";
            // Admins skip the remaining rules unless Glue.PilotNotAdmin is set.
            if (!Glue.PilotNotAdmin && AdminPanel.IsAdmin(sender)) return null;

            string mode = Glue.Mode;
            if (mode == "Admins only") return "grab_admins";
            long creator = zdo.GetLong(ZDOVars.s_creator, 0);
            // A piece with no creator, such as one the world generated, is refused in every
            // non-admin mode.
            if (creator == 0) return "grab_world";
            // For example, in "Your own pieces" mode a piece with creator 123 asked for by player
            // 456 gets "grab_not_yours".
            if (mode == "Your own pieces" && creator != playerId) return "grab_not_yours";
            if (!ServerFar.WardAllows(zdo.GetPosition(), playerId)) return "grab_ward";
            return null;
        }

        // The rules for changing a built body: within reach of the player, then the grab mode and wards.
        private static string AllowBody(long sender, long playerId, Vector3 at, ZDO zdo)
        {
            // Reach is measured from the player's position, as PlayerIdOf reports it, to the
            // body's ZDO position. This check runs before the admin pass, so admins also need to
            // be within Glue.MoveReach.
            if (Vector3.Distance(at, zdo.GetPosition()) > Glue.MoveReach) return "grab_far";
            if (!Glue.PilotNotAdmin && AdminPanel.IsAdmin(sender)) return null;

            string mode = Glue.Mode;
            if (mode == "Admins only") return "grab_admins";
            // Ownership of a body is judged by BodyCreator, not by the ZDO's ordinary creator
            // value.
            if (mode == "Your own pieces" && zdo.GetLong(BodyCreator, 0) != playerId) return "grab_not_yours";
            if (!ServerFar.WardAllows(zdo.GetPosition(), playerId)) return "grab_ward";
            return null;
        }

        /// <summary>
        /// Removes a piece, wherever the host has it at the time. A loaded piece is destroyed as an object; one that
        /// is not loaded has its data destroyed instead.
        /// </summary>
        private static void Remove(ZDO zdo)
        {
            // The loaded instance is looked up first. The host then takes ownership of the ZDO so
            // the destroy it issues next is its own.
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            zdo.SetOwner(ZDOMan.GetSessionID());
            if (view != null) ZNetScene.instance.Destroy(view.gameObject);
            else ZDOMan.instance.DestroyZDO(zdo);
        }

        /// <summary>
        /// Turns a world pose into a pose relative to the body's pose, using GlueMath.Offset, and
        /// tags it with the prefab's kind. GlueOn passes the anchor's own pose as both the body
        /// pose and the part pose, giving the relative pose of a pose to itself.
        /// </summary>
        private static ContraptionMath.Spec SpecOf(string prefab, Vector3 bodyPos, Quaternion bodyRot, Vector3 at, Quaternion turn)
        {
            float ox, oy, oz, qx, qy, qz, qw;
            GlueMath.Offset(bodyPos.x, bodyPos.y, bodyPos.z, bodyRot.x, bodyRot.y, bodyRot.z, bodyRot.w,
                at.x, at.y, at.z, turn.x, turn.y, turn.z, turn.w, out ox, out oy, out oz, out qx, out qy, out qz, out qw);
            return new ContraptionMath.Spec
            {
                Prefab = prefab, Kind = ContraptionMath.KindOf(prefab),
                X = ox, Y = oy, Z = oz, QX = qx, QY = qy, QZ = qz, QW = qw
            };
        }

        // Writes the whole parts list at once, bumps its revision, hands the body back to its owner and pushes it out.
        private static void Write(ZDO body, List<ContraptionMath.Spec> parts, long owner)
        {
            // The host takes ownership to write, replaces the whole list, raises both the revision
            // key and the ZDO's DataRevision, and then forces a send. An owner of 0 leaves the
            // host holding the body. GlueOn hands the body to the asker, and UnglueOn hands it
            // back to its previous owner.
            body.SetOwner(ZDOMan.GetSessionID());
            body.Set(ZdoData, ContraptionMath.Encode(parts));
            body.Set(RevData, body.GetInt(RevData, 0) + 1);
            body.DataRevision += 4;
            if (owner != 0) body.SetOwner(owner);
            ZDOMan.instance.ForceSendZDO(body.m_uid);
        }

        // ----- the answering: decide, do, and refund on a late grab ------------------------------------------------

        private static string GlueOn(long sender, ZDOID id, Vector3 from, Quaternion fromTurn,
            Vector3 to, Quaternion toTurn, ZDOID anchorId)
        {
            // Order of checks: the feature is on, the shared glue checks pass, the sender maps to
            // a player, and both ZDOs exist and differ. Only then are the body and piece rules
            // applied.
            if (!On) return "ct_off";

            string said = Glue.Check(sender, id, from, fromTurn, to, toTurn);
            if (said != null) return said;
            if (!ServerFar.PlayerIdOf(sender, out long playerId, out Vector3 playerAt)) return "grab_failed";

            ZDO moved = ZDOMan.instance.GetZDO(id);
            ZDO anchor = ZDOMan.instance.GetZDO(anchorId);
            if (moved == null || anchor == null || !anchor.IsValid() || anchorId == id) return "grab_gone";

            // An anchor whose prefab is the body hash is glued onto as it is. Any other anchor is
            // a lone piece that will become a new body.
            bool body = anchor.GetPrefab() == BodyHash;
            List<ContraptionMath.Spec> parts;
            if (body)
            {
                said = AllowBody(sender, playerId, playerAt, anchor);
                parts = ContraptionMath.Decode(anchor.GetString(ZdoData));
            }
            else
            {
                said = AllowPiece(sender, playerId, anchor);
                parts = new List<ContraptionMath.Spec>();
            }
            if (said != null) return said;

            // A new body counts the anchor piece as one more part.
            if (!AutobuildMath.Fits(parts.Count + (body ? 0 : 1), Autobuild.PartLimit))
                return Autobuild.On ? "ab_full" : "ct_full";

            Vector3 atPart = anchor.GetPosition();
            Quaternion partTurn = anchor.GetRotation();
            // Size is the distance from the anchor's position to where the moved piece is dropped.
            // The anchor's position is the body origin when the anchor is a body.
            if (!AutobuildMath.Within(Vector3.Distance(atPart, to), Autobuild.SizeLimit))
                return Autobuild.On ? "ab_big" : "ct_big";

            // The moved piece's prefab name is taken now, before Remove destroys it.
            string partPrefab = Utils.GetPrefabName(ZNetScene.instance.GetPrefab(moved.GetPrefab()));

            ZDO written = anchor;
            if (!body)
            {
                // A lone piece becomes the first part of a new body made where it stood.
                GameObject bodyPrefab = ZNetScene.instance.GetPrefab(BodyHash);
                if (bodyPrefab == null) return "grab_failed";
                string anchorPrefab = Utils.GetPrefabName(ZNetScene.instance.GetPrefab(anchor.GetPrefab()));
                // The new body is placed at the anchor's exact pose, and its ZDO becomes the one
                // written. That is why the anchor's pose can stand for the body's pose in the
                // SpecOf calls below.
                written = UnityEngine.Object.Instantiate(bodyPrefab, atPart, partTurn).GetComponent<ZNetView>().GetZDO();
                written.Set(BodyCreator, playerId);
                // The anchor is stored as the first part before it is removed, so its prefab and
                // pose survive in the list.
                parts.Add(SpecOf(anchorPrefab, atPart, partTurn, atPart, partTurn));
                Remove(anchor);
            }

            // The moved piece is stored relative to the anchor's pose, which equals the body's
            // pose in both branches.
            parts.Add(SpecOf(partPrefab, atPart, partTurn, to, toTurn));
            Remove(moved);
            // The asker becomes owner so its physics drives the freshly written body.
            Write(written, parts, sender);
            Plugin.Log.LogInfo("Contraption " + written.m_uid + " glued " + partPrefab + " for " + sender + ", " + parts.Count + " parts.");
            return null;
        }

        // One part, back as it is, on its own, for when a build comes apart.
        internal static void Respawn(ContraptionMath.Spec spec, Vector3 bodyPos, Quaternion bodyRot, long creator)
        {
            // Parts whose prefab cannot be found are skipped without a message.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(spec.Prefab) : null;
            if (prefab == null) return;
            // Maps the stored relative pose back to a world pose from the body's current pose,
            // then places the piece there.
            GlueMath.Apply(bodyPos.x, bodyPos.y, bodyPos.z, bodyRot.x, bodyRot.y, bodyRot.z, bodyRot.w,
                spec.X, spec.Y, spec.Z, spec.QX, spec.QY, spec.QZ, spec.QW, out float x, out float y, out float z, out float qx, out float qy, out float qz, out float qw);
            ZNetView made = UnityEngine.Object.Instantiate(prefab, new Vector3(x, y, z), new Quaternion(qx, qy, qz, qw)).GetComponent<ZNetView>();
            // The creator is restored on the new piece only when it is non-zero, so ownership
            // rules keep applying to it after it leaves the build.
            if (made != null && made.GetZDO() != null && creator != 0) made.GetZDO().Set(ZDOVars.s_creator, creator);
        }

        private static string UnglueOn(long sender, ZDOID bodyId, int index)
        {
            // The body must exist, be valid and carry the body hash. The player must be within
            // reach and pass the grab mode and ward, and the index must fall inside the decoded
            // list.
            if (!On) return "ct_off";
            if (!ServerFar.PlayerIdOf(sender, out long playerId, out Vector3 playerAt)) return "grab_failed";
            ZDO body = ZDOMan.instance.GetZDO(bodyId);
            if (body == null || !body.IsValid() || body.GetPrefab() != BodyHash) return "grab_gone";
            string said = AllowBody(sender, playerId, playerAt, body);
            if (said != null) return said;

            List<ContraptionMath.Spec> parts = ContraptionMath.Decode(body.GetString(ZdoData));
            if (index < 0 || index >= parts.Count) return "grab_gone";

            Vector3 bodyPos = body.GetPosition();
            Quaternion bodyRot = body.GetRotation();
            // Bodies without a BodyCreator value fall back to the acting player as creator for
            // respawned parts. The current owner is kept so Write can hand the body back to it.
            long creator = body.GetLong(BodyCreator, playerId);
            long bodyOwner = body.GetOwner();

            // The part is put back on its own before the build is rewritten or removed.
            ContraptionMath.Spec piece = parts[index];
            // Kind-22 parts are counted before the removal so Spills can compare the count before
            // and after.
            int headsBefore = ContraptionMath.Count(parts, 22);
            // The chosen part is respawned from the pose the body has now, before the list
            // changes.
            Respawn(piece, bodyPos, bodyRot, creator);
            parts.RemoveAt(index);

            // What the heads carried is dropped when the change leaves none to carry it.
            int carried = 0;
            // When Spills says the change leaves nothing to carry the load, the host takes
            // ownership and ConstructHead.Spill drops it. The number of things dropped decides the
            // reply.
            if (RuneRestMath.Spills(headsBefore, ContraptionMath.Count(parts, 22), ContraptionMath.Whole(parts.Count)))
            {
                body.SetOwner(ZDOMan.GetSessionID());
                carried = ConstructHead.Spill(body, bodyPos);
            }

            // A list that is no longer whole is taken apart entirely: every remaining part
            // respawns, the body is removed, and the reply is "ct_taken_apart".
            if (!ContraptionMath.Whole(parts.Count))
            {
                foreach (ContraptionMath.Spec spec in parts) Respawn(spec, bodyPos, bodyRot, creator);
                Remove(body);
                return "ct_taken_apart";
            }

            Write(body, parts, bodyOwner);
            // A null return becomes "ct_unglued" in Heard. "ct_hold_spilled" tells the player
            // goods were dropped.
            return carried > 0 ? "ct_hold_spilled" : null;
        }

        /// <summary>
        /// Takes a beaten build apart: drops what it carried, puts each remaining part back on its own and removes the body.
        /// </summary>
        internal static void Scatter(Contraption body, List<ContraptionMath.Spec> left)
        {
            // Does nothing for a missing or invalid body. Carried goods are spilled first, then
            // each listed part respawns at the body's current pose, then the body is destroyed.
            if (body == null || body.View == null || !body.View.IsValid()) return;
            long creator = body.Creator;
            ConstructHead.Spill(body.View.GetZDO(), body.transform.position);
            foreach (ContraptionMath.Spec spec in left) Respawn(spec, body.transform.position, body.transform.rotation, creator);
            ZNetScene.instance.Destroy(body.gameObject);
        }

        // ----- seen from the hand ------------------------------------------------------------------------------------

        /// <summary>
        /// What a carried piece would be glued to if set down at <paramref name="to"/>: a build it touches first, or
        /// else the first movable, free piece it touches. None when it touches nothing that can take it.
        /// </summary>
        internal static ZDOID Anchor(Piece carried, Vector3 from, Quaternion fromTurn, Vector3 to, Quaternion toTurn)
        {
            // The carried piece's enabled, non-trigger colliders are merged into one world-space
            // box at its current pose. A piece with no such colliders can glue to nothing.
            if (!On || carried == null) return ZDOID.None;
            Bounds bounds = default(Bounds);
            bool any = false;
            foreach (Collider solid in carried.GetComponentsInChildren<Collider>())
            {
                if (solid == null || !solid.enabled || solid.isTrigger) continue;
                if (!any) { bounds = solid.bounds; any = true; }
                else bounds.Encapsulate(solid.bounds);
            }
            if (!any) return ZDOID.None;

            // The box centre is moved into the frame of the current pose and then re-placed at the
            // drop pose. The box is grown 0.15 on each side so pieces that only touch still count.
            Vector3 local = Quaternion.Inverse(fromTurn) * (bounds.center - from);
            Collider[] hits = Physics.OverlapBox(to + toTurn * local, bounds.extents + new Vector3(0.15f, 0.15f, 0.15f), toTurn,
                LayerMask.GetMask("piece", "piece_nonsolid", "vehicle"));
            ZDOID found = ZDOID.None;
            foreach (Collider hit in hits)
            {
                if (hit == null) continue;
                Contraption body = hit.GetComponentInParent<Contraption>();
                // A body hit returns at once, so a build wins over any loose piece, whatever the
                // order of the hits.
                if (body != null && body.View != null && body.View.IsValid()) return body.View.GetZDO().m_uid;
                Piece piece = hit.GetComponentInParent<Piece>();
                ZNetView view = piece != null && piece != carried ? piece.GetComponent<ZNetView>() : null;
                // Only the first qualifying piece is kept. The loop still runs on so that a body
                // found later can take precedence.
                if (view == null || !view.IsValid() || found != ZDOID.None) continue;
                if (Glue.Movable(ZNetScene.instance.GetPrefab(view.GetZDO().GetPrefab())) && !Glue.Busy(view.GetZDO()))
                    found = view.GetZDO().m_uid;
            }
            return found;
        }

        internal static void AskGlue(int request, ZDOID id, Vector3 from, Quaternion fromTurn, Vector3 to, Quaternion toTurn, ZDOID anchor)
        {
            // The field order here must match what Heard reads for op 0: op, request, id, from,
            // fromTurn, to, toTurn, anchor. Sent without a target, the call goes to the server.
            ZPackage pkg = new ZPackage();
            pkg.Write(0); pkg.Write(request); pkg.Write(id);
            pkg.Write(from); pkg.Write(fromTurn); pkg.Write(to); pkg.Write(toTurn);
            pkg.Write(anchor);
            ZRoutedRpc.instance.InvokeRoutedRPC("MP_CtGlue", pkg);
        }

        internal static void AskUnglue(ZDOID body, int index)
        {
            ZPackage pkg = new ZPackage();
            // Op 1 with a placeholder request of 0, followed by the body id and the part index.
            pkg.Write(1); pkg.Write(0); pkg.Write(body); pkg.Write(index);
            ZRoutedRpc.instance.InvokeRoutedRPC("MP_CtGlue", pkg);
        }

        /// <summary>The part under the camera's aim, within the player's placing reach, or null.</summary>
        internal static ContraptionPart AimedPart(Player player)
        {
            // Casts 50 m from the camera along its forward direction against Mask's layers. A hit
            // farther than the player's placing distance from the eye point counts as no aim. If
            // the hit has no ContraptionPart above it, Autobuild.PartAt is tried.
            if (player == null || GameCamera.instance == null) return null;
            Transform eye = GameCamera.instance.transform;
            if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, 50f, Mask())) return null;
            if (Vector3.Distance(hit.point, player.GetEyePoint()) > player.m_maxPlaceDistance) return null;
            ContraptionPart part = hit.collider.GetComponentInParent<ContraptionPart>();
            if (part == null) part = Autobuild.PartAt(hit.collider, hit.point);
            return part;
        }

        /// <summary>Asks the host to take the aimed-at part off its build. False when nothing can be asked.</summary>
        internal static bool TryUnglue(Player player)
        {
            // True only means a request was sent. The outcome comes back later as an op-99
            // message.
            if (!On) return false;
            ContraptionPart part = AimedPart(player);
            Contraption body = part != null ? part.GetComponentInParent<Contraption>() : null;
            if (body == null || body.View == null || !body.View.IsValid()) return false;
            AskUnglue(body.View.GetZDO().m_uid, part.Index);
            return true;
        }

        // ----- making one from its base, and asking for changes ---------------------------------------------------------

        internal static string LastSaid = "";

        /// <summary>
        /// Console entry "contraption", whose help text comes from localisation. Run hands the
        /// words to Contraptions.Run.
        /// </summary>
        private sealed class Command : ConsoleCommand
        {
            public override string Name { get { return "contraption"; } }
            public override string Help { get { return Loc.T("ct_help"); } }
            public override void Run(string[] args) { Contraptions.Run(args); }
        }

        /// <summary>Where a saved build of this name is kept.</summary>
        internal static string FileOf(string name) { return System.IO.Path.Combine(Blueprints.Folder, name + ".contraption.json"); }

        /// <summary>
        /// Refuses a null body or one whose part count is not whole. Otherwise it creates the
        /// folder if needed and writes the file, replacing any file with the same name.
        /// </summary>
        internal static bool Save(string name, Contraption body, string creator)
        {
            if (body == null || !ContraptionMath.Whole(body.Count)) return false;
            System.IO.Directory.CreateDirectory(Blueprints.Folder);
            System.IO.File.WriteAllText(FileOf(name), ContraptionMath.Json(name, creator, body.Parts));
            return true;
        }

        /// <summary>
        /// The parts of a saved build: the local file first, otherwise what the player's profile holds under that name.
        /// Null when the file is not a contraption.
        /// </summary>
        internal static List<ContraptionMath.Spec> Load(string name)
        {
            // With no local file, the result is whatever Autobuild.FromProfile returns for the
            // local player, so a name that is neither on disk nor in the profile is handled by
            // that call.
            string path = FileOf(name);
            if (!System.IO.File.Exists(path))
            {
                List<ContraptionMath.Spec> set = Autobuild.FromProfile(Player.m_localPlayer, name);
                return set;
            }
            string json = System.IO.File.ReadAllText(path);
            // A file that is not recognised as a contraption yields null, which SpawnFor reports
            // as not found.
            if (!ContraptionMath.IsContraption(json)) return null;
            Blueprints.Sheet sheet = Blueprints.FromJson(json, name);
            List<ContraptionMath.Spec> parts = new List<ContraptionMath.Spec>();
            // Each sheet part's stored position and rotation are taken as the relative pose, and
            // the kind is recomputed from the prefab name.
            foreach (Blueprints.Part p in sheet.Parts)
                parts.Add(new ContraptionMath.Spec { Prefab = p.Prefab, Kind = ContraptionMath.KindOf(p.Prefab),
                    X = p.Position.x, Y = p.Position.y, Z = p.Position.z,
                    QX = p.Rotation.x, QY = p.Rotation.y, QZ = p.Rotation.z, QW = p.Rotation.w });
            return parts;
        }

        /// <summary>The names saved here, without their extension.</summary>
        internal static List<string> SavedNames()
        {
            // The folder is created first so listing works the first time. A file
            // "cart.contraption.json" is listed as "cart".
            System.IO.Directory.CreateDirectory(Blueprints.Folder);
            List<string> names = new List<string>();
            foreach (string path in System.IO.Directory.GetFiles(Blueprints.Folder, "*.contraption.json"))
                names.Add(System.IO.Path.GetFileName(path).Replace(".contraption.json", ""));
            return names;
        }

        /// <summary>What making these parts takes, summed over every part's piece requirements, keyed ordinally.</summary>
        internal static Dictionary<string, int> Cost(List<ContraptionMath.Spec> parts)
        {
            // For example, two parts each needing 4 FineWood add up to 8 under that item's shared
            // name. Parts whose prefab or Piece cannot be found add nothing, and requirements with
            // no item or a non-positive amount are skipped.
            Dictionary<string, int> need = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (ContraptionMath.Spec p in parts)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(p.Prefab) : null;
                Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                if (piece == null) continue;
                foreach (Piece.Requirement r in piece.m_resources)
                {
                    if (r == null || r.m_resItem == null || r.m_amount <= 0) continue;
                    string item = r.m_resItem.m_itemData.m_shared.m_name;
                    need.TryGetValue(item, out int had);
                    need[item] = had + r.m_amount;
                }
            }
            return need;
        }

        /// <summary>The first item the player is short of for <paramref name="cost"/>, null when she can pay it. No-cost
        /// mode and admins are never asked.</summary>
        internal static string Missing(Player player, Dictionary<string, int> cost)
        {
            // Returns the first short item in the dictionary's enumeration order. Cheat mode and
            // local admins always pass.
            if (player == null || player.NoCostCheat() || AdminPanel.LocalAdmin()) return null;
            foreach (KeyValuePair<string, int> want in cost)
                if (player.GetInventory().CountItems(want.Key) < want.Value) return want.Key;
            return null;
        }

        /// <summary>
        /// Makes a saved build a few metres in front of the player, after checking its size and taking what it costs.
        /// </summary>
        internal static Contraption SpawnFor(Player player, string name, out string why)
        {
            // Loads and checks the build, checks the size limit and the player's items, and only
            // then takes the cost, skipped for cheat mode and admins. The first failure is
            // returned in why with a null result.
            why = null;
            List<ContraptionMath.Spec> parts = Load(name);
            if (parts == null || !ContraptionMath.Whole(parts.Count))
            { why = Loc.T("ct_not_found", name); return null; }
            if (!AutobuildMath.Allowed(parts.Count, Autobuild.PartLimit))
            { why = Loc.T("ab_too_big", parts.Count, Autobuild.PartLimit); return null; }
            Dictionary<string, int> cost = Cost(parts);
            string short_ = Missing(player, cost);
            if (short_ != null)
            { why = Loc.T("ct_need", Localization.instance.Localize(short_), cost[short_]); return null; }
            if (!player.NoCostCheat() && !AdminPanel.LocalAdmin())
                foreach (KeyValuePair<string, int> want in cost) player.GetInventory().RemoveItem(want.Key, want.Value);

            // The facing is flattened to the ground plane. The spot is 4 m ahead and 1.2 m above
            // the ground height there, or the player's height when ZoneSystem is absent.
            Vector3 ahead = player.transform.forward; ahead.y = 0f; ahead.Normalize();
            Vector3 at = player.transform.position + ahead * 4f;
            at.y = (ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(at) : at.y) + 1.2f;
            return Spawn(parts, at, Quaternion.LookRotation(ahead), player.GetPlayerID());
        }

        /// <summary>
        /// Puts a build's body down with these parts, at the point and facing given, with its creator recorded on it.
        /// </summary>
        internal static Contraption Spawn(List<ContraptionMath.Spec> parts, Vector3 at, Quaternion turn, long creator)
        {
            // Returns null when the body prefab, the list or a whole part count is missing.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(BodyHash) : null;
            if (prefab == null || parts == null || !ContraptionMath.Whole(parts.Count)) return null;
            GameObject made = UnityEngine.Object.Instantiate(prefab, at, turn);
            Contraption body = made.GetComponent<Contraption>();
            ZDO zdo = made.GetComponent<ZNetView>().GetZDO();
            // Creator, parts and revision 1 are all set on the ZDO before Rebuild, so the body
            // builds from this list right away.
            zdo.Set(BodyCreator, creator);
            zdo.Set(ZdoData, ContraptionMath.Encode(parts));
            zdo.Set(RevData, 1);
            body.Rebuild();
            return body;
        }

        /// <summary>
        /// Remembers the text in LastSaid and shows it centred to the local player, if there is
        /// one.
        /// </summary>
        private static void Say(string text)
        {
            LastSaid = text;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// Subcommands are save, menu (only when Autobuild is on), spawn and list. Anything else,
        /// including no words at all, shows the help. A missing second word leaves name null, which
        /// save and spawn answer with help.
        /// </summary>
        internal static void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            if (!On) { Say(Loc.T("ct_off")); return; }
            // The words after the command name: the subcommand is args[0] and the name is args[1].
            string what = args != null && args.Length > 0 ? args[0].ToLowerInvariant() : "";
            string name = args != null && args.Length > 1 ? ContraptionMath.CleanName(args[1]) : null;
            if (what == "save")
            {
                if (name == null) { Say(Loc.T("ct_help")); return; }
                ContraptionPart aim = AimedPart(player);
                // The aimed part's body is used first. Without an aimed part, Contraption.For
                // picks a body for the player.
                Contraption body = aim != null ? aim.GetComponentInParent<Contraption>() : Contraption.For(player);
                if (body == null) { Say(Loc.T("ct_none_near")); return; }
                Save(name, body, player.GetPlayerName());
                ZeldaTutorial.Mark(32);
                if (Autobuild.On) Autobuild.Keep(player, name, body.Parts, true);
                Say(Loc.T("ct_saved", name, body.Count));
                return;
            }
            if (what == "menu" && Autobuild.On) { AutobuildPanel.Open(); return; }
            if (what == "spawn")
            {
                if (name == null) { Say(Loc.T("ct_help")); return; }
                Contraption made = SpawnFor(player, name, out string why);
                Say(made != null ? Loc.T("ct_spawned", name, made.Count) : why);
                return;
            }
            if (what == "list")
            {
                List<string> names = SavedNames();
                // With Autobuild on, the names it holds for the player replace the files found on
                // disk.
                if (Autobuild.On) names = Autobuild.Names(player);
                Say(names.Count == 0 ? Loc.T("ct_no_saved") : string.Join(", ", names.ToArray()));
                return;
            }
            Say(Loc.T("ct_help"));
        }
    }
}
