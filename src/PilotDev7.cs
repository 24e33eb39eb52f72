using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content;

// Test suites for staff help, kilns, feeders, the Vellerel set and the admin regalia.
internal static class PilotDev7
{
    private const string FakeId = "76561190000000017";
    private const string Immobilized = "Immobilized";

    // Config section and key names, so the switches flip cleanly by name.
    private const string KilnSection = "5 - Production";
    private const string KilnKey = "Kilns burn only wood";
    private const string PantrySection = "1 - Quality of Life";
    private const string PantryKey = "Tames eat from nearby chests";

    // Woods the kiln refuses when the switch is on.
    private static readonly string[] OtherWood =
        { "FineWood", "RoundLog", "YggdrasilWood" };

    // The admin regalia pieces, by the end of their prefab names.
    private static readonly string[] RegaliaParts = { "Helm", "Chest", "Legs", "Cape" };

    // The four Vellerel set pieces.
    private static readonly string[] JardvordrArmour =
    {
        "MP_Legend_ZalrerexJardvordrHelm", "MP_Legend_ZalrerexJardvordrChest",
        "MP_Legend_ZalrerexJardvordrLegs", "MP_Legend_ZalrerexJardvordrCape",
    };

    // A log listener that keeps every line matching what it is waiting for.
    private sealed class Ears : ILogListener
    {
        internal readonly List<string> Lines = new List<string>();
        private readonly string _want;

        internal Ears(string want) { _want = want; }
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            var text = Convert.ToString(eventArgs?.Data, CultureInfo.InvariantCulture) ?? "";
            if (text.IndexOf(_want, StringComparison.Ordinal) >= 0)
            {
                lock (Lines) Lines.Add(text);
            }
        }
        public void Dispose() { }

        internal bool Heard(string part)
        {
            lock (Lines) return Lines.Any(l => l.IndexOf(part, StringComparison.Ordinal) >= 0);
        }

