using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Example;
using ForgeCore;
using ForgeOrdnance;
using ForgeVisual;
using StandIn;
using UnityEngine;
using Xunit;

namespace ForgeOrdnanceArsenal.Tests;

/// <summary>The standing devices, thrown and run through the plug-in as the program loads it.</summary>
public sealed class DeployableTests
{
    /// <summary>
    /// Each entry lists the nodes of one model. The crate has only a lid, and the refusal theory
    /// below expects a Dispenser head built on it to be refused by Head, just as an unregistered
    /// model name is.
    /// </summary>
    const string BundleJson = """
        { "models": {
            "floodlight": ["mast", "mast/lamp@0,0.75,0", "fan@0,0.4,-0.2"],
            "scanner": ["petal1", "petal2", "petal3", "yaw@0,0.6,0", "yaw/dish"],
            "dispenser": ["column", "column/mount1@0.3,0.8,0", "column/mount2@-0.15,0.8,0.26",
                          "column/mount3@-0.15,0.8,-0.26", "plate1", "plate2", "plate3"],
            "crate": ["lid"],
            "mine": ["body"] } }
        """;

    /// <summary>
    /// dep.glue matches dep.mines except for Count 2, Damage 0 and Spray 6, which its test counts
    /// as six glue shots. The constructor expects LoadPack to accept all four definitions.
    /// </summary>
    const string PackJson = """
        { "definitions": [
          { "id": "dep.flood", "type": "arsenal.Deployable", "parameters":
            { "Kind": "Floodlight", "Head": "Dep:floodlight", "WorkSeconds": 10, "FogRadius": 12 } },
          { "id": "dep.scan", "type": "arsenal.Deployable", "parameters":
            { "Kind": "Scanner", "Head": "Dep:scanner", "WorkSeconds": 20, "Scan": 2, "Range": 15, "WorkDelay": 0 } },
          { "id": "dep.mines", "type": "arsenal.Deployable", "parameters":
            { "Kind": "Dispenser", "Head": "Dep:dispenser", "Munition": "Dep:mine", "Count": 3, "Rounds": 1,
              "WorkSeconds": 6, "FieldSeconds": 30, "MinRange": 3, "MaxRange": 4, "ArmSeconds": 0.5,
              "Damage": 200, "BlastRadius": 3, "TriggerRadius": 1.5 } },
          { "id": "dep.glue", "type": "arsenal.Deployable", "parameters":
            { "Kind": "Dispenser", "Head": "Dep:dispenser", "Munition": "Dep:mine", "Count": 2, "Rounds": 1,
              "WorkSeconds": 6, "FieldSeconds": 30, "MinRange": 3, "MaxRange": 4, "Damage": 0, "Spray": 6 } } ] }
        """;

