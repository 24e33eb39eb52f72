// The mark and live fitting of a pack dragon body: which kind wears it, whether it is a baby's, and, on a live creature, the body's named bones, with a young body drawn round with a big head.
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class PackDragonBody : MonoBehaviour
    {
        /// <summary>The dragon kind ("Frost", ...) whose body this is.</summary>
        public string Key = "";
        public bool Baby;
        /// <summary>The model the body was made from, when known.</summary>
        public GameObject Worn;

        /// <summary>How round the body is drawn: 0 grown, 1 a young one's big head and short neck.</summary>
        public float Round { get; private set; }

        private const float HeadGrowth = 0.45f;
        private const float NeckShrink = 0.25f;

        private Transform _back, _mouth, _neck, _tail;
        private Vector3 _neckScale = Vector3.one;
        private Vector3 _mouthScale = Vector3.one;
        private bool _bound;

        private void Start()
        {
            if (!_bound) Rebind(WildDragonPack.TypeOf(Key), Baby);
        }

        /// <summary>Finds the type's bones in the body worn now, and draws it round when it is a young one's.</summary>
        public void Rebind(PackDragonType type, bool young)
        {
            Unround();
            _bound = true;
            Round = young ? 1f : 0f;
            Transform visual = transform.Find("Visual");
            if (type == null || visual == null)
            {
                _back = _mouth = _neck = _tail = null;
                return;
            }
            _back = Find(visual, type.Back);
            _mouth = Find(visual, type.Mouth);
            _neck = Find(visual, type.Neck);
            _tail = Find(visual, type.Tail);
            if (_neck != null) _neckScale = _neck.localScale;
            if (_mouth != null) _mouthScale = _mouth.localScale;
        }

        // Bones are posed by the animator every frame, so the round look goes on after it.
        private void LateUpdate()
        {
            if (Round <= 0f) return;
            if (_neck != null) _neck.localScale = _neckScale * (1f - NeckShrink * Round);
            if (_mouth != null) _mouth.localScale = _mouthScale * (1f + HeadGrowth * Round);
        }

        private void Unround()
        {
            if (_neck != null) _neck.localScale = _neckScale;
            if (_mouth != null) _mouth.localScale = _mouthScale;
        }

        private static Transform Find(Transform root, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = Find(root.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }
    }
}
