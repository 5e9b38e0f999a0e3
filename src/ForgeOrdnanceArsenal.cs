/*
 * Tracks stasis slow fields, draws the visible parts of strikes, and builds aiming beams and
 * lingering clouds. StasisSlow keeps one list of leased enemy slow zones, keyed by summoner and
 * throw id, and retires each on removal, when the zone stops being active, or on a clear.
 * StrikeBursts sets up StrikeFx lazily from ArsenalArt.Sheets through Ready. EnterLevel,
 * LeaveLevel and Tick then drive its per-level camera warm-up and sound priming, and it keeps
 * shell trails in eight fixed slots. StrikeEffects builds beams and clouds from the sprite pool.
 * Their owners must step them each frame with Show or Tick and call Release when done.
 */
using System;
using GTFO.API;
using UnityEngine;
using SNetwork;
using Player;
using Il2CppInterop.Runtime.Injection;
using ForgeCore;

namespace ForgeOrdnanceArsenal
{
    /// <summary>
    /// Live stasis fields, each holding a slow-zone lease until Remove, Tick or Clear retires it.
    /// </summary>
    internal static class StasisSlow
    {
        /// <summary>
        /// Leases a slow zone for the centre, radius, factor and duration and records it; Tick
        /// later retires it once the lease reports it is no longer active.
        /// </summary>
        internal static void Add(ulong summoner, uint throwId, Vector3 centre, float radius,
                         float factor, float seconds)
        {
            // One field per summoner and throw id: a re-throw that reused an id replaces
            // the earlier field.
            Remove(summoner, throwId);

            Field field = new Field();
            field.Summoner = summoner;
            field.ThrowId = throwId;
            field.Zone = ForgeCore.Enemies.SlowZone(centre, radius, factor, seconds, Owner);
            Fields.Add(field);
        }

        // Stops a field early because its strike was stopped before it finished.
        internal static void Remove(ulong summoner, uint throwId)
        {
            // Walks backwards so RemoveAt inside Retire does not shift entries still to be
            // visited; every matching entry is retired, not just the first.
            for (int i = Fields.Count - 1; i >= 0; --i)
            {
                Field field = Fields[i];
                if (field.Summoner != summoner || field.ThrowId != throwId) continue;

                Retire(i, "ended");
            }
        }

        private const string Owner = "Forge Ordnance Arsenal stasis";

        /// <summary>
        /// Shared by Add, Remove, Tick and Clear; entries are found only by summoner and throw id,
        /// or by an inactive zone, so their order carries no meaning.
        /// </summary>
        private static readonly System.Collections.Generic.List<Field> Fields =
            new System.Collections.Generic.List<Field>();

        /// <summary>
        /// Takes the entry out of the list before disposing its lease, so the list never holds a
        /// disposed lease. The mismatch count is read after Dispose and is logged through
        /// Plugin.Error, which reports a given message at most once.
        /// </summary>
        private static void Retire(int index, string why)
        {
            Field field = Fields[index];
            Fields.RemoveAt(index);
            field.Zone.Dispose();
            if (field.Zone.Mismatches > 0)
            {
                Plugin.Error("Stasis field of throw " + field.ThrowId + " " + why
                             + ": slowed " + field.Zone.Slowed + " enemy(ies), but "
                             + field.Zone.Mismatches + " speed write(s) did not read back;"
                             + " those enemies were not slowed.");
            }
        }

        /// <summary>
        /// Expiry comes from the lease's own Active flag, so each field ends on this peer's timing;
        /// backwards iteration keeps indices valid across removals.
        /// </summary>
        internal static void Tick(float now)
        {
            for (int i = Fields.Count - 1; i >= 0; --i)
            {
                if (Fields[i].Zone.Active) continue;
                Retire(i, "timed out on this peer");
            }
        }

        private sealed class Field
        {
            internal ulong Summoner;
            internal uint ThrowId;
            internal SlowZoneLease Zone;
        }

        /// <summary>
        /// Retires from the tail each time, so every RemoveAt is at the end, and loops until the
        /// list is empty.
        /// </summary>
        internal static void Clear()
        {
            while (Fields.Count > 0) Retire(Fields.Count - 1, "cleared");
        }
    }

