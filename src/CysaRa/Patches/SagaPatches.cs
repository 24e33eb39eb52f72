using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Patches
{
    /// <summary>
    /// The game hooks the <see cref="Content.SagaBook">saga book</see> needs: its messages, the local player's
    /// tick and save, titles on hover, falling creatures and the bounty board at village traders.
    /// </summary>
    [HarmonyPatch]
    internal static class SagaPatches
    {
        /// <summary>The routed message that tells a player a creature they helped fight has fallen.</summary>
        internal const string FellRpc = "CysaRa_SagaFell";

        /// <summary>The creature was a boss.</summary>
        private const int FlagBoss = 1;

        /// <summary>The creature belonged to the ashen faction.</summary>
        private const int FlagAshen = 2;

        /// <summary>The creature was a bounty's minion.</summary>
        private const int FlagMinion = 4;

        private static bool _warned;

        /// <summary>
        /// Game.Start, once per session, resets the book and registers the messages that carry a
        /// falling creature and the bounty list between machines.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), "Start")]
        private static void Wire()
        {
            // The book is reset before registering so a new session never keeps the last one's
            // state.
            Content.SagaBook.Reset();
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Without a router no messages are wired, and the book runs locally only.
            if (rpc == null)
            {
                return;
            }
            Add(rpc, FellRpc, OnFell);
            Add(rpc, "CysaRa_BountyList", Content.SagaBounties.OnRequest);
            Add(rpc, "CysaRa_BountyListResult", Content.SagaBounties.OnResult);
        }

        private static void Add(ZRoutedRpc router, string name, Action<long, ZPackage> handler)
        {
            try
            {
                // A failed registration is logged and the other messages still get wired.
                router.Register(name, handler);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not set up the " + name + " message, so the Saga Book misses that part this session. " + ex.Message);
            }
        }

        /// <summary>
        /// Whenever the game saves the local player, the recorded numbers are flushed first.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.Save))]
        private static void BeforeSave(Player __instance)
        {
            // Only the local player's save flushes, since only that player's numbers are recorded
            // here.
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }
            Content.SagaRecord.Flush();
        }

        /// <summary>
        /// Ticks the saga book for the local player.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void Tick(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }
            Content.SagaBook.Tick(__instance);
        }

        /// <summary>
        /// When the local player spawns, the title stored with the character is published again so
        /// others see it on hover.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void Spawned(Player __instance)
        {
            if (__instance == null || __instance != Player.m_localPlayer || !Content.SagaDeeds.On)
            {
                return;
            }
            Content.SagaRecord.PublishTitle(__instance, Content.SagaRecord.Get(__instance, "MP_Saga_Title"));
        }

        // Falling creatures

        /// <summary>
        /// The machine that owns a falling creature works out which players attacked it, records the
        /// kill for the local player if they were among them, and sends the same package to every
        /// other attacker through <see cref="FellRpc"/>.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static void Fell(Character __instance)
        {
            if (!Content.SagaBook.On || __instance == null || __instance.IsPlayer() || ZNet.instance == null)
            {
                return;
            }
            try
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                // Only the owner writes the kill, so each death is recorded and sent once across
                // all machines.
                if (zdo == null || !view.IsOwner())
                {
                    return;
                }
                List<long> deeds = new List<long>();
                List<long> others = new List<long>();
                bool self = false;
                foreach (ZNet.PlayerInfo peer in ZNet.instance.GetPlayerList())
                {
                    // The attackers flag is stored per player name on the creature, so a player
                    // who never hit it is skipped.
                    if (!zdo.GetBool(ZDOVars.s_attackers.ToString() + peer.m_name))
                    {
                        continue;
                    }
                    ZDO ownerZdo = ZDOMan.instance == null || peer.m_characterID.IsNone()
                        ? null
                        : ZDOMan.instance.GetZDO(peer.m_characterID);
                    // A deed of 0 means the character ZDO is not loaded here or has no player id;
                    // such attackers still get the message but are left out of the id list.
                    long deed = ownerZdo != null ? ownerZdo.GetLong(ZDOVars.s_playerID, 0L) : 0L;
                    if (deed != 0L)
                    {
                        deeds.Add(deed);
                    }
                    // The local attacker is recorded directly rather than routed back to this
                    // machine.
                    if (peer.m_characterID == ZNet.instance.LocalPlayerCharacterID && Player.m_localPlayer != null)
                    {
                        self = true;
                    }
                    else if (!peer.m_characterID.IsNone())
                    {
                        others.Add(peer.m_characterID.UserID);
                    }
                }
                // No attacker is online or known, so there is nobody to record the kill for.
                if (!self && others.Count == 0)
                {
                    return;
                }
                int flags = 0;
                if (__instance.IsBoss())
                {
                    flags |= FlagBoss;
                }
                if (Content.Factions.On && Content.Factions.IsAshen(__instance))
                {
                    flags |= FlagAshen;
                }
                if (zdo.GetBool("MP_BountyMinion"))
                {
                    flags |= FlagMinion;
                }
                ZPackage package = new ZPackage();
                package.Write(Utils.GetPrefabName(__instance.gameObject));
                package.Write(__instance.GetLevel());
                package.Write(WorldGenerator.instance != null
                    ? (int)WorldGenerator.instance.GetBiome(__instance.transform.position)
                    : 0);
                package.Write(flags);
                package.Write(zdo.GetInt("MP_Boss", 0));
                package.Write(zdo.GetString("MP_BountyId", ""));
                package.Write(zdo.GetLong("MP_BountyOwner", 0L));
                package.Write(deeds.Count);
                foreach (long deed in deeds)
                {
                    package.Write(deed);
                }
                if (self)
                {
                    package.SetPos(0);
                    Heard(package);
                    package.SetPos(0);
                }
                foreach (long user in others)
                {
                    ZRoutedRpc.instance?.InvokeRoutedRPC(user, FellRpc, package);
                }
            }
            catch (Exception ex)
            {
                // Only the first failure is logged per session so a repeated fault cannot flood
                // the log every death.
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("The Saga Book could not note a creature falling, so that one goes unwritten. " + ex.Message);
                }
            }
        }

        /// <summary>Handles news of a falling creature sent by the machine that owned it.</summary>
        private static void OnFell(long sender, ZPackage package)
        {
            if (package == null || !Content.SagaBook.On)
            {
                return;
            }
            try
            {
                Heard(package);
            }
            catch (Exception ex)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("The Saga Book could not read news of a creature falling. " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Records one falling creature for the local player. A bounty's minion adds no land, star, ashen
        /// or legend count; our bosses, extra bosses and bounties are recorded either way.
        /// </summary>
        private static void Heard(ZPackage package)
        {
            Player player = Player.m_localPlayer;
            // While a legend test holds the player, kills are not recorded.
            if (player == null || Content.LegendTest.Holding(player))
            {
                return;
            }
            string prefab = package.ReadString();
            int level = package.ReadInt();
            Heightmap.Biome biome = (Heightmap.Biome)package.ReadInt();
            int flags = package.ReadInt();
            int boss = package.ReadInt();
            string id = package.ReadString();
            long bountyOwner = package.ReadLong();
            // The count comes off the wire, so it is clamped to 0..64; a sender claiming 1000
            // yields at most 64 reads, and a negative count reads none.
            int count = Mathf.Clamp(package.ReadInt(), 0, 64);
            List<long> deeds = new List<long>();
            for (int i = 0; i < count; i++)
            {
                deeds.Add(package.ReadLong());
            }
            // Minions count only toward the boss, extra and bounty entries below, never toward
            // land, stars, ashen or legend.
            if ((flags & FlagMinion) == 0)
            {
                // A biome with no bit in the record has no land key, so a kill there adds no land
                // count.
                if (Content.SagaRecord.BitOf(biome) != 0)
                {
                    Content.SagaRecord.Add(Content.SagaRecord.LandKey(biome));
                }
                // Level 1 is an unstarred creature; level 2 is one star, so any level above 1
                // counts as starred.
                if (level > 1)
                {
                    Content.SagaRecord.Add("stars");
                }
                if ((flags & FlagAshen) != 0)
                {
                    Content.SagaRecord.Add("ashen");
                }
                if (Content.SagaDeeds.WieldsLegend(player))
                {
                    Content.SagaRecord.Add("legend");
                }
            }
            // The set compares ordinally, so the prefab name must match case and spelling exactly.
            if (OurBosses.Contains(prefab))
            {
                Content.SagaRecord.Add("mp_" + prefab);
            }
            if (boss > 0)
            {
                Content.SagaRecord.Add("extra");
                // The tier is clamped to 1..9 so a stored value of 12 still lands on "extra_9" and
                // the key set stays bounded.
                Content.SagaRecord.Add("extra_" + Mathf.Clamp(boss, 1, 9));
            }
            // An empty id means the creature was no bounty; only a marked one is handed to the
            // bounty ledger.
            if (!string.IsNullOrEmpty(id))
            {
                Content.SagaBounties.Fell(player, id, bountyOwner, deeds);
            }
        }

        /// <summary>
        /// A creature marked as a bounty shows the bounty's name on hover.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
        private static void BountyName(Character __instance, ref string __result)
        {
            if (__instance == null || __instance.IsPlayer() || !Content.SagaBook.On)
            {
                return;
            }
            ZNetView view = __instance.GetComponent<ZNetView>();
            // A bounty name replaces the hover name; an empty or null name leaves the game's text.
            string marked = view != null && view.IsValid() ? Content.SagaBounties.HoverName(view.GetZDO()) : null;
            if (!string.IsNullOrEmpty(marked))
            {
                __result = marked;
            }
        }

        /// <summary>
        /// A player's earned title, read from the synced ZDO, is appended to their hover name.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), nameof(Player.GetHoverName), new Type[] { })]
        private static void PlayerTitle(Player __instance, ref string __result)
        {
            if (__instance == null || !Content.SagaDeeds.On)
            {
                return;
            }
            ZNetView view = __instance.GetComponent<ZNetView>();
            string title = Content.SagaDeeds.TitleFor(view != null && view.IsValid()
                ? view.GetZDO().GetString("MP_SagaTitle", "")
                : "");
            if (title.Length > 0)
            {
                // The title is appended after a space only when there is one, so untitled players
                // keep their plain name.
                __result = __result + " " + title;
            }
        }

        /// <summary>
        /// A bounty creature's owner raises its maximum health by the stored factor, capped at fifty.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Character), "SetupMaxHealth")]
        private static void BountyHealth(Character __instance)
        {
            if (__instance == null || __instance.IsPlayer())
            {
                return;
            }
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            float level = view.GetZDO().GetFloat("MP_BountyHp", 1f);
            if (level > 1f)
            {
                // Only the owner scales health, so the factor is applied once; a factor of 3 turns
                // 200 health into 600, and anything above 50 counts as 50.
                __instance.SetMaxHealth(__instance.GetMaxHealth() * Mathf.Min(level, 50f));
            }
        }

        /// <summary>
        /// A bounty creature's hits are scaled by the stored factor through <see cref="HitData.ApplyModifier"/>.
        /// The value is capped locally so a hand-edited ZDO cannot make a creature hit without limit.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static void BountyBite(HitData hit)
        {
            Character attacker = hit?.GetAttacker();
            if (attacker == null || attacker.IsPlayer())
            {
                return;
            }
            ZNetView view = attacker.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return;
            }
            // The key is hashed once at load; the factor of 1 by default leaves normal creatures
            // unchanged.
            float level = view.GetZDO().GetFloat(BountyDamageHash, 1f);
            if (level > 1f)
            {
                // The factor is capped at 5 so a hit of 40 becomes at most 200.
                hit.ApplyModifier(Mathf.Min(level, 5f));
            }
        }

        // The notice board

        /// <summary>At our village traders, the hover text names the key that opens the bounty board.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Trader), nameof(Trader.GetHoverText))]
        private static void TraderHover(Trader __instance, ref string __result)
        {
            if (__instance == null || !Content.SagaBounties.On || !Content.VillageTrade.Ours(__instance))
            {
                return;
            }
            __result += Content.SagaRecord.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + Loc.Token("bounty_village_ask"));
        }

        /// <summary>
        /// Alt-use by the local player at one of our village traders opens the bounty board in the saga
        /// book instead of the shop.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Trader), nameof(Trader.Interact))]
        private static bool TraderWork(Trader __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Hold and plain use fall through to the game, so only a single alt-use opens the
            // board.
            if (!alt || hold || __instance == null || character == null || character != Player.m_localPlayer
                || !Content.SagaBounties.On || !Content.VillageTrade.Ours(__instance))
            {
                return true;
            }
            Content.SagaBook.Open('v', __instance.transform.position, "bounties");
            __result = true;
            // Returning false skips the shop; the result true tells the game the interaction was
            // handled.
            return false;
        }

        private static readonly HashSet<string> OurBosses = new HashSet<string>(StringComparer.Ordinal)
        {
            "MP_Mosskin", "MP_Vordr", "MP_Gravejarl", "MP_RedOne", "MP_Ulfarr", "MP_Hraevengr", "MP_Bokr", "MP_Thogn"
        };

        private static readonly int BountyDamageHash = "MP_BountyDmg".GetStableHashCode();
    }
}
