/*
 * Runs heavy-weapon racks and the loan of their weapons: racks are shown with one claimable per
 * bay, the host approves and verifies each claim, the local player's own special weapon is swapped
 * out for the borrowed one and back, and the host authorises grenade shots from borrowed
 * launchers. The host serialises each bay as a RackRecord state tagged 7 plus the bay and opens
 * its claim. Clients build Racks either from ShowRack or, when joining, from that state. A claim
 * passes through HostCheck, the client's Install and BeginLoan, the host's Verify, then Committed.
 * Tick drives the host loan book, the pending rack openings, the local phase machine and a
 * half-second skin scan, and Clear resets the shared static state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BepInEx.Unity.IL2CPP.Utils;
using GTFO.API;
using Il2CppInterop.Runtime.Injection;
using SNetwork;
using GameData;
using Player;

namespace ForgeOrdnanceArsenal;

/// <summary>Delivered heavy weapons and the host loan that exchanges one with the special slot.</summary>
internal static class HeavyWeapons
{
    /// <summary>
    /// Seconds a phase may wait. Equipping and AwaitingCommit throw when it runs out, Returning
    /// re-requests the own weapon, and Reconciling falls back to Return.
    /// </summary>
    const float SwapTimeout = 6f;
    /// <summary>
    /// Interval between the periodic ScanSkins passes in Tick.
    /// </summary>
    const float SkinScanSeconds = .5f;
    /// <summary>
    /// Seconds Equipping waits for the heavy model to become ready before it tunes the weapon
    /// without a skin.
    /// </summary>
    const float ModelWait = 1.5f;
    /// <summary>
    /// Budget of gear parts that FinishParts may complete each frame while equipping or returning.
    /// </summary>
    const int PartsPerFrame = 3;
    /// <summary>
    /// Delay after a stash, a resume or an unstash before SwitchPressed accepts input, so one press
    /// does not swap twice.
    /// </summary>
    const float SwitchCooldown = .5f;

    /// <summary>
    /// Copied archetype blocks, keyed by marker, source block id and tuning key. Weapons with the
    /// same shaping share one copy.
    /// </summary>
    static readonly Dictionary<string, ArchetypeDataBlock> OwnBlocks = [];
    /// <summary>
    /// Scaled recoil blocks, keyed by marker, gear id or name, and scale.
    /// </summary>
    static readonly Dictionary<string, RecoilDataBlock> OwnRecoil = [];
    /// <summary>
    /// Heavy looks mounted on guns, keyed by the item's native pointer. PruneSkins drops the dead
    /// ones.
    /// </summary>
    static readonly Dictionary<IntPtr, WornLook> Skins = [];
    /// <summary>
    /// Racks this peer knows, one per bay, whether built by ShowRack or by RackFromState.
    /// </summary>
    static readonly List<Rack> Racks = [];
    /// <summary>
    /// Pods whose tag-10 withdrawal arrived before anything was presented. ShowRack then consumes
    /// the entry and shows nothing.
    /// </summary>
    static readonly HashSet<(ulong, uint)> UnavailableRacks = [];
    /// <summary>
    /// Host only: the state bytes of each bay still on offer for each pod, used to re-send the
    /// survivors after one bay is taken.
    /// </summary>
    static readonly Dictionary<(ulong, uint), Dictionary<int, byte[]>> HostRacks = [];
    static readonly LoanBook Loans = new();
    /// <summary>
    /// Host only: the launcher loan for each borrower, which AuthorizeGrenade consults for every
    /// shot.
    /// </summary>
    static readonly Dictionary<ulong, LauncherLoan> Launchers = [];
    /// <summary>
    /// Host only: borrowers whose launcher loan was rebuilt by TryAdoptLauncher rather than
    /// committed through a rack.
    /// </summary>
    static readonly HashSet<ulong> AdoptedLaunchers = [];
    /// <summary>
    /// Host only: racks re-announced after a host change that still wait for their claim to be
    /// ready before it is opened.
    /// </summary>
    static readonly List<Rack> HostOpenPending = [];
    /// <summary>
    /// _adoptLaunchers is set only by HostChanged, so launcher adoption happens only after a host
    /// change.
    /// </summary>
    static bool _adoptLaunchers, _returnRequested, _resumeInHand, _suspendedInHand;
    static Guid _launcherIdentity;
    static float _nextSkinScan, _phaseStarted, _switchReadyAt;
    static int _promptLanguage = -1;
    static string _promptText = "", _promptKey = "";
    static Phase _phase, _promptPhase;
    static Rack? _promptRack;
    static HeavyParameters? _lent;
    static ForgeCore.SpecialSlotLease? _lease;
    static ForgeCore.SpecialSlotLease? _promptRefusal;
    static Gear.GearIDRange? _expected;
    static ForgeOrdnance.ClaimInstall? _claim;
    static HeavyLoan? _loan;
    static AmmoStash? _heavyStash;
    static readonly ForgeVisual.GunMountOptions Mount = new()
    {
        Front = ArsenalArt.FrontToForward,
        Name = "ForgeOrdnanceArsenal.WeaponLook",
        Grips = ForgeVisual.GunGrips.Read(typeof(HeavyWeapons).Assembly,
            "ForgeOrdnanceArsenal.Data.gun-grips.json"),
        Sights = ForgeVisual.GunSights.Read(typeof(HeavyWeapons).Assembly,
            "ForgeOrdnanceArsenal.Data.gun-sights.json")
    };

    /// <summary>
    /// Phases of the local loan. None, then Equipping, AwaitingCommit and Active for a new loan.
    /// From Active, Returning leads to Stashed or to None. Stashed goes through Equipping straight
    /// back to Active. Suspended parks the loan while another lease holds the slot, and Reconciling
    /// follows a checkpoint reload.
    /// </summary>
    enum Phase { None, Equipping, AwaitingCommit, Active, Returning, Reconciling, Stashed, Suspended }
    sealed class WornLook { public ForgeVisual.GunMount Gun = null!; public string Heavy = ""; }

    /// <summary>
    /// One weapon bay on one pod. Summoner, ThrowId and Bay identify it across peers.
    /// </summary>
    sealed class Rack
    {
        public ulong Summoner;
        public uint ThrowId;
        public HeavyParameters Parameters = null!;
        public string Id = "";
        public ForgeOrdnance.OrdnanceDefinition? Definition;
        public ForgeOrdnance.OrdnancePod? Pod;
        public ForgeOrdnance.OrdnanceClaimable? Claim;
        public int Bay;
        public GameObject? Look;
        public Vector3 Fallback, Landing;
        public float Yaw;
        /// <summary>
        /// True only for racks built by ShowRack. Those built from host state leave it false, which
        /// OnData uses to decide whether a withdrawal came early.
        /// </summary>
        public bool Presented;
        public bool Taken => Claim?.IsTaken == true;
        /// <summary>
        /// Host only: the launcher loan built by Verify, which Committed moves into Launchers.
        /// </summary>
        public LauncherLoan? PendingLauncher;
    }


    internal static string Marker(HeavyWeaponSpec spec) => spec.Marker;
    static bool TryMarker(string? name, out string model) => HeavyModels.TryMarkerId(name, out model);

    /// <summary>
    /// Non-null only while the loan is Active and the lent spec has a grenade.
    /// </summary>
    internal static HeavyParameters? ActiveLauncher =>
        _phase == Phase.Active && _lent?.Spec.Grenade is not null ? _lent : null;
    internal static string? ActiveModel => _phase == Phase.Active ? _lent?.Spec.Model : null;
    internal static HomingSpec? ActiveHoming => _phase == Phase.Active ? _lent?.Spec.Homing : null;
    internal static Guid ActiveLauncherIdentity => _launcherIdentity;

    /// <summary>
    /// Host check of a client's grenade shot. Each reason is set before the test it describes, so a
    /// false return carries the failure. On success the shot is rewritten with host numbers:
    /// origin, velocity, damage, radius and edge share.
    /// </summary>
    internal static bool AuthorizeGrenade(ulong sender, ref GrenadeShot shot, out float delay, out string reason)
    {
        delay = 0; reason = "sender is not the shooter or not a human player";
        if (sender != shot.Shooter || !ArsenalNetwork.Channel.IsPlayer(sender)) return false;
        reason = "no active host launcher loan";
        // A known loan is used first. Otherwise, after a host change, a launcher already held can
        // be adopted.
        if (!Launchers.TryGetValue(sender, out var loan) && !TryAdoptLauncher(sender, shot.Loan, out loan))
            return false;
        var agent = ForgeCore.Level.PlayerByLookup(sender);
        reason = "launcher is not held by a live borrower";
        // The borrower must be alive and wielding the special slot, and that slot must hold the
        // loaded marked gear whose checksum equals the one recorded on the loan.
        if (agent is not {Alive: true} || !(agent.Inventory?.WieldedItem?.ItemDataBlock?.inventorySlot
            is InventorySlot.GearSpecial) ||
            !Player.PlayerBackpackManager.TryGetBackpack(agent.Owner, out var b) || b is null ||
            !b.TryGetBackpackItem(InventorySlot.GearSpecial, out var item) || item is null ||
            !item.IsLoaded || item.GearIDRange?.GetChecksum() != loan!.GearChecksum ||
            item.GearIDRange.PublicGearName != Marker(loan.Spec)) return false;
        var aim = new Vector3(shot.VX, shot.VY, shot.VZ);
        reason = "invalid aim direction";
        // Aim must be a unit vector within tolerance. (0.6, 0.8, 0) has a squared length of 1.0
        // and passes, while (1, 1, 0) has 2.0 and fails. A NaN length fails the finiteness test.
        if (!float.IsFinite(aim.sqrMagnitude) || aim.sqrMagnitude is < .9f or > 1.1f) return false;
        var origin = new Vector3(shot.OX, shot.OY, shot.OZ);
        // TrySchedule receives the squared distance from the eye to the claimed origin, and it may
        // defer the shot or set its own reason.
        if (!loan.TrySchedule(shot.Loan, shot.Sequence, Time.time, (origin - agent.EyePosition).sqrMagnitude,
                out delay, out reason)) return false;
        var eye = agent.EyePosition; var clamped = origin; var spread = clamped - eye;
        float reach = spread.magnitude;
        // If geometry lies between the eye and the claimed origin, the grenade starts at the eye
        // instead, so it cannot spawn beyond a wall.
        if (reach > .01f && Grenades.Blocked(eye, spread / reach, reach)) clamped = eye;
        shot.OX = clamped.x; shot.OY = clamped.y; shot.OZ = clamped.z;
        var g = loan.Spec.Grenade!;
        // Speed applies along the normalised aim, with a fixed upward lift added. For aim (0, 0,
        // 1) and speed 20, the velocity is (0, Lift, 20).
        var velocity = aim.normalized * g.Speed + Vector3.up * Grenades.Lift;
        shot.VX = velocity.x; shot.VY = velocity.y; shot.VZ = velocity.z;
        shot.Damage = g.Damage; shot.Radius = g.Radius;
        // -1 marks damage that is not true damage. Otherwise the spec's edge share is sent.
        shot.TrueEdge = g.TrueDamage ? g.EdgeShare : -1;
        return true;
    }

    /// <summary>
    /// Client display of a pod's weapons when it is presented. Each bay gets its own Rack, laid out
    /// sideways by Spread and given a claimable that opens after the pod-contents delay.
    /// </summary>
    internal static void ShowRack(ForgeOrdnance.OrdnancePresentation p)
    {
        // A withdrawal that arrived earlier for this pod cancels the presentation.
        if (UnavailableRacks.Remove((p.SummonerLookup, p.ThrowId))) return;
        var parameters = (HeavyParameters)p.Parameters!;
        var pod = ForgeOrdnance.OrdnanceDelivery.StartPod(p);
        // A pod with fewer bays caps the count. A spec of 2 in a 1-bay pod gives one rack.
        int bayCount = pod is null ? parameters.Spec.Count : Math.Min(parameters.Spec.Count, pod.WeaponBayCount);
        for (var i = 0; i < bayCount; i++)
        {
            // Spread centres the bays: a count of 2 gives offsets of -0.45 and +0.45 metres, and a
            // count of 3 gives -0.9, 0 and 0.9.
            var spawn = p.Position + p.Rotation * Vector3.right * Spread(i, bayCount);
            var rack = new Rack { Summoner = p.SummonerLookup, ThrowId = p.ThrowId, Parameters = parameters,
                Id = p.Definition.Id, Definition = p.Definition, Fallback = spawn, Landing = p.Position,
                Yaw = p.Rotation.eulerAngles.y, Presented = true, Bay = i };
            Racks.Add(rack);
            rack.Pod = pod;
            rack.Claim = AddClaimable(rack, pod, spawn + Vector3.up * .4f,
                ForgeOrdnance.OrdnanceDelivery.PodContentsDelay(p.Arrival));
        }
    }
    /// <summary>Lateral offset, metres from the rack centre, of one weapon. Host arrival and client's own copy must agree on it.</summary>
    static float Spread(int bay, int count) => (bay - (count - 1) * .5f) * .9f;

    /// <summary>
    /// Diagnostic text, one line per rack. A NaN magazine or ammo cost prints as "default".
    /// </summary>
    internal static string Describe() => Racks.Count == 0 ? "no racks"
        : string.Join("\n", Racks.Select(r =>
            $"rack {r.Id} throw {r.ThrowId} bay {r.Bay} ammoRatio={r.Parameters.Spec.AmmoRatio:0.##} magazine={(float.IsNaN(r.Parameters.Spec.Tuning.Magazine)? "default" : r.Parameters.Spec.Tuning.Magazine.ToString("0"))} ammoCost={(float.IsNaN(r.Parameters.Spec.Tuning.AmmoCost)? "default" : r.Parameters.Spec.Tuning.AmmoCost.ToString("0.##"))}" +
            (r.Taken ? " taken" : "")));
    /// <summary>One rack may hold several of a belt-fed weapon; bay keeps each one's pickup and its record distinct.</summary>
    static byte Tag(int bay) => (byte)(7 + bay);
    /// <summary>
    /// Inverse of Tag: tag 7 gives bay 0 and tag 8 gives bay 1. Tag 10 is the withdrawal notice and
    /// is handled before this mapping.
    /// </summary>
    static int BayOf(byte tag) => tag - 7;

    /// <summary>
    /// Binds one rack's claim callbacks. A rack with a pod claims through that pod's bay. Without a
    /// pod, the delivery system places the claimable at a position and opens it after openAfter
    /// seconds.
    /// </summary>
    static ForgeOrdnance.OrdnanceClaimable AddClaimable(Rack rack, ForgeOrdnance.OrdnancePod? pod,
        Vector3 position, float openAfter)
    {
        var spec = new ForgeOrdnance.ClaimableSpec
        {
            Prompt = () => RackPrompt(rack),
            HostCheck = agent => HostCheck(rack, agent),
            Install = claim => Install(rack, claim),
            Cancelled = _ => { if (_phase is Phase.Equipping or Phase.AwaitingCommit) Abort(); },
            HostVerify = agent => Verify(rack, agent),
            Committed = result => Committed(rack, result),
            Opened = () => OpenRack(rack),
            Removed = () => RemoveRack(rack)
        };
        return pod is null
            ? ForgeOrdnance.OrdnanceDelivery.AddClaimable(rack.Summoner, rack.ThrowId, position, openAfter,
                spec, rack.Bay)
            : pod.AddClaimable(rack.Bay, spec);
    }
    /// <summary>Show the weapon once its bay opens: where the bay is, or, without a pod, above landing.</summary>
    static void OpenRack(Rack rack)
    {
        // Runs once per rack: a taken rack or one already showing a model is skipped.
        if (rack.Taken || rack.Look is not null) return;
        var model = ArsenalArt.Weapon(rack.Parameters.Spec.Model);
        if (model is null) return;
        var bay = rack.Pod?.WeaponBayAt(rack.Bay);
        // With a pod bay, the model is spawned there and fitted into the bay. Without one, it
        // floats 15 cm above the fallback point.
        if (bay is { } weaponBay)
        {
            var look = model.Spawn(weaponBay.Position, weaponBay.Rotation, null);
            if (look is null) return;
            rack.Look = weaponBay.Fit(look, ArsenalArt.FrontToForward, out _, out _);
            return;
        }
        var fallback = model.Spawn(rack.Fallback + Vector3.up * .15f, ArsenalArt.FrontToForward, null);
        if (fallback is null) return;
        fallback.name = "ForgeOrdnanceArsenal.Rack";
        rack.Look = fallback;
    }

    // Host
    internal static void HostArrived(ForgeOrdnance.OrdnanceExecution e)
    {
        var summoner = e.SummonerLookup;
        var id = e.ThrowId;
        var p = (HeavyParameters)e.Parameters!;
        // Per-throw overrides replace the ammo ratio, magazine and ammo cost. A key that is absent
        // passes null, which leaves that value as the spec has it.
        if (e.Overrides.Count != 0)
            p = p with
            {
                Spec = p.Spec.WithAmmo(
                    e.Overrides.TryGetValue("AmmoRatio", out var r) ? (float)r : null,
                    e.Overrides.TryGetValue("Magazine", out var m) ? (float)m : null,
                    e.Overrides.TryGetValue("AmmoCost", out var cost) ? (float)cost : null)
            };
        // One record serves every bay, so the same bytes go out under each bay's tag.
        var record = new RackRecord(p.Spec, p.GearId, e.Position.x, e.Position.y, e.Position.z, e.Rotation.eulerAngles.y,
            e.Definition.Id);
        var bytes = Wire.Rack(record);
        // State is sent only once the pod contents would open, matching the delay that clients use
        // in ShowRack.
        ForgeOrdnance.OrdnanceDelivery.HostAfter(ForgeOrdnance.OrdnanceDelivery.PodContentsDelay(e.Arrival), () =>
        {
            var bays = new Dictionary<int, byte[]>();
            for (var bay = 0; bay < p.Spec.Count; bay++)
            {
                // If any bay's state cannot be sent, the whole pod is withdrawn. Its state is
                // cleared, tag 10 is sent with an empty payload, and the pod is reported empty. No
                // claim is opened and HostRacks is not filled.
                if (!ForgeOrdnance.OrdnanceApi.SendState(HeavyWeaponSpec.TypeName, summoner, id, Tag(bay), bytes))
                {
                    ForgeOrdnance.OrdnanceApi.ClearState(HeavyWeaponSpec.TypeName, summoner, id);
                    ForgeOrdnance.OrdnanceApi.SendData(HeavyWeaponSpec.TypeName, summoner, id, 10, []);
                    ForgeOrdnance.OrdnanceDelivery.HostReportPodEmpty(summoner, id);
                    return;
                }
                bays[bay] = bytes;
            }
            // The per-bay record is registered before any claim opens, so RackTaken can find it.
            HostRacks[(summoner, id)] = bays;
            foreach (var bay in bays.Keys)
                ForgeOrdnance.OrdnanceDelivery.HostOpenClaim(summoner, id, bay);
        });
    }

    /// <summary>
    /// Host bookkeeping when one bay is taken. ClearState removes the state of every bay of the
    /// throw, so the remaining bays are sent again.
    /// </summary>
    static void RackTaken(Rack rack)
    {
        var key = (rack.Summoner, rack.ThrowId);
        ForgeOrdnance.OrdnanceApi.ClearState(HeavyWeaponSpec.TypeName, rack.Summoner, rack.ThrowId);
        if (HostRacks.TryGetValue(key, out var bays))
        {
            bays.Remove(rack.Bay);
            foreach (var (bay, bytes) in bays)
                ForgeOrdnance.OrdnanceApi.SendState(HeavyWeaponSpec.TypeName, rack.Summoner, rack.ThrowId, Tag(bay), bytes);
            // The pod is reported empty only when no bay remains, or when the host has no record
            // of the pod at all.
            if (bays.Count != 0) return;
            HostRacks.Remove(key);
        }
        ForgeOrdnance.OrdnanceDelivery.HostReportPodEmpty(rack.Summoner, rack.ThrowId);
    }
    /// <summary>
    /// Host gate before a claim starts. Null allows it, and a string is the refusal shown to the
    /// requester.
    /// </summary>
    static string? HostCheck(Rack rack, Player.PlayerAgent agent)
    {
        // One loan per player: either a marked gear already in the special slot or an entry in the
        // loan book refuses the claim.
        if (HasBorrowedGear(agent) || agent.Owner is not null && Loans.HasLoan(agent.Owner.Lookup))
            return "the requester is already borrowing a heavy weapon";
        // Require throws when the host cannot load the borrowed gear's effects, and that becomes a
        // refusal instead of an exception.
        try { ForgeCore.LoanedGun.Require(BorrowedRange(rack.Parameters)); }
        catch (Exception e)
        {
            Plugin.Logger.ErrorOnce($"Host refused unloaded heavy weapon effects: {e}");
            return "the host has not loaded the heavy weapon's effects";
        }
        return null;
    }

    /// <summary>
    /// True when the player's special slot holds gear whose public name is a heavy-weapon marker.
    /// </summary>
    static bool HasBorrowedGear(Player.PlayerAgent agent) =>
        agent.Owner is not null && Player.PlayerBackpackManager.TryGetBackpack(agent.Owner, out var b) && b is not null &&
        b.TryGetBackpackItem(InventorySlot.GearSpecial, out var item) && item is not null &&
        TryMarker(item.GearIDRange?.PublicGearName, out _);

    // Client
    static void Install(Rack rack, ForgeOrdnance.ClaimInstall claim)
    {
        // Only one loan at a time. A second claim fails at once.
        if (_phase != Phase.None) { claim.Failed(); return; }
        _claim = claim;
        // A throw from BeginLoan before the lease is taken leaves no state behind, and Abort then
        // reports the claim as failed.
        try { BeginLoan(rack.Parameters); }
        catch (Exception e)
        {
            Plugin.Logger.ErrorOnce($"Heavy weapon installation refused: {e}");
            Abort();
        }
    }

    /// <summary>
    /// Host check after the client reports the install. Wait keeps polling while the swap is
    /// unfinished, and only bad launcher numbers refuse.
    /// </summary>
    static ForgeOrdnance.ClaimVerdict Verify(Rack rack, Player.PlayerAgent agent)
    {
        if (!Player.PlayerBackpackManager.TryGetBackpack(agent.Owner, out var b) || b is null ||
            !b.TryGetBackpackItem(InventorySlot.GearSpecial, out var item) || item is null || !item.IsLoaded ||
            item.Instance is null || item.Instance.WasCollected || item.GearIDRange?.PublicGearName != Marker(rack.Parameters.Spec))
            return ForgeOrdnance.ClaimVerdict.Wait;
        var gear = BorrowedRange(rack.Parameters);
        // The checksum must equal the borrowed range rebuilt here from the same offline block, so
        // a client cannot present other gear under the marker.
        if (item.GearIDRange.GetChecksum() != gear.GetChecksum()) return ForgeOrdnance.ClaimVerdict.Wait;
        LauncherLoan? loan = null;
        if (rack.Parameters.Spec.Grenade is not null)
        {
            var ammo = b.AmmoStorage.SpecialAmmo;
            var shaped = EffectiveNumbers(rack.Parameters, gear);
            var rounds = shaped is null ? 0.0 : shaped.Rounds(rack.Parameters.Spec.AmmoRatio, ammo.AmmoMaxCap);
            // The negated tests also reject NaN. For rounds of 0, or NaN from a zero cadence, the
            // claim is refused.
            if (shaped is null || !(rounds > 0.0) || !(rounds <= int.MaxValue))
                return ForgeOrdnance.ClaimVerdict.Refuse("host gear has invalid ammunition or cadence");
            loan = new LauncherLoan(rack.Parameters.Spec, gear.GetChecksum(), (int)rounds, shaped.ShotDelay, Time.time);
        }
        // The launcher loan is parked on the rack until Committed moves it into Launchers.
        rack.PendingLauncher = loan;
        return ForgeOrdnance.ClaimVerdict.Accept(loan?.Identity ?? Guid.Empty);
    }
    /// <summary>Unowned archetype with the host's effective shaping: the numbers a shot would really use on the host.</summary>
    static ArchetypeTuning? EffectiveNumbers(HeavyParameters p, Gear.GearIDRange gear)
    {
        // The archetype is chosen by the gear's category and fire mode. A missing category or an
        // unlisted mode looks up block 0, and a missing block gives null.
        var category = GameDataBlockBase<GearCategoryDataBlock>.GetBlock(gear.GetCompID(Gear.eGearComponent.Category));
        var block = GameDataBlockBase<ArchetypeDataBlock>.GetBlock(category switch
        {
            null => 0,
            _ when (eWeaponFireMode)gear.GetCompID(Gear.eGearComponent.FireMode) == eWeaponFireMode.Semi => category.SemiArchetype,
            _ when (eWeaponFireMode)gear.GetCompID(Gear.eGearComponent.FireMode) == eWeaponFireMode.Burst => category.BurstArchetype,
            _ when (eWeaponFireMode)gear.GetCompID(Gear.eGearComponent.FireMode) == eWeaponFireMode.Auto => category.AutoArchetype,
            _ when (eWeaponFireMode)gear.GetCompID(Gear.eGearComponent.FireMode) == eWeaponFireMode.SemiBurst => category.SemiBurstArchetype,
            _ => 0
        });
        if (block is null) return null;
        var local = Readings(block);
        var tuned = p.Spec.Tuning.Over(local);
        // Tuning layered over the stock readings must pass Valid, or the gear is treated as having
        // no usable numbers.
        return tuned is not null && tuned.Valid() ? tuned : null;
    }
    /// <summary>
    /// Host only, after a host change: rebuilds the launcher loan of a player who already carries a
    /// marked launcher, for a shot whose loan identity is not empty.
    /// </summary>
    static bool TryAdoptLauncher(ulong sender, Guid identity, out LauncherLoan? loan)
    {
        loan = null;
        if (!_adoptLaunchers || !ForgeCore.Session.IsHost || identity == Guid.Empty) return false;
        var agent = ForgeCore.Level.PlayerByLookup(sender);
        if (agent is not { Alive: true } ||
            !Player.PlayerBackpackManager.TryGetBackpack(agent.Owner, out var b) || b is null ||
            !b.TryGetBackpackItem(InventorySlot.GearSpecial, out var item) || item is not {IsLoaded: true, GearIDRange: not null} ||
            !TryMarker(item.GearIDRange.PublicGearName, out var model)) return false;
        foreach (var definition in ForgeOrdnance.OrdnanceApi.Definitions)
        {
            // The first definition with a grenade, the same model and a matching checksum is used.
            // Later matches are never reached.
            if (definition.Parameters is not HeavyParameters p || p.Spec.Grenade is null || p.Spec.Model != model) continue;
            var node = BorrowedRange(p);
            if (node.GetChecksum() != item.GearIDRange.GetChecksum()) continue;
            var shaped = EffectiveNumbers(p, node);
            if (shaped is null) continue;
            // Rounds are the whole shots left in the pack plus one magazine. A pack of 47 at a
            // cost of 10 gives 4.7, floored to 4, and with a magazine of 6 that makes 10.
            var inventory = b.AmmoStorage.SpecialAmmo.AmmoInPack / shaped.AmmoCost;
            var rounds = Math.Floor(inventory) + shaped.Magazine;
            // Invalid rounds stop the search instead of trying further definitions.
            if (!(rounds > 0) || !(rounds <= int.MaxValue)) return false;
            loan = Launchers[sender] = new LauncherLoan(p.Spec, node.GetChecksum(), (int)rounds, shaped.ShotDelay, Time.time, identity);
            AdoptedLaunchers.Add(sender);
            return true;
        }
        return false;
    }
    /// <summary>
    /// Called when a claim is committed. On the host it settles the loan book, launcher and rack
    /// state, the rack model is removed, and the local claimer moves to Active.
    /// </summary>
    static void Committed(Rack rack, ForgeOrdnance.ClaimResult result)
    {
        if (ForgeCore.Session.IsHost)
        {
            Loans.Commit(rack.Summoner, rack.ThrowId, result.Player, result.Attempt);
            // The launcher built in Verify becomes live only now, so AuthorizeGrenade rejects
            // shots during the install.
            if (rack.PendingLauncher is not null) Launchers[result.Player] = rack.PendingLauncher;
            rack.PendingLauncher = null;
            RackTaken(rack);
        }
        Destroy(rack.Look);
        rack.Look = null;
        // Only the claimer whose install reached AwaitingCommit becomes Active. Any other commit,
        // or a late one, changes nothing locally.
        if (!result.Ours || _phase != Phase.AwaitingCommit) return;
        // The commit token is kept as the launcher identity, which TryAdoptLauncher matches
        // against after a host change.
        _launcherIdentity = result.Token;
        _phase = Phase.Active;
        _loan = new HeavyLoan(Time.time);
        if (ForgeCore.Players.Local is { } agent)
            ArsenalAudio.PlayAttached(ArsenalAudio.Cue.Handover, agent.gameObject, (int)agent.DimensionIndex,
                agent.IsLocallyOwned);
    }
    /// <summary>Host end of the loan bookkeeping.</summary>
    internal static void OnLoanNotice(ulong sender, LoanNotice m)
    {
        // Ignores notices off the host, from senders that are not players, or with undefined
        // actions.
        if (!ForgeCore.Session.IsHost || !ArsenalNetwork.Channel.IsPlayer(sender) ||
            !Enum.IsDefined(typeof(LoanAction), m.Action)) return;
        if (m.Action == LoanAction.Stashed)
        {
            Loans.Stash(m.Summoner, m.ThrowId, sender, m.Attempt);
            return;
        }

        // A returned weapon drops the launcher when the loan book releases the loan or when the
        // sender's launcher was adopted. Release runs first, so the adopted entry is removed only
        // if Release returns false.
        if (Loans.Release(m.Summoner, m.ThrowId, sender, m.Attempt) ||
            AdoptedLaunchers.Remove(sender)) Launchers.Remove(sender);
    }
    /// <summary>
    /// Client side of rack state: tag 10 withdraws a pod, and tags 7 and 8 carry one bay's record.
    /// </summary>
    internal static void OnData(ForgeOrdnance.OrdnancePayloadData d)
    {
        // A withdrawal must have an empty payload. Any matching rack is withdrawn and removed,
        // iterating backwards because removal shrinks the list.
        if (d.Tag == 10)
        {
            if (d.Data.Length != 0) return;
            bool unseen = true;
            for (int i = Racks.Count - 1; i >= 0; i--)
                if (Racks[i].Summoner == d.SummonerLookup && Racks[i].ThrowId == d.ThrowId)
                {
                    var gone = Racks[i];
                    unseen &= !gone.Presented; gone.Claim?.Withdraw(); RemoveRack(gone);
                }
            // If nothing had been presented for the pod yet, the withdrawal is remembered so a
            // later ShowRack does not show it.
            if (unseen) UnavailableRacks.Add((d.SummonerLookup, d.ThrowId));
            return;
        }
        var bay = BayOf(d.Tag);
        // Only bays 0 and 1 are accepted.
        if (bay < 0 || bay >= 2) return;
        if (!Wire.TryRack(d.Data, out var record))
        {
            // An undecodable record is dropped. It is logged only when the payload names a model
            // hash this install lacks.
            if (Wire.UnknownRackModel(d.Data, out var hash))
                Plugin.Logger.Error($"A heavy weapon rack was dropped: its model hash {hash:x8} is not one of this install's heavy weapon models (the host's heavy weapon packs must be installed here too).");
            return;
        }
        var rack = Racks.Find(r => r.Summoner == d.SummonerLookup && r.ThrowId == d.ThrowId && r.Bay == bay);
        // A new bay builds a rack from state. An existing one takes the host's parameters, which
        // may carry overrides.
        if (rack is null) RackFromState(d, record, bay);
        else rack.Parameters = new HeavyParameters(record.Spec, record.GearId);
    }
    static void RemoveRack(Rack rack)
    {
        Destroy(rack.Look);
        rack.Look = null;
        Racks.Remove(rack);
    }

    // Joiner
    static void RackFromState(ForgeOrdnance.OrdnancePayloadData d, in RackRecord r, int bay)
    {
        // A joiner rebuilds the rack's position from the recorded landing and yaw, using the same
        // Spread the host used.
        var landing = new Vector3(r.X, r.Y, r.Z);
        var pod = ForgeOrdnance.OrdnanceDelivery.FindPod(d.SummonerLookup, d.ThrowId);
        int bayCount = pod is null ? r.Spec.Count : Math.Min(r.Spec.Count, pod.WeaponBayCount);
        var fallback = landing + Quaternion.Euler(0, r.Yaw, 0) * Vector3.right * Spread(bay, bayCount);
        var rack = new Rack { Summoner = d.SummonerLookup, ThrowId = d.ThrowId, Parameters = new HeavyParameters(r.Spec, r.GearId),
            Id = r.Id, Fallback = fallback, Landing = landing, Yaw = r.Yaw, Bay = bay };
        Racks.Add(rack);
        rack.Pod = pod;
        // The claimable opens at once with no delay, because the state already arrived after the
        // host's pod-contents delay. A pod-less rack shows its model now, since no bay will open.
        rack.Claim = AddClaimable(rack, pod, fallback + Vector3.up * .4f, 0f);
        if (pod is null) OpenRack(rack);
    }

    /// <summary>
    /// Per-frame driver. Host loan reconciliation and pending openings come first, then the local
    /// loan, then a throttled skin scan.
    /// </summary>
    internal static void Tick(float now)
    {
        if (ForgeCore.Session.IsHost && Loans.Any) Loans.ReconcileLoans(HostLoanStillPresent, ReleaseHostLoan);
        if (HostOpenPending.Count != 0 && ForgeCore.Session.IsHost) OpenAdopted();
        // Any exception in the loan machine aborts the loan instead of leaving it stuck mid-phase.
        try { LocalLoan(now); }
        catch (Exception e)
        {
            Plugin.Logger.ErrorOnce($"Heavy weapon loan failed: {e}");
            Abort();
        }

        // Skins are rescanned at most every SkinScanSeconds.
        if (now < _nextSkinScan) return;
        _nextSkinScan = now + SkinScanSeconds;
        try { ScanSkins(); }
        catch (Exception e) { Plugin.Logger.ErrorOnce("arsenal-heavy-look-failed", $"heavy weapon look update failed: {e}"); }
    }

    /// <summary>
    /// Builds the claim prompt for a rack and caches its text until the rack, phase, language
    /// version or refusing lease changes.
    /// </summary>
    static ForgeOrdnance.ClaimPrompt RackPrompt(Rack rack)
    {
        // A lease on top of the slot that is not this loan's own lease refuses the pickup and
        // supplies its own reason.
        var refusal = Slot.Top is { } top && !ReferenceEquals(top, _lease) ? top : null;
        if (!ReferenceEquals(_promptRack, rack) || _promptPhase != _phase ||
            _promptLanguage != ArsenalText.Version || !ReferenceEquals(_promptRefusal, refusal))
        {
            _promptRack = rack; _promptPhase = _phase;
            _promptLanguage = ArsenalText.Version;
            _promptRefusal = refusal;
            _promptText = refusal is not null ? ArsenalText.T("rack.slotTaken", refusal.Refusal) :
                _phase == Phase.None ? ArsenalText.T("rack.pickUp",
                    rack.Definition is { } definition ? ForgeOrdnance.OrdnanceApi.DisplayName(definition) : ArsenalText.DisplayName(rack.Id)) : ArsenalText.T("rack.inHand");
            // The key hint and the enabled flag appear only when nothing refuses the claim and no
            // loan is running.
            _promptKey = refusal is null && _phase == Phase.None
                ? $"[{ForgeUI.UIKitKeys.Binding(InputAction.Use, "E")}]" : "";
        }
        return new ForgeOrdnance.ClaimPrompt(_promptText, _promptKey, refusal is null && _phase == Phase.None);
    }


    static ForgeCore.SpecialSlot Slot => ForgeCore.Gear.SpecialSlot;
    /// <summary>
    /// Throws when the offline gear block is gone. BeginLoan and HostCheck rely on that throw to
    /// refuse.
    /// </summary>
    static Gear.GearIDRange BorrowedRange(HeavyParameters p)
    {
        // The block's own wire form and exact checksum, with only the marker changed.
        var block = GameDataBlockBase<PlayerOfflineGearDataBlock>.GetBlock(p.GearId) ?? throw new InvalidOperationException($"Offline gear block {p.GearId} is gone.");
        return new Gear.GearIDRange(block.GearJSON) { PublicGearName = Marker(p.Spec) };
    }

    /// <summary>
    /// Fixed order of the twelve numbers that ArchetypeTuning reads. Pierce reads 0 when the block
    /// is not piercing, whatever its limit.
    /// </summary>
    static ArchetypeTuning Readings(ArchetypeDataBlock b) => new(new[]
    {
        b.Damage, b.ShotDelay, b.SpecialCooldownTime, b.SpecialChargetupTime, b.DefaultClipSize,
        b.DefaultReloadTime, b.PrecisionDamageMulti, b.StaggerDamageMulti,
        b.PiercingBullets ? b.PiercingDamageCountLimit : 0, b.CostOfBullet, b.DamageFalloff.x, b.DamageFalloff.y
    });
    /// <summary>
    /// Applies the spec's recoil and tuning to a held weapon and returns the effective numbers, or
    /// null without an archetype.
    /// </summary>
    static ArchetypeTuning? Tune(Gear.BulletWeapon weapon, HeavyWeaponSpec spec)
    {
        var archetype = weapon.m_archeType;
        var source = archetype?.m_archetypeData;
        if (archetype is null || source is null)
        {
            Plugin.Logger.ErrorOnce("The heavy weapon has no archetype; its factory settings cannot be applied.");
            return null;
        }
        Kick(weapon, spec);
        var local = Readings(source);
        var effective = spec.Tuning.Over(local);
        // With no tuning, the stock block stays in place and its readings are returned as
        // effective.
        if (spec.Tuning.IsEmpty) return effective;

        // The copy is keyed by its numbers, so two racks with the same shaping reuse one block.
        var template = $"{Marker(spec)}|{source.persistentID}|{effective.Key}";
        if (!OwnBlocks.TryGetValue(template, out var own))
        {
            own = ForgeCore.Gear.CopyArchetype(source);
            own.Damage = effective.Damage;
            own.ShotDelay = effective.ShotDelay;
            own.SpecialCooldownTime = effective.Cooldown;
            own.SpecialChargetupTime = effective.Chargeup;
            own.DefaultClipSize = (int)effective.Magazine;
            own.DefaultReloadTime = effective.Reload;
            own.PrecisionDamageMulti = effective.Precision;
            own.StaggerDamageMulti = effective.Stagger;
            own.PiercingBullets = effective.Pierce > 0;
            if (effective.Pierce > 0) own.PiercingDamageCountLimit = (int)effective.Pierce;
            own.CostOfBullet = effective.AmmoCost;
            own.DamageFalloff = new Vector2(effective.FalloffStart, effective.FalloffEnd);
            OwnBlocks[template] = own;
        }
        archetype.m_archetypeData = own;
        weapon.ArchetypeData = own;
        // Reading both references back confirms that the game kept the copied block. A mismatch is
        // only logged.
        if (archetype.m_archetypeData is null || weapon.ArchetypeData is null ||
            !Readings(archetype.m_archetypeData).SameAs(effective) ||
            !Readings(weapon.ArchetypeData).SameAs(effective))
            Plugin.Logger.ErrorOnce("The heavy weapon's archetype did not read back with its factory settings.");
        return effective;
    }

    // Recoil is a scaled copy of the weapon's recoil block, set on both the weapon and its archetype.
    static void Kick(Gear.BulletWeapon weapon, HeavyWeaponSpec spec)
    {
        // A scale of 1 keeps the game's recoil untouched.
        if (spec.RecoilScale == 1) return;
        var archetype = weapon.m_archeType;
        var key = $"{Marker(spec)}|{spec.GearId?.ToString() ?? spec.GearName}|{spec.RecoilScale}";
        if (!OwnRecoil.TryGetValue(key, out var scaled))
        {
            var source = archetype?.m_recoilData ?? weapon.RecoilData;
            if (source is null) { Plugin.Logger.ErrorOnce("arsenal-heavy-recoil-missing", "the heavy weapon has no recoil block; it kicks as the game's gun does."); return; }
            OwnRecoil[key] = scaled = ForgeCore.Gear.ScaledRecoil(source, spec.RecoilScale);
        }
        weapon.RecoilData = scaled;
        if (archetype is not null) archetype.m_recoilData = scaled;
    }

    /// <summary>
    /// Starts a local loan. The checks and Require run before any state changes, so a throw from
    /// them leaves nothing to undo.
    /// </summary>
    static void BeginLoan(HeavyParameters p)
    {
        if (_phase != Phase.None) throw new InvalidOperationException("This player already holds a loan.");
        if (Slot.Taken) throw new InvalidOperationException($"The special slot is lent to {Slot.Top!.Owner}.");
        if (!ForgeCore.LoanedGun.TryLocalSpecial(out _, out var special) ||
            special.GearIDRange is null || !special.IsLoaded)
            throw new InvalidOperationException("The original special slot is not ready.");
        var range = BorrowedRange(p);
        ForgeCore.LoanedGun.Require(range);
        var original = special.GearIDRange;
        // The lease is taken before the original is remembered and leaves the slot, so Abort and
        // End can find what is owed back.
        _lease = Slot.Take(Plugin.Id, () => ArsenalText.T("rack.inHand"));
        Slot.Remember(original.ToJSON(), original.GetChecksum());
        ForgeCore.LoanedGun.OwnLeaves();
        _expected = range;
        _lent = p;
        _phase = Phase.Equipping;
        _phaseStarted = Time.time;
        ForgeCore.LoanedGun.Equip(range);
    }

    /// <summary>
    /// Sends a loan notice for the current claim. The host handles it directly under its own
    /// lookup, and a client sends it to the master.
    /// </summary>
    static void SendLoan(LoanAction action)
    {
        if (_claim is null || SNet.LocalPlayer is null) return;
        var notice = new LoanNotice { Summoner = _claim.Summoner, ThrowId = _claim.ThrowId,
            Attempt = _claim.Attempt, Action = action };
        if (ForgeCore.Session.IsHost) OnLoanNotice(SNet.LocalPlayer.Lookup, notice);
        else if (SNet.Master is not null) ArsenalNetwork.ToHost("Loan", notice);
    }

    /// <summary>
    /// Local loan phase machine, run each tick. Suspension is handled first, then waits that do not
    /// need the agent, then the per-phase work on the special-slot item.
    /// </summary>
    static void LocalLoan(float now)
    {
        if (_phase == Phase.None) return;
        // A suspended lease parks the loan. Once the lease is no longer suspended but still
        // parked, Resume brings it back.
        if (_lease is { Suspended: true })
        {
            Suspend(now);
            if (_lease!.Parked) return;
        }
        else if (_lease is { Parked: true }) Resume(now);
        // Until the checkpoint settles, the Reconciling timeout keeps restarting, so the timeout
        // counts only from settlement.
        if (_phase == Phase.Reconciling && !ForgeCore.Checkpoint.Settled) { _phaseStarted = now; return; }
        if (ForgeCore.Players.Local is not { } agent || agent.WasCollected)
        {
            if (_phase == Phase.Reconciling && now - _phaseStarted > SwapTimeout)
            {
                Plugin.Logger.ErrorOnce("Checkpoint special weapon did not finish assembling; restoring the saved original weapon.");
                Return();
            }
            return;
        }

        // A stuck install or commit throws, and Tick turns that into Abort.
        if (_phase is Phase.Equipping or Phase.AwaitingCommit && now - _phaseStarted > SwapTimeout)
            throw new InvalidOperationException("Heavy weapon installation/commit timed out.");
        // A return pending past the timeout asks for the own weapon again instead of failing.
        if (_phase == Phase.Returning && now - _phaseStarted > SwapTimeout)
        {
            Plugin.Logger.ErrorOnce("Special weapon restoration is still pending; retrying.");
            _returnRequested = false;
            _phaseStarted = now;
        }
        if (_phase == Phase.Returning && !_returnRequested) RequestReturn();
        if (!ForgeCore.LoanedGun.TryLocalSpecial(out var backpack, out var item))
        {
            if (_phase == Phase.Reconciling && now - _phaseStarted > SwapTimeout)
            {
                Plugin.Logger.ErrorOnce("Checkpoint special weapon did not finish assembling; restoring the saved original weapon.");
                Return();
            }
            return;
        }
        var inSlot = item.GearIDRange?.PublicGearName;
        // Gear parts are finished a few per frame only while a weapon is being put in the slot.
        if (_phase is Phase.Equipping or Phase.Returning)
            ForgeCore.LoanedGun.FinishParts(item, PartsPerFrame);
        Gear.BulletWeapon heavy = null!;
        var ready = ForgeCore.LoanedGun.Settled(item, ref heavy);
        if (_phase == Phase.Reconciling)
        {
            if (!ready)
            {
                if (now - _phaseStarted > SwapTimeout)
                {
                    Plugin.Logger.ErrorOnce("Checkpoint special weapon did not finish assembling; restoring the saved original weapon.");
                    Return();
                }
                return;
            }
            // After a checkpoint, a marked weapon in the slot is given back. If the player's own
            // weapon is there, it is marked returned and the loan ends.
            if (TryMarker(inSlot, out _)) { Return(); return; }
            if (item.GearIDRange?.GetChecksum() == Slot.Own?.Checksum) Slot.OwnReturned();
            End();
            return;
        }
        switch (_phase)
        {
            case Phase.Equipping:
                // A dead player who was re-equipping from a stash aborts instead of receiving the
                // weapon.
                if (!agent.Alive && _heavyStash is not null) { Abort(); return; }
                if (ready && inSlot == Marker(_lent!.Spec) && item.GearIDRange.GetChecksum() == _expected!.GetChecksum())
                {
                    ScanSkins();
                    // If the gun is not skinned yet and its model is still loading, tuning waits
                    // up to ModelWait so the look can attach first.
                    if (!Skins.ContainsKey(heavy.Pointer) && ArsenalArt.Weapon(_lent.Spec.Model) is { Ready: false })
                    {
                        if (now - _phaseStarted < ModelWait) return;
                    }
                    var stash = _heavyStash;
                    var shaped = Tune(heavy, _lent.Spec);
                    if (shaped is not null)
                        ForgeCore.Gear.SetLocalAmmoType(Player.AmmoType.Special, shaped.AmmoCost, (int)shaped.Magazine);
                    // A stash restores its pool and clip. A fresh loan gives the ammo ratio times
                    // the special cap, and either the tuned magazine or the weapon's max clip. A
                    // ratio of 0.5 with a cap of 200 gives a pool of 100.
                    if (!ForgeCore.Gear.WriteLocalAmmo(Player.AmmoType.Special, heavy,
                            stash?.Pool ?? _lent.Spec.AmmoRatio * backpack.AmmoStorage.SpecialAmmo.AmmoMaxCap,
                            stash?.Clip ?? (_lent.Spec.Tuning.IsEmpty || shaped is null
                                ? heavy.GetMaxClip()
                                : (int)shaped.Magazine)))
                            Plugin.Logger.ErrorOnce("The heavy weapon's ammunition did not read back as written.");
                    // Makes the player wield the special slot once the weapon is ready.
                    agent.Sync.WantsToWieldSlot(InventorySlot.GearSpecial, false);
                    // An unstash needs no new commit: it goes straight back to Active with a
                    // switch cooldown.
                    if (stash is not null)
                    {
                        _heavyStash = null; _loan = new HeavyLoan(now);
                        _switchReadyAt = now + SwitchCooldown; _phase = Phase.Active; return;
                    }
                    _phase = Phase.AwaitingCommit;
                    _claim?.Installed();
                }
                break;
            case Phase.AwaitingCommit:
                if (!agent.Alive)
                    Abort();
                break;
            case Phase.Active:
                // A special slot no longer holding the marker means the weapon left by another
                // route, so the host is told it was returned.
                if (inSlot != Marker(_lent!.Spec)) { SendLoan(LoanAction.Returned); End(); }
                else if (ready)
                {
                    var drop = ArsenalKeys.Drop.Pressed && FocusStateManager.CurrentState == eFocusState.FPS;
                    // Update reports a non-default value when the loan must end, for example on a
                    // drop press, when out of ammo or on death, and the own weapon is then
                    // restored.
                    if (_loan!.Update(now, heavy.GetCurrentClip(), backpack.AmmoStorage.SpecialAmmo.BulletsInPack,
                            drop, !agent.Alive) != default) Return();
                    else if (SwitchPressed(agent, heavy, now)) Stash(backpack, heavy, now);
                }
                break;
            case Phase.Stashed:
                if (!agent.Alive || ArsenalKeys.Drop!.Pressed && FocusStateManager.CurrentState == eFocusState.FPS)
                {
                    SendLoan(LoanAction.Returned); End();
                }
                else if (ready)
                {
                    // While Stashed, a marked weapon in the slot is wrong and is sent back. A slot
                    // that holds neither the marker nor the own checksum ends the loan.
                    if (TryMarker(inSlot, out _)) Return();
                    else if (item.GearIDRange.GetChecksum() != Slot.Own?.Checksum)
                    {
                        SendLoan(LoanAction.Returned); End();
                    }
                    else if (_resumeInHand)
                    {
                        _resumeInHand = false; Unstash(now);
                    }
                    else if (SwitchPressed(agent, heavy, now)) Unstash(now);
                }
                break;
            case Phase.Returning:
                var own = Slot.Own;
                // The return is complete only when the own weapon is settled with its remembered
                // checksum. Its remembered pool and clip are written back.
                if (own is not null && ready && !TryMarker(inSlot, out _) &&
                    item.GearIDRange.GetChecksum() == own.Checksum)
                {
                    if (!ForgeCore.Gear.WriteLocalAmmo(Player.AmmoType.Special, heavy, own.Pool, own.Clip))
                        Plugin.Logger.ErrorOnce("The special weapon's ammunition did not read back as written.");
                    Slot.OwnReturned();
                    // A stashed heavy weapon stays on loan, so the host is told it is stashed, not
                    // returned.
                    if (_heavyStash is not null)
                    {
                        agent.Sync.WantsToWieldSlot(InventorySlot.GearSpecial, false);
                        _phase = Phase.Stashed; _switchReadyAt = now + SwitchCooldown;
                        SendLoan(LoanAction.Stashed);
                    }
                    else { SendLoan(LoanAction.Returned); End(); }
                }
                break;
        }
    }
    /// <summary>While another holder has the special slot, the loan parks: a heavy weapon in hand keeps its
    /// ammunition in the stash and the host is told it is stashed.</summary>
    static void Suspend(float now)
    {
        // Phase handling while the lease is suspended. Phases without a case here stay as they
        // are.
        switch (_phase)
        {
            case Phase.Suspended:
                // While parked with the heavy weapon in hand, the stash is refreshed each tick
                // from the live pool and clip.
                if (_suspendedInHand && HeavyInSlot(out var parkedPack, out var parkedHeavy))
                    _heavyStash = new AmmoStash(parkedPack.AmmoStorage.SpecialAmmo.AmmoInPack, parkedHeavy.GetCurrentClip());
                return;
            case Phase.Reconciling:
                _lease!.Parked = true; return;
            case Phase.Active:
                // Parking waits until the heavy weapon is actually in the slot. Until then the
                // phase stays Active and the next tick tries again.
                if (!HeavyInSlot(out var backpack, out var held)) return;
                _heavyStash = new AmmoStash(backpack.AmmoStorage.SpecialAmmo.AmmoInPack, held.GetCurrentClip());
                _suspendedInHand = true; SendLoan(LoanAction.Stashed); break;
            case Phase.Stashed:
                _suspendedInHand = false; break;   // The host already holds the weapon.
            default:
                return;
        }
        _phase = Phase.Suspended; _lease!.Parked = true;
    }

    /// <summary>
    /// The lease is unparked and the timeout restarts. Only a Suspended loan changes phase.
    /// </summary>
    static void Resume(float now)
    {
        _lease!.Parked = false; _phaseStarted = now;
        if (_phase != Phase.Suspended) return;
        // A loan parked in hand comes back as Stashed, with _resumeInHand set so the next settled
        // tick re-equips it.
        _phase = Phase.Stashed; _resumeInHand = _suspendedInHand; _suspendedInHand = false;
        _switchReadyAt = now + SwitchCooldown;
    }

    /// <summary>
    /// True when the local special slot holds a loaded, marked bullet weapon that is still alive.
    /// It is returned with the backpack.
    /// </summary>
    static bool HeavyInSlot(out Player.PlayerBackpack backpack, out Gear.BulletWeapon heavy)
    {
        heavy = null!;
        if (!ForgeCore.LoanedGun.TryLocalSpecial(out backpack, out var item) || !item.IsLoaded ||
            !TryMarker(item.GearIDRange?.PublicGearName, out _)) return false;
        var weapon = item.Instance?.TryCast<Gear.BulletWeapon>();
        if (weapon is null || weapon.WasCollected) return false;
        heavy = weapon;
        return true;
    }

    static void Return()
    {
        // With no remembered own weapon there is nothing to restore, so the loan just ends.
        if (Slot.Own is null) { End(); return; }
        if (ForgeCore.Players.Local is { WasCollected: false } agent)
        {
            ArsenalAudio.PlayReturn(agent.gameObject, (int)agent.DimensionIndex);
            StrikeBursts.ReturnGlow(agent, Time.time);
        }
        _phase = Phase.Returning; _phaseStarted = Time.time; _returnRequested = false;
        RequestReturn();
    }

    /// <summary>
    /// Switch input counts only after the cooldown, when not reloading, in first-person focus, with
    /// the special slot wielded, and on the frame the secondary-weapon button goes down.
    /// </summary>
    static bool SwitchPressed(Player.PlayerAgent agent, Gear.BulletWeapon weapon, float now) =>
        now >= _switchReadyAt && !weapon.IsReloading && FocusStateManager.CurrentState == eFocusState.FPS &&
        agent.Inventory?.WieldedItem?.ItemDataBlock?.inventorySlot == InventorySlot.GearSpecial &&
        InputMapper.GetButtonDown(InputAction.Weapon_Secondary, eFocusState.FPS);

    /// <summary>
    /// Stash keeps the heavy weapon's ammo, tells the host, and restores the own weapon. Returning
    /// then lands in Stashed because a stash exists.
    /// </summary>
    static void Stash(Player.PlayerBackpack backpack, Gear.BulletWeapon heavy, float now)
    {
        _heavyStash = new AmmoStash(backpack.AmmoStorage.SpecialAmmo.AmmoInPack, heavy.GetCurrentClip());
        SendLoan(LoanAction.Stashed);
        _phase = Phase.Returning; _phaseStarted = now; _returnRequested = false;
        RequestReturn();
    }

    /// <summary>
    /// Re-equips the same borrowed range. Equipping then sees the stash and skips the claim.
    /// </summary>
    static void Unstash(float now)
    {
        var range = _expected!;
        ForgeCore.LoanedGun.Require(range);
        ForgeCore.LoanedGun.OwnLeaves();
        _phase = Phase.Equipping; _phaseStarted = now;
        ForgeCore.LoanedGun.Equip(range);
    }

    /// <summary>
    /// _returnRequested is set only when EquipOwn accepts the request, so LocalLoan retries
    /// otherwise.
    /// </summary>
    static void RequestReturn()
    {
        if (ForgeCore.LoanedGun.EquipOwn()) _returnRequested = true;
    }

    /// <summary>
    /// Unwinds a failed or cancelled loan. A loan parked under a suspended lease is given up.
    /// Otherwise the own weapon is restored first when it is away.
    /// </summary>
    static void Abort()
    {
        if (_lease is { Suspended: true })
        {
            Plugin.Logger.ErrorOnce("Heavy weapon loan failed while another plugin held the special slot; the heavy weapon is given up.");
            SendLoan(LoanAction.Returned);
            End();
            return;
        }
        // The own weapon is owed only when this loan took a lease and the remembered weapon is out
        // of the slot.
        var owedOwn = _lease is not null && Slot.OwnAway && Slot.Own is not null;
        _phase = owedOwn ? Phase.Returning : Phase.None;
        // A failed unstash has a stash and no claim in progress, so Failed is reported only for a
        // fresh install.
        if (_heavyStash is null) _claim?.Failed();
        if (!owedOwn) { End(); return; }
        _phaseStarted = Time.time; _returnRequested = false;
        try { RequestReturn(); }
        catch (Exception e) { Plugin.Logger.ErrorOnce($"Original special weapon restoration remains pending: {e}"); }
    }

    static void End()
    {
        var lease = _lease;
        // The swap ends only under a lease that is not suspended, because while suspended another
        // holder owns the slot.
        if (lease is { Suspended: false }) ForgeCore.LoanedGun.EndSwap();
        Reset();
        lease?.Dispose();
        // With no lease left on the slot, an own weapon still marked away is cleared.
        if (!Slot.Taken && Slot.OwnAway) Slot.OwnReturned();
    }

    static void Reset()
    {
        _phase = Phase.None; _lent = null; _launcherIdentity = Guid.Empty; _lease = null; _suspendedInHand = _resumeInHand = false; _expected = null; _loan = null; _heavyStash = null; _switchReadyAt = 0; _returnRequested = false; _claim = null;
    }

    // Wearer
    internal static void Subscribe()
    {
        // Both hooks skin a marked gun as soon as its parts spawn or it is wielded, without
        // waiting for the periodic scan.
        ForgeCore.GameHooks.GearPartsSpawned.After((parts, _) => SkinAtOnce(parts));
        ForgeCore.GameHooks.BulletWeaponWielded.After((weapon, _) => SkinAtOnce(weapon.GearPartHolder));
    }
    static void SkinAtOnce(Gear.GearPartHolder parts)
    {
        try
        {
            // Skinning needs the loaded bundle, no existing mount, a marker name, and both hand
            // nodes and a muzzle on the gun.
            if (parts is not null && ArsenalArt.Bundle is not null && ForgeVisual.GunMount.Of(parts) is null &&
                TryMarker(parts.GearIDRange?.PublicGearName, out var heavy))
            {
                var gear = parts.GetComponentInParent<ItemEquippable>();
                if (gear is not null)
                {
                    var skeleton = ForgeVisual.GunNodes.Of(parts, gear);
                    if (skeleton.RightHand is not null && skeleton.LeftHand is not null && skeleton.Muzzle is not null)
                        Skin(gear, heavy);
                }
            }
        }
        catch (Exception e) { Plugin.Logger.ErrorOnce("arsenal-heavy-look-failed", $"heavy weapon look update failed: {e}"); }
    }
    static void ScanSkins()
    {
        if (ArsenalArt.Bundle is null) return;
        PruneSkins();
        ForgeCore.Players.Each(info => ScanSkin(info.Agent));
    }
    /// <summary>
    /// Skins or refreshes one player's marked special weapon. A gun already skinned is refreshed
    /// instead of mounted again.
    /// </summary>
    static void ScanSkin(Player.PlayerAgent player)
    {
        if (player.Owner is null || !Player.PlayerBackpackManager.TryGetBackpack(player.Owner, out var b) || b is null ||
            !b.TryGetBackpackItem(InventorySlot.GearSpecial, out var item) || item is not { IsLoaded: true }) return;
        if (!TryMarker(item.GearIDRange?.PublicGearName, out var heavy)) return;
        var gear = item.Instance;
        if (gear is null || gear.WasCollected) return;
        if (Skins.TryGetValue(gear.Pointer, out var worn))
        {
            worn.Gun.Refresh();
            return;
        }
        Skin(gear, heavy);
    }
    /// <summary>
    /// True only while the mounted look is alive. The model is then the heavy-weapon id stored at
    /// skinning.
    /// </summary>
    internal static bool TryWornModel(IntPtr pointer, out string model)
    {
        if (Skins.TryGetValue(pointer, out var worn) && worn.Gun.Alive) { model = worn.Heavy; return true; }
        model = ""; return false;
    }
    /// <summary>Held length of a player's wielded weapon for the animation clamp: the worn heavy weapon's shown
    /// length, else the stock maximum.</summary>
    internal static float HeldLength(ulong player)
    {
        var item = ForgeCore.Level.PlayerByLookup(player)?.Inventory?.WieldedItem;
        return item is not null && Skins.TryGetValue(item.Pointer, out var worn) && worn.Gun.Alive
            ? worn.Gun.Hold.ShownLength : ForgeVisual.GunMount.Rules.LengthMax;
    }
    /// <summary>
    /// Dead mounts are collected first and removed afterwards, since a dictionary cannot change
    /// while it is enumerated.
    /// </summary>
    static void PruneSkins()
    {
        if (Skins.Count == 0) return;
        List<IntPtr>? dead = null;
        foreach (var (pointer, worn) in Skins)
            if (!worn.Gun.Alive) (dead ??= []).Add(pointer);
        if (dead is not null) foreach (var p in dead) Skins.Remove(p);
    }
    /// <summary>
    /// Mounts the heavy model on a gear item when the model is ready and the gun has a part holder
    /// without a mount. A failed mount leaves the game's gun visible.
    /// </summary>
    static void Skin(Item gear, string heavy)
    {
        var model = ArsenalArt.Weapon(heavy);
        if (model is not { Ready: true }) return;
        var parts = gear.TryCast<ItemEquippable>()?.GearPartHolder;
        if (parts is null)
        {
            Plugin.Logger.ErrorOnce($"The {heavy} in a player's hands has no gear part holder, so it shows the game's gun.");
            return;
        }
        if (ForgeVisual.GunMount.Of(parts) is not null) return;
        try { Skins[gear.Pointer] = new WornLook { Gun = ForgeVisual.GunMount.Create(parts, model.Prefab, Mount), Heavy = heavy }; }
        catch (Exception e) { Plugin.Logger.ErrorOnce($"The {heavy} model could not go on the game's gun, which shows instead: {e}"); }
    }

    static void Destroy(GameObject? root)
    {
        if (root is not null && !root.WasCollected) UnityEngine.Object.Destroy(root);
    }

    /// <summary>
    /// Host test used by loan reconciliation. An unknown player ends the loan, while a backpack or
    /// slot that is not ready keeps it. Otherwise the loan book judges from whether the marker is
    /// present.
    /// </summary>
    static bool HostLoanStillPresent(ulong player)
    {
        if (ForgeCore.Level.PlayerByLookup(player) is not { } agent) return false;
        if (!Player.PlayerBackpackManager.TryGetBackpack(agent.Owner, out var backpack) || backpack is null)
            return true;
        if (!backpack.TryGetBackpackItem(InventorySlot.GearSpecial, out var item) || item is not { IsLoaded: true } ||
            item.GearIDRange is null) return true;
        return Loans.Observe(player, TryMarker(item.GearIDRange.PublicGearName, out _));
    }
    static void ReleaseHostLoan(ulong player) => Launchers.Remove(player);

    /// <summary>
    /// Re-bases host-side state after a host change. Everything host-only is cleared, launchers
    /// become adoptable, and unfinished installs abort. On the new host, remaining racks are
    /// re-announced.
    /// </summary>
    static void HostChanged()
    {
        UnavailableRacks.Clear(); HostRacks.Clear(); HostOpenPending.Clear();
        Launchers.Clear(); AdoptedLaunchers.Clear();
        _adoptLaunchers = true;
        _promptRack = null; _promptText = _promptKey = "";
        if (_phase == Phase.None) _claim = null;
        Loans.Clear();
        if (_phase is Phase.Equipping or Phase.AwaitingCommit) Abort();
        bool host = ForgeCore.Session.IsHost;
        // Pods that still have an untaken rack are collected before taken racks are removed.
        var pendingPods = new HashSet<(ulong, uint)>();
        foreach (var rack in Racks)
            if (!rack.Taken) pendingPods.Add((rack.Summoner, rack.ThrowId));
        // Pods with no untaken rack left are reported empty by the new host.
        var openPods = new HashSet<(ulong, uint)>();
        foreach (var rack in Racks)
            if (rack.Pod is not null && !pendingPods.Contains((rack.Summoner, rack.ThrowId)))
                openPods.Add((rack.Summoner, rack.ThrowId));
        Racks.RemoveAll(rack => rack.Taken);
        if (!host) return;
        foreach (var (summoner, id) in openPods) ForgeOrdnance.OrdnanceDelivery.HostReportPodEmpty(summoner, id);
        foreach (var r in Racks)
        {
            var pod = (r.Summoner, r.ThrowId);
            if (!HostRacks.TryGetValue(pod, out var bays)) HostRacks[pod] = bays = [];
            var bytes = Wire.Rack(new RackRecord(r.Parameters.Spec, r.Parameters.GearId, r.Landing.x, r.Landing.y, r.Landing.z, r.Yaw, r.Id));
            // Only racks whose state was sent are recorded and queued to have their claims opened
            // in OpenAdopted.
            if (ForgeOrdnance.OrdnanceApi.SendState(HeavyWeaponSpec.TypeName, r.Summoner, r.ThrowId, Tag(r.Bay), bytes))
            {
                bays[r.Bay] = bytes;
                HostOpenPending.Add(r);
            }
        }
    }
    /// <summary>
    /// Opens the claims of queued racks once ready, dropping those that were taken, removed or have
    /// no claim. It iterates backwards because entries are removed.
    /// </summary>
    static void OpenAdopted()
    {
        for (var i = HostOpenPending.Count - 1; i >= 0; i--)
        {
            var rack = HostOpenPending[i];
            if (rack.Claim is null || rack.Claim.IsTaken || !Racks.Contains(rack)) HostOpenPending.RemoveAt(i);
            else if (rack.Claim.IsReady)
            {
                HostOpenPending.RemoveAt(i);
                ForgeOrdnance.OrdnanceDelivery.HostOpenClaim(rack.Summoner, rack.ThrowId, rack.Bay);
            }
        }
    }

    /// <summary>
    /// Resets the module. A host change keeps the racks through HostChanged, while other reasons
    /// destroy the rack models and empty every table and cache.
    /// </summary>
    internal static void Clear(string why)
    {
        if (why == "host change") { HostChanged(); return; }
        foreach (var rack in Racks) Destroy(rack.Look);
        Racks.Clear(); UnavailableRacks.Clear(); HostRacks.Clear(); HostOpenPending.Clear();
        Launchers.Clear(); AdoptedLaunchers.Clear();
        _adoptLaunchers = false;
        _promptRack = null; _promptText = _promptKey = "";
        if (_phase == Phase.None) _claim = null;
        Loans.Clear();
        OwnBlocks.Clear();
        OwnRecoil.Clear();
        // After a checkpoint reload, a loan in progress or a checkpoint that records this plugin
        // as slot holder goes to Reconciling. The held lease is reused, or a new one is taken.
        if (why == "checkpoint reload")
        {
            var reconcile = _phase != Phase.None || Slot.CheckpointHolder == Plugin.Id;
            var held = _lease;
            Reset();
            if (!reconcile) return;
            _lease = held is { Held: true } ? held
                : Slot.Take(Plugin.Id, () => ArsenalText.T("rack.inHand"));
            _lease.Parked = false;
            _phase = Phase.Reconciling;
            _phaseStarted = Time.time;
            return;
        }
        End();
    }
}
