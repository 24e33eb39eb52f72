using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    ///     Fills in the pictures our items and pieces came without.
    ///     <para>
    ///         Whenever the object database or the scene wakes, or the local
    ///         player spawns, this looks through what we registered. Items and
    ///         pieces with a picture in our bundles get that one; those with no
    ///         picture, or one that belongs to something that looks different,
    ///         get one drawn from their own mesh.
    ///     </para>
    ///     <para>
    ///         Afterwards, pictures we share with the game or with each other
    ///         are given a variant of their own.
    ///     </para>
    /// </summary>
    [HarmonyPatch]
    internal static class MissingIcons
    {
        /// <summary>How many pictures it makes before giving the rest of a frame back.</summary>
        private const int PerFrame = 2;

        /// <summary>How big each one is drawn, the same on both sides.</summary>
        private const int Size = 128;

        /// <summary>The prefix of the slot markers, which never get a picture of their own.</summary>
        private const string MarkerPrefab = "MP_Legend_Slot";

        /// <summary>The object that runs the pictures one at a time, over a few frames.</summary>
        private static Runner _runner;

        /// <summary>True while a pass is going, so caller re-entering can't start a second one.</summary>
        private static bool _running;

        /// <summary>True if something new turned up while a pass was going, so there is another one.</summary>
        private static bool _again;

        /// <summary>Which ObjectDB the creature gear was last learnt from, so it isn't repeated every time.</summary>
        private static ObjectDB _gearFrom;

        /// <summary>How many prefabs the scene had when the creature gear was last learnt.</summary>
        private static int _gearCount = -1;

        /// <summary>The mods whose registered items and pieces count as ours.</summary>
        private static readonly string[] Owners = { "cysara", "cysara.lodge" };

        /// <summary>The prefixes our prefab names start with.</summary>
        private static readonly string[] Prefixes = { "MP_", "MPL_" };

        /// <summary>Pictures already drawn, by prefab name.</summary>
        private static readonly Dictionary<string, Sprite> Drawn = new Dictionary<string, Sprite>(StringComparer.Ordinal);

        /// <summary>Prefabs that could not be drawn, so they are not tried again.</summary>
        private static readonly HashSet<string> Failed = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Items only creatures carry, which nobody ever sees in an inventory.</summary>
        private static readonly HashSet<string> CreatureGear = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Our prefabs whose picture belongs to something else, so they are drawn anew.</summary>
        private static readonly HashSet<GameObject> Borrowed = new HashSet<GameObject>();

        /// <summary>Pieces asked by other parts of the mod to get a picture of their own, whatever they show now.</summary>
        private static readonly HashSet<GameObject> Wanted = new HashSet<GameObject>();

        /// <summary>Pictures drawn elsewhere for their own thing, which are never repainted.</summary>
        private static readonly HashSet<Sprite> Settled = new HashSet<Sprite>();

        /// <summary>Prefixes of the things that keep the picture they have.</summary>
        private static readonly string[] KeepTheirLook = { "MP_Legend_Slot", "MP_Vault_", "MP_Passive_" };

        /// <summary>Names that come last when two of ours share a picture, so the other keeps it.</summary>
        private static readonly HashSet<string> GivesWay = new HashSet<string>(StringComparer.Ordinal) { "MP_EnchantTable" };

        /// <summary>Whether this item is only ever carried by creatures.</summary>
        internal static bool IsCreatureWeapon(GameObject prefab)
        {
            if (prefab == null) { return false; }

            LearnCreatureGear();
            return CreatureGear.Contains(prefab.name);
        }

        /// <summary>Whether the item with this name is only ever carried by creatures.</summary>
        internal static bool IsCreatureWeapon(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) { return false; }

            LearnCreatureGear();
            return CreatureGear.Contains(prefab);
        }

        /// <summary>Asks for a picture of its own to be drawn for this piece on the next pass.</summary>
        internal static void Want(GameObject prefab)
        {
            if (prefab == null || !Wanted.Add(prefab)) { return; }

            Request();
        }

        /// <summary>Withdraws the ask for a picture of its own, so the piece keeps the one it is given back.</summary>
        internal static void Unwant(GameObject prefab)
        {
            if (prefab == null) { return; }

            Wanted.Remove(prefab);
            Borrowed.Remove(prefab);
        }

        /// <summary>Takes a picture drawn elsewhere for its own thing, so the passes leave it as it is.</summary>
        internal static Sprite Settle(Sprite drawn)
        {
            if (drawn != null) { Settled.Add(drawn); }

            return drawn;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void AfterObjectDB()
        {
            Request();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static void AfterScene()
        {
            Request();
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static void AfterSpawn(Player __instance)
        {
            if (__instance != null && __instance == Player.m_localPlayer) { Request(); }
        }

        /// <summary>Starts a pass, or asks for another one if a pass is already going.</summary>
        private static void Request()
        {
            if (GUIManager.IsHeadless()) { return; }

            if (_running)
            {
                _again = true;
                return;
            }

            try
            {
                if (_runner == null)
                {
                    GameObject host = new GameObject("CysaRa_Icons");
                    // The host survives scene loads, so a pass already under way is not cut off
                    // when the world changes.
                    UnityEngine.Object.DontDestroyOnLoad(host);
                    _runner = host.AddComponent<Runner>();
                }

                _running = true;
                _runner.StartCoroutine(Pass());
            }
            catch (Exception e)
            {
                // If the coroutine could not start, the flag is reset so a later request is not
                // swallowed as a repeat forever.
                _running = false;
                Plugin.Log.LogDebug("Could not start the icon check: " + e.Message);
            }
        }

        /// <summary>Looks through everything, draws what is missing a few at a time, then repaints shared pictures.</summary>
        private static IEnumerator Pass()
        {
            do
            {
                // Cleared before the wait, so a request that lands during the wait or the drawing
                // below sets it again and loops for one more pass.
                _again = false;
                // Waits a real-time second before looking, so the databases the awake hooks fire
                // on have time to fill; realtime keeps it going when the game's time scale is
                // zero.
                yield return new WaitForSecondsRealtime(1f);

                List<GameObject> items = new List<GameObject>();
                List<Piece> pieces = new List<Piece>();
                List<string> wired = new List<string>();
                try
                {
                    // Clearing the remembered database forces creature gear to be learnt afresh on
                    // every pass, since items may have been registered since the last one.
                    _gearFrom = null;
                    Gather(items, pieces, wired);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogDebug("The icon check could not look through everything: " + e.Message);
                }

                List<string> drew = new List<string>();
                List<string> blank = new List<string>();
                List<string> painted = new List<string>();
                int done = 0;

                foreach (GameObject item in items)
                {
                    if (FixItem(item, drew, blank)) { done++; }
                    // Only pictures freshly rendered or tried count here; cached ones cost
                    // nothing, so with PerFrame at 2 a frame holds at most two renders however
                    // many cached ones pass.
                    if (done >= PerFrame)
                    {
                        done = 0;
                        yield return null;
                    }
                }

                foreach (Piece piece in pieces)
                {
                    if (FixPiece(piece, drew, blank)) { done++; }
                    if (done >= PerFrame)
                    {
                        done = 0;
                        yield return null;
                    }
                }

                try
                {
                    Repaint(painted);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogDebug("The icon check could not repaint borrowed icons: " + e.Message);
                }

                if (painted.Count > 0)
                {
                    Plugin.Log.LogInfo($"Icons: gave {painted.Count} borrowed or shared icon(s) a look of their own ({string.Join(", ", painted)}).");
                }

                if (drew.Count > 0 || wired.Count > 0 || blank.Count > 0 || painted.Count > 0)
                {
                    // Drops what other parts of the mod cached about pictures, so they pick up the
                    // ones changed here.
                    ItemIndex.Forget();
                    AdminPanel.ForgetIcons();

                    string drewList = drew.Count > 0 ? " (" + string.Join(", ", drew) + ")" : "";
                    string wiredList = wired.Count > 0 ? " (" + string.Join(", ", wired) + ")" : "";
                    string blankList = blank.Count > 0 ? $", and {blank.Count} have nothing to draw ({string.Join(", ", blank)})" : "";
                    Plugin.Log.LogInfo($"Icons: drew {drew.Count} missing icon(s){drewList}, wired {wired.Count} from the bundles{wiredList}{blankList}.");
                }
            }
            while (_again);

            // Only cleared once no request arrived during the last pass; a request after this line
            // starts a new coroutine.
            _running = false;
        }

        /// <summary>Whether a name starts with one of our prefixes.</summary>
        private static bool Ours(string name)
        {
            if (string.IsNullOrEmpty(name)) { return false; }
            foreach (string prefix in Prefixes)
            {
                if (name.StartsWith(prefix, StringComparison.Ordinal)) { return true; }
            }

            return false;
        }

        /// <summary>The names of every item and piece our mods registered with Jotunn.</summary>
        private static HashSet<string> Registered()
        {
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);

            foreach (string owner in Owners)
            {
                try
                {
                    foreach (CustomItem custom in ModRegistry.GetItems(owner))
                    {
                        if (custom?.ItemPrefab != null) { names.Add(custom.ItemPrefab.name); }
                    }

                    foreach (CustomPiece custom in ModRegistry.GetPieces(owner))
                    {
                        if (custom?.PiecePrefab != null) { names.Add(custom.PiecePrefab.name); }
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogDebug($"Could not read what {owner} registered: {e.Message}");
                }
            }

            return names;
        }

        /// <summary>Gathers what could need a picture drawn for it, and wires the ones our bundles carry.</summary>
        private static void Gather(List<GameObject> items, List<Piece> pieces, List<string> wired)
        {
            ObjectDB db = ObjectDB.instance;
            HashSet<string> registered = Registered();
            List<Piece> all = new List<Piece>();
            HashSet<Piece> seenPieces = new HashSet<Piece>();

            if (db != null && db.m_items != null)
            {
                foreach (GameObject item in db.m_items)
                {
                    ItemDrop.ItemData.SharedData shared = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                    if (shared != null && (Ours(item.name) || registered.Contains(item.name)))
                    {
                        // Creature gear and slot markers are skipped; they are never shown in an
                        // inventory, so no picture is wired or drawn for them.
                        if (!IsCreatureWeapon(item) && !item.name.StartsWith(MarkerPrefab, StringComparison.Ordinal))
                        {
                            // Bundle art wins; an item is only queued for drawing when the bundle
                            // has nothing new for it and its first picture is empty.
                            if (Art.Carries(item.name) && Wire(item, shared)) { wired.Add(item.name); }
                            else if (!Usable(shared.m_icons)) { items.Add(item); }
                        }
                    }

                    // Reads build tables from every item, ours or not, so pieces reached only
                    // through a game hammer's table are also found.
                    PieceTable table = shared?.m_buildPieces;
                    if (table?.m_pieces != null)
                    {
                        foreach (GameObject token in table.m_pieces)
                        {
                            Piece piece = token != null ? token.GetComponent<Piece>() : null;
                            if (piece != null && seenPieces.Add(piece))
                            {
                                all.Add(piece);
                            }
                        }
                    }
                }
            }

            ZNetScene scene = ZNetScene.instance;
            if (scene?.m_prefabs != null)
            {
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                    // Prefabs that are also items or characters are left out, so only build pieces
                    // proper are gathered here.
                    if (piece != null && seenPieces.Add(piece) &&
                        prefab.GetComponent<ItemDrop>() == null && prefab.GetComponent<Character>() == null) { all.Add(piece); }
                }
            }

            // The first piece not of ours to show each picture.
            Dictionary<Sprite, GameObject> first = new Dictionary<Sprite, GameObject>();
            foreach (Piece piece in all)
            {
                string name = piece.gameObject.name;
                // Only the game's pieces are recorded, and only the first one per picture, so one
                // of ours is compared against what the picture was made for.
                if (piece.m_icon != null && !Ours(name) && !registered.Contains(name) && !first.ContainsKey(piece.m_icon))
                {
                    first[piece.m_icon] = piece.gameObject;
                }
            }

            foreach (Piece piece in all)
            {
                string name = piece.gameObject.name;
                bool registers = Ours(name) || registered.Contains(name);
                Sprite art = registers && Art.Carries(name) ? KnownArt(name) : null;

                if (art != null)
                {
                    if (piece.m_icon != art)
                    {
                        piece.m_icon = art;
                        wired.Add(name);
                    }
                }
                else if (piece.m_icon == null)
                {
                    // A piece not of ours with no picture is drawn only if some build table offers
                    // it, since otherwise nobody sees it.
                    if (registers || InTable(piece, seenPieces)) { pieces.Add(piece); }
                }
                else if (registers && first.TryGetValue(piece.m_icon, out GameObject other) && Look(piece.gameObject) != Look(other))
                {
                    Borrowed.Add(piece.gameObject);
                    pieces.Add(piece);
                }
                else if (Wanted.Contains(piece.gameObject) && !Settled.Contains(piece.m_icon) && !Drawn.ContainsValue(piece.m_icon))
                {
                    // Asked for through Want: drawn anew once, then its drawn picture is left alone.
                    Borrowed.Add(piece.gameObject);
                    pieces.Add(piece);
                }
            }

            if (db?.m_items == null) { return; }

            // The first item not of ours to show each picture.
            Dictionary<Sprite, GameObject> firstItem = new Dictionary<Sprite, GameObject>();
            foreach (GameObject item in db.m_items)
            {
                Sprite[] icons = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons : null;
                if (icons != null && icons.Length > 0 && icons[0] != null && !Ours(item.name) &&
                    !registered.Contains(item.name) && !firstItem.ContainsKey(icons[0])) { firstItem[icons[0]] = item; }
            }

            foreach (GameObject item in db.m_items)
            {
                if (item == null) { continue; }
                if (!Ours(item.name) && !registered.Contains(item.name)) { continue; }
                if (item.name.StartsWith(MarkerPrefab, StringComparison.Ordinal) || IsCreatureWeapon(item)) { continue; }

                Sprite[] icons = item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons;
                if (icons == null || icons.Length == 0 || icons[0] == null) { continue; }

                // An item is redrawn if it shows a game item's picture but looks different, or if
                // it shows any game piece's picture at all, whatever its look.
                if ((firstItem.TryGetValue(icons[0], out GameObject other) && Look(item) != Look(other)) || first.ContainsKey(icons[0]))
                {
                    // Marked so FixItem draws it even though its picture slot is filled; FixItem
                    // removes the mark once it is used.
                    Borrowed.Add(item);
                    items.Add(item);
                }
            }
        }

        /// <summary>Whether a status effect is one of ours, by its name.</summary>
        private static bool OursEffect(StatusEffect effect)
        {
            return effect != null &&
            (
                effect.name.StartsWith("MP_", StringComparison.Ordinal) ||
                effect.name.StartsWith("SE_MP_", StringComparison.Ordinal)
            );
        }

        /// <summary>Whether this keeps the look it was given in the mod's bundle, whatever anyone else does to it.</summary>
        private static bool KeepsLook(string name)
        {
            foreach (string lead in KeepTheirLook)
            {
                if (name.StartsWith(lead, StringComparison.Ordinal)) { return true; }
            }

            return false;
        }

        /// <summary>Sorts those that give way last, and the rest by name.</summary>
        private static int Order(string a, string b)
        {
            // false sorts before true, so names in GivesWay come after the rest; among equals the
            // order is by name, keeping it the same every pass.
            int givesWay = GivesWay.Contains(a).CompareTo(GivesWay.Contains(b));
            return givesWay == 0 ? string.CompareOrdinal(a, b) : givesWay;
        }

        /// <summary>
        ///     Gives our items, pieces and status effects a variant of their picture where it is
        ///     also shown by something of the game's, or by another one of ours.
        /// </summary>
        private static void Repaint(List<string> painted)
        {
            ObjectDB db = ObjectDB.instance;
            if (db?.m_items == null) { return; }

            // Read again rather than passed from Gather, so a repaint also covers things
            // registered since the gathering.
            HashSet<string> registered = Registered();
            HashSet<Sprite> theirs = new HashSet<Sprite>();
            HashSet<Sprite> theirEffects = new HashSet<Sprite>();
            List<GameObject> ourItems = new List<GameObject>();

            foreach (GameObject item in db.m_items)
            {
                Sprite[] icons = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons : null;
                if (icons == null || icons.Length == 0 || icons[0] == null) { continue; }

                if (Ours(item.name) || registered.Contains(item.name))
                {
                    // Items that keep their look are left out here, so they are neither repainted
                    // nor counted as holders of a picture in the checks below.
                    if (!IsCreatureWeapon(item) && !KeepsLook(item.name)) { ourItems.Add(item); }
                }
                else
                {
                    // Every variant of a game item's picture counts as theirs, not just the first.
                    foreach (Sprite icon in icons)
                    {
                        if (icon != null) { theirs.Add(icon); }
                    }
                }
            }

            List<Piece> ourPieces = new List<Piece>();
            HashSet<Piece> seen = new HashSet<Piece>();
            ZNetScene scene = ZNetScene.instance;
            if (scene?.m_prefabs != null)
            {
                foreach (GameObject prefab in scene.m_prefabs)
                {
                    Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                    if (piece == null || piece.m_icon == null || !seen.Add(piece) ||
                        prefab.GetComponent<ItemDrop>() != null || prefab.GetComponent<Character>() != null) { continue; }

                    if (Ours(prefab.name) || registered.Contains(prefab.name)) { ourPieces.Add(piece); }
                    else { theirs.Add(piece.m_icon); }
                }
            }

            List<StatusEffect> ourEffects = new List<StatusEffect>();
            if (db.m_StatusEffects != null)
            {
                foreach (StatusEffect effect in db.m_StatusEffects)
                {
                    if (effect == null || effect.m_icon == null) { continue; }

                    if (OursEffect(effect))
                    {
                        if (!KeepsLook(effect.name)) { ourEffects.Add(effect); }
                    }
                    else
                    {
                        theirEffects.Add(effect.m_icon);
                    }
                }
            }

            // Sorting decides which of ours keeps a shared picture: the first in order keeps it
            // and the later ones are repainted, with GivesWay names always later.
            ourItems.Sort((a, b) => Order(a.name, b.name));
            ourPieces.Sort((a, b) => Order(a.gameObject.name, b.gameObject.name));
            ourEffects.Sort((a, b) => Order(a.name, b.name));

            Dictionary<Sprite, string> firstUse = new Dictionary<Sprite, string>();
            foreach (GameObject item in ourItems)
            {
                ItemDrop.ItemData.SharedData shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
                Sprite icon = shared.m_icons[0];
                if (Shared(item.name, icon, theirs.Contains(icon) || theirEffects.Contains(icon), firstUse))
                {
                    Sprite variant = IconVariants.For(item.name, icon);
                    if (variant != null)
                    {
                        Put(shared, variant);
                        painted.Add(item.name);
                    }
                }
            }

            // Each kind tracks first use on its own, so an item and a piece of ours sharing a
            // picture are not repainted for each other; only the game's pictures cross kinds.
            firstUse.Clear();
            foreach (Piece piece in ourPieces)
            {
                string name = piece.gameObject.name;
                // Game status effect pictures count as borrowed for items and pieces as well.
                if (Shared(name, piece.m_icon, theirs.Contains(piece.m_icon) || theirEffects.Contains(piece.m_icon), firstUse))
                {
                    Sprite variant = IconVariants.For(name, piece.m_icon);
                    if (variant != null)
                    {
                        piece.m_icon = variant;
                        painted.Add(name);
                    }
                }
            }

            firstUse.Clear();
            foreach (StatusEffect effect in ourEffects)
            {
                if (Shared(effect.name, effect.m_icon, theirs.Contains(effect.m_icon) || theirEffects.Contains(effect.m_icon), firstUse))
                {
                    Sprite variant = IconVariants.For(effect.name, effect.m_icon);
                    if (variant != null)
                    {
                        effect.m_icon = variant;
                        painted.Add(effect.name);
                    }
                }
            }
        }

        /// <summary>
        ///     Whether a picture should be repainted: it is borrowed, or another of ours used it first.
        ///     Records the first one of ours to use each picture.
        /// </summary>
        private static bool Shared(string name, Sprite icon, bool borrowed, Dictionary<Sprite, string> first)
        {
            // A picture that is already one of our variants is never repainted again, so repeated
            // passes do not stack variants.
            if (icon == null || IconVariants.IsOurs(icon) || Settled.Contains(icon)) { return false; }
            if (borrowed) { return true; }

            // Seeing the same name twice is not sharing, so a second pass over one thing does not
            // repaint it.
            if (first.TryGetValue(icon, out string owner) && owner != name) { return true; }

            first[icon] = name;
            return false;
        }

        /// <summary>What a prefab looks like: its meshes and their materials, in order.</summary>
        private static string Look(GameObject prefab)
        {
            List<string> parts = new List<string>();
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                Mesh mesh = null;
                if (renderer is SkinnedMeshRenderer skinned) { mesh = skinned.sharedMesh; }
                else if (renderer is MeshRenderer) { mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh; }

                if (mesh == null) { continue; }

                string part = mesh.name;
                foreach (Material material in renderer.sharedMaterials)
                {
                    // The instance id tells apart materials that share a name, so two prefabs only
                    // look the same when they truly use the same material objects.
                    part += "|" + (material != null ? material.name + ":" + material.GetInstanceID() : "");
                }

                parts.Add(part);
            }

            // Sorted so the order renderers happen to sit in does not make two identical looks
            // differ.
            parts.Sort(StringComparer.Ordinal);
            return string.Join("/", parts.ToArray());
        }

        /// <summary>Whether a prefab has any mesh to draw.</summary>
        private static bool HasMesh(GameObject prefab)
        {
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh != null) { return true; }
                if (renderer is MeshRenderer && renderer.GetComponent<MeshFilter>()?.sharedMesh != null) { return true; }
            }

            return false;
        }

        /// <summary>Whether a piece is on the build table of some item.</summary>
        private static bool InTable(Piece piece, HashSet<Piece> seen)
        {
            ObjectDB db = ObjectDB.instance;
            if (db?.m_items == null) { return false; }

            foreach (GameObject item in db.m_items)
            {
                PieceTable table = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (table?.m_pieces != null && table.m_pieces.Contains(piece.gameObject)) { return true; }
            }

            return false;
        }

        /// <summary>Whether an item has a first picture; fills any empty variant with it.</summary>
        private static bool Usable(Sprite[] icons)
        {
            if (icons == null || icons.Length == 0 || icons[0] == null) { return false; }

            for (int i = 1; i < icons.Length; ++i)
            {
                // Empty variant slots are filled from the first picture in place, so a usable item
                // never shows a blank variant.
                if (icons[i] == null) { icons[i] = icons[0]; }
            }

            return true;
        }

        /// <summary>Gives an item the picture our bundles carry for it, if it hasn't got it already.</summary>
        private static bool Wire(GameObject prefab, ItemDrop.ItemData.SharedData shared)
        {
            Sprite art = KnownArt(prefab.name);
            // False when the item already shows the bundle picture, so it is not counted as wired
            // on every pass.
            if (art == null || (shared.m_icons != null && shared.m_icons.Length > 0 && shared.m_icons[0] == art)) { return false; }

            Put(shared, art);
            return true;
        }

        /// <summary>The picture our bundles carry under this name, whatever its case.</summary>
        private static Sprite KnownArt(string name)
        {
            try
            {
                foreach (string known in Art.Names())
                {
                    // Compared without case, so bundle names need not match the prefab's casing;
                    // the first match in the bundle's order wins.
                    if (string.Equals(known, name, StringComparison.OrdinalIgnoreCase)) { return Art.Sprite(known); }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"Could not look for a picture for {name}: {e.Message}");
            }

            return null;
        }

        /// <summary>Sets every one of an item's pictures to this one.</summary>
        private static void Put(ItemDrop.ItemData.SharedData shared, Sprite sprite)
        {
            // Keeps the number of variant slots the item had, with at least one: an item with
            // three empty slots gets the picture in all three.
            int count = Mathf.Max(1, shared.m_icons?.Length ?? 0);
            Sprite[] icons = new Sprite[count];
            for (int i = 0; i < count; ++i) { icons[i] = sprite; }

            shared.m_icons = icons;
        }

        /// <summary>Draws an item's picture if it needs one; true if a picture was freshly rendered or tried.</summary>
        private static bool FixItem(GameObject prefab, List<string> drew, List<string> blank)
        {
            ItemDrop.ItemData.SharedData shared = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            // Removing the borrowed mark comes first and must not be skipped: a marked item is
            // redrawn even with a usable picture, and the mark is used up either way.
            if (shared == null || (!Borrowed.Remove(prefab) && Usable(shared.m_icons))) { return false; }

            Sprite drawn = Draw(prefab, out bool fresh);
            if (drawn == null)
            {
                if (fresh) { blank.Add(prefab.name); }
                return fresh;
            }

            Put(shared, drawn);
            drew.Add(prefab.name);
            return fresh;
        }

        /// <summary>Draws a piece's picture if it needs one; true if a picture was freshly rendered or tried.</summary>
        private static bool FixPiece(Piece piece, List<string> drew, List<string> blank)
        {
            if (piece == null || (!Borrowed.Remove(piece.gameObject) && piece.m_icon != null)) { return false; }

            Sprite drawn = Draw(piece.gameObject, out bool fresh);
            if (drawn == null)
            {
                if (fresh) { blank.Add(piece.gameObject.name); }
                return fresh;
            }

            piece.m_icon = drawn;
            drew.Add(piece.gameObject.name);
            return fresh;
        }

        /// <summary>Renders a picture of a prefab, or returns the one drawn before.</summary>
        private static Sprite Draw(GameObject prefab, out bool fresh)
        {
            fresh = false;
            string name = prefab.name;

            // A picture drawn once is reused by name, so later passes cost no render and do not
            // count toward the per-frame limit.
            if (Drawn.TryGetValue(name, out Sprite known) && known != null) { return known; }
            // A prefab that drew nothing once is not tried again, so it is not re-rendered every
            // pass.
            if (Failed.Contains(name)) { return null; }

            fresh = true;
            Sprite drawn = null;
            try
            {
                // ParticleSimulationTime below zero is passed as it stands; the render is square,
                // Size by Size.
                drawn = RenderManager.Instance.Render(new RenderManager.RenderRequest(prefab)
                {
                    Rotation = RenderManager.IsometricRotation,
                    Width = Size,
                    Height = Size,
                    ParticleSimulationTime = -1f
                });
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"Could not draw an icon for {name}: {e.Message}");
            }

            if (drawn == null)
            {
                Failed.Add(name);
                return null;
            }

            // The name marks it as drawn here when the sprite turns up elsewhere.
            drawn.name = "MP_DrawnIcon_" + name;
            Drawn[name] = drawn;
            return drawn;
        }

        /// <summary>
        ///     Learns which items only creatures carry: gear no recipe makes, no creature drops and
        ///     no trader sells, and those of ours with no picture and no mesh that nothing makes either.
        /// </summary>
        private static void LearnCreatureGear()
        {
            ObjectDB db = ObjectDB.instance;
            ZNetScene scene = ZNetScene.instance;
            int count = scene?.m_prefabs != null ? scene.m_prefabs.Count : -1;
            // Skipped while the same database and the same number of scene prefabs stand; any
            // change to either learns the gear again.
            if (db == null || scene == null || (_gearFrom == db && _gearCount == count)) { return; }

            _gearFrom = db;
            _gearCount = count;
            CreatureGear.Clear();

            try
            {
                HashSet<string> carried = new HashSet<string>(StringComparer.Ordinal);
                HashSet<string> obtainable = new HashSet<string>(StringComparer.Ordinal);

                foreach (Recipe recipe in db.m_recipes)
                {
                    if (recipe != null && recipe.m_item != null) { obtainable.Add(recipe.m_item.gameObject.name); }
                }

                foreach (GameObject prefab in scene.m_prefabs)
                {
                    if (prefab == null) { continue; }

                    Humanoid humanoid = prefab.GetComponent<Humanoid>();
                    // The player is left out, so the player's own default items never count as
                    // creature-only.
                    if (humanoid != null && prefab.GetComponent<Player>() == null)
                    {
                        Carry(carried, humanoid.m_defaultItems);
                        Carry(carried, humanoid.m_randomWeapon);
                        Carry(carried, humanoid.m_randomShield);
                        Carry(carried, humanoid.m_randomArmor);
                        if (humanoid.m_randomSets != null)
                        {
                            foreach (Humanoid.ItemSet set in humanoid.m_randomSets) { Carry(carried, set?.m_items); }
                        }
                    }

                    CharacterDrop drops = prefab.GetComponent<CharacterDrop>();
                    if (drops?.m_drops != null)
                    {
                        foreach (CharacterDrop.Drop drop in drops.m_drops)
                        {
                            if (drop?.m_prefab != null) { obtainable.Add(drop.m_prefab.name); }
                        }
                    }

                    Trader trader = prefab.GetComponent<Trader>();
                    if (trader?.m_items != null)
                    {
                        foreach (Trader.TradeItem sold in trader.m_items)
                        {
                            if (sold?.m_prefab != null) { obtainable.Add(sold.m_prefab.gameObject.name); }
                        }
                    }
                }

                foreach (string name in carried)
                {
                    // Carried gear that any recipe, drop or trader provides stays out, since
                    // players can hold it.
                    if (!obtainable.Contains(name)) { CreatureGear.Add(name); }
                }

                foreach (GameObject item in db.m_items)
                {
                    ItemDrop.ItemData.SharedData shared = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                    Sprite[] icons = shared?.m_icons;
                    if (shared == null || !Ours(item.name) || obtainable.Contains(item.name)) { continue; }

                    // One of ours with no picture, no mesh and no source is treated as creature
                    // gear too, since there is nothing to draw and nobody gets it.
                    if ((icons == null || icons.Length == 0 || icons[0] == null) && !HasMesh(item)) { CreatureGear.Add(item.name); }
                }
            }
            catch (Exception e)
            {
                // On a failure the set stays as far as it got, and the database and count are
                // already stored, so it is not tried again until one of them changes.
                Plugin.Log.LogDebug("Could not tell creature weapons apart: " + e.Message);
            }
        }

        /// <summary>Adds the names of the items among this gear.</summary>
        private static void Carry(HashSet<string> into, GameObject[] gear)
        {
            if (gear == null) { return; }

            foreach (GameObject prefab in gear)
            {
                // Only prefabs that are items are kept; other gear entries are ignored.
                if (prefab != null && prefab.GetComponent<ItemDrop>() != null) { into.Add(prefab.name); }
            }
        }

        /// <summary>Runs the passes as a coroutine.</summary>
        private sealed class Runner : MonoBehaviour
        {
        }
    }
}