    public DeployableTests()
    {
        // The level is prepared first. Bundle and pack registration below persist from one test
        // instance to the next, so they are checked for and done only once.
        TestHost.Level();
        // The folder is named after the process id, so every test instance in one run writes to
        // the same place.
        var dir = Path.Combine(Path.GetTempPath(), "deployable-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(dir);
        // A registered dispenser model means an earlier instance already wrote and registered the
        // bundle, so that step is skipped.
        if (Models.Get("Dep:dispenser") is null)
        {
            File.WriteAllText(Path.Combine(dir, "dep.bundle"), BundleJson);
            Assert.NotNull(Bundles.Register("DeployableTests", "Dep", Path.Combine(dir, "dep.bundle")));
        }
        if (!OrdnanceApi.Definitions.Any(d => d.Id == "dep.flood"))
        {
            File.WriteAllText(Path.Combine(dir, "dep-pack.json"), PackJson);
            Assert.Equal(4, OrdnanceApi.LoadPack(Path.Combine(dir, "dep-pack.json")));
        }
        // Clearing here leaves only the lines the test itself causes, so Traced cannot match lines
        // from loading or from an earlier test.
        Trace.Clear();
    }

    static void Run(float seconds) => Host.Wait(seconds);

    /// <summary>
    /// A substring of any trace line counts, so a part such as ExitOpening matches wherever it
    /// appears in a line.
    /// </summary>
    static bool Traced(string part) => Trace.Lines.Any(l => l.Contains(part));

    [Fact]
    public void FloodlightStandsLightsAndFeedsTheFogRepellerUntilItsEnd()
    {
        // The game's fog repeller item comes from the example's game data.
        Assert.True(GameData.ItemDataBlock.GetBlock(117) is { FogRepeller: true });
        Host.Run("throw dep.flood 3 3");
        Run(5f); // beacon 1 s, fall 1.5 s, burrow 0.5 s, head 1.6 s
        var unit = Assert.Single(Deployables.All);
        // By 5 s the 4.6 s of the phases above have passed, so the unit must already be ready.
        Assert.True(Time.time >= unit.ReadyAt);
        // The light id is kept so that its removal can be checked after the unit ends.
        int light = unit.Light;
        Assert.NotNull(PointLights.Get(light));
        Assert.NotEqual(Quaternion.identity, unit.Moving[0].localRotation); // the fan turns
        Assert.NotNull(unit.FogItem);
        Assert.True(Traced("item 117 spawned"));
        Assert.True(Traced("fog sphere range 12"));
        // The repeller sphere's lifetime must match the span from ReadyAt to EndsAt within 0.2 s.
        Assert.Equal(unit.EndsAt - unit.ReadyAt, unit.FogItem.m_repellerSphere!.LifeDuration, 0.2f);

        // Thirteen more seconds bring the clock to 18 s. A 10-second working span that was ready
        // by 5 s is expected to be over, taking item 117 and the light with it.
        Run(13f);
        Assert.Empty(Deployables.All);
        Assert.Empty(World.Items);
        Assert.True(Traced("item 117 despawned"));
        Assert.Null(PointLights.Get(light));
    }

    [Fact]
    public void ScannerTagsEngagedEnemiesInRangeEveryScan()
    {
        // The pack's Range is 15. The awake enemy at (5, 0, 5) is about 7.1 from the origin and
        // the one at (40, 0, 0) is 40 away. The calm one is within reach but not awake.
        var engaged = World.AddEnemy(new Vector3(5f, 0f, 5f), 100f);
        engaged.Awake = true;
        var calm = World.AddEnemy(new Vector3(-5f, 0f, 5f), 100f);
        var far = World.AddEnemy(new Vector3(40f, 0f, 0f), 100f);
        far.Awake = true;
        Host.Run("throw dep.scan 0 0");
        Run(5f);
        Assert.True(engaged.IsTagged);
        Assert.False(calm.IsTagged);
        Assert.False(far.IsTagged);

        calm.Awake = true; // woken: the next sweep, Scan seconds on, finds it
        // Half a second is too soon for the next sweep, since Scan is 2. By 2.5 s after waking, a
        // full scan period has passed.
        Run(0.5f);
        Assert.False(calm.IsTagged);
        Run(2f);
        Assert.True(calm.IsTagged);
        Assert.False(far.IsTagged);
    }

    [Fact]
    public void DispenserThrowsArmedMinesThatAnEnemySetsOff()
    {
        var enemy = World.AddEnemy(new Vector3(40f, 0f, 40f), 500f);
        Host.Run("throw dep.mines 0 10");
        Run(5.5f); // stands at 4.6 s, throws from 5 s
        var unit = Assert.Single(Deployables.All);
        var field = unit.Field;
        Assert.NotNull(field);
        Assert.Equal(3, field.Count);
        // Lying and Burst hold one bit per munition index, so 0b111 says all three of the Count 3
        // munitions are lying.
        Assert.Equal(0b111UL, field.Lying);
        for (int i = 0; i < 3; i++)
        {
            // Positions is flat, with three floats per munition, so munition i sits at indices 3i
            // to 3i + 2.
            var at = new Vector3(field.Positions[i * 3], field.Positions[i * 3 + 1], field.Positions[i * 3 + 2]);
            // Only horizontal distance from the unit counts. MinRange 3 and MaxRange 4, each with
            // 0.01 slack, give the bounds.
            float range = Vector3.Distance(new Vector3(at.x, 0f, at.z), unit.Position);
            Assert.InRange(range, 2.99f, 4.01f);
        }
        Assert.True(Traced("ExitOpening"));
        Assert.True(Traced("cue device.toss_one"));

        Run(2f); // all landed and armed
        // ArmSeconds is 0.5, so by 7.5 s each of the three munitions has traced its arm effect.
        Assert.Equal(3, Trace.Lines.Count(l => l.StartsWith("fx mine.arm")));
        // Indices 3 and 5 are the x and z of munition 1, so the enemy is placed right on it.
        var spot = new Vector3(field.Positions[3], 0f, field.Positions[5]);
        enemy.Position = spot;
        Run(0.2f);
        // Only munition 1 goes off: its bit moves from Lying to Burst, turning 0b111 into 0b101
        // and 0b010. Its 200-damage blast lowers the enemy's 500 health.
        Assert.Equal(0b101UL, field.Lying);
        Assert.Equal(0b010UL, field.Burst);
        Assert.True(enemy.Damage.Health < 500f);
        // The explosion cue and the removal of the mine object show up a tenth of a second later.
        Run(0.1f);
        Assert.True(Traced("cue mine.explode"));
        Assert.True(Traced("destroyed mine"));
    }

    [Fact]
    public void GasMunitionSpraysGlueInsteadOfABlast()
    {
        var enemy = World.AddEnemy(new Vector3(40f, 0f, 40f), 500f);
        Host.Run("throw dep.glue 0 10");
        Run(8f);
        var field = Deployables.All[0].Field;
        // Indices 0 and 2 are munition 0's x and z, so the enemy stands on the first munition.
        enemy.Position = new Vector3(field.Positions[0], 0f, field.Positions[2]);
        Run(0.3f);
        // Damage 0 leaves the 500 health untouched. The six glue shot lines match the pack's Spray
        // of 6.
        Assert.Equal(500f, enemy.Damage.Health);
        Assert.Equal(6, Trace.Lines.Count(l => l.StartsWith("glue shot")));
        Assert.True(Traced("GLUEGUNFIRE1SHOT"));
    }

    /// <summary>
    /// Parses a parameters object straight through DeployablePayload without loading a pack. The
    /// plan test below casts the result to DeployableSpec.
    /// </summary>
    static object Parse(string json) => new DeployablePayload().Parse(JsonDocument.Parse(json).RootElement);

    [Theory]
    [InlineData("""{ "Kind": "Floodlight", "Head": "Dep:nothing" }""", "Head")]
    [InlineData("""{ "Kind": "Dispenser", "Head": "Dep:crate" }""", "Head")]
    [InlineData("""{ "Kind": "Dispenser", "Head": "Dep:dispenser", "Munition": "Dep:nothing" }""", "Munition")]
    public void UnusableModelsAreRefusedByName(string json, string parameter)
    {
        // Model problems surface as PayloadParameterException naming the parameter: an unknown
        // Head, a crate model used as a dispenser, or an unknown Munition.
        var e = Assert.Throws<PayloadParameterException>(() => Parse(json));
        Assert.Equal(parameter, e.Parameter);
    }

    [Theory]
    [InlineData("""{ "Kind": "Scanner" }""", "Head")]
    [InlineData("""{ "Kind": "Scanner", "Head": "Dep:scanner", "LightRadius": 5 }""", "LightRadius")]
    [InlineData("""{ "Kind": "Floodlight", "Head": "Dep:floodlight", "Burrow": { "Depth": 1 } }""", "Burrow.Depth")]
    [InlineData("""{ "Kind": "Dispenser", "Head": "Dep:dispenser", "Count": 9, "Rounds": 8, "WorkSeconds": 600 }""", "Rounds")]
    [InlineData("""{ "Kind": "Dispenser", "Head": "Dep:dispenser", "MinRange": 9, "MaxRange": 5 }""", "MinRange")]
    [InlineData("""{ "Kind": "Dispenser", "Head": "Dep:dispenser", "Count": 8, "Rounds": 8, "WorkSeconds": 10 }""", "WorkSeconds")]
    public void SpecRulesRefuseTheFieldByName(string json, string field)
    {
        // Spec rule breaches raise StrictJsonException naming the field, with a dot for a nested
        // one such as Burrow.Depth. Count 9 by Rounds 8 is 72 munitions and is refused at Rounds
        // even with 600 work seconds. Count 8 by Rounds 8 is 64, the count the codec test fills,
        // and is refused only at WorkSeconds 10. MinRange 9 above MaxRange 5 is refused at
        // MinRange.
        var e = Assert.Throws<StrictJsonException>(() => Parse(json));
        Assert.Equal(field, e.Field);
    }

    [Fact]
    public void MineWireRoundTripsAndRefusesMalformedRecords()
    {
        var positions = new[] { 1f, 0f, 2f, 3f, 0f, 4f };
        // Encode takes the positions, the count, the Lying and Burst masks, three more floats and
        // a hash. The decode must give back each of them unchanged.
        var record = MineWire.Encode(positions, 2, 0b01, 0b10, 5f, 0f, 6f, 77u);
        Assert.True(MineWire.TryDecode(record, out var back, out int count, out ulong lying, out ulong burst, out uint hash));
        Assert.Equal(positions, back);
        Assert.Equal((2, 0b01UL, 0b10UL, 77u), (count, lying, burst, hash));

        // Each of these must fail to decode: dropping the last byte, a Lying bit past the count
        // (bit 2 with count 2), a bit set in both masks, a NaN among the three floats, an infinite
        // position, and a count of 0.
        Assert.False(MineWire.TryDecode(record[..^1], out _, out _, out _, out _, out _));
        Assert.False(MineWire.TryDecode(MineWire.Encode(positions, 2, 0b100, 0, 5f, 0f, 6f, 77u), out _, out _, out _, out _, out _));
        Assert.False(MineWire.TryDecode(MineWire.Encode(positions, 2, 0b01, 0b01, 5f, 0f, 6f, 77u), out _, out _, out _, out _, out _));
        Assert.False(MineWire.TryDecode(MineWire.Encode(positions, 2, 0b01, 0, float.NaN, 0f, 6f, 77u), out _, out _, out _, out _, out _));
        Assert.False(MineWire.TryDecode(MineWire.Encode(new[] { float.PositiveInfinity, 0f, 0f }, 1, 1, 0, 0f, 0f, 0f, 1u), out _, out _, out _, out _, out _));
        Assert.False(MineWire.TryDecode(MineWire.Encode(Array.Empty<float>(), 0, 0, 0, 0f, 0f, 0f, 1u), out _, out _, out _, out _, out _));
        // Sixty-four munitions with every Lying bit set fill the 64-bit mask and still decode.
        var full = MineWire.Encode(new float[64 * 3], 64, ulong.MaxValue, 0, 0f, 0f, 0f, 1u);
        Assert.True(MineWire.TryDecode(full, out _, out count, out lying, out _, out _));
        Assert.Equal((64, ulong.MaxValue), (count, lying));
    }

    [Fact]
    public void DispenserPlanThrowsEachMunitionOnItsOwnLineInsideItsRound()
    {
        // Count 4 by Rounds 3 makes 12 munitions. Slot plus launch spin, sorted, must step by 360
        // / 12 = 30 degrees, so no two munitions share a line.
        var spec = (DeployableSpec)Parse("""{ "Kind": "Dispenser", "Head": "Dep:dispenser", "Count": 4, "Rounds": 3 }""");
        var lines = Enumerable.Range(0, 12).Select(i =>
            (DispenserPlan.SlotDegrees(spec, i) + DispenserPlan.LaunchSpin(spec, i)) % 360f).OrderBy(d => d).ToArray();
        for (int i = 1; i < lines.Length; i++) Assert.Equal(30f, lines[i] - lines[i - 1], 3);
        for (int i = 0; i < 12; i++)
        {
            // Every launch comes after its round is loaded; munition 5, for example, belongs to
            // round 5 / 4 = 1. At launch the plates are open, the casing is lifted and the spin
            // sits at that munition's angle. Landing is launch time plus FlightSeconds.
            float launch = DispenserPlan.LaunchAt(spec, i);
            Assert.True(launch > DispenserPlan.LoadedAt(spec, i / 4));
            var pose = DispenserPlan.Pose(spec, launch);
            Assert.Equal(1f, pose.Open);
            Assert.Equal(1f, pose.Lift);
            Assert.Equal(0f, Turn(pose.SpinDegrees - DispenserPlan.LaunchSpin(spec, i)), 2);
            Assert.Equal(launch + spec.FlightSeconds, DispenserPlan.LandAt(spec, i));
        }
        // Between rounds the plates are shut and the casing is down at the moment the next round loads.
        var reload = DispenserPlan.Pose(spec, DispenserPlan.LoadedAt(spec, 1));
        Assert.Equal((0f, 0f), (reload.Open, reload.Lift));
        // Before the plan starts all is shut at spin 0 with lift 1. Long after it ends, the plates
        // are shut, the casing is up and the spin is left at the last munition's angle.
        var before = DispenserPlan.Pose(spec, -1f);
        var after = DispenserPlan.Pose(spec, 1000f);
        Assert.Equal((0f, 0f, 1f), (before.Open, before.SpinDegrees, before.Lift));
        Assert.Equal((0f, 1f), (after.Open, after.Lift));
        Assert.Equal(0f, Turn(after.SpinDegrees - DispenserPlan.LaunchSpin(spec, 11)), 2);
    }

    /// <summary>
    /// Wraps an angle into the range -180 up to 180, so a full turn counts as 0. For 350:
    /// Repeat(530, 360) is 170, and minus 180 gives -10.
    /// </summary>
    static float Turn(float degrees) => Mathf.Repeat(degrees + 180f, 360f) - 180f;
}