    // The drawn half of strikes: trails, blasts and bursts.
    internal static class StrikeBursts
    {
        // Shell trails that may be in flight at once.
        private const int TrailSlots = 8;

        /// <summary>
        /// Set once Warm has placed its effect; EnterLevel clears it so each level warms again.
        /// </summary>
        private static bool _warmed;
        /// <summary>
        /// Gates Tick, so nothing is warmed or primed outside a level.
        /// </summary>
        private static bool _inLevel;
        /// <summary>
        /// Stays true until ArsenalAudio.Prewarm reports success.
        /// </summary>
        private static bool _priming;

        /// <summary>
        /// Initialises StrikeFx on first use from the loaded art sheets. While the sheets are
        /// missing it returns false on every call, and the failure message is logged once.
        /// </summary>
        private static bool Ready()
        {
            if (StrikeFx.Ready) return true;
            ArsenalSheets sheets = ArsenalArt.Sheets;
            if (sheets == null)
            {
                Plugin.Error("Strike blasts and trails are not drawn: " + ArsenalArt.Failure);
                return false;
            }
            StrikeFx.Init(sheets);
            return true;
        }

        // Builds the effects ahead of a strike so its phases reuse what is warm.
        internal static void Prepare()
        {
            // StrikeEffects.Prepare also needs the sheets; StrikeFx.Prepare runs only when both
            // Ready and it succeed.
            if (Ready() && StrikeEffects.Prepare()) StrikeFx.Prepare();
        }

        // Once per level, as soon as the local agent has a camera: one effect in front of
        // the view first instantiates the effects.
        private static void Warm(float now)
        {
            // Warm does not call Ready itself, so it waits until some strike has initialised
            // StrikeFx, retrying each tick until then.
            if (!StrikeFx.Ready) return;
            PlayerAgent local = PlayerManager.GetLocalPlayerAgent();
            // Without a live local agent and camera there is no view to place the effect in;
            // _warmed stays false and Tick tries again next frame.
            if (local == null || local.WasCollected || local.FPSCamera == null) return;

            Transform view = local.FPSCamera.transform;
            // Two metres along the camera's forward axis.
            StrikeFx.Warm(view.position + view.forward * 2f);
            _warmed = true;
        }

        /// <summary>
        /// Warming and priming run in that order, and each repeats on later ticks until it has
        /// succeeded.
        /// </summary>
        internal static void Tick(float now)
        {
            if (!_inLevel) return;
            if (!_warmed) Warm(now);
            if (_priming) PrimeSounds();
        }

        internal static void EnterLevel()
        {
            _inLevel = true;
            // Both warm-up and priming start over on every level entry.
            _priming = true;
            _warmed = false;
        }

        internal static void LeaveLevel()
        {
            _inLevel = false;
            // _warmed is left as it is; the next EnterLevel resets it.
            _priming = false;
        }

        // Pays each sound's first-play cost while the level starts rather than on the
        // first shell. Retried each tick until the local agent exists and the prewarm
        // succeeds.
        private static void PrimeSounds()
        {
            PlayerAgent local = PlayerManager.GetLocalPlayerAgent();
            if (local == null || local.WasCollected || local.FPSCamera == null) return;
            // A false from Prewarm keeps _priming set, so the next Tick calls it again.
            _priming = !ArsenalAudio.Prewarm();
        }

        internal static void Clear()
        {
            // Priming starts over only if a level is still running.
            _priming = _inLevel;
            // Ends every slot, empty ones included, since EndTrail tolerates a null slot.
            for (int i = 0; i < TrailSlots; ++i) EndTrail(i);
            StrikeFx.Reset();
        }

        /// <summary>
        /// The slot index that BeginTrail returns is the handle that MoveTrail and EndTrail take.
        /// </summary>
        private static readonly ForgeVisual.Trail[] Shells =
            new ForgeVisual.Trail[TrailSlots];
        /// <summary>
        /// Three styles built on first use, indexed by BeginTrail's style number: 0 bomblet, 1
        /// ordinary shell, 2 precision or hunter.
        /// </summary>
        private static readonly ForgeVisual.TrailStyle[] TrailStyles =
            new ForgeVisual.TrailStyle[3];
        // The x and z offsets of a cluster burst's shells.
        private static readonly float[] Scatter = new float[ClusterScatter.Fragments * 2];

