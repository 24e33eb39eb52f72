using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace CysaRa.Content;

/// Small status labels above animals. Untamed animals show taming progress and feeding state;
/// tamed ones show breeding readiness or the first missing condition.
internal static class AnimalLabels
{

    // How close an animal has to be before its label appears.
    private const float Reach = 40f;

    // A visible label and a candidate for a label only need a handful.
    // Capping them keeps a large herd from creating and tracing many GUI labels.
    private const int MaxLabels = 24;
    /// <summary>
    /// The wider pass looks at up to 48 of the closest animals, so a few hidden or blank ones near
    /// the front still leave room for 24 labels.
    /// </summary>
    private const int MaxLooks = 48;

    // Labels only need to keep up with taming or feeding changes, and refreshing them every
    // Update can discard and rebuild dozens of strings.
    private const float RefreshEvery = 0.5f;

    // When only the animal the player is looking at gets a label, it is picked within a short
    // reach and refreshed more often than the "everywhere" pass.
    private const float LookReach = 10f;
    private const float LookEvery = 0.12f;
    /// <summary>
    /// Built once on first use. Zero means "not built yet", and GetMask never returns zero for
    /// these layer names.
    /// </summary>
    private static int _sight;


    // The value with its name, and after it a note only when something is missing.
    // Two lines keep it small and can be read at a glance; the colours put the eye
    // straight onto the warning.
    private const string Warn = "<color=#ffa040>";       // missing, or worth doing
    private const string Good = "<color=#a0e070>";       // ready or progressing

    /// <summary>
    /// Shared by both modes. Switching modes takes effect at the next refresh, which is at most
    /// half a second away.
    /// </summary>
    private static float _nextRefresh;

    private static bool ShowTaming
    {
        get { return Plugin.ShowTamingProgress != null && Plugin.ShowTamingProgress.Value && HoverSkill.Taming(); }
    }

    private static bool ShowBreeding
    {
        get { return Plugin.ShowBreedingStatus != null && Plugin.ShowBreedingStatus.Value && HoverSkill.Breeding(); }
    }

    // By default the labels appear for the animal you are looking at, up close. Turning this on
    // puts a label on every nearby animal at once.
    private static bool FromAfar
    {
        get { return Plugin.TameLabelsFromAfar != null && Plugin.TameLabelsFromAfar.Value; }
    }

    // The first missing condition in plain words is what these show: "Hungry", "Need food", and so
    // on, rather than a readout of numbers that leaves you to work out which row was the blocker.
    internal static void Tick()
    {
        bool taming = ShowTaming;
        bool breeding = ShowBreeding;
        Player player = Player.m_localPlayer;
        Camera camera = Utils.GetMainCamera();
        // Any missing piece of the game or HUD hides every label instead of leaving stale ones on
        // screen.
        if (!taming && !breeding || player == null || camera == null || Hud.instance == null || Hud.IsUserHidden() || ZNet.instance == null || ZNetScene.instance == null || GUIManager.IsHeadless())
        {
            HideAll();
            return;
        }

        if (Time.time >= _nextRefresh)
        {
            bool afar = FromAfar;
            // The interval is picked from the mode that is about to run, so the look mode
            // refreshes about eight times a second and the wide pass twice.
            _nextRefresh = Time.time + (afar ? RefreshEvery : LookEvery);
            if (afar)
            {
                Refresh(player.transform.position, camera.transform.position, taming, breeding);
            }
            else
            {
                Looked(player, camera, taming, breeding);
            }
        }

        // Every frame: only positions. Writing the text again each frame would rebuild the mesh
        // for no reason.
        foreach (Shown shown in Pool)
        {
            if (shown.Label == null || !shown.Label.activeSelf)
            {
                continue;
            }

            // An animal destroyed between refreshes compares equal to null under Unity's rules.
            // Its label is dropped here and does not wait for the next refresh.
            if (shown.Animal == null)
            {
                shown.Label.SetActive(false);
                continue;
            }

            // The label sits half a unit above the animal's top point. With the pivot at the
            // bottom centre, the text grows upwards from there.
            Vector3 pos = Utils.WorldToScreenPointScaled(camera, shown.Animal.GetTopPoint() + Vector3.up * 0.5f);
            // When z is zero or less the point is behind the camera. Its screen x and y would
            // mirror onto the view, so the text is hidden rather than moved.
            if (pos.z <= 0f)
            {
                shown.Text.enabled = false;
            }
            else
            {
                shown.Text.enabled = true;
                shown.Label.transform.position = pos;
            }
        }
    }

