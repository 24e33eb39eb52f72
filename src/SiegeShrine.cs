/*
 * A shrine piece built with the hammer that, when used, asks the host to start a challenge random
 * event named after the level it is set to, at the shrine's position. Register clones a vanilla
 * prefab, swaps its interactables for Stone and adds the piece, and Apply turns it on or off to
 * follow Usable. Stone.Interact passes the shrine's ZDOID to Call, which runs Start directly on
 * the host or sends CallRpc. OnCall then runs Start and returns a localization key through
 * AnswerRpc, which OnAnswer and Answer show to the player. The host keeps per-shrine cooldowns in
 * Rested, while each client keeps its own chosen level in _level.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Bootstrap;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // A buildable war horn shrine that starts a challenge siege of a chosen level next to it.
    internal static class SiegeShrine
    {
        /// <summary>
        /// Start compares a shrine's ZDO prefab hash with this name's stable hash, so renaming it
        /// makes shrines already built be refused as silent.
        /// </summary>
        internal const string PrefabName   = "MP_WarHornShrine";

        // The call goes to the host, which answers only the player who sounded the shrine.
        internal const string CallRpc      = "CysaRa_SiegeShrineCall";
        /// <summary>
        /// The answer carries a localization key and one argument, and OnAnswer acts only on keys
        /// that start with "siege_shrine_".
        /// </summary>
        internal const string AnswerRpc    = "CysaRa_SiegeShrineAnswer";
        internal const string FortressGuid = "MidnightsFX.ValheimFortress";

        /// <summary>
        /// These are tried in this order, and the first one found is used as the base for the
        /// clone.
        /// </summary>
        private static readonly string[] Bases = { "piece_banner03", "piece_banner01", "wood_pole_log" };

        /// <summary>
        /// Holds the registered piece so Apply can flip its m_enabled flag whenever usability
        /// changes.
        /// </summary>
        private static readonly List<Piece> Pieces = new List<Piece>();

        // When each shrine may be sounded again, kept by the host per shrine.
        private static readonly Dictionary<ZDOID, double> Rested = new Dictionary<ZDOID, double>();

        /// <summary>
        /// This is set only after AddPiece succeeds, so a failed Register can be tried again later.
        /// </summary>
        private static bool _made;
        /// <summary>
        /// This is the level the local player has picked. It is never synced, and the host checks
        /// it again in Start.
        /// </summary>
        private static int _level = 1;

        // Probed rather than bound, so this plugin has no hard dependency on it and still loads where it is absent.
        private static int _aside = -1;
        internal static bool Aside
        {
            get
            {
                // -1 means not probed yet, 0 means absent and 1 means present. The first answer is
                // cached, so a plugin that loads later does not change it.
                if (_aside >= 0) return _aside == 1;
                _aside = Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey(FortressGuid) ? 1 : 0;
                if (_aside == 1)
                {
                    Plugin.Log.LogInfo("Valheim Fortress is loaded, so the war horn shrine steps aside and its own shrines are the ones to use. The rest of Upgraded sieges carries on.");
                }

                return _aside == 1;
            }
        }

        internal static bool Usable
        {
            // All three gates must pass: sieges are on, the shrine config exists and is true, and
            // Valheim Fortress is absent.
            get { return Sieges.On && Sieges.Shrine != null && Sieges.Shrine.Value && !Aside; }
        }

        private static int Level()
        {
            // The upper bound is at least 1, so Level stays valid even when Unlocked returns 0.
            // For example, _level 5 with 3 levels unlocked gives 3.
            return Mathf.Clamp(_level, 1, Mathf.Max(1, SiegeRoster.Unlocked()));
        }

        internal static void Register()
        {
            if (_made) return;

            // The first of these that exists is what the shrine is shaped from.
            string basis = null;
            foreach (var candidate in Bases)
            {
                if (PrefabManager.Instance.GetPrefab(candidate) != null)
                {
                    basis = candidate;
                    break;
                }
            }

            // This returns without setting _made, so the shrine is never added to the hammer.
            if (basis == null)
            {
                Plugin.Log.LogWarning("Found nothing to shape the war horn shrine from, so it will be unavailable.");
                return;
            }

            var cloned = PrefabManager.Instance.CreateClonedPrefab(PrefabName, basis);
            // A clone without a Piece cannot become a hammer piece, so it is dropped.
            if (cloned == null || cloned.GetComponent<Piece>() == null)
            {
                Plugin.Log.LogWarning("Could not shape the war horn shrine from " + basis + ", so it will be unavailable.");
                return;
            }

            // Any interactable the basis brings along is removed, so only the stone answers.
            foreach (var host in cloned.GetComponentsInChildren<Interactable>(true))
            {
                var component = host as MonoBehaviour;
                if (component != null && !(host is Stone)) UnityEngine.Object.DestroyImmediate(component);
            }

            // Stone is added last, so the loop above never sees it on a fresh clone.
            if (cloned.GetComponent<Stone>() == null) cloned.AddComponent<Stone>();

            var clone = cloned;
            var config = new PieceConfig
            {
                Name         = Loc.Token("siege_shrine_name"),
                Description  = Loc.Token("siege_shrine_desc"),
                PieceTable   = PieceTables.Hammer,
                Category     = PieceCategories.Misc,
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Stone", Amount = 20, Recover = true },
                    new RequirementConfig { Item = "Wood", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "LeatherScraps", Amount = 4, Recover = true },
                },
            };

            var custom = new CustomPiece(clone, false, config);
            if (!PieceManager.Instance.AddPiece(custom))
            {
                Plugin.Log.LogWarning("The war horn shrine could not be added to the hammer.");
                return;
            }

            _made = true;
            if (custom.Piece != null) Pieces.Add(custom.Piece);

            // Reapplied when the config syncs and once the pieces are registered.
            ConfigSync.Changed += Apply;
            PieceManager.OnPiecesRegistered += Apply;
            // Applied once now so the piece starts in the right state before any sync or
            // registration event fires.
            Apply();

            Plugin.Log.LogInfo("Registered the war horn shrine, shaped from " + basis + ".");
        }

        internal static void Apply()
        {
            // Read once, so every piece gets the same answer.
            bool usable = Usable;
            foreach (var piece in Pieces)
            {
                if (piece != null) piece.m_enabled = usable;
            }
        }

        // On the host the sounding starts here; anyone else asks the host, which checks everything again.
        private static void Call(ZDOID id, Vector3 where, int level)
        {
            var write = new ZPackage();
            write.Write(id);
            write.Write(where);
            write.Write(level);

            // The host needs no round trip. It uses its own UID and the local player's position
            // for the distance check, and shows the answer locally.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                string arg;
                Answer(Start(id, where, level, ZNet.GetUID(), Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : where, out arg), arg);
                return;
            }

            // With no server peer the request is dropped and the player sees nothing.
            var host = ZNet.instance?.GetServerPeer();
            if (host != null) ZRoutedRpc.instance?.InvokeRoutedRPC(host.m_uid, CallRpc, write);
        }

        internal static void OnCall(long sender, ZPackage package)
        {
            // Only the host starts events, so calls that reach any other machine are ignored.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null || ZRoutedRpc.instance == null) return;

            string key, arg;
            try
            {
                var id = package.ReadZDOID();
                var where = package.ReadVector3();
                int level = package.ReadInt();
                // The caller's distance is measured from the peer's reference position that the
                // host tracks, not from anything in the package.
                var peer = ZNet.instance.GetPeer(sender);
                if (peer == null) return;

                // A malformed package throws inside the try and is dropped with no answer.
                key = Start(id, where, level, sender, peer.m_refPos, out arg);
            }
            catch (Exception) { return; }

            // Only the host can see why a shrine is resting or busy, so the answer is worded here.
            var write = new ZPackage();
            write.Write(key);
            // Null becomes an empty string so the client can always read two strings.
            write.Write(arg ?? "");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerRpc, write);
        }

        internal static void OnAnswer(long sender, ZPackage package)
        {
            var host = ZNet.instance?.GetServerPeer();
            // Answers are taken only from the host's own peer.
            if (package == null || host == null || host.m_uid != sender) return;

            try
            {
                var key = package.ReadString();
                var arg = package.ReadString();
                if (key.StartsWith("siege_shrine_", StringComparison.Ordinal)) Answer(key, arg);
            }
            catch (Exception) { }
        }

        private static void Answer(string key, string arg)
        {
            // A successful start shows no message here.
            if (Player.m_localPlayer == null || key == "siege_shrine_started") return;
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, Loc.T(key, arg));
        }

        // Checks a sounding on the host and starts the shrine's event, returning the key of what happened.
        private static string Start(ZDOID id, Vector3 where, int level, long who, Vector3 from, out string arg)
        {
            arg = "";
            var events = RandEventSystem.instance;
            // Every refusal returns a key, and arg stays empty unless the shrine is resting.
            if (!Usable || events == null) return "siege_shrine_silent";

            var zdo = !id.IsNone() && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            // The ZDOID must point at a live object of this shrine's prefab, so other objects
            // cannot be used to start a siege.
            if (zdo == null || !zdo.IsValid() || zdo.GetPrefab() != PrefabName.GetStableHashCode()) return "siege_shrine_silent";

            // The shrine's own position counts, not the one the caller sent.
            where = zdo.GetPosition();
            // The caller must stand within 30 units of the shrine, measured on the ground plane
            // and ignoring height.
            if (Utils.DistanceXZ(where, from) > 30f) return "siege_shrine_far";
            // Only one random event can run at a time, so a shrine cannot stack sieges.
            if (events.GetCurrentRandomEvent() != null) return "siege_shrine_busy";

            // The level is checked against the host's unlocked count, which may differ from what
            // the client showed.
            if (level < 1 || level > SiegeRoster.Unlocked()) return "siege_shrine_locked";

            double now = ZNet.instance.GetTimeSeconds();
            // This example traces a cooldown of 20 minutes: after a start at 1000 seconds the
            // shrine rests until 2200, and a call at 1900 reports 300 seconds left.
            if (Rested.TryGetValue(id, out double rest) && rest > now)
            {
                arg = SiegeWatch.Clock((float)(rest - now));
                return "siege_shrine_resting";
            }

            // Level 3 gives "mp_challenge_3". Invariant culture keeps the digits plain on every
            // locale.
            var name = "mp_challenge_" + level.ToString(CultureInfo.InvariantCulture);
            if (!events.HaveEvent(name)) return "siege_shrine_silent";

            events.SetRandomEventByName(name, where);

            // The config value is held between 1 and 240 minutes, and the default is 20 when the
            // setting is missing.
            int rest_minutes = Sieges.ShrineCooldown != null ? Mathf.Clamp(Sieges.ShrineCooldown.Value, 1, 240) : 20;
            // The cooldown is set only after a successful start, so refused calls cost nothing. It
            // lives only in memory.
            Rested[id] = now + rest_minutes * 60.0;
            Plugin.Log.LogInfo("The war horn shrine at " + Mathf.RoundToInt(where.x) + ", " + Mathf.RoundToInt(where.z) + " was sounded for level " + level + " by peer " + who + ".");

            return "siege_shrine_started";
        }

        // Takes the hover and use of the shrine: use sounds it, the alternate use steps the level it calls.
        internal sealed class Stone : MonoBehaviour, Hoverable, Interactable
        {
            public string GetHoverName()
            {
                return Loc.T("siege_shrine_name");
            }

            public float GetHoverOffset()
            {
                return 0f;
            }

            public string GetHoverText()
            {
                // The hover text still names the shrine and says it is silent when it cannot be
                // used.
                if (!Usable) return Loc.T("siege_shrine_name") + "\n" + Loc.T("siege_shrine_silent");

                int level = Level();
                string label = Loc.T("siege_shrine_name") + "\n" + Loc.T("siege_shrine_use") + "\n" + Loc.T("siege_shrine_change", new object[]
                {
                    level,
                    SiegeRoster.Unlocked(),
                    Loc.T("siege_horde_" + SiegeRoster.BiomeKey(SiegeRoster.BiomeOf(level))),
                    Loc.T("siege_stars_" + SiegeRoster.StarsOf(level).ToString(CultureInfo.InvariantCulture)),
                });

                // Loc tokens are put through the game's localizer when it exists, otherwise the
                // raw label is shown.
                return Localization.instance != null ? Localization.instance.Localize(label) : label;
            }

            public bool Interact(Humanoid user, bool hold, bool alt)
            {
                var player = user as Player;
                // Holding the use key does nothing, and only the local player can drive the
                // shrine.
                if (hold || player == null || player != Player.m_localPlayer) return false;

                if (!Usable)
                {
                    player.Message(MessageHud.MessageType.Center, Loc.T("siege_shrine_silent"));
                    return false;
                }

                if (alt)
                {
                    // This steps to the next level and wraps around. With 4 levels unlocked, 2
                    // becomes 3 and 4 becomes 1.
                    _level = Level() % SiegeRoster.Unlocked() + 1;
                    return true;
                }

                // A player sworn to one side sounds the horn at a village held by another to
                // storm it, not to call a challenge.
                int oath = Oaths.Of(player);
                // Assaults need the setting on, a sworn player and a known village within 30 units
                // of the player.
                VillageLife.Known village = SettlementSiege.AssaultsOn && oath != Oaths.None
                    ? VillageLife.KnownNear(player.transform.position, 30f) : null;
                if (village != null && village.Clan != oath)
                {
                    SettlementSiege.Call();
                    return true;
                }

                var view = GetComponent<ZNetView>();
                // An invalid view sends ZDOID.None, which the host answers as silent.
                var id = view != null && view.IsValid() ? view.GetZDO().m_uid : ZDOID.None;
                Call(id, transform.position, Level());
                return true;
            }

            public bool UseItem(Humanoid user, ItemDrop.ItemData item)
            {
                // Using an item on the shrine does nothing.
                return false;
            }
        }
    }
}
