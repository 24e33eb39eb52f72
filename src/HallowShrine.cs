using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CysaRa.Content
{
    // The Hallow Shrine. A jack-o'-turnip stand in the hammer. You lay a head on its stone at night
    // and ask the Hallow King to come. When nothing comes, the head goes back into your pouch.
    //
    // It waits to be asked. The client decides every refusal it can see before anything is taken.
    // The server settles the rest and answers on the shrine's own channel.
    internal static class HallowShrine
    {
        /// <summary>
        /// Only one biome is allowed. Belongs tests it with a bitwise AND, so a spot read as a mix
        /// of biomes that includes this one still counts.
        /// </summary>
        internal const Heightmap.Biome Home = Heightmap.Biome.BlackForest;

        // Saying the words costs the head, so they are not spammable past a moment.
        internal const float AskEvery = 3;

        // How long one spoken request is waited on before the head goes back.
        internal const float AnswerWithin = 8f;

        /// <summary>
        /// Tried in order, and the first one the game has is used, so the shrine's footprint and
        /// its collider come from that stone.
        /// </summary>
        internal static readonly string[] Bases =
        {
            "stone_floor_2x2",
            "stone_wall_2x1",
            "stone_wall_1x1"
        };

        /// <summary>
        /// Only pieces that registered are held here. Apply switches each of them on or off.
        /// </summary>
        private static readonly List<Piece> Pieces = new List<Piece>();

        private static bool _made;
        private static float _nextAsk;
        private static bool _waiting;
        private static ZDOID _waitingFor = ZDOID.None;
        private static float _deadline;
        private static Vector3 _lookedFrom;
        /// <summary>
        /// This starts in the past so that the first call to Seen always looks, whatever Time.time
        /// is at start-up.
        /// </summary>
        private static float _lookedAt = -10f;
        private static bool _lookedSaw;

        // Set while a head has been taken out of the pouch for a request that has not been answered yet.
        private static bool _taken;

        /// <summary>
        /// Runs once. _made is only set after the piece is in the hammer, so an earlier failure
        /// leaves it unset and a later call tries again. Each failure leaves a warning and no
        /// shrine.
        /// </summary>
        internal static void Register()
        {
            if (_made)
            {
                return;
            }

            // The shrine is shaped from the first of these stones that the game has.
            string baseName = null;
            foreach (string found in Bases)
            {
                if (PrefabManager.Instance.GetPrefab(found) != null)
                {
                    baseName = found;
                    break;
                }
            }

            if (baseName == null)
            {
                Plugin.Log.LogWarning("Found no stone piece to shape the Hallow Shrine from, so the Hallow King can only be called by an admin.");
                return;
            }

            GameObject shrine = PrefabManager.Instance.CreateClonedPrefab("MP_HallowShrine", baseName);
            Piece piece = shrine != null ? shrine.GetComponent<Piece>() : null;
            if (piece == null)
            {
                Plugin.Log.LogWarning("Could not shape the Hallow Shrine from " + baseName + ", so the Hallow King can only be called by an admin.");
                return;
            }

            // The copy keeps whatever could be used on the stone it came from. That is stripped so
            // that the shrine's own altar is the only thing that answers.
            foreach (Interactable piling in shrine.GetComponentsInChildren<Interactable>(true))
            {
                MonoBehaviour part = piling as MonoBehaviour;
                if (part != null && !(piling is Altar))
                {
                    // This is immediate rather than deferred, so that GetComponent<Altar> below
                    // and the copy handed to Jotunn no longer carry the old interactable.
                    Object.DestroyImmediate(part);
                }
            }

            if (shrine.GetComponent<Altar>() == null)
            {
                shrine.AddComponent<Altar>();
            }

            piece.m_onlyInBiome = Home;
            // With ground-only turned off, the shrine can be set on built floors as well as bare
            // ground. Refusing water still applies.
            piece.m_groundOnly = false;
            piece.m_noInWater = true;
            string look = Dress(shrine) ? "its own model" : "vanilla stone, pillars and jack-o'-turnips";

            Sprite icon = Bundles.Sprite("mp_hallow.bundle", "MP_HallowIcon_Shrine");
            CustomPiece custom = new CustomPiece(shrine, false, new PieceConfig
            {
                Name = Loc.Token("hallow_shrine_name"),
                Description = Loc.Token("hallow_shrine_desc"),
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                // Laid down rather than set next to a fire.
                CraftingStation = "",
                Icon = icon,
                Requirements = new[]
                {
                    new RequirementConfig { Item = "Stone", Amount = 20, Recover = true },
                    new RequirementConfig { Item = "BoneFragments", Amount = 10, Recover = true },
                    new RequirementConfig { Item = "MP_HallowPumpkin", Amount = 3, Recover = true }
                }
            });

            if (!PieceManager.Instance.AddPiece(custom))
            {
                Plugin.Log.LogWarning("The Hallow Shrine could not be added to the hammer, so the Hallow King can only be called by an admin.");
                return;
            }

            _made = true;
            // Jotunn may hand back a different Piece than the one on the clone, so the biome and
            // water rules are written onto the piece that is actually registered. Only that piece
            // is listed for Apply.
            if (custom.Piece != null)
            {
                custom.Piece.m_onlyInBiome = Home;
                custom.Piece.m_noInWater = true;
                custom.Piece.m_craftingStation = null;
                Pieces.Add(custom.Piece);
            }

            // Apply is hooked to settings sync and to piece registration as well as called now,
            // because the event setting can arrive from the server after this runs.
            ConfigSync.Changed += Apply;
            PieceManager.OnPiecesRegistered += Apply;
            Apply();

            Plugin.Log.LogInfo("The Hallow Shrine is in the hammer while Hallow Hunt is on, shaped from "
                + baseName + " with " + look + ". It only stands in the Black Forest.");
        }

        // Lined up with the settings, so the pieces do not show until the event is on.
        internal static void Apply()
        {
            bool show = HallowHunt.On;
            foreach (Piece piece in Pieces)
            {
                if (piece != null)
                {
                    piece.m_enabled = show;
                }
            }
        }

        // The prefab name is what is read here, because it does not depend on localization having
        // finished when this is asked.
        internal static bool IsShrine(Piece piece)
        {
            // This has to match the name passed to CreateClonedPrefab above. Renaming one without
            // the other makes every shrine fail this test.
            return piece != null && global::Utils.GetPrefabName(piece.gameObject) == "MP_HallowShrine";
        }

        internal static bool Belongs(Vector3 spot)
        {
            return (Heightmap.FindBiome(spot) & Home) != 0;
        }

        internal static string Hover(Vector3 at)
        {
            string text = Loc.T("hallow_shrine_name");
            if (!HallowHunt.On)
            {
                text += "\n" + Loc.T("hallow_shrine_off");
            }
            else
            {
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("hallow_shrine_hover");
                // This looks directly on each hover. The result is not cached through Seen.
                if (HallowKing.Standing(at, 120f) || HallowKingSummon.Near(at, 120f))
                {
                    text += "\n" + Loc.T("hallow_shrine_already");
                }
            }

            text += "\n[<color=yellow><b>$KEY_AltPlace</b></color> + <color=yellow><b>$KEY_Use</b></color>] $piece_rune_read";
            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }

        // Whether the Hallow King stands near a spot. The result is kept for a second, as long as
        // the spot does not move.
        private static bool Seen(Vector3 at)
        {
            // A new look is taken after one second has passed, or as soon as the spot moves by
            // more than one unit. Otherwise the last result is given back. For example, a look at
            // t = 5.0 is reused until t = 6.0 for the same stone.
            if (Time.time >= _lookedAt + 1f || Vector3.Distance(at, _lookedFrom) > 1f)
            {
                _lookedAt = Time.time;
                _lookedFrom = at;
                _lookedSaw = HallowKing.Standing(at, 120f) || HallowKingSummon.Near(at, 120f);
            }

            return _lookedSaw;
        }

        // The offer. Check what can be seen and put right before asking, because the server
        // decides the rest and has nothing to say back for the refusals decided here.
        internal static bool Offer(Player player, Altar altar, ItemDrop.ItemData item)
        {
            // False only here, so the game treats a missing player or altar as not handled. Every
            // other refusal returns true, because the use was taken and explained.
            if (player == null || altar == null)
            {
                return false;
            }

            if (!HallowHunt.On)
            {
                Tell(player, "hallow_shrine_off");
                return true;
            }

            // The head offered by hand is used only if it really is a head. Otherwise the
            // inventory is searched. A head is required before the unlock, night and nearby-king
            // checks, so the message asks for a head first.
            ItemDrop.ItemData head = item != null && HallowLoot.IsHead(item) ? item : HallowLoot.FindHead(player);
            if (head == null)
            {
                Tell(player, "hallow_shrine_need");
                return true;
            }

            if (!HallowHunt.Unlocked)
            {
                Tell(player, "hallow_shrine_unfallen");
                return true;
            }

            if (!EnvMan.IsNight())
            {
                Tell(player, "hallow_shrine_day");
                return true;
            }

            Vector3 at = altar.transform.position;
            if (HallowKing.Standing(at, 120f) || HallowKingSummon.Near(at, 120f))
            {
                Tell(player, "hallow_shrine_already");
                return true;
            }

            // Only one request can be open at a time, and they are spaced AskEvery (3) seconds
            // apart, even after the earlier one has been answered.
            if (_waiting || Time.time < _nextAsk)
            {
                Tell(player, "hallow_shrine_wait");
                return true;
            }

            // The shrine is named to the server by its ZDO, so a shrine that has none cannot be asked for.
            ZDOID key = altar.Id;
            if (key.IsNone())
            {
                Tell(player, "hallow_shrine_noserver");
                return true;
            }

            // The head is taken only after every check on this side has passed. FindHead runs
            // again inside Take, so the item found above is never removed directly.
            if (!Take(player))
            {
                Tell(player, "hallow_shrine_need");
                return true;
            }

            // The waiting state is set before Ask, so an answer that arrives at once is still
            // matched. When Ask fails, the same state is undone and the head is returned.
            _nextAsk = Time.time + AskEvery;
            _waiting = true;
            _waitingFor = key;
            _deadline = Time.time + AnswerWithin;
            if (!HallowKingSummon.Ask(key, at, 1))
            {
                _waiting = false;
                Back(player);
                Tell(player, "hallow_shrine_noserver");
            }

            return true;
        }

        // Ticked off the shrine itself rather than a player's update, so an answer that never
        // comes still gets the head back and the stone says something.
        internal static void Timeout()
        {
            // Does nothing until the 8 second window has closed. Every Altar's Update calls this,
            // but _waiting is cleared the first time, so the head is returned only once.
            if (!_waiting || Time.time < _deadline)
            {
                return;
            }

            _waiting = false;
            _waitingFor = ZDOID.None;
            Back(Player.m_localPlayer);
            Tell(Player.m_localPlayer, "hallow_shrine_noserver");
        }

        internal static void Answer(long target, int answer, ZDOID shrine)
        {
            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (routed == null)
            {
                return;
            }

            // The leading 1 marks the format version. OnAnswer drops any package whose first int
            // is not 1.
            ZPackage package = new ZPackage();
            package.Write(1);
            package.Write(answer);
            package.Write(shrine);
            routed.InvokeRoutedRPC(target, "MP_HallowShrineAnswer", package);
        }

        internal static void OnAnswer(long sender, ZPackage package)
        {
            if (package == null || !HallowKingSummon.FromServer(sender))
            {
                return;
            }

            int answer;
            ZDOID shrine;
            try
            {
                // A package that is short or malformed throws while it is read. It is dropped in
                // silence, and the request stays open until Timeout.
                if (package.ReadInt() != 1)
                {
                    return;
                }

                answer = package.ReadInt();
                shrine = package.ReadZDOID();
            }
            catch (Exception)
            {
                return;
            }

            // An answer for a stone asked before is nobody's here.
            if (!_waiting || shrine != _waitingFor)
            {
                return;
            }

            // The request is cleared before Heard runs, so a second answer for the same shrine is
            // ignored.
            _waiting = false;
            _waitingFor = ZDOID.None;
            Player player = Player.m_localPlayer;
            Tell(player, Heard(player, answer));
        }

        // What the answer says, and the head back when nothing went to be fought.
        internal static string Heard(Player player, int answer)
        {
            // Every answer other than 0 returns the head. This includes unknown codes, which fall
            // to the default message. Code 0 means the head was used, so _taken is cleared and
            // Back cannot return it later.
            if (answer != 0)
            {
                Back(player);
            }

            switch (answer)
            {
                case 0: _taken = false; return "hallow_shrine_taken";
                case 1: return "hallow_shrine_off";
                case 2: return "hallow_shrine_unfallen";
                case 3: return "hallow_shrine_day";
                case 4: return "hallow_shrine_already";
                default: return "hallow_shrine_back";
            }
        }

        // Takes one head out of the pouch to be laid. RemoveOneItem does the whole job on one
        // pouch, so a stack is cut down by one and an unstacked pickup goes outright.
        internal static bool Take(Player player)
        {
            ItemDrop.ItemData head = HallowLoot.FindHead(player);
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (head == null || inventory == null)
            {
                return false;
            }

            // _taken records whether a head really left the inventory. Back only gives one back
            // when it is set.
            _taken = inventory.RemoveOneItem(head);
            return _taken;
        }

        // Gives back what Take removed when nothing came to be fought. The head goes into the
        // inventory, or is dropped in front of the player when it does not fit.
        internal static void Back(Player player)
        {
            if (!_taken)
            {
                return;
            }

            // The flag is cleared before the checks that follow, so a head can be lost, and not
            // returned, if there is no player or prefab or the season is closed. It is never
            // returned twice.
            _taken = false;
            GameObject head = HallowLoot.Find("MP_HallowLostHead");
            if (player == null || head == null || !HallowSeason.Open)
            {
                return;
            }

            Inventory inventory = player.GetInventory();
            // A non-null result means the head went into the inventory. Otherwise it is dropped
            // 1.2 up and 0.6 in front of the player.
            if (inventory != null && inventory.AddItem(head.name, 1, 1, 0, 0, "", false, false) != null)
            {
                return;
            }

            Object.Instantiate(head, player.transform.position + Vector3.up * 1.2f + player.transform.forward * 0.6f, Quaternion.identity);
        }

        private static void Tell(Player player, string key)
        {
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, Loc.T(key));
            }
        }

        // The shrine uses its own model when the bundle carries one. Otherwise it is dressed with
        // vanilla stone pillars, a lintel, jack-o'-turnips and bones. Returns whether the bundled
        // model was used.
        private static bool Dress(GameObject shrine)
        {
            GameObject bundled = Bundles.Prefab("mp_hallow.bundle", "MP_HallowShrine");
            if (bundled != null)
            {
                // The pieces it is built from render under what the bundle does, so they are
                // stood down rather than left standing through it.
                foreach (WearNTear wear in shrine.GetComponentsInChildren<WearNTear>(true))
                {
                    // The renderers are turned off with forceRenderingOff rather than destroyed,
                    // so WearNTear keeps its references and the colliders stay in place.
                    Hide(wear.m_new);
                    Hide(wear.m_worn);
                    Hide(wear.m_broken);
                }

                Hide(Child(shrine.transform, "Snow"));

                GameObject display = Object.Instantiate(bundled, shrine.transform);
                display.name = "MP_HallowShrine";
                display.transform.localPosition = Vector3.zero;
                display.transform.localRotation = Quaternion.identity;
                display.transform.localScale = Vector3.one;
                foreach (Transform child in display.GetComponentsInChildren<Transform>(true))
                {
                    // Every child takes the shrine's layer, so the bundled model is hit and
                    // hovered like the stone under it.
                    child.gameObject.layer = shrine.layer;
                }

                return true;
            }

            Look pillar = Take("stone_pillar", "stone_hgih");
            // If the game has no 2x1 wall, the pillar mesh is used as the lintel.
            Look crosspiece = Take("stone_wall_2x1", null) ?? pillar;
            Look head = Take("piece_jackoturnip", null);
            Look bones = Take("BoneFragments", null);

            if (pillar != null)
            {
                Part(shrine, "PostLeft", pillar, new Vector3(-1.05f, -0.5f, -0.8f), Quaternion.Euler(0, 12, 3), new Vector3(0.75f, 1.05f, 0.75f));
                Part(shrine, "PostRight", pillar, new Vector3(1.05f, -0.5f, -0.8f), Quaternion.Euler(-2, -8, -4), new Vector3(0.75f, 1.0f, 0.75f));
            }

            if (crosspiece != null)
            {
                Part(shrine, "Lintel", crosspiece, new Vector3(0f, 1.5f, -0.8f), Quaternion.Euler(0, 0, -2.5f), new Vector3(1.2f, 0.35f, 0.45f));
            }

            if (head != null)
            {
                Part(shrine, "Head0", head, new Vector3(-0.45f, 0.5f, 0.1f), Quaternion.Euler(0, 170, 0), Vector3.one * 1.1f);
                Part(shrine, "Head1", head, new Vector3(0.45f, 0.5f, 0.25f), Quaternion.Euler(0, 200, 0), Vector3.one * 0.9f);
                Part(shrine, "Head2", head, new Vector3(0f, 0.5f, -0.3f), Quaternion.Euler(0, 185, 0), Vector3.one * 1.3f);
            }

            if (bones != null)
            {
                Part(shrine, "Bones0", bones, new Vector3(0.65f, 0.5f, -0.35f), Quaternion.Euler(0, 40, 0), Vector3.one);
                Part(shrine, "Bones1", bones, new Vector3(-0.7f, 0.5f, 0.55f), Quaternion.Euler(0, 130, 0), Vector3.one);
            }

            return false;
        }

        private static Transform Child(Transform root, string name)
        {
            for (int i = 0; i < root.childCount; i++)
            {
                if (root.GetChild(i).name == name)
                {
                    return root.GetChild(i);
                }
            }

            return null;
        }

        private static void Hide(Component part)
        {
            if (part != null)
            {
                Hide(part.gameObject);
            }
        }

        private static void Hide(GameObject part)
        {
            if (part == null)
            {
                return;
            }

            foreach (Renderer renderer in part.GetComponentsInChildren<Renderer>(true))
            {
                renderer.forceRenderingOff = true;
            }
        }

        internal sealed class Look
        {
            public Mesh Mesh;
            public Material[] Materials;
            public Vector3 Scale;
            public Quaternion Turn;
        }

        // The drawn part of a prefab. It is the named child when one is asked for, never the snow,
        // and otherwise the part whose mesh takes the most room.
        internal static Look Take(string source, string child = null)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(source);
            if (prefab == null)
            {
                return null;
            }

            MeshFilter best = null;
            float bestVolume = 0f;
            foreach (MeshFilter part in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = part != null ? part.sharedMesh : null;
                MeshRenderer renderer = part != null ? part.GetComponent<MeshRenderer>() : null;
                if (mesh == null || renderer == null || renderer.sharedMaterials == null || renderer.sharedMaterials.Length == 0)
                {
                    continue;
                }

                if (part.gameObject.name.IndexOf("snow", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    continue;
                }

                if (child != null && part.gameObject.name != child)
                {
                    continue;
                }

                Vector3 size = mesh.bounds.size;
                float volume = size.x * size.y * size.z;
                // Bounds volume is the product of the three sides. For example, a 1 x 2 x 0.5 mesh
                // scores 1. A flat mesh scores 0, but it can still win when it is the only one.
                if (best == null || volume > bestVolume)
                {
                    best = part;
                    bestVolume = volume;
                }
            }

            if (best == null)
            {
                return null;
            }

            // The scale the prefab uses as well, and the turn it keeps, so the copy matches what
            // the game built rather than what the mesh is before that.
            Vector3 height = best.transform.lossyScale;
            Vector3 length = prefab.transform.lossyScale;
            return new Look
            {
                Mesh = best.sharedMesh,
                Materials = best.GetComponent<MeshRenderer>().sharedMaterials,
                Scale = new Vector3(
                    height.x / Mathf.Max(0.0001f, length.x),
                    height.y / Mathf.Max(0.0001f, length.y),
                    height.z / Mathf.Max(0.0001f, length.z)),
                Turn = Quaternion.Inverse(prefab.transform.rotation) * best.transform.rotation
            };
        }

        // One stone on the shrine, with its own object, so it can be laid flat or set on its side.
        // No collider is added here. The pivot is put at the foot of the part, so where it goes is
        // where it sits rather than where the mesh happens to be centred.
        internal static void Part(GameObject shrine, string name, Look look, Vector3 at, Quaternion lay, Vector3 scale)
        {
            GameObject stone = new GameObject(name);
            stone.transform.SetParent(shrine.transform, false);
            stone.layer = shrine.layer;

            // Local bounds are used, so the anchor is the centre of the mesh's base in mesh space.
            // Subtracting it after scaling and turning places that base point at "at".
            Bounds bounds = look.Mesh.bounds;
            Vector3 anchor = bounds.center;
            anchor.y = bounds.min.y;
            // The look's own scale multiplies the requested scale, so the values passed in are
            // relative to how the game draws the source.
            scale = Vector3.Scale(scale, look.Scale);

            stone.transform.localRotation = lay;
            stone.transform.localScale = scale;
            stone.transform.localPosition = at - lay * Vector3.Scale(anchor, scale);

            stone.AddComponent<MeshFilter>().sharedMesh = look.Mesh;
            stone.AddComponent<MeshRenderer>().sharedMaterials = look.Materials;
        }

        // The shrine's interaction. Use offers a head, alt-use reads the lore, and using a head on
        // it offers that head.
        internal sealed class Altar : MonoBehaviour, Hoverable, Interactable
        {
            private ZNetView _view;

            private void Awake()
            {
                _view = GetComponent<ZNetView>();
            }

            private void Update()
            {
                HallowShrine.Timeout();
            }

            internal ZDOID Id
            {
                get
                {
                    if (_view == null)
                    {
                        _view = GetComponent<ZNetView>();
                    }

                    // ZDOID.None is returned when there is no valid network view, and Offer
                    // refuses to ask with it.
                    return _view != null && _view.IsValid() ? _view.GetZDO().m_uid : ZDOID.None;
                }
            }

            public string GetHoverName()
            {
                return Loc.T("hallow_shrine_name");
            }

            public string GetHoverText()
            {
                return HallowShrine.Hover(transform.position);
            }

            public float GetHoverOffset()
            {
                return 0f;
            }

            public bool Interact(Humanoid user, bool hold, bool alt)
            {
                // Only a single press by the local player counts, because the request state in
                // HallowShrine is static and belongs to this client.
                if (hold || !(user is Player player) || player != Player.m_localPlayer)
                {
                    return false;
                }

                if (alt)
                {
                    HallowLore.Read();
                    return true;
                }

                // Offered with whatever head is in the inventory.
                return HallowShrine.Offer(player, this, null);
            }

            public bool UseItem(Humanoid user, ItemDrop.ItemData item)
            {
                Player player = user as Player;
                // A non-head item returns false, so the game treats the item as not accepted.
                return player != null && player == Player.m_localPlayer && HallowLoot.IsHead(item)
                    && HallowShrine.Offer(player, this, item);
            }
        }
    }
}
