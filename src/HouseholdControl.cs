using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Valheim.UI;

namespace CysaRa.Content
{
    /// <summary>
    /// Every way there is of talking to the household at once. One key brings
    /// a wheel up, and from it you can call everybody that can hear you, keep
    /// them where they are, set them to guard, give them a stance or a job,
    /// hold them where they stand, or point them at a work area you have already
    /// put down. Looking at one of them makes the order about that one alone;
    /// with nobody looked at it goes to everyone near, and when nobody is near
    /// it says so.
    /// </summary>
    [HarmonyPatch]
    internal static class HouseholdControl
    {
        // How an animal is set.
        internal const int Attack = 0;
        internal const int Defend = 1;
        internal const int Passive = 2;
        internal const int HoldFlag = 4;

        /// <summary>How far around the player companions hear an order given to the group.</summary>
        internal const float CompanionReach = 40f;

        /// <summary>How far around the player tames hear an order given to the group.</summary>
        internal const float TameReach = 25f;

        /// <summary>Both, when the whole household is called to follow.</summary>
        internal const float CallReach = 80f;

        /// <summary>How far around the player work areas are listed.</summary>
        internal const float MarkerReach = 150f;

        /// <summary>The key that opens the wheel.</summary>
        internal static ConfigEntry<KeyboardShortcut> Key;

        private static HouseholdPage _main, _markers, _jobs, _stances;
        private static Character _target;        // who the order is about; null is everyone
        private static Action _queued;           // an option to run once the wheel is closed
        private static int _queuedFrame;

        // Dismissing is the one thing here that is not undone by shouting at them to come back,
        // so it is said twice: once to find out, once to mean it.
        private static ZDOID _dismissing = ZDOID.None;
        private static float _dismissUntil;

        private static readonly MethodInfo NameSetter = SafeAccess.Setter(typeof(RadialMenuElement), "Name");
        private static readonly MethodInfo SubTitleSetter = SafeAccess.Setter(typeof(RadialMenuElement), "SubTitle");

        // A failure in the key handling is logged once rather than every frame.
        private static bool _failed;
        private static readonly HashSet<string> Told = new HashSet<string>();

        private static RadialBase _radial;       // the wheel the pages were built into

        internal static bool On => Allowed != null && Allowed.Value && Plugin.CompanionsEnabled != null && Plugin.CompanionsEnabled.Value;

        // Tames alone, without companions. The wheel still opens from this key; the companion-only pages do not.
        internal static bool TamesOn => Allowed != null && Allowed.Value;
        internal static Synced<bool> Allowed;    // the server's setting, not the local client's

        // -------------------------------------------------------------- pictures

        /// <summary>The picture a thing carries, or none - a job whose prefab is not there gets no badge.</summary>
        internal static Sprite Icon(string prefab)
        {
            if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) return null;
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.GetIcon() : null;
        }

        /// <summary>How an animal is set - 0 attack, 1 defend, 2 passive; held is its own flag.</summary>
        internal static int StanceOf(ZDO zdo) => zdo == null ? Attack : Mathf.Clamp(zdo.GetInt("MP_Stance", Attack) & 3, Attack, Passive);
        internal static bool Holding(ZDO zdo) => zdo != null && (zdo.GetInt("MP_Stance", Attack) & HoldFlag) != 0;

        internal static string StanceName(int stance)
        {
            string key = stance == Defend ? "house_stance_defend" : stance == Passive ? "house_stance_passive" : "house_stance_attack";
            return Loc.T(key);
        }

