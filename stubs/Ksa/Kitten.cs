// Stand-in for the game KSA: kittens, their animation, vehicles and kittens on EVA.
using System.Runtime.CompilerServices;
using Brutal.Numerics;
using KSA.Rendering;
using RenderCore;
using RenderCore.Animation;

namespace KSA;

public enum LocomotionMode { Ground, Ladder, Airborne, Floating, Mmu }

public struct LocomotionState
{
    public LocomotionMode Mode;
    public float GroundSpeed, LadderRailT, GravityMagnitude;
}

public struct KittenAnimInputs
{
    public bool RcsEnabled;
}

public sealed class KittenLocomotionTuning
{
    public static KittenLocomotionTuning Current = new();
    public float IdleSpeedThreshold = 0.1f, RunSpeedThreshold = 2.5f, AnimBlendTime = 0.2f;
    internal float StandardGravity = 9.81f, IdleActionWait = 15f;
}

public sealed class CharacterAvatar
{
    public readonly CoreModels Core = new();
    public readonly AttachmentModels Attachments = new();
    public readonly AnimationSets Animations = new();

    public sealed class CoreModels
    {
        public AnimatedRenderable CharacterModel = new(Skeleton.Kitten);
    }

    public sealed class AttachmentModels
    {
        public Mmu Mmu = new();
    }

    public sealed class Mmu
    {
        public AnimatedRenderable? MmuMesh;
        public AnimationAssetRef? ArmScrub;
    }

    public sealed class AnimationSets
    {
        public AnimationsMmu MmuAnimations;
    }

    public struct AnimationsMmu
    {
        public AnimationAssetRef? MmuIdleDefaultAnim;
    }
}

/// <summary>Runs after the clip is sampled, on the model's local pose.</summary>
public abstract class CatPostAnim
{
    public CharacterAvatar? CharacterAvatar;
    public float Priority;
    public abstract void UpdateLocalPose(float4x4 transform, Skeleton skeleton, Span<TransformTRS> localPose, float dt);
}

/// <summary>A kitten's body: its character's clips, chosen by what the kitten does.</summary>
public sealed class KittenRenderable
{
    private bool _seated;
    private CharacterAvatar _characterAvatar = new();
    private AnimationAssetRef? _groundIdleAnim, _groundWalkAnim, _groundRunAnim, _moonWalkAnim, _moonRunAnim, _jumpIntroAnim, _jumpLandAnim, _flailAnim, _ladderAnim, _seatedIdleAnim;
    private AnimationPairBlendSampler? _walkPairSampler, _runPairSampler;
    private AnimationDirectionalBlendSampler _blendSampler = new();
    private readonly List<AnimationAssetRef> _seatedIdleActions = [];
    private float _lastLadderRailT, _airTime, _landTime = float.MaxValue;
    private bool _isPlayingIdleAction;
    private double _idleActionEndTime, _nextIdleActionTime;
    private IAnimation? _mmuBodyAnim;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public KittenRenderable(string characterId, bool seated)
    {
        _seated = seated;
        var character = ModLibrary.Get<CharacterReference>(characterId);
        var ground = character?.CharacterGroundAnimations?.Value;
        var mmu = character?.CharacterMMUAnimations?.Value;
        (_groundIdleAnim, _groundWalkAnim, _groundRunAnim, _moonWalkAnim, _moonRunAnim) =
            (Load(ground?.AnimIdle), Load(ground?.AnimWalk), Load(ground?.AnimRun), Load(ground?.AnimMoonWalk), Load(ground?.AnimMoonRun));
        (_jumpIntroAnim, _jumpLandAnim, _flailAnim, _ladderAnim, _seatedIdleAnim) =
            (Load(ground?.AnimJump), Load(ground?.AnimJumpLand), Load(ground?.AnimTumble), Load(ground?.AnimLadder), Load(ground?.AnimSeatedIdle));
        _seatedIdleActions.AddRange(ground?.AnimSeatedIdleActions.Select(Load).OfType<AnimationAssetRef>() ?? []);
        if (_groundWalkAnim != null) _walkPairSampler = new(_groundWalkAnim, _moonWalkAnim ?? _groundWalkAnim);
        if (_groundRunAnim != null) _runPairSampler = new(_groundRunAnim, _moonRunAnim ?? _groundRunAnim);
        _characterAvatar.Animations.MmuAnimations.MmuIdleDefaultAnim = Load(mmu?.MMUIdleAnim);
        if (!seated)
        {
            var m = _characterAvatar.Attachments.Mmu;
            (m.MmuMesh, m.ArmScrub) = (new(["root", "arm_l", "arm_r"]), Load(mmu?.MMUArmRetractAnim));
            m.MmuMesh.SetAnimation(m.ArmScrub, 0, false);
        }
        Model.SetAnimation(seated ? _seatedIdleAnim : _groundIdleAnim, 0, true);
        _nextIdleActionTime = Universe.Time + KittenLocomotionTuning.Current.IdleActionWait;
    }

