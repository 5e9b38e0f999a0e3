using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Example;
using ForgeCore;
using ForgeOrdnance;
using StandIn;
using Xunit;

namespace ForgeOrdnanceArsenal.Tests;

public class StrikeTests
{
    // One definition of each kind, short enough for one test to see every zone and beam end.
    const string Pack = """
    { "definitions": [
      { "id": "test.precision", "type": "arsenal.Strike", "parameters": { "Kind": "Precision", "Damage": 600, "BlastRadius": 5 } },
      { "id": "test.area", "type": "arsenal.Strike", "parameters": { "Kind": "Area", "Shells": 4, "Spread": 5, "Duration": 1 } },
      { "id": "test.creeping", "type": "arsenal.Strike", "parameters": { "Kind": "Creeping", "Shells": 2, "Rows": 2 } },
      { "id": "test.cluster", "type": "arsenal.Strike", "parameters": { "Kind": "Cluster", "Shells": 3, "Duration": 1, "Length": 8 } },
      { "id": "test.incendiary", "type": "arsenal.Strike", "parameters": { "Kind": "Incendiary", "Damage": 80, "Duration": 3, "Tick": 0.5, "TickDamage": 3 } },
      { "id": "test.gas", "type": "arsenal.Strike", "parameters": { "Kind": "Gas", "Duration": 3, "Tick": 0.5, "TickDamage": 2.5 } },
      { "id": "test.stasis", "type": "arsenal.Strike", "parameters": { "Kind": "Stasis", "Duration": 3, "Slow": 0.35 } },
      { "id": "test.hunter", "type": "arsenal.Strike", "parameters": { "Kind": "Hunter", "Damage": 2000, "BlastRadius": 3, "Spread": 25, "TickDamage": 60 } },
      { "id": "test.beam", "type": "arsenal.Strike", "parameters": { "Kind": "Beam", "Duration": 3, "Tick": 0.2, "TickDamage": 6, "Speed": 4 } }
    ] }
    """;
    /// <summary>
    /// Set once the test pack is loaded; the plug-in stays loaded for the run, so its definitions
    /// outlast every later level.
    /// </summary>
    static bool _packed;

    static void Level(params string[] script)
    {
        if (!_packed)
        {
            // The pack command needs the plug-in, which TestHost.Level loads on its first call.
            TestHost.Level();
            var file = Path.Combine(Path.GetTempPath(), "strike-test-pack.json");
            File.WriteAllText(file, Pack);
            Host.Run("pack " + file);
            _packed = true;
        }
        TestHost.Level(script);
    }

    /// <summary>
    /// Ids follow script order from 1: Enemy(1) stands under test.precision and ends at 1000 - 600
    /// = 400.
    /// </summary>
    static Enemies.EnemyAgent Enemy(int id) => World.Enemies.Single(e => e.Id == id);

