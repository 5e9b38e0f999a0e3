/*
 * Drives whole levels through the example host to check what only the host start reaches. An
 * Arsenal sentry plays its cues and effects, while a look registered under another name fires
 * silently. Level end, checkpoint and host change each stop slows, damage ticks and the other
 * running parts. StrikesEnded is the shared check that no slow or tick outlasts the clear.
 */
using ForgeOrdnance;
using ForgeVisual;
using Xunit;

namespace ForgeOrdnanceArsenal.Tests;

/// <summary>What only the start reaches: sentry looks, and the clears at level end, checkpoint and host change.</summary>
public class StartTests
{
    [Fact]
    public void ArsenalSentrySoundsAndFlashesAndAnotherLookGetsNothing()
    {
        TestHost.Level("turret Arsenal:turret-burst 2 2", "wait 3", "fireturret", "expire");
        Assert.Equal(1, TestHost.Count("cue turret.deploy"));
        Assert.Equal(1, TestHost.Count("cue turret.idle sustained"));
        Assert.Equal(1, TestHost.Count("fx turret.rapid.muzzle"));
        Assert.Equal(1, TestHost.Count("cue turret.expire"));

        // Reuses the sentry model under a new name with a default look spec, so the turret still
        // fires but has no cues or effects of its own.
        OrdnanceTurrets.RegisterLook("Other:turret", Models.Get("Arsenal:turret-sniper")!, new TurretLookSpec());
        TestHost.Level("turret Other:turret 2 2", "wait 3", "fireturret", "expire");
        Assert.Equal(1, TestHost.Count("sentry 1 fired"));
        Assert.Equal(0, TestHost.Count("cue turret."));
        Assert.Equal(0, TestHost.Count("fx turret."));
    }

    [Fact]
    public void ALevelEndEndsEveryPartItClears()
    {
        TestHost.Level("enemy 2 18 1000", "throw stasis 2 18", "throw gas 2 18", "throw heavy-launcher 0 4", "throw heavy-mg 20 20",
            "throw floodlight -20 -20", "turret Arsenal:turret-burst 5 5", "wait 6", "use", "wait 1", "aim 0 1 -80", "fire 1");
        var e = StandIn.World.Enemies[0];
        // Before the clear, stasis has slowed the enemy to 0.35, gas has hurt it, and Racks lists
        // three lines.
        Assert.Equal((0.35f, true, 3), (e.Speed, e.Damage.Health < 1000f, ArsenalControl.Racks().Split('\n').Length));
        Host("levelend");
        Host("turret Arsenal:turret-burst 5 5"); // a second hum asks the first afresh
        StrikesEnded();
        Assert.Equal("no racks", ArsenalControl.Racks());
        Assert.Equal(1, TestHost.Count("special slot: own weapon returned"));
        Assert.Equal((1, 0), (TestHost.Count("model Arsenal:grenade spawned"), TestHost.Count("GrenadeBurst")));
        Assert.Equal(1, TestHost.Count("item 117 despawned")); // the floodlight's fog repeller
        Assert.Empty(Deployables.All);
        Assert.Equal(1, TestHost.Count("cue turret.idle stopped"));
    }

    [Theory]
    [InlineData("checkpoint")]
    [InlineData("hostchange")]
    public void ACheckpointOrHostChangeEndsStrikesZonesAndSlows(string clear)
    {
        TestHost.Level("enemy 2 18 1000", "throw stasis 2 18", "throw gas 2 18", "wait 5");
        Assert.True(StandIn.World.Enemies[0].Damage.Health < 1000f);
        Assert.Equal(0.35f, StandIn.World.Enemies[0].Speed, 2);
        StandIn.Trace.Clear();
        Host(clear);
        StrikesEnded();
    }

    /// <summary>
    /// Waits 3 s for the clear to settle, then expects full speed and no health change over 3 more
    /// seconds, so no zone is still ticking.
    /// </summary>
    static void StrikesEnded()
    {
        Example.Host.Wait(3);
        var e = StandIn.World.Enemies[0];
        Assert.Equal(1f, e.Speed);
        float health = e.Damage.Health;
        Example.Host.Wait(3);
        Assert.Equal(health, e.Damage.Health);
    }

    /// <summary>
    /// Runs one host line without TestHost.Level, so the current level and trace carry on.
    /// </summary>
    static void Host(string line) => Example.Host.Run(line);
}
