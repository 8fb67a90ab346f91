using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;


namespace CharacterManager;


// The parts of the game's code this mod reads or replaces by name. Each feature checks its
// members up front; whatever is missing is logged, and that feature is switched off instead of
// failing later.
internal static class GameMembers
{
    /// <summary>
    /// A member counts as present when a field or a method of that name exists; nothing else is
    /// looked up. An empty list passes.
    /// </summary>
    private static bool Check((Type Type, string Member)[] members, string feature)
    {
        string[] missing = members
            .Where(m => AccessTools.Field(m.Type, m.Member) is null
                        && AccessTools.Method(m.Type, m.Member) is null)
            .Select(m => $"{m.Type.Name}.{m.Member}")
            .ToArray();

        if (missing.Length > 0)
            Log.Error($"{feature} are off: this game version has no {string.Join(", ", missing)}");

        return missing.Length == 0;
    }


    // Patches each class on its own, so a patch this game version can't take is logged and
    // skipped instead of stopping the others.
    internal static void Patch(Harmony harmony)
    {
        // Only types carrying a HarmonyPatch attribute, inherited ones included, are patched.
        foreach (var type in AccessTools.GetTypesFromAssembly(typeof(GameMembers).Assembly)
                     .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0))
        {
            try
            {
                harmony.CreateClassProcessor(type).Patch();
            }
            catch (Exception ex)
            {
                Log.Error($"patch {type.Name} could not be applied (a game update?)", ex);
            }
        }
    }


    // What each feature reaches into the game for.
    private static readonly (Type Type, string Member)[] Animation =
    [
        (typeof(KSA.KittenRenderable), "_ladderAnim"),
        (typeof(KSA.KittenRenderable), "_lastLadderRailT"),
        (typeof(KSA.KittenRenderable), "_characterAvatar"),
        (typeof(KSA.KittenRenderable), "_walkPairSampler"),
        (typeof(KSA.KittenRenderable), "_runPairSampler"),
        (typeof(KSA.KittenRenderable), "_groundRunAnim"),
        (typeof(KSA.KittenRenderable), "_groundIdleAnim"),
        (typeof(KSA.KittenRenderable), "_groundWalkAnim"),
        (typeof(KSA.KittenRenderable), "_moonWalkAnim"),
        (typeof(KSA.KittenRenderable), "_moonRunAnim"),
        (typeof(KSA.KittenRenderable), "_jumpIntroAnim"),
        (typeof(KSA.KittenRenderable), "_jumpLandAnim"),
        (typeof(KSA.KittenRenderable), "_flailAnim"),
        (typeof(KSA.KittenRenderable), "LoadGroundAnim"),
        (typeof(KSA.KittenRenderable), "_blendSampler"),
        (typeof(KSA.KittenRenderable), "UpdateMmuBodyAnimationAsset"),
    ];

    private static readonly (Type Type, string Member)[] Expression =
    [
        // Reads whether the Kerbal is in a seat, to play the seated idle clips.
        (typeof(KSA.KittenRenderable), "_seated"),
        // The bookkeeping behind the game's idle clips, which the KSP mode drives on its own.
        (typeof(KSA.KittenRenderable), "_isPlayingIdleAction"),
        (typeof(KSA.KittenRenderable), "_idleActionEndTime"),
        (typeof(KSA.KittenRenderable), "AdvanceIdleActionSchedule"),
        // The locomotion state of a Kerbal on EVA.
        (typeof(KSA.KittenEva), "_locomotionState"),
    ];

    /// <summary>
    /// Static initializers run in textual order and only once, so the expression check and its log
    /// come before the animation check.
    /// </summary>
    internal static readonly bool ExpressionOk = Check(Expression, "expression logic");
    internal static readonly bool AnimationOk = Check(Animation, "animation extensions");
}
