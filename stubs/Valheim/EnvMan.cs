// Stand-in for the game's EnvMan and EnvSetup (day cycle from the network clock, weather flags, time skipping for sleep).
using UnityEngine;

public partial class EnvSetup
{
    public string m_name = "Clear";
    public bool m_isWet;
    public bool m_isCold;
    public bool m_isFreezing;
}

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    /// <summary>Weather flags of the current environment; plain statics the player's update reads.</summary>
    private static bool s_isCold;
    private static bool s_isFreezing;
    private static bool s_isWet;

    public long m_dayLengthSec = 1200L;
    public float m_sleepCooldownSeconds = 30f;
    /// <summary>The current weather; set a new one to change it.</summary>
    public EnvSetup m_currentEnv = new EnvSetup();
    private bool m_skipTime;
    private double m_skipToTime;
    private double m_timeSkipSpeed = 1.0;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (m_skipTime) UpdateTimeSkip(Time.deltaTime);
        s_isCold = m_currentEnv.m_isCold;
        s_isFreezing = m_currentEnv.m_isFreezing;
        s_isWet = m_currentEnv.m_isWet;
    }

    /// <summary>While skipping, the network clock runs at m_timeSkipSpeed until m_skipToTime.</summary>
    private void UpdateTimeSkip(float dt)
    {
        if (ZNet.instance == null) return;
        double time = ZNet.instance.GetTimeSeconds() + m_timeSkipSpeed * dt;
        if (time >= m_skipToTime)
        {
            time = m_skipToTime;
            m_skipTime = false;
        }
        ZNet.instance.SetNetTime(time);
    }

    public bool IsTimeSkipping() => m_skipTime;

    /// <summary>0 at midnight, 0.5 at noon.</summary>
    public float GetDayFraction()
    {
        if (ZNet.instance == null) return 0.5f;
        return (float)(ZNet.instance.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec);
    }


    /// <summary>Skips the night to the next morning (fraction 0.25) in 12 seconds.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SkipToMorning()
    {
        double time = ZNet.instance.GetTimeSeconds();
        double morning = (System.Math.Floor(time / m_dayLengthSec) + 1.25) * m_dayLengthSec;
        if (morning - time > m_dayLengthSec) morning -= m_dayLengthSec;
        m_skipToTime = morning;
        m_timeSkipSpeed = (morning - time) / 12.0;
        m_skipTime = true;
    }

    /// <summary>Sleeping is allowed at night, away from the start of the day, once the local
    /// player's last wake is m_sleepCooldownSeconds past.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool CalculateCanSleep()
    {
        float fraction = GetDayFraction();
        Player player = Player.m_localPlayer;
        if (player != null && ZNet.instance != null && ZNet.instance.GetTimeSeconds() <= player.m_wakeupTime + m_sleepCooldownSeconds) return false;
        return fraction > 0.75f || fraction < 0.25f;
    }

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    public static bool IsDay()
    {
        if (instance == null) return true;
        float fraction = instance.GetDayFraction();
        return fraction >= 0.25f && fraction <= 0.75f;
    }

    public static bool IsNight() => !IsDay();
    public static bool IsCold() => s_isCold;
    public static bool IsFreezing() => s_isFreezing;
    public static bool IsWet() => s_isWet;
}
