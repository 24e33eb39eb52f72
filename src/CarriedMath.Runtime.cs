/*
 * Two Unity components hold the state for items shown on a body. CarriedOnBodyShown owns the
 * spawned item objects, the lists that go with them and three socket transforms, and tears them
 * down through Clear and on destroy. CarriedMoved is a plain record of a transform with a
 * position, rotation and scale, plus a wanted position and rotation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CysaRa.Content
{
    internal sealed class CarriedOnBodyShown : MonoBehaviour
    {
        public UnityEngine.Transform Back;
        public UnityEngine.Transform RightHip;
        public UnityEngine.Transform LeftHip;
        public bool BodyKnown;
        public bool FromBind;
        public bool Cape;
        public bool Hiding;
        public bool WasHiding;
        public int HeldRightSlot;
        public int HeldLeftSlot;
        public bool Touched;
        public bool Regroup;
        public float NextCheck;
        public string Shown = "";
        public readonly List<GameObject> Items = new List<GameObject>();
        public readonly List<int> Slots = new List<int>();
        public readonly List<CarriedLie> Lies = new List<CarriedLie>();
        public CarriedBody Body = CarriedBody.Plain;
        public readonly List<CarriedItem> Laid = new List<CarriedItem>();

        public void Clear()
        {
            // Casting to UnityEngine.Object uses Unity's own equality, so objects that were
            // already destroyed compare as null and are skipped.
            foreach (GameObject one in Items) if ((UnityEngine.Object)one != (UnityEngine.Object)null) UnityEngine.Object.Destroy(one);
            Items.Clear();
            Slots.Clear();
            Lies.Clear();
            Laid.Clear();
            Shown = "";
        }

        private void OnDestroy()
        {
            Clear();
            // Sockets are destroyed only here and not in Clear, so Clear can drop the shown items
            // while the socket transforms stay in place for the next layout.
            foreach (UnityEngine.Transform socket in new UnityEngine.Transform[] { Back, RightHip, LeftHip })
                if ((UnityEngine.Object)socket != (UnityEngine.Object)null) UnityEngine.Object.Destroy(socket.gameObject);
        }
    }

    internal sealed class CarriedMoved : MonoBehaviour
    {
        public UnityEngine.Transform From;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Scale;
        public bool Moved;
        public bool Hid;
        public int Slot;
        public Vector3 WantPosition;
        public Quaternion WantRotation;
    }
}