        // Returns the trail slot, or -1 when the look draws no trail or no slot is free.
        internal static int BeginTrail(ShellLook look, StrikeKind kind, Vector3 from,
                                       float now)
        {
            if (look == ShellLook.Artillery || look == ShellLook.Drop) return -1;
            if (!Ready()) return -1;

            // A bomblet look gets style 0 whatever the kind, a precision or hunter shell style 2,
            // and any other shell style 1.
            int style;
            if (look == ShellLook.Bomblet) style = 0;
            else if (kind == StrikeKind.Precision || kind == StrikeKind.Hunter) style = 2;
            else style = 1;
            // A ref into the array, so the style built on first use is stored for later calls.
            ref ForgeVisual.TrailStyle trailStyle = ref TrailStyles[style];
            // Width scale by style: 0 gives 0.55, 1 gives 1, 2 gives 1.3.
            if (trailStyle == null)
                trailStyle = StrikeFx.ShellTrail(style == 2 ? 1.3f : style == 0 ? 0.55f : 1f);

            // A slot is free when it is empty or its trail is no longer Alive; with all eight
            // alive the shell flies without a trail.
            for (int i = 0; i < TrailSlots; ++i)
            {
                ForgeVisual.Trail current = Shells[i];
                if (current == null || !current.Alive)
                {
                    Shells[i] = ForgeVisual.Trails.Rent(from, trailStyle);
                    // A refused rent returns -1 without trying other slots and leaves null in the
                    // slot.
                    if (Shells[i] != null) return i;
                    return -1;
                }
            }
            return -1;
        }


        // Moves a shell's trail centre with its position; one write per shell per frame.
        internal static void MoveTrail(int slot, Vector3 position, float progress, float now)
        {
            // Out-of-range slots, including the -1 of a refused BeginTrail, are ignored, so
            // callers can pass their slot back unchecked.
            if (slot >= 0 && slot < TrailSlots) Shells[slot]?.Move(position, progress);
        }

        internal static void EndTrail(int slot)
        {
            if (slot < 0 || slot >= TrailSlots) return;
            // The slot is cleared after End so that BeginTrail can reuse it at once.
            Shells[slot]?.End();
            Shells[slot] = null;
        }

        internal static void Blast(StrikeKind kind, Vector3 at, float radius, float now)
        {
            if (!Ready()) return;
            // Precision and hunter share the big blast. Incendiary splashes at 1.7 times the
            // radius, so a 4 m strike splashes 6.8 m. Cluster uses 0.7 times with the cluster
            // flag, and every other kind gets the plain small blast.
            switch (kind)
            {
                case StrikeKind.Precision:
                case StrikeKind.Hunter:
                    StrikeFx.BigBlast(at, radius);
                    break;
                case StrikeKind.Incendiary:
                    StrikeFx.FireSplash(at, radius * 1.7f);
                    break;
                case StrikeKind.Cluster:
                    StrikeFx.SmallBlast(at, radius * 0.7f, true);
                    break;
                default:
                    StrikeFx.SmallBlast(at, radius, false);
                    break;
            }
        }

        internal static void ClusterCentre(Vector3 at, float blast, float now)
        {
            if (Ready()) StrikeFx.ClusterCentre(at, blast);
        }

        internal static void ClusterBurst(ulong summoner, uint throwId, Vector3 burst,
                                          Vector3 impact, float blast, float flight,
                                          float now)
        {
            if (!Ready()) return;
            // Seeded from the throw and the impact, so every peer scatters the shells alike.
            ClusterScatter.Offsets(ClusterScatter.Seed(summoner, throwId, impact.x, impact.z),
                                   ClusterScatter.Fragments, blast * 0.9f, Scatter);
            StrikeFx.ClusterBurst(burst, impact, Scatter, ClusterScatter.Fragments, flight, 1f);
        }

