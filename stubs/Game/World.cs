// The game's plain stand-in: World, a saved world's name, seed and files (the .fwl file holds name, seed and uid); a new
// world makes its folder, where the files kept with it go.
using System;
using System.IO;
using FileHelpers;
using UnityEngine;

public partial class World
{
    public enum SaveDataError
    {
        None,
        BadVersion,
        LoadError,
        Corrupt,
        MissingMeta,
        MissingDB
    }

    public string m_fileName = "";
    public string m_name = "";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
    public int m_worldGenVersion = 2;
    public bool m_needsDB;
    public bool m_createBackupBeforeSaving;
    public SaveDataError m_dataError;
    public FileSource m_fileSource = FileSource.Local;

    public World()
    {
    }

    public World(string name, string seed)
    {
        m_name = name;
        m_fileName = name;
        m_seedName = seed;
        m_seed = string.IsNullOrEmpty(seed) ? 0 : seed.GetStableHashCode();
        m_uid = name.GetStableHashCode() + Utils.GenerateUID();
        Directory.CreateDirectory(GetWorldSavePath(m_fileSource));
    }

    public static string GetWorldSavePath(FileSource fileSource = FileSource.Local)
    {
        return Path.Combine(Application.persistentDataPath, fileSource == FileSource.Cloud ? "worlds" : "worlds_local");
    }

    public string GetSaveDirectory(FileSource fileSource)
    {
        return GetWorldSavePath(fileSource);
    }

    public string GetRootPath(FileSource fileSource)
    {
        return Path.Combine(GetWorldSavePath(fileSource), m_fileName);
    }

    public string GetDBPath()
    {
        return GetRootPath(m_fileSource) + ".db";
    }

    public string GetMetaPath()
    {
        return GetRootPath(m_fileSource) + ".fwl";
    }

    public static bool HaveWorld(string name)
    {
        return File.Exists(Path.Combine(GetWorldSavePath(FileSource.Local), name + ".fwl"))
            || File.Exists(Path.Combine(GetWorldSavePath(FileSource.Cloud), name + ".fwl"));
    }

    public static World LoadWorld(string name, FileSource fileSource)
    {
        World world = new World();
        world.m_fileName = name;
        world.m_name = name;
        world.m_fileSource = fileSource;
        string path = world.GetMetaPath();
        if (!File.Exists(path))
        {
            world.m_dataError = SaveDataError.MissingMeta;
            return world;
        }
        try
        {
            // This stub's .fwl reader expects no version number, so it never sets BadVersion; any
            // exception while reading gives Corrupt.
            ZPackage pkg = new ZPackage(File.ReadAllBytes(path));
            world.m_name = pkg.ReadString();
            world.m_seedName = pkg.ReadString();
            world.m_seed = pkg.ReadInt();
            world.m_uid = pkg.ReadLong();
            world.m_worldGenVersion = pkg.ReadInt();
            world.m_needsDB = File.Exists(world.GetDBPath());
        }
        catch (Exception)
        {
            world.m_dataError = SaveDataError.Corrupt;
        }
        return world;
    }

    public static World GetCreateWorld(string name, FileSource source)
    {
        if (File.Exists(Path.Combine(GetWorldSavePath(source), name + ".fwl")))
        {
            return LoadWorld(name, source);
        }
        if (HaveWorld(name))
        {
            return LoadWorld(name, source == FileSource.Cloud ? FileSource.Local : FileSource.Cloud);
        }
        World world = new World(name, Guid.NewGuid().ToString("N").Substring(0, 10));
        world.m_fileSource = source;
        world.SaveWorldFWLData(DateTime.Now);
        return world;
    }

    /// <summary>
    /// Unlike the game's .fwl, which starts with a world version number and holds more fields, this
    /// stub writes only these five values in this order.
    /// </summary>
    public bool SaveWorldFWLData(DateTime now)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(m_name);
        pkg.Write(m_seedName);
        pkg.Write(m_seed);
        pkg.Write(m_uid);
        pkg.Write(m_worldGenVersion);
        Directory.CreateDirectory(GetWorldSavePath(m_fileSource));
        File.WriteAllBytes(GetMetaPath(), pkg.GetArray());
        return true;
    }
}
