using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// Adds one more tip to the game's tutorial list once a new world has started.  If there is a village near the
/// start, it says where.  If there is none, it says so, so nobody spends an hour looking for something that is not
/// there.
///
/// It is added next to the vanilla tips rather than instead of them, and is only said once.
/// </summary>
internal static class VillageTutorial
{
    /// <summary>The topic names of the two tips.</summary>
    private const string TopicName = "mp_first_village";
    /// <summary>
    /// The tip is known by these names on the tutorial list, so a second call finds it there
    /// instead of adding it again.
    /// </summary>
    private const string NoneTopicName = "mp_no_first_village";

    /// <summary>How long to wait before saying it, in seconds.</summary>
    private const float WaitSeconds = 12f;
    /// <summary>Then how long to wait at most for the village marker to settle, in seconds.</summary>
    private const float PatienceSeconds = 45f;

    /// <summary>
    /// Set once a decision is taken, so Tick stops doing work; only Reset clears it.
    /// </summary>
    private static bool _tried;
    /// <summary>
    /// Never cleared by Reset, so the warning is logged at most once per session.
    /// </summary>
    private static bool _warned;
    private static float _at;

    /// <summary>
    /// Clears the decision and the timer for a new world; 0 in _at means the wait has not started.
    /// </summary>
    internal static void Reset()
    {
        _tried = false;
        _at = 0f;
    }

    /// <summary>Called every frame, so it only costs anything until it has decided something.</summary>
    internal static void Tick()
    {
        // NearTheStart must be known and true; while it is null nothing is decided yet.
        if (_tried || !Village.On || Village.NearTheStart == null || !Village.NearTheStart.Value) return;

        Player player = Player.m_localPlayer;
        if (player == null || Tutorial.instance == null) return;

        // Time.time is taken as never exactly 0 here, so 0 can stand for "not started".
        if (_at == 0f)
        {
            // Start the wait, so the intro tips get their turn first.
            _at = Time.time + WaitSeconds;
            return;
        }
        // With WaitSeconds 12 and PatienceSeconds 45, the tip comes between 12 and 57 seconds
        // after the wait starts.
        if (Time.time < _at) return;

        // The village has not answered either way this early.  Keep watching until it has, rather than declaring
        // a village missing only because it has not been found yet.
        if (!VillageMarker.Settled && Time.time < _at + PatienceSeconds) return;

        // Marked before teaching, so a throwing Teach is not retried every frame.
        _tried = true;

        bool found = VillageMarker.Known;
        // Neither known nor missing after the patience ran out: nothing is said, and it is not
        // asked again.
        if (!found && !VillageMarker.Missing) return;

        // A false return from Teach, when a field or method is missing, is not logged.
        try { Teach(player, found); }
        catch (Exception e)
        {
            if (!_warned)
            {
                _warned = true;
                Plugin.Log.LogWarning($"Hugin could not be given the village tip, so nothing is said. The rest carries on. {e.Message}");
            }
        }
    }

    /// <summary>
    /// Puts the entry on the tutorial list and shows it.  The entry type is nested inside <c>Tutorial</c>, so it and
    /// its fields are reached by reflection.
    /// </summary>
    private static bool Teach(Player player, bool known)
    {
        string topic = known ? TopicName : NoneTopicName;

        // Find the entry type.  It lives inside Tutorial and cannot be named from here.
        Type entryType = AccessTools.TypeByName("Tutorial+TutorialText")
            ?? FindNested();
        // Neither lookup found the type, so nothing is added.
        if (entryType == null) return false;

        FieldInfo listField = typeof(Tutorial).GetField("m_texts", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (listField?.GetValue(Tutorial.instance) is not IList list) return false;

        FieldInfo fName = entryType.GetField("m_name", BindingFlags.Instance | BindingFlags.Public);
        FieldInfo fText = entryType.GetField("m_text", BindingFlags.Instance | BindingFlags.Public);
        FieldInfo fLabel = entryType.GetField("m_label", BindingFlags.Instance | BindingFlags.Public);
        FieldInfo fTopic = entryType.GetField("m_topic", BindingFlags.Instance | BindingFlags.Public);
        // Label and topic may be absent and are then skipped; name and text are needed.
        if (fName == null || fText == null) return false;

        // The list may already hold the entry from an earlier Tick in this session; adding it
        // twice is avoided.
        bool present = false;
        foreach (object entry in list)
        {
            if (entry != null && fName.GetValue(entry) as string == topic) { present = true; break; }
        }

        if (!present)
        {
            object entry = Activator.CreateInstance(entryType);
            fName.SetValue(entry, topic);
            fText.SetValue(entry, known ? Body() : Loc.T("village_tip_none_body"));
            fLabel?.SetValue(entry, Loc.T(known ? "village_tip_label" : "village_tip_none_label"));
            fTopic?.SetValue(entry, Loc.T(known ? "village_tip_topic" : "village_tip_none_topic"));
            list.Add(entry);
        }

        // Player.ShowTutorial finds the text by name.  If it takes a second argument, false is passed for it.
        MethodInfo show = typeof(Player).GetMethod("ShowTutorial", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        if (show == null) return false;

        // Passing the wrong number of arguments would make Invoke throw, so the count follows the
        // method found.
        object[] args = show.GetParameters().Length >= 2 ? new object[] { topic, false } : new object[] { topic };
        show.Invoke(player, args);

        Plugin.Log.LogInfo(known
            ? "Hugin was given the first village tip."
            : "Hugin was given the tip that this world has no first village.");
        return true;
    }

    /// <summary>Finds the entry type inside Tutorial by its m_name field, if its name cannot be written down.</summary>
    private static Type FindNested()
    {
        foreach (Type type in typeof(Tutorial).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            if (type.GetField("m_name", BindingFlags.Instance | BindingFlags.Public) != null) return type;
        return null;
    }

    /// <summary>The body of the tip that names the village.</summary>
    private static string Body()
    {
        Vector3 where = VillageMarker.Where;
        Player player = Player.m_localPlayer;
        // Without a local player the distance is 0, which picks the text with no number.
        int distance = player != null ? Mathf.RoundToInt(Utils.DistanceXZ(player.transform.position, where)) : 0;

        // A distance that rounds to 0 uses the "near" text rather than saying 0 metres.
        return distance <= 0 ? Loc.T("village_tip_body_near") : Loc.T("village_tip_body", distance.ToString());
    }
}
