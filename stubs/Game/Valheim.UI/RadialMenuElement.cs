// The game's plain stand-in: Valheim.UI.RadialMenuElement and GroupElement, the wedges of the radial menu.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.UI
{
    public class RadialMenuElement : MonoBehaviour
    {
        public Image Icon;
        public float Activated;
        public Func<bool> Interact;
        public Func<bool> CloseOnInteract;

        public string Name { get; protected set; } = "";

        public string SubTitle { get; protected set; } = "";
    }

    public class GroupElement : RadialMenuElement
    {
        public IRadialConfig Config;
        public IRadialConfig BackConfig;

        public void Init(IRadialConfig config, IRadialConfig backConfig, RadialBase radial)
        {
            Config = config;
            BackConfig = backConfig;
            Name = config != null ? config.LocalizedName : "";
            if (Icon != null && config != null)
            {
                Icon.sprite = config.Sprite;
            }
            Interact = () =>
            {
                radial.QueuedOpen(Config, BackConfig);
                return true;
            };
            CloseOnInteract = () => false;
        }
    }
}