        internal static void GasBurst(Vector3 at, float now)
        {
            if (Ready()) StrikeFx.GasBurst(at);
        }

        internal static void StasisPulse(Vector3 centre, float radius, float now)
        {
            if (Ready()) StrikeFx.StasisPulse(centre, radius);
        }

        internal static void BeamCharge(Vector3 at, Color colour, float now)
        {
            if (Ready()) StrikeFx.BeamCharge(at, colour);
        }

        internal static void BeamMark(Vector3 at, Color colour, float now)
        {
            if (Ready()) StrikeFx.BeamMark(at, colour);
        }

        // A glow just in front of the view, low and to the right.
        internal static void ReturnGlow(PlayerAgent agent, float now)
        {
            // The camera is checked before Ready so a missing camera costs no setup; agent itself
            // must not be null, since it is read directly.
            if (agent.FPSCamera == null || !Ready()) return;
            Transform view = agent.FPSCamera.transform;
            // 0.55 m forward, 0.14 m right and 0.14 m down from the camera.
            StrikeFx.ReturnGlow(view.position + view.forward * 0.55f
                                + view.right * 0.14f - view.up * 0.14f);
        }

    }

    // Aiming beams with their reticles, and the lingering clouds of strikes.
    internal static class StrikeEffects
    {
        /// <summary>
        /// Shared by Prepare and Beam.Show, so the prepared reticle matches the ones later shown.
        /// </summary>
        private const float ReticleRadius = 0.75f;
        internal static readonly Color BeamColour = new Color(1f, 0.22f, 0.12f, 1f);

        /// <summary>
        /// One style shared by every beam; only the colour differs per beam.
        /// </summary>
        private static readonly ForgeVisual.BeamStyle BeamLook =
            new ForgeVisual.BeamStyle { CoreWidth = 0.07f, CorePerMetre = 0f, GlowWidth = 0.45f,
                                        CoreOpacity = 1f, GlowOpacity = 0.4f, Column = false };

        // Places and removes one reticle so it is built before the first beam.
        internal static bool Prepare()
        {
            if (ArsenalArt.Sheets == null) return false;
            // The null-conditional Remove covers a refused placement; Prepare still reports true,
            // since only the art is required.
            ForgeVisual.GroundMarker.Place(Vector3.zero, ReticleRadius, BeamColour,
                ForgeVisual.GroundMarkerStyle.Reticle, float.NaN)?.Remove();
            return true;
        }

        // Null when the art failed to load or the beam could not be created.
        internal static Beam CreateBeam(Color colour, float now)
        {
            ArsenalSheets sheets = ArsenalArt.Sheets;
            if (sheets == null)
            {
                Plugin.Error("Strike beams and clouds are not drawn: " + ArsenalArt.Failure);
                return null;
            }
            // A refused beam returns null before any sprites are attached, so nothing is left to
            // release.
            ForgeVisual.Beam line = ForgeVisual.Beams.Create(colour, BeamLook);
            if (line == null) return null;

            // The flare is the beam colour halfway to white at 0.85 alpha; for BeamColour (1,
            // 0.22, 0.12) that gives (1, 0.61, 0.56).
            Color brighter = new Color(Mathf.Lerp(colour.r, 1f, 0.5f),
                                       Mathf.Lerp(colour.g, 1f, 0.5f),
                                       Mathf.Lerp(colour.b, 1f, 0.5f), 0.85f);
            ForgeVisual.Sprite flare = Attached(sheets.Flare, brighter);
            ForgeVisual.Sprite spark = Attached(sheets.Spark, colour);
            return new Beam(line, flare, spark, colour, now);
        }

        // A null sprite is a pool decline.
        private static ForgeVisual.Sprite Attached(ForgeVisual.SpriteSheet sheet, Color colour)
        {
            // Placed at the origin at unit size; Beam.Show moves, sizes and turns the sprite every
            // frame.
            ForgeVisual.SpriteSpawn spawn = ForgeVisual.SpriteSpawn.Of(sheet,
                    ForgeVisual.SpriteFace.Face, Vector3.zero, 1f, 1f, 1f, colour, colour);
            spawn.Blend = ForgeVisual.FxBlend.Additive;
            spawn.FadeIn = 0f;
            spawn.Cell = 0;                               // flare and spark carry one shape each
            spawn.Rotation = 0f;
            return ForgeVisual.SpritePool.Attach(ref spawn);
        }

