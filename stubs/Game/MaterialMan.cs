// The game's plain stand-in: MaterialMan.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;

    [NonSerialized]
    public Dictionary<int, Dictionary<int, object>> m_values = new Dictionary<int, Dictionary<int, object>>();
    [NonSerialized]
    public System.Collections.IDictionary m_blocks = new Dictionary<int, object>();
    [NonSerialized]
    public System.Collections.IList m_containersToUpdate = new List<object>();

    public void Awake()
    {
        instance = this;
    }

    public void SetValue<T>(GameObject go, int nameID, T value, bool allowRemove = true)
    {
        if (go == null)
        {
            return;
        }
        int key = go.GetInstanceID();
        if (!m_values.TryGetValue(key, out Dictionary<int, object> values))
        {
            values = new Dictionary<int, object>();
            m_values[key] = values;
        }
        values[nameID] = value;
    }

    public void ResetValue(GameObject go, int nameID)
    {
        if (go != null && m_values.TryGetValue(go.GetInstanceID(), out Dictionary<int, object> values))
        {
            values.Remove(nameID);
        }
    }

    public bool GetValue<T>(GameObject go, int nameID, out T value)
    {
        if (go != null && m_values.TryGetValue(go.GetInstanceID(), out Dictionary<int, object> values) && values.TryGetValue(nameID, out object stored) && stored is T typed)
        {
            value = typed;
            return true;
        }
        value = default;
        return false;
    }

    /// <summary>
    /// This stub has an empty body, so values set through SetValue only stay in m_values for
    /// GetValue. The game applies them to the object's renderers.
    /// </summary>
    public void Update()
    {
    }

}
