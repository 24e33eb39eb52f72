// The game's plain stand-in: FejdStartup, the main menu: its object database, the character chosen, the world chosen and the move to the main scene.
using FileHelpers;
using TMPro;
using UnityEngine;

public partial class FejdStartup : MonoBehaviour
{
    public static FejdStartup m_instance;

    public GameObject m_mainMenu;
    public GameObject m_menuList;
    public GameObject m_loading;
    public GameObject m_characterSelectScreen;
    public TMP_Text m_versionLabel;
    public World m_world;
    public bool m_startingWorld;
    public string m_selectedCharacter = "";
    public FileSource m_selectedCharacterSource = FileSource.Local;
    public bool m_guiSetUp;
    internal GameObject m_objectDBPrefab;

    public static FejdStartup instance => m_instance;

    public void Awake()
    {
        m_instance = this;
        SetupObjectDB();
    }

    // The menu's object database, copied from the game's one.
    private void SetupObjectDB()
    {
        ObjectDB database = gameObject.AddComponent<ObjectDB>();
        if (m_objectDBPrefab != null)
        {
            database.CopyOtherDB(m_objectDBPrefab.GetComponent<ObjectDB>());
        }
    }

    public void Start()
    {
        SetupGui();
    }

    public void OnDestroy()
    {
        if (m_instance == this)
        {
            m_instance = null;
        }
    }

    public void SetupGui()
    {
        m_guiSetUp = true;
        if (m_versionLabel != null)
        {
            m_versionLabel.text = "Version " + Application.version;
        }
    }

    public void SelectCharacter(string name, FileSource fileSource)
    {
        m_selectedCharacter = name;
        m_selectedCharacterSource = fileSource;
    }

    // Leaves the menu for the main scene: the stand-in raises the world with the chosen character.
    public void TransitionToMainScene()
    {
        m_startingWorld = true;
        GameStandIn.StartWorld(string.IsNullOrEmpty(m_selectedCharacter) ? "Host" : m_selectedCharacter);
    }
}
