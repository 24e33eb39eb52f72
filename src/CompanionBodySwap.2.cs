/*
 * Changes a companion's body by creating a new networked object of the target body's prefab at the
 * old one's position. Every stored value is copied onto it, and then the old object is destroyed.
 * Next steps through the list of bodies. Swap refuses to act within two seconds of the last
 * successful swap, and for invalid, dead or already-matching companions.
 */
using System;
using HarmonyLib;
using CysaRa.UI;
using UnityEngine;

namespace CysaRa.Content;

internal static class CompanionBodySwap
{
    internal static Synced<bool> Enabled;

    private static float _lastSwap;

    internal static bool On
    {
        // An unassigned setting counts as off.
        get { return Enabled != null && Enabled.Value; }
    }

    /// <summary>The localized word for a body.</summary>
    internal static string Word(string body)
    {
        return Loc.T("i56_body_" + body.ToLowerInvariant());
    }

    internal static string Next(string body, int direction)
    {
        string[] order = CompanionRole.Bodies;
        int at = Array.IndexOf(order, body);
        // A body not in the list is treated as the first entry.
        if (at < 0)
        {
            at = 0;
        }
        // Adding four list lengths keeps the sum non-negative for small negative steps: with three
        // bodies, at 0 and direction -1, (0 - 1 + 12) % 3 = 2, wrapping to the last body.
        return order[(at + direction + order.Length * 4) % order.Length];
    }

    /// <summary>
    ///     Swap a companion's body in place: a new object of the new body's prefab takes over
    ///     all of the old one's saved data.
    /// </summary>
    internal static bool Swap(Character companion, string body)
    {
        Player player = Player.m_localPlayer;
        if (!On || companion == null || player == null
            || ZNetScene.instance == null || ZDOMan.instance == null)
        {
            return false;
        }

        // _lastSwap is updated only after a successful swap, so failed attempts do not restart the
        // two-second wait.
        if (Time.time - _lastSwap < 2f)
        {
            return false;
        }

        ZNetView view = companion.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || companion.IsDead() || CompanionRole.BodyOf(companion) == body)
        {
            return false;
        }

        string prefab = CompanionRole.PrefabFor(CompanionRole.Read(view), body);
        if (ZNetScene.instance.GetPrefab(prefab) == null)
        {
            player.Message(MessageHud.MessageType.Center, Loc.T("i56_body_missing", Word(body)), 0, null);
            return false;
        }

        // Ownership is claimed so that this client holds the old object before its data is copied
        // and the object is destroyed.
        if (!view.IsOwner())
        {
            view.ClaimOwnership();
        }
        ZDO old = view.GetZDO();
        Vector3 position = companion.transform.position;
        Quaternion rotation = companion.transform.rotation;

        // The new object gets the prefab's hash, this session as owner, the old rotation and the
        // old persistence, distance and type flags.
        ZDO fresh = ZDOMan.instance.CreateNewZDO(position, prefab.GetStableHashCode());
        fresh.SetOwner(ZDOMan.GetSessionID());
        fresh.SetRotation(rotation);
        fresh.Persistent = old.Persistent;
        fresh.Distant = old.Distant;
        fresh.Type = old.Type;
        // Copying comes before the Viking dressing, so the values set by the dressing replace any
        // copied ones.
        Copy(old.m_uid, fresh);

        string name = companion.m_name;
        // Dressing happens only when the old companion is not already a Viking, and a model index
        // is set only when BodyFor returns zero or more.
        if (body == "Viking" && !VikingBody.IsViking(companion))
        {
            VikingBody.Dress(fresh, name);
            int supporter = Supporters.BodyFor(name);
            if (supporter >= 0)
            {
                fresh.Set(ZDOVars.s_modelIndex, supporter);
            }
        }

        _lastSwap = Time.time;
        // Position and rotation were read earlier because the old object is gone after this call.
        ZNetScene.instance.Destroy(companion.gameObject);
        player.Message(MessageHud.MessageType.Center, Loc.T("i56_body_done", name, Word(body)), 0, null);
        Plugin.Log.LogInfo("Companion " + name + " changed body to " + body + ".");
        return true;
    }

    /// <summary>
    /// Reads each typed map of values stored under the old id and writes every entry onto the
    /// target; missing maps are skipped and connection data is discarded.
    /// </summary>
    private static void Copy(ZDOID from, ZDO to)
    {
        ZDOExtraData.GetData(from, out var floats, out var vec3s, out var quats, out var ints,
            out var longs, out var strings, out var byteArrays, out ZDOConnection _);
        if (floats != null)
        {
            foreach (var pair in floats)
            {
                to.Set(pair.Key, pair.Value);
            }
        }
        if (vec3s != null)
        {
            foreach (var pair in vec3s)
            {
                to.Set(pair.Key, pair.Value);
            }
        }
        if (quats != null)
        {
            foreach (var pair in quats)
            {
                to.Set(pair.Key, pair.Value);
            }
        }
        if (ints != null)
        {
            foreach (var pair in ints)
            {
                to.Set(pair.Key, pair.Value, false);
            }
        }
        if (longs != null)
        {
            foreach (var pair in longs)
            {
                to.Set(pair.Key, pair.Value);
            }
        }
        if (strings != null)
        {
            foreach (var pair in strings)
            {
                to.Set(pair.Key, pair.Value);
            }
        }
        if (byteArrays != null)
        {
            foreach (var pair in byteArrays)
            {
                to.Set(pair.Key, pair.Value);
            }
        }
    }
}
