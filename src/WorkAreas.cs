/*
 * Keeps the data and the prefabs for work-area markers: two hammer-built pieces, a post with a
 * hanging banner and a tinted stone with a small public stash beside it, each with a WorkMarker
 * and a hidden copy of the workbench ring. Register builds both prefabs, each in its own try so
 * one can fail alone; Ring, Tint, Flag and Stash change the cloned prefab before it goes to
 * Jotunn's PieceManager. A marker's settings live in its ZDO as one string written by Pack and
 * read by Unpack. A character points back at a marker by storing its position under MemberKey,
 * which Find, HoverLine and MembersAt resolve within Snap. Begin, Clip and End share static clip
 * state: Begin sets a circle, Clip filters container lists while it is on, and clipping stays on
 * until End.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // Work areas: a marker in the world with a kind, a radius and a name.
    //
    //   * a marker is either a post with a banner or a carved stone with a
    //     small stash, both showing the workbench's ring on the ground.
    //   * the marker's data is packed into its ZDO as "kind|radius|dayonly|name".
    //   * followers and tames can be sent to a marker, and a ZDO remembers the
    //     marker position it belongs to.
    //   * while clipping is on, containers outside the given circle are left
    //     out of the lists handed back to the placement code.
    internal static class WorkAreas
    {
        /// <summary>
        /// Hash of the same text as PrefabName, compared against ZDO prefab hashes in IsMarker, so
        /// the two strings have to stay equal.
        /// </summary>
        internal static readonly int PrefabHash = global::StringExtensionMethods.GetStableHashCode("MP_WorkMarker");
        internal const string PrefabName = "MP_WorkMarker";

        /// <summary>
        /// Stored as one string; Clean strips '|' from names, so a name never adds a fifth field.
        /// </summary>
        internal const string DataKey = "MP_Area";     // "kind|radius|dayonly|name"
        /// <summary>
        /// MemberOf reads this key, and Vector3.zero stands for belonging to no area.
        /// </summary>
        internal const string MemberKey = "MP_AreaAt"; // the Vector3 a piece or a follower belongs to
        internal const string StanceKey = "MP_Stance";

        internal const float StartRadius = 12f;
        /// <summary>
        /// Pack and Unpack clamp every radius into this range, so a stored 100 reads back as 40 and
        /// a stored 1 as 4.
        /// </summary>
        internal const float SmallestRadius = 4f;
        internal const float LargestRadius = 40f;

        // How close a remembered position has to be to a marker to count as it.
        internal const float Snap = 0.6f;

        /// <summary>
        /// The longest name Clean keeps, counted after trimming.
        /// </summary>
        internal const int NameLength = 24;

        private const string BasePost = "wood_pole2";
        private const string BaseFlag = "piece_banner01";
        private const string BaseRing = "piece_workbench"; // whose m_areaMarker is the circle

        /// <summary>
        /// Hash of StonePrefabName, the second prefab IsMarker accepts.
        /// </summary>
        internal static readonly int StoneHash = global::StringExtensionMethods.GetStableHashCode("MP_WorkStone");
        internal const string StonePrefabName = "MP_WorkStone";
        internal const string StashName = "MP_StoneStash";
        private const string BaseStone = "stone_pile";
        private const string BaseChest = "piece_chest_wood";

        // Multiplied onto the stone's own colours, so the work stone reads
        // warmer and darker than an ordinary pile.
        private static readonly Color StoneTint = new Color(0.82f, 0.74f, 0.68f, 1f);

        /// <summary>
        /// Find and Mine read this list and skip null or non-standing entries.
        /// </summary>
        internal static readonly List<WorkMarker> All = new List<WorkMarker>();
        /// <summary>
        /// On stays false while this is unset and while its value is false.
        /// </summary>
        internal static Synced<bool> Allowed;

        internal static bool IsMarker(int prefab) { return prefab == PrefabHash || prefab == StoneHash; }

        /// <summary>
        /// True for a piece with a WorkMarker on itself or any parent, which covers both markers
        /// since each prefab gets one on its root.
        /// </summary>
        internal static bool IsMarkerPiece(Piece piece)
        {
            return piece != null && piece.GetComponentInParent<WorkMarker>() != null;
        }

        /// <summary>
        /// Matches the stone's stash: Stash sets m_rootObjectOverride and places the container
        /// under the stone's root, which carries a WorkMarker; wagon containers and ordinary chests
        /// fail these checks.
        /// </summary>
        internal static bool IsStash(Container container)
        {
            return container != null && container.m_wagon == null && container.m_rootObjectOverride != null
                && container.GetComponentInParent<WorkMarker>() != null;
        }
        internal static bool On => Allowed != null && Allowed.Value;

        // === Limiting placement checks to one area ============================

        private static bool _clipping;
        /// <summary>
        /// Centre and radius tested by Allows and Clip; they only matter while _clipping is true.
        /// </summary>
        private static Vector3 _clipAt;
        private static float _clipRadius;

        internal static bool Clipping => _clipping;

        /// <summary>
        /// Clipping stays on until End; a second Begin replaces the circle rather than nesting
        /// inside it.
        /// </summary>
        internal static void Begin(Vector3 at, float radius) { _clipping = true; _clipAt = at; _clipRadius = radius; }
        internal static void End() { _clipping = false; }

        internal static bool Allows(Vector3 position)
        {
            // Height is ignored and the edge counts as inside: with the circle at (0,0,0) and
            // radius 12, a point at (6, 50, 8) is 10 away and allowed, while one at (9, 0, 12) is
            // 15 away and refused.
            return !_clipping || Utils.DistanceXZ(position, _clipAt) <= _clipRadius;
        }

        // Reused lists, taken in turn, so no list is allocated per call.
        private static readonly List<Container>[] Clipped = new[]
        {
            new List<Container>(), new List<Container>(),
            new List<Container>(), new List<Container>(),
        };
        /// <summary>
        /// Index of the list handed out last; it starts at 0, so the first Clip uses list 1.
        /// </summary>
        private static int _clipTurn;

        internal static List<Container> Clip(List<Container> all)
        {
            // Without clipping the caller gets its own list back untouched, and a null list comes
            // back as null.
            if (!_clipping || all == null) return all;

            // The returned list is cleared and refilled four calls later, so a caller cannot hold
            // on to it across the next three Clip calls.
            _clipTurn = (_clipTurn + 1) % Clipped.Length;
            List<Container> reduced = Clipped[_clipTurn];
            reduced.Clear();
            foreach (Container container in all)
            {
                // Null entries are dropped here along with containers outside the circle.
                if (container != null && Utils.DistanceXZ(container.transform.position, _clipAt) <= _clipRadius)
                    reduced.Add(container);
            }
            return reduced;
        }

        // === The marker's own data ============================================

        internal static string Pack(AreaInfo info)
        {
            // Cleaning first keeps '|' out of the name, so Unpack's four-way split sees the same
            // fields.
            string name = Clean(info.Name);
            // Example: kind 2, radius 7.5, day only, name "Field" gives "2|7.5|1|Field"; a radius
            // of 55 is written "40" and 12 is written "12", since "0.#" shows at most one decimal.
            // Invariant culture keeps the decimal point a dot in every locale.
            return ((int)info.Kind).ToString(CultureInfo.InvariantCulture) + "|"
                 + Mathf.Clamp(info.Radius, SmallestRadius, LargestRadius).ToString("0.#", CultureInfo.InvariantCulture) + "|"
                 + (info.DayOnly ? "1" : "0") + "|"
                 + name;
        }

        internal static AreaInfo Unpack(ZDO zdo)
        {
            // Fields not set below keep AreaInfo's own defaults, so a null ZDO gives a default
            // info.
            AreaInfo info = new AreaInfo();
            if (zdo == null) return info;

            // Position, id and creator are filled even when no data string is stored.
            info.At = zdo.GetPosition();
            info.Id = zdo.m_uid;
            info.Creator = zdo.GetLong(ZDOVars.s_creator, 0L);

            string raw = zdo.GetString(DataKey, string.Empty);
            if (raw.Length == 0) return info;

            // At most four parts, so anything after the third '|' stays in the name.
            string[] parts = raw.Split(new[] { '|' }, 4);
            // Only 0 to 7 are taken; a missing, unparseable or out-of-range kind keeps the default
            // kind.
            if (parts.Length > 0 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int kind) && kind >= 0 && kind <= 7)
                info.Kind = (AreaKind)kind;
            // An unparseable radius keeps the default; a parsed one is clamped as in Pack.
            if (parts.Length > 1 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float radius))
                info.Radius = Mathf.Clamp(radius, SmallestRadius, LargestRadius);
            // Anything other than exactly "1", including a missing field, reads as false.
            info.DayOnly = parts.Length > 2 && parts[2] == "1";
            info.Name = parts.Length > 3 ? Clean(parts[3]) : string.Empty;
            return info;
        }

        internal static string Clean(string name)
        {
            // Null and empty input both give an empty string.
            if (string.IsNullOrEmpty(name)) return string.Empty;
            var cleaned = new StringBuilder();
            string source = name;
            for (int i = 0; i < source.Length; i++)
            {
                char c = source[i];
                // The separator of the packed form, rich-text brackets, control
                // characters and long dashes are left out.
                if (c == '|' || c == '<' || c == '>' || char.IsControl(c) || c == '–' || c == '—') continue;
                cleaned.Append(c);
            }
            // Example: "  <b>Farm|North</b> " loses the brackets and the bar and, once trimmed,
            // becomes "bFarmNorth/b".
            string trimmed = cleaned.ToString().Trim();
            if (trimmed.Length <= NameLength) return trimmed;
            // Trimmed again after cutting, so a space at the cut can leave the result shorter than
            // NameLength.
            return trimmed.Substring(0, NameLength).Trim();
        }

        /// <summary>
        /// The key is built from the lower-cased enum name, so Pasture looks up
        /// "area_kind_pasture".
        /// </summary>
        internal static string KindName(AreaKind kind) => Loc.T("area_kind_" + kind.ToString().ToLowerInvariant());

        /// <summary>
        /// Pasture is the only kind for tames; Mine and SendFollowers branch on this test.
        /// </summary>
        internal static bool ForTames(AreaKind kind) { return kind == AreaKind.Pasture; }

        /// <summary>
        /// Guards map to Role.Warrior; Pasture and any kind not listed give null.
        /// </summary>
        internal static Role? RoleFor(AreaKind kind)
        {
            switch (kind)
            {
                case AreaKind.Gatherers: return Role.Gatherer;
                case AreaKind.Builders: return Role.Builder;
                case AreaKind.Gardeners: return Role.Gardener;
                case AreaKind.Healers: return Role.Healer;
                case AreaKind.Guards: return Role.Warrior;
                default: return null;
            }
        }

        // === Finding markers ==================================================

        // The closest standing marker within Snap of the position.
        internal static WorkMarker Find(Vector3 at)
        {
            WorkMarker best = null;
            // Starting at Snap means only markers strictly closer than 0.6 count, and full 3D
            // distance is used, so height matters here, unlike in Mine.
            float bestDistance = Snap;
            foreach (WorkMarker marker in All)
            {
                if (marker == null || !marker.Standing) continue;
                float d = Vector3.Distance(marker.transform.position, at);
                // The strict less-than keeps the earlier marker in the list on a tie.
                if (d < bestDistance) { best = marker; bestDistance = d; }
            }
            return best;
        }

        // The player's markers within reach and of the asked kind (all of them
        // for an admin).
        internal static List<WorkMarker> Mine(Player player, Vector3 from, float reach, bool tames)
        {
            List<WorkMarker> found = new List<WorkMarker>();
            // A null player gives an empty list, never null.
            if (player == null) return found;

            long id = player.GetPlayerID();
            // An admin passes the creator check below and gets every marker of the asked kind
            // within reach.
            bool admin = AdminPanel.LocalAdmin();
            foreach (WorkMarker marker in All)
            {
                if (marker == null || !marker.Standing) continue;
                if (Utils.DistanceXZ(marker.transform.position, from) > reach) continue;
                AreaInfo info = marker.Info;
                // With tames true only pasture markers are kept, with false only the other kinds.
                if (ForTames(info.Kind) != tames) continue;
                if (info.Creator != id && !admin) continue;
                found.Add(marker);
            }
            // The nearest first.
            found.Sort((a, b) => Utils.DistanceXZ(a.transform.position, from).CompareTo(Utils.DistanceXZ(b.transform.position, from)));
            return found;
        }

        /// <summary>
        /// Writes "user:id", so a ZDOID with user 42 and id 7 becomes "42:7", the form ParseId
        /// reads back.
        /// </summary>
        internal static string IdText(ZDOID id) { return id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture); }
        internal static ZDOID ParseId(string text)
        {
            // Null is treated as empty, which splits into a single part and fails the test below.
            string[] parts = (text ?? string.Empty).Split(':');
            if (parts.Length == 2 && long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long user)
                && uint.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out uint id))
                return new ZDOID(user, id);
            // Any text that is not exactly two parts that parse as numbers gives ZDOID.None.
            return ZDOID.None;
        }

        // === Feedback =========================================================

        // A message in the centre of the local player's screen.
        internal static void Tell(string key, params object[] args)
        {
            // With no local player nothing is shown.
            Character local = Player.m_localPlayer as Character;
            local?.Message(MessageHud.MessageType.Center, Loc.T(key, args));
        }

        // === Sending followers ================================================
        //
        // Tames following the player are sent to a pasture one by one; for
        // every other kind a call goes to the companion barracks.
        internal static void SendFollowers(Player player, WorkMarker marker)
        {
            // A null or fallen marker sends nothing and shows no message.
            if (player == null || marker == null || !marker.Standing) return;
            AreaInfo info = marker.Info;

            if (ForTames(info.Kind))
            {
                // Counts the tames sent, for the message below.
                int taken = 0;
                string name = player.GetPlayerName();
                foreach (Character creature in Character.GetAllCharacters())
                {
                    ZDO tameZdo = TameControl.ZdoOf(creature);
                    if (tameZdo == null) continue;
                    if (!TameControl.IsTame(creature)) continue;
                    // only the ones following you, and close by
                    if (tameZdo.GetString(ZDOVars.s_follow, string.Empty) != name) continue;
                    // The tame must be within 25 units of the player horizontally.
                    if (Utils.DistanceXZ(creature.transform.position, player.transform.position) > 25f) continue;
                    // It must also belong to this player by TameControl.Yours, not only follow
                    // someone of the same name.
                    if (!TameControl.Yours(tameZdo, player)) continue;
                    TameControl.Send(creature, 20, marker.transform.position, string.Empty);
                    taken++;
                }
                // Both messages get the count and the area title as arguments; only the key
                // changes when nothing was sent.
                Tell(taken > 0 ? "area_sent_tames" : "area_none_following_tames", taken, info.Title);
                return;
            }

            // With the barracks feature off the player is told and nothing is sent.
            if (!CompanionBarracks.On)
            {
                Tell("area_companions_off");
                return;
            }

            // The marker's ZDO id sits in this ';'-joined text in the IdText form.
            string text = 20.ToString(CultureInfo.InvariantCulture) + ";"
                + IdText(marker.View.GetZDO().m_uid) + ";25;f";
            CompanionBarracks.Send(ZDOID.None, 23, text);
        }

        // === Belonging to an area =============================================

        // The marker position a ZDO belongs to, or zero.
        internal static Vector3 MemberOf(ZDO zdo)
        {
            // A null ZDO and a ZDO with nothing stored both give Vector3.zero, which callers treat
            // as no area.
            return zdo == null ? Vector3.zero : zdo.GetVec3(MemberKey, Vector3.zero);
        }

        // The hover line naming the area this one belongs to.
        internal static string HoverLine(ZDO zdo)
        {
            // Empty text while work areas are off or when nothing is stored.
            if (!On || zdo == null) return string.Empty;
            Vector3 member = MemberOf(zdo);
            if (member == Vector3.zero) return string.Empty;
            WorkMarker marker = Find(member);
            // A stored position with no standing marker within Snap, such as one not loaded
            // nearby, shows the far-marker text instead of a title.
            return Loc.T("area_hover_member", marker != null ? marker.Info.Title : Loc.T("area_far_marker"));
        }

        /// <summary>
        /// Counts living non-player characters whose stored position is within Snap of the given
        /// point; the return value counts those in the companion group, the out value all the
        /// others.
        /// </summary>
        internal static int MembersAt(Vector3 at, out int tames)
        {
            int people = 0;
            tames = 0;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || character.IsPlayer()) continue;
                ZNetView view = character.GetComponent<ZNetView>();
                // A character without a valid view counts as belonging nowhere.
                Vector3 member = MemberOf(view != null && view.IsValid() ? view.GetZDO() : null);
                if (member == Vector3.zero || Vector3.Distance(member, at) > Snap) continue;
                if (character.m_group == "CysaRaCompanion") people++; // ours
                else tames++;
            }
            return people;
        }

        // === The marker pieces ================================================

        internal static void Register()
        {
            // Each prefab is built in its own try, so a failure in one still leaves the other
            // registered.
            try { RegisterPiece(); }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not make the work area marker, so it will be unavailable. " + ex.Message); }
            try { RegisterStone(); }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not make the work stone, so it will be unavailable. " + ex.Message); }
        }

        // A clone of the stone pile, tinted, with the ring and a small stash.
        private static void RegisterStone()
        {
            GameObject pileAsset = PrefabManager.Instance.GetPrefab(BaseStone);
            // The base is checked for a Piece before cloning, so a missing asset gives its own
            // warning.
            if (pileAsset == null || pileAsset.GetComponent<Piece>() == null)
            { Plugin.Log.LogWarning("Could not find 'stone_pile', so the work stone will be unavailable."); return; }

            GameObject pile = PrefabManager.Instance.CreateClonedPrefab(StonePrefabName, BaseStone);
            if (pile == null || pile.GetComponent<Piece>() == null)
            { Plugin.Log.LogWarning("Could not clone 'stone_pile', so the work stone will be unavailable."); return; }

            // The clone's own hover and interaction components go.
            foreach (Component fixture in pile.GetComponentsInChildren<Component>(true))
            {
                // Removes the pile's own hover and interaction, so only the marker's behaviour
                // stays; the true argument lets DestroyImmediate work on the prefab.
                if (fixture is Hoverable || fixture is Interactable) UnityEngine.Object.DestroyImmediate(fixture, true);
            }

            // Lower and narrower than the original pile.
            pile.transform.localScale = new Vector3(0.55f, 0.75f, 0.55f);

            // Tint runs before Stash, which copies the pile's materials and so picks up the tinted
            // copies.
            Tint(pile);
            Ring(pile);
            // This root WorkMarker is what IsMarkerPiece and IsStash look for in parents.
            pile.AddComponent<WorkMarker>();
            // A failed stash is only logged; the stone is still registered without it.
            try { Stash(pile); }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not give the work stone its little stash, so it stands without one: " + ex.Message); }

            Piece piece = pile.GetComponent<Piece>();
            piece.m_groundPiece = false;
            piece.m_noInWater = true;
            piece.m_allowedInDungeons = false;
            piece.m_canBeRemoved = true;

            // No crafting station is needed to place it.
            piece.m_craftingStation = null;

            // It gives no comfort.
            piece.m_comfort = 0;
            piece.m_comfortGroup = Piece.ComfortGroup.None;

            Sprite icon = DrawIcon(pile);
            // A failed or skipped render keeps the icon cloned from the pile.
            if (icon != null) piece.m_icon = icon;

            WearNTear wear = pile.GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.m_materialType = WearNTear.MaterialType.Stone;
                // Max keeps a base health that is already above 1500.
                wear.m_health = Mathf.Max(wear.m_health, 1500f);
                wear.m_noRoofWear = true;
                wear.m_noSupportWear = true;
            }

            ZNetView piecesView = pile.GetComponent<ZNetView>();
            if (piecesView != null) piecesView.m_persistent = true;

            var config = new PieceConfig
            {
                Name = Loc.Token("stone_piece_name"),
                Description = Loc.Token("stone_piece_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Stone", Amount = 6, Recover = true },
                    new RequirementConfig { Item = "Resin", Amount = 1, Recover = true }
                }
            };
            var custom = new CustomPiece(pile, false, config);
            // The station is cleared on the piece CustomPiece holds as well as on the prefab.
            if (custom.Piece != null) custom.Piece.m_craftingStation = null;
            Features.TrackGated(custom, () => On);
            if (PieceManager.Instance.AddPiece(custom)) Plugin.Log.LogInfo("Registered the work stone.");
        }

        private static Sprite DrawIcon(GameObject prefab)
        {
            // Headless runs skip rendering and return no icon.
            if (GUIManager.IsHeadless()) return null;
            try
            {
                return RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
                {
                    Rotation = RenderManager.IsometricRotation, Width = 64, Height = 64
                });
            }
            catch (Exception ex)
            {
                // Failures are logged at debug level and handled like a headless run.
                Plugin.Log.LogDebug("Could not draw an icon for the work stone: " + ex.Message);
                return null;
            }
        }

        // Each coloured material is replaced by a tinted copy, one copy per source.
        private static void Tint(GameObject prefab)
        {
            // Maps each source material to its tinted copy, so a material shared by several
            // renderers is copied once.
            var done = new Dictionary<Material, Material>();
            Renderer[] renderers = prefab.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                // Particle renderers keep their own materials.
                if (renderer == null || renderer is ParticleSystemRenderer) continue;

                // sharedMaterials hands back an array, so the edited array is assigned back below.
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material source = materials[i];
                    if (source == null || !source.HasProperty("_Color")) continue;

                    if (!done.TryGetValue(source, out Material tinted))
                    {
                        tinted = new Material(source);
                        tinted.name = source.name + "_MPWorkStone";
                        // The tint multiplies channel by channel: a grey of 0.5 becomes (0.41,
                        // 0.37, 0.34), and alpha stays as it was.
                        tinted.color = source.color * StoneTint;
                        done[source] = tinted;
                    }
                    materials[i] = tinted;
                }
                renderer.sharedMaterials = materials;
            }
        }

        // A small stone beside the pile, made from the pile's first mesh, that
        // holds a public container.
        private static void Stash(GameObject prefab)
        {
            MeshFilter pebble = null;
            // Only active children are searched, and the first mesh that has a renderer is used.
            foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(false))
            {
                if (filter == null || filter.sharedMesh == null || filter.GetComponent<MeshRenderer>() == null) continue;
                pebble = filter;
                break;
            }
            // A pile without a usable mesh gets no stash and raises no error.
            if (pebble == null) return;

            GameObject stash = new GameObject(StashName);
            // Put on the named "piece" layer.
            stash.layer = LayerMask.NameToLayer("piece");
            stash.transform.SetParent(prefab.transform, false);
            stash.transform.localPosition = new Vector3(1.2f, 0f, 0.3f);
            stash.transform.localRotation = Quaternion.Euler(0f, 70f, 0f);
            // Beside the pile and turned 70 degrees; Snap (0.6) doubles here as the squash in x
            // and z, with 0.45 in height.
            stash.transform.localScale = new Vector3(Snap, 0.45f, Snap);

            // The pile's own mesh and (already tinted) materials.
            stash.AddComponent<MeshFilter>().sharedMesh = pebble.sharedMesh;
            stash.AddComponent<MeshRenderer>().sharedMaterials = pebble.GetComponent<MeshRenderer>().sharedMaterials;

            // The collider takes the mesh's local bounds, which the transform's scale then shrinks
            // along with the mesh.
            BoxCollider solid = stash.AddComponent<BoxCollider>();
            Bounds extents = pebble.sharedMesh.bounds;
            solid.center = extents.center;
            solid.size = extents.size;

            Container container = stash.AddComponent<Container>();
            container.m_name = Loc.Token("stone_stash_name");
            // Five by two gives ten slots.
            container.m_width = 5;
            container.m_height = 2;
            container.m_privacy = Container.PrivacySetting.Public;
            container.m_checkGuardStone = true;
            // Points the container at the stone's ZNetView, which is also the field IsStash tests.
            container.m_rootObjectOverride = prefab.GetComponent<ZNetView>();

            // The wooden chest's background, effects and destroyed-loot prefab.
            GameObject chestAsset = PrefabManager.Instance.GetPrefab(BaseChest);
            Container chest = chestAsset != null ? chestAsset.GetComponent<Container>() : null;
            // Without the chest prefab the container keeps its default background, effects and
            // loot prefab.
            if (chest != null)
            {
                container.m_bkg = chest.m_bkg;
                container.m_openEffects = chest.m_openEffects;
                container.m_closeEffects = chest.m_closeEffects;
                container.m_destroyedLootPrefab = chest.m_destroyedLootPrefab;
            }
        }

        private static void RegisterPiece()
        {
            // Only the base's presence is checked first; the Piece check follows on the clone.
            if (PrefabManager.Instance.GetPrefab(BasePost) == null)
            {
                Plugin.Log.LogWarning("Could not find 'wood_pole2', so the work area marker will be unavailable.");
                return;
            }

            GameObject marker = PrefabManager.Instance.CreateClonedPrefab(PrefabName, BasePost);
            if (marker == null || marker.GetComponent<Piece>() == null)
            { Plugin.Log.LogWarning("Could not clone 'wood_pole2', so the work area marker will be unavailable."); return; }

            // The post's own hover and interaction components go.
            foreach (Component fixture in marker.GetComponentsInChildren<Component>(true))
            {
                if (fixture is Hoverable || fixture is Interactable) UnityEngine.Object.DestroyImmediate(fixture, true);
            }

            marker.transform.localScale = new Vector3(0.8f, 0.8f, 0.8f);

            // The banner on top is optional: without it the marker is a plain post.
            try { Flag(marker); }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not hang the little banner on the work area marker, so it stands as a plain post: " + ex.Message); }
            Ring(marker);

            Piece piece = marker.GetComponent<Piece>();
            piece.m_groundPiece = false;
            piece.m_noInWater = true;
            piece.m_allowedInDungeons = false;
            piece.m_canBeRemoved = true;

            ZNetView piecesView = marker.GetComponent<ZNetView>();
            if (piecesView != null) piecesView.m_persistent = true;

            marker.AddComponent<WorkMarker>();

            // Unlike the stone, the post's config names a workbench as its crafting station.
            var config = new PieceConfig
            {
                Name = Loc.Token("area_piece_name"),
                Description = Loc.Token("area_piece_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Wood", Amount = 4, Recover = true },
                    new RequirementConfig { Item = "LeatherScraps", Amount = 2, Recover = true }
                }
            };
            var custom = new CustomPiece(marker, false, config);
            Features.TrackGated(custom, () => On);
            if (PieceManager.Instance.AddPiece(custom)) Plugin.Log.LogInfo("Registered the work area marker.");
        }

        // Copies the banner's LOD0 meshes onto the post, scaled to 0.85m tall,
        // and adds them to the first level of the post's LODGroup.
        private static void Flag(GameObject prefab)
        {
            GameObject asset = PrefabManager.Instance.GetPrefab(BaseFlag);
            if (asset == null) return;

            // Positions relative to the banner's root.
            Matrix4x4 toRoot = asset.transform.worldToLocalMatrix;

            // Every renderer of the banner's LOD0, with where it sits, and the
            // bounds they take up together.
            var fixtures = new List<KeyValuePair<Matrix4x4, MeshFilter>>();
            // The box starts empty and takes its first real corner through found, so the default
            // bounds at the origin never widen it.
            Bounds box = default;
            bool found = false;
            foreach (MeshFilter filter in asset.GetComponentsInChildren<MeshFilter>(false))
            {
                if (filter == null || filter.sharedMesh == null || filter.GetComponent<MeshRenderer>() == null) continue;
                // Each mesh's transform relative to the banner's root, independent of where the
                // asset itself sits.
                Matrix4x4 here = toRoot * filter.transform.localToWorldMatrix;
                LODGroup cull = asset.GetComponent<LODGroup>();
                // Meshes that belong only to lower LOD levels are skipped, so only the closest
                // detail level is copied.
                if (cull != null && !InFirstLod(cull, filter.GetComponent<MeshRenderer>())) continue;
                fixtures.Add(new KeyValuePair<Matrix4x4, MeshFilter>(here, filter));
                Bounds b = filter.sharedMesh.bounds;
                // Each bit of corner picks minus or plus along one axis, giving all eight corners
                // of the mesh bounds; their positions in root space grow the box.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = b.center + Vector3.Scale(b.extents,
                        new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                    Vector3 seen = here.MultiplyPoint3x4(point);
                    if (!found) { box = new Bounds(seen, Vector3.zero); found = true; }
                    else box.Encapsulate(seen);
                }
            }
            // A missing or nearly flat banner is not copied, which also avoids dividing by a tiny
            // height.
            if (!found || box.size.y <= 0.01f) return;

            // Scaled to 0.85m tall, its top hung at the post's top.
            float fit = 0.85f / box.size.y;
            // With a banner 2.5 units tall fit is 0.34; the anchor is the top centre of the box,
            // and subtracting anchor times fit below puts that scaled point at (0, 1.95, 0.16) on
            // the post.
            Vector3 anchor = new Vector3(box.center.x, box.max.y, box.center.z);

            Transform flag = new GameObject("MP_AreaFlag").transform;
            flag.SetParent(prefab.transform, false);
            flag.localPosition = new Vector3(0f, 1.95f, 0.16f) - anchor * fit;
            flag.localScale = Vector3.one * fit;

            var crests = new List<Renderer>();
            foreach (KeyValuePair<Matrix4x4, MeshFilter> fixture in fixtures)
            {
                var child = new GameObject(fixture.Value.gameObject.name).transform;
                child.SetParent(flag, false);

                // The matrix split into position, rotation and scale.
                Matrix4x4 here = fixture.Key;
                // Column 3 holds the translation, columns 2 and 1 the forward and up axes for the
                // rotation, and the column lengths the scale.
                child.localPosition = here.GetColumn(3);
                child.localRotation = Quaternion.LookRotation(here.GetColumn(2), here.GetColumn(1));
                child.localScale = new Vector3(here.GetColumn(0).magnitude, here.GetColumn(1).magnitude, here.GetColumn(2).magnitude);

                child.gameObject.AddComponent<MeshFilter>().sharedMesh = fixture.Value.sharedMesh;
                var renderer = child.gameObject.AddComponent<MeshRenderer>();
                // The banner asset's materials are shared, not copied.
                renderer.sharedMaterials = fixture.Value.GetComponent<MeshRenderer>().sharedMaterials;
                crests.Add(renderer);
            }

            // The banner's renderers join the first level of the post's LODGroup.
            LODGroup lod = prefab.GetComponent<LODGroup>();
            if (lod != null)
            {
                // GetLODs hands back the levels as an array, and the change only takes effect
                // through SetLODs.
                LOD[] levels = lod.GetLODs();
                if (levels.Length > 0)
                {
                    var own = new List<Renderer>(levels[0].renderers ?? new Renderer[0]);
                    own.AddRange(crests);
                    levels[0].renderers = own.ToArray();
                    lod.SetLODs(levels);
                    // Recalculated because the banner widens the group's bounds.
                    lod.RecalculateBounds();
                }
            }
        }

        /// <summary>
        /// A renderer listed in no level, or a group with no levels, counts as first, so it is
        /// still copied.
        /// </summary>
        private static bool InFirstLod(LODGroup lod, Renderer renderer)
        {
            LOD[] levels = lod.GetLODs();
            if (levels.Length == 0) return true;
            for (int i = 0; i < levels.Length; i++)
            {
                foreach (Renderer r in levels[i].renderers ?? new Renderer[0])
                {
                    // The first level that lists the renderer decides.
                    if (r == renderer) return i == 0;
                }
            }
            return true;
        }

        // A copy of the workbench's area marker, scaled up and left inactive.
        private static void Ring(GameObject prefab)
        {
            GameObject asset = PrefabManager.Instance.GetPrefab(BaseRing);
            CraftingStation station = asset != null ? asset.GetComponent<CraftingStation>() : null;
            // The workbench ring must have a CircleProjector; otherwise the marker is built
            // without a ring.
            if (station == null || station.m_areaMarker == null || station.m_areaMarker.GetComponent<CircleProjector>() == null)
            { Plugin.Log.LogWarning("Could not borrow the workbench ring, so the work area marker shows no ring on the ground."); return; }

            // Made a child of the prefab, so every placed marker carries its own copy.
            GameObject ring = UnityEngine.Object.Instantiate(station.m_areaMarker, prefab.transform, false);
            ring.name = "MP_AreaRing";
            ring.transform.localPosition = Vector3.zero;

            // 1.25 times the workbench ring's size.
            ring.transform.localScale = new Vector3(1.25f, 1.25f, 1.25f);

            // Inactive, so it is not drawn until something turns it on.
            ring.SetActive(false);
        }
    }
}
