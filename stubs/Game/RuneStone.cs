// The game's plain stand-in: RuneStone.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class RuneStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_label = "";
    public string m_locationName = "";
    public string m_name = "";
    public string m_pinName = "";
    public Minimap.PinType m_pinType;
    public List<RandomRuneText> m_randomTexts = new List<RandomRuneText>();
    public bool m_showMap;
    public string m_text = "";
    public string m_topic = "";

    public string GetHoverText()
    {
        return Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_rune_read");
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        if (!string.IsNullOrEmpty(m_locationName) && Game.instance != null)
        {
            Game.instance.DiscoverClosestLocation(m_locationName, transform.position, m_pinName, (int)m_pinType, m_showMap);
        }
        RandomRuneText text = GetRandomText();
        string shown = text != null ? text.m_text : m_text;
        if (character is Player player)
        {
            player.AddKnownText(text != null ? text.m_label : m_label, shown);
        }
        // The text is shown as a center message here, unlike the game, which opens the rune text
        // in its own text window.
        character.Message(MessageHud.MessageType.Center, Localization.instance.Localize(shown));
        return true;
    }

    public RandomRuneText GetRandomText()
    {
        if (m_randomTexts == null || m_randomTexts.Count == 0)
        {
            return null;
        }
        return m_randomTexts[UnityEngine.Random.Range(0, m_randomTexts.Count)];
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        return false;
    }

    [Serializable]
    public partial class RandomRuneText
    {
        public string m_topic = "";
        public string m_label = "";
        public string m_text = "";
    }

    public string GetHoverName()
    {
        return name;
    }
}
