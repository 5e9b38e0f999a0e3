/*
 * Runs the heavy weapon definitions end to end. The constructor calls TestHost.Level and, once per
 * process, registers a bundle of gun models, merges extra gear, item, category, archetype and
 * recoil blocks into the example's game data, and loads a pack of eight definitions. It keeps what
 * that load traced in Loaded, then calls TestHost.Level again. Scripted tests send command lines
 * such as throw, wait, use, aim, fire and key to the host, then read the special slot, the ammo
 * lines and the trace. The other tests drive the loan, loan book, tuning and rack record types
 * directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Example;
using ForgeCore;
using ForgeOrdnance;
using ForgeVisual;
using StandIn;
using UnityEngine;
using Xunit;

namespace ForgeOrdnanceArsenal.Tests;

/// <summary>The heavy weapons and the homing rifle, thrown, taken and fired through the plug-in as the program loads it.</summary>
public sealed class HeavyTests
{
    /// <summary>
    /// Each gun model has five nodes. ht.plain's model has only a body and is refused for lacking
    /// RightHand.
    /// </summary>
    const string Gun = "[\"body\", \"RightHand@0,-0.1,0\", \"LeftHand@0,-0.05,0.4\", \"SightLook@0,0.08,0.1\", \"barrel@0,0,0.9\"]";
    // HT:mg-af6ssfj has the FNV-1a hash of HT:mg.
    static readonly string BundleJson = "{ \"models\": { \"mg\": " + Gun + ", \"gl\": " + Gun + ", \"rpg\": " + Gun + ", \"homing\": " + Gun
        + ", \"mg-af6ssfj\": " + Gun + ", \"plain\": [\"body\"] } }";

    /// <summary>
    /// Builds one gear block whose GearJSON is itself JSON text with escaped quotes. The $$$ raw
    /// string makes {{{ }}} the interpolation and leaves single and double braces literal.
    /// </summary>
    static string Gear(int id, string name, int item, int category, int mode) =>
        $$$"""{ "persistentID": {{{id}}}, "name": "{{{name}}}", "GearJSON": "{\"name\":\"{{{name}}}\",\"comps\":{\"BaseItem\":{{{item}}},\"Category\":{{{category}}},\"FireMode\":{{{mode}}}}}" }""";
    /// <summary>
    /// One archetype block. Its Damage, ShotDelay, DefaultClipSize and CostOfBullet vary, while the
    /// falloff and recoil 940 are shared by all of them.
    /// </summary>
    static string Archetype(int id, float damage, float delay, int clip, float cost) =>
        $$"""{ "persistentID": {{id}}, "Damage": {{damage}}, "ShotDelay": {{delay}}, "DefaultClipSize": {{clip}}, "DefaultReloadTime": 3, "PrecisionDamageMulti": 1, "StaggerDamageMulti": 1, "CostOfBullet": {{cost}}, "DamageFalloff": [20, 60], "RecoilDataID": 940 }""";
    /// <summary>The blocks these tests add to the example's game data.</summary>
    static readonly string DataJson = $$"""
        { "PlayerOfflineGearDataBlock": [ {{Gear(920, "Heavy MG", 906, 903, 2)}}, {{Gear(921, "Heavy Rifle", 906, 904, 0)}},
            {{Gear(922, "Heavy Launcher", 906, 905, 0)}}, {{Gear(930, "Pistol", 907, 904, 0)}} ],
          "ItemDataBlock": [ { "persistentID": 906, "inventorySlot": "GearSpecial" }, { "persistentID": 907, "inventorySlot": "GearStandard" } ],
          "GearCategoryDataBlock": [ { "persistentID": 903, "AutoArchetype": 933 }, { "persistentID": 904, "SemiArchetype": 934 }, { "persistentID": 905, "SemiArchetype": 935 } ],
          "ArchetypeDataBlock": [ {{Archetype(933, 8, 0.1f, 50, 2)}}, {{Archetype(934, 150, 1.2f, 5, 25)}}, {{Archetype(935, 1, 1, 4, 20)}} ],
          "RecoilDataBlock": [ { "persistentID": 940, "Vertical": 2, "Horizontal": 0.5 } ] }
        """;

    /// <summary>
    /// Gear 920 leads through category 903 to auto archetype 933. Gear 921 leads through 904 to
    /// archetype 934 with Damage 150, and 922 through 905 to archetype 935. Gear 930's item 907
    /// sits in the standard slot. Gear may also be named, as Heavy Rifle is for 921. The last four
    /// definitions are expected to be refused, each for the reason checked in the first test.
    /// </summary>
    const string PackJson = """
        { "definitions": [
          { "id": "ht.mg", "name": "Test MG", "type": "arsenal.HeavyWeapon", "parameters":
            { "Model": "HT:mg", "Gear": 920, "Count": 2, "Muzzle": "Mg", "RecoilScale": 0.5, "Magazine": 100, "AmmoRatio": 0.5 } },
          { "id": "ht.gl", "type": "arsenal.HeavyWeapon", "parameters": { "Model": "HT:gl", "Gear": 922, "Grenade": { "Damage": 100, "Radius": 4, "Speed": 30 } } },
          { "id": "ht.rpg", "type": "arsenal.HeavyWeapon", "parameters":
            { "Model": "HT:rpg", "Gear": 922, "Grenade": { "Damage": 300, "Radius": 5, "Speed": 40, "TrueDamage": true, "EdgeShare": 0.5 } } },
          { "id": "ht.homing", "type": "arsenal.HeavyWeapon", "parameters":
            { "Model": "HT:homing", "Gear": "Heavy Rifle", "Muzzle": "Amr", "Homing": { "Angle": 12, "Range": 60 } } },
          { "id": "ht.clash", "type": "arsenal.HeavyWeapon", "parameters": { "Model": "HT:mg-af6ssfj", "Gear": 921 } },
          { "id": "ht.plain", "type": "arsenal.HeavyWeapon", "parameters": { "Model": "HT:plain", "Gear": 921 } },
          { "id": "ht.pistol", "type": "arsenal.HeavyWeapon", "parameters": { "Model": "HT:mg", "Gear": 930 } },
          { "id": "ht.typo", "type": "arsenal.HeavyWeapon", "parameters": { "Model": "HT:mg", "Gear": 921, "Homing": { "Angel": 5 } } } ] }
        """;

    /// <summary>What loading the pack traced (the pack loads once per process).</summary>
    static readonly List<string> Loaded = new();

    public HeavyTests()
    {
        TestHost.Level();
        var dir = Path.Combine(Path.GetTempPath(), "heavy-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(dir);
        if (Models.Get("HT:mg") is null)
        {
            File.WriteAllText(Path.Combine(dir, "ht.bundle"), BundleJson);
            Assert.NotNull(Bundles.Register("HeavyTests", "HT", Path.Combine(dir, "ht.bundle")));
        }
        // When gear 922 is missing, each array in DataJson is appended to the list of the same
        // name in the example's gamedata.json, creating the list if absent. The merged whole is
        // then loaded as text.
        if (GameData.PlayerOfflineGearDataBlock.GetBlock(922) is null)
        {
            var data = JsonNode.Parse(File.ReadAllText(Path.Combine(TestHost.Root, "example", "gamedata.json")))!.AsObject();
            foreach (var (list, blocks) in JsonNode.Parse(DataJson)!.AsObject())
                foreach (var block in blocks!.AsArray()) (data[list] ??= new JsonArray()).AsArray().Add(block!.DeepClone());
            GameDataFile.LoadText(data.ToJsonString());
        }
        if (!OrdnanceApi.Definitions.Any(d => d.Id == "ht.mg"))
        {
            File.WriteAllText(Path.Combine(dir, "ht-pack.json"), PackJson);
            // The trace is cleared just before loading, so Loaded holds only what LoadPack wrote.
            // Later instances find the pack already loaded and rely on Loaded.
            Trace.Clear();
            OrdnanceApi.LoadPack(Path.Combine(dir, "ht-pack.json"));
            Loaded.AddRange(Trace.Lines);
        }
        // Calling TestHost.Level again after any loading means each test begins from a level set
        // up after that work.
        TestHost.Level();
    }

    static void Run(params string[] script) { foreach (var line in script) Host.Run(line); }
    static bool Traced(string part) => Trace.Lines.Any(l => l.Contains(part));
    /// <summary>
    /// First throws if no definition has the id, and the cast expects HeavyParameters.
    /// </summary>
    static HeavyWeaponSpec Spec(string id) => ((HeavyParameters)OrdnanceApi.Definitions.First(d => d.Id == id).Parameters!).Spec;
    /// <summary>
    /// Gives the public gear name in the local player's special slot, or null when that slot holds
    /// nothing.
    /// </summary>
    static string? InSlot() => World.LocalPlayer.Backpack.TryGetBackpackItem(Player.InventorySlot.GearSpecial, out var item)
        ? item.GearIDRange?.PublicGearName : null;
    /// <summary>
    /// Gives the gear name derived from a model's hash. A taken heavy weapon shows this name in the
    /// slot.
    /// </summary>
    static string Marker(string id) => HeavyModels.Marker(HeavyModels.Hash(id));
    static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;

    [Fact]
    public void HeavyDefinitionsParseNameTheirWeaponsAndRefuseByName()
    {
        // Refusals are read from Loaded because the pack loads only once. The homing definition
        // named its gear Heavy Rifle and resolves to 921, with Angle 12 and Range 60.
        Assert.Contains(Loaded, l => l.Contains($"gear {Marker("HT:mg")} named Test MG"));
        Assert.Contains(Loaded, l => l.Contains("ht.plain refused: parameter Model: the model HT:plain has no RightHand"));
        Assert.Contains(Loaded, l => l.Contains("ht.pistol refused: parameter Gear: gear block 930 is not a special slot weapon"));
        Assert.Contains(Loaded, l => l.Contains("ht.clash refused: parameter Model: its hash a5d985a1 is the same as the hash of the model HT:mg"));
        Assert.Contains(Loaded, l => l.Contains("ht.typo refused: field Homing.Angel"));
        var homing = Spec("ht.homing");
        var gear = ((HeavyParameters)OrdnanceApi.Definitions.First(d => d.Id == "ht.homing").Parameters!).GearId;
        Assert.Equal((new HomingSpec(12, 60), HeavyMuzzle.Amr, 921u), (homing.Homing, HeavyModels.MuzzleOf("HT:homing"), gear));
        Assert.Equal((2, .5f, HeavyMuzzle.Mg), (Spec("ht.mg").Count, Spec("ht.mg").RecoilScale, HeavyModels.MuzzleOf("HT:mg")));
    }

    [Fact]
    public void ADropShowsOneRackPerBay()
    {
        // ht.mg has Count 2 and gets two bays with its AmmoRatio 0.5 and Magazine 100. ht.gl sets
        // neither and gets one bay with ratio 1 and the default magazine. Each rack line is cut
        // from "bay" to " ammoCost".
        Run("throw ht.mg 0 3", "throw ht.gl 3 3", "wait 6");
        var racks = ArsenalControl.Racks().Split('\n');
        Assert.Equal(new[] { "bay 0 ammoRatio=0.5 magazine=100", "bay 1 ammoRatio=0.5 magazine=100", "bay 0 ammoRatio=1 magazine=default" },
            racks.Select(r => r[r.IndexOf("bay")..r.IndexOf(" ammoCost")]));
        Assert.Equal(2, TestHost.Count("model HT:mg spawned"));
    }

    [Fact]
    public void PickingUpSwapsTheSpecialSlotAndSwitchAndDropBringTheOwnWeaponBack()
    {
        var ammo = World.LocalPlayer.Backpack.AmmoStorage.SpecialAmmo;
        // The own weapon's pool, clip and name are captured first, so the switch and the drop can
        // be checked to restore exactly them.
        var own = $"pool {ammo.AmmoInPack:0.##}, clip {((Gear.BulletWeapon)World.LocalPlayer.Inventory.WieldedItem!).GetCurrentClip()} ({InSlot()})";
        var ownName = InSlot();
        Run("throw ht.mg 0 3", "wait 6", "use", "wait 1");
        Assert.True(Traced("prompt: [E] Pick up Test MG") && Traced("gun mg mounted"));
        // AmmoRatio 0.5 gives half the special pool's cap, Magazine 100 gives the clip, and
        // RecoilScale 0.5 gives the recoil trace.
        Assert.True(Traced("recoil 940 scaled x0.5") && Traced($"ammo Special: pool {ammo.AmmoMaxCap * .5f:0.##}, clip 100"));
        Assert.Equal(Marker("HT:mg"), InSlot());
        Run("fire 2");
        Assert.Equal(2, TestHost.Count("fx heavy.mg.muzzle"));
        Run("key switch", "wait 1");
        Assert.Equal(ownName, InSlot());
        Assert.True(Traced("ammo Special: " + own));
        Run("key switch", "wait 1");
        Assert.Equal(Marker("HT:mg"), InSlot());
        // Two shots were fired, so switching back restores 100 - 2 = 98 in the clip.
        Assert.True(Traced($"ammo Special: pool {ammo.AmmoMaxCap * .5f:0.##}, clip 98"));
        Run("key drop", "wait 1");
        Assert.Equal(ownName, InSlot());
        // The own ammo line appears twice: once for the switch and once for the drop.
        Assert.Equal(2, TestHost.Count("ammo Special: " + own));
    }

    [Fact]
    public void ALoanParkedWithTheGunInHandKeepsItWhenTheOtherHolderLetsGo()
    {
        Run("throw ht.mg 0 3", "wait 6", "use", "wait 1", "fire 2");
        // Another holder takes the special slot for a second while the gun is held. After it
        // disposes, the gun is still in the slot with 98 rounds.
        var other = ForgeCore.Gear.SpecialSlot.Take("Other", () => "other");
        Run("wait 1");
        other.Dispose();
        Run("wait 2");
        Assert.Equal(Marker("HT:mg"), InSlot());
        Assert.True(Traced($"ammo Special: pool {World.LocalPlayer.Backpack.AmmoStorage.SpecialAmmo.AmmoMaxCap * .5f:0.##}, clip 98"));
    }

    [Fact]
    public void AHostChangeKeepsTheLoanAndACheckpointFromBeforeThePickupEndsIt()
    {
        var ownName = InSlot();
        // A host change keeps the gun. Restoring a checkpoint from before the pickup frees the
        // slot and brings the own weapon back.
        Run("throw ht.mg 0 3", "wait 6", "use", "wait 1", "hostchange", "wait 1");
        Assert.Equal(Marker("HT:mg"), InSlot());
        Run("checkpoint", "wait 1.5");
        Assert.Equal(ownName, InSlot());
        Assert.True(Traced("special slot freed by " + Plugin.Id));
    }

    [Fact]
    public void TheLoanEndsWhenTheGunIsEmptyOrItsHolderGoesDown()
    {
        // A throw's override leaves a pool of 5% (under one round at 20 a round): the magazine is all there is.
        OrdnanceApi.Throw("ht.gl", new Vector3(0, 0, 3), new Dictionary<string, double> { ["AmmoRatio"] = 0.05 });
        var ownName = InSlot();
        // Archetype 935 has a clip of 4 and ht.gl sets no Magazine, so four shots, each broadcast
        // as a burst, empty it and the own weapon returns.
        Run("wait 6", "use", "wait 1", "aim 0 0 12", "fire 4", "wait 2");
        Assert.Equal(ownName, InSlot());
        Assert.Equal(4, TestHost.Count("broadcast GrenadeBurst"));
        Run("throw ht.mg 0 3", "wait 6", "use", "wait 1");
        Assert.Equal(Marker("HT:mg"), InSlot());
        // A second loan ends when its holder goes down.
        Run("down", "wait 1");
        Assert.Equal(ownName, InSlot());
    }

    [Fact]
    public void LauncherRoundsAreAuthorisedFlyBurstAndDamage()
    {
        // ht.gl's grenade deals 100 within radius 4. One enemy loses between 70 and 100 of its 500
        // health, and the other keeps all 500.
        Run("enemy 1 8 500", "enemy 6 8 500", "throw ht.gl 0 3", "wait 6", "use", "wait 1", "aim 1 1 8", "fire 1", "wait 1", "reload");
        Assert.True(Traced("broadcast Grenade (") && Traced("model Arsenal:grenade spawned") && Traced("trail rented"));
        Assert.True(Traced("broadcast GrenadeBurst") && Traced("heavy blast at") && Traced("cue weapon.grenade_reload"));
        Assert.InRange(World.Enemies[0].Damage.Health, 400f, 430f);
        Assert.Equal(500f, World.Enemies[1].Damage.Health);
        // After a new level, ht.rpg's TrueDamage grenade takes exactly its 300 from 500, leaving
        // 200.
        Run("levelend", "level", "enemy 2 8 500", "throw ht.rpg 0 3", "wait 6", "use", "wait 1", "aim 1.3 1 8", "fire 1", "wait 1");
        Assert.True(Traced("model Arsenal:rocket spawned") && Traced("fx rocket.blast"));
        Assert.Equal(200f, World.Enemies[0].Damage.Health);
    }

    [Fact]
    public void AHomingShotHitsTheLockedEnemyAndOneWithNoLockStaysANormalRound()
    {
        // Gear 921 leads to archetype 934 with Damage 150, so the locked shot leaves 500 - 150 =
        // 350.
        Run("enemy 2 8 500", "enemy 0 90 500", "throw ht.homing 0 3", "wait 6", "use", "wait 1", "aim 0.5 1 8", "fire 1");
        Assert.Equal(350f, World.Enemies[0].Damage.Health);
        Assert.True(Traced("cue weapon.homing_fire") && Traced("trail rented") && Traced("broadcast Homing"));
        // The second shot finds no lock. It still hits the second enemy for the same 150 as a
        // plain round, and no second Homing broadcast is made.
        Run("aim 0 1 90", "fire 1");
        Assert.Equal((350f, 350f), (World.Enemies[0].Damage.Health, World.Enemies[1].Damage.Health));
        Assert.Equal(1, TestHost.Count("broadcast Homing"));
    }

    [Fact]
    public void HomingShotsAreRelayedOnlyWhenFiniteNearAndFromTheNamedPlayer()
    {
        // Player 2 is added at (3, 0, 0) so the shot can name it as shooter.
        World.AddPlayer(2, new Vector3(3, 0, 0));
        var shot = new HomingShot { Shooter = 2, OX = 3, OY = 1.5f, TX = 3, TY = 1, TZ = 10, Seed = 1 };
        // Inject puts a message on the channel as if it came from the sender, and Pump then
        // handles it.
        void Send(ulong sender, HomingShot s) { ArsenalNetwork.Channel.Inject(sender, "Homing", s); ArsenalNetwork.Pump(); }
        // Three shots are dropped: one sent by player 3 naming shooter 2, one with a NaN target,
        // and one with a target z of 160. Only the unchanged shot from player 2 is relayed and
        // cued, once.
        Send(3, shot);
        Send(2, shot with { TZ = float.NaN });
        Send(2, shot with { TZ = 160 });
        Assert.False(Traced("broadcast Homing") || Traced("cue weapon.homing_fire"));
        Send(2, shot);
        Assert.Equal((1, 1), (TestHost.Count("broadcast Homing"), TestHost.Count("cue weapon.homing_fire")));
    }

    [Fact]
    public void ALauncherLoanRefusesWrongShotsWithoutSpendingAndKeepsItsCadence()
    {
        var identity = Guid.NewGuid();
        // A foreign identity is refused, and so is a fourth argument of 9. Shot 1 at time 0 goes
        // at once, and shot 1 again is stale. Shot 2 at 0.2 waits 0.8, keeping a one-second
        // spacing, and shot 3 finds the ammunition spent. Shot 2 still going after three refusals
        // shows that refusals spend nothing.
        var loan = new LauncherLoan(Spec("ht.gl"), 1, 2, 1f, 0f, identity);
        Assert.False(loan.TrySchedule(Guid.NewGuid(), 1, 0, 0, out _, out var reason));
        Assert.Equal("wrong loan identity", reason);
        Assert.False(loan.TrySchedule(identity, 1, 0, 9f, out _, out reason));
        Assert.Equal("origin outside host-observed reach", reason);
        Assert.True(loan.TrySchedule(identity, 1, 0, 0, out var delay, out _));
        Assert.Equal(0f, delay);
        Assert.False(loan.TrySchedule(identity, 1, 0.2f, 0, out _, out reason));
        Assert.Equal("stale shot identity", reason);
        Assert.True(loan.TrySchedule(identity, 2, 0.2f, 0, out delay, out _));
        Assert.Equal(0.8f, delay, 3);
        Assert.False(loan.TrySchedule(identity, 3, 5f, 0, out _, out reason));
        Assert.Equal("loan ammunition exhausted", reason);
    }

    [Fact]
    public void TheLoanBookReleasesOnlyTheExactLoanAndClearsAStashOnlyAfterAnUnmarkedSighting()
    {
        var book = new LoanBook();
        // The committed loan is (7, 1, 2, 1). Release or stash with any one value different fails,
        // and only the exact values stash.
        book.Commit(7, 1, 2, 1);
        Assert.False(book.Release(7, 1, 2, 2));
        Assert.False(book.Stash(7, 2, 2, 1));
        Assert.True(book.Stash(7, 1, 2, 1));
        // Sightings of player 2, marked, then unmarked, then marked again, leave nothing stashed,
        // because the one unmarked sighting clears it.
        Assert.True(book.Observe(2, true));
        Assert.True(book.Observe(2, false));
        Assert.True(book.Observe(2, true));
        Assert.False(book.IsStashed(2));
        var released = new List<ulong>();
        // With the predicate false for every player, reconciling releases player 2's loan and
        // leaves the book empty.
        book.ReconcileLoans(player => false, released.Add);
        Assert.Equal(new ulong[] { 2 }, released);
        Assert.False(book.Any);
    }

    [Fact]
    public void AHeavyLoanEndsOnceDownBeforeDropAndEmptyOnlyAfterSettling()
    {
        // The same zero counts give None at 11 but Empty at 11.5, so emptiness counts only after
        // settling for some time past 10. With both flags set the loan ends Down, and a later
        // update returns None. At 10, the first flag alone gives Dropped even with zero counts.
        var loan = new HeavyLoan(10);
        Assert.Equal(LoanEnd.None, loan.Update(11, 0, 0, false, false));
        Assert.Equal(LoanEnd.Down, loan.Update(11, 5, 5, true, true));
        Assert.Equal(LoanEnd.None, loan.Update(12, 0, 0, true, true));
        Assert.Equal(LoanEnd.Empty, new HeavyLoan(10).Update(11.5f, 0, 0, false, false));
        Assert.Equal(LoanEnd.Dropped, new HeavyLoan(10).Update(10, 0, 0, true, false));
    }

    [Fact]
    public void ArchetypeTuningChecksWhatItReadsAndOverlaysTheNativeValues()
    {
        // FalloffEnd given alone is refused at FalloffStart, and a fractional Magazine is refused
        // at Magazine.
        Assert.Equal("FalloffStart", Assert.Throws<StrictJsonException>(() => ArchetypeTuning.Parse(Json("""{ "FalloffEnd": 5 }"""))).Field);
        Assert.Equal("Magazine", Assert.Throws<StrictJsonException>(() => ArchetypeTuning.Parse(Json("""{ "Magazine": 2.5 }"""))).Field);
        var native = new ArchetypeTuning(Enumerable.Repeat(3f, ArchetypeTuning.Count).ToArray());
        // Over keeps a parsed value, Cooldown 0 here, and takes the native 3 for any value not
        // given, such as Damage.
        var over = ArchetypeTuning.Parse(Json("""{ "Cooldown": 0 }""")).Over(native);
        Assert.Equal((0f, 3f), (over.Cooldown, over.Damage));
        var wire = Enumerable.Repeat(float.NaN, ArchetypeTuning.Count).ToArray();
        wire[4] = 12.5f;
        // A wire array that is NaN everywhere except one slot gives null.
        Assert.Null(ArchetypeTuning.FromWire(wire));
    }

    [Fact]
    public void ARackRecordRestoresTheSpecTheHostParsedAndRefusesBadBytes()
    {
        // An AmmoRatio given as 0.01 comes back from the rack record as 0.05.
        var spec = HeavyWeaponSpec.Parse(Json("""
            { "Model": "HT:gl", "Gear": 922, "Count": 2, "RecoilScale": 1.5, "Magazine": 8, "FalloffStart": 5, "FalloffEnd": 9,
              "Homing": { "Angle": 7, "Range": 30 }, "Grenade": { "Damage": 50, "TrueDamage": true, "EdgeShare": 0.3 } }
            """)).WithAmmo(0.01f, null, 3f);
        var bytes = Wire.Rack(new RackRecord(spec, 22, 1, 2, 3, 90, new string('r', 200)));
        // Even with a 200-character string, the encoded record is exactly MaxDataBytes long.
        Assert.Equal(Wire.MaxDataBytes, bytes.Length);
        Assert.True(Wire.TryRack(bytes, out var back));
        var r = back.Spec;
        Assert.Equal((spec.ModelHash, 2, 1.5f, spec.Homing, spec.Grenade, .05f),
            (r.ModelHash, r.Count, r.RecoilScale, r.Homing, r.Grenade, r.AmmoRatio));
        Assert.True(r.Tuning.SameAs(spec.Tuning));
        Assert.Equal((8f, 3f), (r.Tuning.Magazine, r.Tuning.AmmoCost));
        // Setting either of the two bytes before RackBytes, or the first byte to 0x55, must make
        // the record fail.
        foreach (var (at, value) in new[] { (Wire.RackBytes - 2, 3), (Wire.RackBytes - 1, 2), (0, 0x55) })
        {
            var bad = (byte[])bytes.Clone();
            bad[at] = (byte)value;
            Assert.False(Wire.TryRack(bad, out _));
        }
        // Count 3 is refused for this model and gear, while Count 2 above was accepted.
        Assert.Equal("Count", Assert.Throws<StrictJsonException>(() => HeavyWeaponSpec.Parse(Json("""{ "Model": "HT:gl", "Gear": 922, "Count": 3 }"""))).Field);
    }
}
