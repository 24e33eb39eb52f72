using JetBrains.Annotations;
using CysaRa.Api;
using CysaRa.Content;
using UnityEngine;

namespace CysaRa.Content;

/// <summary>The Telroria's passive: whom the arm strikes is pushed harder.</summary>
internal sealed class SweptOffFeet
{
    /// <summary>
    /// 0.2 is 20% extra push force; players get half of it.
    /// </summary>
    internal float Push = 0.2f;

    internal string Describe(ItemDrop.ItemData item) => Loc.T("legend_power_telroria_swept",
        Mathf.RoundToInt(Push * 100f)
            .ToString(System.Globalization.CultureInfo.InvariantCulture));
}