    [Fact]
    public void StrikesRunOnTheHostAndSendTheirRecords()
    {
        // Enemies 1 to 4 stand under the precision, incendiary, gas and stasis strikes, 5 and 6
        // stand 8 units either side of the hunter's aim, and 7 stands 5 from the beam; the three
        // barrages land away from all of them.
        Level("enemy 0 40 1000", "enemy 40 0 1000", "enemy 0 -40 1000", "enemy -40 0 1000",
              "enemy 80 8 3000", "enemy 80 -8 500", "enemy -80 5 1000",
              "throw test.precision 0 40", "throw test.incendiary 40 0", "throw test.gas 0 -40", "throw test.stasis -40 0",
              "throw test.hunter 80 0", "throw test.beam -80 0", "throw test.area 0 80", "throw test.creeping 80 80",
              "throw test.cluster -80 80", "wait 2.3");
        // The beam's beacon landed at 1 s; it cuts from 1.5 s after that.
        Assert.Equal(1000, Enemy(7).Damage.Health);
        Host.Wait(2.7f);
        Assert.Equal(0.35f, Enemy(4).Speed, 3);
        Host.Wait(6);
        Assert.Equal(400, Enemy(1).Damage.Health);
        // Impact Damage 80 comes off first, and the rest is fire ticks: Duration 3 over Tick 0.5
        // gives 6 ticks of 3, which is 18, with room for one more tick, which makes 21.
        float burnt = 1000 - 80 - Enemy(2).Damage.Health;
        Assert.InRange(burnt, 3 * 6, 3 * 7);
        Assert.InRange(1000 - Enemy(3).Damage.Health, 2.5f * 6, 2.5f * 7);
        Assert.Equal(1f, Enemy(4).Speed);
        // Hunter: the most health within Spread takes Damage and the splash; the other is out of the blast.
        Assert.Equal(3000 - 2000 - 60, Enemy(5).Damage.Health);
        // Enemy 6 is inside Spread 25 but 8 from the aim, past BlastRadius 3.
        Assert.Equal(500, Enemy(6).Damage.Health);
        // Beam ticks are 6 each, and Duration 3 over Tick 0.2 caps them at 15.
        Assert.InRange(1000 - Enemy(7).Damage.Health, 6 * 5, 6 * 15);
        // Two seconds after all zones have ended, enemy 2's health must not move, so the fire has
        // stopped ticking.
        float health = Enemy(2).Damage.Health;
        Host.Wait(2);
        Assert.Equal(health, Enemy(2).Damage.Health);

        // Every shell the pack gives was announced (test.area Shells 4, test.creeping Shells 2 x Rows 2, test.cluster
        // Shells 3, one each for precision, incendiary, gas, stasis and hunter, none for the beam), each zone ended
        // and the beam released.
        Assert.Equal(4 + 2 * 2 + 3 + 5, TestHost.Count("cue strike.incoming_shell"));
        foreach (var field in new[] { "strike.fire", "strike.gas.cloud", "strike.stasis.field" })
            Assert.Equal(1, TestHost.Count("fx field " + field + " ended"));
        Assert.Equal(1, TestHost.Count("cue strike.beam_end"));
        Assert.DoesNotContain(Trace.Lines, l => l.Contains("error") || l.Contains("failed"));
    }

    /// <summary>
    /// Hands StrikeVisuals one strike record as a peer receives it, under summoner 1 and the given
    /// throw id, with no host strike behind it.
    /// </summary>
    static void Send(DataTag tag, byte[] data, uint throwId, bool replayed = false) =>
        StrikeVisuals.Receive(new OrdnancePayloadData
        {
            Type = StrikeSpec.TypeName, SummonerLookup = 1, ThrowId = throwId, Tag = (byte)tag, Data = data, Replayed = replayed,
        });

    /// <summary>
    /// A zone at (5,0,5) with radius 7 lasting the given seconds; the trailing 0.5 is the speed a
    /// stasis zone sets, as the peer test reads back.
    /// </summary>
    static byte[] Zone(StrikeKind kind, float seconds) => Wire.Zone(new ZoneRecord(kind, 5, 0, 5, 7, seconds, 0.5f));
    static byte[] Beam(Guid generation, float x) => Wire.Beam(new BeamRecord(generation, x, 30, 0, x, 0, 0, true));

