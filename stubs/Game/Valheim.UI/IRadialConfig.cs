// The game's plain stand-in: Valheim.UI.IRadialConfig, a page of the radial menu that fills the wheel it is given.
using UnityEngine;

namespace Valheim.UI
{
    public interface IRadialConfig
    {
        string LocalizedName { get; }

        Sprite Sprite { get; }

        void InitRadialConfig(RadialBase radial);
    }
}
