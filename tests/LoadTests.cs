/*
 * Checks that loading the plug-in with the example's data, bundle and pack registers its art,
 * effect slots, keys and all three arsenal payload types with nothing logged. It also checks that
 * the ExtraLights setting decides whether a hunter strike adds its flash and light, while the
 * big-boom cue plays either way.
 */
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
        // LoadLog keeps only the framework lines written during the first load, so any logged
        // refusal fails here.
        Assert.Empty(TestHost.LoadLog);
    }

    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 0)]
    public void ExtraLightsSettingGatesTheBlastFlashAndTheHuntersLight(bool on, int lights)
    {
        TestHost.Level();
        Plugin.ExtraLights.Value = on;
        try { TestHost.Level("enemy 4 6 1000", "throw hunter 4 6", "wait 3"); }
        finally { Plugin.ExtraLights.Value = true; }
        Assert.Equal(lights, TestHost.Count("light flash"));
        Assert.Equal(lights, TestHost.Count(" on at "));
        Assert.Equal(1, TestHost.Count("cue strike.big_boom"));
    }
}
