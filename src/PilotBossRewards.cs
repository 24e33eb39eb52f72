/*
 * Runs two in-game check suites for the boss reward feature. The main suite turns the reward
 * settings on and checks each trophy's data and icon. It then kills every boss and counts the
 * trophies and marks that result, hangs trophies on four kinds of stand, and takes, uses and times
 * each power from a stand. After that it measures what the marks add, checks the server ledger,
 * and writes the carried marks to a file. The reload suite is run in a later session on the same
 * world and character; it reads that file back and checks that the marks survived and that the
 * server returns them on request. Both suites change settings either through local config or
 * through an admin RPC to the server, depending on whether the game is connected to a remote
 * server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CysaRa.Content
{
    /// <summary>
    /// Drives the boss drops on a world: that a kill gives exactly one trophy, that two players near
    /// the boss each get one, that every trophy has a readable name and a picture drawn of its own,
    /// that each power can be hung on a stand and used and lasts its five minutes and comes back
    /// after twenty, and that the marks add to and come off a player's body and are given back by
    /// the server after a reload.
    /// </summary>
    internal static class PilotBossRewards
    {
        /// <summary>
        /// Suite key under which the main run is registered, and the group name every step of it
        /// reports under.
        /// </summary>
        private const string S = "bossrewards";

        /// <summary>
        /// Reference to the player's private guardian power cooldown timer. Power checks it for
        /// null before each write, so a missing field only skips resetting the timer.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<Player, float> Cooldown = SafeAccess.FieldRef<Player, float>("m_guardianPowerCooldown");
        private static readonly HarmonyLib.AccessTools.FieldRef<bool> ForceDisableInit = SafeAccess.StaticFieldRef<bool>(typeof(ZNetView), "m_forceDisableInit");

        /// <summary>
        /// The boss features that are turned on when the test plays on its own world.
        /// </summary>
        private static readonly string[] BossSettings =
        {
            "Mosskin boss", "Vordr boss", "Gravejarl boss", "Ulfarr boss",
            "Bokr boss", "Thogn boss", "Red One boss",
        };

        /// <summary>
        /// Adds both suites to TestPilot's table. The reload suite has its own key so it can be
        /// started on its own in a later session, after the main suite has written its state file.
        /// </summary>
        internal static void Register()
        {
            TestPilot.Suites[S] = Suite;
            TestPilot.Suites["bossrewards_reload"] = Reload;
        }

        /// <summary>
        /// Builds a path per world and character, for example OutDir/bossrewards-Mead-Ulf.txt for
        /// world "Mead" and character "Ulf". SaveForReload writes this file and Survive reads it,
        /// so both runs must use the same world and character names.
        /// </summary>
        private static string StateFile(TestPilot t) =>
            Path.Combine(t.OutDir, "bossrewards-" + t.WorldName + "-" + t.CharName + ".txt");

        // ----- settings -----

        private static IEnumerator Set(string section, string key, bool on)
        {
            // Playing locally, the config value is written at once and nothing is waited for.
            if (!PilotKit.Remote)
            {
                PilotKit.Cfg(section, key, on);
                yield break;
            }
            // Without a server peer or routed RPC, nothing is sent but the 0.3 s wait still runs.
            // Callers find out whether the change took by polling the BossRewards flags
            // afterwards.
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server != null && ZRoutedRpc.instance != null)
            {
                // Fields are written in a fixed order: a tag, the section, the key and the value
                // as the text "true" or "false".
                ZPackage pkg = new ZPackage();
                pkg.Write("cysara");
                pkg.Write(section);
                pkg.Write(key);
                pkg.Write(on ? "true" : "false");
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, "CysaRa_AdminSet2", pkg);
            }
            // A fixed pause after sending. It does not confirm the change, which is why Marks and
            // AllOn poll afterwards.
            yield return new WaitForSeconds(0.3f);
        }

        /// <summary>
        /// Flips boss marks and waits until BossRewards sees the change, asking again up to five times
        /// if it did not take.
        /// </summary>
        private static IEnumerator Marks(bool on)
        {
            // Up to five rounds of asking, each followed by polling every 0.5 s for up to 5 s. The
            // loop exits as soon as MarksOn matches, so nothing is sent when the flag already
            // agrees. In the worst remote case this takes about 5 × 5.3 s.
            for (int tries = 0; tries < 5 && BossRewards.MarksOn != on; tries++)
            {
                yield return Set("6 - World", "Boss marks", on);
                for (float w = 0; w < 5.0f && BossRewards.MarksOn != on; w += 0.5f) yield return new WaitForSeconds(0.5f);
            }
            // A flat settle time after the flag matches, before Passive and Survive read food
            // totals and carry weight.
            yield return new WaitForSeconds(1.5f);
        }

        /// <summary>
        /// Turns on trophies, trophy powers, marks and trophy displays. It turns off the passive
        /// boss powers and the workbench requirement for power stands. It then waits for all three
        /// BossRewards flags and fails the check if any stays off.
        /// </summary>
        private static IEnumerator AllOn(TestPilot.Check c)
        {
            yield return Set("6 - World", "Boss trophies", true);
            yield return Set("6 - World", "Boss trophy powers", true);
            yield return Set("6 - World", "Boss marks", true);
            yield return Set("6 - World", "Passive boss powers", false);
            yield return Set("6 - World", "Forsaken power stands need a workbench", false);
            yield return Set("3 - Building", "Trophy displays", true);
            // The per-boss feature rows are set only when playing locally; on a server they stay
            // as the server has them.
            if (!PilotKit.Remote)
            {
                foreach (string row in BossSettings) yield return Set("0 - Features", row, true);
            }
            // Polls every 0.5 s for up to 20 s. A remote setting that never arrives shows up here
            // as a timeout, and the failure text points to admin rights.
            for (float w = 0; w < 20.0f && !(BossRewards.TrophiesOn && BossRewards.PowersOn && BossRewards.MarksOn); w += 0.5f)
                yield return new WaitForSeconds(0.5f);
            c.Put("server", PilotKit.Remote ? "remote" : "local");
            c.Put("settings_on", BossRewards.TrophiesOn + " " + BossRewards.PowersOn + " " + BossRewards.MarksOn);
            c.Expect(BossRewards.TrophiesOn && BossRewards.PowersOn && BossRewards.MarksOn,
                "the three boss reward settings did not turn on" +
                (PilotKit.Remote ? ", the test character needs to be an admin on the server" : ""));
        }

        // ----- the suite -----

        private static IEnumerator Suite(TestPilot t)
        {
            // Every later step assumes these settings are on, so this runs first with a 40 s
            // limit.
            yield return t.Run(S, "settings on", c => AllOn(c), 40f);

            // Starts from a character with no marks. Kill can then prove each mark came from its
            // own kill, and Passive's full-set count means every boss was killed in this run.
            Player me = PilotKit.Me;
            BossRewards.ClearMarks(me);
            // The ledger is only cleared when playing locally, which is also the only case in
            // which the Ledger step runs.
            if (!PilotKit.Remote) BossRewards.ForgetLedger(me.GetPlayerID());

            // Pure data checks that need no world actions, so they run as a plain step without a
            // time limit.
            yield return t.Run(S, "trophies and icons", Icons);

            // De-pile after each boss so trophies from previous kills don't accumulate near the player
            // and confuse the count check on subsequent kills.
            foreach (BossRewards.Boss boss in BossRewards.Each.ToList())
            {
                // Each boss gets its own step with a 120 s limit. The lambda captures the loop
                // variable, which in C# foreach is fresh for each pass.
                yield return t.Run(S, "kill " + boss.Key + " drop and mark", c => Kill(c, boss, false), 120f);
                yield return PilotLegend.ClearArea(60f);
            }

            yield return t.Run(S, "two players near Mosskin get two trophies", c => Kill(c, BossRewards.ForKey("mosskin"), true), 120f);
            yield return PilotLegend.ClearArea(60f);

            // Runs once after all kills. The trophies are given fresh inside the step, so it does
            // not depend on drops from the kills.
            yield return t.Run(S, "trophies hang on stands, rack and pedestal", c => Hangs(c), 120f);

            foreach (BossRewards.Boss boss in BossRewards.Each.ToList())
            {
                // One step per boss, each building its own stand and resetting the power and
                // cooldown before and after.
                yield return t.Run(S, "power of " + boss.Key + " from a stand", c => Power(c, boss), 60f);
            }

            // Must come after every kill, since it expects the full set of marks.
            yield return t.Run(S, "marks give the passive", c => Passive(c), 30f);
            if (!PilotKit.Remote) yield return t.Run(S, "server ledger", Ledger);
            // Runs last, so the file records the full set that the reload suite will compare
            // against.
            yield return t.Run(S, "save for reload", c => SaveForReload(t, c), 30f);
        }

        private static void Icons(TestPilot.Check c)
        {
            // Saved icons go into a subfolder of the run's output folder, one PNG per trophy
            // prefab name.
            string dir = Path.Combine(TestPilot.Instance.OutDir, "bossrewards-icons");
            Directory.CreateDirectory(dir);
            foreach (BossRewards.Boss boss in BossRewards.Each)
            {
                GameObject prefab = PilotKit.Prefab(boss.Trophy);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                // Expect returns whether the condition held. A missing prefab skips every later
                // check for that boss instead of throwing on a null drop.
                if (!c.Expect(drop != null, boss.Trophy + " is not in the game")) continue;
                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                // Only the first icon is used for the checks and the saved picture.
                Sprite icon = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
                c.Expect(icon != null, boss.Trophy + " has no icon");
                c.Expect(shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy, boss.Trophy + " is not a trophy");
                // A trophy with no attach model would hang as nothing on a stand, so this is
                // checked per trophy.
                c.Expect(ItemStand.GetAttachPrefab(prefab) != null, boss.Trophy + " has nothing to hang");
                string name = Localization.instance.Localize(shared.m_name);
                c.Put(boss.Key + "_name", name);
                c.Put(boss.Key + "_icon", icon != null ? icon.name : "none");
                // A name whose token was not found keeps its leading "$" after Localize, which is
                // how a missing translation shows.
                c.Expect(!name.StartsWith("$", StringComparison.Ordinal), boss.Trophy + " name is not translated");
                StatusEffect power = BossRewards.PowerOf(boss);
                if (c.Expect(power != null, boss.PowerName + " is not in the game"))
                {
                    c.Put(boss.Key + "_power", Localization.instance.Localize(power.m_name) + ", "
                        + power.m_ttl + " s, rest " + power.m_cooldown + " s, icon " + (power.m_icon != null ? power.m_icon.name : "none"));
                    c.Expect(power.m_icon != null, boss.PowerName + " has no icon");
                    // 1200 s is the twenty minute cooldown and 300 s the five minute duration,
                    // compared with Approximately rather than ==.
                    c.Expect(Mathf.Approximately(power.m_cooldown, 1200f) && Mathf.Approximately(power.m_ttl, 300f),
                        boss.PowerName + " has the wrong time");
                }
                // Only written when an icon exists, so a missing icon is reported above without
                // stopping the other checks.
                if (icon != null) Save(icon, Path.Combine(dir, boss.Trophy + ".png"));
                List<string> parts = new List<string>();
                // Lists every renderer, including inactive children. Each entry is flagged "off",
                // "hidden" or "inactive" where that applies and carries its shader name, so the
                // report shows how the trophy model is drawn.
                foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                    parts.Add(r.GetType().Name + " " + r.name + (r.enabled ? "" : " off") +
                        (r.forceRenderingOff ? " hidden" : "") + (r.gameObject.activeInHierarchy ? "" : " inactive") + " " +
                        (r.sharedMaterial != null && r.sharedMaterial.shader != null ? r.sharedMaterial.shader.name : "noshader"));
                c.Put(boss.Key + "_parts", string.Join("; ", parts.ToArray()));
            }
            // What the vanilla trophies are made of, to compare against.
            foreach (string boss in new[] { "TrophyForestTroll", "TrophyGreydwarfBrute", "TrophyGreydwarfShaman", "TrophyAbomination" })
            {
                // A missing vanilla prefab leaves its entry empty instead of failing the step.
                GameObject prefab = PilotKit.Prefab(boss);
                List<string> parts = new List<string>();
                if (prefab != null)
                    foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
                    {
                        Material m = r.sharedMaterial;
                        parts.Add(r.GetType().Name + " " + r.name + " "
                            + (m == null ? "nomaterial" : m.name + " " + (m.shader != null ? m.shader.name : "noshader")));
                    }
                c.Put("vanilla_" + boss, string.Join("; ", parts.ToArray()));
            }
            // Each of these four trophies must have a picture from BossRewards.DrawnIcon, not only
            // an icon on the prefab.
            foreach (string name in new[] { "MP_MosskinTrophy", "MP_GravejarlTrophy", "MP_VordrTrophy", "MP_RedOneTrophy" })
                c.Expect(BossRewards.DrawnIcon(name) != null, name + " has no picture drawn of its own");
        }

        private static void Save(Sprite sprite, string path)
        {
            Texture2D tex = sprite.texture;
            // A sprite without a texture is skipped silently; nothing is written.
            if (tex == null) return;
            // The sprite's own rect, so one sprite of a shared sheet does not come out whole.
            Rect r = sprite.textureRect;
            // A drawn picture comes off the GPU, where it cannot be read except through a target.
            RenderTexture target = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
            // The active render target is saved so the finally block can put it back, leaving
            // later rendering unaffected.
            RenderTexture before = RenderTexture.active;
            try
            {
                // Copies the whole texture into the readable target first. Only the sprite's own
                // rect is read back from it.
                Graphics.Blit(tex, target);
                RenderTexture.active = target;
                // The size comes from the sprite rect cast to int, so fractional edges are cut
                // off.
                Texture2D crop = new Texture2D((int)r.width, (int)r.height, TextureFormat.RGBA32, false);
                // ReadPixels reads from the active render target, which is why the target was made
                // active on the line before.
                crop.ReadPixels(new Rect(r.x, r.y, r.width, r.height), 0, 0);
                crop.Apply();
                File.WriteAllBytes(path, crop.EncodeToPNG());
                // The crop is a new texture each call and is destroyed once its PNG is written.
                UnityEngine.Object.Destroy(crop);
            }
            finally
            {
                // Runs even if the write throws, so the temporary target is always released and
                // the previous target restored.
                RenderTexture.active = before;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        // ----- drop and kill -----

        private static int Count(string prefab, Vector3 at)
        {
            // Starts from the count PilotKit reports, then adds stacks on the ground within 40 m
            // whose prefab name matches. For example, one trophy in the bag and a ground stack of
            // one gives 2.
            int n = PilotKit.CountOf(prefab);
            // A drop that has hit the ground has not gone in the bag yet.
            foreach (ItemDrop it in PilotKit.Near<ItemDrop>(at, 40.0f))
                if (it != null && it.m_itemData != null && Utils.GetPrefabName(it.gameObject) == prefab) n += it.m_itemData.m_stack;
            return n;
        }

        private static IEnumerator Kill(TestPilot.Check c, BossRewards.Boss boss, bool standIn)
        {
            // Each kill starts with an empty bag and full health, so earlier trophies cannot be
            // counted and the player survives the fight.
            Player me = PilotKit.Me;
            PilotKit.ClearBag();
            PilotKit.Heal(me);
            GameObject prefab = PilotKit.Prefab(boss.Creature);
            if (!c.Expect(prefab != null, boss.Creature + " is not in the game")) yield break;

            GameObject other = null;
            if (standIn)
            {
                // The second body is built with its network view kept from starting up.
                GameObject body = PilotKit.Prefab("Player");
                if (body != null)
                {
                    // Turning init off only for the Instantiate call makes a body that counts as a
                    // Player without a working network view. The finally block turns it back on
                    // even if creation throws.
                    ForceDisableInit.Invoke() = true;
                    try { other = UnityEngine.Object.Instantiate(body, me.transform.position + me.transform.right * 4.0f, Quaternion.identity); }
                    finally { ForceDisableInit.Invoke() = false; }
                    // Gives the new body a second to register before players in range are counted.
                    yield return new WaitForSeconds(1.0f);
                }
                List<Player> near = new List<Player>();
                Player.GetPlayersInRange(me.transform.position, 60.0f, near);
                c.Put("players_near", near.Count);
                c.Put("stand_in", body == null ? "no Player prefab" : other == null ? "gone" :
                    other.name + " active " + other.activeInHierarchy + " player " + (other.GetComponent<Player>() != null) + " all " + Player.GetAllPlayers().Count);
                if (!c.Expect(other != null && near.Count >= 2, "the stand in player was not counted"))
                {
                    PilotKit.Remove(other);
                    yield break;
                }
            }

            // Through the boss's own origin.
            BossOrigin.Raise(prefab, PilotKit.Ahead(14), Quaternion.identity);
            // Polls every 0.5 s for up to 25 s for the boss within 120 m of the player.
            Character boss1 = null;
            for (float w = 0; w < 25.0f && boss1 == null; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                boss1 = PilotLegend.FindNear(boss.Creature, me.transform.position, 120.0f);
            }
            if (!c.Expect(boss1 != null, boss.Creature + " never appeared")) { PilotKit.Remove(other); yield break; }
            // The position is refreshed before each blow, so trophies are later counted around
            // where the boss last stood even after its body is gone.
            Vector3 died = boss1.transform.position;
            // A real blow, made the way the player makes one, so the boss is credited to it.
            for (int i = 0; i < 160 && boss1 != null && !boss1.IsDead(); i++)
            {
                died = boss1.transform.position;
                // 60000 damage per blow, up to 160 blows at 0.5 s apart, so at most about 80 s of
                // hitting.
                boss1.Damage(PilotKit.Hit(me, 60000.0f, 0, HitData.HitType.PlayerHit));
                yield return new WaitForSeconds(0.5f);
            }
            // A destroyed boss compares equal to null in Unity, so that counts as dead.
            c.Expect(boss1 == null || boss1.IsDead(), boss.Creature + " would not die");

            int want = standIn ? 2 : 1;
            int got = 0;
            for (float w = 0; w < 12.0f; w += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                got = Count(boss.Trophy, died);
                if (got >= want && (standIn || BossRewards.HasMark(me, boss.Key))) break;
            }
            // One more second and a recount after the loop, so a late extra drop makes the exact
            // check fail instead of being missed.
            yield return new WaitForSeconds(1.0f);
            got = Count(boss.Trophy, died);
            c.Put("trophies", got);
            c.Expect(got == want, "wanted " + want + " " + boss.Trophy + ", found " + got);
            if (!standIn)
            {
                c.Put("marks", string.Join(",", BossRewards.MarksOf(me).ToArray()));
                c.Expect(BossRewards.HasMark(me, boss.Key), "no mark of " + boss.Key + " after the kill");
            }
            PilotKit.Remove(other);
            // Clears every drop within 40 m of the death spot, not only trophies, so nothing is
            // left for the next kill's count.
            foreach (ItemDrop it in PilotKit.Near<ItemDrop>(died, 40.0f)) PilotKit.Remove(it.gameObject);
            PilotKit.ClearBag();
        }

        // ----- hanging -----

        private static ItemStand Build(string piece, Vector3 at, out GameObject made)
        {
            // Set before any return, so a caller can always pass it to Remove.
            made = null;
            GameObject prefab = PilotKit.Prefab(piece);
            // An unknown piece name returns null and no object is made.
            if (prefab == null) return null;
            // Built facing the player and credited to it, the way the player would put it up.
            made = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(PilotKit.Me.transform.position - at));
            Piece p = made.GetComponent<Piece>();
            // The creator is the player's id with a default platform user id.
            if (p != null) p.SetCreator(PilotKit.Me.GetPlayerID(), default(Splatform.PlatformUserID));
            // The ItemStand may sit on a child of the built piece, so it is searched for in the
            // children.
            return made.GetComponentInChildren<ItemStand>();
        }

        /// <summary>
        /// Gives the trophy, puts it on the stand the way the player's hand does, and waits for it
        /// to show as attached.
        /// </summary>
        private static IEnumerator Hang(TestPilot.Check c, ItemStand stand, string what, BossRewards.Boss boss)
        {
            // Gives exactly one trophy, which UseItem then takes from the bag.
            ItemDrop.ItemData item = PilotKit.Give(boss.Trophy, 1, 1);
            if (!c.Expect(item != null, "could not give " + boss.Trophy)) yield break;
            bool used = stand.UseItem(PilotKit.Me, item);
            // Polls every 0.2 s for up to 4 s for the stand to report an attachment.
            for (float w = 0; w < 4.0f && !stand.HaveAttachment(); w += 0.2f) yield return new WaitForSeconds(0.2f);
            GameObject attached = stand.HaveAttachment() ? ObjectDB.instance.GetItemPrefab(stand.GetAttachedItem()) : null;
            // Passes only if UseItem accepted the item and the attached prefab's name is exactly
            // the trophy's prefab name.
            c.Expect(used && attached != null && attached.name == boss.Trophy, boss.Trophy + " did not hang on the " + what);
        }

        /// <summary>
        /// Every boss trophy has to fit every place a trophy is hung, or somewhere the vanilla items
        /// will hang is empty. Builds a stand, a rack and the pedestal and puts each trophy on each.
        /// </summary>
        private static IEnumerator Hangs(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            PilotKit.ClearBag();
            // Two vanilla stands, followed by the feature's pedestal and rack.
            string[] pieces = { "itemstand", "itemstandh", "MP_TrophyPedestal", "MP_TrophyRack" };
            int hung = 0;
            foreach (BossRewards.Boss boss in BossRewards.Each.ToList())
                for (int i = 0; i < pieces.Length; i++)
                {
                    GameObject made;
                    // The right offset i × 2 − 3 gives −3, −1, 1 and 3 m for the four pieces, each
                    // 3 m ahead and 1.2 m up, so they do not overlap.
                    ItemStand stand = Build(pieces[i], me.transform.position + me.transform.forward * 3.0f
                        + me.transform.right * (i * 2.0f - 3.0f) + Vector3.up * 1.2f, out made);
                    // A piece that fails to build is removed and skipped; the other pieces are
                    // still tried.
                    if (!c.Expect(stand != null, pieces[i] + " could not be built")) { PilotKit.Remove(made); continue; }
                    yield return new WaitForSeconds(0.3f);
                    // A pair counts as hung only when Hang left no new note, so the count covers
                    // only pairs with no failure noted.
                    int before = c.Notes.Count;
                    yield return Hang(c, stand, pieces[i], boss);
                    if (c.Notes.Count == before) hung++;
                    // Each piece is taken down after its trophy, so only one stands at a time.
                    PilotKit.Remove(made);
                    PilotKit.ClearBag();
                    made = null;
                }
            // Reports successes against bosses × pieces; with seven bosses that is "n of 28".
            c.Put("hung", hung + " of " + (BossRewards.Count * pieces.Length));
        }

        // ----- powers -----

        /// <summary>The value that best shows a power, read from the character.</summary>
        private static float Measure(BossRewards.Boss boss, Player me, out string what)
        {
            // Each case runs a neutral starting value through the character's status effect
            // modifiers and returns the result, so the same call made before and after the power
            // gives the change the power makes.
            SEMan seman = me.GetSEMan();
            switch (boss.Key)
            {
                case "mosskin":
                    // A multiplier starting at 1, so a power that adds half shows as 1.5.
                    float regen = 1.0f; seman.ModifyHealthRegen(ref regen);
                    what = "health regen";
                    return regen;
                case "vordr":
                    HitData.DamageModifiers mods = new HitData.DamageModifiers();
                    // Frost resistance goes only into the description; the value returned is the
                    // stamina regen multiplier.
                    seman.ApplyDamageMods(ref mods);
                    float stamina = 1.0f; seman.ModifyStaminaRegen(ref stamina);
                    what = "frost " + mods.m_frost + ", stamina regen";
                    return stamina;
                case "gravejarl":
                    HitData hit = new HitData();
                    // A 100 slash hit with swords is passed through ModifyAttack, and the spirit
                    // damage added to it is read.
                    hit.m_damage.m_slash = 100.0f;
                    seman.ModifyAttack(Skills.SkillType.Swords, ref hit);
                    what = "spirit on a 100 slash";
                    return hit.m_damage.m_spirit;
                case "ulfarr":
                    // Starts from a speed of 10 moving forward and returns it after the speed
                    // modifiers.
                    float speed = 10.0f; seman.ApplyStatusEffectSpeedMods(ref speed, Vector3.forward);
                    what = "speed of 10";
                    return speed;
                case "bokr":
                    what = "carry weight";
                    // Carry weight is read straight from the player, not from SEMan.
                    return me.GetMaxCarryWeight();
                case "thogn":
                    HitData zap = new HitData();
                    zap.m_damage.m_slash = 100.0f;
                    // The same 100 slash hit, reading the lightning damage added to it.
                    seman.ModifyAttack(Skills.SkillType.Swords, ref zap);
                    what = "lightning on a 100 slash";
                    return zap.m_damage.m_lightning;
                case "redone":
                    HitData bonus = new HitData();
                    bonus.m_damage.m_slash = 100.0f;
                    seman.ModifyAttack(Skills.SkillType.Swords, ref bonus);
                    // The slash part itself is read, so a percentage bonus shows as growth from
                    // 100.
                    what = "slash of a 100 hit";
                    return bonus.m_damage.m_slash;
            }
            // A key with no case returns 0 with "nothing" as its description.
            what = "nothing";
            return 0;
        }

        private static float Expected(BossRewards.Boss boss, float before)
        {
            // Adds what each power should contribute to the reading. For example, mosskin 1
            // becomes 1.5, and bokr 300 carry becomes 400.
            switch (boss.Key)
            {
                case "mosskin": return before + 0.5f;
                case "vordr": return before + 0.25f;
                case "gravejarl": return before + 15;
                case "ulfarr": return before + 1.5f;
                case "bokr": return before + 100;
                case "thogn": return before + 15;              // 15 lightning damage on a hit
                case "redone": return before * 1.10f;          // 10 per cent on the hit
            }
            // An unknown key expects no change.
            return before;
        }

        /// <summary>
        /// Hangs the trophy on a stand, takes the power from the stand, uses it, and reads what the
        /// character is left with and how long the cooldown is.
        /// </summary>
        private static IEnumerator Power(TestPilot.Check c, BossRewards.Boss boss)
        {
            Player me = PilotKit.Me;
            // Clears the bag, any running copy of the power, the held power and the cooldown, so
            // each boss starts from nothing.
            PilotKit.ClearBag();
            PilotKit.Heal(me);
            StatusEffect se = BossRewards.PowerOf(boss);
            if (!c.Expect(se != null, boss.PowerName + " is missing")) yield break;
            me.GetSEMan().RemoveStatusEffect(se.NameHash(), true);
            me.SetGuardianPower("");
            if (Cooldown != null) Cooldown.Invoke(me) = 0;

            GameObject made;
            // Stand placed 2.5 m ahead and 1.3 m up, within reach of Interact.
            ItemStand stand = Build("itemstand", me.transform.position + me.transform.forward * 2.5f + Vector3.up * 1.3f, out made);
            if (!c.Expect(stand != null, "no item stand to hang it on")) yield break;
            yield return new WaitForSeconds(0.3f);
            yield return Hang(c, stand, "item stand", boss);

            // The hover text with markup stripped must name the power.
            string hover = PilotKit.Plain(stand.GetHoverText());
            c.Put("hover", TestPilot.Short(hover.Replace("\n", " | "), 200));
            c.Expect(hover.Contains(Localization.instance.Localize(se.m_name)), "the stand does not name the power");

            // Same route the player's own hand takes.
            bool took = stand.Interact(me, false, false);
            // Polls every 0.25 s for up to 8 s for the held power to switch to this boss's.
            for (float w = 0; w < 8.0f && me.GetGuardianPowerName() != boss.PowerName; w += 0.25f)
                yield return new WaitForSeconds(0.25f);
            c.Put("took", took + ", holds " + me.GetGuardianPowerName());
            // The stand is removed before leaving on failure.
            if (!c.Expect(me.GetGuardianPowerName() == boss.PowerName, "the stand did not hand over " + boss.PowerName)) { PilotKit.Remove(made); yield break; }

            string what;
            // Taken while the power is held but not yet active, so it is the baseline.
            float before = Measure(boss, me, out what);
            // ActivateGuardianPower starts the effect and the cooldown; the half second lets it
            // register.
            me.ActivateGuardianPower();
            yield return new WaitForSeconds(0.5f);
            bool started = me.GetSEMan().HaveStatusEffect(se.NameHash());
            StatusEffect power; float cooldown;
            float after = Measure(boss, me, out what);
            // Reads the cooldown the HUD would show for the held power.
            me.GetGuardianPowerHUD(out power, out cooldown);
            c.Put("effect", what + " " + PilotKit.F(before) + " to " + PilotKit.F(after) + ", want " + PilotKit.F(Expected(boss, before)));
            c.Put("cooldown", PilotKit.F(cooldown));
            c.Expect(started, boss.PowerName + " did not start");
            // Tolerance is 5% of the expected value, but never less than 0.05. For example, an
            // expected 1.5 allows 0.075, and an expected 400 allows 20.
            c.Expect(Mathf.Abs(after - Expected(boss, before)) < 0.05f * Mathf.Max(1, Mathf.Abs(Expected(boss, before))),
                "the effect is off: " + what + " went " + before + " to " + after);
            // Up to 5 s below 1200 is allowed, since about half a second has already passed.
            c.Expect(cooldown > 1195f && cooldown <= 1200f, "cooldown is " + cooldown + " not " + 1200f);
            // A second start while cooling down must return false.
            bool started2 = me.StartGuardianPower();
            c.Expect(!started2, "the power started again during its cooldown");

            StatusEffect st = me.GetSEMan().GetStatusEffect(se.NameHash());
            c.Put("lasts", st != null ? PilotKit.F(st.GetRemaningTime()) : "gone");
            // More than 295 of its 300 seconds must remain this soon after starting.
            c.Expect(st != null && st.GetRemaningTime() > 295.0f, "the power does not last its 5 minutes");
            // Back to cold, so the next one still has a cooldown to show.
            me.GetSEMan().RemoveStatusEffect(se.NameHash(), true);
            // The cooldown is zeroed again after the effect is removed, before the next boss.
            if (Cooldown != null) Cooldown.Invoke(me) = 0;
            PilotKit.Remove(made);
            PilotKit.ClearBag();
        }

        // ----- passive -----

        private static bool Near(float got, float want) => Mathf.Abs(got - want) < 0.3f;

        /// <summary>
        /// Returns one of the three out values: 0 for health, 1 for stamina, 2 for eitr. They are
        /// reflected fresh on every call.
        /// </summary>
        private static float Food(Player p, int which)
        {
            // GetTotalFoodValue is not public, so it is reached by reflection; its three out values
            // are health, stamina and eitr.
            object[] outs = { 0.0f, 0.0f, 0.0f };
            AccessTools.Method(typeof(Player), "GetTotalFoodValue").Invoke(p, outs);
            // The out values come back boxed, so they are unboxed as float.
            return (float)outs[which];
        }

        private static IEnumerator Passive(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            // The count must equal the number of bosses, which holds only if every kill left its
            // mark.
            List<string> on = BossRewards.MarksOf(me);
            c.Put("marks", string.Join(",", on.ToArray()));
            c.Expect(on.Count == BossRewards.Count, "carries " + on.Count + " marks, want " + BossRewards.Count);
            yield return new WaitForSeconds(1.5f);
            SEMan seman = me.GetSEMan();
            // Finds the marks effect by the stable hash of its name.
            StatusEffect se = seman.GetStatusEffect("MP_BossMarks".GetStableHashCode());
            c.Expect(se != null, "the boss marks are not showing on the character");

            // Off and back on, so the reading is this character's and is known to be fresh.
            yield return Marks(false);
            // Readings with the marks off are the baseline for the differences below.
            float hpOff = Food(me, 0), staminaOff = Food(me, 1), eitrOff = Food(me, 2);
            float carryOff = me.GetMaxCarryWeight();
            // Taken while off, then checked after the on readings, to prove turning the setting
            // off removes the effect.
            bool gone = seman.GetStatusEffect("MP_BossMarks".GetStableHashCode()) == null;
            yield return Marks(true);

            // The difference between these and the off readings is what the marks add. For
            // example, 120 off and 125 on gives 5, which passes against a wanted 5 within 0.3.
            float hpOn = Food(me, 0), staminaOn = Food(me, 1), eitrOn = Food(me, 2);
            float carryOn = me.GetMaxCarryWeight();
            c.Put("health", PilotKit.F(hpOff) + " to " + PilotKit.F(hpOn));
            c.Put("stamina", PilotKit.F(staminaOff) + " to " + PilotKit.F(staminaOn));
            c.Put("eitr", PilotKit.F(eitrOff) + " to " + PilotKit.F(eitrOn));
            c.Put("carry", PilotKit.F(carryOff) + " to " + PilotKit.F(carryOn));
            c.Put("tooltip", TestPilot.Short(PilotKit.Plain(se != null ? se.GetTooltipString() : "").Replace("\n", " | "), 400));

            // The wanted totals come from BossRewards for this character's marks, so the check
            // follows whatever values the marks carry.
            float wantHp = BossRewards.Total(me, BossRewards.Gift.Health);
            float wantStam = BossRewards.Total(me, BossRewards.Gift.Stamina);
            float wantEitr = BossRewards.Total(me, BossRewards.Gift.Eitr);
            float wantCarry = BossRewards.Total(me, BossRewards.Gift.Carry);
            float wantArmour = BossRewards.Total(me, BossRewards.Gift.Armor);
            float wantSpeed = BossRewards.Total(me, BossRewards.Gift.Speed);
            float wantDamage = BossRewards.Total(me, BossRewards.Gift.Damage);
            c.Put("wanted", wantHp + " health, " + wantStam + " stamina, " + wantEitr + " eitr, "
                + wantCarry + " carry, " + wantArmour + " armour, " + wantSpeed + " speed, " + wantDamage + " damage");

            // With the full set, each of the four food and carry kinds must add something above
            // zero.
            c.Expect(wantHp > 0 && wantStam > 0 && wantEitr > 0 && wantCarry > 0,
                "a mark kind is missing from the full set: " + wantHp + " " + wantStam + " " + wantEitr + " " + wantCarry);
            c.Expect(Near(hpOn - hpOff, wantHp), "health mark is " + (hpOn - hpOff) + ", want " + wantHp);
            c.Expect(Near(staminaOn - staminaOff, wantStam), "stamina mark is " + (staminaOn - staminaOff) + ", want " + wantStam);
            c.Expect(Near(eitrOn - eitrOff, wantEitr), "eitr mark is " + (eitrOn - eitrOff) + ", want " + wantEitr);
            // Carry is compared with Approximately rather than Near's 0.3 tolerance.
            c.Expect(Mathf.Approximately(carryOn - carryOff, wantCarry), "carry mark is " + (carryOn - carryOff) + ", want " + wantCarry);
            c.Expect(gone, "the marks stayed on with the setting off");

            // Armour, speed and damage are read off the effect itself.
            if (se is SE_Stats stats)
            {
                // This is read from the effect looked up before the marks were toggled.
                c.Put("armour_speed_damage", stats.m_addArmor + " " + stats.m_speedModifier + " " + stats.m_damageModifier);
                // The damage modifier is a multiplier, so a total of 0.05 must show as 1.05.
                c.Expect(Mathf.Approximately(stats.m_addArmor, wantArmour) && Mathf.Approximately(stats.m_speedModifier, wantSpeed)
                    && Mathf.Approximately(stats.m_damageModifier, 1.0f + wantDamage),
                    "armour, speed or damage mark is wrong");
            }
        }

        private static void Ledger(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            // Only run when playing locally, where the ledger can be read directly.
            List<string> have = BossRewards.LedgerOf(me.GetPlayerID());
            c.Put("ledger", string.Join(",", have.ToArray()));
            c.Expect(have.Count == BossRewards.Count, "the server ledger holds " + have.Count + " marks");
            // A second player id gets its own row, so two characters are remembered apart.
            long other = 424242L;
            // Cleared first so a row left from an earlier run cannot add to the count.
            BossRewards.ForgetLedger(other);
            BossRewards.Credit(other, 0, BossRewards.ForKey("bokr"));
            List<string> theirs = BossRewards.LedgerOf(other);
            c.Put("second_player", string.Join(",", theirs.ToArray()));
            // The second id must hold exactly the one key credited to it.
            c.Expect(theirs.Count == 1 && theirs[0] == "bokr", "a second player id was not written on its own");
            c.Expect(BossRewards.LedgerOf(me.GetPlayerID()).Count == BossRewards.Count, "crediting a second player touched the first");
            // The extra row is removed so later runs start without it.
            BossRewards.ForgetLedger(other);
        }

        // ----- reload -----

        private static IEnumerator SaveForReload(TestPilot t, TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            List<string> have = BossRewards.MarksOf(me);
            // Half a second before writing, after the marks list is read.
            yield return new WaitForSeconds(0.5f);
            // The file holds the mark keys joined by commas.
            File.WriteAllText(StateFile(t), string.Join(",", have.ToArray()));
            c.Put("saved", string.Join(",", have.ToArray()));
            c.Expect(have.Count == BossRewards.Count, "only " + have.Count + " marks to save");
        }

        /// <summary>Loaded a second time over a world the first run saved to.</summary>
        private static IEnumerator Reload(TestPilot t)
        {
            // A new session, so the settings are set and confirmed again before reading marks.
            yield return t.Run("bossrewards_reload", "settings on", c => AllOn(c), 40f);
            yield return t.Run("bossrewards_reload", "marks survive a save and reload", c => Survive(t, c), 40f);
            yield return t.Run("bossrewards_reload", "server gives marks back", c => Restore(c), 30f);
        }

        private static IEnumerator Survive(TestPilot t, TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            string file = StateFile(t);
            // Without the file from the main suite, the step is skipped instead of failed.
            if (!File.Exists(file)) { c.Skip("no earlier run saved marks for this world and character"); yield break; }
            // RemoveEmptyEntries turns an empty file into an empty list, which then fails the
            // full-set count below.
            List<string> want = File.ReadAllText(file).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // Two seconds for the character's marks to be in place before they are read.
            yield return new WaitForSeconds(2.0f);
            List<string> got = BossRewards.MarksOf(me);
            c.Put("wanted", string.Join(",", want.ToArray()));
            c.Put("carried", string.Join(",", got.ToArray()));
            // Every saved key must be carried, and the saved list must be the full set.
            c.Expect(want.All(got.Contains) && want.Count == BossRewards.Count, "marks were lost over the reload");
            // The passive comes back from marks the character still carries.
            yield return Marks(false);
            float hpOff = Food(me, 0);
            yield return Marks(true);
            float hpOn = Food(me, 0);
            c.Put("health", PilotKit.F(hpOff) + " to " + PilotKit.F(hpOn));
            // Expects a fixed gap of 5 health, within 0.3, between the marks off and on.
            c.Expect(Near(hpOn - hpOff, 5f), "the health mark does not apply after the reload");
            c.Expect(me.GetSEMan().GetStatusEffect("MP_BossMarks".GetStableHashCode()) != null, "the boss marks are not showing after the reload");
        }

        /// <summary>
        /// Stripped of the marks and asked for them back, the way a player loading in asks. The marks
        /// the character had are put back at the end.
        /// </summary>
        private static IEnumerator Restore(TestPilot.Check c)
        {
            Player me = PilotKit.Me;
            // The marks are copied before clearing, to compare with later and to put back at the
            // end.
            List<string> had = BossRewards.MarksOf(me);
            BossRewards.ClearMarks(me);
            // Sent to the id BossRewards gives for the server, as a loading player would ask.
            ZRoutedRpc.instance.InvokeRoutedRPC(BossRewards.ServerUid(), "CysaRa_BossMarksAsk");
            // Polls every 0.5 s for up to 10 s, until at least as many marks as before are back.
            for (float w = 0; w < 10.0f && BossRewards.MarksOf(me).Count < had.Count; w += 0.5f) yield return new WaitForSeconds(0.5f);
            List<string> now = BossRewards.MarksOf(me);
            c.Put("server", PilotKit.Remote ? "remote" : "local");
            c.Put("back", string.Join(",", now.ToArray()));
            // Every mark held before must have come back.
            c.Expect(had.All(now.Contains), "the server did not give the marks back from its record");
            // Puts back every original mark whatever the outcome, so the character ends as it
            // began.
            foreach (string mark in had) BossRewards.GiveMark(me, mark);
        }
    }
}
