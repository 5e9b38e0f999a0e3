using ForgeOrdnance;
using GTFO.API;
using System.Text.Json;

namespace ForgeOrdnanceArsenal;

// The strike ordnance payload: parses its state into `StrikeSpec`, spends the charge through
// `Strikes.Start`, and hands beacon landings and timed data updates to `StrikeVisuals`.
internal sealed class StrikePayload : IOrdnancePayload, IOrdnancePayloadParser
{
    public StrikePayload()
    {
        // Each level build prepares the strike visuals.
        LevelAPI.OnBuildDone += StrikeVisuals.BeginLevel;
    }

    // A beacon landing is drawn by the strike visuals.
    public void OnBeaconLanded(OrdnancePresentation presentation) => StrikeVisuals.AdmitBeam(presentation);

    // The payload's state, parsed into `StrikeSpec`.
    public object? Parse(JsonElement payload) => StrikeSpec.Parse(payload);

    // The strike handles its own arrival.
    public bool HasOwnArrival => true;

    // Spend the charge (`Strikes.Start`).
    public void Execute(OrdnanceExecution execution) => Strikes.Start(execution);

    /// <summary>
    /// Timed data updates received over the network go to the strike visuals unchanged.
    /// </summary>
    public void OnData(OrdnancePayloadData data) => StrikeVisuals.Receive(data);
}
