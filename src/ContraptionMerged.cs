/*
 * A MonoBehaviour that only holds data: a list of boxes and a list of integers.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace CysaRa.Content
{
  internal sealed class ContraptionMerged : MonoBehaviour
  {
    /// <summary>
    /// Both lists start null until other code assigns them.
    /// </summary>
    internal List<AutobuildMath.Box> Boxes;
    internal List<int> Owners;
  }
}