        /// <summary>
        /// Flip rate for animated smoke puffs; Spawn also divides each puff's phase by it.
        /// </summary>
        private const float SmokeFps = 9f;

        // Null when the art failed to load or the kind has no cloud.
        internal static Cloud CreateCloud(StrikeKind kind, Vector3 centre, float radius,
                                          Color colour, float start, float ends, uint seed)
        {
            ArsenalSheets sheets = ArsenalArt.Sheets;
            if (sheets == null)
            {
                Plugin.Error("Strike beams and clouds are not drawn: " + ArsenalArt.Failure);
                return null;
            }
            Cloud cloud = new Cloud
            {
                Start = start,
                Ends = ends,
                Centre = centre,
            };

            // A fixed function of the seed, so the same seed always gives the same puff layout,
            // sizes and colours.
            System.Random random = new System.Random((int) seed * 7919 + 13);
            // Every F call advances the shared generator, and C# evaluates arguments left to
            // right, so the draw order in each Spawn call is fixed.
            float F() { return (float) random.NextDouble(); }

            switch (kind)
            {
                case StrikeKind.Gas:
                    {
                        // Count follows the area: radius 6 gives 36 × 0.45 = 16.2, so 16 puffs;
                        // radius 4 gives 7.2, clamped up to 12; radius 9 gives 36.45, clamped down
                        // to 28.
                        int count = Math.Clamp((int) Math.Round(radius * radius * 0.45f), 12, 28);
                        for (int i = 0; i < count; ++i)
                        {
                            // Green, slowly drifting haze.
                            cloud.Add(Spawn(sheets.Smoke, true, centre, radius * 0.9f,
                                random, 0.25f, 1.9f,
                                new Color(0.42f + 0.25f * F(), 0.85f + 0.12f * F(),
                                          0.16f + 0.10f * F(), 0.55f + 0.2f * F()),
                                radius * (0.55f + 0.3f * F()), 8f, 0f, 0f, 0.05f));
                        }
                        break;
                    }
                case StrikeKind.Incendiary:
                    {
                        // The same area rule clamped to 10 to 22; a 6 m radius gives 16 flames.
                        int flames = Math.Clamp(
                            (int) Math.Round(radius * radius * 0.45f), 10, 22);
                        for (int i = 0; i < flames; ++i)
                        {
                            // Flickering patches of flame.
                            cloud.Add(Spawn(sheets.Fire, false, centre, radius * 0.85f,
                                random, 0.15f, 0.9f,
                                new Color(1, 0.38f + 0.30f * F(), 0.06f + 0.06f * F(), 0.7f + 0.2f * F()),
                                0.9f + 0.9f * F(), 40f, 0f, 9f + 6f * F(), 0));
                        }
                        // Half as many rising smoke puffs as flames.
                        int plume = Math.Clamp(flames / 2, 5, 11);
                        // 16 flames give 8 smoke puffs; the clamp keeps the count between 5 and
                        // 11.
                        for (int i = 0; i < plume; ++i)
                        {
                            cloud.Add(Spawn(sheets.Smoke, true, centre, radius * 0.7f,
                                random, 1.2f, 2.2f,
                                new Color(0.12f, 0.11f, 0.1f, 0.55f + 0.2f * F()),
                                2.2f + 1.6f * F(), 12f, 0.45f + 0.35f * F(), 0f, 0));
                        }
                        break;
                    }
                case StrikeKind.Stasis:
                    {
                        // Radius 6 gives 36 × 0.28 = 10.08, so 10 mist sprites, clamped to 8 to
                        // 20.
                        int count = Math.Clamp((int) Math.Round(radius * radius * 0.28f), 8, 20);
                        for (int i = 0; i < count; ++i)
                        {
                            // Pale blue mist standing over the floor.
                            cloud.Add(Spawn(sheets.Mist, false, centre, radius * 0.9f,
                                random, 0.15f, 1.2f,
                                new Color(0.45f + 0.20f * F(), 0.75f + 0.15f * F(),
                                          1, 0.20f + 0.1f * F()),
                                radius * (0.3f + (0.2f * F())), 5f, 0f, 0f, 0));
                        }
                        break;
                    }
                default:
                    // Only gas, incendiary and stasis have clouds; for other kinds the Cloud built
                    // above is dropped with no sprites attached.
                    return null;
            }

            // The ground mark of the kind, at the strike's radius.
            cloud.Mark = ForgeVisual.GroundMarker.Place(centre, radius, colour,
                kind == StrikeKind.Incendiary ? ForgeVisual.GroundMarkerStyle.IncendiaryStain
                : kind == StrikeKind.Gas ? ForgeVisual.GroundMarkerStyle.Stain
                : ForgeVisual.GroundMarkerStyle.Indicator, float.NaN);
            // The mark starts transparent, and Cloud.Tick raises its opacity with age.
            if (cloud.Mark != null) cloud.Mark.Opacity = 0f;
            // One tick up front rather than on the next frame.
            cloud.Tick(start);
            return cloud;
        }

