// The game's plain stand-in: EnvMan, the time of day (the net time over the day length, or the debug time) and the
// current weather (the forced one, the debug one, or the biome's first); day and night are arithmetic on the fraction.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan s_instance;
    public static float s_lastFrame;

    public Light m_dirLight;
    public bool m_debugTimeOfDay;
    [Range(0f, 1f)]
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";
    public bool m_debugWind;
    [Range(0f, 360f)]
    public float m_debugWindAngle;
    [Range(0f, 1f)]
    public float m_debugWindIntensity = 1f;
    public long m_dayLengthSec = 1200L;
    public long m_environmentDuration = 20L;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();

    [NonSerialized]
    public string m_forceEnv = "";
    [NonSerialized]
    public EnvSetup m_currentEnv;
    [NonSerialized]
    public BiomeSector m_currentBiome = new BiomeSector(Heightmap.Biome.Meadows);
    [NonSerialized]
    public Vector4 m_wind = new Vector4(0f, 0f, 1f, 0f);
    [NonSerialized]
    public float m_smoothDayFraction;
    [NonSerialized]
    public bool m_skipTime;
    [NonSerialized]
    public double m_skipToTime;
    [NonSerialized]
    public long m_environmentPeriod;
    [NonSerialized]
    public double m_timeSkipSpeed = 1.0;
    [NonSerialized]
    public EnvSetup m_periodEnv;
    [NonSerialized]
    public BiomeSector m_periodBiome;

    public static EnvMan instance => s_instance;

    public void Awake()
    {
        s_instance = this;
        if (m_environments.Count == 0)
        {
            AddDefaultEnvironments();
        }
        foreach (BiomeEnvSetup biome in m_biomes)
        {
            foreach (EnvEntry entry in biome.m_environments)
            {
                entry.m_env = GetEnv(entry.m_environment);
            }
        }
        m_currentEnv = GetDefaultEnv();
    }

    // The vanilla weathers by name, for a scene that brings none: what each one means for wet, cold and light.
    private void AddDefaultEnvironments()
    {
        m_environments.Add(new EnvSetup { m_name = "Clear", m_default = true });
        m_environments.Add(new EnvSetup { m_name = "Twilight_Clear" });
        m_environments.Add(new EnvSetup { m_name = "Misty" });
        m_environments.Add(new EnvSetup { m_name = "Rain", m_isWet = true });
        m_environments.Add(new EnvSetup { m_name = "LightRain", m_isWet = true });
        m_environments.Add(new EnvSetup { m_name = "ThunderStorm", m_isWet = true, m_alwaysDark = true });
        m_environments.Add(new EnvSetup { m_name = "SwampRain", m_isWet = true });
        m_environments.Add(new EnvSetup { m_name = "Snow", m_isFreezing = true });
        m_environments.Add(new EnvSetup { m_name = "SnowStorm", m_isFreezing = true, m_alwaysDark = true });
        m_environments.Add(new EnvSetup { m_name = "Twilight_Snow", m_isFreezing = true });
        m_environments.Add(new EnvSetup { m_name = "Crypt", m_alwaysDark = true });
        m_environments.Add(new EnvSetup { m_name = "SunkenCrypt", m_alwaysDark = true, m_isWet = true });
        m_environments.Add(new EnvSetup { m_name = "Ghosts", m_alwaysDark = true });
        m_environments.Add(new EnvSetup { m_name = "Eikthyr", m_alwaysDark = true });
        m_environments.Add(new EnvSetup { m_name = "GDKing", m_alwaysDark = true });
        m_environments.Add(new EnvSetup { m_name = "Bonemass", m_alwaysDark = true, m_isWet = true });
        m_environments.Add(new EnvSetup { m_name = "Moder", m_alwaysDark = true, m_isFreezing = true });
        m_environments.Add(new EnvSetup { m_name = "GoblinKing", m_alwaysDark = true });
        if (m_biomes.Count == 0)
        {
            BiomeEnvSetup meadows = new BiomeEnvSetup { m_name = "Meadows", m_biome = Heightmap.Biome.Meadows };
            meadows.m_environments.Add(new EnvEntry { m_environment = "Clear", m_weight = 1f });
            m_biomes.Add(meadows);
        }
    }

    public void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    public void Update()
    {
        s_lastFrame = Time.frameCount;
        if (m_skipTime && ZNet.instance != null && ZNet.instance.GetTimeSeconds() >= m_skipToTime)
        {
            m_skipTime = false;
        }
        m_smoothDayFraction = GetDayFraction();
        Player player = Player.m_localPlayer;
        if (player != null && Heightmap.FindHeightmap(player.transform.position) is Heightmap heightmap)
        {
            Heightmap.Biome biome = heightmap.GetBiome(player.transform.position);
            if (m_currentBiome == null || m_currentBiome.m_biome != biome)
            {
                m_currentBiome = new BiomeSector(biome);
            }
        }
        EnvSetup env = SelectEnvironment();
        if (env != null && env != m_currentEnv)
        {
            m_currentEnv = env;
        }
        SetEnv(m_currentEnv, 1f - GetNightIntensity(), GetNightIntensity(), 0f, 0f, Time.deltaTime);
    }

    private float GetNightIntensity()
    {
        return IsNight() ? 1f : 0f;
    }

    private EnvSetup SelectEnvironment()
    {
        if (!string.IsNullOrEmpty(m_debugEnv))
        {
            return GetEnv(m_debugEnv);
        }
        if (!string.IsNullOrEmpty(m_forceEnv))
        {
            return GetEnv(m_forceEnv);
        }
        string environmentOverride = GetEnvironmentOverride();
        if (!string.IsNullOrEmpty(environmentOverride))
        {
            return GetEnv(environmentOverride);
        }
        double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        long period = (long)(time / Math.Max(1L, m_environmentDuration));
        if (m_periodEnv == null || period != m_environmentPeriod || !Equals(m_periodBiome, m_currentBiome))
        {
            m_environmentPeriod = period;
            m_periodBiome = m_currentBiome;
            List<EnvEntry> available = GetAvailableEnvironments(m_currentBiome);
            UnityEngine.Random.State state = UnityEngine.Random.state;
            UnityEngine.Random.InitState((int)period);
            m_periodEnv = available != null && available.Count > 0 ? SelectWeightedEnvironment(available) : null;
            UnityEngine.Random.state = state;
        }
        return m_periodEnv ?? m_currentEnv ?? GetDefaultEnv();
    }

    /// <summary>
    /// Always null in this stub, so only the debug, forced or biome weather decides, while the game
    /// can name a weather for particular places the player is in.
    /// </summary>
    public string GetEnvironmentOverride()
    {
        return null;
    }

    /// <summary>
    /// Only sets the directional light from the day and night intensities, while the game's SetEnv
    /// also blends fog, sky, ambient colour and wind from the environment.
    /// </summary>
    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        if (m_dirLight != null && env != null)
        {
            m_dirLight.intensity = env.m_lightIntensityDay * dayInt + env.m_lightIntensityNight * nightInt;
        }
    }

    public List<EnvEntry> GetAvailableEnvironments(BiomeSector biome)
    {
        foreach (BiomeEnvSetup setup in m_biomes)
        {
            if (biome != null && setup.m_biome == biome.m_biome)
            {
                return setup.m_environments;
            }
        }
        return null;
    }

    public EnvSetup SelectWeightedEnvironment(List<EnvEntry> environments)
    {
        float total = 0f;
        foreach (EnvEntry entry in environments)
        {
            total += entry.m_weight;
        }
        float pick = UnityEngine.Random.Range(0f, total);
        float sum = 0f;
        foreach (EnvEntry entry in environments)
        {
            sum += entry.m_weight;
            if (sum >= pick)
            {
                return entry.m_env ?? GetEnv(entry.m_environment);
            }
        }
        return environments.Count > 0 ? environments[environments.Count - 1].m_env : null;
    }

    public EnvSetup GetDefaultEnv()
    {
        foreach (EnvSetup env in m_environments)
        {
            if (env.m_default)
            {
                return env;
            }
        }
        return m_environments.Count > 0 ? m_environments[0] : null;
    }

    public EnvSetup GetEnv(string name)
    {
        foreach (EnvSetup env in m_environments)
        {
            if (env.m_name == name)
            {
                return env;
            }
        }
        return null;
    }

    public EnvSetup GetCurrentEnvironment()
    {
        return m_currentEnv ?? SelectEnvironment();
    }

    public Heightmap.Biome GetCurrentBiome()
    {
        return m_currentBiome != null ? m_currentBiome.m_biome : Heightmap.Biome.None;
    }

    public void SetForceEnvironment(string env)
    {
        m_forceEnv = env ?? "";
        EnvSetup forced = GetEnv(m_forceEnv);
        if (forced != null)
        {
            m_currentEnv = forced;
        }
    }

    public bool IsEnvironment(string name)
    {
        return GetCurrentEnvironment() != null && GetCurrentEnvironment().m_name == name;
    }

    public bool IsEnvironment(List<string> names)
    {
        EnvSetup current = GetCurrentEnvironment();
        return current != null && names.Contains(current.m_name);
    }

    public double GetMorningStartSec(int day)
    {
        return day * m_dayLengthSec + m_dayLengthSec * 0.15f;
    }

    /// <summary>
    /// Returns the fraction unchanged, while the game's version remaps it. Here morning start at
    /// 0.15 of the day still counts as night in IsDay until 0.25.
    /// </summary>
    public float RescaleDayFraction(float fraction)
    {
        return fraction;
    }

    public float GetDayFraction()
    {
        if (m_debugTimeOfDay)
        {
            return m_debugTime;
        }
        double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
        return RescaleDayFraction((float)(time % m_dayLengthSec / m_dayLengthSec));
    }

    public int GetDay()
    {
        return GetDay(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time);
    }

    public int GetDay(double time)
    {
        return (int)(time / m_dayLengthSec);
    }

    public void SkipToMorning()
    {
        if (ZNet.instance == null)
        {
            return;
        }
        double now = ZNet.instance.GetTimeSeconds();
        double morning = GetMorningStartSec(GetDay(now - m_dayLengthSec * 0.15f) + 1);
        m_skipTime = true;
        m_skipToTime = morning;
        // Jumps the net time at once and never uses m_timeSkipSpeed, while the game advances the
        // clock over several frames. So IsTimeSkipping stays true only until the next Update sees
        // the time reached.
        ZNet.instance.SetNetTime(morning);
    }

    public bool IsTimeSkipping()
    {
        return m_skipTime;
    }

    public void SetDebugWind(float angle, float intensity)
    {
        m_debugWind = true;
        m_debugWindAngle = angle;
        m_debugWindIntensity = Mathf.Clamp01(intensity);
    }

    public void ResetDebugWind()
    {
        m_debugWind = false;
    }

    public Vector3 GetWindDir()
    {
        if (m_debugWind)
        {
            return Quaternion.Euler(0f, m_debugWindAngle, 0f) * Vector3.forward;
        }
        // Nothing here updates m_wind, so outside debug wind the direction stays forward at
        // intensity zero, while the game changes the wind over time.
        return new Vector3(m_wind.x, m_wind.y, m_wind.z);
    }

    public float GetWindIntensity()
    {
        return m_debugWind ? m_debugWindIntensity : m_wind.w;
    }

    public bool CalculateCold()
    {
        EnvSetup env = GetCurrentEnvironment();
        return env != null && (env.m_isCold || (env.m_isColdAtNight && IsNight()));
    }

    public bool CalculateFreezing()
    {
        EnvSetup env = GetCurrentEnvironment();
        return env != null && (env.m_isFreezing || (env.m_isFreezingAtNight && IsNight()));
    }

    public bool CalculateWet()
    {
        EnvSetup env = GetCurrentEnvironment();
        return env != null && env.m_isWet;
    }

    public static bool IsFreezing()
    {
        return s_instance != null && s_instance.CalculateFreezing();
    }

    public static bool IsCold()
    {
        return s_instance != null && !s_instance.CalculateFreezing() && s_instance.CalculateCold();
    }

    public static bool IsWet()
    {
        return s_instance != null && s_instance.CalculateWet();
    }

    public static bool IsDaylight()
    {
        EnvSetup env = s_instance != null ? s_instance.GetCurrentEnvironment() : null;
        return (env == null || !env.m_alwaysDark) && IsDay();
    }

    public static bool IsDay()
    {
        if (s_instance == null)
        {
            return true;
        }
        float fraction = s_instance.GetDayFraction();
        return fraction >= 0.25f && fraction <= 0.75f;
    }

    public static bool IsAfternoon()
    {
        if (s_instance == null)
        {
            return false;
        }
        float fraction = s_instance.GetDayFraction();
        return fraction >= 0.5f && fraction <= 0.75f;
    }

    public static bool IsNight()
    {
        return s_instance != null && !IsDay();
    }

    public static bool CanSleep()
    {
        return IsAfternoon() || IsNight();
    }
}