        private static void Say(string key, params object[] args)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Loc.T(key, args));
        }

        /// <summary>The corner instead of the middle, when the middle already has something to say.</summary>
        private static void SayCorner(string key, params object[] args)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, Loc.T(key, args));
        }

        // ----------------------------------------------------- who is there

        /// <summary>One of ours, out there and alive.</summary>
        internal static bool IsCompanion(Character body)
        {
            return body != null && !body.IsDead() && body.m_group == "CysaRaCompanion"
                && body.GetComponent<CompanionBehaviour>() != null;
        }

        /// <summary>One of yours, and not dismissed.</summary>
        internal static bool MineCompanion(Character body, Player player)
        {
            ZDO zdo = TameControl.ZdoOf(body);
            return IsCompanion(body) && zdo != null && CompanionDismiss.BelongsTo(zdo, player) && !CompanionDismiss.WasDismissed(zdo);
        }

        /// <summary>The companion or tame the player is looking at, if any.</summary>
        internal static Character Looked(Player player)
        {
            GameObject at = player != null ? player.GetHoverObject() : null;
            Character looked = at != null ? at.GetComponentInParent<Character>() : null;
            if (looked == null || looked.IsPlayer() || looked.IsDead()) return null;
            if (!IsCompanion(looked) && !TameControl.IsTame(looked)) return null;
            return looked;
        }

        private static string NameOf(Character body)
        {
            if (body == null) return "";
            return IsCompanion(body) ? body.m_name : body.GetHoverName();
        }

        /// <summary>Every tame you own or that follows you, within reach.</summary>
        internal static List<Character> Tames(Player player, float reach)
        {
            var found = new List<Character>();
            if (player == null) return found;
            string me = player.GetPlayerName();
            foreach (Character body in Character.GetAllCharacters())
            {
                if (!TameControl.IsTame(body)) continue;
                if (Utils.DistanceXZ(body.transform.position, player.transform.position) > reach) continue;
                ZDO zdo = TameControl.ZdoOf(body);
                if (zdo == null) continue;
                // A tame counts when you own it or when its follow field names you, so one
                // following you without being yours is still told.
                if (!TameControl.Owned(zdo, player) && zdo.GetString(ZDOVars.s_follow, string.Empty) != me) continue;
                found.Add(body);
            }
            return found;
        }

        /// <summary>Every companion of yours within reach.</summary>
        internal static List<Character> Companions(Player player, float reach)
        {
            var found = new List<Character>();
            if (player == null) return found;
            foreach (CompanionBehaviour body in CompanionBehaviour.All)
            {
                Character character = body != null ? body.Body : null;
                if (character == null || !MineCompanion(character, player)) continue;
                if (Utils.DistanceXZ(character.transform.position, player.transform.position) > reach) continue;
                found.Add(character);
            }
            return found;
        }

        private static bool Ready(Player player, Character single)
        {
            if (player == null) return false;
            if (!TamesOn) { Say("house_off"); return false; }
            // A picked companion or tame that is somebody else's stops the order with a message;
            // with nobody picked, Tames and Companions do the filtering instead.
            if (single != null && IsCompanion(single) && !MineCompanion(single, player)) { Say("house_not_yours", NameOf(single)); return false; }
            if (single != null && TameControl.IsTame(single) && !TameControl.Yours(TameControl.ZdoOf(single), player)) { Say("house_not_yours", NameOf(single)); return false; }
            return true;
        }

        // -------------------------------------------------------------- orders

        /// <summary>
        /// One companion or tame is told directly. With nobody picked, the companions around
        /// are told through one message to the barracks, and each tame near enough on its own.
        /// </summary>
        internal static void Order(Character single, int order, string arg, string saidOne, string saidGroup)
        {
            Player player = Player.m_localPlayer;
            if (!Ready(player, single)) return;
            Vector3 at = player.transform.position;
            if (single != null)
            {
                if (IsCompanion(single))
                {
                    if (!On || !CompanionBarracks.On) { Say("area_companions_off"); return; }
                    // Companions take orders only through the barracks, so with either side off a
                    // picked companion is refused rather than told nothing.
                    CompanionBarracks.Send(TameControl.ZdoOf(single).m_uid, order, arg);
                }
                else
                {
                    TameControl.Send(single, order, at, arg);
                }
                if (saidOne != null) Say(saidOne, NameOf(single));
                return;
            }
            // A call to follow reaches twice as far as any other order: 80 for companions and
            // tames alike, against 40 for companions and 25 for tames otherwise.
            float reach = order == 1 ? CallReach : CompanionReach;
            int companions = On ? Companions(player, reach).Count : 0;
            // Order 5 is a job, which tames never take, so for a job only companions are counted
            // and no tame is told.
            List<Character> tames = order == 5 ? new List<Character>() : Tames(player, order == 1 ? CallReach : TameReach);
            if (companions == 0 && tames.Count == 0) { Say("house_nobody_near"); return; }
            // With nobody picked, the companions hear the order through a single message 23 whose
            // text is "order;arg;reach", for example "2;;40" for stay; the barracks side is left
            // to find who is within that reach.
            if (companions > 0 && CompanionBarracks.On)
                CompanionBarracks.Send(ZDOID.None, 23,
                    order.ToString(CultureInfo.InvariantCulture) + ";" + (arg ?? string.Empty) + ";" + reach.ToString("0", CultureInfo.InvariantCulture));
            foreach (Character tame in tames) TameControl.Send(tame, order, at, arg);
            if (tames.Count > 0)
            {
                // When companions were told as well, the tames' count goes to the corner so the
                // centre line is left for the companions' side.
                if (companions > 0) SayCorner(saidGroup, tames.Count);
                else Say(saidGroup, tames.Count);
            }
        }

        internal static void Follow(Character single)
        {
            Order(single, 1, string.Empty,
                "house_told_follow", "house_told_tames_follow");
        }

        internal static void Stay(Character single)
        {
            Order(single, 2, string.Empty,
                "house_told_stay", "house_told_tames_stay");
        }

        internal static void Guard(Character single)
        {
            Order(single, 21, string.Empty,
                "house_told_guard", "house_told_tames_guard");
        }

        internal static void SetStance(Character single, int stance)
        {
            Player player = Player.m_localPlayer;
            Order(single, 22, stance.ToString(CultureInfo.InvariantCulture), null, "house_told_tames_stance");
            // For a single target the stance line is always said, whether or not Order refused;
            // Order itself was given no line to say for one.
            if (single != null && player != null) { Say("house_told_stance", NameOf(single), StanceName(stance)); return; }
            // Said here only when no tame answered: the tames' line already speaks for the group.
            if (single == null && player != null && Companions(player, CompanionReach).Count > 0 && Tames(player, TameReach).Count == 0)
                Say("house_told_stance_all", StanceName(stance));
        }

        internal static void Release(Character single)
        {
            Order(single, 6, string.Empty,
                "house_told_release", "house_told_tames_release");
        }

        /// <summary>
        /// Stands tames where they are and keeps them there, or lets them roam again. Whatever
        /// the first of them is doing decides which, and all of them are told the same.
        /// </summary>
        internal static void Hold(Character single)
        {
            Player player = Player.m_localPlayer;
            if (!Ready(player, single)) return;
            List<Character> tames = single != null ? new List<Character> { single } : Tames(player, TameReach);
            // A picked character that turns out to be a companion is dropped here, so holding a
            // companion says no tames are near.
            tames.RemoveAll(t => !TameControl.IsTame(t));
            if (tames.Count == 0) { Say("house_no_tames_near"); return; }
            // The first tame's state decides for all of them: if it is already held, every tame is
            // let roam, even those that were not held, so a mixed group ends up in one state.
            bool on = !Holding(TameControl.ZdoOf(tames[0]));
            foreach (Character tame in tames)
                TameControl.Send(tame, 24, tame.transform.position, on ? "1" : "0");
            if (single != null) Say(on ? "house_told_hold" : "house_told_roam", NameOf(single));
            else Say(on ? "house_told_tames_hold" : "house_told_tames_roam", tames.Count);
        }

        internal static void Job(Character single, Role role)
        {
            Player player = Player.m_localPlayer;
            if (single != null && !IsCompanion(single)) { Say("house_tames_no_jobs"); return; }
            if (role == Role.Healer && (Plugin.HealerCompanion == null || !Plugin.HealerCompanion.Value)) { Say("barr_refused_healer"); return; }
            // Sent as an order, so the companion takes the role on itself.
            Order(single, 5, ((int)role).ToString(CultureInfo.InvariantCulture), null, "house_told_group");
            if (single != null && player != null) Say("barr_told_role", NameOf(single), Loc.T("compb_role_" + role));
        }

        /// <summary>A work area, for tames or for companions, depending on its kind.</summary>
        internal static void ToMarker(Character single, WorkMarker marker)
        {
            Player player = Player.m_localPlayer;
            if (marker == null || !marker.Standing || !Ready(player, single)) return;
            AreaInfo area = marker.Info;
            bool forTames = WorkAreas.ForTames(area.Kind);

            if (single != null)
            {
                // A companion cannot take a tames' area, nor a tame a companions' one, so say that instead.
                if (IsCompanion(single) == forTames) { Say(forTames ? "house_marker_for_tames" : "house_marker_for_companions", NameOf(single), area.Title); return; }
                if (forTames) TameControl.Send(single, 20, marker.transform.position, string.Empty);
                else CompanionBarracks.Send(TameControl.ZdoOf(single).m_uid, 20,
                    WorkAreas.IdText(marker.View.GetZDO().m_uid));
                Say("area_told_send", NameOf(single), area.Title);
                return;
            }

            if (forTames)
            {
                List<Character> tames = Tames(player, TameReach);
                foreach (Character tame in tames) TameControl.Send(tame, 20, marker.transform.position, string.Empty);
                Say(tames.Count > 0 ? "area_sent_tames" : "house_no_tames_near", tames.Count, area.Title);
                return;
            }

            if (!CompanionBarracks.On) { Say("area_companions_off"); return; }
            // A group send to a companions' area reuses the barracks group message, order 20 with
            // the area id, within the companion reach.
            CompanionBarracks.Send(ZDOID.None, 23,
                20.ToString(CultureInfo.InvariantCulture) + ";" + WorkAreas.IdText(marker.View.GetZDO().m_uid)
                    + ";" + CompanionReach.ToString("0", CultureInfo.InvariantCulture));
        }

        /// <summary>Mounts a saddled tame that is close enough.</summary>
        internal static void Ride(Character single)
        {
            Player player = Player.m_localPlayer;
            Tameable tameable = single != null ? single.GetComponent<Tameable>() : null;
            if (player == null || tameable == null) return;
            Sadle sadle = tameable.m_saddle;
            if (sadle == null || !sadle.gameObject.activeInHierarchy) { Say("house_no_saddle", NameOf(single)); return; }
            // Mounting needs the player within 4 units of the tame, measured in three dimensions,
            // unlike the flat distances used for reach.
            if (Vector3.Distance(player.transform.position, single.transform.position) > 4f) { Say("house_ride_closer", NameOf(single)); return; }
            sadle.Interact(player, false, false);
        }

        /// <summary>Let a companion go for good, once asked twice within a few seconds.</summary>
        internal static void Dismiss(Character single)
        {
            Player player = Player.m_localPlayer;
            if (single == null || !IsCompanion(single) || !Ready(player, single)) return;

            ZDO zdo = TameControl.ZdoOf(single);
            // A second ask counts only for the same companion and within 8 seconds; a different
            // companion, or a late ask, starts the question over and nothing is sent.
            if (_dismissing != zdo.m_uid || Time.time > _dismissUntil)
            {
                _dismissing = zdo.m_uid;
                _dismissUntil = Time.time + 8f;
                Say("house_dismiss_sure", NameOf(single));
                return;
            }
            // Cleared before sending, so a third press asks again rather than sending the
            // dismissal twice.
            _dismissing = ZDOID.None;
            CompanionBarracks.Send(zdo.m_uid, 7, string.Empty);
            Say("barr_told_dismiss", NameOf(single));
        }

        // --------------------------------------------------------- the wheel

        /// <summary>One option. Picking it runs it at once, or queues it to run once the wheel has shut.</summary>
        private static RadialMenuElement Element(string label, string sub, Action run, bool now, float lit)
        {
            GroupElement element = UnityEngine.Object.Instantiate(RadialData.SO.GroupElement);
            NameSetter.Invoke(element, new object[] { label });
            if (!string.IsNullOrEmpty(sub)) SubTitleSetter.Invoke(element, new object[] { sub });
            element.Icon.gameObject.SetActive(false);
            element.Activated = lit;
            Action picked = run;
            // Options that open another window or mount are queued with the frame number, so they
            // run on a later frame after the wheel has shut rather than inside its own click.
            element.Interact = () => { if (now) Run(picked); else { _queued = picked; _queuedFrame = Time.frameCount; } return true; };
            element.CloseOnInteract = () => true;
            return element;
        }

        private static RadialMenuElement Group(HouseholdPage page, string sub, RadialBase radial, IRadialConfig back)
        {
            GroupElement group = UnityEngine.Object.Instantiate(RadialData.SO.GroupElement);
            group.Init(page, back, radial);
            if (!string.IsNullOrEmpty(sub)) SubTitleSetter.Invoke(group, new object[] { sub });
            return group;
        }

        /// <summary>Runs an option; a failure is logged once rather than every time it is used.</summary>
        private static void Run(Action action)
        {
            try { action?.Invoke(); }
            catch (Exception ex) { Warn("A companion or tame command tripped up", ex); }
        }

        /// <summary>Reports each kind of failure once, and no more than 32 kinds of them.</summary>
        internal static void Warn(string what, Exception ex)
        {
            // The cap of 32 bounds the set, so after that many kinds new failures are no longer
            // logged at all.
            if (Told.Count < 32 && Told.Add(what)) Plugin.Log.LogWarning(what + ": " + ex.Message);
        }

        private static HouseholdPage Page(string title, string icon, Func<List<RadialMenuElement>> make)
        {
            var page = ScriptableObject.CreateInstance<HouseholdPage>();
            // Hidden and kept across scene loads, as these pages are built once and reused for
            // every opening.
            page.hideFlags = HideFlags.HideAndDontSave;
            page.Title = title;
            page.IconName = icon;
            page.Make = make;
            return page;
        }

        private static void Pages()
        {
            if (_main == null)
            {
                _main = Page(Loc.T("house_wheel"), "Coins", MainPage);
                _markers = Page(Loc.T("house_to_marker"), string.Empty, MarkerPage);
                _jobs = Page(Loc.T("house_job"), string.Empty, JobPage);
                _stances = Page(Loc.T("house_stance"), string.Empty, StancePage);
            }
            // Titles are refreshed on every opening so a change of language shows without
            // rebuilding the pages.
            _main.Title = Loc.T("house_wheel");
            _markers.Title = Loc.T("house_to_marker");
            _jobs.Title = Loc.T("house_job");
            _stances.Title = Loc.T("house_stance");
        }

        /// <summary>One option on a radial that is already open, leading into the household wheel.</summary>
        internal static RadialMenuElement Entry(RadialBase radial, IRadialConfig back)
        {
            if (!TamesOn || NameSetter == null || SubTitleSetter == null
                || RadialData.SO == null || RadialData.SO.GroupElement == null) return null;
            Pages();
            _radial = radial;
            return Group(_main, string.Empty, radial, back);
        }

        private static string Who()
        {
            return _target != null ? NameOf(_target) : Loc.T("house_everyone");
        }

        private static List<RadialMenuElement> MainPage()
        {
            Player player = Player.m_localPlayer;
            // The target is fixed when the main page is built; the sub-pages read this same field,
            // so they act on whoever was looked at then.
            _target = Looked(player);
            if (_target != null && player != null)
            {
                // Looking at somebody else's: the choices go to everyone instead.
                if ((IsCompanion(_target) && !MineCompanion(_target, player))
                    || (TameControl.IsTame(_target) && !TameControl.Yours(TameControl.ZdoOf(_target), player))) _target = null;
            }

            // Copied to locals so each option's closure keeps this target even if the field
            // changes before it is picked.
            Character target = _target;
            RadialBase radial = _radial;
            var entries = new List<RadialMenuElement>();
            string who = Who();

            // Follow, stay and guard - companions and tames both.
            ZDO zdo = TameControl.ZdoOf(target);
            bool isCompanion = target != null && IsCompanion(target);
            bool isTame = target != null && !isCompanion;
            entries.Add(Element(Loc.T(target == null ? "house_call_all" : "house_follow"), who, () => Follow(target), true,
                zdo != null && player != null && zdo.GetString(ZDOVars.s_follow, string.Empty) == player.GetPlayerName() ? 1f : 0f));
            entries.Add(Element(Loc.T("house_stay"), who, () => Stay(target), true, 0f));
            entries.Add(Element(Loc.T("house_guard"), who, () => Guard(target), true, 0f));

            // Somewhere to stand, instead of a spot in the open.
            if (WorkAreas.On) entries.Add(Group(_markers, who, radial, _main));

            // Jobs are for companions only.
            if (!isTame && On) entries.Add(Group(_jobs,
                isCompanion ? Loc.T("compb_role_" + CompanionRole.Read(target.GetComponent<ZNetView>())) : who,
                radial, _main));
            entries.Add(Group(_stances, zdo != null ? StanceName(StanceOf(zdo)) : who, radial, _main));
            if (!isTame) entries.Add(Element(Loc.T("house_release"), who, () => Release(target), true, 0f));
            if (!isCompanion) entries.Add(Element(Loc.T(Holding(zdo) ? "house_roam" : "house_hold"), who, () => Hold(target), true, Holding(zdo) ? 1f : 0f));
            if (isTame && target.GetComponent<Tameable>() != null && target.GetComponent<Tameable>().m_saddle != null)
                entries.Add(Element(Loc.T("house_ride"), who, () => Ride(target), false, 0f));

            // Gear and dismissal, for a companion.
            if (isCompanion && CompanionLoadout.On) entries.Add(Element(Loc.T("cai_wheel_gear"), who, () => AdminPanel.OpenLoadout(target, null), false, 0f));
            if (isCompanion) entries.Add(Element(Loc.T("house_dismiss"), who, () => Dismiss(target), true, 0f));

            // Everything in one window.
            entries.Add(Element(Loc.T("house_window"), string.Empty, AdminPanel.OpenHousehold, false, 0f));
            return entries;
        }

        private static List<RadialMenuElement> MarkerPage()
        {
            Player player = Player.m_localPlayer;
            Character target = _target;
            var entries = new List<RadialMenuElement>();
            if (player == null) return entries;

            // A picked tame sees the tames' areas, a picked companion the companions', nobody picked sees both.
            bool companionLeft = target != null && !IsCompanion(target);
            var areas = new List<WorkMarker>();
            if (target == null || companionLeft) areas.AddRange(WorkAreas.Mine(player, player.transform.position, MarkerReach, true));
            if (target == null || !companionLeft) areas.AddRange(WorkAreas.Mine(player, player.transform.position, MarkerReach, false));
            areas.Sort((a, b) => Utils.DistanceXZ(a.transform.position, player.transform.position)
                .CompareTo(Utils.DistanceXZ(b.transform.position, player.transform.position)));
            // Only the ten nearest areas are listed, after both kinds are sorted together by flat
            // distance.
            if (areas.Count > 10) areas.RemoveRange(10, areas.Count - 10);

            foreach (WorkMarker area in areas)
            {
                AreaInfo info = area.Info;
                WorkMarker picked = area;
                float distance = Utils.DistanceXZ(area.transform.position, player.transform.position);
                entries.Add(Element(info.Title,
                    Loc.T("house_marker_sub", WorkAreas.KindName(info.Kind), Mathf.RoundToInt(distance)),
                    () => ToMarker(target, picked), true, 0f));
            }
            // A zero position means the target belongs to no area, so the option to free it is
            // shown only when it has one.
            if (target != null && WorkAreas.MemberOf(TameControl.ZdoOf(target)) != Vector3.zero)
                entries.Add(Element(Loc.T("area_free"), NameOf(target), () =>
                {
                    if (IsCompanion(target)) CompanionBarracks.Send(TameControl.ZdoOf(target).m_uid, 20, string.Empty);
                    else TameControl.Send(target, 20, Vector3.zero, string.Empty);
                    Say("area_told_free", NameOf(target));
                }, true, 0f));
            if (entries.Count == 0)
                entries.Add(Element(Loc.T("house_no_markers"), Loc.T("house_no_markers_sub"), () => Say("house_no_markers_said"), true, 0f));
            return entries;
        }

        private static List<RadialMenuElement> JobPage()
        {
            Character target = _target;
            var entries = new List<RadialMenuElement>();
            // With nobody picked, role 0 stands in as current but nothing is lit, since the
            // highlight also needs a target.
            Role current = (Role)(target != null ? (int)CompanionRole.Read(target.GetComponent<ZNetView>()) : 0);
            foreach (Role role in new[] { Role.Warrior, Role.Gatherer, Role.Builder, Role.Gardener, Role.Healer })
            {
                if (role == Role.Healer && (Plugin.HealerCompanion == null || !Plugin.HealerCompanion.Value)) continue;
                Role picked = role;
                entries.Add(Element(Loc.T("compb_role_" + role), Who(), () => Job(target, picked), true,
                    target != null && current == role ? 1f : 0f));
            }
            return entries;
        }

        private static List<RadialMenuElement> StancePage()
        {
            Character target = _target;
            ZDO zdo = TameControl.ZdoOf(target);
            // -1 matches no stance, so with nobody picked no stance is lit.
            int chosen = zdo != null ? StanceOf(zdo) : -1;
            var entries = new List<RadialMenuElement>();
            foreach (int stance in new[] { Attack, Defend, Passive })
            {
                int picked = stance;
                entries.Add(Element(StanceName(stance), Loc.T("house_stance_sub_" + stance.ToString(CultureInfo.InvariantCulture)),
                    () => SetStance(target, picked), true, chosen == stance ? 1f : 0f));
            }
            return entries;
        }

        private static void OpenWheel(Player player)
        {
            RadialBase base_ = Hud.instance != null ? Hud.instance.m_radialMenu : null;
            // Without the game's wheel pieces the household window opens instead, as it does when
            // the wheel fails to open below.
            if (base_ == null || Hud.instance.m_config == null || RadialData.SO == null || NameSetter == null)
            {
                AdminPanel.OpenHousehold();
                return;
            }
            Pages();
            _radial = base_;
            // CanOpen is set first because Open is called here directly rather than from the
            // game's own key.
            base_.CanOpen = true;
            base_.Open(Hud.instance.m_config, null);
            if (!Hud.InRadial())
            {
                AdminPanel.OpenHousehold();
                return;
            }
            // The base wheel opens first and the household page is then queued onto it.
            base_.QueuedOpen(_main, Hud.instance.m_config);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "Update")]
        private static void Listen(Player __instance)
        {
            // The postfix runs for every player in the scene, but only the local one listens for
            // the key.
            if (__instance != Player.m_localPlayer) return;
            try
            {
                // Something queued a moment ago runs once the wheel has shut, not while it is still up.
                if (_queued != null && Time.frameCount > _queuedFrame && !Hud.InRadial())
                {
                    Action run = _queued;
                    _queued = null;
                    Run(run);
                }
                // The queued option above still runs when the key is ignored, so a pick is never
                // lost because typing or a window began.
                if (Key == null || !TamesOn || __instance.IsDead() || Hud.InRadial() || Ui.Busy() || KeyActions.Typing()) return;
                KeyboardShortcut shortcut = Key.Value;
                if (shortcut.MainKey != KeyCode.None && Shortcuts.Down(shortcut)) OpenWheel(__instance);
            }
            catch (Exception ex)
            {
                // One failure is logged per session, so an error repeating every frame does not
                // flood the log.
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogWarning("The companion and tame command key tripped up. The game carries on, and this is only logged once. " + ex);
                }
            }
        }
    }
}
