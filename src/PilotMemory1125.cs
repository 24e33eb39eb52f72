/*
 * Runs a suite of in-game checks on memory-saving behaviour: the memory report line, legendary
 * looks that load only on first use, bundles read from unpacked copies, the Rune Hand icon tint,
 * village layouts built only when placed, and placed pieces and saved items that must survive
 * their feature being turned off. Suite hands each check to TestPilot.Run in a fixed order; each
 * check records figures with Put and judges with Expect, Skip or Fail. Four server settings are
 * read into static fields first, changed by the Pieces and Items checks through
 * PilotKit.ServerCfg, and written back after the last check. The coroutine checks wait on
 * PilotDev5.OnLand before giving, equipping, spawning or teleporting, then wait fixed seconds for
 * the game to react.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The tests for the 1.12.5 update.
///
/// Legendary weapons, chest pieces and helmets no longer load their own looks when the mod starts. They wait in
/// their bundles until one is held or worn, or until one is made any way the game makes items outside their own
/// prefab. The unpacked copies the bundles already come with stand in for the bundles themselves.
/// </summary>
internal static class PilotMemory1125
{
    /// <summary>
    /// Each row holds a prefab name, a config section and a config key; Pieces reads only the
    /// prefab name, and it goes on only when every row ends up with a saved object.
    /// </summary>
    private static readonly string[][] PieceKinds =
    {
        new[] { "MP_FoodBarrel", "0 - Features", "Food barrels" },
        new[] { "MP_TrophyPlaque", "3 - Building", "Trophy displays" },
    };

    /// <summary>
    /// Items always tries these two first, then tops the list up with other item prefabs until it
    /// holds eight names.
    /// </summary>
    private static readonly string[] ItemNames = { "MP_Backpack", "MP_Flashbang" };

    // The object the right hand shows.
    private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightShown =
        SafeAccess.FieldRef<VisEquipment, GameObject>("m_rightItemInstance");

    /// <summary>
    /// Key for the suite in TestPilot.Suites and the first argument of every Run call.
    /// </summary>
    private const string S = "memory1125";

    // The server's settings as they were when the suite started, for the suite to put back at its end.
    private static bool _barrels, _trophies, _backpack, _flashbangs;

    /// <summary>
    /// Assigning through the indexer replaces any suite already stored under the same key.
    /// </summary>
    internal static void Register()
        => TestPilot.Suites[S] = Suite;

    private static IEnumerator Suite(TestPilot t)
    {
        // A config entry that is null counts as off here, and the restore conditions at the end
        // treat null as already done.
        _barrels = FoodBarrels.Enabled != null && FoodBarrels.Enabled.Value;
        _trophies = TrophyDisplays.Enabled != null && TrophyDisplays.Enabled.Value;
        _backpack = Backpack.Enabled != null && Backpack.Enabled.Value;
        _flashbangs = Plugin.FlashbangsEnabled != null && Plugin.FlashbangsEnabled.Value;

        yield return t.Run(S, "the memory line says what CysaRa holds",
            c => Line(c));

        yield return t.Run(S, "legendary looks wait in their bundles until a legendary is first seen",
            c => Waiting(c));

        yield return t.Run(S, "a legendary weapon puts on its own model the first time it is held",
            c => Held(c), 60f);

        yield return t.Run(S, "a legendary made without a hook still takes its own model",
            c => Loose(c), 60f);

        yield return t.Run(S, "legendary armour puts on its own looks the first time it is worn",
            c => Worn(c), 60f);

        yield return t.Run(S, "bundles with an unpacked copy are read from it, not unpacked whole into memory",
            c => Copied(c));

        yield return t.Run(S, "vault pack bundles with an unpacked copy are read from it, not unpacked whole into memory",
            c => VaultCopied(c));

        yield return t.Run(S, "the Rune Hand icon is tinted from the hammer icon's own square, pixel for pixel as before",
            c => RuneHandIcon(c));

        yield return t.Run(S, "village layouts wait unbuilt with only their ground marks",
            c => Unbuilt(c));

        yield return t.Run(S, "a village layout is built whole the first time one is placed",
            c => BuiltOnce(c));

        yield return t.Run(S, "placed CysaRa pieces come back after their feature is turned off and the area reloads",
            c => Pieces(c), 300f);

        yield return t.Run(S, "saved CysaRa items load again after their feature is turned off",
            c => Items(c), 90f);

        // Back the way the server was found.
        yield return PilotKit.ServerCfg("0 - Features", "Food barrels", _barrels, () => FoodBarrels.Enabled == null || FoodBarrels.Enabled.Value == _barrels, null);
        // These restores pass null instead of a check, since they run after the last Run call.
        yield return PilotKit.ServerCfg("3 - Building", "Trophy displays", _trophies, () => TrophyDisplays.Enabled == null || TrophyDisplays.Enabled.Value == _trophies, null);
        yield return PilotKit.ServerCfg("9 - Crafting and inventory", "Backpack", _backpack, () => Backpack.Enabled == null || Backpack.Enabled.Value == _backpack, null);
        yield return PilotKit.ServerCfg("0 - Features", "Flashbangs", _flashbangs, () => Plugin.FlashbangsEnabled == null || Plugin.FlashbangsEnabled.Value == _flashbangs, null);
    }

    // ------- the memory line, and the bundles it counts

    private static void Line(TestPilot.Check c)
    {
        // The two phrases looked for below must appear in this text, whatever else it holds.
        var text = MemoryReport.Line("for the pilot", null);
        c.Put("line", text);
        // Take gives one snapshot with Commit, Native and Managed figures; Mb turns each into
        // megabytes only for the record.
        var s = MemoryReport.Take();
        c.Put("commit_mb", MemoryReport.Mb(s.Commit));
        c.Put("native_mb", MemoryReport.Mb(s.Native));
        c.Put("managed_mb", MemoryReport.Mb(s.Managed));

        c.Expect(text.IndexOf("the game commits", StringComparison.Ordinal) >= 0, "the memory line has no commit figure");
        c.Expect(text.IndexOf("bundle(s) open", StringComparison.Ordinal) >= 0, "the memory line does not list the bundles");
        c.Expect(s.Commit > 0, "the game's committed memory read as zero");
        // Unity's native memory figure is only noted, not checked, since it can read zero in this build.
        if (s.Native <= 0)
            c.Note("Unity's native memory figure reads zero in this build of the game");
    }

    // ------- legendary looks, load on use

    private static void Waiting(TestPilot.Check c)
    {
        // The figures are recorded before the AtOnce test, so they show up even when the check is
        // skipped.
        c.Put("waiting", LegendArt.Count);
        c.Put("dressed", LegendArt.DressedCount);
        c.Put("dressed_names", string.Join(", ", LegendArt.DressedNames.ToArray()));
        c.Put("early_models", string.Join(", ", SupporterLegendaries.EarlyModels.ToArray()));

        // With AtOnce every legendary dresses at start-up, so a zero count is expected and the
        // check is skipped rather than failed.
        if (LegendArt.AtOnce)
        {
            c.Skip("MP_LEGEND_ART_AT_ONCE is set or Load only what you use was off at the start, so every legendary dressed at the start");
            return;
        }

        c.Expect(LegendArt.Count > 0, "no legendary waits for its looks, so they all loaded at the start");
    }

    // ------- held and worn, the model shown and the saved colour is not

    // One legendary that still waits for its looks and is wanted. Test prefabs are left out.
    private static Legend Pick(Func<Legend, bool> wanted)
    {
        // Returns the first match in SupporterLegendaries.All order, skipping null entries,
        // entries with no Made prefab, entries already dressed and prefabs ending in "_Test"; null
        // means none qualify and every caller skips.
        foreach (var l in SupporterLegendaries.All)
        {
            if (l == null || l.Made == null || !LegendArt.Waits(l.Made)) continue;
            if (l.Prefab.EndsWith("_Test", StringComparison.Ordinal)) continue;
            if (wanted(l)) return l;
        }
        return null;
    }

    // True when a child somewhere under the given transform carries the model's name.
    private static bool Wearing(Transform under, string model)
    {
        // A null transform or an empty model name gives false.
        if (under == null || string.IsNullOrEmpty(model)) return false;
        // Inactive children are searched too, and the list includes the transform itself, so its
        // own name can match.
        foreach (var t in under.GetComponentsInChildren<Transform>(true))
            if (t.name == model) return true;
        return false;
    }

    // Anything under a shown object that nothing can read a colour from: an empty material slot, or an untextured
    // material whose colour is black.
    private static string Unpainted(GameObject shown)
    {
        var out_ = new List<string>();
        // A null object yields an empty string, the same result as a fully painted one; only
        // active renderers are looked at.
        foreach (var r in shown != null ? shown.GetComponentsInChildren<Renderer>(false) : new Renderer[0])
        {
            if (r == null) continue;
            // Particles, trails and lines draw their own colours, so they are not counted here.
            if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
            foreach (var m in r.sharedMaterials)
            {
                // An empty slot in sharedMaterials is reported, and the loop moves on to the next
                // slot.
                if (m == null) { out_.Add(r.name + " has an empty material"); continue; }
                // A material with a main texture, or with no _MainTex property at all, is left
                // alone; only untextured ones go on to the colour test.
                if (!m.HasProperty("_MainTex") || m.GetTexture("_MainTex") != null) continue;
                if (!m.HasProperty("_Color")) continue;
                // The brightest channel decides: a colour of (0.04, 0.02, 0) reads as black, while
                // (0.1, 0, 0) passes.
                if (m.GetColor("_Color").maxColorComponent < 0.05f) out_.Add(r.name + " draws black");
            }
        }
        // Callers treat an empty result as painted and test its Length for zero.
        return string.Join(", ", out_.ToArray());
    }

    private static IEnumerator Held(TestPilot.Check c)
    {
        yield return PilotDev5.OnLand(c);
        var p = PilotKit.Me;

        // A weapon, so it goes to the right hand and no armour slot is involved.
        var legend = Pick(l => !l.Worn && !l.Gear && !string.IsNullOrEmpty(l.Model));
        // Pick filters out legendaries that are worn, gear, or have no model name, leaving held
        // weapons.
        if (legend == null) { c.Skip("no legendary weapon still waits for its looks"); yield break; }
        c.Put("legend", legend.Prefab);

        // The attach child of the prefab itself is checked before and after equipping, since
        // dressing is read from the prefab and not only from the held copy.
        var attach = legend.Made.transform.Find("attach");
        c.Expect(!Wearing(attach, legend.Model), $"{legend.Prefab} already wears {legend.Model} while it waits");

        // Memory is read before giving and after the one-second wait; the difference is only
        // recorded, e.g. 1500 MB before and 1530 MB after puts 30.
        var before = MemoryReport.Take();
        // An empty bag leaves room for the given item.
        PilotKit.ClearBag();
        var it = PilotKit.Give(legend.Prefab, 1, 1);
        if (!c.Expect(it != null, "could not give " + legend.Prefab)) yield break;
        // Being in the bag must not dress the prefab; only equipping should.
        c.Expect(LegendArt.Waits(legend.Made), $"putting {legend.Prefab} in the bag already loaded its looks");

        // The second argument of EquipItem and UnequipItem is true in all calls here, and the
        // one-second wait gives the visual equipment time to rebuild the right hand.
        p.EquipItem(it, true);
        yield return new WaitForSeconds(1f);

        var after = MemoryReport.Take();
        c.Put("commit_mb", MemoryReport.Mb(after.Commit - before.Commit));

        var r = p.GetVisEquipment();
        // When the private field could not be found RightShown is null, shown stays null and the
        // check below fails with "nothing in the right hand".
        var shown = RightShown != null && r != null ? RightShown(r) : null;

        c.Expect(!LegendArt.Waits(legend.Made), $"{legend.Prefab} still waits after being held");
        c.Expect(Wearing(attach, legend.Model), $"{legend.Prefab} did not put on {legend.Model}");
        // Expect returns its condition, so the model and paint checks run only when something is
        // in the hand.
        if (c.Expect(shown != null, "nothing in the right hand"))
        {
            c.Expect(Wearing(shown.transform, legend.Model), $"the held {legend.Prefab} does not show {legend.Model}");
            var bad = Unpainted(shown);
            c.Expect(bad.Length == 0, $"the held {legend.Prefab} is not painted: {bad}");
        }

        // Empty the pilot's hand and bag again.
        p.UnequipItem(it, true);
        // The item is unequipped before the bag is cleared.
        PilotKit.ClearBag();
    }

    private static IEnumerator Loose(TestPilot.Check c)
    {
        yield return PilotDev5.OnLand(c);

        // Held dresses the weapon it picked, so this Pick lands on a different weapon that still
        // waits, and skips when none is left.
        var legend = Pick(l => !l.Worn && !l.Gear && !string.IsNullOrEmpty(l.Model));
        if (legend == null) { c.Skip("no legendary weapon still waits for its looks"); yield break; }
        c.Put("legend", legend.Prefab);

        // Made straight from its prefab, outside the hooks that dress a held item.
        var made = UnityEngine.Object.Instantiate(legend.Made, PilotKit.Ahead(2f, 0f), Quaternion.identity);
        // The check relies on instantiating alone to dress the prefab, since nothing here equips
        // the copy.
        yield return new WaitForSeconds(0.5f);

        c.Expect(!LegendArt.Waits(legend.Made), $"{legend.Prefab} still waits after one was made");
        // The copy's own attach child must carry the model, not just the prefab's.
        c.Expect(made != null && Wearing(made.transform.Find("attach"), legend.Model),
            $"the {legend.Prefab} made straight from its prefab does not show {legend.Model}");
        var bad = Unpainted(made);
        c.Expect(bad.Length == 0, $"the {legend.Prefab} on the ground is not painted: {bad}");

        // The copy made here is removed again so it does not stay in the world.
        PilotKit.Remove(made);
    }

    private static IEnumerator Worn(TestPilot.Check c)
    {
        yield return PilotDev5.OnLand(c);
        var p = PilotKit.Me;

        // A chest piece, since that is what carries the body paint.
        var legend = Pick(l => l.Worn && l.Made.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_itemType
                               == ItemDrop.ItemData.ItemType.Chest);
        // Pick keeps only worn legendaries whose item type is Chest; a missing ItemDrop or item
        // data makes the test false.
        if (legend == null) { c.Skip("no legendary chest still waits for its looks"); yield break; }
        c.Put("legend", legend.Prefab);

        // The shared data comes from the prefab, and its armour material is saved before giving,
        // so the later comparison shows whether wearing swapped the material on that shared data.
        var shared = legend.Made.GetComponent<ItemDrop>().m_itemData.m_shared;
        var was = shared.m_armorMaterial;

        PilotKit.ClearBag();
        var it = PilotKit.Give(legend.Prefab, 1, 1);
        if (!c.Expect(it != null, "could not give " + legend.Prefab)) yield break;
        p.EquipItem(it, true);
        yield return new WaitForSeconds(1f);

        c.Expect(!LegendArt.Waits(legend.Made), $"{legend.Prefab} still waits after being worn");
        c.Put("body_was", was != null ? was.name : "none");
        c.Put("body_now", shared.m_armorMaterial != null ? shared.m_armorMaterial.name : "none");
        // Compared by reference: any different material object passes, the same one fails.
        c.Expect(shared.m_armorMaterial != was, $"{legend.Prefab} kept the base body paint after being worn");

        p.UnequipItem(it, true);
        PilotKit.ClearBag();
    }

    // ------- unpacked copies beside the bundles

    private static void Copied(TestPilot.Check c)
    {
        // A bundle whose source is "copy" came from its unpacked copy; any other source counts as
        // unpacked whole, and it is listed as wrong only when Copies.HadCopy says a copy existed.
        var names = Bundles.OpenNames();
        int fromCopy = 0, fromBundle = 0;
        var whole = new List<string>();
        foreach (var n in names)
        {
            var source = Bundles.SourceOf(n);
            if (source == "copy") { fromCopy++; continue; }
            fromBundle++;
            // A null source is shown as "?".
            if (Copies.HadCopy(n)) whole.Add($"{n} ({source ?? "?"})");
        }

        c.Put("open", names.Count);
        c.Put("from_copies", fromCopy);
        c.Put("unpacked_whole", fromBundle);
        c.Put("copies_found", Copies.FoundCount);
        c.Put("copies_made_now", Copies.MadeCount);
        c.Put("summary", Bundles.Summary());

        c.Expect(whole.Count == 0, "these bundles had an unpacked copy and still came from the mod: " + string.Join(", ", whole.ToArray()));
        // With no copies found at start-up there was nothing for the check above to catch.
        if (Copies.FoundCount == 0)
            c.Skip("no unpacked copies existed when this game started; start the game once more after the log says the bundles were unpacked, then run this suite again");
    }

    // Same check for the vault pack: a pack bundle that was opened whole while an unpacked copy was there is the
    // regression, unless it was unpacked this session. Vault legendaries must also keep their own icons.
    private static void VaultCopied(TestPilot.Check c)
    {
        // All four figures are recorded before any judgement, so they are there even when the
        // check is skipped.
        c.Put("from_copies", VaultCopies.UsedCount);
        c.Put("unpacked_whole", VaultCopies.WholeCount);
        c.Put("copies_made_now", VaultCopies.MadeCount);
        c.Put("summary", VaultCopies.Summary());

        var lostCopy = new List<string>();
        // A bundle opened whole counts as a lost copy only if a copy exists now and was not made
        // this session; copies made this session did not exist when the bundle was opened.
        foreach (var n in VaultCopies.WholeNames)
            if (!VaultCopies.MadeThisSession(n) && VaultCopies.HasCopy(n)) lostCopy.Add(n);

        var noIcon = new List<string>();
        foreach (var l in SupporterLegendaries.All)
        {
            // Only legendaries whose icon bundle is a vault bundle and that name an icon are
            // checked; each needs a first sprite with a texture.
            if (l == null || l.Made == null || !VaultPack.IsVaultBundle(l.IconBundle) || string.IsNullOrEmpty(l.Icon)) continue;
            var icons = l.Made.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons;
            if (icons == null || icons.Length == 0 || icons[0] == null || icons[0].texture == null) noIcon.Add(l.Prefab);
        }
        c.Put("vault_legends_without_icon", string.Join(", ", noIcon.ToArray()));
        c.Expect(noIcon.Count == 0, "these vault legendaries lost their own icon: " + string.Join(", ", noIcon.ToArray()));

        // The icon check above runs first, so it still applies when vault copies are turned off.
        if (VaultCopies.Off)
        {
            c.Skip("MP_VAULT_COPIES_OFF is set, so the pack's bundles are opened whole as before");
            return;
        }

        // Stopped must stay false for the lost-copy list to mean anything.
        c.Expect(!VaultCopies.Stopped, "unpacked copies of the pack's bundles stopped: " + VaultCopies.Summary());
        c.Expect(lostCopy.Count == 0,
            "these pack bundles had an unpacked copy and were still opened whole: " + string.Join(", ", lostCopy.ToArray()));

        // A zero count means no pack copy existed at start-up, so nothing could be read from one.
        if (VaultCopies.UsedCount == 0)
            c.Skip("no unpacked copy of a pack bundle existed when this game started; " +
                   "start the game once more after the log says the pack's bundles were unpacked, then run this suite again");
    }

    // The Rune Hand icon is a tinted copy of the hammer icon's own square. It has to be the size of that square
    // and come out pixel for pixel what the old whole-sheet way drew.
    private static void RuneHandIcon(TestPilot.Check c)
    {
        // Any missing prefab, ItemDrop, item data or empty icon list makes the null-conditional
        // chain give null, which leads to the skip below.
        var hammer = PrefabManager.Instance.GetPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons?.FirstOrDefault();
        var rune = PrefabManager.Instance.GetPrefab("MP_RuneHand")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons?.FirstOrDefault();
        // A headless game also skips, since WholeSheet draws through a render texture.
        if (hammer == null || hammer.texture == null || rune == null || NoScreen())
        {
            c.Skip("there is no hammer icon or Rune Hand icon to compare here");
            return;
        }

        // textureRect is the icon's square on the sheet: if it is 64 by 64, the Rune Hand texture
        // must be exactly 64 by 64, whatever the sheet size.
        var rect = hammer.textureRect;
        c.Put("sheet", $"{hammer.texture.width}x{hammer.texture.height}");
        c.Put("icon", $"{(int)rect.width}x{(int)rect.height}");
        c.Put("rune_hand_icon", $"{rune.texture.width}x{rune.texture.height}");
        // The float sizes are truncated by the int cast before comparing.
        c.Expect(rune.texture.width == (int)rect.width && rune.texture.height == (int)rect.height,
            "the Rune Hand icon is not the size of the hammer icon");

        // Tinted gives a Sprite, read through its texture below; WholeSheet gives a Texture2D or
        // null.
        var tinted = RuneHand.Tinted(hammer);
        var whole = WholeSheet(hammer);
        if (!c.Expect(tinted != null && whole != null, "the icon could not be tinted both ways to compare"))
            return;

        // Channels are bytes from 0 to 255; worst is the largest absolute difference over every
        // channel of every pixel, so (120, 200, 255, 255) against (121, 200, 254, 255) gives 1 and
        // passes.
        var now = tinted.texture.GetPixels32();
        var was = whole.GetPixels32();
        int worst = 0;
        // The loop stops at the shorter array; a length mismatch is judged separately.
        for (int i = 0; i < now.Length && i < was.Length; i++)
            worst = Mathf.Max(worst, Mathf.Max(Mathf.Abs(now[i].r - was[i].r),
                Mathf.Max(Mathf.Abs(now[i].g - was[i].g), Mathf.Max(Mathf.Abs(now[i].b - was[i].b), Mathf.Abs(now[i].a - was[i].a)))));

        c.Put("pixels", now.Length);
        c.Put("worst_channel_step", worst);
        c.Expect(now.Length == was.Length, "the two icons have different sizes");
        // A step of one is allowed for rounding.
        c.Expect(worst <= 1, $"the Rune Hand icon tinted from its own square differs from the old whole sheet way by {worst} steps in a channel");

        // The tinted texture, the tinted sprite and the whole-sheet texture are all destroyed
        // after the comparison.
        UnityEngine.Object.Destroy(tinted.texture);
        UnityEngine.Object.Destroy(tinted);
        UnityEngine.Object.Destroy(whole);
    }

    private static bool NoScreen()
        => Jotunn.Managers.GUIManager.IsHeadless();

    // The old way: the whole sheet drawn to a render texture, the icon's square read back and tinted, so
    // "worst_channel_step" above compares the two ways rather than the helper with itself.
    private static Texture2D WholeSheet(Sprite from)
    {
        // The active render texture is saved here and put back in finally, even when drawing
        // throws.
        var prior = RenderTexture.active;
        RenderTexture target = null;
        try
        {
            var source = from.texture;
            // The temporary target is the size of the whole sheet, and the Blit copies the entire
            // sheet into it.
            target = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(source, target);
            // ReadPixels reads from the active render texture, so the target must be made active
            // first.
            RenderTexture.active = target;

            // The texture is only the icon's size; ReadPixels copies the icon's rectangle of the
            // sheet into it at the origin.
            var texture = new Texture2D((int)from.textureRect.width, (int)from.textureRect.height, TextureFormat.RGBA32, false);
            var r = from.textureRect;
            texture.ReadPixels(r, 0, 0);

            // Each colour channel keeps 45 percent of the pixel and adds 55 percent of this blue
            // scaled by alpha: opaque red (1, 0, 0, 1) becomes about (0.70, 0.50, 0.55, 1), while
            // a clear pixel (0, 0, 0, 0) stays clear.
            var blue = new Color(0.45f, 0.9f, 1f, 1f);
            var pixels = texture.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                var p = pixels[i];
                pixels[i] = new Color(p.r * 0.45f + blue.r * 0.55f * p.a,
                                      p.g * 0.45f + blue.g * 0.55f * p.a,
                                      p.b * 0.45f + blue.b * 0.55f * p.a, p.a);
            }
            texture.SetPixels(pixels);
            // Apply uploads the tinted pixels, without mipmaps, while keeping the texture readable
            // for GetPixels32.
            texture.Apply(false, false);
            return texture;
        }
        catch (Exception)
        {
            // Any exception yields null, and the caller then fails its "tinted both ways" check.
            return null;
        }
        finally
        {
            RenderTexture.active = prior;
            if (target != null) RenderTexture.ReleaseTemporary(target);
        }
    }

    // ------- village layouts, built when the village arrives

    private static List<ZoneSystem.ZoneLocation> Villages()
    {
        // Empty when the zone system or its location list is not there yet; a null prefab name is
        // tested as an empty string.
        var result = new List<ZoneSystem.ZoneLocation>();
        if (ZoneSystem.instance == null || ZoneSystem.instance.m_locations == null) return result;
        foreach (var loc in ZoneSystem.instance.m_locations)
            if (loc != null && loc.m_prefab.IsValid && VillageLife.IsVillageLocation(loc.m_prefabName ?? ""))
                result.Add(loc);
        return result;
    }

    // How many T one layout asset holds, loaded for the count and released after; -1 when it does not load.
    private static int Count<T>(ZoneSystem.ZoneLocation location) where T : Component
    {
        // Each call loads the asset and releases it in finally, so every count keeps its own load
        // balanced; inactive children are counted too.
        location.m_prefab.Load();
        try
        {
            var go = location.m_prefab.Asset;
            // A -1 fails both checks in Unbuilt and the before-zero check in BuiltOnce.
            return go != null ? go.GetComponentsInChildren<T>(true).Length : -1;
        }
        finally
        {
            location.m_prefab.Release();
        }
    }

    private static void Unbuilt(TestPilot.Check c)
    {
        // Both figures are recorded before the hook test, so they appear even when the check
        // fails.
        c.Put("hooked", Village.CanWait());
        c.Put("note", Village.MemoryNote());

        if (!Village.CanWait())
        {
            c.Fail("the moment a village is placed is not hooked, so every layout is built whole");
            return;
        }

        int unbuilt = 0;
        var built = new List<string>();
        var lost = new List<string>();
        foreach (var loc in Villages())
        {
            // Only layouts still unbuilt are held to the rule of no networked pieces and at least
            // one ground mark.
            if (!Village.IsUnbuilt(loc.m_prefabName)) continue;
            unbuilt++;
            int networked = Count<ZNetView>(loc);
            int marks = Count<TerrainModifier>(loc);
            if (networked != 0) built.Add(loc.m_prefabName + " " + networked);
            if (marks <= 0) lost.Add(loc.m_prefabName);
        }

        c.Put("unbuilt", unbuilt);
        c.Put("pieces_waiting", Village.UnbuiltPieces);

        // Passes when at least one layout is unbuilt now, or some were already built later in the
        // session after waiting.
        c.Expect(unbuilt > 0 || Village.BuiltLater > 0, "no village layout waited unbuilt");
        c.Expect(built.Count == 0, "unbuilt layouts already carry networked pieces: " + string.Join(", ", built.ToArray()));
        c.Expect(lost.Count == 0, "unbuilt layouts lost their ground marks: " + string.Join(", ", lost.ToArray()));

        // With villages off, the MP_Village layout itself must still be unbuilt unless some layout
        // was built later.
        if (!Village.On)
            c.Expect(Village.IsUnbuilt("MP_Village") || Village.BuiltLater > 0, "villages are off and the village layout was built anyway");
    }

    private static void BuiltOnce(TestPilot.Check c)
    {
        // Only a layout that is unbuilt and still has pieces waiting can show building; none means
        // all were built already.
        var loc = Villages().FirstOrDefault(l => Village.IsUnbuilt(l.m_prefabName) && Village.WaitingFor(l.m_prefabName) > 0);
        if (loc == null) { c.Skip("every village layout was built already this session"); return; }
        var name = loc.m_prefabName;

        int waiting = Village.WaitingFor(name);
        int before = Count<ZNetView>(loc);

        // Counts before and after each reload the layout asset, so they see what BuildRest changed
        // in it.
        Village.BuildRest(name);

        int after = Count<ZNetView>(loc);
        int marks = Count<TerrainModifier>(loc);

        c.Put("layout", name);
        c.Put("waiting", waiting);
        c.Put("networked_before", before);
        c.Put("networked_after", after);
        c.Put("ground_marks", marks);

        c.Expect(!Village.IsUnbuilt(name), name + " still counts as unbuilt");
        c.Expect(before == 0, name + " had networked pieces before it was built");
        // Building can add pieces, but it cannot lose the waiting ones.
        c.Expect(after >= waiting && after > 0, name + " has " + after + " networked pieces after building, " + waiting + " were waiting");
        c.Expect(marks > 0, name + " lost its ground marks");

        // A second call must change nothing: if after was 40, the count must still be 40.
        Village.BuildRest(name);
        c.Expect(Count<ZNetView>(loc) == after, name + " was built twice");
    }

    // ------- placed pieces past a feature going off

    // Pieces placed with their feature on must come back after it is turned off and the area reloads.
    private static IEnumerator Pieces(TestPilot.Check c)
    {
        // Pieces needs a live player to place around and to teleport.
        yield return PilotDev5.OnLand(c);
        var p = PilotKit.Me;
        if (!c.Expect(p != null, "no player")) yield break;

        // Both features must be on while the pieces are placed; each ServerCfg waits for its
        // condition.
        yield return PilotKit.ServerCfg("0 - Features", "Food barrels", true, () => FoodBarrels.Enabled != null && FoodBarrels.Enabled.Value, c);
        yield return PilotKit.ServerCfg("3 - Building", "Trophy displays", true, () => TrophyDisplays.Enabled != null && TrophyDisplays.Enabled.Value, c);

        // Where the player stands now is kept for the return teleport.
        var home = p.transform.position;
        var made = new List<GameObject>();
        var ids = new Dictionary<ZDOID, string>();
        for (int i = 0; i < PieceKinds.Length; i++)
        {
            // The first piece goes 4 ahead at a sideways offset of -2, the second 7 ahead at +2,
            // keeping them apart.
            var spot = PilotKit.Ahead(4f + 3f * i, i % 2 == 0 ? -2f : 2f);
            var piece = PilotKit.Spawn(PieceKinds[i][0], spot, 1);
            if (c.Expect(piece != null, "could not place " + PieceKinds[i][0])) made.Add(piece);
        }
        // Three seconds give the pieces time to get saved objects.
        yield return new WaitForSeconds(3f);

        foreach (var piece in made)
        {
            var view = piece != null ? piece.GetComponent<ZNetView>() : null;
            // Only pieces with a valid net view are kept, keyed by saved-object id and mapped to
            // their prefab name.
            if (view != null && view.IsValid()) ids[view.GetZDO().m_uid] = Utils.GetPrefabName(piece);
        }

        c.Put("placed", string.Join(", ", ids.Values.ToArray()));
        // A piece with no saved object could not be followed across the reload, so the check stops
        // here.
        if (!c.Expect(ids.Count == PieceKinds.Length, "not every piece got a saved object")) yield break;

        // Both off, then the area is walked out of and back into.
        yield return PilotKit.ServerCfg("0 - Features", "Food barrels", false, () => FoodBarrels.Enabled != null && !FoodBarrels.Enabled.Value, c);
        yield return PilotKit.ServerCfg("3 - Building", "Trophy displays", false, () => TrophyDisplays.Enabled != null && !TrophyDisplays.Enabled.Value, c);

        // The teleport goes 1500 units along x and 400 along z; the loop then polls every half
        // second, at most 40 seconds, until no piece is loaded.
        yield return PilotDev5.TeleportNear(home + new Vector3(1500f, 0f, 400f), c, 8f);
        float waited = 0f;
        while (ids.Keys.Any(id => ZNetScene.instance.FindInstance(id) != null) && waited < 40f)
        {
            waited += 0.5f;
            yield return new WaitForSeconds(0.5f);
        }
        // F formats the seconds waited for the record.
        c.Put("unloaded_after_s", PilotKit.F(waited));
        c.Expect(!ids.Keys.Any(id => ZNetScene.instance.FindInstance(id) != null), "the pieces never unloaded");

        // Back home, the loop polls up to 40 seconds until every piece is loaded again.
        yield return PilotDev5.TeleportNear(home, c, 8f);
        waited = 0f;
        while (ids.Keys.Any(id => ZNetScene.instance.FindInstance(id) == null) && waited < 40f)
        {
            waited += 0.5f;
            yield return new WaitForSeconds(0.5f);
        }

        var back = new List<string>();
        var lost = new List<string>();
        foreach (var kv in ids)
        {
            var found = ZNetScene.instance.FindInstance(kv.Key);
            var zdo = ZDOMan.instance.GetZDO(kv.Key);
            // A piece counts as back only if it is loaded, its saved object exists and its prefab
            // name is unchanged; otherwise the note tells a saved but unbuilt piece from one gone
            // from the save.
            if (found != null && zdo != null && Utils.GetPrefabName(found) == kv.Value) back.Add(kv.Value);
            else lost.Add(kv.Value + (zdo != null ? " (saved, not rebuilt)" : " (gone from the save)"));
        }

        c.Put("back", string.Join(", ", back.ToArray()));
        // Every placed piece must be back.
        c.Expect(lost.Count == 0, "pieces did not come back with their feature off: " + string.Join(", ", lost.ToArray()));

        // Leave the world the way it was found.
        foreach (var id in ids.Keys)
            PilotKit.Remove(ZNetScene.instance.FindInstance(id));
    }

    // ------- saved CysaRa items, read with their feature off

    private static IEnumerator Items(TestPilot.Check c)
    {
        // Without the item database no prefabs can be looked up.
        if (!c.Expect(ObjectDB.instance != null, "no item list")) yield break;

        // Both on while the items are saved.
        yield return PilotKit.ServerCfg("9 - Crafting and inventory", "Backpack", true, () => Backpack.Enabled != null && Backpack.Enabled.Value, c);
        // Both features are on while the items are saved.
        yield return PilotKit.ServerCfg("0 - Features", "Flashbangs", true, () => Plugin.FlashbangsEnabled != null && Plugin.FlashbangsEnabled.Value, c);

        // Other item prefabs whose names start with MP_ and that have an ItemDrop are added in
        // ordinal name order, skipping names already there.
        var names = new List<string>(ItemNames);
        foreach (var go in ObjectDB.instance.m_items.Where(g => g != null && g.name.StartsWith("MP_", StringComparison.Ordinal)
                                                              && g.GetComponent<ItemDrop>() != null)
                                                    .OrderBy(g => g.name, StringComparer.Ordinal))
        {
            // The size test comes before adding, so the list never passes eight names.
            if (names.Count >= 8) break;
            if (!names.Contains(go.name)) names.Add(go.name);
        }

        // Eight by four gives 32 slots for at most eight items.
        var chest = new Inventory("mp_pilot_memory1125", null, 8, 4);
        var put = new List<string>();
        foreach (var name in names)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(name);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) { c.Fail("no item prefab called " + name); continue; }
            // Each item is a clone of the prefab's item data, given its drop prefab and a stack of
            // one; only items the chest accepted are listed as put.
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            if (chest.AddItem(item)) put.Add(name);
        }

        // Saved the way a container saves its items.
        var saved = new ZPackage();
        // Saving writes the chest into the package the way a container saves its items.
        chest.Save(saved);
        c.Put("saved", string.Join(", ", put.ToArray()));

        // Both off now, then the same items loaded back.
        yield return PilotKit.ServerCfg("9 - Crafting and inventory", "Backpack", false, () => Backpack.Enabled != null && !Backpack.Enabled.Value, c);
        // Both features are off before the same bytes are loaded back.
        yield return PilotKit.ServerCfg("0 - Features", "Flashbangs", false, () => Plugin.FlashbangsEnabled != null && !Plugin.FlashbangsEnabled.Value, c);

        var again = new Inventory("mp_pilot_memory1125_again", null, 8, 4);
        // A fresh package over the saved bytes lets the load read them from the start.
        again.Load(new ZPackage(saved.GetArray()));
        // Items that come back without a drop prefab are named "?", so they never match a saved
        // name.
        var came = again.GetAllItems().Select(i => i.m_dropPrefab != null ? i.m_dropPrefab.name : "?").ToList();
        c.Put("loaded", string.Join(", ", came.ToArray()));

        var missing = put.Where(n => !came.Contains(n)).ToList();
        // At least two items must have been saved for the check to mean anything.
        c.Expect(put.Count >= 2, "fewer than two CysaRa items could be saved");
        c.Expect(missing.Count == 0, "these items vanished on load with their feature off: " + string.Join(", ", missing.ToArray()));
    }
}