    private AnimatedRenderable Model => _characterAvatar.Core.CharacterModel;

    private static AnimationAssetRef? Load(DataReference<Gltf2Reference>? clip) => clip?.Value is null ? null : LoadGroundAnim(clip);

    private static AnimationAssetRef LoadGroundAnim(DataReference<Gltf2Reference> clip) =>
        clip.Value is { } gltf ? new(clip.Ref, gltf.Length) : throw new FileNotFoundException($"no glTF file '{clip.Ref}'");

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void UpdateLocomotionAnimationState(float simDt, ref LocomotionState locomotionState, ref KittenAnimInputs animInputs)
    {
        var blend = KittenLocomotionTuning.Current.AnimBlendTime;
        var model = Model;
        model.FreezeAnimation = false;
        _airTime = locomotionState.Mode == LocomotionMode.Airborne ? _airTime + simDt : 0;
        switch (locomotionState.Mode)
        {
            case LocomotionMode.Ground:
                UpdateGroundedClipSelection(model, ref locomotionState, ref animInputs);
                break;
            case LocomotionMode.Ladder:
                // The climb clip stands still while the kitten does.
                model.SetAnimation(_ladderAnim, blend, true);
                model.FreezeAnimation = locomotionState.LadderRailT == _lastLadderRailT;
                break;
            case LocomotionMode.Airborne:
                model.SetAnimation(_airTime < (_jumpIntroAnim?.AnimLength ?? 0) ? _jumpIntroAnim : _flailAnim, blend, false);
                _landTime = 0;
                break;
            case LocomotionMode.Floating:
                model.SetAnimation(_characterAvatar.Animations.MmuAnimations.MmuIdleDefaultAnim, blend, true);
                break;
            case LocomotionMode.Mmu:
                UpdateMmuBodyAnimationAsset(model);
                break;
        }
        if (locomotionState.Mode != LocomotionMode.Mmu) _mmuBodyAnim = null;
        _lastLadderRailT = locomotionState.LadderRailT;
    }

    /// <summary>Idle, walk or run by speed; the pairs lean to their low-gravity clips where gravity is low.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGroundedClipSelection(AnimatedRenderable model, ref LocomotionState locomotionState, ref KittenAnimInputs animInputs)
    {
        var tuning = KittenLocomotionTuning.Current;
        var low = Math.Clamp(1 - locomotionState.GravityMagnitude / tuning.StandardGravity, 0, 1);
        if (_walkPairSampler != null) _walkPairSampler.LowGravityWeight = low;
        if (_runPairSampler != null) _runPairSampler.LowGravityWeight = low;
        var speed = locomotionState.GroundSpeed;
        _landTime += Universe.FrameDt;
        IAnimation? clip = _landTime < (_jumpLandAnim?.AnimLength ?? 0) ? _jumpLandAnim
            : speed < tuning.IdleSpeedThreshold ? _groundIdleAnim : speed < tuning.RunSpeedThreshold ? _walkPairSampler : _runPairSampler;
        model.SetAnimation(clip, tuning.AnimBlendTime, true);
    }

    /// <summary>The MMU idle, set when it changes, while the directional blend is centred.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMmuBodyAnimationAsset(AnimatedRenderable model)
    {
        var idle = _characterAvatar.Animations.MmuAnimations.MmuIdleDefaultAnim;
        if (_blendSampler.BlendSamplePosition.Length() > 0.001f || idle == _mmuBodyAnim) return;
        _mmuBodyAnim = idle;
        model.SetAnimation(idle, KittenLocomotionTuning.Current.AnimBlendTime, true);
    }

    /// <summary>A seated kitten's idle clips: one every so often on the game's timer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AdvanceIdleActionSchedule(AnimatedRenderable model, double time, AnimationAssetRef? defaultAnim, List<AnimationAssetRef> actions)
    {
        if (_isPlayingIdleAction)
        {
            if (time < _idleActionEndTime) return;
            _isPlayingIdleAction = false;
            _nextIdleActionTime = time + KittenLocomotionTuning.Current.IdleActionWait;
            model.SetAnimation(defaultAnim, 0.2f, true);
        }
        else if (actions.Count > 0 && time >= _nextIdleActionTime)
        {
            var action = actions[Random.Shared.Next(actions.Count)];
            (_isPlayingIdleAction, _idleActionEndTime) = (true, time + action.AnimLength);
            model.SetAnimation(action, 0.2f, false);
        }
    }

