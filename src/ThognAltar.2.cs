/*
 * Adds a craftable horn item, keeps its forge recipe switched on or off with the boss setting, and
 * handles laying that horn at one rune stone to call the boss. Register builds the item once and
 * hooks Apply to setting and item events. Offer runs where the player interacts: it checks the
 * stone, the horn, the progress gate, presence and a cooldown, removes one horn, then either calls
 * OnSummon directly when this machine is the server or sends the stone position to the server by
 * routed RPC. OnSummon repeats the checks on the server, picks a spawn spot and raises him.
 * HoverLine supplies the stone's hover text.
 */
using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    // Thogn the Unanswering is called by laying a Fourth Horn at his own rune stone. The horn is
    // crafted at a black forge; the server decides whether he comes and where he arrives.
    internal static class ThognAltar
    {
        /// <summary>
        /// Used both as the new item's prefab name and as the name IsHorn compares each item's drop
        /// prefab against.
        /// </summary>
        internal const string HornName = "MP_FourthHorn";
        /// <summary>
        /// Offer invokes the server's handler under this name.
        /// </summary>
        internal const string SummonRpc = "CysaRa_ThognSummon";

        /// <summary>
        /// Compared with RuneStone.m_label, not with the object's name.
        /// </summary>
        private const string Altar = "MP_Altar_Thogn";
        private const string Rising = "fx_DvergerMage_Support_start";
        private const string Stirring = "vfx_spawn";

        // Each horn is one summoning. This only stops someone laying a stack of them in one
        // breath; to bring him back you lay another.
        private const float AskEvery = 10f;
        /// <summary>
        /// Radius in metres around the stone's root position; Offer refuses a horn while he already
        /// stands this close.
        /// </summary>
        private const float AlreadyWithin = 150f;

        /// <summary>
        /// Stays null until Register succeeds and the item has a recipe, so Apply does nothing
        /// before then.
        /// </summary>
        private static Recipe _recipe;
        private static bool _made;
        /// <summary>
        /// The Time.time before which this machine turns a further horn away; static, so one
        /// cooldown serves every player on this machine.
        /// </summary>
        private static float _nextAsk;

        // The horn is shaped on the first of these the game has.
        private static readonly string[] HornBases = { "DvergrKeyFragment", "BlackCore" };

        // The horn is forged at a black forge from a Dverger trophy, a Dverger key fragment,
        // black cores, soft tissue and eitr.
        internal static void Register()
        {
            if (_made)
            {
                return;
            }

            string root = null;
            // Order matters: the first name the game knows becomes the base.
            foreach (string candidate in HornBases)
            {
                if (PrefabManager.Instance.GetPrefab(candidate) != null)
                {
                    root = candidate;
                    break;
                }
            }
            // Returning before _made is set lets a later call to Register try again.
            if (root == null)
            {
                Plugin.Log.LogWarning("The game has nothing to shape a Fourth Horn from, so Thogn can only be called from the console.");
                return;
            }

            var horn = new CustomItem(HornName, root, new ItemConfig
            {
                Name = Loc.Token("thogn_horn4_name"),
                Description = Loc.Token("thogn_horn4_desc"),
                CraftingStation = "blackforge",
                MinStationLevel = 1,
                Amount = 1,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "TrophyDvergr", Amount = 1 },
                    new RequirementConfig { Item = "DvergrKeyFragment", Amount = 1 },
                    new RequirementConfig { Item = "BlackCore", Amount = 3 },
                    new RequirementConfig { Item = "Softtissue", Amount = 20 },
                    new RequirementConfig { Item = "Eitr", Amount = 20 },
                },
            });

            // A failed add also leaves _made false.
            if (!ItemManager.Instance.AddItem(horn))
            {
                Plugin.Log.LogWarning("The Fourth Horn could not be added to the game, so Thogn can only be called from the console.");
                return;
            }

            _made = true;
            _recipe = horn.Recipe?.Recipe;

            GameObject hornPrefab = horn.ItemPrefab;
            ItemDrop hornDrop = hornPrefab != null ? hornPrefab.GetComponent<ItemDrop>() : null;
            // The look, stack and weight changes are skipped when the prefab has no ItemDrop or
            // shared data.
            if (hornDrop != null && hornDrop.m_itemData?.m_shared != null)
            {
                ThognPrize.Dress(hornPrefab, ThognPrize.Look("MP_ThognLookHorn"), "MP_ThognLookHorn", true);
                ThognPrize.Picture(hornDrop, "MP_ThognIconHorn");

                // A shaped item defaults to stackable.
                hornDrop.m_itemData.m_shared.m_maxStackSize = 1;

                // Around the weight of one artefact.
                hornDrop.m_itemData.m_shared.m_weight = 2f;

                hornDrop.m_itemData.m_shared.m_teleportable = true;
            }

            // Subscribed only once, since _made stops a second pass; the direct call sets the
            // recipe from the current setting straight away.
            ConfigSync.Changed += Apply;
            ItemManager.OnItemsRegistered += Apply;
            Apply();

            Plugin.Log.LogInfo("The Fourth Horn is ready, shaped on the game's " + root +
                ": carved at a black forge from a Dverger trophy, a Dverger key fragment, three "
                + "black cores, twenty soft tissue and twenty refined eitr, then sounded at the "
                + "Quiet Cairn in the Mistlands to call Thogn the Unanswering.");
        }

        // The forge recipe follows the boss setting, since a fourth horn is not for a world that
        // will not have him.
        internal static void Apply()
        {
            if (_recipe != null)
            {
                _recipe.m_enabled = Thogn.On;
            }
        }

        private static bool IsAltar(RuneStone stone)
        {
            return stone != null && stone.m_label == Altar;
        }

        private static bool IsHorn(ItemDrop.ItemData item)
        {
            return item?.m_dropPrefab != null && item.m_dropPrefab.name == HornName;
        }

        /// <summary>
        /// Returns the first horn in inventory order, or null when there is no player, inventory or
        /// horn.
        /// </summary>
        private static ItemDrop.ItemData FindHorn(Player player)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            var items = inventory?.GetAllItems();
            if (items == null)
            {
                return null;
            }
            foreach (ItemDrop.ItemData item in items)
            {
                if (IsHorn(item))
                {
                    return item;
                }
            }
            return null;
        }

        // Laying the horn at its own stone, and only its stone. Returns true when the interaction
        // was the horn's to answer, so nothing else on the stone overwrites what it said.
        internal static bool Offer(Player player, RuneStone stone, ItemDrop.ItemData item)
        {
            // False lets whatever else handles the stone answer instead.
            if (player == null || !IsAltar(stone))
            {
                return false;
            }
            // With a held item, only a horn counts and anything else yields false; with a plain
            // interaction the inventory is searched for one.
            ItemDrop.ItemData offered = item != null
                ? (IsHorn(item) ? item : null)
                : FindHorn(player);
            if (offered == null)
            {
                return false;
            }
            // When the setting is off, a plain interaction falls through to the stone's other
            // behaviour; only deliberately using a horn gets the off message.
            if (!Thogn.On && item == null)
            {
                return false;
            }

            if (Thogn.On && !BossTales.Fallen("defeated_queen"))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("thogn_altar_unfallen"));
                return true;
            }

            if (!Thogn.On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("thogn_altar_off"));
                Plugin.Log.LogInfo("Thogn: a Fourth Horn was sounded at the Quiet Cairn but the Thogn boss setting reads off here" + (ConfigSync.RemoteSession ? ", which in multiplayer is the server's cysara.cfg" : "") + ", so it was kept.");
                return true;
            }

            // The parent's position is used when the stone is a child, so the presence check and
            // the spawn both centre on the altar's root.
            Vector3 where = stone.transform.parent != null ? stone.transform.parent.position : stone.transform.position;
            if (Thogn.Standing(where, AlreadyWithin) != null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("thogn_altar_here"));
                return true;
            }
            // Checked after presence, and before removal, so a waiting player keeps the horn.
            if (Time.time < _nextAsk)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("thogn_altar_wait"));
                return true;
            }

            Inventory inventory = player.GetInventory();
            // When removal fails the interaction is still claimed, but nothing is sent and no
            // message is shown.
            if (inventory == null || !inventory.RemoveOneItem(offered))
            {
                return true;
            }
            // Set only once a horn is actually gone.
            _nextAsk = Time.time + AskEvery;

            var payload = new ZPackage();
            payload.Write(where);

            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // Write moved the read position past the vector, so it is rewound for OnSummon's
                // ReadVector3; the sender is this machine's own UID.
                payload.SetPos(0);
                OnSummon(ZNet.GetUID(), payload);
            }
            else
            {
                ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                if (server == null || ZRoutedRpc.instance == null)
                {
                    // No wire to send it on, so the horn goes back where it was.
                    inventory.AddItem(offered.m_dropPrefab, 1);
                    player.Message(MessageHud.MessageType.Center, Loc.T("thogn_altar_noserver"));
                    return true;
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, SummonRpc, payload);
            }

            player.Message(MessageHud.MessageType.Center, Loc.T("thogn_altar_taken"));
            Plugin.Log.LogInfo("Thogn: a Fourth Horn was sounded at the Quiet Cairn and Thogn is asked for at " + where.ToString("F0") + ".");
            return true;
        }

        // Runs on the server only: checks the setting, the progress gate and whether he already
        // stands near the stone, then raises him some distance away and sends him walking to it.
        internal static void OnSummon(long sender, ZPackage package)
        {
            // Calls reaching a client are ignored, as is an empty package.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null)
            {
                return;
            }
            Vector3 stone = package.ReadVector3();
            if (!Thogn.On)
            {
                Plugin.Log.LogInfo("Thogn: a cairn asked for him but the Thogn boss setting is off on this server, so nobody came.");
                return;
            }

            // The defeated_queen gate applies here only while BossProgress.On is false.
            if (!BossProgress.On && !BossTales.Fallen("defeated_queen"))
            {
                Plugin.Log.LogWarning("Thogn: the Quiet Cairn asked for him from " + sender + " but defeated_queen is not set in this world, so nobody came.");
                return;
            }

            const float alsoWithin = 150f;
            // Both near checks are tried so that he is not doubled, even when only the far lookup
            // sees him.
            if (Thogn.Standing(stone, alsoWithin) != null || ServerFar.Standing("MP_Thogn", stone, alsoWithin))
            {
                Plugin.Log.LogInfo("Thogn: the Quiet Cairn asked for him from " + sender + " but he already stands within " + Mathf.RoundToInt(alsoWithin) + " m of it, so no second one came.");
                return;
            }

            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("MP_Thogn") : null;
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Thogn: a cairn asked for him but he is not in this world's prefab list, so nobody came. The log from startup says why.");
                return;
            }

            float distance = Thogn.ArriveFrom;
            // Fallback spot within three metres on each axis of the stone, used as is when
            // ArriveFrom is 0.5 or less.
            Vector3 at = stone + new Vector3(UnityEngine.Random.Range(-3f, 3f), 0f, UnityEngine.Random.Range(-3f, 3f));
            if (distance > 0.5f)
            {
                // Up to twelve random bearings on a circle of radius ArriveFrom; each candidate
                // replaces at, so when none is level enough the twelfth is used. With distance 40
                // and bearing 0 the candidate is stone plus (40, 0, 0).
                for (int i = 0; i < 12; i++)
                {
                    float bearing = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
                    Vector3 candidate = stone + new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing)) * distance;
                    float ground = ServerFar.Ground(candidate);
                    at = candidate;

                    // Prefer a spot whose ground is near the stone's height.
                    if (Mathf.Abs(ground - stone.y) < 5f)
                    {
                        break;
                    }
                }
            }
            // Candidates keep the stone's height, so this lifts the spot onto ground above it but
            // never lowers it.
            at.y = Mathf.Max(at.y, ServerFar.Ground(at));
            // Close arrivals face a random way; far ones face the stone along a flattened
            // direction.
            Quaternion rotation = distance <= 0.5f
                ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)
                : Quaternion.LookRotation(GravejarlAltar.Flat(stone - at));

            BossFx.Everyone(Rising, at);
            BossFx.Everyone(Stirring, at);

            // Walking means he is stood where he is put, aimed at the cairn.
            GameObject thogn = BossOrigin.Raise(prefab, at, rotation);
            BossTales.Tell("thogn_rise");
            // When Raise returns null only the log below reports it.
            if (thogn != null)
            {
                // From afar he walks to the stone; arriving beside it, he hunts players straight
                // away.
                if (distance > 0.5f)
                {
                    GravejarlAltar.Walk(thogn, stone, "Thogn");
                }
                else
                {
                    MonsterAI ai = thogn.GetComponent<MonsterAI>();
                    if (ai != null)
                    {
                        ai.SetHuntPlayer(true);
                    }
                }
            }
            Plugin.Log.LogInfo("Thogn comes out of the mist " + Mathf.RoundToInt(distance) + " m from the Quiet Cairn at " + at.ToString("F0") + (thogn != null ? "." : ", but the game would not make him."));
        }

        internal static string HoverLine(RuneStone stone)
        {
            // Empty text when the setting is off or the stone is not the altar, so other stones'
            // hover lines are left alone.
            if (!Thogn.On || !IsAltar(stone))
            {
                return "";
            }
            if (!BossTales.Fallen("defeated_queen"))
            {
                return Loc.T("thogn_altar_unfallen_hover");
            }
            return Loc.T("thogn_altar_hover");
        }
    }
}
