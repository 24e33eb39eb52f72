using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The second wind, drawn on the Gravejarl.
///
/// Each phase recolours and brightens his embers and his weapon glow and makes him a
/// little larger, working on his own copies of the materials.
/// </summary>
internal sealed class GravejarlRage : MonoBehaviour
{
    private Vector3 _base;
    private bool _known;

    internal static void Show(GameObject jarl, int phase)
    {
        if (jarl == null)
            return;

        GravejarlRage rage = jarl.GetComponent<GravejarlRage>();
        if (rage == null)
            rage = jarl.AddComponent<GravejarlRage>();
        rage.Apply(phase);
    }

    private void Apply(int phase)
    {
        // The scale is taken on the first call only, so later phases scale from it and do not
        // compound.
        if (!_known)
        {
            _known = true;
            _base = transform.localScale;
        }

        /* Phases are 1-based; the escalation begins at the second. */
        int rank = Mathf.Max(0, phase - 1);

        // Phase 3 and above is red, phase 2 is orange, and anything lower is calm blue.
        Color fire = phase >= 3 ? new Color(1f, 0.18f, 0.08f, 1f)
            : phase == 2 ? new Color(1f, 0.55f, 0.15f, 1f)
            : GravejarlArms.Calm;

        /* Only the emission of his ember parts is changed, through his own copies. */
        OwnedLooks own = OwnedLooks.On(gameObject);
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
        {
            if (r == null || !r.gameObject.name.Contains("Ember"))
                continue;
            Material[] looks = own.Own(r);
            if (looks.Length > 0 && looks[0] != null)
                looks[0].SetColor("_EmissionColor", fire * (1.4f + rank * 1.1f));
        }

        foreach (Light lamp in GetComponentsInChildren<Light>(true))
        {
            if (lamp == null || lamp.gameObject.name != GravejarlArms.GlowName)
                continue;
            lamp.color = fire;
            // At phase 3 the intensity is 3.7 and the range 6.
            lamp.intensity = 1.3f + rank * 1.2f;
            lamp.range = 3f + rank * 1.5f;

            /* The weapon under the glow light takes the same colour. */
            OwnedLooks arms = OwnedLooks.On(lamp.transform.parent.gameObject);
            foreach (Renderer r in lamp.transform.parent.GetComponentsInChildren<Renderer>(true))
                foreach (Material metal in arms.Own(r))
                    if (metal != null)
                        metal.SetColor("_EmissionColor", fire * (1.4f + rank * 1.1f));
        }

        /* A little larger with each phase after the first. */
        transform.localScale = _base * (1f + 0.07f * rank);
    }
}