        // A puff at a random point within the radius around the centre, pulled in short of
        // any wall in that direction and set on the ground below, at a random height
        // between low and high.
        private static Puff Spawn(ForgeVisual.SpriteSheet sheet, bool animated, Vector3 centre, float radius,
                                  System.Random random, float low, float high, Color colour,
                                  float size, float spin, float rise, float flicker,
                                  float  drift)
        {
            float F() { return (float) random.NextDouble(); }

            // A uniform heading around the vertical axis.
            float heading = F() * Mathf.PI * 2f;
            Vector3 direction = new Vector3(Mathf.Cos(heading), 0f, Mathf.Sin(heading));
            // The square root of a uniform draw spreads puffs evenly over the disc's area rather
            // than bunching them at the centre.
            float reach = Mathf.Sqrt(F()) * radius;
            // Keeps the sprite's own body clear of the wall.
            if (Physics.Raycast(centre + Vector3.up, direction, out var wall,
                                reach + size * 0.4f, LayerManager.MASK_WORLD,
                                QueryTriggerInteraction.Ignore))
            {
                // Clamps reach to the wall distance less 0.4 of the size, never below zero; reach
                // 5, size 2 and a wall 3 m away give 2.2.
                reach = Math.Max(0f,
                    Math.Min(reach, Vector3.Distance(centre + Vector3.up, wall.point) - size * 0.4f));
            }
            Vector3 home = Strikes.Ground(centre + direction * reach);
            // Picks a start cell from 0 to Frames minus 1.
            int cell = random.Next(sheet.Frames);
            // Drift is up to half the drift value either way on each horizontal axis, spin up to
            // the spin value either way, and phase a full turn in radians.
            Puff p = new Puff
            {
                Colour = colour, Size = size, Rise = rise, Flicker = flicker,
                Home = home + Vector3.up * (low + (high - low) * F()),
                Drift = new Vector3(F() - 0.5f, 0, F() - 0.5f) * drift,
                Spin = (F() - 0.5f) * 2f * spin,
                Phase = F() * 6.283f,
            };
            // Spawned transparent with a seeded cell; the cloud's tick fades it in.
            ForgeVisual.SpriteSpawn look = ForgeVisual.SpriteSpawn.Of(sheet, ForgeVisual.SpriteFace.Face, p.Home,
                    1, size, size, new Color(colour.r, colour.g, colour.b, 0),
                    new Color(colour.r, colour.g, colour.b, 0));
            look.FadeIn = 0f;
            look.Cell = cell;
            if (animated)
            {
                look.Flip = true;
                look.FlipFps = SmokeFps;
                // The phase is scaled by 2.4 / SmokeFps so that puffs start their flipbooks at
                // different points and do not animate in step.
                look.FlipPhase = p.Phase * 2.4f / SmokeFps;
            }
            p.Sprite = ForgeVisual.SpritePool.Attach(ref look);
            return p;
        }

