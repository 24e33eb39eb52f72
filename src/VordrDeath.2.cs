namespace CysaRa.Content;

using System;
using UnityEngine;

/// <summary>
/// Lays Vordr's own body over his ragdoll when he dies, so the corpse looks like the man and not
/// like the abomination he was built from.
/// </summary>
internal static class VordrDeath
{
    /// <summary>Is this creature Vordr?</summary>
    internal static bool IsVordr(Character character)
    {
        // A null character is simply not Vordr, so callers need no check of their own.
        if (character == null) return false;

        ZNetView view = character.GetComponent<ZNetView>();
        // A creature without a live network view is never taken for Vordr, even if its name
        // matches.
        if (view == null || !view.IsValid()) return false;

        // Spawned objects usually carry a suffix after the prefab name, so only the start of the
        // name is compared, ignoring case.
        return character.gameObject.name.StartsWith("MP_Vordr", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Puts a copy of Vordr's model on the ragdoll and binds it to the ragdoll's skeleton. Whatever
    /// else the ragdoll shows is hidden. If the body cannot be bound it is removed again and the
    /// ragdoll is left hidden.
    /// </summary>
    internal static void Dress(Character vordr, Ragdoll ragdoll)
    {
        if (vordr == null || ragdoll == null) return;

        // A ragdoll that already wears the body is left alone, so a second call never stacks a
        // second copy.
        if (ragdoll.transform.Find("VordrBody") != null) return;

        GameObject model = Vordr.Model();
        if (model == null)
        {
            // With no model there is nothing to keep visible, so every ragdoll renderer is hidden.
            int hid = Cover(ragdoll, null);
            Plugin.Log.LogWarning($"Vordr has no model to lay out in death, so his body was hidden instead ({hid} part(s)). An abomination is never left behind.");
            return;
        }

        GameObject body = UnityEngine.Object.Instantiate(model, ragdoll.transform);
        body.name = "VordrBody";
        body.transform.localPosition = Vector3.zero;
        body.transform.localRotation = Quaternion.identity;
        body.transform.localScale = Vector3.one;

        // The corpse takes the same size as the living body.
        ragdoll.transform.localScale = Vector3.one * Vordr.BodyScale;

        // The body is bound before anything is hidden, so the hiding step can skip the parts that
        // now belong to it.
        bool worn = VordrBind.Retarget(ragdoll.gameObject, body, out string worked);

        // This runs on both outcomes; on failure the body is destroyed afterwards, leaving the
        // ragdoll fully hidden.
        int covered = Cover(ragdoll, body.transform);

        if (worn)
        {
            Plugin.Log.LogInfo($"Vordr keeps his own body in death: {worked}, and {covered} of the abomination's own part(s) were hidden.");
        }
        else
        {
            // Destroy takes effect at the end of the frame, after the renderers under it were
            // already skipped.
            UnityEngine.Object.Destroy(body);
            Plugin.Log.LogWarning($"Vordr could not wear his own body in death ({worked}), so the abomination's was hidden instead ({covered} part(s)). An abomination is never left behind.");
        }
    }

    /// <summary>
    /// Hides every renderer on the ragdoll except those under our body and those carrying our tag,
    /// and returns how many were hidden.
    /// </summary>
    private static int Cover(Ragdoll ragdoll, Transform ours)
    {
        int hidden = 0;
        foreach (Renderer renderer in ragdoll.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null) continue;
            // Renderers that are already hidden are not counted again, so the total counts only
            // newly hidden ones.
            if (renderer.forceRenderingOff) continue;
            if (ours != null && renderer.transform.IsChildOf(ours)) continue;
            // Tagged renderers can sit outside our body's hierarchy, so they are matched by name
            // prefix as well.
            if (renderer.gameObject.name.StartsWith(VordrBind.Tag, StringComparison.Ordinal)) continue;

            renderer.forceRenderingOff = true;
            hidden++;
        }
        return hidden;
    }
}
