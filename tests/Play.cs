using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Drives the start's device as a player would and reads the screen.</summary>
static class Play
{
    public static void Run(params string[] commands)
    {
        foreach (var c in commands) Device.Execute(c);
    }

    /// <summary>The centre of the visible text's rectangle, as `screen` prints it; null when it is not shown.</summary>
    public static Vector2? Find(string text)
    {
        var m = Regex.Match(Device.ScreenText(), $"text \"{Regex.Escape(text)}\" at \\((-?\\d+), (-?\\d+)\\) size \\((\\d+), (\\d+)\\)");
        if (!m.Success) return null;
        float F(int i) => float.Parse(m.Groups[i].Value);
        return new Vector2(F(1) + F(3) / 2, F(2) + F(4) / 2);
    }

    public static void Click(string text)
    {
        var p = Find(text) ?? throw new Xunit.Sdk.XunitException($"\"{text}\" is not on the screen");
        Run($"mouse {p.x} {p.y}", "frames 2", "click", "frames 2");
    }

    /// <summary>Turns the player's body and head with the Look action until the view's centre is on target.</summary>
    public static void Face(Vector3 target)
    {
        var me = PControllerManager.me;
        var d = target - me.headTransform.position;
        float s = EscapeMenuSettingsPage.sense, dx = Mathf.DeltaAngle(me.transform.eulerAngles.y, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg) / s;
        float dy = -Mathf.DeltaAngle(me.headTransform.localEulerAngles.x, -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg) / s;
        Run(System.FormattableString.Invariant($"action Look {dx} {dy}"), "frames 1", "release Look", "frames 2");
    }

    /// <summary>Puts the player's body at p and lets it land.</summary>
    public static void Teleport(Vector3 p)
    {
        var me = PControllerManager.me;
        me.transform.position = me.physicsProxy.transform.position = p;
        me.GetComponent<PController_PosSync>().OnTeleport();
        Run("frames 30");
    }

    /// <summary>Walks the player's body to the point (x, z) of its sub's frame, turning towards it as it goes.</summary>
    public static void Walk(float x, float z)
    {
        var me = PControllerManager.me;
        var to = new Vector3(x, 0, z);
        float Left() => Vector3.Distance(me.sub.transform.InverseTransformPoint(me.transform.position).WithY(0), to);
        for (int i = 0; i < 60 && Left() > 0.15f; i++)
        {
            Face(me.sub.transform.TransformPoint(to).WithY(me.headTransform.position.y));
            Run("action Move 0 1", "frames 5", "release Move", "frames 1");
        }
        Assert.True(Left() <= 0.15f, $"stuck at {me.sub.transform.InverseTransformPoint(me.transform.position)}");
    }
}

/// <summary>Each test starts the game afresh in this one process: when the engine resets, the game's flags that a new
/// process would start with are put back (a test that ends seated leaves anyActiveSeats set; a body's statics
/// outlive it), and the settings are kept in a new empty data folder, so no test or try reads another's.</summary>
static class FreshStatics
{
    // The settings folder of the running test, beside the tests' build output; each start clears the last one.
    static readonly string dataRoot = Path.Combine(System.AppContext.BaseDirectory, "data");

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init() => Engine.OnReset += () =>
    {
        Seat.anyActiveSeats = DebugMenu.ShowDebugMenu = false;
        (PController_Alt.me, PController_Interactor.me, PController_Sprayers.me, PController_PneumaticDrill.me) = (null, null, null, null);
        if (Directory.Exists(dataRoot)) Directory.Delete(dataRoot, true);
        Application.persistentDataPath = Directory.CreateDirectory(Path.Combine(dataRoot, System.Guid.NewGuid().ToString("N"))).FullName;
    };
}
