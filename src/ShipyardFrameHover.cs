/*
 * The hover and Use target for a frame drawn by ShipyardPiece.Redraw, which sets Yard.
 * GetHoverText rebuilds its text from the yard's stored plan on every call. Interact sends a press
 * to LayNext, a held Use to HoldLay, and Alt + Use to the Shipyard window.
 */
using UnityEngine;

namespace CysaRa.Content;

/// <summary>
/// The hover box over a frame in the yard. It shows the hull's progress, weight and next
/// part; Use lays that part, a held Use keeps laying, and Alt + Use opens the Shipyard window.
/// </summary>
internal sealed class ShipyardFrameHover : MonoBehaviour, Hoverable, Interactable
{
    internal ShipyardPiece Yard;

    public string GetHoverText()
    {
        Player player = Player.m_localPlayer;
        Shipyard.Plan plan = Yard != null ? Yard.Plan() : null;
        if (plan == null || player == null || !Shipyard.On) return "";

        Shipyard.Stats weight = Shipyard.Measure(plan.Hull, plan.Choice);
        // Progress is a fraction, so 0.456 shows as 46%.
        string text = Loc.T("shipyard_hull_" + plan.Hull.Key) + "  " + Mathf.RoundToInt(Shipyard.Progress(plan) * 100f) + "%";
        text += "\n" + Loc.T("shipyard_hover_weight", Mathf.RoundToInt(weight.Weight), Mathf.RoundToInt(weight.Limit), ShipyardPanel.Times(weight.Speed), ShipyardPanel.Times(weight.Turn));

        int slot = Shipyard.NextSlot(plan);
        if (slot >= 0)
        {
            Shipyard.Part part = Shipyard.PartOf(plan.Hull, slot, plan.Choice[slot]);
            // Done[slot] + 1 is the unit about to be laid, so with 2 units done the line shows 3
            // beside the slot's Units total.
            text += "\n" + Loc.T("shipyard_hover_next", Loc.T("shipyard_part_" + part.Key), plan.Done[slot] + 1, Shipyard.Units(plan.Hull, slot, plan.Choice[slot]));
            string blocked = Shipyard.Locked(player, part);
            // A lock reason takes the place of the cost line, and the cost shown is for one unit.
            text += "\n" + (blocked ?? Shipyard.CostLine(player, plan.Hull, part, 1));
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] " + Loc.T("shipyard_hover_lay");
        }
        else if (Shipyard.Complete(plan))
        {
            text += "\n" + Loc.T("shipyard_ready");
        }
        text += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + Loc.T("shipyard_open");
        return Shipyard.Localize(text);
    }

    public float GetHoverOffset() => 0f;

    public string GetHoverName() => Loc.T("shipyard_title");

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player player = user as Player;
        if (player == null || player != Player.m_localPlayer || Yard == null || !Shipyard.On) return false;

        // Passing !hold gives the no-access feedback only on a fresh press, not on every repeat of
        // a held Use.
        if (!PrivateArea.CheckAccess(Yard.transform.position, 0f, !hold)) return false;

        // The window opens only on a press, and a held Alt + Use returns false and lays nothing.
        if (alt) { if (!hold) ShipyardPanel.Open(Yard); return !hold; }

        // HoldLay lays quietly, at most once every LayEffectGap seconds, while a press reports why
        // nothing was laid.
        if (hold) return Yard.HoldLay(player);
        return Yard.LayNext(player, false);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