        internal string All()
        {
            lock (Lines) return string.Join(" | ", Lines.ToArray());
        }
    }

    internal static void Register()
    {
        TestPilot.Suites["staff"] = Staffs;
        TestPilot.Suites["kiln"] = Kilns;
        TestPilot.Suites["feeder"] = Feeders;
        TestPilot.Suites["teraset"] = VellerelSet;
        TestPilot.Suites["regalia"] = Regalia;
        TestPilot.Suites["regaliadeny"] = RegaliaDeny;
    }

    // Flip a server config value and wait until it shows. Used to park a switch at
    // the value a test needs, then put it back where it was.
    private static IEnumerator Flip(string section, string key, bool on, Func<bool> now, TestPilot.Check c)
    {
        // Nothing is sent and nothing is noted when the switch already holds the wanted value, so
        // restoring an unchanged switch costs no wait.
        if (now() != on)
        {
            if (!PilotKit.Remote)
            {
                PilotKit.Cfg(section, key, on);
            }
            else
            {
                var server = ZNet.instance.GetServerPeer();
                if (server != null && ZRoutedRpc.instance != null)
                {
                    var pkg = new ZPackage();
                    pkg.Write("cysara");
                    pkg.Write(section);
                    pkg.Write(key);
                    pkg.Write(on ? "true" : "false");
                    // On a remote server the test asks the server through this routed RPC instead
                    // of writing its own config. The package order is a tag, then section, key and
                    // value as text, and it must match what the receiver reads.
                    ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, "CysaRa_AdminSet2", pkg);
                }
            }
            // Polls every half second for up to 20 seconds. On a remote server the change only
            // shows once the server syncs it back, so the check is repeated until it takes. When
            // it never takes, the note says "did not take" rather than failing.
            for (var waited = 0f; waited < 20f && now() != on; waited += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }
            c?.Put(key + " set to", on + (now() == on ? "" : " (did not take)"));
        }
    }

    // The words a summary uses for a switch the server did not let the test change,
    // which on a dedicated server usually means the test character is not an admin.
    private static string NotTaken(string what)
    {
        return what + " would not change" + (PilotKit.Remote
            ? ", the test character needs to be an admin on the server" : "");
    }

    // A private method on the live object, or on its class when it is static, found
    // by how its arguments are written so an overload is never the wrong one.
    private static object Private(object on, string method, params object[] args)
    {
        var type = on as Type ?? on.GetType();
        // The first lookup uses the runtime types of the arguments. A null argument counts as
        // object. When that finds nothing, it falls back to the name alone, which can pick any
        // overload of that name.
        var hit = AccessTools.Method(type, method,
            args.Select(a => a?.GetType() ?? typeof(object)).ToArray()) ??
            AccessTools.Method(type, method);
        if (hit == null)
        {
            throw new MissingMethodException(type.Name, method);
        }
        // A Type passed in means a static method, so it is invoked with no instance.
        return hit.Invoke(on is Type ? null : on, args);
    }

    // Everything the player wears right now, copied so a wear and remove cycle can
    // be undone afterwards.
    private static List<ItemDrop.ItemData> Worn(Player p)
    {
        return p.GetInventory().GetEquippedItems().ToList();
    }

    // Put everything in the list back on, for those left off with a wear and remove cycle.
    private static void WearAgain(Player p, List<ItemDrop.ItemData> was)
    {
        foreach (var item in was)
        {
            // Only items still in the inventory and not yet worn are put back on. Items dropped or
            // already worn in the meantime are passed over.
            if (item != null && p.GetInventory().ContainsItem(item) && !item.m_equipped)
            {
                p.EquipItem(item, false);
            }
        }
    }

    // Take the item off and remove it from the inventory.
    private static void Drop(Player p, List<ItemDrop.ItemData> items)
    {
        foreach (var item in items)
        {
            if (item == null) continue;
            // An equipped item is taken off before removal so the player is not left wearing
            // something gone from the bag.
            if (item.m_equipped)
            {
                p.UnequipItem(item, false);
            }
            p.GetInventory().RemoveItem(item);
        }
    }

    // ---- Staff ----

    private static IEnumerator Staffs(TestPilot t)
    {
        // This value is read before any test runs so the switch can be put back afterwards. A
        // missing setting counts as off.
        var was = Plugin.LetStaffHelp?.Value == true;
        // Steam IDs, no game needed, run even on a server the test cannot change.
        yield return t.Run("staff", "staff are known by their Steam IDs and wear the badge", c => StaffNames(c), 30f);
        yield return t.Run("staff", "presets never turn staff help on", c => StaffPresets(c), 30f);
        // The switch itself, run both ways on the test server.
        yield return t.Run("staff", "staff help off means a staff ID is a plain player", c => StaffHelp(c, false), 40f);
        yield return t.Run("staff", "staff help on makes a staff ID an admin on the server only", c => StaffHelp(c, true), 40f);
        if (Plugin.LetStaffHelp != null)
        {
            // The restore passes no check, so a failed restore writes nothing into a result.
            yield return Flip(PantrySection, "Let CysaRa staff help here", was, () => Plugin.LetStaffHelp.Value, null);
        }
        // Staff state worked out while the switch was flipped is dropped so it is not carried past
        // the suite.
        Staff.Forget();
        TestPilot.Log("staff put staff help back to " + was);
    }

    private static IEnumerator StaffNames(TestPilot.Check c)
    {
        var me = PilotKit.Me;

        // The two staff IDs are staff, a stranger's is not.
        var first = Staff.Members[0].Id;
        var second = Staff.Members[1].Id;
        c.Put("northwind", Staff.Find(first)?.Name);
        c.Put("stonefox", Staff.Find(second)?.Name);
        c.Expect(Staff.Is(first) && Staff.Find(first).Name == "NorthWind", "NorthWind's Steam ID is not staff");
        c.Expect(Staff.Is(second) && Staff.Find(second).Name == "StoneFox42", "StoneFox42's Steam ID is not staff");
        // The "Steam_" prefixed form of a staff ID must match as well as the bare ID.
        c.Expect(Staff.Is("Steam_" + second), "a Steam_ prefixed staff ID is not staff");
        // The empty string and null must both be refused, as well as the stranger's ID.
        c.Expect(!Staff.Is(FakeId) && !Staff.Is("") && !Staff.Is(null), "a stranger's ID counts as staff");
        var plate = Staff.Badge();
        var word = Loc.T("staff_badge");
        c.Put("badge", PilotKit.Plain(plate));
        c.Expect(word.Length > 0 && plate.Contains(word) && plate.Contains("#E0533D"),
            "the staff badge has no word or colour");

        // The F9 player list lines, one way badged and the other not.
        var asStaff = second + (Staff.Is(second) ? "   ·   " + Staff.Badge() : "");
        var asPlayer = FakeId + (Staff.Is(FakeId) ? "   ·   " + Staff.Badge() : "");
        c.Expect(asStaff.Contains(word) && !asPlayer.Contains(word),
            "the F9 player list line badges the wrong people");
        c.Put("local_is_staff", Staff.LocalIs());

        // Hover names, steered by the same small cache the screen reads, so no other
        // player has to be on the server for the test.
        var seen = PilotDev5.Get<Dictionary<ZDOID, bool>>(typeof(Staff), "Seen");
        if (!c.Expect(seen != null, "no staff hover cache to steer")) yield break;
        var zdo = me.GetZDOID();
        // Whatever the cache held for this character is remembered, so it can be put back exactly,
        // or removed if nothing was there.
        var beforeHas = seen.TryGetValue(zdo, out var beforeValue);

        // The cache timestamp is moved to now so the hover reads the values set next, instead of
        // treating the cache as stale.
        PilotDev5.Set(typeof(Staff), "_seenAt", Time.time);
        seen[zdo] = true;
        var staffHover = me.GetHoverName();
        seen[zdo] = false;
        var playerHover = me.GetHoverName();
        // The cache is restored right after the two reads, before any yield, so no other frame
        // sees the forced values.
        if (beforeHas) seen[zdo] = beforeValue; else seen.Remove(zdo);

        c.Put("hover_staff", PilotKit.Plain(staffHover));
        c.Put("hover_plain", PilotKit.Plain(playerHover));
        c.Expect(staffHover.Contains(word), "a staff player's hover name has no staff badge");
        c.Expect(!playerHover.Contains(word), "a plain player's hover name carries the staff badge");
        yield return null;
    }

    private static IEnumerator StaffPresets(TestPilot.Check c)
    {
        var key = new ConfigDefinition(PantrySection, "Let CysaRa staff help here");
        var banned = (bool)Private(typeof(AdminPanel), "NeverInPresets", key);
        c.Expect(banned, "staff help is not marked as never in presets");

        // Saving a preset walks Sendable(), and that list must not have it either.
        var sent = (IEnumerable)PilotDev5.Call(typeof(AdminPanel), "Sendable");
        var count = 0;
        var included = false;
        foreach (var item in sent)
        {
            count++;
            var def = Traverse.Create(item).Field("Definition").GetValue<ConfigDefinition>();
            if (def != null && def.Section == PantrySection && def.Key == "Let CysaRa staff help here")
            {
                included = true;
            }
        }
        c.Put("preset_settings", count);
        // More than 50 settings is a floor that catches an empty or cut-down Sendable list.
        // Without it, "not included" would pass on nothing.
        c.Expect(count > 50, "only " + count + " settings go into presets");
        c.Expect(!included, "staff help is saved into presets");

        // Loading a preset that says staff help true leaves staff help alone. The
        // restore walks Wanted().
        var set = Activator.CreateInstance(AccessTools.Inner(typeof(AdminPanel), "SavedSet"));
        var values = Traverse.Create(set).Field("Values").GetValue<Dictionary<string, string>>();
        var knew = Traverse.Create(set).Field("Knew").GetValue<List<string>>();
        values["Let CysaRa staff help here"] = "true";
        // The key has to be in Knew as well as in Values, so the preset really claims the setting
        // and Wanted has a chance to pick it up.
        knew.Add("Let CysaRa staff help here");
        var wanted = (IEnumerable)AccessTools.Method(typeof(AdminPanel), "Wanted")
            .Invoke(null, new object[] { set, false });
        var fromPreset = false;
        foreach (var item in wanted)
        {
            var def = Traverse.Create(item).Field("Definition").GetValue<ConfigDefinition>();
            if (def != null && def.Key == "Let CysaRa staff help here") fromPreset = true;
        }
        c.Expect(!fromPreset, "loading a preset that says staff help true would turn it on");
        yield return null;
    }

    // One of the two staff IDs that is on no admin list, which is the only way to see
    // the staff help difference through ZNet.IsAdmin. Null when both are already there.
    private static string StaffNotListed(ZNet net)
    {
        var list = Traverse.Create(net).Field("m_adminList").GetValue<SyncedList>();
        var entries = list != null ? list.GetList() : new List<string>();
        foreach (var m in Staff.Members)
        {
            // IDs are compared with PlayerIds.Same, so a prefixed or bare form on the admin list
            // both count as listed.
            if (entries.Any(r => PlayerIds.Same(r, m.Id))) continue;
            // On a remote server, the client's own staff ID is passed over when the client is
            // staff. Its admin state is set by the server and would not show a difference.
            if (PilotKit.Remote && Staff.LocalIs() &&
                PlayerIds.Same(AdminLock.LocalFullId() ?? "", m.Id)) continue;
            return m.Id;
        }
        return null;
    }

    private static bool Admin(ZNet net, string id)
    {
        // Only a server can answer IsAdmin with its own rules. A client falls back to the admin
        // list the server synced to it.
        if (net.IsServer()) return net.IsAdmin(id);
        var list = net.GetAdminList();
        return list != null && list.Any(r => PlayerIds.Same(r, id));
    }

    private static IEnumerator StaffHelp(TestPilot.Check c, bool on)
    {
        var net = ZNet.instance;
        c.Put("server", PilotKit.Remote ? "remote" : "local");
        if (Plugin.LetStaffHelp == null)
        {
            c.Fail("no staff help setting");
            yield break;
        }

        // Flip the switch itself, through the normal server config flow.
        yield return Flip(PantrySection, "Let CysaRa staff help here", on,
            () => Plugin.LetStaffHelp.Value, c);
        if (Plugin.LetStaffHelp.Value != on)
        {
            c.Skip(NotTaken("Let CysaRa staff help here"));
            yield break;
        }
        // The admin list syncs to connected clients a beat later.
        yield return new WaitForSeconds(0.5f);

        var id = StaffNotListed(net);
        c.Put("staff_id_used", id ?? "none");
        if (id == null)
        {
            // When both staff Steam IDs are already admins there is nothing to tell
            // apart, so it is skipped rather than failed.
            c.Skip("both staff IDs are on this server's admin list already, nothing to tell apart");
            yield break;
        }
        c.Put("helps_here", Staff.HelpsHere);
        c.Put("help_on_for_us", Staff.HelpOnForUs);
        var grantsId = Admin(net, id);
        var grantsFull = Admin(net, "Steam_" + id);
        var stranger = Admin(net, FakeId);
        c.Put("staff_is_admin", grantsId);
        c.Put("staff_steam_is_admin", grantsFull);
        c.Put("stranger_is_admin", stranger);
        c.Expect(!stranger, "a stranger's ID counts as admin");

        // The ban list is a separate SyncedList and must stay out of it either way.
        var bans = Traverse.Create(net).Field("m_bannedList").GetValue<SyncedList>();
        if (bans != null)
        {
            // ListContainsId is the game's check against a list. Asking it about the ban list with
            // a staff ID catches staff help reaching ban checks.
            var banned = (bool)AccessTools.Method(typeof(ZNet), "ListContainsId")
                .Invoke(net, new object[] { bans, id });
            c.Put("staff_on_ban_list", banned);
            c.Expect(!banned, "staff help leaks into the ban list check");
        }

        if (!on)
        {
            // With the switch off, nothing must change.
            c.Expect(!Staff.HelpsHere, "staff help still helps with it off");
            c.Expect(!grantsId && !grantsFull, "a staff ID is an admin with staff help off");
            if (AdminLock.IsSet)
            {
                // With the switch off, a staff ID may pass the lock only when it is on the lock's
                // own ID list.
                c.Expect(!AdminLock.PeerAllowed(id) || AdminLock.Ids.Any(x => PlayerIds.Same(x, id)),
                    "a staff ID passes the Admin panel Steam IDs lock with staff help off");
            }
            yield break;
        }
        if (PilotKit.Remote)
        {
            // A client never grants staff admin itself, the dedicated server does when
            // that client presents a staff Steam ID.
            c.Expect(Staff.HelpOnForUs, "the server said staff help is on but this client does not see it");
            c.Expect(!Staff.HelpsHere, "a client thinks it grants staff admin itself");
            c.Expect(!grantsId, "a client turned a staff ID into an admin on its own");
            c.Note("on a dedicated server only the server grants it; a client cannot read the " +
                "server's own answer, so this checks the client never grants it itself");
            yield break;
        }
        c.Expect(Staff.HelpsHere, "staff help is on but does not help here");
        c.Expect(grantsId && grantsFull, "a staff ID is not an admin with staff help on");
        if (AdminLock.IsSet)
        {
            c.Expect(AdminLock.PeerAllowed(id), "a staff ID is held back by Admin panel Steam IDs with staff help on");
            c.Expect(!AdminLock.PeerAllowed(FakeId), "a stranger passes Admin panel Steam IDs");
        }
    }

    // ---- Kilns ----

    private static IEnumerator Kilns(TestPilot t)
    {
        var was = KilnWood.On;
        yield return t.Run("kiln", "kiln wood only on refuses fine, core and Yggdrasil wood", c => Kiln(c, true), 60f);
        yield return t.Run("kiln", "kiln wood only off takes every wood as in the game", c => Kiln(c, false), 60f);
        yield return Flip(KilnSection, KilnKey, was, () => KilnWood.On, null);
        TestPilot.Log("kiln put the wood switch back to " + was);
    }

    // Fresh wood on the kiln's queue, -1 when there is no smelter to count.
    private static int Queued(ZNetView view)
    {
        if (view == null || !view.IsValid()) return -1;
        // s_queued is the count of input waiting in the kiln on its synced ZDO. Adding one piece
        // raises it by one, for example 0->1.
        return view.GetZDO().GetInt(ZDOVars.s_queued);
    }

    private static IEnumerator Kiln(TestPilot.Check c, bool on)
    {
        var p = PilotKit.Me;
        c.Put("server", PilotKit.Remote ? "remote" : "local");
        yield return Flip(KilnSection, KilnKey, on, () => KilnWood.On, c);
        if (KilnWood.On != on)
        {
            c.Skip(NotTaken(KilnKey));
            yield break;
        }

        var kiln = PilotKit.Spawn("charcoal_kiln", PilotKit.Ahead(3f), 1);
        GameObject chest = null;
        var used = new List<ItemDrop.ItemData>();
        if (!c.Expect(kiln != null, "no charcoal_kiln prefab")) yield break;
        // The kiln is given a few frames to set up its components and ZDO before they are read.
        yield return PilotKit.Frames(3);
        var smelter = kiln.GetComponentInChildren<Smelter>();
        var view = kiln.GetComponent<ZNetView>();
        if (!c.Expect(smelter != null && view != null && view.IsValid(), "the kiln has no smelter"))
        {
            PilotKit.Remove(kiln);
            yield break;
        }
        // Only woods in the kiln's own conversion list are tested. A wood the game does not cook
        // here is noted, not failed.
        var inputs = smelter.m_conversion.Where(v => v?.m_from != null)
            .Select(v => v.m_from.gameObject.name).ToList();
        c.Put("vanilla_inputs", string.Join(",", inputs));
        c.Put("kind", StationRules.KindOf(smelter));
        c.Put("strict", KilnWood.Strict(smelter));
        c.Expect(KilnWood.Strict(smelter) == on, "the kiln is" + (on ? " not" : "") + " strict with the switch " + (on ? "on" : "off"));

        var isItemAllowed = AccessTools.Method(typeof(Smelter), "IsItemAllowed", new[] { typeof(string) });
        var onAdd = AccessTools.Method(typeof(Smelter), "OnAddOre");
        var find = AccessTools.Method(typeof(Smelter), "FindCookableItem");
        c.Expect((bool)isItemAllowed.Invoke(smelter, new object[] { "Wood" }), "the kiln refuses plain Wood");

        foreach (var wood in OtherWood)
        {
            if (!inputs.Contains(wood))
            {
                c.Note(wood + " is not a kiln input in this game version");
                continue;
            }
            var allowed = (bool)isItemAllowed.Invoke(smelter, new object[] { wood });
            c.Put("allowed_" + wood, allowed);
            c.Expect(allowed != on, wood + (on ? " is allowed with the switch on" : " is refused with the switch off"));

            // Put in by hand, through the smelter's own add.
            var stack = PilotKit.Give(wood);
            if (!c.Expect(stack != null, "could not give " + wood)) continue;
            used.Add(stack);
            var queue = Queued(view);
            var had = PilotKit.CountOf(wood);
            // This calls the same handler a player's hand uses. It is passed the add switch, the
            // player and the stack.
            var went = (bool)onAdd.Invoke(smelter, new object[] { smelter.m_addOreSwitch, p, stack });
            yield return PilotKit.Frames(3);
            var now = Queued(view);
            c.Put("hand_" + wood, went + " queue " + queue + "->" + now + " bag " + had + "->" + PilotKit.CountOf(wood));
            // With the switch on, a refused wood must leave the queue and the bag count unchanged.
            // With it off, the queue goes up one and the bag goes down one.
            if (on) c.Expect(!went && now == queue && PilotKit.CountOf(wood) == had, wood + " went into the kiln by hand with the switch on");
            else c.Expect(went && now == queue + 1 && PilotKit.CountOf(wood) == had - 1, wood + " did not go into the kiln by hand with the switch off");
        }

        var wood0 = PilotKit.Give("Wood");
        if (c.Expect(wood0 != null, "could not give Wood"))
        {
            used.Add(wood0);
            var before = Queued(view);
            var put = (bool)onAdd.Invoke(smelter, new object[] { smelter.m_addOreSwitch, p, wood0 });
            yield return PilotKit.Frames(3);
            c.Put("hand_Wood", put + " queue " + before + "->" + Queued(view));
            c.Expect(put && Queued(view) == before + 1, "plain Wood did not go into the kiln by hand");
        }

        // The chest feed reads a chest's inventory, so prove the gate lives in the
        // smelter's own picker and lands the same both ways.
        var bag = new Inventory("pilot", null, 4, 2);
        bag.AddItem("FineWood", 3, 1, 0, 0L, "", true, false);
        var before2 = (ItemDrop.ItemData)find.Invoke(smelter, new object[] { bag });
        c.Put("cookable_finewood_only", before2?.m_dropPrefab?.name ?? "none");
        c.Expect(on ? before2 == null : before2 != null && before2.m_dropPrefab.name == "FineWood",
            "a bag of only FineWood gives the kiln " + (before2?.m_dropPrefab?.name ?? "nothing"));
        bag.AddItem("Wood", 3, 1, 0, 0L, "", true, false);
        var mixed = (ItemDrop.ItemData)find.Invoke(smelter, new object[] { bag });
        c.Put("cookable_mixed", mixed?.m_dropPrefab?.name ?? "none");
        // With the switch on, a mix must still give plain Wood, so the refusal skips the refused
        // wood instead of blocking the whole bag.
        if (on) c.Expect(mixed != null && mixed.m_dropPrefab.name == "Wood",
            "a bag of FineWood and Wood gives the kiln " + (mixed?.m_dropPrefab?.name ?? "nothing") + " with the switch on");

        // Build a chest just by the kiln. These kilns stage wood from any near chest,
        // so the test only runs when there is no other storage to find.
        try
        {
            chest = PilotKit.Spawn("piece_chest_wood",
                smelter.transform.position + p.transform.right * 2.5f, 1);
        }
        catch (Exception ex)
        {
            c.Note("no chest: " + ex.Message);
        }
        yield return PilotKit.Frames(3);
        var box = chest != null ? chest.GetComponent<Container>() : null;
        if (box != null)
        {
            var creator = p.GetPlayerID();
            // Both pieces get the same creator so any ownership rule in the chest feed sees them
            // as one builder's.
            chest.GetComponent<Piece>()?.SetCreator(creator, UserInfo.GetLocalUser().UserId);
            kiln.GetComponent<Piece>()?.SetCreator(creator, UserInfo.GetLocalUser().UserId);
            yield return PilotKit.Frames(2);
            box.GetInventory().AddItem("FineWood", 5, 1, 0, 0L, "", true, false);
            var near = StationAutomation.Chests(smelter);
            c.Put("chests_near_kiln", near.Count);
            // The feed runs only when this chest is the single one found. A feed with other chests
            // nearby could take wood out of storage that is not the test's.
            if (near.Count == 1 && near[0] == box)
            {
                var queueBefore = Queued(view);
                // The automation step is called directly with the kiln's kind, rather than waiting
                // for its own timer.
                AccessTools.Method(typeof(StationAutomation), "Smelter",
                    new[] { typeof(Smelter), typeof(ZNetView), typeof(string) })
                    .Invoke(null, new object[] { smelter, view, StationRules.KindOf(smelter) });
                yield return PilotKit.Frames(3);
                var left = box.GetInventory().CountItems(
                    ObjectDB.instance.GetItemPrefab("FineWood").GetComponent<ItemDrop>().m_itemData.m_shared.m_name,
                    -1, true);
                c.Put("from_chest", "queue " + queueBefore + "->" + Queued(view) + ", FineWood left " + left);
                if (on) c.Expect(Queued(view) == queueBefore && left == 5,
                    "the kiln took FineWood from a chest with the switch on");
                else c.Expect(Queued(view) > queueBefore && left < 5,
                    "the kiln did not take FineWood from a chest with the switch off");
            }
            else
            {
                c.Note("other chests are near the kiln, so the chest feed was left out to keep their wood safe");
            }
            // The chest is emptied before removal so no FineWood drops on the ground.
            box.GetInventory().RemoveAll();
        }
        else
        {
            c.Note("could not place a chest for the chest feed check");
        }

        foreach (var stack in used)
        {
            // Stacks the smelter already took are no longer in the bag, so only those still there
            // are removed.
            if (PilotKit.Bag.ContainsItem(stack)) PilotKit.Bag.RemoveItem(stack);
        }
        PilotKit.Remove(chest);
        PilotKit.Remove(kiln);
        c.Note("builders never carry fine, core or Yggdrasil wood to a kiln and skip anything the switch refuses, " +
            "so they are not driven here");
    }

    // ---- Eating from chests ----

    private static IEnumerator Feeders(TestPilot t)
    {
        var was = TamePantry.Enabled;
        yield return t.Run("feeder", "a hungry tame walks to a feeder and eats its raw meat", c => Feed(c), 90f);
        yield return Flip(PantrySection, PantryKey, was, () => TamePantry.Enabled, null);
        TestPilot.Log("feeder put tames eat from chests back to " + was);
    }

    // A hungry tamed wolf walks to a feeder with RawMeat in it, eats the meat, and is
    // hungry no more with the meat gone from the feeder.
    private static IEnumerator Feed(TestPilot.Check c)
    {
        var p = PilotKit.Me;
        c.Put("server", PilotKit.Remote ? "remote" : "local");
        yield return Flip(PantrySection, PantryKey, true, () => TamePantry.Enabled, c);
        if (!TamePantry.Enabled)
        {
            c.Skip(NotTaken(PantryKey));
            yield break;
        }

        // Somewhere flat and open, and no sleep, so the wolf is awake for the walk.
        PilotDev5.Day();
        var at = PilotKit.Ahead(3f, 2f);
        float h;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out h))
        {
            // The feeder is set just on the solid ground height, 0.02 above it, so it does not
            // float or sink on uneven ground.
            at.y = h + 0.02f;
        }
        // Which feeder prefab exists depends on the separate pens setting.
        var kind = TamePens.SeparateOn ? "MP_TameFeeder" : "MP_CompanionFeeder";
        c.Put("feeder", kind);
        var feederGo = PilotKit.Spawn(kind, at, 1);
        GameObject wolfGo = null;
        if (!c.Expect(feederGo != null, "no " + kind + " prefab")) yield break;
        try
        {
            yield return PilotKit.Frames(3);
            feederGo.GetComponent<Piece>()?.SetCreator(p.GetPlayerID(), UserInfo.GetLocalUser().UserId);
            var feeder = feederGo.GetComponent<Container>();
            if (!c.Expect(feeder != null && CompanionFeeder.IsFeeder(feeder), "the feeder is not a feeder")) yield break;
            // The feeder is made public so the tame's access does not rest on who owns it.
            feeder.m_privacy = Container.PrivacySetting.Public;

            // A real wolf, tamed by the test.
            wolfGo = PilotKit.Spawn("Wolf", PilotKit.Ahead(12f, 2f), 1);
            if (!c.Expect(wolfGo != null, "no Wolf")) yield break;
            yield return new WaitForSeconds(1f);
            var tame = wolfGo.GetComponent<Tameable>();
            var wolf = wolfGo.GetComponent<Character>();
            var ai = wolfGo.GetComponent<MonsterAI>();
            if (!c.Expect(tame != null && wolf != null && ai != null, "the wolf is not tameable")) yield break;
            Traverse.Create(tame).Method("Tame").GetValue();
            yield return new WaitForSeconds(0.5f);
            c.Expect(wolf.IsTamed(), "the wolf did not tame");

            // Hungry, with its last meal cleared.
            wolfGo.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tameLastFeeding, 0L);
            c.Expect(tame.IsHungry(), "the wolf is not hungry after its last meal was cleared");
            // RawMeat is on every wolf's food list today, but use whatever the pick
            // would really be if a mod ever removed it.
            var food = "RawMeat";
            // The food is switched only when the wolf has a food list and RawMeat is not on it. An
            // empty list keeps RawMeat.
            if (ai.m_consumeItems != null && ai.m_consumeItems.Count > 0 &&
                !ai.m_consumeItems.Any(d => d != null && d.gameObject.name == food))
            {
                food = ai.m_consumeItems.First(d => d != null).gameObject.name;
                c.Note("wolves do not eat RawMeat here, used " + food);
            }
            feeder.GetInventory().AddItem(food, 3, 1, 0, 0L, "", true, false);
            var token = ObjectDB.instance.GetItemPrefab(food).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            var before = feeder.GetInventory().CountItems(token);

            var gap = Utils.DistanceXZ(wolf.transform.position, feeder.transform.position);
            c.Put("food", food);
            c.Put("start_gap", gap);
            // The walk is only tested from outside the plain chest range, otherwise the
            // wolf eats the meat without walking.
            c.Put("pantry_range", TamePantry.Range());
            c.Put("feeder_range", CompanionFeeder.Range());
            // The check passes when the wolf starts outside the plain chest range, or when that
            // range is 9 or more and the start gap cannot be made to clear it.
            c.Expect(gap > TamePantry.Range() || TamePantry.Range() >= 9f,
                "the wolf starts inside the plain chest range, so the feeder range is not tested");
            c.Put("ghost", p.InGhostMode());
            c.Put("knockout_mode", TameKnockout.On ? "on" : "off");
            c.Put("penned", TameControl.PenOf(ai, out _, out _));
            c.Put("wolf_start", Mind(ai, wolf, feeder, wolf.transform.position));

            // Watch it for up to 70 seconds and see whether it ever walks closer and
            // whether the pile goes down.
            var track = new List<string>();
            var last = wolf.transform.position;
            var closest = gap;
            var waited = 0f;
            // The loop ends as soon as the wolf is no longer hungry, or after 70 one-second steps.
            while (waited < 70f && tame.IsHungry() && wolf != null && !wolf.IsDead())
            {
                yield return new WaitForSeconds(1f);
                waited++;
                if (wolf == null) break;
                var now = wolf.transform.position;
                closest = Mathf.Min(closest, Utils.DistanceXZ(now, feeder.transform.position));
                // One track entry every 5 seconds. "moved" is measured from the last entry, not
                // the last second.
                if ((int)waited % 5 == 0)
                {
                    track.Add(PilotKit.F(waited) + "s " + Mind(ai, wolf, feeder, last));
                    last = now;
                }
            }
            c.Put("track", string.Join("; ", track));
            var after = feeder.GetInventory().CountItems(token);
            c.Put("waited", waited);
            c.Put("closest", closest);
            c.Put("meat", before + "->" + after);
            c.Put("hungry_after", tame.IsHungry());
            c.Put("feeder_standing", feederGo != null);
            // The wolf must get at least 2 closer than where it started. For example, from a 12
            // gap it must come under 10.
            c.Expect(closest < gap - 2f, "the wolf never walked toward the feeder");
            c.Expect(!tame.IsHungry(), "the wolf is still hungry after " + waited + " s");
            c.Expect(after < before, "no meat left the feeder");
            feeder.GetInventory().RemoveAll();
        }
        finally
        {
            PilotKit.Remove(wolfGo);
            PilotKit.Remove(feederGo);
        }
    }

    // What the wolf's brain is doing, as one line for the track.
    private static string Mind(MonsterAI ai, Character wolf, Container feeder, Vector3 last)
    {
        if (ai == null || wolf == null) return "gone";
        var t = Traverse.Create(ai);
        var at = wolf.transform.position;
        var clock = t.Field("m_timeSinceHurt").GetValue<float>();
        var search = t.Field("m_consumeSearchTimer").GetValue<float>();
        var list = new List<string>();
        list.Add("gap " + PilotKit.F(feeder != null ? Utils.DistanceXZ(at, feeder.transform.position) : -1f));
        list.Add("moved " + PilotKit.F(Utils.DistanceXZ(at, last)));
        list.Add("speed " + PilotKit.F(wolf.GetVelocity().magnitude));
        list.Add("ai clock " + PilotKit.F(clock));
        list.Add("search " + PilotKit.F(search));
        list.Add(ai.IsSleeping() ? "asleep" : "awake");
        list.Add(ai.IsAlerted() ? "alert" : "calm");
        var hostile = ai.GetTargetCreature();
        list.Add("target " + (hostile != null ? hostile.name : "none"));
        var follow = ai.GetFollowTarget();
        list.Add("follow " + (follow != null ? follow.name : "none"));
        var giving = t.Field("m_consumeTarget").GetValue<ItemDrop>();
        list.Add("eats " + (giving != null ? giving.name : "none"));
        list.Add("pantry " + TamePantry.Heading(ai));
        if (feeder != null)
        {
            // HavePath is asked toward the feeder and toward a point 4 ahead. This tells a blocked
            // route apart from a wolf that cannot move at all.
            list.Add("path to feeder " + t.Method("HavePath", new[] { typeof(Vector3) })
                .GetValue<bool>(feeder.transform.position));
        }
        list.Add("path 4m " + t.Method("HavePath", new[] { typeof(Vector3) })
            .GetValue<bool>(at + wolf.transform.forward * 4f));
        var zv = wolf.GetComponent<ZNetView>();
        list.Add(zv != null && zv.IsValid() && zv.IsOwner() ? "owned" : "not owned");
        var down = TameKnockout.ZdoOf(wolf);
        list.Add("down " + (down != null ? down.GetLong(TameKnockout.DownHash).ToString(CultureInfo.InvariantCulture) : "no zdo"));
        RaycastHit h;
        list.Add("on " + (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out h, 3f,
            LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain")) ? h.collider.name : "nothing"));
        if (wolf.IsAttached()) list.Add("attached");
        return string.Join(", ", list);
    }

    // ---- The Vellerel set ----

    private static IEnumerator VellerelSet(TestPilot t)
    {
        var p = PilotKit.Me;
        var was = Worn(p);
        var made = new List<ItemDrop.ItemData>();
        Character troll = null;
        // The heart and chain are saved before the tests and put back after, because the tests
        // overwrite them.
        var heart = PilotDev5.Get<int>(typeof(ZalrerexJardvordr), "_heart");
        yield return t.Run("teraset", "the full set dresses", c => VellerelDress(c, p, made), 10f);
        troll = PilotDev5.Foe("Troll", 4f);
        yield return PilotKit.Frames(5);
        yield return t.Run("teraset", "a thrown spear roots the target and bursts stone shards",
            c => SpearThrow(c, troll, true), 30f);
        yield return t.Run("teraset", "spear damage grows as the heart fills", c => SpearHeart(c, troll), 30f);
        yield return t.Run("teraset", "a perfect parry with the buckler roots the swinger and bursts stone",
            c => Parry(c, troll), 30f);
        // The parry test can kill or remove the troll, so a fresh one is spawned for the
        // three-piece throw.
        if (troll == null || troll.IsDead())
        {
            troll = PilotDev5.Foe("Troll", 4f);
            yield return PilotKit.Frames(5);
        }
        yield return t.Run("teraset", "three pieces do not root on a throw", c =>
        {
            var cape = made.FirstOrDefault(i => i.m_dropPrefab != null &&
                                                i.m_dropPrefab.name == "MP_Legend_ZalrerexJardvordrCape");
            // Taking the cape off leaves three of the four set pieces worn.
            if (cape != null) p.UnequipItem(cape, false);
            return SpearThrow(c, troll, false);
        }, 30f);

        PilotDev5.Set(typeof(ZalrerexJardvordr), "_heart", heart);
        PilotDev5.Set(typeof(ZalrerexJardvordr), "_chain", 0);
        if (troll != null) PilotKit.Remove(troll.gameObject);
        Drop(p, made);
        WearAgain(p, was);
        PilotKit.Heal(p);
    }

    // The four set pieces, the buckler and a spear, given on the player's own
    // inventory and worn, the legendaries grown full.
    private static IEnumerator VellerelDress(TestPilot.Check c, Player p, List<ItemDrop.ItemData> made)
    {
        p.UnequipAllItems();
        foreach (var key in JardvordrArmour.Concat(new[] { "MP_Legend_ZalrerexJardvordrBuckler", "SpearBronze" }))
        {
            var it = PilotKit.Give(key);
            if (!c.Expect(it != null, "could not give " + key)) continue;
            made.Add(it);
            // Only legendaries are grown, to full at 1.
            if (SupporterLegendaries.Of(it) != null) LegendGrowth.Set(it, 1f);
            c.Expect(p.EquipItem(it, false), "could not wear " + key);
        }
        yield return PilotKit.Frames(1);
        c.Put("worn", string.Join(",", Worn(p).Select(i => i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name).ToArray()));
        c.Put("level", LegendWaking.Level(made.FirstOrDefault()));
        c.Put("set_count", ZalrerexJardvordr.WornOf("spear_of_jord", "jardvordr"));
        c.Expect(ZalrerexJardvordr.WornOf("spear_of_jord", "jardvordr") == 4, "the four set pieces do not count as a set");
    }

    private static void Unroot(Character who)
    {
        // The status is removed by the stable hash of its name, the same hash HaveStatusEffect is
        // checked with.
        who.GetSEMan()?.RemoveStatusEffect(Immobilized.GetStableHashCode(), true);
    }

    private static bool Rooted(Character who)
    {
        return who != null && who.GetSEMan() != null &&
               who.GetSEMan().HaveStatusEffect(Immobilized.GetStableHashCode());
    }

    // Shard projectiles within the radius, known by "splitner" in their name.
    private static int Shards(Vector3 at, float radius)
    {
        var n = 0;
        // Every projectile in the scene is scanned. Shards are counted only near the hit, so the
        // before and after counts differ only by what the hit spawned.
        foreach (var pr in UnityEngine.Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None))
        {
            if (pr != null && pr.name.IndexOf("splitner", StringComparison.OrdinalIgnoreCase) >= 0 &&
                Vector3.Distance(pr.transform.position, at) <= radius)
            {
                n++;
            }
        }
        return n;
    }

    private static HitData Spear(Player p, Character who, float pierce, bool thrown)
    {
        var hit = new HitData();
        hit.m_damage.m_pierce = pierce;
        hit.m_skill = Skills.SkillType.Spears;
        hit.m_ranged = thrown;
        hit.m_hitType = HitData.HitType.PlayerHit;
        hit.m_point = who.GetCenterPoint();
        var away = who.transform.position - p.transform.position;
        away.y = 0f;
        // Flat direction from player to target. When they stand within 0.1 of each other, forward
        // is used in place of a zero vector.
        hit.m_dir = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
        hit.SetAttacker(p);
        return hit;
    }

    // A thrown spear hit, dealt straight to the troll.
    private static IEnumerator SpearThrow(TestPilot.Check c, Character troll, bool set)
    {
        var p = PilotKit.Me;
        if (!c.Expect(troll != null && !troll.IsDead(), "no troll to throw at")) yield break;
        troll.SetHealth(troll.GetMaxHealth());
        Unroot(troll);
        // The spear cooldown and the chain are cleared so the throw is not blocked or boosted by
        // an earlier hit.
        PilotDev5.Set(typeof(ZalrerexJardvordr), "_spearReady", 0f);
        PilotDev5.Set(typeof(ZalrerexJardvordr), "_chain", 0);
        yield return PilotKit.Frames(2);
        c.Put("set_count", ZalrerexJardvordr.WornOf("spear_of_jord", "jardvordr"));

        var at = troll.GetCenterPoint();
        var before = Shards(at, 8f);
        var hit = Spear(p, troll, 60f, true);
        troll.Damage(hit);
        // Shards are counted straight after Damage, before any frame passes, in case the shards
        // vanish on impact.
        var after = Shards(at, 8f);
        yield return PilotKit.Frames(3);
        c.Put("bonus_blunt", hit.m_damage.m_blunt);
        c.Put("shards", before + "->" + after);
        c.Put("rooted", Rooted(troll));
        if (set)
        {
            c.Expect(Rooted(troll), "the thrown spear did not root the troll");
            c.Expect(after > before, "no stone shards burst from the thrown spear");
            c.Expect(hit.m_damage.m_blunt > 0f, "the set added no earth damage to the spear");
        }
        else
        {
            c.Expect(!Rooted(troll), "the spear rooted with only three set pieces");
            c.Expect(after == before, "stone shards burst with only three set pieces");
        }
        Unroot(troll);
    }

    // An empty heart against a heart of 99, same troll, same hit.
    private static IEnumerator SpearHeart(TestPilot.Check c, Character troll)
    {
        var p = PilotKit.Me;
        if (!c.Expect(troll != null && !troll.IsDead(), "no troll")) yield break;
        var bonus = new float[2];
        var fills = new[] { 0, 99 };
        for (var i = 0; i < 2; i++)
        {
            troll.SetHealth(troll.GetMaxHealth());
            PilotDev5.Set(typeof(ZalrerexJardvordr), "_heart", fills[i]);
            PilotDev5.Set(typeof(ZalrerexJardvordr), "_chain", 0);
            var hit = Spear(p, troll, 100f, false);
            troll.Damage(hit);
            // The same HitData is read after Damage, so m_blunt holds the earth bonus the set
            // wrote into it.
            bonus[i] = hit.m_damage.m_blunt;
            yield return PilotKit.Frames(2);
        }
        PilotDev5.Set(typeof(ZalrerexJardvordr), "_heart", 0);
        c.Put("bonus_empty_heart", bonus[0]);
        c.Put("bonus_full_heart", bonus[1]);
        c.Expect(bonus[0] > 0f, "an empty heart adds nothing to the spear");
        // A heart of 99 must add more than one and a half times the empty-heart bonus. For
        // example, 10 empty needs over 15 full.
        c.Expect(bonus[1] > bonus[0] * 1.5f, "a full heart does not grow the spear's damage");
    }

    // A real incoming hit into the player's BlockAttack, then half a second for the
    // burst to land.
    private static IEnumerator Parry(TestPilot.Check c, Character troll)
    {
        var p = PilotKit.Me;
        if (!c.Expect(troll != null && !troll.IsDead(), "no troll to parry")) yield break;
        var shield = LegendCasts.Shield(p);
        c.Put("shield", shield?.m_dropPrefab?.name ?? "none");
        if (!c.Expect(shield != null && shield.m_dropPrefab.name == "MP_Legend_ZalrerexJardvordrBuckler",
            "the buckler is not in hand")) yield break;

        troll.transform.position = p.transform.position + p.transform.forward * 2.5f;
        // Max health is raised to 100000 so the parry burst cannot kill the troll. The test needs
        // it alive to check the root.
        troll.SetMaxHealth(100000f);
        troll.SetHealth(troll.GetMaxHealth());
        Unroot(troll);
        PilotDev5.Face(p, troll.transform.position);
        yield return PilotKit.Frames(3);
        PilotDev5.Set(typeof(ZalrerexJardvordr), "_parryReady", 0f);
        p.AddStamina(p.GetMaxStamina());
        // A block timer of 0.05 makes the block fresh, which is what counts as a perfect parry. It
        // is set back to -1 once the test is done.
        Traverse.Create(p).Field("m_blockTimer").SetValue(0.05f);

        var hp = troll.GetHealth();
        c.Put("troll_max_health", troll.GetMaxHealth());
        c.Put("troll_health_before", hp);
        var took = new List<string>();
        Action<float, Character> onHurt = (amount, by) =>
            took.Add(PilotKit.F(amount) + " from " + (by != null ? by.name.Replace("(Clone)", "") : "nobody"));
        var died = false;
        Action onDeath = () => died = true;
        troll.m_onDamaged += onHurt;
        troll.m_onDeath += onDeath;

        var hit = new HitData();
        hit.m_damage.m_slash = 10f;
        hit.m_hitType = HitData.HitType.EnemyHit;
        hit.m_point = p.GetCenterPoint();
        hit.m_dir = -p.transform.forward;
        hit.SetAttacker(troll);
        var blocked = (bool)AccessTools.Method(typeof(Humanoid), "BlockAttack",
            new[] { typeof(HitData), typeof(Character) })
            .Invoke(p, new object[] { hit, troll });
        c.Put("troll_health_after_block", troll != null ? troll.GetHealth() : -1f);
        // Held half a second, so every burst gets its chance.
        var gone = -1f;
        // Time.deltaTime is summed each frame, so the wait is about half a second whatever the
        // frame rate.
        for (var w = 0f; w < 0.5f; w += Time.deltaTime)
        {
            // gone records when the troll object disappeared, if it did, to explain a troll that
            // did not live.
            if (troll == null && gone < 0f) gone = w;
            yield return null;
        }
        Traverse.Create(p).Field("m_blockTimer").SetValue(-1f);
        c.Put("troll_hurt_by", string.Join(" | ", took.ToArray()));
        c.Put("troll_died", died);
        c.Put("troll_gone_after_s", gone);
        // Handlers come off only when the troll still exists. A destroyed troll takes its events
        // with it.
        if (troll != null)
        {
            troll.m_onDamaged -= onHurt;
            troll.m_onDeath -= onDeath;
        }
        c.Put("blocked", blocked);
        c.Put("troll_alive", troll != null && !troll.IsDead());
        c.Put("rooted", Rooted(troll));
        c.Put("troll_lost", troll != null ? hp - troll.GetHealth() : 0f);

        if (!c.Expect(troll != null && !troll.IsDead(), "the troll did not live through the parry")) yield break;
        c.Expect(blocked, "the parry was not a block");
        c.Expect(Rooted(troll), "the perfect parry did not root the troll");
        c.Expect(hp - troll.GetHealth() > 0f, "no stone burst hurt the troll on the parry");
        Unroot(troll);
    }

    // ---- The admin regalia ----

    private static IEnumerator Regalia(TestPilot t)
    {
        yield return t.Run("regalia", "an admin wears the regalia and uses its powers", c => RegaliaUse(c), 60f);
    }

    private static IEnumerator RegaliaDeny(TestPilot t)
    {
        yield return t.Run("regaliadeny", "a plain player cannot wear or use the regalia", c => RegaliaRefused(c), 40f);
    }

    // Give the four pieces of a regalia set out by name, on the test character's own
    // inventory, so one character can be dressed as an admin and another left plain.
    private static List<ItemDrop.ItemData> GiveRegalia(TestPilot.Check c)
    {
        var made = new List<ItemDrop.ItemData>();
        foreach (var part in RegaliaParts)
        {
            var it = PilotKit.Give("MP_Legend_AdminRegalia" + part);
            if (c.Expect(it != null, "could not give MP_Legend_AdminRegalia" + part)) made.Add(it);
        }
        return made;
    }

    // Clear the cooldown of one power, so the next press does its work.
    private static void Rest(int power)
    {
        var ready = PilotDev5.Get<float[]>(typeof(AdminRegalia), "Ready");
        // An index outside the cooldown array is ignored.
        if (ready != null && power >= 0 && power < ready.Length) ready[power] = 0f;
    }

    private static void Press(Player p, int power)
    {
        Rest(power);
        PilotDev5.Call(typeof(AdminRegalia), "Press", p, power);
    }

    // When the test character is an admin it wears the set, the crown lifts it, and
    // every power asks the server and the server does the work.
    private static IEnumerator RegaliaUse(TestPilot.Check c)
    {
        var p = PilotKit.Me;
        c.Put("server", PilotKit.Remote ? "remote" : "local");
        if (!AdminRegalia.Allowed())
        {
            c.Skip("the test character is not an admin here");
            yield break;
        }
        var was = Worn(p);
        var made = GiveRegalia(c);
        var ears = new Ears("Admin regalia");
        BepInEx.Logging.Logger.Listeners.Add(ears);
        Character boar = null;
        try
        {
            p.UnequipAllItems();
            foreach (var it in made)
            {
                c.Expect(p.EquipItem(it, false) && it.m_equipped,
                    "an admin could not wear " + it.m_dropPrefab.name);
            }
            yield return new WaitForSeconds(1f);
            c.Put("crowned", PilotDev5.Get<bool>(typeof(AdminRegalia), "_crowned"));
            c.Expect(PilotDev5.Get<bool>(typeof(AdminRegalia), "_crowned"),
                "the crown does not wake for an admin");
            c.Expect(made.All(i => i.m_equipped), "the regalia was stripped from an admin");

            // Fly up, then stand down, through the same entry a key press uses.
            Press(p, 0);
            yield return PilotKit.Frames(2);
            c.Put("flying", AdminRegalia.Flying);
            c.Expect(AdminRegalia.Flying, "the crown did not lift the admin into flight");
            Press(p, 0);
            yield return PilotKit.Frames(2);
            c.Expect(!AdminRegalia.Flying, "flight did not turn off");

            // Ghost out of combat and back.
            Press(p, 6);
            yield return PilotKit.Frames(2);
            c.Put("ghost", p.InGhostMode());
            c.Expect(p.InGhostMode(), "ghost did not turn on");
            Press(p, 6);
            yield return PilotKit.Frames(2);
            c.Expect(!p.InGhostMode(), "ghost did not turn off");

            // Blink at the ground a little ahead. When the press found a spot its
            // cooldown is running, and then the admin must have moved.
            var from = p.transform.position;
            p.SetLookDir((p.transform.forward + Vector3.down * 0.6f).normalized);
            yield return PilotKit.Frames(3);
            // The player's own teleport cooldown is set so the blink does not count as a vanilla
            // teleport that this cooldown would block.
            Traverse.Create(p).Field("m_teleportCooldown").SetValue(5f);
            Press(p, 1);
            var at = PilotDev5.Get<float[]>(typeof(AdminRegalia), "Ready");
            // A cooldown set into the future shows the press found a target spot. Only then is
            // movement required.
            var blinked = at != null && at[1] > Time.time;
            // Waits up to 5 seconds while the player has moved 1 or less.
            for (var w = 0f; w < 5f && blinked && Vector3.Distance(from, p.transform.position) <= 1f; w += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
            }
            c.Put("blink_moved", Vector3.Distance(from, p.transform.position));
            if (blinked)
                c.Expect(Vector3.Distance(from, p.transform.position) > 1f,
                    "blink found a spot but did not move the admin");
            else
                c.Note("blink found no ground in sight from the test spot");

            // Heal, hurt first so the regalia heal is the only healing on the admin. The
            // wait is the net round trip, which on a remote test server is longer than a
            // local session, so it is polled rather than fixed.
            p.SetLookDir(p.transform.forward);
            p.SetHealth(p.GetMaxHealth() * 0.5f);
            var low = p.GetHealth();
            Press(p, 2);
            // Polls up to 6 seconds until health reaches 99% of max. A remote round trip can take
            // longer than a frame.
            for (var w = 0f; w < 6f && p.GetHealth() < p.GetMaxHealth() * 0.99f; w += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
            }
            c.Put("heal", low + "->" + p.GetHealth());
            c.Expect(p.GetHealth() >= p.GetMaxHealth() * 0.99f, "the regalia heal did not come back from the server");

            // Freeze the creature in sight.
            boar = PilotDev5.Foe("Boar", 6f);
            yield return new WaitForSeconds(0.5f);
            if (boar != null)
            {
                PilotDev5.Face(p, boar.transform.position);
                p.SetLookDir((boar.GetCenterPoint() -
                              (p.m_eye != null ? p.m_eye.position : p.GetCenterPoint())).normalized);
                yield return PilotKit.Frames(3);
                var aimed = (Character)PilotDev5.Call(typeof(AdminRegalia), "Aimed", p, 60f);
                if (aimed != null)
                {
                    Press(p, 5);
                    var frozen = false;
                    for (var w = 0f; w < 5f && !frozen; w += 0.25f)
                    {
                        yield return new WaitForSeconds(0.25f);
                        frozen = AdminRegalia.IsFrozen(aimed.GetComponent<BaseAI>());
                    }
                    c.Put("froze", Utils.GetPrefabName(aimed.gameObject) + " " + frozen);
                    c.Expect(frozen, "freeze did not hold the aimed creature");
                    Press(p, 5);
                    yield return new WaitForSeconds(1f);
                    c.Expect(!AdminRegalia.IsFrozen(aimed.GetComponent<BaseAI>()), "freeze did not let go");
                }
                else c.Note("the crown's aim did not land on the boar from here, freeze left out");
            }

            // What the server logged, for the heal. On a remote server that log is the
            // server's own file, which is not readable from here, so there the result
            // above stands as the proof the server let it through.
            yield return new WaitForSeconds(0.5f);
            c.Put("log", TestPilot.Short(ears.All(), 600));
            // On a local session the server's log is this process's log, so the listener can hear
            // it.
            if (!PilotKit.Remote)
                c.Expect(ears.Heard("used regalia heal"), "the server did not log the regalia heal");
            else
                c.Note("the server's own log is on the server; the heal coming back proves the server allowed it");
            // Any "refused" line from the regalia during an admin run counts as a failure.
            c.Expect(!ears.Heard("refused"), "the server refused an admin");
        }
        finally
        {
            // The listener comes off first, even on an early exit, so it does not keep collecting
            // lines after the test.
            BepInEx.Logging.Logger.Listeners.Remove(ears);
            // Flight is toggled off by the same press that turned it on.
            if (AdminRegalia.Flying) Press(p, 0);
            if (p.InGhostMode()) p.SetGhostMode(false);
            if (boar != null) PilotKit.Remove(boar.gameObject);
            Drop(p, made);
            WearAgain(p, was);
            PilotKit.Heal(p);
        }
    }

    // On a dedicated server a plain test character proves the wearing is refused and a
    // power is refused at the server. On a local test the character is an admin and there
    // is no plain player to copy, so the check is marked away with the reason.
    private static IEnumerator RegaliaRefused(TestPilot.Check c)
    {
        var p = PilotKit.Me;
        c.Put("server", PilotKit.Remote ? "remote" : "local");
        if (AdminRegalia.Allowed())
        {
            c.Skip("the test character is an admin here; run this as a plain player on a dedicated server");
            yield break;
        }
        var made = GiveRegalia(c);
        var ears = new Ears("Admin regalia");
        BepInEx.Logging.Logger.Listeners.Add(ears);
        try
        {
            foreach (var it in made)
            {
                var stayed = p.EquipItem(it, false);
                // Equip must fail, or be undone, so the item is neither reported worn nor left
                // equipped.
                c.Expect(!stayed && !it.m_equipped, "a plain player put on " + it.m_dropPrefab.name);
            }
            yield return new WaitForSeconds(1f);
            c.Expect(!PilotDev5.Get<bool>(typeof(AdminRegalia), "_crowned"),
                "the crown woke for a plain player");

            // A power asked anyway is refused at the server. The heal is asked directly.
            PilotDev5.Set(typeof(AdminRegalia), "_warnedRefused", false);
            p.SetHealth(p.GetMaxHealth() * 0.5f);
            var low = p.GetHealth();
            AccessTools.Method(typeof(AdminRegalia), "Ask")
                .Invoke(null, new object[] { "heal", ZDOID.None, p.transform.position, "" });
            for (var w = 0f; w < 8f && !ears.Heard("refused"); w += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
            }
            c.Put("log", TestPilot.Short(ears.All(), 600));
            c.Put("heal", low + "->" + p.GetHealth());
            c.Expect(ears.Heard("refused heal"), "the server did not refuse a plain player's regalia heal");
            // Health must stay under 90% of max after starting at 50%, so any regalia heal would
            // show.
            c.Expect(p.GetHealth() < p.GetMaxHealth() * 0.9f, "a plain player was healed by the regalia");
        }
        finally
        {
            BepInEx.Logging.Logger.Listeners.Remove(ears);
            Drop(p, made);
            PilotKit.Heal(p);
        }
    }
}
