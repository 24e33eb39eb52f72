using UnityEngine;

namespace CysaRa.Content;

// A chest at the construct's head, owned by the body.
//
// The container is rooted on the body's own network view, so its contents are
// saved with the body. It follows the head and lights the head's eyes while
// the body runs.
internal sealed class ConstructHold : MonoBehaviour
{
    private ZNetView _view;
    private Contraption _body;
    private Container _box;

    private ContraptionPart _head;

    internal Container Box => _box;
    internal bool Lit { get; private set; }

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        _body = GetComponent<Contraption>();
        if (_view == null || _view.GetZDO() == null || _body == null) { enabled = false; return; }
        // Random first delay spreads the half-second checks of many constructs over different
        // frames.
        InvokeRepeating(nameof(Check), Random.Range(0.3f, 0.9f), 0.5f);
    }

    private void Check()
    {
        if (_view == null || !_view.IsValid() || _body == null) return;
        bool wearing = ConstructHead.Has(_body);
        if (wearing && _box == null && RuneRest.HeadsOn) Build();
        // Lit only while heads are on and the body runs with units left.
        bool lit = wearing && RuneRest.HeadsOn && _body.Running && _body.Units > 0f;
        ContraptionPart head = First(_body);
        // The box rides the head.
        if (_box != null && head != null) _box.transform.localPosition = transform.InverseTransformPoint(head.transform.position);
        // Also reshines when the first head changes while lit, so a new head's eyes come on.
        if (lit != Lit || lit && head != _head)
        {
            Lit = lit;
            _head = head;
            ConstructHead.Shine(_body, lit);
        }
    }

    // The first head holder on the body.
    private static ContraptionPart First(Contraption body)
    {
        foreach (ContraptionPart part in body.Holders)
        {
            if (part != null && part.Kind == 22) return part;
        }
        return null;
    }

    // The chest is built inactive and set up before its first Awake, so the
    // container starts on the body's network view.
    internal Container Build()
    {
        if (_box != null) return _box;
        if (_view == null || !_view.IsValid()) return null;

        GameObject box = new GameObject("MP_ConstructHold");
        // Kept inactive so Container.Awake runs only after m_rootObjectOverride and the size are
        // set.
        box.SetActive(false);
        box.transform.SetParent(transform, false);
        // At the head when there is one, otherwise half a metre up.
        ContraptionPart head = First(_body);
        box.transform.localPosition = head != null ? transform.InverseTransformPoint(head.transform.position) : Vector3.up * 0.5f;

        Container container = box.AddComponent<Container>();
        container.m_name = Loc.Token("ct_hold_name");
        container.m_width = 5;
        container.m_height = 2;
        container.m_privacy = Container.PrivacySetting.Public;
        // Respect wards.
        container.m_checkGuardStone = true;
        // Roots the container on the body's view, so items are read from and written to the body's
        // ZDO.
        container.m_rootObjectOverride = _view;

        // The background and sounds of the vanilla wood chest.
        Container chest = ConstructHead.Chest();
        if (chest != null)
        {
            container.m_bkg = chest.m_bkg;
            container.m_openEffects = chest.m_openEffects;
            container.m_closeEffects = chest.m_closeEffects;
        }

        box.SetActive(true);
        _box = container;
        return _box;
    }
}
