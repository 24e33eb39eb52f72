/*
 * Adds a craftable Torn Ledger and a plains location, the Reckoning Stone. Offering a ledger at
 * that stone asks the server to raise Bokr. Register builds the ledger from the game's
 * GoblinTotem. Only once the ledger is added does Register hook Apply to recipe toggling and
 * RegisterPlace to the game's locations becoming available, so the stone exists only alongside the
 * ledger. Offer checks on the client, spends one ledger and sends the stone's centre to OnSummon,
 * by routed RPC or by a direct call on the server. OnSummon checks again and raises the boss. The
 * static flags _made and _placed keep each registration to one successful run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// All state is static, so one cooldown and one recipe reference are shared by every altar and
    /// every player on this instance.
    /// </summary>
    internal static class BokrAltar
    {
        /// <summary>
        /// The key BossTales.Fallen is asked about: Offer and HoverLine gate on it, and OnSummon
        /// gates on it only while BossProgress.On is false.
        /// </summary>
        private const string Unlock = "defeated_goblinking";
        /// <summary>
        /// IsLedger matches inventory items against this name, and RegisterPlace loads the
        /// open-book mesh from the bundle under the same name.
        /// </summary>
        internal const string LedgerName = "MP_TornLedger";
        /// <summary>
        /// Offer invokes the routed RPC of this name on the server peer when this instance is not
        /// the server.
        /// </summary>
        internal const string SummonRpc = "CysaRa_BokrSummon";

        /// <summary>
        /// Used both as the location container's name and as the location's Group.
        /// </summary>
        internal const string LocationName = "MP_BokrAltar";
        /// <summary>
        /// Written into the built stone's RuneStone.m_label; IsAltar recognises the altar by this
        /// label alone.
        /// </summary>
        internal const string Label = "MP_Altar_Bokr";
        internal const string PinToken = "bokr_altar_pin";
        private const string LedgerBase = "GoblinTotem";
        private const string LedgerIcon = "MP_BokrIcon_TornLedger";
        /// <summary>
        /// The effect played for everyone at the spot where Bokr is raised, just before he is made.
        /// </summary>
        private const string Rising = "vfx_spawn";
        /// <summary>
        /// Seconds after an accepted offer during which this instance refuses further offers.
        /// </summary>
        private const float AskEvery = 10f;
        /// <summary>
        /// Radius in metres within which a living MP_Bokr blocks another summon, on both client and
        /// server.
        /// </summary>
        private const float AlreadyReach = 120f;

        /// <summary>
        /// Taken from the item's recipe after a successful add. It stays null when the item has no
        /// recipe, and then Apply does nothing.
        /// </summary>
        private static Recipe _recipe;
        /// <summary>
        /// Set only after AddItem succeeds, so an early return or a failed add leaves Register
        /// callable again.
        /// </summary>
        private static bool _made;
        /// <summary>
        /// Set before any step of RegisterPlace can fail, so a failed build is never retried.
        /// </summary>
        private static bool _placed;
        /// <summary>
        /// Time.time before which Offer refuses with the wait message. It starts at 0, so the first
        /// offer is never held back.
        /// </summary>
        private static float _nextAsk;

        /// <summary>
        /// Builds and adds the ledger item, then hooks recipe toggling and location registration.
        /// Without a GoblinTotem prefab it returns before anything is hooked, so the Reckoning
        /// Stone is never registered either.
        /// </summary>
        internal static void Register()
        {
            if (_made) return;
            if (PrefabManager.Instance.GetPrefab(LedgerBase) == null)
            {
                Plugin.Log.LogWarning("The game has no GoblinTotem to shape a Torn Ledger from, so Bokr can only be raised from the console.");
                return;
            }

            // Crafted one at a time at the artisan station from level 1.
            var config = new ItemConfig();
            config.Name = Loc.Token("bokr_ledger_name");
            config.Description = Loc.Token("bokr_ledger_desc");
            config.CraftingStation = "piece_artisanstation";
            config.MinStationLevel = 1;
            config.Amount = 1;
            config.Requirements = new[]
            {
                // a piece of the goblin (the game's own drop)
                new RequirementConfig { Item = "TrophyGoblinBrute", Amount = 1 },
                new RequirementConfig { Item = "BlackMetal", Amount = 10 },
                new RequirementConfig { Item = "LinenThread", Amount = 20 },
                new RequirementConfig { Item = "Needle", Amount = 20 },
                new RequirementConfig { Item = "Tar", Amount = 10 }
            };
            // The ledger is a clone of GoblinTotem named LedgerName, which is what IsLedger later
            // compares against.
            var item = new CustomItem(LedgerName, LedgerBase, config);

            // Visual changes are made only when the clone produced a prefab.
            if (item.ItemPrefab != null)
            {
                BokrPrize.Wear(item.ItemPrefab, LedgerName);

                // The true argument includes inactive lights. Every light becomes orange and is
                // placed 0.25 above its parent.
                foreach (var ember in item.ItemPrefab.GetComponentsInChildren<Light>(true))
                {
                    ember.color = new Color(1f, 0.55f, 0.2f, 1f);
                    ember.transform.localPosition = new Vector3(0f, 0.25f, 0f);
                }
                // any rising from the prefab's own attach object lands at the open page
                var risen = item.ItemPrefab.transform.Find("attach/Particles");
                // Moved only if the prefab has that child path.
                if (risen != null) risen.localPosition = new Vector3(0f, -0.1f, 0f);
            }

            // Icon and stack size are set only when the whole item-data chain exists.
            if (item.ItemDrop != null && item.ItemDrop.m_itemData != null && item.ItemDrop.m_itemData.m_shared != null)
            {
                var icon = Bundles.Sprite("cysara_bokr.bundle", LedgerIcon);
                // Without the bundle sprite, the icons cloned from GoblinTotem stay.
                if (icon != null) item.ItemDrop.m_itemData.m_shared.m_icons = new[] { icon };
                // the ledger stacks up to five
                item.ItemDrop.m_itemData.m_shared.m_maxStackSize = 5;
            }

            // The events are subscribed only on success, so a failed add leaves no recipe toggle
            // and no location behind.
            if (ItemManager.Instance.AddItem(item))
            {
                _made = true;
                // item.Recipe may be null, in which case _recipe stays null.
                _recipe = item.Recipe != null ? item.Recipe.Recipe : null;
                ConfigSync.Changed += Apply;
                ItemManager.OnItemsRegistered += Apply;
                ZoneManager.OnVanillaLocationsAvailable += RegisterPlace;
                // Applied at once so the recipe matches the current Bokr.On before either event
                // fires.
                Apply();
                Plugin.Log.LogInfo("The Torn Ledger is ready, shaped on the game's GoblinTotem: bound at an artisan table from a Fuling berserker trophy, ten black metal, twenty linen thread, twenty needles and ten tar, then laid on the Reckoning Stone, a marked stone ringed with Fuling stakes on the plains, to call Bokr the Ledger-Eater.");
            }
            else
            {
                Plugin.Log.LogWarning("The Torn Ledger could not be added to the game, so Bokr can only be raised from the console.");
            }
        }

        /// <summary>
        /// Enables the ledger recipe exactly while Bokr.On is true. It runs on config sync changes,
        /// after items register and once at registration.
        /// </summary>
        internal static void Apply()
        {
            if (_recipe != null) _recipe.m_enabled = Bokr.On;
        }

        // the one stone dedicated to him, by its own label
        private static bool IsAltar(RuneStone stone)
        {
            return stone != null && stone.m_label == Label;
        }

        /// <summary>
        /// Matches by the drop prefab's name, so any ledger item counts whatever its other data.
        /// </summary>
        private static bool IsLedger(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == LedgerName;
        }

        /// <summary>
        /// Returns the first ledger in inventory order, or null when the player, inventory or item
        /// list is missing.
        /// </summary>
        private static ItemDrop.ItemData FindLedger(Player player)
        {
            var inventory = player != null ? player.GetInventory() : null;
            var all = inventory != null ? inventory.GetAllItems() : null;
            if (all == null) return null;
            foreach (var it in all)
            {
                if (IsLedger(it)) return it;
            }
            return null;
        }

        // is Bokr already stood near the stone, so one ledger is not two of him
        private static bool Standing(Vector3 near)
        {
            // First scans locally known characters for a living MP_Bokr closer than 120 m. Only if
            // none is found is ServerFar asked with the same prefab and radius.
            foreach (var c in Character.GetAllCharacters())
            {
                if (c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == "MP_Bokr" &&
                    Vector3.Distance(c.transform.position, near) < AlreadyReach) return true;
            }
            return ServerFar.Standing("MP_Bokr", near, AlreadyReach);
        }


        // a ledger laid on the altar: taken and the summon asked of the server, or kept
        // with a message saying why
        internal static bool Offer(Player player, RuneStone stone, ItemDrop.ItemData item)
        {
            // Returns false when this is not the altar's business (no player, another stone, no
            // ledger). Returns true once the offer has been answered, with or without taking the
            // ledger.
            if (player == null || !IsAltar(stone)) return false;
            // a given item counts only if it is the ledger; with none given the
            // inventory is searched
            var ledger = item != null ? (IsLedger(item) ? item : null) : FindLedger(player);
            if (ledger == null) return false;

            // With the boss off and nothing held out, the call returns false with no message,
            // unlike the case with an item given.
            if (!Bokr.On && item == null) return false;

            // While the boss is on, the unlock check comes first, so a player without the unlock
            // is told so before any standing or cooldown check.
            if (Bokr.On && !BossTales.Fallen(Unlock))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("bokr_altar_unfallen"));
                return true;
            }
            // Reached only with the boss off and a ledger held out. The ledger is kept, and the
            // log adds the multiplayer note when in a remote session.
            if (!Bokr.On)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("bokr_altar_off"));
                Plugin.Log.LogInfo("Bokr: a Torn Ledger was laid on the Reckoning Stone but the Bokr boss setting reads off here" + (ConfigSync.RemoteSession ? ", which in multiplayer is the server's cysara.cfg" : "") + ", so it was kept.");
                return true;
            }
            // Checked at the stone itself, while OnSummon checks again at the centre it receives.
            if (Standing(stone.transform.position))
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("bokr_altar_already"));
                return true;
            }
            // No ledger is taken while the cooldown runs. For example, after an offer accepted at
            // Time.time 100, offers are refused until 110.
            if (Time.time < _nextAsk)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T("bokr_altar_wait"));
                return true;
            }

            var inventory = player.GetInventory();
            // If removal fails, the call still counts as handled, but no cooldown is started and
            // nothing is sent.
            if (inventory == null || !inventory.RemoveOneItem(ledger)) return true;
            // The cooldown starts only once a ledger has actually been removed.
            _nextAsk = Time.time + AskEvery;

            // the place it is called from: the stone's parent, or the stone itself
            var center = stone.transform.parent != null ? stone.transform.parent.position : stone.transform.position;
            // The package carries only the centre vector, which OnSummon reads back as its one
            // value.
            var package = new ZPackage();
            package.Write(center);
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                package.SetPos(0);
                OnSummon(ZNet.GetUID(), package);
            }
            else
            {
                var server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
                if (server == null || ZRoutedRpc.instance == null)
                {
                    // there is nobody to make him: the ledger is given back rather than
                    // burnt on an error
                    inventory.AddItem(ledger.m_dropPrefab, 1);
                    player.Message(MessageHud.MessageType.Center, Loc.T("bokr_altar_noserver"));
                    return true;
                }
                // Routed to the server peer's uid under SummonRpc, which ends in OnSummon on the
                // server.
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, SummonRpc, package);
            }

            // Shown as soon as the request is sent. The server may still refuse, and then only its
            // log says why.
            player.Message(MessageHud.MessageType.Center, Loc.T("bokr_altar_taken"));
            Plugin.Log.LogInfo("Bokr: a Torn Ledger was taken at the Reckoning Stone and Bokr is asked for at " + center.ToString("F0") + ".");
            return true;
        }

        // the server's half, which asks the same questions itself and then raises him
        internal static void OnSummon(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || package == null) return;
            var center = package.ReadVector3();
            if (!Bokr.On)
            {
                Plugin.Log.LogInfo("Bokr: an altar asked for him but the Bokr boss setting is off on this server, so nothing rose.");
                return;
            }
            // This is not the client's check: it refuses only when BossProgress.On is false and
            // the unlock has not fallen.
            if (!BossProgress.On && !BossTales.Fallen(Unlock))
            {
                Plugin.Log.LogWarning("Bokr: the Reckoning Stone asked for him from " + sender + " but " + Unlock + " is not set in this world, so nothing rose.");
                return;
            }
            if (Standing(center))
            {
                Plugin.Log.LogInfo("Bokr: the Reckoning Stone asked for him from " + sender + " but he is already standing near it, so no second one rose.");
                return;
            }
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("MP_Bokr") : null;
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Bokr: an altar asked for him but he is not in this world's prefab list, so nothing rose. The log from startup says why.");
                return;
            }

            // close by he rises at the stone facing anywhere; further out he rises on a
            // circle and faces the stone
            float arriveFrom = Bokr.ArriveFrom;
            Vector3 place;
            Quaternion face;
            if (arriveFrom <= 0.5f)
            {
                place = center + new Vector3(UnityEngine.Random.Range(-5f, 5f), 0f, UnityEngine.Random.Range(-5f, 5f));
                face = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            }
            else
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                place = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * arriveFrom;
                face = Quaternion.LookRotation(GravejarlAltar.Flat(center - place));
            }
            // The height is only ever raised: when ServerFar.Ground(place) is above place.y, he is
            // lifted to it.
            place.y = Mathf.Max(place.y, ServerFar.Ground(place));
            BossFx.Everyone(Rising, place);
            // Raise may return null. The walk and the log's "walks in" wording then do not apply.
            var ours = BossOrigin.Raise(prefab, place, face);
            BossTales.Tell("bokr_rise");
            // Only a boss raised on the circle is walked in. One raised at the stone already
            // stands there.
            if (ours != null && arriveFrom > 0.5f)
            {
                GravejarlAltar.Walk(ours, center, "Bokr");
            }
            Plugin.Log.LogInfo("Bokr rises " + Mathf.RoundToInt(arriveFrom) + " m from the Reckoning Stone at " + place.ToString("F0") + (ours != null ? (arriveFrom > 0.5f ? " and walks in." : ".") : ", but the game would not make him."));
        }

        /// <summary>
        /// Returns an empty string for any other stone or while the boss is off. Otherwise it gives
        /// the unlock hint until the unlock has fallen, then the normal hover text.
        /// </summary>
        internal static string HoverLine(RuneStone stone)
        {
            if (!Bokr.On || !IsAltar(stone)) return "";
            if (!BossTales.Fallen(Unlock)) return Loc.T("bokr_altar_unfallen_hover");
            return Loc.T("bokr_altar_hover");
        }


        // the Reckoning Stone is laid down as a location of its own, built from the
        // game's own meshes, once the game's locations are available
        private static void RegisterPlace()
        {
            // The flag is set before the first return below, so any early exit still counts as
            // done.
            if (_placed) return;
            _placed = true;

            // Tries the named "stone" child of BossStone_Yagluth first, then the largest mesh of
            // RockDolmen_1, then of MountainGraveStone01. The first one found is used.
            Look find = Take("BossStone_Yagluth", "stone") ?? Take("RockDolmen_1", null) ?? Take("MountainGraveStone01", null);
            if (find == null)
            {
                Plugin.Log.LogWarning("The game has no stone to build the Reckoning Stone from, so Bokr can only be raised from the console.");
                return;
            }
            var root = ZoneManager.Instance.CreateLocationContainer(LocationName);
            // Returns quietly if no container was made. _placed is already true, so no retry
            // happens.
            if (root == null) return;

            // the one marked stone: the game's own stone, scaled to be taller than a man,
            // tilted so it reads as a leaning marked stone rather than a finished plinth
            float dim = Mathf.Max(0.1f, find.Mesh.bounds.size.y);
            var stone = Part(root, "ReckoningStone", find, Vector3.zero, Quaternion.Euler(4f, 0f, -3f),
                Vector3.one * (3.4f / dim), 0.35f, true);
            // The label set here is what IsAltar checks. The random texts are an empty list, so
            // only the fixed text is shown.
            var marked = stone.AddComponent<RuneStone>();
            marked.m_name = Loc.Token("bokr_altar_name");
            marked.m_topic = Loc.Token("bokr_altar_name");
            marked.m_label = Label;
            marked.m_text = Loc.Token("bokr_altar_text");
            marked.m_locationName = "";
            marked.m_randomTexts = new List<RuneStone.RandomRuneText>();

            // a ring of eight goblin stakes around the stone
            int stakes = 0;
            var stake = Take("goblin_pole", "high");
            if (stake != null)
            {
                float[] bearing = { 8f, 52f, 101f, 143f, 190f, 232f, 281f, 323f };
                float[] lean = { 9f, -7f, 12f, -10f, 6f, -12f, 8f, -6f };
                // Positions use sin for x and cos for z, so bearing 0 points along +z. The radius
                // cycles through 5.6, 6.1 and 6.6 by i % 3, and the height scale runs from 0.75 to
                // 0.99 by i % 4. For stake 4, the radius is 6.1, the height scale is 0.75, and the
                // sideways tilt lean[7] is -6.
                for (int i = 0; i < bearing.Length; i++)
                {
                    float angle = bearing[i] * Mathf.Deg2Rad;
                    float ring = 5.6f + 0.5f * (i % 3);
                    var at = new Vector3(Mathf.Sin(angle) * ring, 0f, Mathf.Cos(angle) * ring);
                    Part(root, "Stake" + i, stake, at, Quaternion.Euler(lean[i], bearing[i], lean[(i + 3) % 8]),
                        new Vector3(1.3f, 0.75f + 0.08f * (i % 4), 1.3f), 0.5f, true);
                    stakes++;
                }
            }

            // three of the game's goblin banners around the ring
            int banners = 0;
            var banner = Take("goblin_banner", "high");
            if (banner != null)
            {
                float[] bearing = { 30f, 165f, 255f };
                for (int i = 0; i < bearing.Length; i++)
                {
                    // At yaw bearing, a piece's forward already points away from the centre along
                    // this same direction, so adding 180 turns each banner to face the stone from
                    // 4.3 m out.
                    float angle = bearing[i] * Mathf.Deg2Rad;
                    var at = new Vector3(Mathf.Sin(angle) * 4.3f, 0f, Mathf.Cos(angle) * 4.3f);
                    Part(root, "Banner" + i, banner, at, Quaternion.Euler(0f, bearing[i] + 180f, i == 1 ? 6f : -4f),
                        Vector3.one * 1.15f, 0.12f, true);
                    banners++;
                }
            }

            // two of the game's own totem poles beside the stone
            var pole = Take("goblin_totempole", "high");
            if (pole != null)
            {
                Part(root, "Totem0", pole, new Vector3(-2.6f, 0f, 1.9f), Quaternion.Euler(0f, 128f, 5f), Vector3.one * 1.2f, 0.1f, true);
                Part(root, "Totem1", pole, new Vector3(2.7f, 0f, 1.6f), Quaternion.Euler(0f, 236f, -6f), Vector3.one * 1.2f, 0.1f, true);
            }

            // the mod's own ledger mesh, lying open at the stone's foot
            var bundlePrefab = Bundles.Prefab("cysara_bokr.bundle", LedgerName);
            var bundleFilter = bundlePrefab != null ? bundlePrefab.GetComponent<MeshFilter>() : null;
            var bundleRend = bundlePrefab != null ? bundlePrefab.GetComponent<MeshRenderer>() : null;
            if (bundleFilter != null && bundleRend != null)
            {
                var book = new Look
                {
                    Mesh = bundleFilter.sharedMesh,
                    Materials = bundleRend.sharedMaterials,
                    Layer = stone.layer
                };
                Part(root, "OpenLedger", book, new Vector3(0.3f, 0f, 1.75f), Quaternion.Euler(0f, 24f, 0f),
                    Vector3.one * 2.4f, 0f, false);
            }

            // Up to five stones across the plains within 9500 m of the world centre, at least 1500
            // m apart, on ground varying by no more than 2 m and at an altitude of at least 2.
            var cfg = new LocationConfig
            {
                Biome = Heightmap.Biome.Plains,
                Quantity = 5,
                MinDistance = 0f,
                MaxDistance = 9500f,
                MinDistanceFromSimilar = 1500f,
                ExteriorRadius = 8f,
                ClearArea = true,
                RandomRotation = true,
                SlopeRotation = false,
                MinTerrainDelta = 0f,
                MaxTerrainDelta = 2f,
                MinAltitude = 2f,
                InForest = false,
                Group = LocationName,
                IconAlways = false,
                IconPlaced = false
            };
            var custom = new CustomLocation(root, false, cfg);
            // no random damage on the pieces of the place
            if (custom.Location != null) custom.Location.m_applyRandomDamage = false;
            if (!ZoneManager.Instance.AddCustomLocation(custom))
            {
                Plugin.Log.LogWarning("The Reckoning Stone could not be added to the world's places, so Bokr can only be raised from the console.");
                return;
            }
            Plugin.Log.LogInfo("Replay boss altars: the Reckoning Stone is registered for the plains, a marked stone with " + stakes + " Fuling stakes, " + banners + " banners and two totem poles around it and a torn ledger at its foot.");
        }

        // one of the game's own meshes from a prefab: the one on the named child, or
        // with no name the biggest by volume among all the prefab's meshes
        private static Look Take(string source, string child)
        {
            var prefab = PrefabManager.Instance.GetPrefab(source);
            if (prefab == null) return null;
            MeshFilter best = null;
            float bestScore = 0f;
            foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(false))
            {
                var mesh = filter != null ? filter.sharedMesh : null;
                var rend = filter != null ? filter.GetComponent<MeshRenderer>() : null;
                if (mesh == null || rend == null || rend.sharedMaterials == null || rend.sharedMaterials.Length == 0) continue;
                if (child != null && filter.gameObject.name != child) continue;
                var extent = mesh.bounds.size;
                var score = extent.x * extent.y * extent.z;
                if (best == null || score > bestScore) { best = filter; bestScore = score; }
            }
            if (best == null) return null;
            return new Look
            {
                Mesh = best.sharedMesh,
                Materials = best.GetComponent<MeshRenderer>().sharedMaterials,
                Layer = best.gameObject.layer
            };
        }

        // one mesh in the location, stood with its lowest corner on the ground beneath
        // it; solid pieces take the static_solid layer and a box collider
        private static GameObject Part(GameObject parent, string name, Look look, Vector3 at,
            Quaternion lay, Vector3 scale, float sink, bool solid)
        {
            var piece = new GameObject(name);
            piece.transform.SetParent(parent.transform, false);
            piece.layer = look.Layer;
            // A solid piece takes static_solid when that layer exists. Otherwise it keeps the
            // source mesh's layer.
            int wall = LayerMask.NameToLayer("static_solid");
            if (solid && wall >= 0) piece.layer = wall;
            var bounds = look.Mesh.bounds;

            // the mesh's centre above the floor is moved to the spot on the ground,
            // rather than its pivot
            var anchor = bounds.center;
            anchor.y = 0f;
            // Removes the rotated, scaled horizontal offset of the bounds centre, so a mesh whose
            // pivot is off-centre still stands at `at`.
            var position = at - lay * Vector3.Scale(anchor, scale);

            piece.transform.localRotation = lay;
            piece.transform.localScale = scale;
            var filter = piece.AddComponent<MeshFilter>();
            filter.sharedMesh = look.Mesh;
            var rend = piece.AddComponent<MeshRenderer>();
            rend.sharedMaterials = look.Materials;

            // collision is a box of the mesh's own bounds
            if (solid)
            {
                // The collider uses the mesh's local bounds, so the piece's scale and rotation
                // apply to it as they do to the mesh.
                var box = piece.AddComponent<BoxCollider>();
                box.center = bounds.center;
                box.size = bounds.size;
            }

            // sink whichever corner reaches lowest, so the piece's low end is on the
            // ground however it is tilted
            float lowest = float.MaxValue;
            // The eight corners come from the three low bits of i choosing min or max on x, y and
            // z. Each corner is rotated and scaled into place to find the lowest point.
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? bounds.min.x : bounds.max.x,
                    (i & 2) == 0 ? bounds.min.y : bounds.max.y, (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                lowest = Mathf.Min(lowest, (position + lay * Vector3.Scale(corner, scale)).y);
            }
            // This cancels at.y, leaving the lowest corner at -sink. For example, an unrotated
            // mesh at scale 1 with bounds min y of -0.5 and a sink of 0.35 ends with position.y =
            // 0.15.
            position.y -= lowest + sink;
            piece.transform.localPosition = position;
            return piece;
        }

        /// <summary>
        /// The mesh, materials and layer that Take or the book setup hand to Part.
        /// </summary>
        private sealed class Look
        {
            public Mesh Mesh;
            public Material[] Materials;
            public int Layer;
        }
    }
}