    [Fact]
    public void StrikeRecordsAreDrawnAndHeardOnEveryPeer()
    {
        Level("enemy 5 5 100");
        Send(DataTag.Shell, Wire.Shell(new ShellRecord(ShellLook.Canister, StrikeKind.Gas, 5, 0, 5, 30, 1f, 7)), 901);
        Send(DataTag.Shell, Wire.Shell(new ShellRecord(ShellLook.Shell, StrikeKind.Hunter, -5, 0, 5, 30, 1f, 3)), 902);
        Assert.Equal(1, TestHost.Count("model Arsenal:gas-canister spawned at (5,30,5)"));
        Assert.Equal(2, TestHost.Count("cue strike.incoming_shell"));
        Assert.Equal(1, TestHost.Count("cue strike.hunter_lock"));
        // Both shells were sent with a 1 s fall, so by 1.1 s the canister has burst and the hunter
        // shell has exploded and released its beam.
        Host.Wait(1.1f);
        foreach (var line in new[] { "trail ended", "fx strike.hunter held at (-5,", "destroyed gas-canister", "fx strike.gas.burst at (5,0,5)",
                     "cue strike.gas_release", "fx strike.big at (-5,0,5)", "cue strike.big_boom", "beam released at (-5,0,5)" })
            Assert.Contains(Trace.Lines, l => l.Contains(line));

        Send(DataTag.Zone, Zone(StrikeKind.Stasis, 2), 903);
        Host.Wait(0.1f);
        Assert.Equal(1, TestHost.Count("fx field strike.stasis.field at (5,0,5) r 7"));
        Assert.Equal(1, TestHost.Count("cue strike.stasis_loop sustained"));
        Assert.Equal(0.5f, Enemy(1).Speed);
        // The charge shows alone; the beam lights and cuts when it ends, where the newest record puts it.
        var generation = Guid.NewGuid();
        StrikeVisuals.AdmitBeam(new OrdnancePresentation { Definition = OrdnanceApi.Definitions.Single(d => d.Id == "test.beam"), SummonerLookup = 1, ThrowId = 904 });
        Send(DataTag.Beam, Beam(generation, 0), 904);
        // At 1.4 s the beam is still charging, so the x = 2 record arrives before it starts and
        // becomes its first burn point.
        Host.Wait(1.4f);
        Send(DataTag.Beam, Beam(generation, 2), 904);
        Assert.Equal(0, TestHost.Count("cue strike.beam_start"));
        Host.Wait(0.2f);
        int start = Trace.Lines.FindIndex(l => l.Contains("cue strike.beam_start"));
        Assert.InRange(Trace.Lines.FindIndex(l => l.Contains("fx strike.beam.charge held")), 0, start);
        Assert.EndsWith("fx strike.beam.burn at (2,0,0)", Trace.Lines.Find(l => l.Contains("strike.beam.burn")));
        // A further 1.5 s lets the beam ease from 2 to the newest x = 4, with one start cue and
        // one sustained cut.
        Send(DataTag.Beam, Beam(generation, 4), 904);
        Host.Wait(1.5f);
        Assert.Equal(1, TestHost.Count("cue strike.beam_start"));
        Assert.Equal(1, TestHost.Count("cue strike.beam_cutting sustained"));
        // The beam eases to the newest record, scorching as it goes.
        Assert.EndsWith("fx strike.beam.burn at (4,0,0)", Trace.Lines.Last(l => l.Contains("strike.beam.burn")));
        // ZoneEnd carries no data: the throw id alone ends zone 903, and the speed returns without
        // a wait.
        Send(DataTag.ZoneEnd, Array.Empty<byte>(), 903);
        Assert.Equal(1f, Enemy(1).Speed);
        Assert.Equal(1, TestHost.Count("fx field strike.stasis.field ended"));
        Send(DataTag.BeamEnd, generation.ToByteArray(), 904);
        Assert.Equal(1, TestHost.Count("cue strike.beam_end"));
        Assert.Equal(2, TestHost.Count("beam released"));
    }

    [Fact]
    public void VisualsCheckTheGenerationIgnoreMalformedRecordsAndCloseTheReplay()
    {
        Level();
        var first = Guid.NewGuid();
        // The generation guards each throw. An end with an unknown generation is ignored. A Beam
        // with a new generation releases the old beam, and an end for the replaced generation then
        // does nothing.
        Send(DataTag.Beam, Beam(first, 0), 910);
        Host.Wait(0.1f);
        Send(DataTag.BeamEnd, Guid.NewGuid().ToByteArray(), 910);
        Assert.Equal(0, TestHost.Count("beam released"));
        Send(DataTag.Beam, Beam(Guid.NewGuid(), 0), 910);
        Assert.Equal(1, TestHost.Count("beam released"));
        Send(DataTag.BeamEnd, first.ToByteArray(), 910);
        Assert.Equal(1, TestHost.Count("beam released"));

        Host.Wait(0.1f);
        Trace.Clear();
        // Each of the following records is malformed in one way: a changed first byte, a NaN
        // coordinate, a zone one byte short, a stasis zone whose last field is 0, a beam with
        // Guid.Empty and a three-byte BeamEnd. None of them may draw, sound or log.
        var badLook = Wire.Shell(new ShellRecord(ShellLook.Shell, StrikeKind.Area, 0, 0, 0, 30, 1, 4));
        badLook[0] = 9;
        Send(DataTag.Shell, badLook, 911);
        Send(DataTag.Shell, Wire.Shell(new ShellRecord(ShellLook.Shell, StrikeKind.Area, float.NaN, 0, 0, 30, 1, 4)), 911);
        Send(DataTag.Zone, Zone(StrikeKind.Gas, 2)[..^1], 911);
        Send(DataTag.Zone, Wire.Zone(new ZoneRecord(StrikeKind.Stasis, 0, 0, 0, 7, 2, 0)), 911);
        Send(DataTag.Beam, Beam(Guid.Empty, 0), 911);
        Send(DataTag.BeamEnd, new byte[3], 910);
        Assert.Empty(Trace.Lines);

        // CloseReplay ends only what arrived replayed: the gas zone goes and the live incendiary
        // zone stays.
        Send(DataTag.Zone, Zone(StrikeKind.Gas, 20), 912, replayed: true);
        Send(DataTag.Zone, Zone(StrikeKind.Incendiary, 20), 913);
        StrikeVisuals.CloseReplay();
        Assert.Equal(1, TestHost.Count("fx field strike.gas.cloud ended"));
        Assert.Equal(0, TestHost.Count("fx field strike.fire ended"));
        Send(DataTag.Zone, Zone(StrikeKind.Gas, 20), 914, replayed: true);
        Send(DataTag.Beam, Beam(Guid.NewGuid(), 0), 915, replayed: true);
        Host.Wait(0.1f);
        Assert.Equal(1, TestHost.Count("fx field strike.gas.cloud at"));
        Assert.Equal(0, TestHost.Count("beam created"));
    }

