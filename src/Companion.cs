// Calling a companion with a horn, whose companions are, their gear as they start, and safe ground to put them on.
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// The horns call a companion of their job (CompanionPatches): one beside the player, owned by the
    /// player (ZDO "MP_OwnerId"/"MP_OwnerName", as CompanionDismiss reads them), tamed and following,
    /// up to "Companion limit" (and "Companion limit per kind" when above 0).
    /// </summary>
    internal static class Companion
    {
        internal const string Group = "CysaRaCompanion";

        // What a companion must not stand in or walk through: the world and what is built in it.
        internal static readonly int BlockMask =
            LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

        // How near a companion of yours counts as "nearby".
        private const float Nearby = 40f;

        internal static bool On => Plugin.CompanionsEnabled != null && Plugin.CompanionsEnabled.Value;

        /// <summary>Whether a horn may be sounded now: companions are on and the player is free to call.</summary>
        internal static bool CanSound(Player player)
        {
            if (player == null || player != Player.m_localPlayer || player.IsDead()) return false;
            if (!On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("comp_off"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Companions of this player's that carry only the owner's name (called before ids were kept)
        /// get the owner's id as well, so they are found by id from now on.
        /// </summary>
        internal static void NoteUnowned(Player player)
        {
            if (player == null || ZDOMan.instance == null) return;
            long id = player.GetPlayerID();
            string name = player.GetPlayerName();
            foreach (ZDO zdo in Own(id, name))
            {
                if (zdo.IsOwner() && zdo.GetLong(CompanionDismiss.OwnerIdKey, 0L) == 0L)
                    zdo.Set(CompanionDismiss.OwnerIdKey, id);
            }
        }

        /// <summary>Calls one companion of the job beside the player; false when none came.</summary>
        internal static bool TrySummon(Player player, Role role)
        {
            if (player == null || !On || ZNetScene.instance == null) return false;
            if (role == Role.Healer && (Plugin.HealerCompanion == null || !Plugin.HealerCompanion.Value))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("comp_no_healer"));
                return false;
            }

            long id = player.GetPlayerID();
            string name = player.GetPlayerName();
            List<ZDO> own = Own(id, name);
            int limit = Plugin.CompanionLimit != null ? Mathf.Max(0, Plugin.CompanionLimit.Value) : 1;
            if (own.Count >= limit)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("comp_limit", limit));
                return false;
            }
            int perKind = Plugin.CompanionLimitPerKind != null ? Plugin.CompanionLimitPerKind.Value : 0;
            if (perKind > 0)
            {
                int kind = 0;
                foreach (ZDO mine in own)
                    if (mine.GetInt(CompanionRole.RoleKey, (int)Role.Warrior) == (int)role) kind++;
                if (kind >= perKind)
                {
                    player.Message(MessageHud.MessageType.Center, Loc.T("comp_limit_kind", perKind));
                    return false;
                }
            }
            if (!CompanionBarracks.CanRecruit(player)) return false;

            string body = Plugin.CompanionBody != null ? Plugin.CompanionBody.Value : "";
            string prefabName = string.IsNullOrEmpty(body) ? CompanionRole.PrefabFor(role) : CompanionRole.PrefabFor(role, body);
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("No companion prefab " + prefabName + " to call.");
                return false;
            }
            if (!SafeSpotBeside(player.transform, out Vector3 spot))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("comp_no_room"));
                return false;
            }

            GameObject made = Object.Instantiate(prefab, spot, FacingFrom(spot, player.transform));
            ZNetView view = made.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            Character character = made.GetComponent<Character>();
            if (zdo != null)
            {
                zdo.Set(CompanionDismiss.OwnerIdKey, id);
                zdo.Set(CompanionDismiss.OwnerNameKey, name);
                // The natural cap, set once per spawn: the body's own health times the setting.
                float multiplier = Plugin.CompanionHealthMultiplier != null ? Plugin.CompanionHealthMultiplier.Value : 1f;
                if (character != null)
                {
                    zdo.Set("MP_MaxHealth", character.GetMaxHealth() * multiplier);
                    character.SetupMaxHealth();
                }
                CompanionRole.Write(view, role);
                // The role's companion comes back with the looks and the name last given to it.
                if (VikingBody.Recall(player, role, zdo))
                {
                    string kept = VikingBody.RecallName(player, role);
                    zdo.Set("MP_CompanionName", kept);
                    if (character != null) character.m_name = kept;
                }
                int level = CompanionLevels.StartFrom(player, role, zdo);
                CompanionLevels.StartGear(player, role, zdo);
                if (level <= 0 && Plugin.CompanionLevel != null && Plugin.CompanionLevel.Value > 1)
                {
                    if (character != null) character.SetLevel(Plugin.CompanionLevel.Value);
                }
            }

            Tameable tame = made.GetComponent<Tameable>();
            if (tame != null) tame.Tame();
            MonsterAI ai = made.GetComponent<MonsterAI>();
            if (ai != null) ai.SetFollowTarget(player.gameObject);
            CompanionBarracks.Recruited();
            player.Message(MessageHud.MessageType.Center, Loc.T("comp_came"));
            return true;
        }

        /// <summary>
        /// "Horn calls them over": the player's companions this game holds come to their side and follow them; with
        /// "Horn leaves stayers" those told to stay (following nobody) keep their place.
        /// </summary>
        internal static void CallOver(Player player)
        {
            if (player == null || !On || Plugin.HornCallsThemOver == null || !Plugin.HornCallsThemOver.Value) return;
            bool leave = Plugin.HornLeavesStayers != null && Plugin.HornLeavesStayers.Value;
            foreach (CompanionBehaviour companion in new List<CompanionBehaviour>(CompanionBehaviour.All))
            {
                if (CompanionDismiss.BelongsTo(companion.Zdo, player) && !(leave && !companion.Following)) companion.CallOver(player);
            }
        }

        /// <summary>
        /// Before a companion starts: its default items follow "Companion gear" (item names, comma
        /// separated) when set, else the set its level's tier allows; empty keeps its own.
        /// </summary>
        internal static void ApplyGear(Humanoid humanoid)
        {
            if (humanoid == null || ObjectDB.instance == null) return;
            string[] names = null;
            string listed = Plugin.CompanionGear != null ? Plugin.CompanionGear.Value : "";
            if (!string.IsNullOrWhiteSpace(listed))
            {
                names = listed.Split(',');
            }
            else if (Plugin.CompanionGearByLevel != null && Plugin.CompanionGearByLevel.Value && CompanionLevels.On)
            {
                names = CompanionLevels.TierSet(CompanionLevels.TierFor(CompanionLevels.Level(humanoid)));
            }
            if (names == null || names.Length == 0) return;

            var items = new List<GameObject>();
            foreach (string raw in names)
            {
                string name = raw != null ? raw.Trim() : "";
                if (name.Length == 0) continue;
                GameObject item = ObjectDB.instance.GetItemPrefab(name);
                if (item != null && !items.Contains(item)) items.Add(item);
            }
            if (items.Count > 0) humanoid.m_defaultItems = items.ToArray();
        }

        /// <summary>Whether the character is a living companion of the player's within reach of them.</summary>
        internal static bool IsYoursNearby(Character character, Player player)
        {
            if (character == null || player == null || character.IsDead() || character.m_group != Group) return false;
            if (Vector3.Distance(character.transform.position, player.transform.position) > Nearby) return false;
            ZNetView view = character.GetComponent<ZNetView>();
            return view != null && view.IsValid() && CompanionDismiss.BelongsTo(view.GetZDO(), player);
        }

        /// <summary>The ground (or the solid thing standing on it) under a point; at the sea, its surface.</summary>
        internal static Vector3 SafeGround(Vector3 at)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null) return at;
            float height;
            if (!zones.GetSolidHeight(at, out height)) height = zones.GetGroundHeight(at);
            at.y = Mathf.Max(height, zones.m_waterLevel);
            return at;
        }

        /// <summary>A clear spot on safe ground two to three metres around the owner, in front first.</summary>
        internal static bool SafeSpotBeside(Transform owner, out Vector3 spot)
        {
            spot = Vector3.zero;
            if (owner == null) return false;
            Vector3 from = owner.position;
            for (int ring = 0; ring < 2; ring++)
            {
                float reach = 2f + ring;
                for (int i = 0; i < 8; i++)
                {
                    float turn = (i % 2 == 0 ? 1 : -1) * 45f * ((i + 1) / 2);
                    Vector3 way = Quaternion.Euler(0f, turn, 0f) * owner.forward;
                    way.y = 0f;
                    Vector3 ground = SafeGround(from + way.normalized * reach);
                    // No climbing onto a roof or down a cliff, and nothing standing there.
                    if (Mathf.Abs(ground.y - from.y) > 2f) continue;
                    if (Physics.CheckSphere(ground + Vector3.up * 1f, 0.45f, BlockMask)) continue;
                    if (Physics.Raycast(from + Vector3.up * 1f, ground + Vector3.up * 1f - (from + Vector3.up * 1f),
                            Vector3.Distance(from, ground), BlockMask)) continue;
                    spot = ground + Vector3.up * 0.1f;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Facing the owner from a spot, upright.</summary>
        internal static Quaternion FacingFrom(Vector3 spot, Transform owner)
        {
            if (owner == null) return Quaternion.identity;
            Vector3 way = owner.position - spot;
            way.y = 0f;
            return way.sqrMagnitude < 0.0001f ? owner.rotation : Quaternion.LookRotation(way.normalized);
        }

        // The companions the player has in the world, not sent home.
        private static List<ZDO> Own(long id, string name)
        {
            var own = new List<ZDO>();
            if (ZDOMan.instance == null) return own;
            var found = new List<ZDO>();
            foreach (string prefab in CompanionDismiss.Prefabs)
            {
                found.Clear();
                ZDOMan.instance.GetAllZDOsWithPrefab(prefab, found);
                foreach (ZDO zdo in found)
                {
                    if (zdo != null && zdo.IsValid() && !CompanionDismiss.WasDismissed(zdo)
                        && CompanionDismiss.BelongsTo(zdo, id, name))
                        own.Add(zdo);
                }
            }
            return own;
        }
    }
}
