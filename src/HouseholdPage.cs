using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using Valheim.UI;

namespace CysaRa.Content
{
    // A page of the household wheel, handed to the game's own radial menu;
    // its wedges are built afresh by Make each time the page is set up.
    internal sealed class HouseholdPage : ScriptableObject, IRadialConfig
    {
        internal string Title = "";
        internal string IconName = "";

        /// <summary>
        /// Called each time the page is set up, so the wedges reflect the current state rather than
        /// a cached list.
        /// </summary>
        internal Func<List<RadialMenuElement>> Make;

        public string LocalizedName { get { return Title; } }
        public Sprite Sprite { get { return HouseholdControl.Icon(IconName); } }

        public void InitRadialConfig(RadialBase radial)
        {
            List<RadialMenuElement> wedges = null;
            try { wedges = Make != null ? Make() : null; }
            catch (Exception ex) { HouseholdControl.Warn("The companion and tame wheel could not be built", ex); }
            radial.ConstructRadial(wedges ?? new List<RadialMenuElement>());
        }
    }

}
