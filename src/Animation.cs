/*
 * Loads extra character animation clips declared in each mod's CharacterManager.xml and drives
 * them on the game's KittenRenderable through Harmony field references to its private clip and
 * sampler fields. Read fills static tables keyed by animation group Id, and it must run before any
 * renderable is built, because Attach only looks clips up there. Attach, called from the
 * constructor postfix, loads the clips into a per-renderable State kept in a weak table.
 * BeforeUpdate advances that State's clock, swaps RCS clips and walk/run pairs in or out and picks
 * the ladder clip, while Ground, AfterMmu and AfterUpdate set or unfreeze the model's animation
 * around the game's own choices.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using HarmonyLib;
using KSA;
using KSA.Rendering;
using RenderCore;

namespace CharacterManager;

internal static class AnimationExtensions
{
    // ---- the declaration, from <mod>/CharacterManager.xml ------------------
    //
    //   <CharacterGroundAnimations Id="host_animations">
    //     <CharacterManager.AnimIdleActions>
    //       <GltfFile Ref="first_aid"/> ...
    //     </CharacterManager.AnimIdleActions>
    //     <CharacterManager.AnimLadderIdle Ref="ladder_idle"/>
    //     <CharacterManager.AnimLadderDown Ref="ladder_down"/>
    //     <CharacterManager.AnimWalkRcs Ref="..."/>   one per slot in RcsSlots
    //   </CharacterGroundAnimations>
    //
    //   <CharacterMMUAnimations Id="...">
    //     <CharacterManager.MMUArmExtendAnim Ref="..."/>
    //     <CharacterManager.MMUFloatAnim Ref="..."/>
    //   </CharacterMMUAnimations>
    //
    // CharacterExpressions records are handed to FaceBlend.
    internal const string Prefix = "CharacterManager.";
    internal const string FileName = "CharacterManager.xml";
    internal const string IdleActionsTag = Prefix + "AnimIdleActions";
    internal const string LadderIdleTag = Prefix + "AnimLadderIdle";
    internal const string LadderDownTag = Prefix + "AnimLadderDown";
    internal const string RcsOnTag = Prefix + "AnimRcsOn";
    internal const string RcsOffTag = Prefix + "AnimRcsOff";
    internal const string ArmExtendTag = Prefix + "MMUArmExtendAnim";
    internal const string FloatTag = Prefix + "MMUFloatAnim";
    internal const string FloatRcsOnTag = Prefix + "MMUFloatRcsOnAnim";
    internal const string FloatRcsOffTag = Prefix + "MMUFloatRcsOffAnim";

    /// <summary>
    /// Idle actions are spaced a random 10 to 20 seconds apart (see Wait).
    /// </summary>
    private const float MinWait = 10f, MaxWait = 20f;
    private const float LadderHoldAfter = 0.25f; // seconds still on the ladder before its idle clip

    /// <summary>
    /// Prefers Ref and falls back to Id, giving null when the element has neither.
    /// </summary>
    internal static string RefOf(XElement e) =>
        (string)(e.Attribute("Ref") ?? e.Attribute("Id"));

    /// <summary>
    /// The reverse preference of RefOf, for the group elements that name themselves by Id.
    /// </summary>
    internal static string IdOf(XElement e) =>
        (string)(e.Attribute("Id") ?? e.Attribute("Ref"));

    /// <summary>
    /// Clears every table first, so a repeated call rebuilds from the given mods alone; when
    /// several mods declare the same Id, the later mod's entry replaces the earlier one.
    /// </summary>
    internal static void Read(IEnumerable<Mod> mods)
    {
        ByGroundAnimations.Clear();
        ArmExtendByMmuAnimations.Clear();
        FloatByMmuAnimations.Clear();
        FloatTogglesByMmuAnimations.Clear();
        FaceBlend.Clear();
        RcsPuffs.ByAttachment.Clear();
        foreach (Mod mod in mods)
        {
            string path = Path.Combine(mod.DirectoryPath, FileName);
            if (!File.Exists(path))
            {
                continue;
            }

            // A file that fails to parse or read is logged and skipped, but any entries it added
            // before the exception stay in the tables.
            try
            {
              XDocument document = XDocument.Load(path);
              RcsPuffs.Read(document);
              foreach (XElement x in document.Descendants("CharacterGroundAnimations")) {
                // GltfFile entries with neither Ref nor Id give null and are dropped by
                // OfType<string>.
                var declared = new Declared
                {
                    IdleActions = [.. (x.Element(IdleActionsTag)?.Elements("GltfFile").Select(RefOf)
                        ?? Enumerable.Empty<string>()).OfType<string>()],
                    LadderIdle = Slot(LadderIdleTag, x),
                    LadderDown = Slot(LadderDownTag, x),
                    RcsOn = Slot(RcsOnTag, x),
                    RcsOff = Slot(RcsOffTag, x)
                  };
                    // Per-slot RCS tags are Prefix + slot + "Rcs", for example
                    // "CharacterManager.AnimWalkRcs".
                    foreach (string slot in RcsSlots)
                    {
                      string reference = Slot(Prefix+slot+"Rcs", x);
                      if (reference is not null)
                          declared.Rcs[slot] = reference;
                    }
                    // A group that declares nothing, or that has no Id, is not stored; Attach then
                    // uses an empty Declared for its characters.
                    if (declared.Any) {
                  string id = IdOf(x);
                    if (id is not null) {
                        ByGroundAnimations[id] = declared;
                    }
                  }
              }
              foreach (XElement x in document.Descendants("CharacterExpressions")) {
                FaceBlend.Read(x);
              }
                // The three MMU tables are filled independently, so a group may declare any subset
                // of arm extend, float and toggle clips.
                foreach (XElement x in document.Descendants("CharacterMMUAnimations"))
                {
                    string id = IdOf(x);
                    if (id is null)
                    {
                        continue;
                    }
                    XElement armExtend = x.Element(ArmExtendTag);
                    if (armExtend is not null) {
                    string reference = RefOf(armExtend);
                    if (reference is not null)
                      ArmExtendByMmuAnimations[id] = reference;
                    }

                    XElement floatAnim = x.Element(FloatTag);
                    if (floatAnim is not null) {
                      string reference = RefOf(floatAnim);
                      if (reference is not null)
                          FloatByMmuAnimations[id] = reference;
                    }

                    var floatOn = x.Element(FloatRcsOnTag);
                    string floatOnRef = floatOn == null ? null : RefOf(floatOn);
                    var floatOff = x.Element(FloatRcsOffTag);
                    string floatOffRef = floatOff == null ? null : RefOf(floatOff);
                    // The toggle pair is stored when either side exists; the missing side stays
                    // null and Load returns null for it.
                    if (floatOnRef != null || floatOffRef != null) {
                      FloatTogglesByMmuAnimations[id] = (floatOnRef, floatOffRef);
                    }
                }
            }
            catch (Exception exception)
            {
                Log.Error(mod.Id + "/CharacterManager.xml could not be read", exception);
            }
        }

        foreach ((string id, Declared declared) in ByGroundAnimations)
        {
            Log.Info($"{id}: {declared.IdleActions.Count} idle actions"
                + (declared.LadderIdle is null ? "" : ", ladder idle")
                + (declared.LadderDown is null ? "" : ", ladder down")
                + (declared.Rcs.Count is 0 ? "" : $", {declared.Rcs.Count} RCS clips")
                + (declared.RcsOn is null ? "" : ", RCS on")
                + (declared.RcsOff is null ? "" : ", RCS off"));
        }

        foreach ((string id, FaceBlend.Declared blend) in FaceBlend.ByExpressions)
        {
            Log.Info($"{id}: face blend of {blend.Bones.Length} bones"
                + (FaceBlend.HeadByExpressions.TryGetValue(id, out FaceBlend.Declared head)
                    ? $", head blend of {head.Bones.Length}"
                    : ""));
        }
        // Union lists each MMU group once even when it appears in several tables.
        foreach (string id in ArmExtendByMmuAnimations.Keys.Union(FloatByMmuAnimations.Keys)
                                                          .Union(FloatTogglesByMmuAnimations.Keys))
        {
            Log.Info($"{id}: " + string.Join(", ", new[]
            {
                ArmExtendByMmuAnimations.ContainsKey(id) ? "jetpack arm extend clip" : null,
                FloatByMmuAnimations.ContainsKey(id) ? "floating clip" : null,
                FloatTogglesByMmuAnimations.ContainsKey(id) ? "floating RCS toggles" : null
            }.Where(s => s is not null)));
        }
    }

    /// <summary>
    /// Uniform in [10, 20) seconds; for example NextDouble 0.25 gives 10 + 0.25 * 10 = 12.5.
    /// </summary>
    private static double Wait() => MinWait + Random.Shared.NextDouble() * (MaxWait - MinWait);

    // A clip by Ref through the game's own loader (LoadGroundAnim), or null.
    internal static AnimationAssetRef? Load(string? id, string characterId)
    {
        // A missing Ref is not an error; the clip is simply absent.
        if (id is null)
        {
            return null;
        }
        try
        {
            var reference = new DataReference<Gltf2Reference> { Ref = id, Value = ModLibrary.Get<Gltf2Reference>(id) };
            // Invoke with a null target calls LoadGroundAnim as a static method; if reflection did
            // not find it, LoadClip is null and the result is null.
            return LoadClip?.Invoke(null, [reference]) as AnimationAssetRef;
        }
        catch (Exception exception)
        {
            // Any failure, including one from ModLibrary.Get, is logged and treated as a missing
            // clip.
            Log.Error($"animation '{id}' of {characterId} could not be loaded", exception);
            return null;
        }
    }

    // An arm sampler for one character, or null. A character whose MMU
    // animations declare the extend clip gets the game's own retract plus
    // that clip, set on the MMU mesh.
    private static ArmSampler Arms(KittenRenderable r, CharacterReference character, string characterId)
    {
        string group = character?.CharacterMMUAnimations?.Ref;
        // Only MMU groups that declare an extend clip get an arm sampler.
        if (group is null || !ArmExtendByMmuAnimations.TryGetValue(group, out string ext))
        {
            return null;
        }
        CharacterAvatar.Mmu mmu = Avatar(r).Attachments.Mmu;
        AnimationAssetRef extend;
        // Because of short-circuiting, the extend clip is loaded only after the mesh and ArmScrub
        // checks pass.
        if (mmu.MmuMesh is null || mmu.ArmScrub is null || (extend = Load(ext, characterId)) is null) {
          return null;
        }
        var arms = new ArmSampler
        {
            Retract = Load(character.CharacterMMUAnimations.Value.MMUArmRetractAnim?.Ref, characterId),
            Extend = extend
        };
        // Without the game's retract clip the sampler cannot play, so arms stay with the game.
        if (arms.Retract is null)
        {
            return null;
        }
        // Installed on the MMU mesh immediately, with zero blend time.
        mmu.MmuMesh.SetAnimation(arms, 0f, true);
        return arms;
    }

    /// <summary>
    /// Null when either half is missing; Stance then falls back to the game's own pair.
    /// </summary>
    private static AnimationPairBlendSampler Pair(AnimationAssetRef ground, AnimationAssetRef lowGravity) =>
        ground is null || lowGravity is null ? null : new AnimationPairBlendSampler(ground, lowGravity);

    internal static void AttachFace(KittenRenderable r, string characterId)
    {
        // Character is null when the catalog has no entry for the id, and it is passed on as is.
        CharacterReference character = Catalog.Find(characterId)?.Reference;
        CharacterAvatar avatar = Avatar(r);
        FaceBlend.Attach(r, avatar, character, characterId);
    }

    internal static void Attach(KittenRenderable r, string characterId)
    {
        CharacterReference character = Catalog.Find(characterId)?.Reference;
        ArmSampler arms = Arms(r, character, characterId);
        string group = character?.CharacterGroundAnimations?.Ref;
        // An empty Declared when no ground group is known lets the code below read it without null
        // checks.
        Declared declared = group is not null && ByGroundAnimations.TryGetValue(group, out Declared d) ? d : new Declared();
        string mmu = character?.CharacterMMUAnimations?.Ref;
        AnimationAssetRef mmuFloat = mmu is not null && FloatByMmuAnimations.TryGetValue(mmu, out string floating) ? Load(floating, characterId) : null;
        (string floatOnRef, string floatOffRef) = mmu is not null && FloatTogglesByMmuAnimations.TryGetValue(mmu, out var toggles) ? toggles : (null, null);
        AnimationAssetRef mmuFloatOn = Load(floatOnRef, characterId);
        AnimationAssetRef mmuFloatOff = Load(floatOffRef, characterId);
        // When nothing at all loaded, no State is stored, and every per-frame hook returns early
        // for this renderable.
        if (!declared.Any && arms is null && mmuFloat is null && mmuFloatOn is null && mmuFloatOff is null) {
          return;
        }
        // Clips that fail to load drop out of IdleActions. LadderUp and MmuIdle capture the game's
        // current clips before Ladder or Stance overwrite those fields, so they can be restored.
        // NextAction is measured from Clock 0.
        var state = new State
        {
            IdleActions = [.. declared.IdleActions.Select(id => Load(id, characterId)).OfType<AnimationAssetRef>()],
            LadderIdle = Load(declared.LadderIdle, characterId),
            LadderDown = Load(declared.LadderDown, characterId),
            LadderUp = LadderAnim(r),
            RcsOn = Load(declared.RcsOn, characterId),
            RcsOff = Load(declared.RcsOff, characterId),
            NextAction = Wait(),
            Arms = arms,
            Float = mmuFloat,
            FloatRcsOn = mmuFloatOn,
            FloatRcsOff = mmuFloatOff,
            MmuIdle = Avatar(r).Animations.MmuAnimations.MmuIdleDefaultAnim
        };
        // Each slot keeps the game's current clip beside the RCS clip, read before any swap, so
        // Stance can switch back.
        foreach ((string slot, string id) in declared.Rcs)
        {
            AnimationAssetRef clip = Load(id, characterId);
            if (clip is not null)
            {
                state.Rcs[slot] = (SlotFields[slot](r), clip);
            }
        }
        // Pairs for walk and run built from the RCS clips, where the mod has
        // them; Stance swaps them in while thrusters are engaged.
        if (state.Rcs.Count > 0)
        {
            // The game's pairs are saved before Stance starts replacing WalkPair and RunPair.
            state.GameWalkPair = WalkPair(r);
            state.GameRunPair = RunPair(r);
            // Uses the stored RCS or ground clip for a slot that has an RCS clip, otherwise the
            // game's current field.
            AnimationAssetRef SlotClip(string slot, bool rcs) =>
              state.Rcs.TryGetValue(slot, out var pair)
                  ? (rcs ? pair.Rcs : pair.Ground)
                  : SlotFields[slot](r);
            // For example, with only AnimWalkRcs loaded, this pairs the RCS walk with the game's
            // moon walk.
            state.RcsWalkPair = Pair(SlotClip("AnimWalk", true), SlotClip("AnimMoonWalk", true));
            // The ground half is always the game's run. The low-gravity half falls back to the
            // RCS moon-walk clip when no RCS moon-run clip loaded.
            state.RcsRunPair = Pair(GroundRun(r), !state.Rcs.ContainsKey("AnimMoonRun") && state.Rcs.ContainsKey("AnimMoonWalk") ? SlotClip("AnimMoonWalk", true) : SlotClip("AnimMoonRun", true));
        }

        // Replaces any earlier State for the same renderable; the weak table drops the State when
        // the renderable is collected.
        States.AddOrUpdate(r, state);
    }

    internal static void BeforeUpdate(KittenRenderable r, float dt, in LocomotionState locomotion, bool rcs)
    {
        if (!States.TryGetValue(r, out State s))
        {
            return;
        }
        // Clock counts seconds since Attach and is the time base for idle actions, toggles and
        // their ends.
        s.Clock += dt;
        if (locomotion.Mode != LocomotionMode.Mmu)
        {
            // Reset on every non-MMU frame, so AfterMmu treats the next MMU frame as an entry.
            s.WasMmu = false;
        }
        // Stance runs before Ladder, so a ladder clip choice never depends on a swap made later in
        // the frame.
        Stance(r, s, rcs, dt, in locomotion);
        Ladder(r, s, dt, in locomotion);
    }

    // Swaps the RCS clips and pairs onto the renderable, clocks the arms, and
    // starts the RCS on/off clip when the thruster state changes.
    private static void Stance(KittenRenderable r, State s, bool rcs, float dt, in LocomotionState locomotion)
    {
        if (s.Rcs.Count > 0)
        {
            // The fields are rewritten every frame while a State with RCS clips exists.
            foreach ((string slot, var pair) in s.Rcs)
            {
                SlotFields[slot](r) = rcs ? pair.Rcs : pair.Ground;
            }
            // With thrusters on but no RCS pair built, the game's pair is kept.
            WalkPair(r) = rcs ? s.RcsWalkPair ?? s.GameWalkPair : s.GameWalkPair;
            RunPair(r) = rcs ? s.RcsRunPair ?? s.GameRunPair : s.GameRunPair;
        }

        // On the first frame RcsWas is null, so toggled is false and no toggle clip plays at
        // spawn.
        bool toggled = s.RcsWas is bool was && was != rcs;
        s.RcsWas = rcs;
        if (s.Arms != null)
        {
            // A toggle restarts the arm clock, so the newly chosen clip plays from its start;
            // otherwise the clock keeps running and ArmSampler clamps it to the clip length.
            s.Arms.Time = toggled ? 0f : s.Arms.Time + dt;
            s.Arms.Extending = rcs;
        }

        bool floating = locomotion.Mode is LocomotionMode.Mmu or LocomotionMode.Floating;
        // In MMU or Floating mode the float toggle clips apply, otherwise the ground ones.
        AnimationAssetRef toggle = floating ? (rcs ? s.FloatRcsOn : s.FloatRcsOff) : (rcs ? s.RcsOn : s.RcsOff);
        bool standing = locomotion.Mode == LocomotionMode.Ground
            && locomotion.GroundSpeed < KittenLocomotionTuning.Current.IdleSpeedThreshold;
        // A toggle clip starts only when standing still on the ground or floating; toggling while
        // walking plays nothing.
        if (toggled && toggle != null && (standing || floating))
        {
            s.Playing = toggle;
            s.PlayingEnd = s.Clock + toggle.AnimLength;
            s.PlayingToggle = true;
        }
        else if (s.Playing != null && s.PlayingToggle && s.Clock >= s.PlayingEnd && floating)
        {
            s.Playing = null;
        }

        // The MMU idle default is touched only when a float clip loaded. Outside Floating mode it
        // is the captured MmuIdle. In Floating mode it is the active toggle clip, else the float
        // clip, else MmuIdle.
        if (s.Float != null || s.FloatRcsOn != null || s.FloatRcsOff != null)
        {
            ref CharacterAvatar.AnimationsMmu mmuAnimations = ref Avatar(r).Animations.MmuAnimations;
            mmuAnimations.MmuIdleDefaultAnim = locomotion.Mode != LocomotionMode.Floating
                ? s.MmuIdle
                : (s.PlayingToggle ? s.Playing : null) ?? s.Float ?? s.MmuIdle;
        }
    }

    internal static void AfterMmu(KittenRenderable r)
    {
        if (!States.TryGetValue(r, out State s))
        {
            return;
        }
        AnimatedRenderable model = Avatar(r).Core.CharacterModel;
        float blend = KittenLocomotionTuning.Current.AnimBlendTime;
        // True on the first call after a non-MMU frame, since BeforeUpdate cleared WasMmu.
        bool entered = !s.WasMmu;
        s.WasMmu = true;
        bool toggle = s.Playing != null && s.PlayingToggle;
        // While the game's directional blend position is off centre (length above 0.001), the game
        // keeps control and any toggle clip is dropped.
        if (MmuBlend(r).BlendSamplePosition.Length() > 0.001f)
        {
            if (toggle)
            {
                s.Playing = null;
            }
            return;
        }
        if (toggle)
        {
            // WasToggle makes the idle clip return once the toggle clip is gone.
            model.SetAnimation(s.Playing, blend, true);
            s.WasToggle = true;
            return;
        }
        // The idle clip is reapplied only on entering MMU or after a toggle, not every frame.
        if ((entered || s.WasToggle) && s.MmuIdle != null)
        {
            model.SetAnimation(s.MmuIdle, blend, true);
            s.WasToggle = false;
        }
    }

    private static void Ladder(KittenRenderable r, State s, float dt, in LocomotionState locomotion)
    {
        s.HoldingLadder = false;
        // Ladder handling applies only when at least one ladder clip loaded; otherwise the game's
        // climb clip is restored each frame.
        s.OnLadder = locomotion.Mode == LocomotionMode.Ladder && (s.LadderIdle != null || s.LadderDown != null);
        if (!s.OnLadder)
        {
            LadderAnim(r) = s.LadderUp;
            return;
        }
        // The rail position change since the value stored on the renderable.
        float step = locomotion.LadderRailT - LastLadderRailT(r);
        if (step == 0f)
        {
            s.LadderStill += dt;
        }
        else
        {
            s.LadderStill = 0;
            // A change of a whole unit or more leaves the climbing direction as it was.
            if (step > -1f && step < 1f)
            {
                s.ClimbingDown = step < 0f;
            }
        }
        // After 0.25 s without rail movement (about 15 frames at 60 fps) the idle clip takes over,
        // if one loaded.
        s.HoldingLadder = s.LadderStill >= LadderHoldAfter && s.LadderIdle != null;
        // Priority: the hold idle, then the down clip while the last direction was down, else the
        // game's climb clip.
        LadderAnim(r) = s.HoldingLadder ? s.LadderIdle
            : s.ClimbingDown && s.LadderDown != null ? s.LadderDown
            : s.LadderUp;
    }

    internal static void AfterUpdate(KittenRenderable r)
    {
        // Unfreezes while moving or holding the idle; when still for 0.25 s or more with no idle
        // clip, the freeze is left as the game set it.
        if (States.TryGetValue(r, out State s) && s.OnLadder
            && (s.HoldingLadder || s.LadderStill < LadderHoldAfter))
        {
            Avatar(r).Core.CharacterModel.FreezeAnimation = false;
        }
    }

    // Plays an idle action or RCS toggle clip on the ground; false when it
    // has set the model's animation itself.
    internal static bool Ground(KittenRenderable r, AnimatedRenderable model, float groundSpeed, bool rcs)
    {
        // Returning true lets the game choose the ground animation itself.
        if (!States.TryGetValue(r, out State s))
        {
            return true;
        }
        KittenLocomotionTuning tuning = KittenLocomotionTuning.Current;
        if (groundSpeed >= tuning.IdleSpeedThreshold)
        {
            // Moving cancels any clip and reschedules; for example at Clock 100 the next action
            // falls between 110 and 120.
            s.Playing = null;
            s.NextAction = s.Clock + Wait();
            return true;
        }
        // A new idle action starts only when none is playing, thrusters are off and the scheduled
        // time has come.
        if (s.Playing == null && !rcs && s.IdleActions.Count > 0 && s.Clock >= s.NextAction)
        {
            s.Playing = s.IdleActions[Random.Shared.Next(s.IdleActions.Count)];
            s.PlayingEnd = s.Clock + s.Playing.AnimLength;
            s.PlayingToggle = false;
        }
        if (s.Playing == null)
        {
            return true;
        }
        // A clip ends when its time is up; engaging thrusters also ends an idle action but not a
        // toggle clip.
        if (s.Clock >= s.PlayingEnd || rcs && !s.PlayingToggle)
        {
            s.Playing = null;
            s.NextAction = s.Clock + Wait();
            return true;
        }
        // Set every frame while the clip plays, with the game's blend time.
        model.SetAnimation(s.Playing, tuning.AnimBlendTime, true);
        return false;
    }

    /// <summary>
    /// Every entry needs a matching SlotFields key, since Read, Attach and Stance index SlotFields
    /// by these names.
    /// </summary>
    internal static readonly string[] RcsSlots =
    [
        "AnimIdle", "AnimWalk", "AnimMoonWalk", "AnimMoonRun", "AnimJump", "AnimJumpLand", "AnimTumble"
    ];

    private static readonly MethodInfo LoadClip =
      AccessTools.Method(typeof(KittenRenderable), "LoadGroundAnim");

    /// <summary>
    /// FieldRefAccess delegates return a ref to the private field, so they can be read and
    /// assigned, as in LadderAnim(r) = ....
    /// </summary>
    private static readonly AccessTools.FieldRef<KittenRenderable, AnimationAssetRef> LadderAnim =
      AccessTools.FieldRefAccess<KittenRenderable, AnimationAssetRef>("_ladderAnim");

    private static readonly AccessTools.FieldRef<KittenRenderable, float> LastLadderRailT =
      AccessTools.FieldRefAccess<KittenRenderable, float>("_lastLadderRailT");

    private static readonly AccessTools.FieldRef<KittenRenderable, CharacterAvatar> Avatar =
      AccessTools.FieldRefAccess<KittenRenderable, CharacterAvatar>("_characterAvatar");

    private static readonly AccessTools.FieldRef<KittenRenderable, AnimationPairBlendSampler> WalkPair =
      AccessTools.FieldRefAccess<KittenRenderable, AnimationPairBlendSampler>("_walkPairSampler");

    private static readonly AccessTools.FieldRef<KittenRenderable, AnimationPairBlendSampler> RunPair =
      AccessTools.FieldRefAccess<KittenRenderable, AnimationPairBlendSampler>("_runPairSampler");

    private static readonly AccessTools.FieldRef<KittenRenderable, AnimationDirectionalBlendSampler> MmuBlend =
      AccessTools.FieldRefAccess<KittenRenderable, AnimationDirectionalBlendSampler>("_blendSampler");

    private static readonly AccessTools.FieldRef<KittenRenderable, AnimationAssetRef> GroundRun =
      AccessTools.FieldRefAccess<KittenRenderable, AnimationAssetRef>("_groundRunAnim");

    /// <summary>
    /// Maps each RCS slot name to the game field holding that clip.
    /// </summary>
    private static readonly Dictionary<string, AccessTools.FieldRef<KittenRenderable, AnimationAssetRef>> SlotFields =
      new()
      {
          ["AnimIdle"] = AccessTools.FieldRefAccess<KittenRenderable, AnimationAssetRef>("_groundIdleAnim"),
          ["AnimWalk"] = AccessTools.FieldRefAccess<KittenRenderable, AnimationAssetRef>("_groundWalkAnim"),
          ["AnimMoonWalk"] = AccessTools.FieldRefAccess<KittenRenderable, AnimationAssetRef>("_moonWalkAnim"),
          ["AnimMoonRun"] = AccessTools.FieldRefAccess<KittenRenderable, AnimationAssetRef>("_moonRunAnim"),
          ["AnimJump"] = AccessTools.FieldRefAccess<KittenRenderable, AnimationAssetRef>("_jumpIntroAnim"),
          ["AnimJumpLand"] = AccessTools.FieldRefAccess<KittenRenderable, AnimationAssetRef>("_jumpLandAnim"),
          ["AnimTumble"] = AccessTools.FieldRefAccess<KittenRenderable, AnimationAssetRef>("_flailAnim")
      };

    /// <summary>
    /// Keyed by group Id with case-sensitive comparison; the values hold Refs only, loaded per
    /// character in Attach.
    /// </summary>
    internal static readonly Dictionary<string, Declared> ByGroundAnimations = new(StringComparer.Ordinal);
    internal static readonly Dictionary<string, string> ArmExtendByMmuAnimations = new(StringComparer.Ordinal);

    // An MMU character class's "floating" clip, swapped onto the MMU model's
    // idle default while the character floats.
    internal static readonly Dictionary<string, string> FloatByMmuAnimations = new(StringComparer.Ordinal);

    // Separate alternate pair clip holding optional RCS-engaged pose for Floating state
    internal static readonly Dictionary<string, (string On, string Off)> FloatTogglesByMmuAnimations = new(StringComparer.Ordinal);

    /// <summary>
    /// Weak keys, so a State never keeps its renderable alive.
    /// </summary>
    private static readonly ConditionalWeakTable<KittenRenderable, State> States = new();

    private static string Slot(string tag, XElement x)
    {
      var e = x.Element(tag);
      // Null when the tag is missing or has neither Ref nor Id.
      return e == null ? null : RefOf(e);
    }

    internal sealed class Declared
    {
        public List<string> IdleActions = [];
        public string LadderIdle, LadderDown;
        public Dictionary<string, string> Rcs = [];
        public string RcsOn, RcsOff;

        /// <summary>
        /// Any declared clip, of any kind, makes the group worth storing.
        /// </summary>
        public bool Any =>
          IdleActions.Count > 0 || LadderIdle != null || LadderDown != null
          || RcsOn != null || RcsOff != null || Rcs.Count > 0;
    }

    private sealed class State
    {
        /// <summary>
        /// Loaded clips for one renderable, plus the per-frame bookkeeping: Playing runs until
        /// PlayingEnd on the Clock scale, and PlayingToggle separates RCS toggle clips from idle
        /// actions.
        /// </summary>
        public required List<AnimationAssetRef> IdleActions;
        public AnimationAssetRef LadderIdle, LadderDown, LadderUp;
        public Dictionary<string, (AnimationAssetRef Ground, AnimationAssetRef Rcs)> Rcs = [];
        public AnimationAssetRef RcsOn, RcsOff;
        public AnimationPairBlendSampler GameWalkPair, GameRunPair, RcsWalkPair, RcsRunPair;
        public double Clock;
        public double NextAction;
        public AnimationAssetRef Playing;
        public double PlayingEnd;
        public bool PlayingToggle;
        /// <summary>
        /// Null until the first Stance call, so that call never counts as a toggle.
        /// </summary>
        public bool? RcsWas;
        public bool OnLadder, HoldingLadder, ClimbingDown;
        public double LadderStill;
        public ArmSampler Arms;
        public AnimationAssetRef Float, FloatRcsOn, FloatRcsOff;
        public AnimationAssetRef MmuIdle;
        public bool WasMmu, WasToggle;
    }

    // Plays the retract or extend clip, clocked from the last thruster toggle.
    internal sealed class ArmSampler : IAnimation
    {
        public required IAnimation Retract, Extend;
        public float Time = float.MaxValue; // the clip's end until the first toggle
        public bool Extending;
        /// <summary>
        /// Ignores the time argument and uses its own Time, clamped so the last pose holds; for
        /// example Time 3 on a 1.2 s clip samples 1.2.
        /// </summary>
        public void Sample(float time, Span<TransformTRS> output) =>
          Clip.Sample(float.Min(Time, Clip.AnimLength), output);

        public void SampleRotations(float time, Span<TransformTRS> output) =>
          Clip.SampleRotations(float.Min(Time, Clip.AnimLength), output);

        /// <summary>
        /// Switches as soon as Extending changes; Stance resets Time on the same frame.
        /// </summary>
        private IAnimation Clip => Extending ? Extend : Retract;
        public float AnimLength => Clip.AnimLength;
    }
}

/// <summary>
/// Postfix on the (string, bool) KittenRenderable constructor.
/// </summary>
[HarmonyPatch(typeof(KittenRenderable), MethodType.Constructor, [typeof(string), typeof(bool)])]
internal static class AnimationExtensionsAttach
{
    private static void Postfix(KittenRenderable __instance, string characterId, bool seated)
    {
        // When GameMembers.AnimationOk is false, neither the face nor the clips are attached.
        if (!GameMembers.AnimationOk)
            return;
        AnimationExtensions.AttachFace(__instance, characterId);

        // Seated characters get face blending only.
        if (!seated)
            AnimationExtensions.Attach(__instance, characterId);
    }
}
