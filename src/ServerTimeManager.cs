/// <summary>
/// Converts between the server's clock (its Time.time, which the server writes into "...Server" sync vars) and
/// this machine's Time.time. The offset is 0 on the server and on the host, whose client shares the server's
/// clock; in this one process the only client is the host's own, so both conversions are the identity and exact
/// inverses of each other. Sentinels such as -1 pass through unchanged.
/// </summary>
public static class ServerTimeManager
{
    public static float ToLocalTime(float serverTime) => serverTime;

    public static float ToServerTime(float localTime) => localTime;
}
