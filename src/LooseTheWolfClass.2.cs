/*
 * Turns a legend's parameters into a LooseTheWolf state and hands the forget, forge and describe
 * calls on to that state. When Shipped rejects the legend, Attach returns null, so the later calls
 * see no state and Forge and Describe give an empty string.
 */
namespace CysaRa.Content;

using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

using ItemData = ItemDrop.ItemData;
using SharedData = ItemDrop.ItemData.SharedData;


// The loose-the-wolf fetter: its tuning is read from the legend's parameters, each number held to its range, and Forge plus Describe add its own
// clause once the state exists.
internal sealed class LooseTheWolfClass : FetterClass {
  internal const string Key = "loose_the_wolf";


  internal override string Name => Key;


  internal override object Attach(Legend legend, Dictionary<string, object> p, List<string> problems) {
    if (!Shipped(legend, Key, problems)) {
      return null;
    }

    var state = new LooseTheWolf();
    state.Hold = Num(p, "hold", state.Hold, 0.2f, 4f);
    state.Toll = Num(p, "toll", state.Toll, 0.05f, 0.75f);
    state.Lasts = Num(p, "lasts", state.Lasts, 5f, 180f);
    // The lower bound is the Lasts value set just above, so this line must come after it and the
    // grown duration can't be set below the base one.
    state.GrownLasts = Num(p, "grown_lasts", state.GrownLasts, state.Lasts, 240f);
    state.Health = Num(p, "health", state.Health, 50f, 20000f);
    // Likewise bounded below by Health, so it must follow that line.
    state.GrownHealth = Num(p, "grown_health", state.GrownHealth, state.Health, 30000f);
    state.Size = Num(p, "size", state.Size, 0.5f, 5f);
    state.Share = Num(p, "share", state.Share, 0f, 6f);
    state.Reach = Num(p, "reach", state.Reach, 1f, 12f);
    state.Wolf = LegendDefinitions.Str(p, "wolf", state.Wolf);
    state.Rise = LegendDefinitions.Str(p, "rise", state.Rise);
    state.Howl = LegendDefinitions.Str(p, "howl", state.Howl);
    state.Bind = LegendDefinitions.Str(p, "bind", state.Bind);
    state.Bound = LegendDefinitions.Str(p, "bound", state.Bound);
    return state;
  }


  internal override void Forget(Legend legend, object state) {
    (state as LooseTheWolf)?.Forget();
  }


  internal override string Forge(GameObject prefab, SharedData shared, Legend legend, object state) {
    return state is LooseTheWolf it ? it.Forge(legend) : "";
  }


  /// <summary>
  /// Also gives an empty string while the state's Made is still null.
  /// </summary>
  internal override string Describe(ItemData item, Legend legend, object state) {
    return state is LooseTheWolf it && it.Made != null ? it.Describe(item, legend) : "";
  }
}
