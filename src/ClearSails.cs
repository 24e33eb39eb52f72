// Clear sails: a ship's sails let part of the view through, so the sea ahead can be seen past them (the shipyard's own rigs do
// the same for the sails they dress).
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal static class ClearSails
    {
        // How much of the view a sail lets through, 0 (the game's own) to 0.9.
        internal static PlayerOption<float> Amount;

        private const float Most = 0.9f;
        private static readonly int ColourId = Shader.PropertyToID("_Color");
        private static readonly List<Ship> Ships = new List<Ship>();
        private static MaterialPropertyBlock _block;
        private static bool _listening;

        internal static float Strength()
        {
            if (Amount == null)
            {
                return 0f;
            }
            float value = Amount.Value;
            return float.IsNaN(value) ? 0f : Mathf.Clamp(value, 0f, Most);
        }

        // A change of the setting reaches the ships already afloat.
        internal static void Init()
        {
            if (_listening || Amount == null || Amount.Entry == null)
            {
                return;
            }
            _listening = true;
            Amount.Entry.SettingChanged += (sender, args) => ApplyAll();
        }

        // Each ship as it wakes; one the shipyard rigs is dressed by its rig instead.
        internal static void Remember(Ship ship)
        {
            if (ship == null || ship.GetComponent<ShipKitRig>() != null)
            {
                return;
            }
            Ships.RemoveAll(s => s == null);
            if (!Ships.Contains(ship))
            {
                Ships.Add(ship);
            }
            Apply(ship);
        }

        private static void ApplyAll()
        {
            Ships.RemoveAll(s => s == null);
            foreach (Ship ship in Ships)
            {
                Apply(ship);
            }
        }

        // The sail's own colour with the alpha replaced, never below a tenth, so a change never builds up.
        private static void Apply(Ship ship)
        {
            if (ship.m_sailObject == null)
            {
                return;
            }
            float alpha = Mathf.Clamp(1f - Strength(), 0.1f, 1f);
            if (_block == null)
            {
                _block = new MaterialPropertyBlock();
            }
            foreach (Renderer render in ship.m_sailObject.GetComponentsInChildren<Renderer>(true))
            {
                Material shared = render != null ? render.sharedMaterial : null;
                if (shared == null || !shared.HasProperty(ColourId))
                {
                    continue;
                }
                render.GetPropertyBlock(_block);
                Color was = shared.GetColor(ColourId);
                _block.SetColor(ColourId, new Color(was.r, was.g, was.b, alpha));
                render.SetPropertyBlock(_block);
            }
        }
    }
}
