// The game's plain stand-in: Valheim.UI.RadialBase, the radial menu (its open state, current page and wedges) and its data.
using System.Collections.Generic;
using UnityEngine;

namespace Valheim.UI
{
    public class RadialBase : MonoBehaviour
    {
        public bool CanOpen = true;
        public bool IsOpen;
        public IRadialConfig CurrentConfig;
        public IRadialConfig BackConfig;
        public List<RadialMenuElement> Elements = new List<RadialMenuElement>();
        public IRadialConfig m_queuedConfig;
        public IRadialConfig m_queuedBackConfig;

        public void Open(IRadialConfig config, IRadialConfig backConfig)
        {
            if (!CanOpen || config == null)
            {
                return;
            }
            IsOpen = true;
            CurrentConfig = config;
            BackConfig = backConfig;
            config.InitRadialConfig(this);
        }

        public void QueuedOpen(IRadialConfig config, IRadialConfig backConfig)
        {
            m_queuedConfig = config;
            m_queuedBackConfig = backConfig;
        }

        public void Update()
        {
            if (m_queuedConfig != null)
            {
                IRadialConfig config = m_queuedConfig;
                m_queuedConfig = null;
                IsOpen = false;
                CanOpen = true;
                Open(config, m_queuedBackConfig);
            }
        }

        public void Close()
        {
            IsOpen = false;
            CurrentConfig = null;
            Elements.Clear();
        }

        public void ConstructRadial(List<RadialMenuElement> elements)
        {
            Elements = elements ?? new List<RadialMenuElement>();
        }
    }

    public class RadialData : ScriptableObject
    {
        public static RadialData SO;

        public GroupElement GroupElement;
    }

    // The game's own top-level page of the radial menu.
    public class ValheimRadialConfig : ScriptableObject, IRadialConfig
    {
        public string LocalizedName => Localization.instance.Localize("$radial_main");

        public Sprite Sprite => null;

        public void InitRadialConfig(RadialBase radial)
        {
            radial.ConstructRadial(new List<RadialMenuElement>());
        }
    }
}
