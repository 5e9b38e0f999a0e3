/*
 * Lends players a heavy weapon through the ordinary special slot, from the rack a delivery pod
 * presents, through the host's claim checks and the local swap, until the original weapon comes
 * back. Racks come either from a presentation (ShowRack) or from the host's state record with tag
 * 7 (RackFromState), and each rack gets one claimable whose callbacks run HostCheck, Verify,
 * Install and Committed. On the claimant, BeginLoan takes a lease on the shared special slot and
 * equips the marked gear; Tick then drives LocalLoan through the Phase states until End disposes
 * the lease. The host keeps the Loans book and the Launchers table, reconciles them every tick and
 * checks each grenade shot against the borrower's launcher loan. Every half second ScanSkins
 * dresses any loaded special gun that carries a heavy marker with the heavy model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using SNetwork;
using GameData;
using Gear;
using Player;
using UnityEngine;
using ForgeCore;
using ForgeOrdnance;
using ForgeVisual;

namespace ForgeOrdnanceArsenal
{
    // Heavy weapons occupy the ordinary special slot.  The granted
    // in-hand gun records copyable parts, asks the host to prove the borrowed
    // item is ready, then becomes that item.  The public marker makes rejoin
    // and late sync identifiable; the saved ForgeCore owner holds the original.
    internal static class HeavyWeapons
    {
        /// <summary>
        /// Past this limit, Equipping and AwaitingCommit throw (Tick catches the exception and
        /// aborts), Returning resends its request, and Reconciling falls back to the saved original
        /// weapon.
        /// </summary>
        private const float SwapTimeout = 6f;      // how long the local player waits for the marked weapon to settle
        /// <summary>
        /// Tick compares the frame time with _nextSkinScan: a scan at 10.0 schedules the next one
        /// for 10.5.
        /// </summary>
        private const float SkinScanSeconds = .5f;  // how often loaded special slots are checked for marked guns

        /// <summary>
        /// Keyed by the native pointer of the special item instance, so a replaced instance gets a
        /// fresh entry. PruneSkins drops entries whose dressing is no longer alive.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<nint, WornLook> Skins = new System.Collections.Generic.Dictionary<nint, WornLook>();

        /// <summary>
        /// One dressed item plus the sight transforms AimThroughSight swapped out, kept so that
        /// RestoreSight can put the native sights back.
        /// </summary>
        private sealed class WornLook
        {
            /// <summary>
            /// The model applied by Models.Dress; its Look object is destroyed when the skin is
            /// rebuilt.
            /// </summary>
            public Dressed Dressed;
            public ItemEquippable Gear;
            /// <summary>
            /// The model's sight socket; RestoreSight only undoes an assignment that still points
            /// at it.
            /// </summary>
            public UnityEngine.Transform Sight;
            public UnityEngine.Transform NativeHolderSight;
            public UnityEngine.Transform NativeWeaponSight;
        }

        // One rack state per active payload at this peer.  `Pod` is null for a
        // hand-dropped rack; `Look` is only the rack's weapon model.
        private sealed class Rack
        {
            /// <summary>
            /// Summoner and ThrowId together identify the payload; tag 7 and tag 10 messages and
            /// the duplicate check all match racks on this pair.
            /// </summary>
            public ulong Summoner; public uint ThrowId; public HeavyParameters P; public string Id = "";
            public OrdnanceDefinition Definition;
            /// <summary>
            /// Bay is set only when a pod exists, as ThrowId modulo the pod's weapon bay count.
            /// </summary>
            public OrdnancePod Pod; public ForgeOrdnance.OrdnanceClaimable Claim; public int Bay;
            /// <summary>
            /// Fallback is the payload position, used for the model when there is no bay to fit it
            /// into.
            /// </summary>
            public UnityEngine.GameObject Look; public UnityEngine.Vector3 Fallback;
            /// <summary>
            /// True only for racks built by ShowRack; racks rebuilt from host state leave it false,
            /// and OnData's withdrawal uses it to decide whether the throw must be remembered.
            /// </summary>
            public bool Presented;
            // Host-only: the launcher loan prepared at verification, handed to
            // the claimant once the claim commits.
            public LauncherLoan PendingLauncher;
            /// <summary>
            /// A rack without a claimable counts as not taken.
            /// </summary>
            public bool Taken => Claim?.IsTaken == true;
        }
        private static readonly List<Rack> Racks = new List<Rack>();
        /// <summary>
        /// Throws that were withdrawn before any presented rack existed. ShowRack consumes the
        /// entry and builds nothing, so a late presentation cannot bring the rack back.
        /// </summary>
        private static readonly HashSet<(ulong Summoner, uint ThrowId)> UnavailableRacks = new HashSet<(ulong, uint)>();

        // The host's authoritative set of host-produced heavy loans.
        private static readonly LoanBook Loans = new LoanBook();

        // Host-owned launcher loans by borrower; every shot is validated
        // against them.
        private static readonly System.Collections.Generic.Dictionary<ulong, LauncherLoan> Launchers = new System.Collections.Generic.Dictionary<ulong, LauncherLoan>();

        /// <summary>
        /// The public gear name stamped on the borrowed range; marker checks compare PublicGearName
        /// against it.
        /// </summary>
        internal static string Marker(HeavyWeaponSpec spec) { return spec.Marker; }
        /// <summary>
        /// Recognises any heavy weapon marker and yields its model id, whereas Marker compares
        /// against one specific spec.
        /// </summary>
        private static bool TryMarker(string name, out string model) { return HeavyModels.TryMarkerId(name, out model); }

        // The local player's borrowed launcher while its loan is active.
        internal static HeavyParameters ActiveLauncher =>
            _phase == Phase.Active && _lent?.Spec.Grenade is not null ? _lent : null;
        /// <summary>
        /// The token handed over at commit; it stays Guid.Empty for non-launcher weapons and after
        /// Reset.
        /// </summary>
        internal static Guid ActiveLauncherIdentity => _launcherIdentity;

        // Only a host-issued launcher loan may fire, and only by its borrower.
        internal static bool AuthorizeGrenade(ulong sender, ref GrenadeShot shot, out float delay, out string reason)
        {
            // Each check sets reason before it can fail, so a false return names the first
            // condition that failed.
            delay = 0f; reason = "sender is not the shooter or not a human player";
            if (sender != shot.Shooter || !ArsenalNetwork.IsPlayer(sender)) return false;
            reason = "no active host launcher loan";
            // Launchers is filled only in Committed on the master, so on a client every shot stops
            // here.
            if (!Launchers.TryGetValue(sender, out var loan)) return false;
            var player = Level.PlayerByLookup(sender);
            reason = "launcher is not held by a live borrower";
            // The shooter must be alive and wielding the special slot, and that slot must hold a
            // loaded item whose checksum and public name both match the loan.
            if (player == null || !player.Alive || player.Inventory?.WieldedItem?.ItemDataBlock?.inventorySlot != InventorySlot.GearSpecial ||
                !PlayerBackpackManager.TryGetBackpack(player.Owner, out var backpack) || backpack == null ||
                !backpack.TryGetBackpackItem(InventorySlot.GearSpecial, out var item) || item == null ||
                !item.IsLoaded || item.GearIDRange?.GetChecksum() != loan.GearChecksum ||
                item.GearIDRange.PublicGearName != Marker(loan.Spec)) return false;
            var direction = new Vector3(shot.VX, shot.VY, shot.VZ);
            reason = "invalid aim direction";
            // Only a roughly unit-length aim is accepted: squared length between 0.9 and 1.1, so
            // length about 0.949 to 1.049. Infinite or NaN values fail the IsFinite check.
            if (!float.IsFinite(direction.sqrMagnitude) || direction.sqrMagnitude < 0.9f || direction.sqrMagnitude > 1.1f) return false;
            var origin = new Vector3(shot.OX, shot.OY, shot.OZ);
            // The loan decides from its token, sequence, current time and squared distance between
            // the claimed origin and the eye whether the shot may fire and with what delay.
            if (!loan.TrySchedule(shot.Loan, shot.Sequence, Time.time, (origin - player.EyePosition).sqrMagnitude, out delay, out reason)) return false;
            // Disregard any requested origin/velocity/damage. Guests do not
            // receive more damage, radius, or speed than the host's own spec.
            shot.OX = player.EyePosition.x; shot.OY = player.EyePosition.y; shot.OZ = player.EyePosition.z;
            // Worked case: aim (0,0,1) with a grenade speed of 20 gives velocity (0, 1.5, 20); the
            // upward 1.5 is added after normalising.
            var g = loan.Spec.Grenade; var v = direction.normalized * g.Speed + Vector3.up * 1.5f;
            // Damage and radius always come from the host's spec, whatever the shot carried.
            shot.VX = v.x; shot.VY = v.y; shot.VZ = v.z; shot.Damage = g.Damage; shot.Radius = g.Radius;
            return true;
        }

        // ----------------------------------------------------- RACK AND CLAIM

        internal static void ShowRack(OrdnancePresentation p)
        {
            // The throw was already withdrawn by a tag 10 message; consume that mark and show
            // nothing.
            if (UnavailableRacks.Remove((p.SummonerLookup, p.ThrowId))) return;
            var rack = new Rack
            {
                Summoner = p.SummonerLookup, ThrowId = p.ThrowId, P = (HeavyParameters)p.Parameters,
                Id = p.Definition.Id, Definition = p.Definition, Fallback = p.Position, Presented = true
            };
            Racks.Add(rack);
            // StartPod's result is stored as it is; AddClaimable falls back to a pod-less
            // claimable when it is null.
            var pod = ForgeOrdnance.OrdnanceDelivery.StartPod(p);
            rack.Pod = pod;
            // The claim point sits 0.4 above the payload and opens only once the pod's contents
            // are due, counted from arrival.
            rack.Claim = AddClaimable(
                rack, pod, p.Position + Vector3.up * 0.4f,
                ForgeOrdnance.OrdnanceDelivery.PodContentsDelay(p.Arrival));
        }

        private static ForgeOrdnance.OrdnanceClaimable AddClaimable(
            Rack rack, OrdnancePod pod, Vector3 position, float openAfter)
        {
            // Every callback closes over this rack. A cancel only aborts when this peer is in the
            // middle of equipping or awaiting commit, so other peers' cancels leave a running loan
            // alone.
            var claimSpec = new ForgeOrdnance.ClaimableSpec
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
            // Without a pod the delivery layer places the claimable at position and opens it after
            // openAfter; with a pod both values are ignored and the bay decides.
            if (pod is null)
                return ForgeOrdnance.OrdnanceDelivery.AddClaimable(
                    rack.Summoner, rack.ThrowId, position, openAfter, claimSpec);
            // Worked case: ThrowId 7 in a pod with 3 weapon bays gives bay 1.
            rack.Bay = (int)(rack.ThrowId %
                             (uint)pod.WeaponBayCount);
            return pod.AddClaimable(rack.Bay, claimSpec);
        }

        private static void OpenRack(Rack rack)
        {
            // The model is spawned at most once, and never for a rack that has already been
            // claimed.
            if (rack.Taken || rack.Look != null) return;
            var art = ArsenalArt.Weapon(rack.P.Spec.Model);
            // The bay stays null when the rack has no pod, which sends the model to the fallback
            // branch.
            var bay = rack.Pod?.WeaponBayAt(rack.Bay);
            if (art == null) return;
            if (bay.HasValue)
            {
                var b = bay.Value;
                var model = art.Spawn(b.Position, b.Rotation);
                if (model == null) return;
                // The model is fitted into the bay's frame; Fit returns the object that becomes
                // the rack's look.
                rack.Look = b.Fit(model, ArsenalArt.FrontToForward,
                    out _, out _);
            }
            else
            {
                // With no bay, the model stands 0.15 above the payload position and is renamed so
                // it can be told apart.
                var model = art.Spawn(rack.Fallback + Vector3.up * 0.15f, ArsenalArt.FrontToForward);
                if (model == null) return;
                model.name = "ForgeOrdnanceArsenal.Rack";
                rack.Look = model;
            }
        }

        // Host: the payload has arrived. Once the pod's contents are due, the
        // host sends exactly one state record for the whole weapon.
        internal static void HostArrived(OrdnanceExecution e)
        {
            // The record holds only the spec, gear id, position, yaw and definition id, and it is
            // serialized at once so the delayed send uses these values.
            var summoner = e.SummonerLookup;
            var id = e.ThrowId;
            var param = (HeavyParameters)e.Parameters;
            var spec = param.Spec;
            var gearId = param.GearId;
            var px = e.Position.x;
            var py = e.Position.y;
            var pz = e.Position.z;
            // Only the yaw survives; pitch and roll of the payload are dropped.
            var angle = e.Rotation.eulerAngles.y;
            var record = new ForgeOrdnanceArsenal.RackRecord(
                spec, gearId, px, py, pz, angle,
                e.Definition.Id);
            var data = Wire.Rack(in record);
            // The state is sent when the pod's contents become due, matching the delay racks use
            // on peers that present the payload.
            OrdnanceDelivery.HostAfter(OrdnanceDelivery.PodContentsDelay(e.Arrival), () =>
            {
                // Tag 7 carries the rack state; OnData on each peer rebuilds the rack from it.
                if (!OrdnanceApi.SendState("arsenal.HeavyWeapon", summoner, id, (byte)7, data))
                {
                    // A malformed/oversized rack is its own complete outcome:
                    // tell already-arrived peers to remove all of its claimables,
                    // then free the pod.
                    OrdnanceApi.SendData("arsenal.HeavyWeapon", summoner, id, (byte)10, Array.Empty<byte>());
                    // The tag 10 payload is empty on purpose, because OnData ignores a tag 10
                    // message with any data.
                    ForgeOrdnance.OrdnanceDelivery.HostReportPodEmpty(summoner, id);
                }
                else
                {
                    // The claim opens only after the state has gone out, so peers know the rack
                    // before it can be taken.
                    ForgeOrdnance.OrdnanceDelivery.HostOpenClaim(summoner, id);
                }
            });
        }

        // Host-only prevalidation of a claim: refuse a requester who is already
        // borrowing a heavy weapon, or a weapon whose effects the host has not loaded.
        private static String HostCheck(Rack rack, PlayerAgent agent)
        {
            // Returning null allows the claim and any string refuses it. Both the live backpack
            // marker and the host's loan book are checked, so a stashed loan with the original
            // back in hand still counts as borrowing.
            if (HasBorrowedGear(agent) || (agent.Owner != null && Loans.HasLoan(agent.Owner.Lookup)))
                return "the requester is already borrowing a heavy weapon";
            // Require throws when the gear's effects are not loaded; that exception becomes a
            // refusal here instead of a failed loan.
            try { LoanedGun.Require(BorrowedRange(rack.P)); }
            catch (Exception e)
            {
                Plugin.Error("Host refused unloaded heavy weapon effects: " + e);
                return "the host has not loaded the heavy weapon's effects";
            }
            return null;
        }

        // True when the agent's special slot already carries a heavy weapon marker.
        private static bool HasBorrowedGear(PlayerAgent agent)
        {
            // Any heavy marker counts, not only the marker of this rack's spec.
            if (agent.Owner != null && PlayerBackpackManager.TryGetBackpack(agent.Owner, out var backpack) &&
                backpack != null && backpack.TryGetBackpackItem(InventorySlot.GearSpecial, out var item) && item != null &&
                TryMarker(item.GearIDRange?.PublicGearName, out _)) return true;
            return false;
        }

        private static ForgeOrdnance.ClaimPrompt RackPrompt(Rack rack)
        {
            // A special-slot lease on top of the slot that belongs to someone other than this loan
            // blocks pickup and supplies the refusal text.
            var competing = Slot.Top is SpecialSlotLease c && c != _lease ? c : null;
            // The prompt strings are rebuilt only when the rack, phase, language version or
            // competing lease changes; other calls reuse the cached text.
            if (!ReferenceEquals(_promptRack, rack) || _promptPhase != _phase ||
                _promptLanguage != ArsenalText.Version || !ReferenceEquals(_promptRefusal, competing))
            {
                _promptRack = rack; _promptPhase = _phase;
                _promptLanguage = ArsenalText.Version; _promptRefusal = competing;
                // Order of choice: a competing lease's refusal first, then the pick-up text while
                // idle (with the definition's display name, or the call-in name of the id),
                // otherwise the in-hand text.
                _promptText = competing != null ? ArsenalText.T("rack.slotTaken", (competing.Refusal)) :
                    _phase == Phase.None ? ArsenalText.T("rack.pickUp",
                        (rack.Definition != null ? OrdnanceApi.DisplayName(rack.Definition) : ArsenalText.CallIn(rack.Id))) :
                    ArsenalText.T("rack.inHand");
                // The key hint and the enabled flag below use the same condition: no competing
                // lease and no running loan.
                _promptKey = competing == null && _phase == Phase.None ? "[E]" : "";
            }
            return new ForgeOrdnance.ClaimPrompt(_promptText, _promptKey,
                competing == null && _phase == Phase.None);
        }

        // Claimant: begin the loan for this claim, or fail it when a loan is
        // already running.
        private static void Install(Rack rack, ForgeOrdnance.ClaimInstall claim)
        {
            // Each player runs one loan at a time; a second claim fails at once.
            if (_phase != Phase.None) { claim.Failed(); return; }
            // Stored before BeginLoan so that Abort can fail this claim if BeginLoan throws.
            _claim = claim;
            try
            {
                BeginLoan(rack.P);
            }
            catch (Exception e)
            {
                Plugin.Error("Heavy weapon installation refused: " + e);
                Abort();
            }
        }


        private static ForgeOrdnance.ClaimVerdict Verify(Rack rack, PlayerAgent agent)
        {
            // Wait is returned while the claimant's special slot does not yet show a loaded, live
            // item with this spec's marker.
            if (!PlayerBackpackManager.TryGetBackpack(agent.Owner, out var backpack) ||
                backpack == null || !backpack.TryGetBackpackItem(InventorySlot.GearSpecial, out var item) ||
                item is not { IsLoaded: true } || item.Instance == null || item.Instance.WasCollected ||
                item.GearIDRange?.PublicGearName != Marker(rack.P.Spec))
                return ForgeOrdnance.ClaimVerdict.Wait;
            var gearRange = BorrowedRange(rack.P);
            // The checksum must equal the one the borrowed range produces, so a different gear
            // build with the same name is not accepted.
            if (item.GearIDRange.GetChecksum() != gearRange.GetChecksum())
                return ForgeOrdnance.ClaimVerdict.Wait;

            // A launcher's ammunition and cadence come from the native archetype
            // under the spec's tuning.
            LauncherLoan pending = null;
            if (rack.P.Spec.Grenade is not null)
            {
                // The category block is found from the gear's category component, and the fire
                // mode then selects that category's archetype.
                var guns = GameDataBlockBase<GearCategoryDataBlock>.GetBlock(gearRange.GetCompID(eGearComponent.Category));
                // A missing category or an unlisted fire mode looks up block id 0; a null
                // archetype leads to a refusal below.
                var archetype = GameDataBlockBase<ArchetypeDataBlock>.GetBlock(guns == null ? 0
                    : (eWeaponFireMode)gearRange.GetCompID(eGearComponent.FireMode) switch
                    {
                        eWeaponFireMode.Semi => guns.SemiArchetype, eWeaponFireMode.Burst => guns.BurstArchetype,
                        eWeaponFireMode.Auto => guns.AutoArchetype, eWeaponFireMode.SemiBurst => guns.SemiBurstArchetype, _ => 0
                    });
                // Special ammunition is read from the host's view of the claimant's backpack.
                var special = backpack.AmmoStorage.SpecialAmmo;
                var tuning = archetype == null ? null : rack.P.Spec.Tuning.Over(Readings(archetype));
                // The spec's tuning is laid over the archetype's factory readings and must be
                // valid before a launcher is lent.
                if (tuning == null || !tuning.Valid())
                    return ForgeOrdnance.ClaimVerdict.Refuse("host gear has invalid ammunition or cadence");
                var rounds = tuning.Rounds(rack.P.Spec.AmmoRatio, special.AmmoMaxCap);
                // Written as negated comparisons so that NaN fails both tests; rounds must be
                // positive and fit in an int.
                if (!(rounds > 0) || !(rounds <= int.MaxValue))
                    return ForgeOrdnance.ClaimVerdict.Refuse("host gear has invalid ammunition or cadence");
                pending = new LauncherLoan(rack.P.Spec, gearRange.GetChecksum(),
                    (int)rounds, tuning.ShotDelay, Time.time);
            }
            // The launcher is held on the rack until Committed moves it into Launchers under the
            // borrower.
            rack.PendingLauncher = pending;
            // The token is the launcher's identity, or Guid.Empty for ordinary special weapons.
            return ForgeOrdnance.ClaimVerdict.Accept(pending?.Identity ?? Guid.Empty);
        }

        // Every peer: the claim committed. The host records the loan and its
        // launcher and empties the pod; the claimant's equipped weapon goes live.
        private static void Committed(Rack rack, ForgeOrdnance.ClaimResult result)
        {
            if (SNet.IsMaster)
            {
                // The loan is recorded with the claim attempt so later notices from the borrower
                // can be matched to it.
                Loans.Commit(rack.Summoner, rack.ThrowId, result.Player, result.Attempt);
                // The launcher is keyed by player, so it replaces any earlier entry for the same
                // borrower.
                if (rack.PendingLauncher != null) Launchers[result.Player] = rack.PendingLauncher;
                rack.PendingLauncher = null;
                // The rack's state is cleared once the weapon is taken.
                OrdnanceApi.ClearState("arsenal.HeavyWeapon", rack.Summoner, rack.ThrowId);
                OrdnanceDelivery.HostReportPodEmpty(rack.Summoner, rack.ThrowId);
            }
            // On every peer the rack model goes away once the claim commits.
            Destroy(rack.Look); rack.Look = null;
            // Only the claimant that is still awaiting commit goes live; HeavyLoan starts counting
            // from this moment.
            if (result.Ours && _phase == Phase.AwaitingCommit)
            {
                _launcherIdentity = result.Token; // may be Guid.Empty for ordinary special weapons
                _phase = Phase.Active;
                _loan = new HeavyLoan(Time.time);
                var agent = PlayerManager.GetLocalPlayerAgent();
                if (agent != null) ArsenalAudio.PlayAttached("weapon.handover", agent.gameObject, (int)agent.DimensionIndex, agent.IsLocallyOwned);
            }
        }

        // ----------------------------------------------------- HOST FAST-SWAP LOAN

        internal static void OnLoanNotice(ulong sender, LoanNotice m)
        {
            // Only the master acts on notices, and only on those from human players.
            if (!SNet.IsMaster || !ArsenalNetwork.IsPlayer(sender)) return;
            if (m.Action == LoanAction.Stashed)
                Loans.Stash(m.Summoner, m.ThrowId, sender, m.Attempt);
            else if (Loans.Release(m.Summoner, m.ThrowId, sender, m.Attempt))
                Launchers.Remove(sender);
        }

        // ----------------------------------------------------- RECEIVE

        internal static void OnData(OrdnancePayloadData d)
        {
            if (d.Tag == 10)
            {
                // A withdrawal must carry no data; any payload makes the message count as
                // malformed and it is ignored.
                if (d.Data.Length != 0) return;
                var unseen = true; // no rack of this throw was presented yet
                // Walks backwards because RemoveRack deletes from Racks during the loop.
                for (var i = Racks.Count - 1; i >= 0; i--)
                {
                    if (Racks[i].Summoner != d.SummonerLookup || Racks[i].ThrowId != d.ThrowId) continue;
                    // unseen stays true only when no matching rack was presented, including when
                    // none matched at all.
                    var rack = Racks[i]; unseen &= !rack.Presented;
                    rack.Claim?.Withdraw(); RemoveRack(rack);
                }
                // Remembered so that a later presentation of this throw is skipped in ShowRack.
                if (unseen) UnavailableRacks.Add((d.SummonerLookup, d.ThrowId));
                return;
            }
            if (d.Tag != 7) return;
            RackRecord record;
            // TryRack rejects data it cannot decode; UnknownRackModel then tells apart a model
            // hash this install does not have.
            if (!Wire.TryRack(d.Data, out record))
            {
                if (Wire.UnknownRackModel(d.Data, out var model))
                    Plugin.Report("A heavy weapon rack was dropped: its model hash " + model.ToString("x8") +
                        " is not one of this install's heavy weapon models (the host's heavy weapon packs must be installed here too).");
                return;
            }
            // A rack already known for this throw wins over a repeated state record.
            if (Racks.Exists(r => r.Summoner == d.SummonerLookup && r.ThrowId == d.ThrowId)) return;
            RackFromState(d, record);
        }

        private static void RemoveRack(Rack rack)
        {
            // Only the local model and list entry go; the caller withdraws the claimable if
            // needed.
            Destroy(rack.Look); rack.Look = null; Racks.Remove(rack);
        }

        private static void RackFromState(OrdnancePayloadData d, in RackRecord record)
        {
            // Racks rebuilt from state leave Presented false and have no Definition, so the prompt
            // falls back to the call-in name of the Id.
            var position = new Vector3(record.X, record.Y, record.Z);
            var rack = new Rack
            {
                Summoner = d.SummonerLookup, ThrowId = d.ThrowId,
                P = new HeavyParameters(record.Spec, record.GearId), Id = record.Id, Fallback = position
            };
            Racks.Add(rack);
            // The pod may already exist locally from the presentation, or be absent for a late
            // joiner.
            var pod = OrdnanceDelivery.FindPod(d.SummonerLookup, d.ThrowId);
            rack.Pod = pod;
            // The claimable opens at once, with no delay, because the host sends this state only
            // after the contents are due.
            rack.Claim = AddClaimable(rack, pod, position + Vector3.up * 0.4f, 0f);
            // A pod-less rack shows its model now; with a pod the model waits for the claimable's
            // Opened callback.
            if (pod == null) OpenRack(rack);
        }

        // ----------------------------------------------------- LOAN

        internal static void Tick(float now)
        {
            // The master rechecks each host loan every tick; ReleaseHostLoan runs for the loans
            // the book drops.
            if (SNet.IsMaster && Loans.Any)
                Loans.ReconcileLoans(HostLoanStillPresent, ReleaseHostLoan);

            // Any exception in the local loan aborts it so the slot can recover instead of staying
            // stuck in a phase.
            try { LocalLoan(now); }
            catch (Exception e) { Plugin.Error("Heavy weapon loan failed: " + e); Abort(); }

            if (now >= _nextSkinScan)
            {
                // The next scan is scheduled before scanning, so a failing scan still waits half a
                // second before trying again.
                _nextSkinScan = now + SkinScanSeconds;
                try { ScanSkins(); }
                catch (Exception e) { Plugin.Error("Heavy weapon look update failed: " + e); }
            }
        }

        // ----------------------------------------------------- helpers


        // ---- The loaned gun occupies exactly the ordinary special slot; the
        // original is remembered by ForgeCore.
        private static Phase _phase;
        /// <summary>
        /// The borrowed weapon's parameters; null whenever no loan runs.
        /// </summary>
        private static HeavyParameters _lent;
        /// <summary>
        /// This loan's hold on the shared special slot; End disposes it.
        /// </summary>
        private static SpecialSlotLease _lease;
        /// <summary>
        /// Whether the borrowed gun was in hand when another lease suspended the loan, and whether
        /// to swap it back in on resume.
        /// </summary>
        private static bool _suspendedInHand, _resumeInHand;
        private static Guid _launcherIdentity;
        /// <summary>
        /// Seconds between accepted switch presses, and the wait after stashing or resuming.
        /// </summary>
        private const float SwitchCooldown = .5f;
        /// <summary>
        /// Name of the dressing child; HasWeaponLook looks for it to avoid dressing a gun twice.
        /// </summary>
        private const string LookName = "ForgeOrdnanceArsenal.WeaponLook";
        internal const string SightSocket = "SightLook";
        /// <summary>
        /// The borrowed range, kept so Unstash can equip the same build and Equipping can compare
        /// checksums.
        /// </summary>
        private static GearIDRange _expected;
        private static ForgeOrdnance.ClaimInstall _claim;
        /// <summary>
        /// Set only when EquipOwn accepted the request; while false, Returning asks again every
        /// tick.
        /// </summary>
        private static bool _returnRequested;
        /// <summary>
        /// Start of the current phase, the base for every SwapTimeout check.
        /// </summary>
        private static float _phaseStarted;
        private static float _switchReadyAt;
        private static float _nextSkinScan;

        /// <summary>
        /// The shared special slot with its lease stack and the saved original (Own).
        /// </summary>
        private static SpecialSlot Slot => ForgeCore.Gear.SpecialSlot;

        private static GearIDRange BorrowedRange(HeavyParameters p)
        {
            // The borrowed gear comes from an offline gear block; a missing block throws, which
            // HostCheck and Install turn into a refusal or abort.
            var block = GameDataBlockBase<PlayerOfflineGearDataBlock>.GetBlock(p.GearId);
            if (block == null) throw new InvalidOperationException("Offline gear block " + p.GearId + " is gone.");
            // The range is rebuilt from the block's gear JSON with the spec's marker as its public
            // name.
            return new GearIDRange(block.GearJSON) { PublicGearName = Marker(p.Spec) };
        }

        /// <summary>
        /// Twelve values in a fixed order; a non-piercing block reads 0 for its piercing limit, and
        /// falloff splits into start and end.
        /// </summary>
        private static ArchetypeTuning Readings(ArchetypeDataBlock b) => new(new[] {
            b.Damage, b.ShotDelay, b.SpecialCooldownTime, b.SpecialChargetupTime, b.DefaultClipSize,
            b.DefaultReloadTime, b.PrecisionDamageMulti, b.StaggerDamageMulti,
            b.PiercingBullets ? b.PiercingDamageCountLimit : 0f, b.CostOfBullet,
            b.DamageFalloff.x, b.DamageFalloff.y });

        // A tuned weapon copies the game's block properties and replaces only
        // named tuning values.  An empty tuning therefore changes neither
        // the cached block nor the borrowed item instance.
        private static readonly PropertyInfo[] BlockProperties = typeof(ArchetypeDataBlock)
            .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0).ToArray();

        private static ArchetypeTuning Tune(Gear.BulletWeapon weapon, HeavyWeaponSpec spec)
        {
            // Returns the effective tuning, or null when the weapon has no archetype or block to
            // read.
            var archetype = weapon.m_archeType;
            var block = archetype?.m_archetypeData;
            if (archetype == null || block == null)
            {
                Plugin.Error("The heavy weapon has no archetype; its factory settings cannot be applied.");
                return null;
            }
            var factory = Readings(block);
            var effective = spec.Tuning.Over(factory);
            // An empty tuning returns values over the factory readings without building a copy.
            if (spec.Tuning.IsEmpty) return effective;

            // Never mutate a shared game block.  The clone is replaced on the
            // component and item so authored and possibly cloned references agree.
            var replacement = new ArchetypeDataBlock();
            // The clone starts as a property-by-property copy, so values without tuning stay as
            // the game set them.
            foreach (var property in BlockProperties) property.SetValue(replacement, property.GetValue(block));
            replacement.Damage = effective.Damage;
            replacement.ShotDelay = effective.ShotDelay;
            replacement.SpecialCooldownTime = effective.Cooldown;
            replacement.SpecialChargetupTime = effective.Chargeup;
            // The magazine is truncated: a tuned 7.9 becomes 7 rounds.
            replacement.DefaultClipSize = (int)effective.Magazine;
            replacement.DefaultReloadTime = effective.Reload;
            replacement.PrecisionDamageMulti = effective.Precision;
            replacement.StaggerDamageMulti = effective.Stagger;
            // A pierce of 0 disables piercing and keeps the limit copied from the original block.
            replacement.PiercingBullets = effective.Pierce > 0;
            if (effective.Pierce > 0) replacement.PiercingDamageCountLimit = (int)effective.Pierce;
            replacement.CostOfBullet = effective.AmmoCost;
            replacement.DamageFalloff = new UnityEngine.Vector2(effective.FalloffStart, effective.FalloffEnd);
            // The persistent id is carried over so the clone still identifies as the same
            // archetype.
            replacement.persistentID = block.persistentID;
            // Both the archetype component and the weapon receive the clone, and both are read
            // back below against the effective values.
            archetype.m_archetypeData = replacement;
            weapon.ArchetypeData = replacement;
            if (archetype.m_archetypeData == null || weapon.ArchetypeData == null ||
                !Readings(archetype.m_archetypeData).SameAs(effective) ||
                !Readings(weapon.ArchetypeData).SameAs(effective))
                Plugin.Error("The heavy weapon's archetype did not read back with its factory settings.");
            return effective;
        }
        /// <summary>
        /// Set when the weapon is stashed or suspended; its presence turns the next Equipping into
        /// a restore and makes Abort leave the claim alone.
        /// </summary>
        private static AmmoStash _heavyStash;   // the borrowed weapon's rounds while it is stashed
        /// <summary>
        /// The Active loan's tracker, fed the clip, pack rounds, drop order and death every tick.
        /// </summary>
        private static HeavyLoan _loan;

        private static void BeginLoan(HeavyParameters p)
        {
            // Every precondition throws before the slot is touched; Install turns the exception
            // into an abort.
            if (_phase != Phase.None) throw new InvalidOperationException("This player already holds a loan.");
            if (Slot.Taken) throw new InvalidOperationException("The special slot is lent to " + Slot.Top.Owner + ".");
            if (!LoanedGun.TryLocalSpecial(out var backpack, out var item) || item.GearIDRange == null || !item.IsLoaded)
                throw new InvalidOperationException("The original special slot is not ready.");
            var expected = BorrowedRange(p);
            // Checks the borrowed gear's effects before the lease is taken, so a missing load
            // leaves the slot untouched.
            LoanedGun.Require(expected);
            var ownRange = item.GearIDRange;
            // Taking the lease comes first; the prompt text becomes the refusal that other claims
            // see.
            _lease = Slot.Take("EvtaNix.ForgeOrdnanceArsenal", () => ArsenalText.T("rack.inHand"));
            // The original's JSON and checksum are saved before it leaves, so Returning and
            // checkpoint reconciliation can recognise and rebuild it.
            Slot.Remember(ownRange.ToJSON(), ownRange.GetChecksum());
            LoanedGun.OwnLeaves();
            _expected = expected;
            _lent = p;
            // Equipping starts its timeout here; LocalLoan throws if the marked weapon has not
            // settled within SwapTimeout.
            _phase = Phase.Equipping; _phaseStarted = UnityEngine.Time.time;
            LoanedGun.Equip(expected);
        }

        // The host handles its own notice directly; a client sends it to the host.
        private static void SendLoan(LoanAction action)
        {
            // Without a claim there is no summoner, throw or attempt to name, so nothing is sent.
            if (_claim == null || SNet.LocalPlayer == null) return;
            var m = new LoanNotice
            {
                Summoner = _claim.Summoner, ThrowId = _claim.ThrowId,
                Attempt = _claim.Attempt, Action = action
            };
            // The host passes its own lookup so OnLoanNotice's sender checks apply the same way as
            // for guests.
            if (SNet.IsMaster) OnLoanNotice(SNet.LocalPlayer.Lookup, m);
            else if (SNet.Master != null) ArsenalNetwork.ToHost("Loan", m);
        }

        private static void LocalLoan(float now)
        {
            // Runs only while a loan exists; each tick advances the phase by at most one
            // transition.
            if (_phase == Phase.None) return;
            // When another lease suspends this one, Suspend records the state and this tick stops
            // if the lease is parked; a parked lease that is no longer suspended resumes.
            var sp = _lease; if (sp?.Suspended == true) { Suspend(now); if (_lease.Parked) return; }
            else if (sp?.Parked == true) Resume(now);
            // Reconciling waits for the checkpoint to settle and keeps restarting its timer, so
            // the timeout counts only from settlement.
            if (_phase == Phase.Reconciling && !ForgeCore.Checkpoint.Settled) { _phaseStarted = now; return; }
            var agent = PlayerManager.GetLocalPlayerAgent();
            // Without a player agent only Reconciling may time out; the other phases just wait.
            if (agent == null || agent.WasCollected)
            {
                if (_phase == Phase.Reconciling && now - _phaseStarted > SwapTimeout)
                {
                    Plugin.Error("Checkpoint special weapon did not finish assembling; restoring the saved original weapon.");
                    Return();
                }
                return;
            }
            // The exception reaches Tick, which aborts the loan.
            if (_phase is Phase.Equipping or Phase.AwaitingCommit && now - _phaseStarted > SwapTimeout) throw new InvalidOperationException("Heavy weapon installation/commit timed out.");
            // A stalled return clears the request flag so the return is asked for again, with a
            // fresh timer.
            if (_phase == Phase.Returning && now - _phaseStarted > SwapTimeout)
            {
                Plugin.Error("Special weapon restoration is still pending; retrying.");
                _returnRequested = false; _phaseStarted = now;
            }
            if (_phase == Phase.Returning && !_returnRequested) RequestReturn();

            // No special item yet: the same checkpoint fallback applies, otherwise wait for the
            // next tick.
            var found = LoanedGun.TryLocalSpecial(out var backpack, out var slot);
            if (!found)
            {
                if (_phase == Phase.Reconciling && now - _phaseStarted > SwapTimeout)
                {
                    Plugin.Error("Checkpoint special weapon did not finish assembling; restoring the saved original weapon.");
                    Return();
                }
                return;
            }
            var public_ = slot.GearIDRange?.PublicGearName;
            // Packed parts may finish asynchronously after the game mounted
            // its placeholder. Build from the complete packed copy, never from
            // the placeholder's hole-free part set.
            if (_phase is Phase.Equipping or Phase.Returning) LoanedGun.FinishParts(slot);
            Gear.BulletWeapon weapon = null;
            // Reports whether the item's model is ready and outputs the live bullet weapon.
            var model = LoanedGun.Settled(slot, ref weapon);

            if (_phase == Phase.Reconciling)
            {
                if (!model) { if (now - _phaseStarted > SwapTimeout) { Plugin.Error("Checkpoint special weapon did not finish assembling; restoring the saved original weapon."); Return(); } return; }
                // After a checkpoint the slot may still hold a heavy weapon; the original is
                // brought back instead of continuing the loan.
                if (TryMarker(public_, out _)) { Return(); return; }
                // If the original is back, the slot's own record is closed before the loan ends.
                if (slot.GearIDRange?.GetChecksum() == Slot.Own?.Checksum) Slot.OwnReturned();
                End(); return;
            }

            switch (_phase)
            {
                case Phase.Equipping:
                    // Dying while a stash is re-equipping aborts, which takes the recovery path
                    // and keeps the stashed rounds.
                    if (!agent.Alive && _heavyStash != null) { Abort(); break; }  // don't lose the held rounds
                    // Ready means model built, this spec's marker, and the expected checksum.
                    if (model && public_ == Marker(_lent.Spec) && slot.GearIDRange.GetChecksum() == _expected.GetChecksum())
                    {
                        var stash = _heavyStash;
                        // Tuning applies only to this live borrowed item: after
                        // the native weapon is built and before its ammunition
                        // is written.
                        var tuning = Tune(weapon, _lent.Spec);
                        // The pool is the stash, or the spec's AmmoRatio times the special max cap
                        // (0.5 of 400 gives 200). The clip is the stash, else the native max clip
                        // when untuned or tuning failed, else the tuned magazine.
                        if (!ForgeCore.Gear.WriteLocalAmmo(Player.AmmoType.Special, weapon,
                            stash?.Pool ?? _lent.Spec.AmmoRatio * backpack.AmmoStorage.SpecialAmmo.AmmoMaxCap,
                            stash?.Clip ?? (_lent.Spec.Tuning.IsEmpty || tuning == null ? weapon.GetMaxClip() : (int)tuning.Magazine)))
                            Plugin.Error("The heavy weapon's ammunition did not read back as written.");
                        ScanSkins();
                        agent.Sync.WantsToWieldSlot(InventorySlot.GearSpecial, false);
                        // A restore from stash goes straight to Active with a new tracker and
                        // cooldown; a first equip waits for the claim, which Installed notifies.
                        if (stash != null) { _heavyStash = null; _loan = new HeavyLoan(now); _switchReadyAt = now + SwitchCooldown; _phase = Phase.Active; }
                        else { _phase = Phase.AwaitingCommit; _claim?.Installed(); }
                    }
                    break;

                case Phase.AwaitingCommit:
                    // Death before the commit arrives aborts and fails the claim.
                    if (!agent.Alive) Abort();
                    break;

                case Phase.Active:
                    // The marker left the slot without a return here, so the host is told the loan
                    // is over.
                    if (public_ != Marker(_lent.Spec)) { SendLoan(LoanAction.Returned); End(); break; }
                    if (!model) break;
                    // The drop key counts only in first-person focus.
                    var order = ArsenalKeys.Drop.Pressed && FocusStateManager.CurrentState == eFocusState.FPS;
                    // Any non-default result from the tracker ends the loan by returning the
                    // original.
                    if (_loan.Update(now, weapon.GetCurrentClip(),
                        backpack.AmmoStorage.SpecialAmmo.BulletsInPack,
                        order, !agent.Alive) != default)
                    { Return(); break; }
                    if (SwitchPressed(agent, weapon, now)) Stash(backpack, weapon, now);
                    break;

                case Phase.Stashed:
                    // Death or a drop while stashed ends the loan outright, since the original is
                    // already in hand.
                    if (!agent.Alive || (ArsenalKeys.Drop.Pressed && FocusStateManager.CurrentState == eFocusState.FPS))
                    { SendLoan(LoanAction.Returned); End(); break; }
                    if (!model) break;
                    if (TryMarker(public_, out _))
                    {
                        // A heavy weapon where the original belongs: keep the
                        // stash and return the original.
                        Return(); break;
                    }
                    // A slot that is neither heavy nor the saved original means the original was
                    // replaced, so the loan ends.
                    if (slot.GearIDRange.GetChecksum() != Slot.Own?.Checksum)
                    { SendLoan(LoanAction.Returned); End(); break; }
                    // A resume that found the borrowed gun in hand swaps it straight back in.
                    if (_resumeInHand) { _resumeInHand = false; Unstash(now); break; }
                    if (SwitchPressed(agent, weapon, now)) Unstash(now);
                    break;

                case Phase.Returning:
                    var own = Slot.Own;
                    // Waits until the saved original has settled, loaded and unmarked, with its
                    // checksum.
                    if (own == null || !model || TryMarker(public_, out _) || slot.GearIDRange.GetChecksum() != own.Checksum) break;
                    // The original gets back the pool and clip saved for it.
                    if (!ForgeCore.Gear.WriteLocalAmmo(Player.AmmoType.Special, weapon, own.Pool, own.Clip))
                        Plugin.Error("The special weapon's ammunition did not read back as written.");
                    Slot.OwnReturned();
                    // With rounds stashed, the original is back in hand and the
                    // borrowed weapon may be swapped in again.
                    if (_heavyStash != null)
                    {
                        // With a stash, the original is wielded and the loan stays alive as
                        // Stashed; the host is told it was stashed.
                        agent.Sync.WantsToWieldSlot(InventorySlot.GearSpecial, false);
                        _phase = Phase.Stashed; _switchReadyAt = now + SwitchCooldown;
                        SendLoan(LoanAction.Stashed);
                        break;
                    }
                    // Otherwise the loan is over; the host clears it.
                    SendLoan(LoanAction.Returned);
                    End();
                    break;
            }
        }

        private static void Suspend(float now)
        {
            // Called each tick while another lease holds the slot above this one.
            switch (_phase)
            {
                case Phase.Suspended:
                    // While suspended with the borrowed weapon in hand, keep
                    // its rounds up to date.
                    if (_suspendedInHand && HeavyInSlot(out var suspended, out var heavy))
                        _heavyStash = new AmmoStash(suspended.AmmoStorage.SpecialAmmo.AmmoInPack, heavy.GetCurrentClip());
                    return;
                case Phase.Reconciling:
                    // Reconciling only parks; its phase is kept so reconciliation continues after
                    // resume.
                    _lease.Parked = true; return;
                // An Active loan whose heavy weapon is not in the slot falls to the default and
                // stays unsuspended.
                case Phase.Active when HeavyInSlot(out var backpack, out var held):
                    _heavyStash = new AmmoStash(backpack.AmmoStorage.SpecialAmmo.AmmoInPack, held.GetCurrentClip());
                    _suspendedInHand = true; SendLoan(LoanAction.Stashed); break;
                case Phase.Stashed: _suspendedInHand = false; break;
                // Equipping and Returning return without parking; they resume after the swap
                // settles.
                default: return;   // Equipping / Returning resume after the swap settles
            }
            _phase = Phase.Suspended; _lease.Parked = true;
        }

        private static void Resume(float now)
        {
            // Every resume restarts the phase timer, so the time spent suspended does not count
            // toward SwapTimeout.
            _lease.Parked = false; _phaseStarted = now;
            if (_phase != Phase.Suspended) return;
            // A suspended loan comes back as Stashed; if its gun was in hand, the next Stashed
            // tick unstashes it.
            _phase = Phase.Stashed; _resumeInHand = _suspendedInHand; _suspendedInHand = false;
            _switchReadyAt = now + SwitchCooldown;
        }

        private static bool HeavyInSlot(out Player.PlayerBackpack backpack, out Gear.BulletWeapon heavy)
        {
            heavy = null;
            // Any heavy marker counts; the instance must cast to a live bullet weapon.
            if (!LoanedGun.TryLocalSpecial(out backpack, out var item) || !item.IsLoaded || !TryMarker(item.GearIDRange?.PublicGearName, out _))
                return false;
            var weapon = item.Instance?.TryCast<Gear.BulletWeapon>();
            if (weapon == null || weapon.WasCollected) return false;
            heavy = weapon;
            return true;
        }

        // Return the original special weapon; the Returning phase restores its
        // ammunition once it settles.
        private static void Return()
        {
            // Without a saved original there is nothing to bring back, so the loan simply ends.
            if (Slot.Own == null) { End(); return; }                // defensive: nothing owned to return
            var agent = PlayerManager.GetLocalPlayerAgent();
            if (agent != null && !agent.WasCollected) { ArsenalAudio.PlayReturn(agent.gameObject, (int)agent.DimensionIndex); StrikeBursts.ReturnGlow(agent, Time.time); }
            // Returning restores the original's ammunition once it settles and then either stashes
            // or ends.
            _phase = Phase.Returning; _phaseStarted = Time.time; _returnRequested = false;
            RequestReturn();
        }

        // The special key, pressed in first person with the special weapon
        // wielded, not reloading and past the switch cooldown.
        private static bool SwitchPressed(Player.PlayerAgent agent, Gear.BulletWeapon weapon, float now)
        {
            // All conditions must hold on the same tick: cooldown passed, not reloading,
            // first-person focus, special slot wielded, and the special action just pressed.
            return now >= _switchReadyAt && !weapon.IsReloading && FocusStateManager.CurrentState == eFocusState.FPS &&
                   agent.Inventory?.WieldedItem?.ItemDataBlock?.inventorySlot == InventorySlot.GearSpecial &&
                   InputMapper.GetButtonDown(InputAction.Special, eFocusState.FPS);
        }

        // Put the borrowed weapon away: remember its rounds, tell the host,
        // and return the original.
        private static void Stash(Player.PlayerBackpack backpack, Gear.BulletWeapon heavy, float now)
        {
            // The rounds are captured before the swap so Equipping can restore them on unstash.
            _heavyStash = new AmmoStash(backpack.AmmoStorage.SpecialAmmo.AmmoInPack, heavy.GetCurrentClip());
            SendLoan(LoanAction.Stashed);
            // Returning sees the stash and settles into Stashed instead of ending the loan.
            _phase = Phase.Returning; _phaseStarted = now; _returnRequested = false;
            RequestReturn();
        }

        // Swap the borrowed weapon back in; its stashed rounds are restored
        // once it settles.
        private static void Unstash(float now)
        {
            // The same build is equipped again; Equipping sees the stash and restores its rounds,
            // skipping the claim.
            var expected = _expected;
            LoanedGun.Require(expected);
            LoanedGun.OwnLeaves();
            _phase = Phase.Equipping; _phaseStarted = now;
            LoanedGun.Equip(expected);
        }

        private static void RequestReturn()
        {
            // The flag is set only on acceptance; otherwise Returning retries on the next tick.
            if (!LoanedGun.EquipOwn()) return;
            _returnRequested = true;
        }

        private static void Abort()
        {
            // Under another plugin's lease the slot cannot be recovered here, so the loan is
            // dropped.
            if (_lease?.Suspended == true)
            {
                Plugin.Error("Heavy weapon loan failed while another plugin held the special slot; the heavy weapon is given up.");
                SendLoan(LoanAction.Returned); End(); return;
            }
            // Recovery is possible only while this loan holds a lease and the saved original is
            // away.
            var recovering = _lease != null && Slot.OwnAway && Slot.Own != null;
            _phase = recovering ? Phase.Returning : Phase.None;
            // A stash exists only after a committed loan, so the claim is failed only for an
            // uncommitted one.
            if (_heavyStash == null) _claim?.Failed();
            if (!recovering) { End(); return; }
            _phaseStarted = Time.time; _returnRequested = false;
            // A failing return request is logged and left to the Returning phase's retries.
            try { RequestReturn(); }
            catch (Exception e) { Plugin.Error("Original special weapon restoration remains pending: " + e); }
        }

        private static void End()
        {
            // The lease is captured before Reset clears the field, then disposed.
            var lease = _lease; Reset(); lease?.Dispose();
            // Once no lease remains and the original is still marked away, it is marked returned.
            if (!Slot.Taken && Slot.OwnAway) Slot.OwnReturned();
        }

        private static void Reset()
        {
            // Clears every loan field; the prompt cache and skin timer are left as they are.
            _phase = Phase.None;
            _lent = null; _launcherIdentity = Guid.Empty; _lease = null; _suspendedInHand = _resumeInHand = false; _expected = null; _loan = null; _heavyStash = null;
            _switchReadyAt = 0; _returnRequested = false; _claim = null;
        }

        private static void ScanSkins()
        {
            // Without the art bundle no models can be spawned, so the scan is skipped.
            if (ArsenalArt.Bundle == null) return;
            PruneSkins();
            var players = PlayerManager.PlayerAgentsInLevel;
            for (var i = 0; i < players.Count; i++)
            {
                var player = players[i];
                if (player == null || player.WasCollected || player.Owner == null ||
                    !PlayerBackpackManager.TryGetBackpack(player.Owner, out var backpack) || backpack == null ||
                    !backpack.TryGetBackpackItem(InventorySlot.GearSpecial, out var item) || item == null ||
                    !item.IsLoaded || !TryMarker(item.GearIDRange?.PublicGearName, out var heavy)) continue;
                var gun = item.Instance;
                if (gun == null || gun.WasCollected) continue;
                // A replaced instance from rejoin/settlement invalidates old handles.
                var late = 0;
                if (Skins.TryGetValue(gun.Pointer, out var worn))
                {
                    // HideLate returning 0 means the existing dressing is intact; otherwise the
                    // sight is restored, the old look destroyed and the gun dressed again.
                    late = worn.Dressed.HideLate();
                    if (late == 0) continue;
                    RestoreSight(worn);
                    var old = worn.Dressed.Look; worn.Dressed.Undo(); UnityEngine.Object.DestroyImmediate(old);
                    Skins.Remove(gun.Pointer);
                }
                else if (HasWeaponLook(gun.transform)) continue;
                Skin(gun, heavy, player.IsLocallyOwned, late);
            }
        }

        private static void PruneSkins()
        {
            if (Skins.Count == 0) return;
            System.Collections.Generic.List<nint> retired = null;
            // Keys are collected first because Skins cannot be changed while it is enumerated.
            foreach (var item in Skins) if (!item.Value.Dressed.Alive) (retired ??= new()).Add(item.Key);
            if (retired != null) foreach (var key in retired) Skins.Remove(key);
        }

        private static bool HasWeaponLook(UnityEngine.Transform gear)
        {
            // Only direct children are searched, by the dressing name.
            for (var i = 0; i < gear.childCount; i++) if (gear.GetChild(i).gameObject.name == LookName) return true;
            return false;
        }

        /// <summary>
        /// The dressing hides the native parts and is named LookName so HasWeaponLook can find it.
        /// </summary>
        private static DressOptions SkinLook(GunNodes gun) => new DressOptions
        {
            HideNative = true, Layer = true, Rotation = ArsenalArt.FrontToForward,
            Name = LookName, Gun = gun
        };

        private static GunNodes NodesOf(ItemEquippable weapon)
        {
            // The weapon's own align transforms are preferred, with the part holder's anchors as
            // fallback; the magazine only comes from the holder.
            var holder = weapon != null ? weapon.GearPartHolder : null;
            return new GunNodes
            {
                RightHand = weapon != null && weapon.m_rightHandGripAlign != null ? weapon.m_rightHandGripAlign : holder?.m_aRightHand,
                LeftHand = weapon != null && weapon.m_leftHandGripAlign != null ? weapon.m_leftHandGripAlign : holder?.m_aLeftHand,
                Muzzle = weapon != null && weapon.MuzzleAlign != null ? weapon.MuzzleAlign : holder?.m_aMuzzle,
                Magazine = holder?.m_aMag
            };
        }

        private static void Skin(Item gear, string heavy, bool local, int late)
        {
            var art = ArsenalArt.Weapon(heavy);
            // A model missing from the bundle leaves the gun undressed.
            if (art == null) return;
            var item = gear.TryCast<ItemEquippable>();
            var dressed = Models.Dress(gear.gameObject, art, SkinLook(NodesOf(item)));
            if (dressed == null) return;
            var worn = new WornLook { Dressed = dressed };
            // Recorded before the sight is redirected, so a skin without a socket is still
            // tracked.
            Skins[gear.Pointer] = worn;
            AimThroughSight(worn, gear, heavy);
        }

        // A heavy weapon model may carry a "SightLook" socket; aiming then lines
        // up through it instead of the game's hidden sight. The native sights
        // are remembered so they can be restored.
        private static void AimThroughSight(WornLook worn, Item item, string heavy)
        {
            // Without a sight socket the game's own sight is kept.
            var socket = Models.Find(worn.Dressed.Look.transform, SightSocket);
            if (socket == null) return;
            var gun = item.TryCast<ItemEquippable>();
            if (gun == null)
            {
                Plugin.Error("The " + heavy + " in a player's hands is not an equippable weapon; " +
                    "aiming lines up the game's hidden sight instead of the model's.");
                return;
            }
            var holder = gun.GearPartHolder;
            // The native sights are saved before both holder and weapon are pointed at the socket.
            worn.NativeHolderSight = holder != null ? holder.m_aSightLook : null;
            worn.NativeWeaponSight = gun.SightLookAlign;
            worn.Gear = gun; worn.Sight = socket;
            if (holder != null) holder.m_aSightLook = socket;
            gun.SightLookAlign = socket;
        }

        private static void RestoreSight(WornLook worn)
        {
            if (worn.Gear == null || worn.Sight == null) return;
            var holder = worn.Gear.GearPartHolder;
            // Each sight is restored only if it still points at this socket, so a later
            // replacement is not overwritten.
            if (holder != null && holder.m_aSightLook == worn.Sight) holder.m_aSightLook = worn.NativeHolderSight;
            if (worn.Gear.SightLookAlign == worn.Sight) worn.Gear.SightLookAlign = worn.NativeWeaponSight;
        }

        private static void Destroy(UnityEngine.GameObject root)
        {
            // Skips null and already collected objects.
            if (root != null && !root.WasCollected) UnityEngine.Object.Destroy(root);
        }

        // Host-side per-loan liveness: remove a heavy loan only after the named
        // backpack slot no longer carries the public marker. An unresolved or
        // unloaded slot is inconclusive and keeps the loan.
        private static bool HostLoanStillPresent(ulong player)
        {
            // A player no longer in the level releases the loan.
            var agent = Level.PlayerByLookup(player);
            if (agent == null) return false;
            if (!PlayerBackpackManager.TryGetBackpack(agent.Owner, out var backpack) || backpack == null)
                return true;   // unresolved backpack: inconclusive
            if (!backpack.TryGetBackpackItem(InventorySlot.GearSpecial, out var item) || item == null || !item.IsLoaded ||
                item.GearIDRange == null)
                return true;   // unloaded/unreadable: inconclusive
            // Observe gets whether any heavy marker is present and decides whether the loan stays.
            return Loans.Observe(player, TryMarker(item.GearIDRange.PublicGearName, out _));
        }

        // ----------------------------------------------------- CLEANUP

        // A released host loan also drops its launcher.
        private static void ReleaseHostLoan(ulong player) { Launchers.Remove(player); }

        // Drop every rack and host loan; a host change aborts an unfinished
        // claim, a checkpoint reload reconciles the slot, anything else ends the loan.
        internal static void Clear(string why)
        {
            // Every rack model is destroyed before the list is cleared; claimables are not
            // withdrawn here.
            foreach (var rack in Racks)
            {
                Destroy(rack.Look);
            }
            Racks.Clear();
            UnavailableRacks.Clear(); Launchers.Clear();
            _promptRack = null; _promptText = _promptKey = "";
            // A pending claim is forgotten only when no loan is running.
            if (_phase == Phase.None) _claim = null;
            // On a host change the host books are dropped and only an unfinished claim aborts; a
            // running loan continues.
            if (why == "host change")
            {
                Loans.Clear();
                if (_phase is Phase.Equipping or Phase.AwaitingCommit) Abort();
                return;
            }
            Loans.Clear();

            // A checkpoint spawn/reload round-trips the item through the
            // backpack.  Let ForgeCore own the saved-original restoration and
            // its clean reconciliation over a reused lease; the queued rack
            // drop and any fast-swap stash always die with the old checkpoint.
            if (why == "checkpoint reload")
            {
                // A loan needs reconciling if one was running or the checkpoint recorded this
                // plugin as the slot's holder.
                var had = _phase != Phase.None || Slot.CheckpointHolder == "EvtaNix.ForgeOrdnanceArsenal";
                var old = _lease; Reset();
                if (!had) return;
                // A still-held lease is reused, otherwise a new one is taken, and it is unparked
                // so Reconciling can proceed.
                _lease = old is { Held: true } ? old : Slot.Take("EvtaNix.ForgeOrdnanceArsenal", () => ArsenalText.T("rack.inHand"));
                _lease.Parked = false; _phase = Phase.Reconciling; _phaseStarted = Time.time;
                return;
            }
            // Any other reason ends the local loan.
            End();
        }

        // ---- Cached rack prompt --------------------------------------------

        private static Rack _promptRack;
        private static Phase _promptPhase;
        private static SpecialSlotLease _promptRefusal;
        /// <summary>
        /// The language version when the text was built; a different version forces a rebuild.
        /// </summary>
        private static int _promptLanguage = -1;
        private static string _promptText = "";
        private static string _promptKey = "";

        private enum Phase
        {
            /// <summary>
            /// No loan; the only phase in which a rack may be picked up.
            /// </summary>
            None,
            /// <summary>
            /// The borrowed or original build is being equipped and must settle within SwapTimeout.
            /// </summary>
            Equipping,
            /// <summary>
            /// Equipped and installed, waiting for the host's commit.
            /// </summary>
            AwaitingCommit,
            /// <summary>
            /// The borrowed weapon is live; the tracker and the switch key are watched.
            /// </summary>
            Active,
            /// <summary>
            /// The original is being brought back; its ammunition is written once it settles.
            /// </summary>
            Returning,
            /// <summary>
            /// After a checkpoint reload, waiting to see which weapon the slot holds.
            /// </summary>
            Reconciling,
            /// <summary>
            /// The original is in hand and the borrowed weapon's rounds are kept for a swap back.
            /// </summary>
            Stashed,
            /// <summary>
            /// Another lease holds the slot; the loan is parked until it resumes.
            /// </summary>
            Suspended
        }
    }
}
