// The game's plain stand-in: SyncedList, a list of ids (admins, banned, permitted) kept in a text file.
using System.Collections.Generic;
using System.IO;

public partial class SyncedList
{
    public string m_fileName;
    public List<string> m_list = new List<string>();

    /// <summary>
    /// The defaultFileComment argument is ignored in this stub, while the game writes that comment
    /// at the head of a list file it creates.
    /// </summary>
    public SyncedList(string fileName, string defaultFileComment)
    {
        m_fileName = fileName;
        Load();
    }

    public List<string> GetList()
    {
        return new List<string>(m_list);
    }

    public int Count()
    {
        return m_list.Count;
    }

    public bool Contains(string s)
    {
        return m_list.Contains(s);
    }

    public void Add(string s)
    {
        if (!m_list.Contains(s))
        {
            m_list.Add(s);
            Save();
        }
    }

    public void Remove(string s)
    {
        if (m_list.Remove(s))
        {
            Save();
        }
    }

    public void Load()
    {
        m_list.Clear();
        if (string.IsNullOrEmpty(m_fileName) || !File.Exists(m_fileName))
        {
            return;
        }
        foreach (string line in File.ReadAllLines(m_fileName))
        {
            string trimmed = line.Trim();
            if (trimmed.Length > 0 && !trimmed.StartsWith("//"))
            {
                m_list.Add(trimmed);
            }
        }
    }

    public void Save()
    {
        if (string.IsNullOrEmpty(m_fileName))
        {
            return;
        }
        string folder = Path.GetDirectoryName(m_fileName);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }
        File.WriteAllLines(m_fileName, m_list);
    }
}
