/*
 * Gives an admin who wears the regalia items a set of keyed powers: flight, blink, heal, mend,
 * smite, freeze, ghost, summon and clear. Tick checks what is worn and reads the keys. Flight,
 * blink and ghost act on the local client at once. The other powers are packed into a ZPackage and
 * sent to the host, where OnAsk checks the admin rights and a per-peer request cap, carries out a
 * summon itself, and answers through OnGo. OnGo then lets the asker's own client apply heal, mend,
 * smite, freeze or clear. Harmony patches share the static flags to drive flight, halt frozen AI,
 * soften landings, scale running speed, cancel damage to the robed player and block the equip for
 * anyone not allowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    /// <summary>
    /// The class-level attribute lets Harmony find each patch method below by its own target
    /// attribute.
    /// </summary>
    [HarmonyPatch]
    internal static class AdminRegalia
    {
        /// <summary>
        /// The name of a bool kept on a character's ZDO. It is hashed once with GetStableHashCode
        /// so every peer reads and writes the same key, and the freeze state travels with the
        /// synced ZDO.
        /// </summary>
        internal const string FrozenKey = "MP_RegaliaFrozen";
        private static readonly int FrozenHash = FrozenKey.GetStableHashCode();

        /// <summary>
        /// Is matches items whose drop prefab name starts with this, and Command builds the prefab
        /// names by adding Helm, Chest, Legs or Cape to it.
        /// </summary>
        internal const string Prefix = "MP_Legend_AdminRegalia";

        /// <summary>
        /// A power's index is its id in KeyOf, Press, Rests and Ready. The strings are also the
        /// action names sent in the package, OnAsk drops any action not found here, and NameOf uses
        /// them as the localization key suffix.
        /// </summary>
        private static readonly string[] Powers = { "fly", "blink", "heal", "mend", "smite", "freeze", "ghost", "summon", "clear" };

        // Seconds each power rests after use, in the same order.
        private static readonly float[] Rests = { 1f, 3f, 20f, 10f, 4f, 2f, 2f, 15f, 30f };
        /// <summary>
        /// For each power, the Time.time at which it may fire again. Zero means it is ready now,
        /// and Leaving sets every slot back to zero.
        /// </summary>
        private static readonly float[] Ready = new float[Powers.Length];

        /// <summary>
        /// The name of the call from a client to the host asking for a power; GoRpc carries the
        /// host's answer back.
        /// </summary>
        internal const string AskRpc = "CysaRa_RegaliaAsk";
        internal const string GoRpc = "CysaRa_RegaliaGo";

        /// <summary>
        /// Each of these four references to private game fields may be null, and every use below
        /// checks for that before calling it.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body = SafeAccess.FieldRef<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, float> AirFrom = SafeAccess.FieldRef<Character, float>("m_maxAirAltitude");
        private static readonly AccessTools.FieldRef<Character, Vector3> MoveDir = SafeAccess.FieldRef<Character, Vector3>("m_moveDir");
        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> AiView = SafeAccess.FieldRef<BaseAI, ZNetView>("m_nview");

        /// <summary>
        /// Flight speeds are in metres per second. FlyUp is the whole vertical speed, and FlySteer
        /// is how fast horizontal speed may change, per second.
        /// </summary>
        private const float FlyUp = 9f;
        private const float FlySpeed = 14f;
        private const float FlyFast = 24f;
        /// <summary>
        /// At a fixed step of 0.02 s each step moves horizontal speed by 0.8, so going from rest to
        /// 14 takes about 17.5 steps, or 0.35 s.
        /// </summary>
        private const float FlySteer = 40f;
        private const float BlinkRange = 80f;
        private const float HealRange = 25f;
        private const float MendRange = 35f;
        private const float SmiteRange = 80f;
        private const float SmiteDamage = 400f;
        private const float FreezeRange = 60f;
        private const float ClearRange = 40f;
        /// <summary>
        /// Seconds the summon key must be held before the summon fires; a shorter press picks the
        /// next player instead.
        /// </summary>
        private const float SummonHold = 0.8f;

        // A cap on the asks one peer can land in a window, so the piece touching the world cannot be turned into a flood.
        private const int AsksPerWindow = 20;
        /// <summary>
        /// Length in seconds of the sliding window for AsksPerWindow, measured against
        /// Time.realtimeSinceStartup.
        /// </summary>
        private const float AskWindow = 10f;
        /// <summary>
        /// Maps each peer's uid to the times of its accepted asks; Take prunes and appends these
        /// lists.
        /// </summary>
        private static readonly Dictionary<long, List<float>> Asked = new Dictionary<long, List<float>>();

        /// <summary>
        /// A shortcut whose MainKey is None turns its power off, because Tick skips it.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> FlyKey, BlinkKey, HealKey, MendKey, SmiteKey, FreezeKey, GhostKey, SummonKey,
            ClearKey;

        private static bool _flying, _ghost;
        /// <summary>
        /// Seconds the summon key has been held so far. It is reset on release, on Drop and while
        /// the player is busy.
        /// </summary>
        private static float _summonHeld;
        /// <summary>
        /// Starts at -1 so that the first tap picks index 0.
        /// </summary>
        private static int _summonPick = -1;
        private static ZDOID _summonWho = ZDOID.None;
        private static string _summonName = "";
        /// <summary>
        /// The Time.time of the next worn-and-allowed check.
        /// </summary>
        private static float _checkAt;
        /// <summary>
        /// _crowned gates every keyed power, _robed gates damage immunity, and a non-null _boots
        /// turns on soft landing and the run bonus.
        /// </summary>
        private static bool _crowned, _robed;
        private static AdminRegaliaPiece _boots;
        /// <summary>
        /// Makes sure a refusal from the server is written to the log once, not on every press.
        /// </summary>
        private static bool _warnedRefused;

        internal static bool Flying => _flying;

        /// <summary>
        /// Decided only by the drop prefab name, so any prefab whose name starts with Prefix
        /// counts.
        /// </summary>
        internal static bool Is(ItemDrop.ItemData item)
        {
            return item != null && (Object)item.m_dropPrefab != (Object)null && ((Object)item.m_dropPrefab).name.StartsWith(Prefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Needs a live ZNet, so outside a network session this is false even for an admin.
        /// </summary>
        internal static bool Allowed()
        {
            return (Object)ZNet.instance != (Object)null && AdminPanel.LocalAdmin() && AdminLock.LocalAllowed();
        }

        /// <summary>
        /// Looks through equipped items for a legend whose "admin_regalia" block is an
        /// AdminRegaliaPiece with the given Piece name, and returns the first one it finds. It
        /// returns null when the player or inventory is missing or nothing matches.
        /// </summary>
        private static AdminRegaliaPiece Worn(Player player, string piece)
        {
            Inventory inventory = (Object)player != (Object)null ? player.GetInventory() : null;
            if (inventory == null) { return null; }
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || !item.m_equipped) { continue; }
                Legend legend = SupporterLegendaries.Of(item);
                if (legend != null && legend.Classes.TryGetValue("admin_regalia", out object block) && block is AdminRegaliaPiece regalia && regalia.Piece == piece)
                {
                    return regalia;
                }
            }
            return null;
        }

        /// <summary>
        /// The default branch serves power 8 (clear) and any index past the known ones.
        /// </summary>
        private static ConfigEntry<KeyboardShortcut> KeyOf(int power)
        {
            switch (power)
            {
                case 0: return FlyKey;
                case 1: return BlinkKey;
                case 2: return HealKey;
                case 3: return MendKey;
                case 4: return SmiteKey;
                case 5: return FreezeKey;
                case 6: return GhostKey;
                case 7: return SummonKey;
                default: return ClearKey;
            }
        }

        /// <summary>
        /// Adds one help line for each power whose localized name is not yet in named, so a name
        /// already listed is skipped. Summon gets the hold wording because it fires on a hold.
        /// </summary>
        internal static void Uses(List<string> lines, HashSet<string> named)
        {
            for (int power = 0; power < Powers.Length; power++)
            {
                string name = NameOf(power);
                if (named.Add(name))
                {
                    lines.Add(name + ": " + LegendUse.Bound(KeyOf(power), power == 7 ? "legend_use_key_hold" : "legend_use_key"));
                }
            }
        }

        private static string NameOf(int power)
        {
            return Loc.T("admin_regalia_power_" + Powers[power]);
        }

        /// <summary>
        /// Checks in this order: a dead or missing player drops all lent powers, then the
        /// half-second wear check runs, then no crown drops them again every frame. A busy UI or
        /// typing clears the summon hold, so a hold cut short by a menu cannot finish later.
        /// </summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            if ((Object)player == (Object)null || player.IsDead()) { Drop(player); return; }

            // Worn and allowed is checked twice a second, so taking a piece off stops the powers without asking the server.
            if (Time.time >= _checkAt)
            {
                _checkAt = Time.time + 0.5f;
                bool allow = Allowed();
                // All three flags fall together when Allowed fails, and Strip then takes the
                // pieces off.
                _crowned = allow && Worn(player, "crown") != null;
                _robed = allow && Worn(player, "robe") != null;
                _boots = allow ? Worn(player, "boots") : null;
                if (!allow) { Strip(player); }
            }

            if (!_crowned) { Drop(player); return; }
            if (LegendKit.Busy(player) || KeyActions.Typing()) { _summonHeld = 0f; return; }

            for (int power = 0; power < Powers.Length; power++)
            {
                ConfigEntry<KeyboardShortcut> key = KeyOf(power);
                if (key == null || key.Value.MainKey == KeyCode.None) { continue; }
                // Summon is polled every frame because it times the hold, while the other powers
                // fire on the key-down frame.
                if (power == 7) { Summoning(player, key.Value); }
                else if (Shortcuts.Down(key.Value)) { Press(player, power); }
            }
        }

        /// <summary>
        /// Starts the rest at the moment it is granted. For example, heal used at Time 100 is ready
        /// at 120. A press at 112.3 leaves 7.7 s, which is shown as 8, and returns false without
        /// touching the timer.
        /// </summary>
        private static bool Rested(Player player, int power)
        {
            float left = Ready[power] - Time.time;
            if (left > 0f) { LegendKit.Say(player, "admin_regalia_wait", NameOf(power), Mathf.CeilToInt(left)); return false; }
            Ready[power] = Time.time + Rests[power];
            return true;
        }

        /// <summary>
        /// The rest is charged before the power runs. Blink, smite and freeze set their own Ready
        /// slot back to zero on a miss, so a miss costs nothing. Power 7 never gets here because
        /// summon goes through Summoning.
        /// </summary>
        private static void Press(Player player, int power)
        {
            if (!Rested(player, power)) { return; }
            try
            {
                switch (power)
                {
                    case 0: Fly(player); break;
                    case 1: Blink(player); break;
                    case 2: Ask("heal", ZDOID.None, player.transform.position, ""); break;
                    case 3: Ask("mend", ZDOID.None, player.transform.position, ""); break;
                    case 4: Smite(player); break;
                    case 5: Freeze(player); break;
                    case 6: Ghost(player); break;
                    case 8: Ask("clear", ZDOID.None, player.transform.position, ""); break;
                }
            }
            catch (Exception error) { Plugin.Log.LogWarning("Admin regalia: " + Powers[power] + " tripped up. " + error.Message); }
        }

        // Flight the client owns, because the client steers.
        private static void Fly(Player player)
        {
            // Only toggles the flag. The movement itself happens each physics step in Soar, and
            // SoftLanding also reads the flag.
            _flying = !_flying;
            LegendKit.Say(player, _flying ? "admin_regalia_fly_on" : "admin_regalia_fly_off");
            AdminTools.Record("regalia fly " + (_flying ? "on" : "off"), "ok");
        }

        private static void Blink(Player player)
        {
            // Falls back to the body's transform when the player has no eye transform.
            Transform eye = player.m_eye != null ? player.m_eye : player.transform;
            if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, BlinkRange, OdinsRavens.Solid, QueryTriggerInteraction.Ignore))
            {
                // Nothing was hit within 80 m, so the rest just charged is given back.
                Ready[1] = 0f;
                LegendKit.Say(player, "admin_regalia_blink_nowhere");
                return;
            }
            // Moves the landing 0.6 m out along the hit surface's normal and 0.2 m up, so the
            // player does not arrive inside the wall or floor that was hit.
            Vector3 spot = hit.point + hit.normal * 0.6f + Vector3.up * 0.2f;
            LegendFx.Steady("fx_redlightning_burst", player.transform.position, Quaternion.identity, 0.6f, 2f, FxNear.Ground);
            player.TeleportTo(spot, player.transform.rotation, false);
            LegendFx.Steady("fx_redlightning_burst", spot, Quaternion.identity, 0.6f, 2f, FxNear.Ground);
            LegendKit.Say(player, "admin_regalia_blink_done", Mathf.RoundToInt(hit.distance));
            AdminTools.Record("regalia blink to " + Spot(spot), "ok");
        }

        private static void Ghost(Player player)
        {
            // Reads the game's own ghost state rather than _ghost, so the toggle stays right even
            // if ghost mode was changed some other way.
            _ghost = !player.InGhostMode();
            player.SetGhostMode(_ghost);
            LegendKit.Say(player, _ghost ? "admin_regalia_ghost_on" : "admin_regalia_ghost_off");
            AdminTools.Record("regalia ghost " + (_ghost ? "on" : "off"), "ok");
        }

        /// <summary>
        /// Casts a 0.5 m sphere from the eye, counting trigger colliders too, and keeps the nearest
        /// living non-player Character. It tracks the nearest distance by hand because
        /// SphereCastAll does not return hits in order.
        /// </summary>
        private static Character Aimed(Player player, float range)
        {
            Transform eye = player.m_eye != null ? player.m_eye : player.transform;
            RaycastHit[] hits = Physics.SphereCastAll(eye.position, 0.5f, eye.forward, range, OdinsTwinBlades.Mask, QueryTriggerInteraction.Collide);
            Character chosen = null;
            float nearest = float.MaxValue;
            foreach (RaycastHit hit in hits)
            {
                Character found = hit.collider != null ? hit.collider.GetComponentInParent<Character>() : null;
                if (found == null || found == player || found.IsPlayer() || found.IsDead() || hit.distance >= nearest) { continue; }
                nearest = hit.distance;
                chosen = found;
            }
            return chosen;
        }

        /// <summary>
        /// Strikes the aimed creature if there is one, otherwise the solid point under the
        /// crosshair. A ground strike sends ZDOID.None, so Smitten only shows the effect.
        /// </summary>
        private static void Smite(Player player)
        {
            Character target = Aimed(player, SmiteRange);
            Vector3 point;
            if (target != null) { point = target.transform.position; }
            else
            {
                Transform eye = player.m_eye != null ? player.m_eye : player.transform;
                if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, SmiteRange, OdinsRavens.Solid, QueryTriggerInteraction.Ignore))
                {
                    Ready[4] = 0f;
                    LegendKit.Say(player, "admin_regalia_smite_nothing");
                    return;
                }
                point = hit.point;
            }
            Ask("smite", target != null ? target.GetZDOID() : ZDOID.None, point, "");
        }

        /// <summary>
        /// Freeze needs a creature under the crosshair; a miss refunds the rest and sends nothing.
        /// </summary>
        private static void Freeze(Player player)
        {
            Character target = Aimed(player, FreezeRange);
            if (target == null) { Ready[5] = 0f; LegendKit.Say(player, "admin_regalia_freeze_nothing"); return; }
            Ask("freeze", target.GetZDOID(), target.transform.position, "");
        }

        // A tap picks the next player, a hold summons the one picked.
        private static void Summoning(Player player, KeyboardShortcut key)
        {
            if (Shortcuts.Held(key))
            {
                _summonHeld += Time.deltaTime;
                // Fires only on the frame the hold first crosses 0.8 s. For example, with 0.1 s
                // frames the total reaches 0.8 on the eighth frame, where the total minus 0.1 is
                // still below 0.8, and later frames fail that second test. The rest is checked
                // only at this point.
                if (_summonHeld >= SummonHold && _summonHeld - Time.deltaTime < SummonHold)
                {
                    // With no one picked the hold just warns; it keeps counting until release, but
                    // does not fire again.
                    if (_summonWho.IsNone()) { LegendKit.Say(player, "admin_regalia_summon_first"); return; }
                    if (Rested(player, 7))
                    {
                        Ask("summon", _summonWho, player.transform.position, _summonName);
                    }
                }
                return;
            }
            // A release before 0.8 s counts as a tap. A release after a full hold clears the count
            // without picking.
            if (_summonHeld > 0f && _summonHeld < SummonHold) { Pick(player); }
            _summonHeld = 0f;
        }

        /// <summary>
        /// Cycles through the other players who have a character, skipping the local player. The
        /// modulo keeps the index valid if the list has shrunk: with a previous pick of 2 and two
        /// others left, the next pick is 3 % 2 = 1.
        /// </summary>
        private static void Pick(Player player)
        {
            List<ZNet.PlayerInfo> players = ZNet.instance != null ? ZNet.instance.GetPlayerList() : null;
            List<ZNet.PlayerInfo> others = new List<ZNet.PlayerInfo>();
            if (players != null)
            {
                foreach (ZNet.PlayerInfo info in players)
                {
                    ZDOID id = info.m_characterID;
                    if (id.IsNone() || info.m_characterID == player.GetZDOID()) { continue; }
                    others.Add(info);
                }
            }
            // With no one else on, the previous pick is cleared, so a later hold warns instead of
            // summoning a stale id.
            if (others.Count == 0) { _summonWho = ZDOID.None; _summonName = ""; LegendKit.Say(player, "admin_regalia_summon_nobody"); return; }
            _summonPick = (_summonPick + 1) % others.Count;
            _summonWho = others[_summonPick].m_characterID;
            _summonName = others[_summonPick].m_name ?? "";
            LegendKit.Say(player, "admin_regalia_summon_pick", _summonName);
        }

        // Everything a piece lends the client steps back, ghost included.
        private static void Drop(Player player)
        {
            _summonHeld = 0f;
            if (_flying) { _flying = false; }
            // Ghost is switched off in the game only when this class turned it on, which it tracks
            // through _ghost.
            if (_ghost && (Object)player != (Object)null) { _ghost = false; player.SetGhostMode(false); }
        }

        // A piece worn without the allowance is taken off.
        private static void Strip(Player player)
        {
            Drop(player);
            foreach (ItemDrop.ItemData item in player.GetInventory().GetEquippedItems())
            {
                if (!Is(item)) { continue; }
                player.UnequipItem(item);
                LegendKit.Say(player, "admin_regalia_not_admin");
            }
        }

        /// <summary>
        /// Only x and z are shown, rounded, in invariant culture so log and audit lines read the
        /// same on every machine.
        /// </summary>
        private static string Spot(Vector3 at)
        {
            return Mathf.RoundToInt(at.x).ToString(CultureInfo.InvariantCulture) + ", " + Mathf.RoundToInt(at.z).ToString(CultureInfo.InvariantCulture);
        }

        // The ask a worn piece sends. The host asks itself by a direct call.
        private static void Ask(string action, ZDOID target, Vector3 at, string word)
        {
            ZNet net = ZNet.instance;
            if ((Object)net == null || ZRoutedRpc.instance == null) { return; }
            ZPackage package = Pack(action, target, at, word, true, "");
            if (net.IsServer())
            {
                package.SetPos(0);
                OnAsk(ZNet.GetUID(), package);
                return;
            }
            ZNetPeer server = net.GetServerPeer();
            if (server == null) { return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, AskRpc, new object[] { package });
        }

        /// <summary>
        /// The write order is the wire layout: OnAsk reads the first four fields and OnGo reads all
        /// six. Null strings are written as empty strings.
        /// </summary>
        private static ZPackage Pack(string action, ZDOID target, Vector3 at, string word, bool ok, string said)
        {
            ZPackage package = new ZPackage();
            package.Write(action ?? "");
            package.Write(target);
            package.Write(at);
            package.Write(word ?? "");
            package.Write(ok);
            package.Write(said ?? "");
            return package;
        }

        /// <summary>
        /// Keeps a sliding window per peer. Stamps older than 10 s are pruned on every call, and
        /// once 20 remain the ask is refused without adding a stamp, so refused asks do not make
        /// the wait longer.
        /// </summary>
        private static bool Take(long sender)
        {
            if (!Asked.TryGetValue(sender, out List<float> stamps)) { stamps = new List<float>(); Asked[sender] = stamps; }
            float now = Time.realtimeSinceStartup;
            stamps.RemoveAll(at => now - at > AskWindow);
            if (stamps.Count >= AsksPerWindow) { return false; }
            stamps.Add(now);
            return true;
        }

        // A peer asks and the host decides: a server admin on the Admin panel's own Steam IDs, inside the per-peer cap, one of
        // the named powers.
        internal static void OnAsk(long sender, ZPackage package)
        {
            ZNet net = ZNet.instance;
            if ((Object)net == null || !net.IsServer() || package == null) { return; }
            string action;
            ZDOID target;
            Vector3 at;
            string word;
            try
            {
                action = package.ReadString();
                target = package.ReadZDOID();
                at = package.ReadVector3();
                word = package.ReadString();
            }
            catch (Exception error)
            {
                Plugin.Log.LogWarning("Admin regalia: could not read a request from peer " + sender + ". " + error.Message);
                return;
            }
            string name = AdminPanel.PeerName(sender);
            string host = AdminPanel.PeerId(sender);
            // The optional word, which is the picked player's name for summon, is added to the
            // line only when it is not empty.
            string line = "regalia " + action + " at " + Spot(at) + (word.Length > 0 ? " " + word : "");
            if (Array.IndexOf(Powers, action) < 0) { return; }
            string refused = null;
            if (!AdminPanel.IsAdmin(sender)) { refused = "not a server admin"; }
            else if (!AdminLock.PeerAllowed(AdminPanel.PeerHost(sender))) { refused = "not on Admin panel Steam IDs"; }
            else if (!Take(sender)) { refused = "too many requests"; }
            if (refused != null)
            {
                Plugin.Log.LogWarning("Admin regalia: refused " + line + " from " + name + " (" + host + "): " + refused + ".");
                AdminPanel.AuditCommand(name, host, line, "refused", "REFUSED: " + refused);
                // A refusal still gets an answer, with ok false, so the asker's client can say so.
                Answer(sender, Pack(action, target, at, word, false, ""));
                return;
            }
            string said = "";
            if (action == "summon") { said = Summon(sender, target, at, word); }
            Plugin.Log.LogInfo("Admin regalia: " + name + " (" + host + ") used " + line + (said.Length > 0 ? ": " + said : "") + ".");
            AdminPanel.AuditCommand(name, host, line, said.Length > 0 ? said : "allowed", "regalia");
            Answer(sender, Pack(action, target, at, word, true, said));
        }

        // The host's own player is moved here; any other is sent the game's teleport call.
        private static string Summon(long sender, ZDOID target, Vector3 at, string word)
        {
            if (target.IsNone()) { return "nobody picked"; }
            // Places the summoned player 1.5 m off in x and z and 0.5 m up from the asker's
            // position, so they do not land inside the asker.
            Vector3 spot = at + new Vector3(1.5f, 0.5f, 1.5f);
            Player local = Player.m_localPlayer;
            if (local != null && local.GetZDOID() == target)
            {
                local.TeleportTo(spot, local.transform.rotation, true);
                return "summoned " + word;
            }
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null || !(peer.m_characterID == target)) { continue; }
                // Sends the game's teleport call to the peer whose character matches the target
                // id, and names the peer by its own player name where it has one.
                ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "RPC_TeleportPlayer", new object[] { spot, Quaternion.identity, true });
                return "summoned " + (peer.m_playerName ?? word);
            }
            return "missing " + word;
        }

        // The host asks no one, and its own answer carries the same package the routed one does.
        private static void Answer(long sender, ZPackage package)
        {
            // The host's own answer has its read position set back to 0 and is handled at once,
            // with no network round trip.
            if (sender == ZNet.GetUID()) { package.SetPos(0); OnGo(sender, package); return; }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, GoRpc, new object[] { package });
        }

        /// <summary>
        /// A client accepts answers only from the server, and the host accepts only its own. The
        /// package is then read in the six-field order that Pack writes, and a short or broken
        /// package is ignored.
        /// </summary>
        internal static void OnGo(long sender, ZPackage package)
        {
            ZNet net = ZNet.instance;
            if ((Object)net == null || package == null) { return; }
            if (!net.IsServer() && !ConfigSync.FromServer(sender)) { return; }
            if (net.IsServer() && sender != ZNet.GetUID()) { return; }
            Player player = Player.m_localPlayer;
            if ((Object)player == null) { return; }
            string action;
            ZDOID target;
            Vector3 at;
            string word;
            bool ok;
            string said;
            try
            {
                action = package.ReadString();
                target = package.ReadZDOID();
                at = package.ReadVector3();
                word = package.ReadString();
                ok = package.ReadBool();
                said = package.ReadString();
            }
            catch (Exception) { return; }
            if (!ok)
            {
                // Only the first refusal is written to the log, but the player is told about every
                // one.
                if (!_warnedRefused) { _warnedRefused = true; Plugin.Log.LogInfo("Admin regalia: the server refused " + action + "."); }
                LegendKit.Say(player, "admin_regalia_refused");
                return;
            }
            try
            {
                switch (action)
                {
                    case "heal": Healed(player, at); break;
                    case "mend": Mended(player, at); break;
                    case "smite": Smitten(player, target, at); break;
                    case "freeze": Frozen(player, target); break;
                    case "clear": Cleared(player, at); break;
                    // Both "nobody picked" and "missing …" lead to the missing message, since
                    // neither starts with "summoned".
                    case "summon": LegendKit.Say(player, said.StartsWith("summoned", StringComparison.Ordinal) ? "admin_regalia_summon_done" : "admin_regalia_summon_missing", word); break;
                }
            }
            catch (Exception error) { Plugin.Log.LogWarning("Admin regalia: " + action + " tripped up. " + error.Message); }
        }

        // Full health for every player inside the reach, the user included.
        private static void Healed(Player player, Vector3 at)
        {
            // Uses the ask position, so the range is measured from where the key was pressed. The
            // user is added even if they have since moved out of range.
            List<Player> near = new List<Player>();
            Player.GetPlayersInRange(at, HealRange, near);
            if (!near.Contains(player)) { near.Add(player); }
            int were = 0;
            foreach (Player host in near)
            {
                if ((Object)host == (Object)null || host.IsDead()) { continue; }
                // Healing by the full max health fills the bar however low it was.
                host.Heal(host.GetMaxHealth(), true);
                OdinsTwinBlades.Show("vfx_HealthUpgrade", host.transform.position);
                were++;
            }
            OdinsTwinBlades.Show("sfx_dverger_heal_finish", player.GetCenterPoint());
            LegendKit.Say(player, "admin_regalia_heal_done", were);
        }

        // Structures in the reach and the gear carried, the two things that wear.
        private static void Mended(Player player, Vector3 at)
        {
            int pieces = 0;
            // Repairs every WearNTear within 35 m of the ask position and counts only those where
            // Repair reports true.
            foreach (WearNTear wear in WearNTear.GetAllInstances())
            {
                if ((Object)wear != (Object)null && Vector3.Distance(wear.transform.position, at) <= MendRange && wear.Repair()) { pieces++; }
            }
            int gear = 0;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                // Covers every durable item in the inventory, carried or equipped, that is below
                // its maximum durability.
                if (item == null || item.m_shared == null || !item.m_shared.m_useDurability || !(item.m_durability < item.GetMaxDurability())) { continue; }
                item.m_durability = item.GetMaxDurability();
                gear++;
            }
            OdinsTwinBlades.Show("sfx_gui_repairitem_forge", player.GetCenterPoint());
            LegendFx.Steady("fx_guardstone_activate", player.transform.position, Quaternion.identity, 1f, 2f, FxNear.Ground);
            LegendKit.Say(player, "admin_regalia_mend_done", pieces, gear);
        }

        /// <summary>
        /// Returns null when the id is None, there is no scene, or the object is not loaded on this
        /// client.
        /// </summary>
        private static Character Find(ZDOID id)
        {
            if (id.IsNone() || (Object)ZNetScene.instance == (Object)null) { return null; }
            GameObject instance = ZNetScene.instance.FindInstance(id);
            return (Object)instance != (Object)null ? instance.GetComponent<Character>() : null;
        }

        private static void Smitten(Player player, ZDOID target, Vector3 at)
        {
            // The lightning effect plays at the point even when nothing takes damage.
            LegendFx.Steady("fx_Lightning", at, Quaternion.identity, 1f, 3f, FxNear.Ground);
            OdinsTwinBlades.Show("sfx_lightning_hit", at);
            Character victim = Find(target);
            // A ground strike, a target that is not loaded, or a target that has since died or is
            // a player only gets the ground message.
            if (victim == null || victim.IsDead() || victim.IsPlayer())
            {
                LegendKit.Say(player, "admin_regalia_smite_ground");
                return;
            }
            // 400 lightning damage that cannot be blocked or dodged, pushes hard and staggers
            // heavily. The local player is set as the attacker.
            HitData hit = new HitData();
            hit.m_damage.m_lightning = SmiteDamage;
            hit.m_pushForce = 80f;
            hit.m_staggerMultiplier = 100f;
            hit.m_blockable = false;
            hit.m_dodgeable = false;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_point = victim.GetCenterPoint();
            hit.m_dir = Vector3.down;
            hit.SetAttacker(player);
            victim.Damage(hit);
            LegendKit.Say(player, "admin_regalia_smite_done", victim.GetHoverName());
        }

        private static void Frozen(Player player, ZDOID target)
        {
            Character enemy = Find(target);
            ZNetView view = enemy != null ? enemy.GetComponent<ZNetView>() : null;
            if (enemy == null || view == null || !view.IsValid() || enemy.IsPlayer())
            {
                LegendKit.Say(player, "admin_regalia_freeze_nothing");
                return;
            }
            // Takes ownership before writing, so the ZDO change comes from the owner and is passed
            // on to the other peers.
            if (!view.IsOwner()) { view.ClaimOwnership(); }
            // Each use flips the stored flag, so a second freeze on the same creature frees it.
            bool next = !view.GetZDO().GetBool(FrozenHash);
            view.GetZDO().Set(FrozenHash, next);
            LegendFx.Steady(next ? "fx_DvergerMage_Ice_hit" : "fx_iceshard_hit", enemy.GetCenterPoint(), Quaternion.identity, 1.4f, 2f, FxNear.Push);
            LegendKit.Say(player, next ? "admin_regalia_freeze_on" : "admin_regalia_freeze_off", enemy.GetHoverName());
        }

        // Lightning among the hostiles and nothing bred, so a tamed mount and a boss meant to be fought stay where they are.
        private static void Cleared(Player player, Vector3 at)
        {
            int dropped = 0;
            foreach (Character body in Character.GetAllCharacters())
            {
                if (body == null || body.IsDead() || body.IsPlayer() || body.IsTamed() || body.IsBoss()) { continue; }
                if (body.m_faction == Character.Faction.Players || Vector3.Distance(body.transform.position, at) > ClearRange) { continue; }
                if (!BaseAI.IsEnemy(player, body)) { continue; }
                HitData hit = new HitData();
                hit.m_damage.m_damage = 1000000f;
                hit.m_blockable = false;
                hit.m_dodgeable = false;
                hit.m_hitType = HitData.HitType.PlayerHit;
                hit.m_point = body.GetCenterPoint();
                hit.m_dir = Vector3.up;
                hit.SetAttacker(player);
                body.Damage(hit);
                dropped++;
            }
            LegendFx.Steady("fx_himminafl_aoe", player.transform.position, Quaternion.identity, 2f, 3f, FxNear.Ground);
            OdinsTwinBlades.Show("sfx_thunder", player.GetCenterPoint());
            LegendKit.Say(player, "admin_regalia_clear_done", dropped);
        }

        // A frozen character's AI does not run.
        internal static bool IsFrozen(BaseAI ai)
        {
            ZNetView view = (Object)ai != (Object)null && AiView != null ? AiView(ai) : null;
            return (Object)view != (Object)null && view.IsValid() && view.GetZDO().GetBool(FrozenHash);
        }

        /// <summary>
        /// While the flag is set, the stock UpdateAI is skipped and reports false, and the creature
        /// is told to stop moving.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(BaseAI), "UpdateAI")]
        private static bool Still(BaseAI __instance, ref bool __result)
        {
            if (!IsFrozen(__instance)) { return true; }
            __instance.StopMoving();
            __result = false;
            return false;
        }

        // Flight is the drive rewritten after the stock one has run, so gravity, friction and steering all lose to it. The
        // jump and sink keys raise and lower, the drive keeps steering, and the fall-damage altitude rests with the ground.
        [HarmonyPostfix, HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        private static void Soar(Character __instance)
        {
            if (!_flying || __instance != Player.m_localPlayer) { return; }
            Player player = (Player)__instance;
            if (player.IsDead() || player.IsAttached() || player.IsTeleporting()) { return; }
            Rigidbody body = Body != null ? Body(player) : null;
            if ((Object)body == (Object)null) { return; }
            bool busy = Ui.Busy() || KeyActions.Typing();
            // A busy UI or typing turns off the rise and sink keys, so the player holds their
            // height.
            bool up = !busy && (Keys.Button("Jump") || Keys.Button("JoyJump"));
            bool down = !busy && (Keys.Button("Crouch") || Keys.Button("JoyCrouch"));
            float dt = Time.fixedDeltaTime;
            Vector3 input = MoveDir != null ? MoveDir(player) : Vector3.zero;
            input.y = 0f;
            if (input.sqrMagnitude > 1f) { input.Normalize(); }
            float speed = player.IsRunning() ? FlyFast : FlySpeed;
            Vector3 velocity = body.linearVelocity;
            velocity.x = Mathf.MoveTowards(velocity.x, input.x * speed, FlySteer * dt);
            velocity.z = Mathf.MoveTowards(velocity.z, input.z * speed, FlySteer * dt);
            // Vertical speed is fixed each step to +9, -9 or 0, so with no key held the player
            // hovers instead of falling.
            velocity.y = up ? FlyUp : down ? -FlyUp : 0f;
            body.linearVelocity = velocity;
            if (AirFrom != null) { AirFrom(player) = player.transform.position.y; }
        }

        // While the boots are worn or flight is on, the fall height follows the player, so landing does no fall damage.
        [HarmonyPrefix, HarmonyPatch(typeof(Character), "UpdateGroundContact")]
        private static void SoftLanding(Character __instance)
        {
            if (_boots == null && !_flying) { return; }
            if (__instance == Player.m_localPlayer && AirFrom != null) { AirFrom(__instance) = __instance.transform.position.y; }
        }

        /// <summary>
        /// Multiplies the game's run speed factor by the worn boots' Run value, for the local
        /// player only.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Player), "GetRunSpeedFactor", new Type[0])]
        private static void Stride(Player __instance, ref float __result)
        {
            if (_boots == null || __instance != Player.m_localPlayer) { return; }
            __result *= _boots.Run;
        }

        /// <summary>
        /// As a prefix on RPC_Damage it scales the hit to zero and removes push and stagger before
        /// the game applies it, but only to the local player while the robe is worn.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static void Untouchable(Character __instance, HitData hit)
        {
            if (!_robed || hit == null || __instance == null || __instance != Player.m_localPlayer) { return; }
            hit.ApplyModifier(0f);
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0f;
        }

        /// <summary>
        /// Blocks equipping a regalia item only while a network session exists and the player is
        /// not allowed. With no ZNet the equip goes through.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static bool Refuse(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (__instance == null || __instance != Player.m_localPlayer || !Is(item) || Allowed() || ZNet.instance == null) { return true; }
            LegendKit.Say(Player.m_localPlayer, "admin_regalia_not_admin");
            __result = false;
            return false;
        }

        /// <summary>
        /// When the local player object is destroyed, every flag, pick and rest timer goes back to
        /// its start, so the next character begins with nothing lent.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Player), "OnDestroy")]
        private static void Leaving(Player __instance)
        {
            if (__instance != null && __instance == Player.m_localPlayer) { _flying = false; _ghost = false; _crowned = false; _robed = false; _boots = null; _summonWho = ZDOID.None; _summonName = ""; _summonPick = -1; for (int power = 0; power < Ready.Length; power++) { Ready[power] = 0f; } }
        }

        // Puts the four pieces into the local player's bag.
        internal static string Command()
        {
            Player player = Player.m_localPlayer;
            if (!Allowed() && ZNet.instance != null) { return Loc.T("admin_regalia_command_admin"); }
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null) { return Loc.T("tabs_load_world"); }
            string[] parts = { "Helm", "Chest", "Legs", "Cape" };
            int added = 0;
            foreach (string part in parts)
            {
                string piece = Prefix + part;
                if (!inventory.HaveEmptySlot() || inventory.AddItem(piece, 1, 1, 0, 0L, "", false, false) == null) { continue; }
                added++;
            }
            AdminTools.Record("cysara regalia", added + " pieces");
            return added == parts.Length ? Loc.T("admin_regalia_given") : Loc.T("admin_regalia_bag_full", added);
        }
    }
}
