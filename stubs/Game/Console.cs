// The game's plain stand-in: Console, the developer console (a Terminal) whose lines are printed.
using UnityEngine;

public partial class Console : Terminal
{
    public static Console m_instance;
    /// <summary>
    /// True by default here; the game keeps the console off unless a launch option turns it on.
    /// </summary>
    public static bool m_consoleEnabled = true;

    public static Console instance => m_instance;

    public override void Awake()
    {
        m_instance = this;
        base.Awake();
    }

    public void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    public static bool IsVisible()
    {
        return m_instance != null && m_instance.m_focused;
    }

    public override void Update()
    {
        if (ZInput.GetButtonDown("Console") && m_consoleEnabled)
        {
            m_focused = !m_focused;
            m_lastInput = "";
            return;
        }
        base.Update();
    }

    public void Print(string text)
    {
        AddString(text);
    }
}