    private static int SightMask()
    {
        if (_sight == 0)
        {
            // What "can I see it" is asking: an animal behind a wall, or buried in a hillside, has
            // no label.
            _sight = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        }
        return _sight;
    }

    /// Whether there is a clear line from an eye point to an animal's middle OR its top — either
    /// part showing is what "it's in sight" means, so the rabbit in the grass counts.
    internal static bool InSight(Vector3 eye, Character character)
    {
        int mask = SightMask();
        // A hit on the way to the middle is not enough to hide the animal. Only when both rays hit
        // is it hidden. Triggers on these layers count as blockers too.
        if (Physics.Linecast(eye, character.GetCenterPoint(), mask, QueryTriggerInteraction.Collide))
        {
            // Not the middle: try the top. If neither, it really is hidden.
            return !Physics.Linecast(eye, character.GetTopPoint(), mask, QueryTriggerInteraction.Collide);
        }
        return true;
    }

    // Picks the tameable animal closest to the camera's line of sight within a short reach. The
    // animal a label describes is whichever one you're looking at, not whichever one is nearest;
    // a creature out of sight gets no label.
    private static void Looked(Player player, Camera camera, bool taming, bool breeding)
    {
        // Hovering something tameable already shows the game's own readout; two readouts about
        // the same animal at once is more noise than answer.
        Vector3 eyeLine = camera.transform.position;
        Vector3 forward = camera.transform.forward;
        GameObject hover = player.GetHoverObject();
        Character hovered = hover != null ? hover.GetComponentInParent<Character>() : null;
        if (hovered != null && hovered.GetComponent<Tameable>() != null)
        {
            HideAll();
            return;
        }

        Character near = null;
        Tameable prop = null;
        float bestRatio = float.MaxValue;
        // Compared against squared distances: 10 m becomes 100, which avoids a square root for
        // each creature.
        float reach = LookReach * LookReach;
        Vector3 myPos = player.transform.position;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null || character.IsPlayer() || character.IsDead() || TameWindow.Riding(character))
            {
                continue;
            }

            // Too far away: skip it before doing anything else with it.
            if ((character.transform.position - myPos).sqrMagnitude > reach)
            {
                continue;
            }

            Tameable tameable = character.GetComponent<Tameable>();
            if (tameable == null)
            {
                continue;
            }

            Vector3 direction = character.GetCenterPoint() - eyeLine;
            float ahead = Vector3.Dot(direction, forward);
            // Anything level with or behind the camera plane is skipped. This also keeps the ratio
            // below from dividing by zero or a negative number.
            if (ahead <= 0f)
            {
                continue;
            }

            // How far off the line of sight it is, relative to how far ahead it is.
            float offLine = Vector3.Cross(forward, direction).magnitude;
            // The tolerance is the animal's radius plus 0.4, but never less than 0.6. For example,
            // a creature of radius 1 may sit up to 1.4 m off the line.
            float allowed = Mathf.Max(0.6f, character.GetRadius() + 0.4f);
            // Of the animals inside the tolerance, the smallest offLine/ahead wins. That ratio is
            // the tangent of the angle from the view line, so a far animal near the crosshair
            // beats a near one at the edge.
            if (offLine > allowed || offLine / ahead >= bestRatio)
            {
                continue;
            }

            // Inside the cone, but something may still be between it and the eye; a creature you
            // can't actually see (buried in a hill, behind a wall) isn't "what you're looking at".
            if (!InSight(eyeLine, character))
            {
                continue;
            }

