using Xunit;

namespace ForgeOrdnanceArsenal.Tests;

public class LoadTests
{
    [Fact]
    public void LoadRegistersThePayloadsArtAndEffectSlotsWithoutError()
    {
        TestHost.Level();
        Assert.Equal("", ArsenalArt.Failure);
        Assert.NotNull(ArsenalFxSlots.BigBlast);
        Assert.NotNull(ArsenalKeys.Drop);
        // The example's pack holds every payload type: each definition parsed, none refused (the framework logs refusals).
        Assert.Contains(ForgeOrdnance.OrdnanceApi.Definitions, d => d.Type == "arsenal.Strike");
        Assert.Contains(ForgeOrdnance.OrdnanceApi.Definitions, d => d.Type == "arsenal.HeavyWeapon");
        Assert.Contains(ForgeOrdnance.OrdnanceApi.Definitions, d => d.Type == "arsenal.Deployable");
        Assert.Empty(TestHost.LoadLog);
    }

    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 0)]
    public void ExtraLightsSettingGatesTheBlastFlash(bool on, int flashes)
    {
        TestHost.Level();
        Plugin.ExtraLights.Value = on;
        try { TestHost.Level("enemy 4 6 1000", "throw precision 4 6", "wait 3"); }
        finally { Plugin.ExtraLights.Value = true; }
        Assert.Equal(flashes, TestHost.Count("light flash"));
        Assert.Equal(1, TestHost.Count("cue strike.big_boom"));
    }
}
