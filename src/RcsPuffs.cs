using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Brutal.Numerics;
using HarmonyLib;
using KSA;


namespace CharacterManager;


// Reads a mod's `RcsPuff` entries for a character attachment: a position and an optional exhaust
// direction per nozzle template. While the setting is on and a kitten's jetpack attachment has
// such entries, the matching `RocketNozzle` effects are moved there; otherwise their original
// positions and directions are put back.
internal static class RcsPuffs
{
    internal const string Tag = "CharacterManager.RcsPuffs";


    // An attachment id to its puff positions and directions, by nozzle template id.
    internal static readonly Dictionary<string, Dictionary<string, (float3 Position, float3? Direction)>> ByAttachment
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Keyed weakly by kitten, so an entry goes away with its kitten. An entry's presence means
    /// that kitten's nozzles are currently moved; its values are what gets restored.
    /// </summary>
    private static readonly ConditionalWeakTable<KittenEva, Dictionary<RocketNozzle, (float3 Position, float3 Direction)>> Moved = new();


    internal static void Read(XDocument doc)
    {
        // Only attachments that declare at least one puff are kept.
        foreach (var element in doc.Descendants("CharacterAttachment"))
        {
            var puffs = new Dictionary<string, (float3 Position, float3? Direction)>(StringComparer.Ordinal);
            foreach (var p in element.Element(Tag)?.Elements("RcsPuff") ?? Enumerable.Empty<XElement>())
            {
                // Entries without a Nozzle are skipped. A later entry with the same Nozzle
                // replaces the earlier one.
                if ((string?)p.Attribute("Nozzle") is not { } name)
                    continue;
                // Missing coordinates count as 0.
                float3 position = new((float?)p.Attribute("X") ?? 0f, (float?)p.Attribute("Y") ?? 0f,
                                      (float?)p.Attribute("Z") ?? 0f);
                // A direction is read only when DX is given; DY and DZ default to 0, so DX="1"
                // alone gives (1, 0, 0).
                float3? direction = p.Attribute("DX") is null
                    ? null
                    : new((float?)p.Attribute("DX") ?? 0f,
                          (float?)p.Attribute("DY") ?? 0f,
                          (float?)p.Attribute("DZ") ?? 0f);
                puffs[name] = (position, direction);
            }

            // Attachments without puffs or without an id are dropped. A later document with the
            // same id replaces the earlier puffs.
            if (puffs.Count <= 0 || AnimationExtensions.IdOf(element) is not { } id)
                continue;
            ByAttachment[id] = puffs;
            Log.Info($"{id}: {puffs.Count} RCS puff positions");
        }
    }


    // Moves the nozzles to the attachment's puff positions while the setting is on and the jetpack
    // attachment has them, restores them otherwise.
    internal static void Update(KittenEva kitten)
    {
        string? attachment = kitten.Character?.CharacterMMU?.Ref;
        bool shouldMove = Settings.Current.RcsPuffsAtJetpack && attachment is not null &&
                          ByAttachment.ContainsKey(attachment);
        bool isMoved = Moved.TryGetValue(kitten, out var originals);
        // Runs on every render-data build, so nothing is done while the wanted and current states
        // match.
        if (shouldMove == isMoved)
            return;

        if (!shouldMove)
        {
            // Back to the original positions and directions.
            foreach (var (nozzle, p) in originals!)
            {
                nozzle.FxLocationAsmb = p.Position;
                nozzle.FxExhaustDirectionAsmb = p.Direction;
            }
            Moved.Remove(kitten);
            return;
        }

        var puffs = ByAttachment[attachment!];
        // Only nozzles whose template id has a puff are recorded. Their direction is saved even
        // when the puff keeps it, so the restore always writes both values.
        originals = new();
        foreach (var nozzle in kitten.Parts.RocketNozzles.ModulesAndStates)
        {
            if (!puffs.TryGetValue(nozzle.Module.TemplateId, out var puff))
                continue;
            originals[nozzle.Module] = (nozzle.Module.FxLocationAsmb, nozzle.Module.FxExhaustDirectionAsmb);
            nozzle.Module.FxLocationAsmb = puff.Position;
            if (puff.Direction is { } direction)
                nozzle.Module.FxExhaustDirectionAsmb = direction;
        }
        // Add throws on an existing key; none exists here, because isMoved was false.
        Moved.Add(kitten, originals);
    }
}


// Updates the nozzles each time a kitten's render data is built. An exception switches this off
// (logged once) rather than repeating every frame.
[HarmonyPatch(typeof(KittenEva), nameof(KittenEva.UpdateRenderData))]
internal static class RcsPuffsUpdate
{
    private static bool _failed;


    private static void Postfix(KittenEva __instance)
    {
        // The flag is static: after one failure, no kitten's nozzles are moved or restored again
        // this session.
        if (_failed)
            return;
        try
        {
            RcsPuffs.Update(__instance);
        }
        catch (Exception ex)
        {
            _failed = true;
            Log.Error("RCS puff positions are off (a game update?)", ex);
        }
    }
}