            bestRatio = offLine / ahead;
            near = character;
            prop = tameable;
        }

        string text = near != null ? Describe(near, prop, taming, breeding) : "";
        if (string.IsNullOrEmpty(text))
        {
            HideAll();
            return;
        }

        // Look mode always uses slot 0. A null result means the HUD cannot make a label yet, so
        // nothing is shown this refresh.
        Shown shownLabel = Slot(0);
        if (shownLabel == null)
        {
            return;
        }

        shownLabel.Animal = near;
        // Assigning the same text would still mark the mesh dirty, so the text is written only
        // when it changes.
        if (shownLabel.Text.text != text)
        {
            shownLabel.Text.text = text;
        }

        if (!shownLabel.Label.activeSelf)
        {
            shownLabel.Label.SetActive(true);
        }

        // Nothing else is shown this mode; clear any leftover from the "everywhere" pass too.
        for (int i = 1; i < Pool.Count; i++)
        {
            Pool[i].Animal = null;
            if (Pool[i].Label != null && Pool[i].Label.activeSelf)
            {
                Pool[i].Label.SetActive(false);
            }
        }
    }

    private struct Close
    {
        internal Character Animal;
        internal Tameable Tame;
        internal float Far;
    }

    // The half-second pass: only looks at what is close, and with a cap, so everything after is
    // cheap whatever the world holds.
    private static readonly List<Shown> Pool = new List<Shown>();
    private static readonly List<Close> Near = new List<Close>();
    private static readonly ByFar Sorter = new ByFar();
    private static readonly Dictionary<ZDOID, Counts> Counted = new Dictionary<ZDOID, Counts>();

    private sealed class ByFar : IComparer<Close>
    {
        public int Compare(Close a, Close b)
        {
            return a.Far.CompareTo(b.Far);
        }
    }

    // Recomputed once a second, not on every label refresh. The herd count changes slowly and
    // counting instances is the expensive part of the pass.
    private struct Counts
    {
        internal float Until;
        internal int Herd;
        internal int Partners;
    }

    // Gathers the nearby tameable animals, orders them by distance and labels the closest ones
    // that are in sight.
    private static void Refresh(Vector3 from, Vector3 eye, bool taming, bool breeding)
    {
        Near.Clear();
        float reach = Reach * Reach;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null || character.IsPlayer() || character.IsDead() || TameWindow.Riding(character))
            {
                continue;
            }

            float far = (character.transform.position - from).sqrMagnitude;
            if (far > reach)
            {
                continue;
            }

            Tameable tameable = character.GetComponent<Tameable>();
            if (tameable != null)
            {
                Near.Add(new Close { Animal = character, Tame = tameable, Far = far });
            }
        }

        // Sorting by squared distance gives the same order as true distance, so the label cap
        // always keeps the nearest animals.
        Near.Sort(Sorter);
        // Instances come and go; never let the cache outlive its animals.
        if (Counted.Count > 512)
        {
            Counted.Clear();
        }

        int shown = 0;
        int count = Mathf.Min(Near.Count, MaxLooks);
        for (int i = 0; i < count && shown < MaxLabels; i++)
        {
            if (!InSight(eye, Near[i].Animal))
            {
                continue;
            }

            string label = Describe(Near[i].Animal, Near[i].Tame, taming, breeding);
            if (string.IsNullOrEmpty(label))
            {
                continue;
            }

            Shown slot = Slot(shown);
            if (slot == null)
            {
                // The pool cannot grow right now, so the slots already filled stay as they are and
                // the spares are left untouched until a later refresh.
                return;
            }

            slot.Animal = Near[i].Animal;
            if (slot.Text.text != label)
            {
                slot.Text.text = label;
            }

            if (!slot.Label.activeSelf)
            {
                slot.Label.SetActive(true);
            }
            shown++;
        }

        // Slots past the ones used this pass lose their animal and are hidden, so no label stays
        // attached to an animal that has left reach.
        for (int spare = shown; spare < Pool.Count; spare++)
        {
            Pool[spare].Animal = null;
            if (Pool[spare].Label != null && Pool[spare].Label.activeSelf)
            {
                Pool[spare].Label.SetActive(false);
            }
        }
    }

    private sealed class Shown
    {
        internal Character Animal;
        internal GameObject Label;
        internal Text Text;
    }

    private static Shown Slot(int index)
    {
        // Checking only the requested slot is enough, because every slot shares the same HUD
        // parent.
        if (index < Pool.Count && Pool[index].Label == null)
        {
            // Destroyed along with the HUD it was built under. Every slot goes at once and is
            // rebuilt below, so no slot keeps pointing at dead text.
            Pool.Clear();
        }

        while (Pool.Count <= index)
        {
            GUIManager gui = GUIManager.Instance;
            // Creation needs both the GUI manager and the HUD root. Without them the caller gets
            // null, and every caller handles that.
            if (gui == null || Hud.instance.m_rootObject == null)
            {
                return null;
            }

            Vector2 at = new Vector2(0.5f, 0.5f);
            GameObject go = gui.CreateText("", Hud.instance.m_rootObject.transform, at, at, Vector2.zero, gui.AveriaSerif, 16, gui.ValheimBeige, true, Color.black, 320f, 80f, false);
            Text text = go != null ? go.GetComponent<Text>() : null;
            if (text == null)
            {
                return null;
            }
            text.alignment = TextAnchor.LowerCenter;
            text.raycastTarget = false;
            text.supportRichText = true;
            // Two lines get clipped with the default "fit to rect" overflow.
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            RectTransform rect = go.GetComponent<RectTransform>();
            if (rect != null)
            {
                // Anchored to its position above the animal, growing upwards when a third line appears.
                rect.pivot = new Vector2(0.5f, 0f);
            }
            // New labels start hidden. The caller shows one only after its text and animal are
            // set.
            go.SetActive(false);
            Pool.Add(new Shown { Label = go, Text = text });
        }
        return Pool[index];
    }

    private static void HideAll()
    {
        foreach (Shown shown in Pool)
        {
            shown.Animal = null;
            if (shown.Label != null && shown.Label.activeSelf)
            {
                shown.Label.SetActive(false);
            }
        }
    }

    private static string Describe(Character character, Tameable tameable, bool taming, bool breeding)
    {
        ZDO zdo = Zdo(character);
        if (tameable == null || zdo == null)
        {
            return "";
        }

        // Only one of the taming and breeding lines applies, chosen by tame state. If the matching
        // option is off, that line is empty.
        string line = character.IsTamed()
            ? (breeding ? BreedingReason(character, tameable, zdo) : "")
            : (taming ? TamingStatus(character, tameable, zdo) : "");
        string skills = breeding && character.IsTamed() ? TameSkills.Label(character) : "";
        if (!string.IsNullOrEmpty(skills))
        {
            line = string.IsNullOrEmpty(line) ? skills : skills + "\n" + line;
        }
        // With nothing to say, the whole label is dropped, the name line included.
        if (string.IsNullOrEmpty(line))
        {
            return "";
        }

        // The trait travels with the creature, so it is one tag after its name rather than a
        // further coloured line.
        return Name(character, tameable) + TameSkills.TraitTag(character) + "\n" + line;
    }

    internal static ZDO Zdo(Component component)
    {
        ZNetView view = component != null ? component.GetComponent<ZNetView>() : null;
        if (view == null || !view.IsValid())
        {
            return null;
        }
        return view.GetZDO();
    }

    private static string Name(Character character, Tameable tameable)
    {
        try
        {
            return tameable.GetHoverName();
        }
        catch
        {
            // If the game's hover name throws, the localized raw name is used instead, and the
            // unlocalized one when no localization exists.
            return Localization.instance != null ? Localization.instance.Localize(character.m_name) : character.m_name;
        }
    }

    private static bool Alerted(Character character)
    {
        BaseAI ai = character.GetComponent<BaseAI>();
        return ai != null && ai.IsAlerted();
    }

    private static double Since(ZDO zdo, int key)
    {
        long at = zdo.GetLong(key, 0L);
        // An unset timestamp reads as "forever ago", so a never-fed animal counts as long past its
        // fed duration. Stored values are DateTime ticks measured against network time.
        return at == 0L ? double.MaxValue : (ZNet.instance.GetTime() - new System.DateTime(at)).TotalSeconds;
    }

    // How fast taming counts for this animal, so the time left is read at the speed it really
    // runs at.
    internal static float TamingPace(Tameable tameable)
    {
        return Patches.GrowthPatches.TamingFactor(tameable);
    }

    // What is actually allowed: the dials and the Ranching bonus speak for this world, unless a
    // steward gave this pen its own number.
    internal static int BreedingLimit(Procreation procreation)
    {
        // A steward's no-breed mark wins over everything else. A steward cap of zero or more comes
        // next. A negative cap means "use the world settings".
        if (TamerSteward.NoBreed(Zdo(procreation)))
        {
            return 0;
        }
        int given = TamerSteward.CapFor(procreation);
        if (given >= 0)
        {
            return given;
        }
        float times = Plugin.BreedingLimitMultiplier?.Value ?? 1f;
        int ranching = RanchingSkill.BreedingExtra(procreation.transform.position);

        // Unscaled: exactly the vanilla value plus the bonus. Rounding should only ever apply
        // when a multiple was asked for, and even then it must never drop below one.
        if (times <= 0f || Mathf.Approximately(times, 1f))
        {
            return procreation.m_maxCreatures + ranching;
        }
        int scaled = Mathf.RoundToInt(procreation.m_maxCreatures * times);
        return Mathf.Max(1, scaled) + ranching;
    }

    // Percent and time left for the taming bar, then whether the animal is frightened, hungry or fed.
    internal static string TamingStatus(Character character, Tameable tameable, ZDO zdo)
    {
        if (character == null || tameable == null || zdo == null || ZNet.instance == null || character.IsTamed())
        {
            return "";
        }

        // At least one second, so the percentage below never divides by zero.
        float duration = Mathf.Max(1f, tameable.m_tamingTime);
        float left = zdo.GetFloat(ZDOVars.s_tameTimeLeft, duration);
        bool hungry = tameable.IsHungry();
        // An animal that has made no progress and is hungry has nothing worth showing.
        if (left >= duration && hungry)
        {
            return "";
        }

        // For example, with 300 s of taming time and 75 s left, the label reads 75%. Stored time
        // is in taming units, and the pace turns it into real seconds.
        int percent = (int)((1f - Mathf.Clamp01(left / duration)) * 100f);
        string progress = Loc.T("animals_tame_progress", percent, Patches.FarmPatches.Spell(left * TamingPace(tameable)));
        string state = Alerted(character)
            ? Warn + Loc.T("animals_tame_frightened") + "</color>"
            : (hungry
                ? Warn + Loc.T("animals_tame_hungry") + "</color>"
                : Good + Loc.T("animals_tame_fed", Patches.FarmPatches.Spell(tameable.m_fedDuration - Since(zdo, ZDOVars.s_tameLastFeeding))) + "</color>");
        return progress + "\n" + state;
    }

    // Why a tamed animal will not breed, or when the next one is due.
    internal static string BreedingReason(Character character, Tameable tameable, ZDO zdo)
    {
        if (character == null || zdo == null || ZNet.instance == null || ZNetScene.instance == null)
        {
            return "";
        }

        // A young animal cannot procreate; it shows its grow-up countdown instead.
        Procreation procreation = character.GetComponent<Procreation>();
        if (procreation == null)
        {
            Growup growup = character.GetComponent<Growup>();
            BaseAI ai = character.GetComponent<BaseAI>();
            if (growup == null || ai == null)
            {
                return "";
            }
            // Time left means grow time at this world's multiplier minus time since spawn. At zero
            // or below it shows "soon".
            double remaining = growup.m_growTime * Patches.GrowthPatches.AnimalMultiplier(Plugin.AnimalGrowUpTimes, "Animal grow up times", growup.gameObject, growup.m_grownPrefab, growup.m_growTime) - ai.GetTimeSinceSpawned().TotalSeconds;
            return remaining > 0 ? Loc.T("animals_breed_young", Patches.FarmPatches.Spell(remaining)) : Loc.T("animals_breed_young_soon");
        }

        if (tameable == null || !tameable.IsTamed())
        {
            return Warn + Loc.T("animals_breed_wild") + "</color>";
        }

        // A non-zero value is the tick time pregnancy began. The countdown uses the world's
        // breeding speed, and past zero it shows "due".
        if (zdo.GetLong(ZDOVars.s_pregnant, 0L) != 0L)
        {
            // Time left at this world's breeding speed.
            double left = procreation.m_pregnancyDuration * Patches.GrowthPatches.BreedingMultiplier(procreation) - Since(zdo, ZDOVars.s_pregnant);
            return Good + (left > 0 ? Loc.T("animals_breed_pregnant", Patches.FarmPatches.Spell(left)) : Loc.T("animals_breed_due")) + "</color>";
        }

        // The checks run in order, and the first blocker is the one reported: limit off, hungry,
        // frightened, crowded, then no partner.
        int max = BreedingLimit(procreation);
        if (max <= 0)
        {
            return Warn + Loc.T("animals_breed_off") + "</color>";
        }

        if (tameable.IsHungry())
        {
            return Warn + Loc.T("animals_breed_hungry") + "</color>";
        }

        if (Alerted(character))
        {
            return Warn + Loc.T("animals_breed_frightened") + "</color>";
        }

        // The counts that follow are expensive, so they happen once a second per animal rather
        // than on every label refresh. Moving animals / new offspring are then one second late
        // to be counted.
        GameObject own = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
        if (own == null)
        {
            return "";
        }
        GameObject offspringPrefab = procreation.m_offspring != null
            ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(procreation.m_offspring))
            : null;
        Vector3 pos = procreation.transform.position;

        // Keyed by the ZDO uid, which never changes for a creature, so one creature is never
        // handed another's count.
        float now = Time.time;
        ZDOID ownerKey = zdo.m_uid;
        Counts counts;
        if (!Counted.TryGetValue(ownerKey, out counts) || now >= counts.Until)
        {
            // The herd count covers the animal's own prefab plus its offspring prefab within the
            // total check range. It is compared against the breeding limit.
            counts.Until = now + 1f;
            counts.Herd = SpawnSystem.GetNrOfInstances(own, pos, procreation.m_totalCheckRange, false, false);
            if (offspringPrefab != null)
            {
                counts.Herd += SpawnSystem.GetNrOfInstances(offspringPrefab, pos, procreation.m_totalCheckRange, false, false);
            }


            // -1 means "not counted yet"; 0 would read as no partner nearby.
            counts.Partners = -1;
            Counted[ownerKey] = counts;
        }
        int herd = counts.Herd;
        if (herd >= max)
        {
            return Warn + Loc.T("animals_breed_crowded", herd, max, Mathf.RoundToInt(procreation.m_totalCheckRange)) + "</color>";
        }

        bool separate = procreation.m_seperatePartner != null;
        if (counts.Partners < 0)
        {
            // The partner count is done lazily, only when the herd is under the limit. With a
            // separate partner prefab one is needed; otherwise two of its own kind are needed,
            // because the count includes the animal itself.
            counts.Partners = SpawnSystem.GetNrOfInstances(separate ? procreation.m_seperatePartner : own, pos, procreation.m_partnerCheckRange, false, true);
            Counted[ownerKey] = counts;
        }
        int partners = counts.Partners;
        // Animals that have offspring without a partner never need a partner.
        bool needPartner = procreation.m_noPartnerOffspring == null && (separate ? partners < 1 : partners < 2);
        if (needPartner)
        {
            return Warn + Loc.T("animals_breed_no_partner", Mathf.RoundToInt(procreation.m_partnerCheckRange)) + "</color>";
        }

        return Good + Loc.T("animals_breed_ready", zdo.GetInt(ZDOVars.s_lovePoints, 0), procreation.m_requiredLovePoints, herd, max) + "</color>";
    }
}
