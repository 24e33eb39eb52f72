// The game's plain stand-in: Utils, the game's small helpers (prefab names, flat distances, child search, compression).
using System.IO;
using System.IO.Compression;
using UnityEngine;

public static partial class Utils
{
    public enum IterativeSearchType
    {
        DepthFirst,
        BreadthFirst
    }

    private static long s_lastUID;

    public static string GetPrefabName(this GameObject gameObject)
    {
        return gameObject == null ? "" : GetPrefabName(gameObject.name);
    }

    public static string GetPrefabName(string name)
    {
        if (name == null)
        {
            return "";
        }
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        if (clone >= 0)
        {
            name = name.Substring(0, clone);
        }
        int space = name.IndexOf(" (", System.StringComparison.Ordinal);
        if (space > 0 && name.EndsWith(")"))
        {
            name = name.Substring(0, space);
        }
        return name.Trim();
    }

    public static long GenerateUID()
    {
        long uid = System.DateTime.UtcNow.Ticks;
        if (uid <= s_lastUID)
        {
            uid = s_lastUID + 1;
        }
        s_lastUID = uid;
        return uid;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x;
        float z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    public static float LengthXZ(Vector3 v)
    {
        return Mathf.Sqrt(v.x * v.x + v.z * v.z);
    }

    public static float LerpStep(float l, float h, float v)
    {
        return Mathf.Clamp01((v - l) / (h - l));
    }

    public static float SmoothStep(float p_Min, float p_Max, float p_X)
    {
        float t = LerpStep(p_Min, p_Max, p_X);
        return t * t * (3f - 2f * t);
    }

    public static Camera GetMainCamera()
    {
        return Camera.main;
    }

    public static Vector3 WorldToScreenPointScaled(Camera camera, Vector3 position)
    {
        return camera != null ? camera.WorldToScreenPoint(position) : Vector3.zero;
    }

    /// <summary>
    /// Does nothing in this stub; the game's version moves the RectTransform so it stays inside the
    /// screen.
    /// </summary>
    public static void ClampUIToScreen(RectTransform transform)
    {
    }

    public static bool IsAncestor(Transform ancestor, Transform child)
    {
        for (Transform current = child; current != null; current = current.parent)
        {
            if (current == ancestor)
            {
                return true;
            }
        }
        return false;
    }

    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        if (aParent == null)
        {
            return null;
        }
        if (searchType == IterativeSearchType.BreadthFirst)
        {
            System.Collections.Generic.Queue<Transform> queue = new System.Collections.Generic.Queue<Transform>();
            queue.Enqueue(aParent);
            while (queue.Count > 0)
            {
                Transform current = queue.Dequeue();
                for (int i = 0; i < current.childCount; i++)
                {
                    Transform child = current.GetChild(i);
                    if (child.name == aName)
                    {
                        return child;
                    }
                    queue.Enqueue(child);
                }
            }
            return null;
        }
        for (int i = 0; i < aParent.childCount; i++)
        {
            Transform child = aParent.GetChild(i);
            if (child.name == aName)
            {
                return child;
            }
            Transform found = FindChild(child, aName, searchType);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    public static Transform GetBoneTransform(Animator animator, HumanBodyBones humanBoneId)
    {
        return animator != null ? animator.GetBoneTransform(humanBoneId) : null;
    }

    /// <summary>
    /// Empty in this stub, so the rigidbody gets no force or velocity; the game's version pulls the
    /// body toward target.
    /// </summary>
    public static void Pull(Rigidbody body, Vector3 target, float targetDistance, float speed, float force, float smoothDistance, bool noUpForce = false, bool useForce = false, float power = 1f)
    {
    }

    /// <summary>
    /// The path is ignored here; the game's version stores it as the place save data goes.
    /// </summary>
    public static void SetSaveDataPath(string path)
    {
    }

    public static byte[] Compress(byte[] inputArray)
    {
        using (MemoryStream output = new MemoryStream())
        {
            using (GZipStream zip = new GZipStream(output, System.IO.Compression.CompressionLevel.Fastest, true))
            {
                zip.Write(inputArray, 0, inputArray.Length);
            }
            return output.ToArray();
        }
    }

    public static byte[] Decompress(byte[] inputArray)
    {
        using (MemoryStream input = new MemoryStream(inputArray))
        using (GZipStream zip = new GZipStream(input, CompressionMode.Decompress))
        using (MemoryStream output = new MemoryStream())
        {
            zip.CopyTo(output);
            return output.ToArray();
        }
    }
}