    static StrikeSpec Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        return StrikeSpec.Parse(doc.RootElement);
    }

    static string Refused(string json) => Assert.Throws<StrictJsonException>(() => Parse(json)).Field;

    [Fact]
    public void SpecReadsEachKindWithTheFieldsItsCodeReadsAndRefusesByName()
    {
        // Fields are checked per kind. Precision takes no Shells and refuses Damage 50000, which
        // Hunter accepts with a Type key present. Gas refuses Duration 0.5, Creeping refuses a
        // fractional Rows, and an unknown Kind is refused under Kind.
        Assert.Equal("Shells", Refused("""{ "Kind": "Precision", "Shells": 3 }"""));
        Assert.Equal("Damage", Refused("""{ "Kind": "Precision", "Damage": 50000 }"""));
        Assert.Equal(50000, Parse("""{ "Type": "arsenal.Strike", "Kind": "Hunter", "Damage": 50000 }""").Damage);
        Assert.Equal("Duration", Refused("""{ "Kind": "Gas", "Duration": 0.5 }"""));
        Assert.Equal("Rows", Refused("""{ "Kind": "Creeping", "Rows": 2.5 }"""));
        Assert.Equal("Kind", Refused("""{ "Kind": "Napalm" }"""));

        // From their fallbacks alone, each kind plans its shells.
        Assert.Equal(new[] { 1, 7, 15, 10, 1, 1, 1, 0, 0 },
            Enum.GetValues<StrikeKind>().Select(k => StrikePlan.Build(Parse($$"""{ "Kind": "{{k}}" }"""), 7).Length));
    }

    [Fact]
    public void PlanLaysEachBarrageOutFromItsSeed()
    {
        // The same seed gives the same layout and another seed changes it; the first shell fires
        // at 0, and all fire within Duration 4 and land within Spread 10 plus float slack.
        var area = Parse("""{ "Kind": "Area", "Shells": 6, "Spread": 10, "Duration": 4 }""");
        var shells = StrikePlan.Build(area, 42);
        Assert.Equal(shells, StrikePlan.Build(area, 42));
        Assert.NotEqual(shells, StrikePlan.Build(area, 43));
        Assert.Equal(0, shells[0].Time);
        Assert.All(shells, s => Assert.InRange(s.Time, 0, 4));
        Assert.All(shells, s => Assert.InRange(MathF.Sqrt(s.Right * s.Right + s.Forward * s.Forward), 0, 10.001f));

        var creeping = StrikePlan.Build(Parse("""{ "Kind": "Creeping", "Shells": 3, "Rows": 4, "Length": 6, "RowInterval": 2 }"""), 5);
        // Row r = i / 3 holds three shells at r × Length 6 forward (±0.5), firing at r ×
        // RowInterval 2 (+0.25); shell 4 is in row 1, at 5.5 to 6.5 forward and 2 to 2.25 s.
        for (int i = 0; i < creeping.Length; i++)
        {
            Assert.InRange(creeping[i].Forward, i / 3 * 6 - 0.5f, i / 3 * 6 + 0.5f);
            Assert.InRange(creeping[i].Time, i / 3 * 2, i / 3 * 2 + 0.25f);
        }
        var cluster = StrikePlan.Build(Parse("""{ "Kind": "Cluster", "Shells": 5, "Length": 20, "Duration": 2 }"""), 5);
        // Five shells spread evenly across Length 20 centred on the aim, 20 / 4 = 5 apart, fire
        // evenly from 0 to Duration 2.
        Assert.Equal(new[] { -10f, -5f, 0f, 5f, 10f }, cluster.Select(s => s.Right));
        Assert.Equal(new[] { 0f, 0.5f, 1f, 1.5f, 2f }, cluster.Select(s => s.Time));
    }

    struct WallAt2 : IBlocker
    {
        public bool Blocked(float ax, float ay, float az, float bx, float by, float bz) => Math.Max(ax, bx) > 2f;
    }

    struct Open : IBlocker
    {
        public bool Blocked(float ax, float ay, float az, float bx, float by, float bz) => false;
    }

    struct RefusesOneAndTwo : IReach
    {
        public int Tried;
        /// <summary>
        /// Counts each call, so the test sees how many candidates Targeting tried; indices 1 and 2
        /// are refused.
        /// </summary>
        public bool Reaches(int index) { Tried++; return index is not (1 or 2); }
    }

    [Fact]
    public void RouteWalksItsPointsAndStopsAtWallsAndTargetingKeepsItsEdges()
    {
        // The route runs from the origin to (4,0,0), then to (4,0,4). Step(2) moves 2 along the
        // first leg, and Step(4) finishes it and goes 2 up the second. Step(10) has only 2 left,
        // so it reports Done with Moved 2.
        var route = new BeamRoute(0, 0, 0);
        route.Add(4, 0, 0);
        route.Add(4, 0, 4);
        var open = new Open();
        Assert.Equal(RouteStep.Moving, route.Step(2, ref open));
        Assert.Equal((2f, 0f, 2f), (route.X, route.Z, route.Moved));
        Assert.Equal(RouteStep.Moving, route.Step(4, ref open));
        Assert.Equal((4f, 2f, 4f), (route.X, route.Z, route.Moved));
        Assert.Equal(RouteStep.Done, route.Step(10, ref open));
        Assert.Equal((4f, 4f, 2f), (route.X, route.Z, route.Moved));

        var walled = new BeamRoute(0, 0, 0);
        walled.Add(5, 0, 0);
        var wall = new WallAt2();
        // After the first 1.5 the route is at x = 1.5; the next step would end at 3, past the
        // wall, so it reports Blocked and stays with Moved 0.
        Assert.Equal(RouteStep.Moving, walled.Step(1.5f, ref wall));
        Assert.Equal(RouteStep.Blocked, walled.Step(1.5f, ref wall));
        Assert.Equal((1.5f, 0f), (walled.X, walled.Moved));
        walled.Begin();
        for (int i = 0; i < BeamRoute.Capacity; i++) Assert.True(walled.Add(i, 0, 0));
        Assert.False(walled.Add(0, 0, 0));
        Assert.Equal(0, walled.Count);

        // Indices 1 and 2 tie at 9, and the lower second value, 2, picks index 2; Nearest takes
        // the first of the tied lowest values.
        Assert.Equal(2, Targeting.Largest([5, 9, 9], [1, 3, 2]));
        Assert.Equal(-1, Targeting.Largest([], []));
        Assert.Equal(1, Targeting.Nearest([3, 1, 1]));
        float[] distance = [4, 1, 2, 3], scratch = new float[8];
        var probe = new RefusesOneAndTwo();
        // Allowed two tries, the probe is offered indices 1 and 2, refuses both and gets -1.
        // Allowed 6, it returns index 3. Distance stays unchanged while scratch holds the refused
        // indices as infinite.
        Assert.Equal(-1, Targeting.NearestReachable(distance, scratch, 2, ref probe));
        Assert.Equal(2, probe.Tried);
        Assert.Equal(3, Targeting.NearestReachable(distance, scratch, 6, ref probe));
        Assert.Equal(new float[] { 4, 1, 2, 3 }, distance);
        Assert.True(float.IsPositiveInfinity(scratch[1]) && float.IsPositiveInfinity(scratch[2]));
        var fresh = new RefusesOneAndTwo();
        // An infinite distance is never offered to the probe.
        Assert.Equal(-1, Targeting.NearestReachable([float.PositiveInfinity], scratch, 6, ref fresh));
        Assert.Equal(0, fresh.Tried);
    }
}
