/*
 * Holds one work area's centre, radius (12 by default), kind, day-only flag, name, creator and
 * network id.
 */
using System;
using Jotunn.Managers;
using UnityEngine;
using UnityObject = UnityEngine.Object;
namespace CysaRa.Content
{
    internal sealed class AreaInfo
    {
        internal Vector3 At;
        internal float Radius = 12f;
        internal AreaKind Kind;
        internal bool DayOnly;
        internal string Name = "";
        internal long Creator;
        internal ZDOID Id = ZDOID.None;
        /// <summary>
        /// Falls back to the kind's display name while Name is empty.
        /// </summary>
        internal string Title { get { return Name.Length > 0 ? Name : WorkAreas.KindName(Kind); } }
    }
}