    /// <summary>The frame's render update: the seated schedule, then the models.</summary>
    internal void Render(float dt)
    {
        if (_seated) AdvanceIdleActionSchedule(Model, Universe.Time, _seatedIdleAnim, _seatedIdleActions);
        Model.Update(dt);
        _characterAvatar.Attachments.Mmu.MmuMesh?.Update(dt);
    }

    internal string Describe() => $"model {Model.Clips}, ladder {_ladderAnim?.ToString() ?? "none"}, walk {_walkPairSampler?.ToString() ?? "none"}, run {_runPairSampler?.ToString() ?? "none"}, " +
        $"MMU idle {_characterAvatar.Animations.MmuAnimations.MmuIdleDefaultAnim?.ToString() ?? "none"}, arm {_characterAvatar.Attachments.Mmu.MmuMesh?.Clips ?? "none"}";
}

public sealed class RocketNozzle
{
    public string TemplateId = "";
    public float3 FxLocationAsmb, FxExhaustDirectionAsmb;
}

public sealed class PartModules<T>
{
    public readonly List<(T Module, bool Firing)> ModulesAndStates = [];
}

public sealed class VehicleParts
{
    public readonly PartModules<RocketNozzle> RocketNozzles = new();
}

public readonly record struct VehicleSituation(bool Contact)
{
    public bool HasAnyContact() => Contact;
}

public struct StateVectors
{
    public double3 PositionCci, VelocityCci;
}

public sealed class Orbit
{
    public StateVectors StateVectors;
}

public sealed class KittenSeat
{
    public KittenRenderable? Renderable;
    public KeyHash AssignedKittenHash;
}

public enum RcsMode { On, Off }

public sealed class FlightComputer
{
    public RcsMode RCSMode = RcsMode.Off;
}

/// <summary>A craft on a planet of the stand-in's radius; the stand-in's commands set its motion.</summary>
public class Vehicle
{
    internal const double PlanetRadius = 600_000;
    public readonly List<KittenSeat> Crew = [];
    public readonly VehicleParts Parts = new();
    public readonly Orbit Orbit = new();
    public double3 AccelerationBody = new(0, 9.81, 0), BodyRates;
    internal double Height;

    public Vehicle() => Move(0, 0);

    public VehicleSituation Situation => new(Height <= 0);
    public double GetSurfaceSpeed() => Orbit.StateVectors.VelocityCci.Length();
    public double GetRadarAltitude() => Height;

    internal void Move(double speed, double height)
    {
        Height = height;
        Orbit.StateVectors = new() { PositionCci = new(0, PlanetRadius + height, 0), VelocityCci = new(speed, 0, 0) };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateRenderData(IViewport viewport, int frame)
    {
        foreach (var seat in Crew) seat.Renderable?.Render(Universe.FrameDt);
    }
}

public sealed class KittenEva : Vehicle
{
    public readonly KeyHash Id;
    public readonly CharacterReference? Character;
    public readonly KittenRenderable Renderable;
    public readonly FlightComputer FlightComputer = new();
    private LocomotionState _locomotionState = new() { Mode = LocomotionMode.Ground, GravityMagnitude = 9.81f };
    internal KittenAnimInputs AnimInputs;

    internal KittenEva(KittenRosterEntryData kitten)
    {
        Id = kitten.NameHash;
        Character = ModLibrary.Get<CharacterReference>(kitten.Character);
        Renderable = new(kitten.Character, false);
        foreach (var nozzle in Character?.CharacterMMU?.Value?.Nozzles ?? [])
            Parts.RocketNozzles.ModulesAndStates.Add((new() { TemplateId = nozzle.TemplateId, FxLocationAsmb = nozzle.FxLocationAsmb, FxExhaustDirectionAsmb = nozzle.FxExhaustDirectionAsmb }, false));
    }

    internal ref LocomotionState Locomotion => ref _locomotionState;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateRenderData(IViewport viewport, int frame)
    {
        Renderable.UpdateLocomotionAnimationState(Universe.FrameDt * (float)Universe.Warp, ref _locomotionState, ref AnimInputs);
        Renderable.Render(Universe.FrameDt);
        base.UpdateRenderData(viewport, frame);
    }
}
