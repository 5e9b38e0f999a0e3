using Xunit;

namespace ForgeOrdnanceArsenal.Tests;

public class LoadTests
{
    [Fact]
    public void Load_registers_the_art_and_effect_slots_without_error()
    {
        TestHost.Level();
        Assert.Equal("", ArsenalArt.Failure);
        Assert.NotNull(ArsenalFxSlots.BigBlast);
        Assert.NotNull(ArsenalKeys.Drop);
        Assert.DoesNotContain(StandIn.Trace.Lines, l => l.Contains("error"));
    }
}
