using FishNet;

/// <summary>
/// Converts between the server's clock (its Time.time, which the server writes into "...Server" sync vars) and
/// this machine's Time.time. The offset is 0 on the server and on the host, whose client shares the server's
/// clock (and while offline); on a client it is how far the server's tick, as the client knows it, runs ahead of
/// the client's own.
/// </summary>
public static class ServerTimeManager
{
    static float Offset
    {
        get
        {
            if (!InstanceFinder.IsClientOnlyStarted) return 0f;
            var time = InstanceFinder.NetworkManager.TimeManager;
            return (float)(time.TicksToTime(time.Tick) - time.TicksToTime(time.LocalTick));
        }
    }

    public static float ToLocalTime(float serverTime) => serverTime - Offset;

    public static float ToServerTime(float localTime) => localTime + Offset;
}