        // The aiming beam of one strike, with its reticle, flare and spark.
        internal sealed class Beam
        {
            internal Beam(ForgeVisual.Beam line, ForgeVisual.Sprite flare, ForgeVisual.Sprite spark, Color colour, float born)
            { _line = line; _flare = flare; _spark = spark; _colour = colour; _born = born; }

            /// <summary>
            /// Meant to be called each frame with the current time; every value is derived from the
            /// beam's age, and only the reticle is kept between calls.
            /// </summary>
            internal void Show(Vector3 from, Vector3 to, float now)
            {
                float age = now - _born;
                // Width grows from 0 to full over the first 0.35 s; at 0.2 s it is about 0.57.
                float grow = Mathf.Clamp01(age / 0.35f);
                // Two sines give a flicker between about 0.74 and 1.26.
                float flicker = 1f + 0.18f * Mathf.Sin(age * 19f) + 0.08f * Mathf.Sin(age * 47f);
                _line.Width = grow;
                _line.CoreScale = 0.9f + 0.1f * flicker;
                _line.GlowWidthScale = flicker;
                _line.Show(from, to);
                // The reticle follows the beam's end, placed again if it was lost.
                if (_reticle == null || !_reticle.Alive)
                    _reticle = ForgeVisual.GroundMarker.Place(to, StrikeEffects.ReticleRadius, _colour,
                                              ForgeVisual.GroundMarkerStyle.Reticle, float.NaN);
                else _reticle.Move(to);
                // The reticle fades in with the beam's width.
                if (_reticle != null) _reticle.Opacity = grow;

                // Flare and spark tint: the beam colour 65 percent of the way to white.
                Color tint = new Color(Mathf.Lerp(_colour.r, 1f, 0.65f),
                                       Mathf.Lerp(_colour.g, 1f, 0.65f),
                                       Mathf.Lerp(_colour.b, 1f, 0.65f), 1f);
                Vector3 spot = to + Vector3.up * 0.15f;
                ForgeVisual.SpritePool.Move(_flare, spot, Vector3.zero);
                ForgeVisual.SpritePool.Resize(_flare, 1.1f * grow * flicker, 1f);
                ForgeVisual.SpritePool.Turn(_flare, age * 140f * Mathf.Deg2Rad);

                // The spark changes every twelfth of a second: the frame number times 0.61803,
                // taken mod 1, gives a jitter with no generator; frame 3 gives 1.854, so 0.854.
                int frame = (int) (age * 12f);
                float jitter = frame * 0.61803f % 1f;
                ForgeVisual.SpritePool.Move(_spark, spot, Vector3.zero);
                ForgeVisual.SpritePool.Resize(_spark, grow * (0.9f + 0.6f * jitter), 1f);
                ForgeVisual.SpritePool.Turn(_spark, jitter * 360f * Mathf.Deg2Rad);
                // Spark alpha varies between 0.65 and 1 by a second fraction of the frame number.
                ForgeVisual.SpritePool.Recolour(_spark, new Color(tint.r, tint.g, tint.b,
                                                0.65f + 0.35f * (frame * 0.3819f % 1f)));
            }

            /// <summary>
            /// Frees the line, the reticle and both sprites; the owner calls it once the beam is
            /// done.
            /// </summary>
            internal void Release()
            {
                _line.Release();
                _reticle?.Remove();
                _reticle = null;
                ForgeVisual.SpritePool.Kill(_flare);
                ForgeVisual.SpritePool.Kill(_spark);
            }
            private readonly ForgeVisual.Beam _line;
            private ForgeVisual.GroundMarker _reticle;
            private readonly ForgeVisual.Sprite _flare, _spark;
            private readonly Color _colour;
            private readonly float _born;
        }

        // One puff of a cloud; the cloud's tick rewrites it from its clock.
        internal sealed class Puff
        {
            /// <summary>
            /// Null when the pool declined the sprite.
            /// </summary>
            internal ForgeVisual.Sprite Sprite;
            /// <summary>
            /// Position at full growth; Cloud.Tick scales its offset from the centre.
            /// </summary>
            internal Vector3 Home;
            internal Vector3 Drift;
            internal Color Colour;
            internal float Size, Spin, Phase, Rise, Flicker;
        }

