using UnityEngine;

namespace CysaRa.Content
{
    // THROWN HARPOON AND FIRE POT.
    //
    // Kind 1 is the harpoon line: it flies in a straight line and is gone after
    // Range metres. Kind 2 is the fire pot: it falls under gravity, bursts on
    // the first thing it hits (ShipArms.Burst) and sinks when it reaches water.
    // Either one is removed after eight seconds in the air.
    internal sealed class ShipArmsFlight : MonoBehaviour
    {
        internal int Kind;
        internal Vector3 Velocity;
        internal float Range = 40f;

        private bool _real;
        private Player _thrower;
        private Transform _own;
        private float _age;
        private float _travelled;

        internal static ShipArmsFlight Launch(int kind, Vector3 from, Vector3 velocity, bool real, Player thrower, Transform own)
        {
            GameObject o = new GameObject(kind == 1 ? "MP_HarpoonFlight" : "MP_FirePotFlight");
            o.transform.position = from;
            // A near-zero velocity has no direction to look along, so forward is used instead.
            o.transform.rotation = Quaternion.LookRotation(velocity.sqrMagnitude > 0.001f ? velocity : Vector3.forward);
            ShipArmsFlight f = o.AddComponent<ShipArmsFlight>();
            f.Kind = kind;
            f.Velocity = velocity;
            f._real = real;
            f._thrower = thrower;
            f._own = own;
            try
            {
                if (kind == 1)
                {
                    // the thrown line: a dark shaft
                    ShipyardFrame.Tint(ShipyardFrame.Lay("harpoon", o.transform, Vector3.back * 0.9f, Vector3.forward * 0.9f, Vector3.up, 0.12f, 0.07f), ShipyardFrame.Dark);
                }
                else
                {
                    // fire pot: clay, with a small glow
                    ShipyardFrame.Tint(ShipyardFrame.Put("pot", o.transform, Vector3.zero, Quaternion.identity, new Vector3(0.35f, 0.35f, 0.35f)), ShipyardFrame.Clay);
                    Light l = o.AddComponent<Light>();
                    l.type = LightType.Point;
                    l.color = new Color(1f, 0.55f, 0.25f);
                    l.intensity = 0.6f;
                    l.range = 2.5f;
                }
            }
            catch (System.Exception) { }
            return f;
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            _age += dt;
            // The eight-second cap is the only end for a fire pot that hits nothing and never
            // meets water.
            if (_age > 8f) { Destroy(gameObject); return; }

            // Gravity is added before the step is taken, so this frame's movement already includes
            // the fall.
            if (Kind == 2) Velocity += Physics.gravity * dt;
            Vector3 from = transform.position;
            Vector3 step = Velocity * dt;

            if (Kind == 1)
            {
                // the line flies in a straight line: it has no notion of
                // gravity
                _travelled += step.magnitude;
                // The harpoon never raycasts, so it ends only by range or by age. At 40 m/s with
                // the default Range of 40, it lasts about one second.
                if (_travelled >= Range) { Destroy(gameObject); return; }
            }
            else
            {
                // raycast along the flight
                float d = step.magnitude;
                if (d > 0.0001f)
                {
                    // Only colliders on ShipArms.Mask are tested, and triggers are ignored.
                    RaycastHit[] hits = Physics.RaycastAll(from, step / d, d, ShipArms.Mask, QueryTriggerInteraction.Ignore);
                    float best = float.MaxValue;
                    Vector3 at = Vector3.zero;
                    foreach (RaycastHit h in hits)
                    {
                        if (h.collider == null) continue;
                        // Colliders under the thrower's own ship are skipped, so a pot cannot
                        // burst on the deck it left.
                        if (_own != null && h.collider.transform.IsChildOf(_own)) continue;
                        // RaycastAll returns hits in no set order, so the nearest hit is kept by
                        // comparing distances.
                        if (h.distance >= best) continue;
                        // a shot never hits its thrower
                        if (_thrower != null && h.collider.transform.IsChildOf(_thrower.transform)) continue;
                        best = h.distance;
                        at = h.point;
                    }
                    if (best < float.MaxValue)
                    {
                        ShipArms.Burst(at, _thrower, _own, _real);
                        Destroy(gameObject);
                        return;
                    }
                }
                // water ends the flight
                Vector3 to = from + step;
                float level = Floating.GetLiquidLevel(to, 1f, LiquidType.All);
                // This fires only when the pot crosses the surface this frame from no deeper than
                // 0.5 m below it. A pot already deeper falls on until the age cap removes it.
                if (to.y < level && from.y >= level - 0.5f)
                {
                    LivingWater.Sound("sfx_land_water", to, 0.6f);
                    Destroy(gameObject);
                    return;
                }
            }

            // The position is only advanced when nothing ended the flight above.
            transform.position = from + step;
            if (Velocity.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.LookRotation(Velocity);
        }
    }
}
