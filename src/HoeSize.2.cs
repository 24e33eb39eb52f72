using System;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    ///     The hoe's and cultivator's radius, changed with the wheel while the key is held, a whole tile at a time on a
    ///     square and a quarter at a time on a circle. The wider strokes are sent with their radii to the terrain's owner.
    /// </summary>
    internal static class HoeSize
    {
        /// <summary>The smallest radius a circle may shrink to.</summary>
        private const float SmallestRadius = 0.5f;

        /// <summary>The smallest half width a square may shrink to.</summary>
        private const float SmallestHalf = 1f;

        /// <summary>The chosen factor of each tool: 0 the hoe, 1 the cultivator; below zero while not yet chosen.</summary>
        private static readonly float[] Factors = { -1f, -1f };

        /// <summary>The op whose settings were scaled for the stroke, so only that one is sent with its radii.</summary>
        private static TerrainOp _scaled;

        /// <summary>
        /// The ghost is read to tell whether a projector belongs to the piece being placed.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            SafeAccess.FieldRef<Player, GameObject>("m_placementGhost");

        internal static PlayerOption<bool> Enabled;

        internal static ConfigEntry<KeyboardShortcut> Key;

        private const string AsideKey = "3 - Building/Hoe radius multiplier";

        private static readonly AccessTools.FieldRef<TerrainComp, ZNetView> View =
            SafeAccess.FieldRef<TerrainComp, ZNetView>("m_nview");

        /// <summary>
        /// The owner's own apply step, called with a copied settings object so the prefab's shared
        /// settings are never widened.
        /// </summary>
        private static readonly Action<TerrainComp, Vector3, Vector3, TerrainOp.Settings> DoOperation =
            SafeAccess.Call<Action<TerrainComp, Vector3, Vector3, TerrainOp.Settings>>(typeof(TerrainComp),
                "DoOperation");

        /// <summary>
        /// A shallow copy of the settings, so the received radii change the copy and not the op
        /// stored in the object database.
        /// </summary>
        private static readonly Func<object, object> Copy =
            SafeAccess.Call<Func<object, object>>(typeof(object), "MemberwiseClone");

        /// <summary>Written after a stroke's settings to tell a sized stroke from a plain one.</summary>
        private const int Marker = 1297107027;

        /// <summary>Whether the feature is on here, by the player's own option and not by a standing aside.</summary>
        internal static bool On()
        {
            return Enabled != null && Enabled.Value && !StepAside.IsAside(AsideKey);
        }

        /// <summary>The threshold the wheel has to cross, so one notch of the wheel is one step.</summary>
        private const float Threshold = 0.1f;

        /// <summary>A circle's factor moves by a quarter at a time.</summary>
        private const float CircleStep = 0.25f;

        private static int _frame = -1;
        private static bool _holding;
        private static bool _reading;
        private static bool _wasHeld;
        private static float _wheel;

        /// <summary>Whether this feature is reading the wheel itself right now.</summary>
        internal static bool Reading
        {
            get { return _reading; }
        }

        /// <summary>Whether the wheel should mean a change of size this frame.</summary>
        internal static bool Holding()
        {
            int now = Time.frameCount;
            // Cached per frame so HoeHeight, the wheel patch and Tick all see one answer in a
            // frame.
            if (now == _frame) return _holding;
            _frame = now;
            _holding = Compute();
            return _holding;
        }

        /// <summary>The tool whose counted reach this changes: 0 the hoe, 1 the cultivator, -1 something else.</summary>
        private static int _tableTool = -1;

        private static bool Compute()
        {
            if (!On() || Key == null) return false;
            var shortcut = Key.Value;
            if (shortcut.MainKey == KeyCode.None) return false;

            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || !player.InPlaceMode()) return false;
            if (Ui.Busy() || Hud.IsPieceSelectionVisible() || KeyActions.Typing() || CraftSearch.Typing) return false;
            if (!Shortcuts.Held(shortcut)) return false;
            // Only the hoe's and cultivator's build lists take part; any other build tool leaves
            // the wheel alone.
            if (ToolOf(player) < 0) return false;

            // A crop is sized too, by the planting area.
            Piece piece = player.GetSelectedPiece();
            // A terrain op or a crop; any other piece from these tools leaves the wheel to the
            // game.
            return OpOf(piece) != null || Crop(piece);
        }

        /// <summary>Whether this piece plants, so the counted sizing is not applied to it.</summary>
        private static bool Crop(Piece piece)
        {
            return piece != null && piece.GetComponent<Plant>() != null && AreaSize.Allowed(AreaSize.Kind.Planting);
        }

        /// <summary>Called every frame: a wheel turn changes the reach by one step of the grid's own.</summary>
        internal static void Tick()
        {
            // Clearing the held flag makes the size show again on the next press.
            if (!Holding()) { _wheel = 0f; _wasHeld = false; return; }

            Player player = Player.m_localPlayer;
            Piece piece = player.GetSelectedPiece();
            if (Crop(piece))
            {
                // A crop grows or shrinks the planting area instead.
                _wasHeld = true;
                _reading = true;
                float crop;
                try { crop = ZInput.GetMouseScrollWheel(); }
                finally { _reading = false; }

                _wheel += crop;
                if (_wheel >= Threshold || _wheel <= -Threshold)
                {
                    AreaSize.Grow(player, AreaSize.Kind.Planting, _wheel > 0f ? 1 : -1);
                    _wheel = 0f;
                }
                return;
            }

            // Only on the first frame of a hold, so the message is not repeated every frame.
            if (!_wasHeld)
            {
                _wasHeld = true;
                Say(player, piece, 0);       // the size being changed, shown on entering rather than on the first turn
            }

            _reading = true;
            float scroll;
            try { scroll = ZInput.GetMouseScrollWheel(); }
            finally { _reading = false; }

            _wheel += scroll;
            // Any crossing resets the sum, so a fast spin still gives one step per frame.
            if (_wheel >= Threshold)
            {
                _wheel = 0f;
                Say(player, piece, Step(player, piece, 1));
            }
            else if (_wheel <= -Threshold)
            {
                _wheel = 0f;
                Say(player, piece, Step(player, piece, -1));
            }
        }

        /// <summary>0 the hoe, 1 the cultivator, from the build list it belongs to; -1 whatever else the key is ever held with.</summary>
        private static int ToolOf(Player player)
        {
            PieceTable table = (player == null ? null : GameAccess.RightItem(player)?.m_shared?.m_buildPieces);
            if (table == null) return -1;

            // The table's name is matched only when the table changes; the answer is kept for
            // later frames.
            if (table != _table)
            {
                _table = table;
                string name = table.name ?? "";
                _tableTool = name.IndexOf("Cultivator", StringComparison.OrdinalIgnoreCase) >= 0 ? 1
                    : name.IndexOf("Hoe", StringComparison.OrdinalIgnoreCase) >= 0 ? 0 : -1;
            }

            return _tableTool;
        }

        /// <summary>The piece's terrain operation, if it is one whose settings can be changed.</summary>
        private static TerrainOp OpOf(Piece piece)
        {
            TerrainOp op = piece == null ? null : piece.GetComponent<TerrainOp>();
            return op == null || op.m_settings == null ? null : op;
        }

        /// <summary>The most the factor can grow to, at the multiplier's most.</summary>
        private static float Cap()
        {
            // Kept between 1 and 10, so the factor never caps below the prefab's own size.
            return Plugin.HoeRadiusMultiplier == null ? 1f
                : Mathf.Clamp(Plugin.HoeRadiusMultiplier.Value, 1f, 10f);
        }

        /// <summary>The radius the prefab has, with the tool's standing power taken back out, which the request puts back.</summary>
        private static float GameRadius(TerrainOp.Settings settings)
        {
            // Divided out so the factor is counted against the prefab's size; the 0.01 floor keeps
            // a zero power from dividing by zero.
            return settings.GetRadius() / Mathf.Max(0.01f, TerrainTools.Applied(settings));
        }

        /// <summary>The smallest the factor can go: one tile's half width on a square, half a unit on a circle, and never above 1.</summary>
        private static float Smallest(TerrainOp.Settings settings, float gameRadius)
        {
            // Capped at 1 so a prefab already below the minimum can still sit at its own size.
            return Mathf.Min(1f, (settings.m_square ? SmallestHalf : SmallestRadius) / gameRadius);
        }

        /// <summary>The tool's chosen factor, kept within its limits.</summary>
        private static float Factor(int tool, TerrainOp.Settings settings, float gameRadius)
        {
            // Below zero means not yet chosen, which starts at the prefab's size, factor 1.
            return Mathf.Clamp(Factors[tool] > 0f ? Factors[tool] : 1f, Smallest(settings, gameRadius), Cap());
        }

        /// <summary>The ratio the counted reach works out for here, for whatever else asks how wide the tool is.</summary>
        internal static float Ratio(Piece piece)
        {
            return Ratio(Player.m_localPlayer, piece);
        }

        private static float Ratio(Player player, Piece piece)
        {
            if (!On() || player == null) return 1f;

            TerrainOp op = OpOf(piece);
            int tool = ToolOf(player);
            if (op == null || tool < 0) return 1f;

            float gameRadius = GameRadius(op.m_settings);
            if (gameRadius <= 0.01f) return 1f;

            // The tool's power is divided back out because the request multiplies it in again.
            return Factor(tool, op.m_settings, gameRadius) / Mathf.Max(0.01f, TerrainTools.Applied(op.m_settings));
        }

        /// <summary>Grows or shrinks the factor one step; where it is already at its limit of that way, reports which.</summary>
        private static int Step(Player player, Piece piece, int direction)
        {
            TerrainOp op = OpOf(piece);
            int tool = ToolOf(player);
            if (op == null || tool < 0) return 0;

            TerrainOp.Settings settings = op.m_settings;
            float gameRadius = GameRadius(settings);
            if (gameRadius <= 0.01f) return 0;

            float before = Factor(tool, settings, gameRadius);

            // A square grows and shrinks one whole tile, and a circle's factor moves by a quarter.
            float size = settings.m_square
                ? (Mathf.Max(1, Mathf.CeilToInt(gameRadius * before - 0.001f)) + direction - 0.01f) / gameRadius
                : Mathf.Round((before + CircleStep * direction) * 4f) / 4f;
            float smallest = Smallest(settings, gameRadius);
            float most = Cap();
            float clamped = Mathf.Clamp(size, smallest, most);
            Factors[tool] = clamped;

            // 2 or -2 means the step met the cap or the minimum, which Say reports.
            if (Mathf.Abs(clamped - before) >= 0.001f) return direction;
            return direction > 0 ? 2 : -2;
        }

        /// <summary>Tells what the size now is, and at which limit a step did not go.</summary>
        private static void Say(Player player, Piece piece, int result)
        {
            TerrainOp op = OpOf(piece);
            int tool = ToolOf(player);
            if (op == null || tool < 0) return;

            TerrainOp.Settings settings = op.m_settings;
            float gameRadius = GameRadius(settings);
            if (gameRadius <= 0.01f) return;

            float radius = gameRadius * Factor(tool, settings, gameRadius);
            string name = Localization.instance != null ? Localization.instance.Localize(piece.m_name) : piece.name;
            string text = settings.m_square
                ? Loc.T("feata_hoesize_square", name, (Mathf.Max(1, Mathf.CeilToInt(radius - 0.001f)) * 2)
                    .ToString(CultureInfo.InvariantCulture))
                : Loc.T("feata_hoesize_circle", name, radius.ToString("0.##", CultureInfo.InvariantCulture));

            if (result == 2) text += " " + Loc.T("feata_hoesize_most", Cap().ToString("0.##", CultureInfo.InvariantCulture));
            else if (result == -2) text += " " + Loc.T("feata_hoesize_least");

            player.Message(MessageHud.MessageType.TopLeft, text, 0, null);
        }

        /// <summary>Stops the wheel having a second meaning while the counted sizing is being asked for.</summary>
        internal static void EatWheel(ref float result)
        {
            if (!_reading && result != 0f && Holding()) result = 0f;
        }

        /// <summary>
        ///     Widens the operation about to be applied to the reach chosen for the selected piece, and remembers it so
        ///     that its stroke is sent with those radii.
        /// </summary>
        internal static void Scale(TerrainOp op)
        {
            // Cleared first, so a stroke not scaled here is never sent with radii.
            _scaled = null;
            if (TerrainOp.m_forceDisableTerrainOps || op == null || op.m_settings == null || StepAside.IsAside(AsideKey)) return;

            Player player = Player.m_localPlayer;
            if (player == null || !player.InPlaceMode()) return;

            Piece piece = player.GetSelectedPiece();
            TerrainOp point = OpOf(piece);
            // The same settings object as the selected piece's means this op is the prefab itself,
            // not a placed copy, so it is not changed.
            if (point == null || point.m_settings == op.m_settings
                || Utils.GetPrefabName(op.gameObject.name) != piece.name) return;
            if (ToolOf(player) < 0) return;

            _scaled = op;
            float ratio = Ratio(player, piece);
            // Still remembered at ratio 1, so the stroke is sent marked even at its plain size.
            if (Mathf.Abs(ratio - 1f) < 0.001f) return;

            TerrainOp.Settings spear = point.m_settings;
            TerrainOp.Settings scaled = op.m_settings;
            scaled.m_levelRadius = spear.m_levelRadius * ratio;
            scaled.m_raiseRadius = spear.m_raiseRadius * ratio;
            scaled.m_smoothRadius = spear.m_smoothRadius * ratio;
            scaled.m_paintRadius = spear.m_paintRadius * ratio;
        }

        /// <summary>
        ///     Sends the scaled stroke with its radii written after a marker, and returns false when it sent one, so the
        ///     game does not send its own.
        /// </summary>
        internal static bool Send(TerrainComp comp, TerrainOp op)
        {
            if (op == null || op != _scaled || View == null || op.m_settings == null
                || Utils.GetPrefabName(op.gameObject.name) == "MP_ResetGround") return true;

            ZNetView view = View(comp);
            if (view == null || !view.IsValid()) return true;

            TerrainOp.Settings settings = op.m_settings;
            var comment = new ZPackage();
            comment.Write(op.transform.position);
            comment.Write(settings.m_rotation);
            if (settings.m_rotation) comment.Write(op.transform.forward);
            // Written in the same order the game's reader expects, so an owner without this
            // feature still reads the stroke and ignores what follows.
            settings.Serialize(comment, op.gameObject);
            comment.Write(Marker);
            comment.Write(settings.m_levelRadius);
            comment.Write(settings.m_raiseRadius);
            comment.Write(settings.m_smoothRadius);
            comment.Write(settings.m_paintRadius);
            view.InvokeRPC("RPC_ApplyOperation", comment);
            return false;
        }

        /// <summary>Reads the strokes Send wrote, and lays the effect out at their reaches; anything else goes to the game.</summary>
        internal static bool Receive(TerrainComp comp, ZPackage pkg)
        {
            if (pkg == null || View == null || DoOperation == null || Copy == null || ObjectDB.instance == null) return true;
            ZNetView view = View(comp);
            if (view == null || !view.IsValid() || !view.IsOwner()) return true;

            // Every path that gives the package to the game first rewinds to here, so the game
            // reads it from the start.
            int start = pkg.GetPos();
            try
            {
                Vector3 point = pkg.ReadVector3();
                Vector3 forward = Vector3.zero;
                if (pkg.ReadBool()) forward = pkg.ReadVector3();

                int index = pkg.ReadInt();
                // Less than the marker and four floats (20 bytes) left, or no marker, means a
                // plain stroke.
                if (pkg.Size() - pkg.GetPos() < 20 || pkg.ReadInt() != Marker) { pkg.SetPos(start); return true; }

                float level = pkg.ReadSingle();
                float raise = pkg.ReadSingle();
                float smooth = pkg.ReadSingle();
                float paint = pkg.ReadSingle();

                if (!ObjectDB.instance.TryGetTerrainOp(index, out TerrainOp op) || op == null || op.m_settings == null
                    || !(Copy(op.m_settings) is TerrainOp.Settings settings))
                {
                    pkg.SetPos(start);
                    return true;
                }

                // The largest reach the owner accepts, in the prefab's own units at this owner's
                // cap; the sender's numbers are not taken as they are.
                float most = Cap() / Mathf.Max(0.01f, TerrainTools.Applied(op.m_settings));
                settings.m_levelRadius = Fit(level, op.m_settings.m_levelRadius, most);
                settings.m_raiseRadius = Fit(raise, op.m_settings.m_raiseRadius, most);
                settings.m_smoothRadius = Fit(smooth, op.m_settings.m_smoothRadius, most);
                settings.m_paintRadius = Fit(paint, op.m_settings.m_paintRadius, most);

                DoOperation(comp, point, forward, settings);
                return false;
            }
            catch (Exception e)
            {
                Plugin.Detail("A sized hoe stroke could not be read, so the game's own size is used: " + e.Message);
                pkg.SetPos(start);
                return true;
            }
        }

        /// <summary>A reach the request carries, kept between a small minimum and the prefab's own at the cap.</summary>
        private static float Fit(float wanted, float prefab, float most)
        {
            if (float.IsNaN(wanted) || float.IsInfinity(wanted) || prefab <= 0f) return prefab;
            // The 1.001 lets a stroke sent at exactly the cap through despite float rounding;
            // non-finite values fall back to the prefab's radius.
            return Mathf.Clamp(wanted, Mathf.Min(Threshold, prefab), Mathf.Max(prefab, prefab * most * 1.001f));
        }

        private static PieceTable _table;

        /// <summary>
        /// The prefab's own marker radius, looked up only when the selected piece changes.
        /// </summary>
        private static Piece _markerPiece;
        private static float _markerRadius;

        /// <summary>Grows the placement ghost's marker in step with the reach the operations now have.</summary>
        internal static void SizeTheMarker(CircleProjector projector)
        {
            if (projector == null || Ghost == null) return;

            Player player = Player.m_localPlayer;
            GameObject ghost = player != null ? Ghost(player) : null;
            if (ghost == null || projector.transform.root != ghost.transform) return;

            Piece piece = player.GetSelectedPiece();
            if (piece == null) return;

            if (piece != _markerPiece)
            {
                _markerPiece = piece;
                CircleProjector child = piece.GetComponentInChildren<CircleProjector>(true);
                _markerRadius = child != null ? child.m_radius : 0f;
            }

            if (_markerRadius <= 0f) return;

            TerrainOp op = OpOf(piece);
            // Scaled by the ratio and the power together, so the marker matches the radius the
            // stroke is sent with.
            projector.m_radius = _markerRadius * Ratio(player, piece)
                * (op != null ? TerrainTools.Applied(op.m_settings) : 1f);
        }
    }
}
