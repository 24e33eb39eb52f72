// Mosskin alive: his name and size held, the Troll's own parts kept hidden under his body, his trees fitted on his back to grow when he rages, and his body's own swing played as the Troll's starts.
using System;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class MosskinLife : MonoBehaviour
    {
        private const string BodyName = "MosskinBody";
        private const float Sweep = 1.5f;
        private static readonly int SwingTrigger = Animator.StringToHash("attack");

        private Character _character;
        private Animator _own;
        private float _nextSweep;

        /// <summary>How many swings he has started.</summary>
        internal int Swings { get; private set; }

        private void Awake()
        {
            _character = GetComponent<Character>();
            if (_character != null) _character.m_name = Loc.Token("mosskin_name");
            float want = Mosskin.BodyScale;
            if (Mathf.Abs(transform.localScale.x - want) > 0.001f) transform.localScale = Vector3.one * want;
            Tidy();
        }

        private void Start()
        {
            Transform body = transform.Find(BodyName);
            if (body == null)
            {
                Plugin.Log.LogWarning("Mosskin has no " + BodyName + ", so only the hidden Troll is there. Nothing else is affected.");
                return;
            }
            _own = body.GetComponentInChildren<Animator>(true);
            if (MosskinTrees.On(gameObject) == null) MosskinTrees.Attach(gameObject, body.gameObject);
        }

        // The Troll's parts can be switched back on by its own equipment and effects, so they are hidden again now and then.
        private void Update()
        {
            if (Time.time < _nextSweep) return;
            _nextSweep = Time.time + Sweep;
            Tidy();
        }

        /// <summary>A swing of the Troll's has started: his own body swings with it.</summary>
        internal void Swing()
        {
            Swings++;
            if (_own != null && _own.isActiveAndEnabled) _own.SetTrigger(SwingTrigger);
        }

        private void Tidy()
        {
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || renderer is ParticleSystemRenderer || !renderer.enabled) continue;
                if (Ours(renderer.transform)) continue;
                renderer.enabled = false;
            }
        }

        private bool Ours(Transform part)
        {
            for (Transform t = part; t != null && t != transform; t = t.parent)
            {
                if (t.name.StartsWith("Mosskin", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