        // A lingering cloud of puffs and its ground mark, stepped at most thirty times a
        // second; it fades in after Start and out towards Ends.
        internal sealed class Cloud
        {
            internal float Start, Ends;
            internal Vector3 Centre;
            internal ForgeVisual.GroundMarker Mark;
            private const float StepSeconds = 1f / 30f;
            /// <summary>
            /// Starts at zero, so the first Tick, including the one in CreateCloud, always runs.
            /// </summary>
            private float _nextStep;
            internal void Add(Puff p) { _puffs.Add(p); }
            internal void Release()
            {
                // Kills every puff sprite and removes the mark; the owner calls it when the cloud
                // ends.
                foreach (Puff p in _puffs) ForgeVisual.SpritePool.Kill(p.Sprite);
                _puffs.Clear();
                Mark?.Remove();
                Mark = null;
            }
            internal void Tick(float now)
            {
                // Calls more often than thirty times a second return at once, and sprites keep
                // their last state.
                if (now < _nextStep) return;
                _nextStep = now + StepSeconds;
                float age = now - Start;
                // Fades in over 1.2 s after Start and out over the last 1.5 s before Ends; 0.6 s
                // in with 10 s left gives 0.5.
                float alpha = Mathf.Clamp01(age / 1.2f) * Mathf.Clamp01((Ends - now) / 1.5f);
                // Puffs spread from 45 percent to full distance and size over the first 1.6 s.
                float grow = 0.45f + 0.55f * Mathf.Clamp01(age / 1.6f);
                foreach (Puff p in _puffs)
                {
                    Vector3 drift = new Vector3(
                        Mathf.Sin(age * 0.35f + p.Phase), 0f,
                        Mathf.Cos(age * 0.29f + p.Phase * 1.7f)) * 0.35f;
                    // Rising puffs climb at Rise metres per second and wrap back to the floor
                    // every 2.4 m.
                    float lift = p.Rise > 0f ? Mathf.Repeat(age * p.Rise + p.Phase, 2.4f) : 0f;
                    Vector3 point = Centre + (p.Home - Centre) * grow + p.Drift * age + drift
                                    + Vector3.up * lift;
                    float flicker = p.Flicker > 0f
                        ? 0.8f + 0.2f * Mathf.Sin(age * p.Flicker + p.Phase * 3f) : 1f;
                    float swell = 1f + 0.08f * Mathf.Sin(age * 0.9f + p.Phase);
                    // Rising puffs thin out as they climb.
                    float thin = p.Rise > 0f ? 1f - lift / 2.4f : 1f;
                    // Final alpha is the puff's own alpha times the fade, the thinning, and a
                    // flicker term between 0.9 and 1.
                    float a = p.Colour.a * alpha * thin * (0.9f + 0.1f * flicker);
                    ForgeVisual.SpritePool.Move(p.Sprite, point, Vector3.zero);
                    ForgeVisual.SpritePool.Resize(p.Sprite, p.Size * grow * swell * flicker, 1f);
                    ForgeVisual.SpritePool.Recolour(p.Sprite, new Color(p.Colour.r, p.Colour.g, p.Colour.b, a));
                    // The phase times 57 turns the radian phase into roughly degrees, so each puff
                    // starts at its own angle before spinning.
                    ForgeVisual.SpritePool.Turn(p.Sprite, (p.Phase * 57f + age * p.Spin) * Mathf.Deg2Rad);
                }
                // The mark fades in faster than the puffs, over 0.4 s, and out with them over the
                // last 1.5 s.
                if (Mark != null && Mark.Alive)
                    Mark.Opacity = Mathf.Clamp01(age / 0.4f) * Mathf.Clamp01((Ends - now) / 1.5f);
            }
            private readonly System.Collections.Generic.List<Puff> _puffs
                = new System.Collections.Generic.List<Puff>();
        }
    }
}
