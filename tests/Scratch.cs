using Host;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
public class Scratch
{
    readonly ITestOutputHelper o;
    public Scratch(ITestOutputHelper o) { this.o = o; }
    [Fact]
    public void Look()
    {
        Game.Start(); Play.Run("frames 2"); Play.Click("Host"); Play.Run("frames 5");
        foreach (var e in Debug.Errors) o.WriteLine("ERR " + e);
    }
}
