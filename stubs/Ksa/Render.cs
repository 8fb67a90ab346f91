// Stand-in for the game's math and rendering libraries: a kitten's clips are plain functions of
// time over a small skeleton; nothing is drawn.
using System.Numerics;
using RenderCore;

namespace Brutal.Numerics
{
    public record struct float3(float X, float Y, float Z)
    {
        public override string ToString() => $"({X:0.##}, {Y:0.##}, {Z:0.##})";
    }

    public record struct double3(double X, double Y, double Z)
    {
        public static double Dot(double3 a, double3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public double Length() => Math.Sqrt(Dot(this, this));
        public double3 Normalized() => Length() is var l and > 0 ? new(X / l, Y / l, Z / l) : this;
    }

    public struct float4x4;
}

namespace RenderCore
{
    public interface IViewport;

    public record struct TransformTRS(Vector3 Translation, Quaternion Rotation, Vector3 Scale)
    {
        internal static readonly TransformTRS Identity = new(Vector3.Zero, Quaternion.Identity, Vector3.One);

        public static TransformTRS Lerp(TransformTRS a, TransformTRS b, float t) => new(Vector3.Lerp(a.Translation, b.Translation, t),
            Quaternion.Slerp(a.Rotation, b.Rotation, t), Vector3.Lerp(a.Scale, b.Scale, t));
    }

    public interface IAnimation
    {
        float AnimLength { get; }
        void Sample(float time, Span<TransformTRS> output);
        void SampleRotations(float time, Span<TransformTRS> output);
    }

    /// <summary>A loaded glTF clip: each bone swings about its own axis, by the clip's id and time.</summary>
    public sealed class AnimationAssetRef(string id, float length) : IAnimation
    {
        internal readonly string Id = id;
        public float AnimLength => length;
        /// <summary>Clips sampled while a model updates, for the stand-in's "show".</summary>
        [ThreadStatic] internal static List<string>? Sampled;

        public void Sample(float time, Span<TransformTRS> output)
        {
            Sampled?.Add($"{Id} at {time:0.00} s");
            // Every bone gets identity translation and scale and a rotation computed from time,
            // bone index and the id's hash. No keyframes are read, unlike a glTF clip, which
            // interpolates the keyframes stored in its file.
            for (var i = 0; i < output.Length; i++) output[i] = TransformTRS.Identity with { Rotation = Rotation(time, i) };
        }

        public void SampleRotations(float time, Span<TransformTRS> output)
        {
            Sampled?.Add($"{Id} at {time:0.00} s");
            for (var i = 0; i < output.Length; i++) output[i].Rotation = Rotation(time, i);
        }

        private Quaternion Rotation(float time, int bone) => Quaternion.CreateFromAxisAngle(bone % 2 == 0 ? Vector3.UnitX : Vector3.UnitZ,
            0.3f * MathF.Sin(MathF.Tau * time / MathF.Max(length, 0.01f) + (Id.GetHashCode() & 0xff) / 40f + bone));

        public override string ToString() => Id;
    }

    /// <summary>A skinned model: plays one animation on its skeleton, then its processors.</summary>
    public sealed class AnimatedRenderable(List<string> boneNames)
    {
        public bool FreezeAnimation;
        public readonly List<KSA.CatPostAnim> AnimProcessors = [];
        internal IAnimation? Animation;
        internal float Time;
        private bool _loop;
        internal readonly TransformTRS[] Pose = new TransformTRS[boneNames.Count];
        private readonly RenderCore.Animation.Skeleton _skeleton = new(boneNames);
        internal string Clips = "nothing";

        /// <summary>The same animation again goes on where it is.</summary>
        public void SetAnimation(IAnimation? animation, float blendTime, bool loop)
        {
            if (animation == Animation) return;
            (Animation, Time, _loop) = (animation, 0, loop);
        }

        internal void Update(float dt)
        {
            if (!FreezeAnimation) Time += dt;
            AnimationAssetRef.Sampled = [];
            var length = Animation?.AnimLength ?? 0;
            var time = _loop && length > 0 ? Time % length : MathF.Min(Time, length);
            Animation?.Sample(time, Pose);
            Clips = AnimationAssetRef.Sampled.Count == 0 ? "nothing" : string.Join(" + ", AnimationAssetRef.Sampled);
            AnimationAssetRef.Sampled = null;
            foreach (var processor in AnimProcessors.OrderBy(p => p.Priority)) processor.UpdateLocalPose(default, _skeleton, Pose, dt);
        }
    }
}

namespace RenderCore.Animation
{
    public sealed class Skeleton(List<string> boneNames)
    {
        internal static readonly List<string> Kitten = ["root", "spine", "head", "jaw", "brow_l", "brow_r", "eye_l", "eye_r", "arm_l", "arm_r"];
        public List<string> BoneNames = boneNames;
        public TransformTRS[] WorldTransforms = new TransformTRS[boneNames.Count];
    }
}

namespace KSA.Rendering
{
    /// <summary>A ground clip and its low-gravity twin, blended by the gravity the kitten feels.</summary>
    public sealed class AnimationPairBlendSampler(AnimationAssetRef ground, AnimationAssetRef lowGravity) : IAnimation
    {
        internal float LowGravityWeight;
        public float AnimLength => ground.AnimLength + (lowGravity.AnimLength - ground.AnimLength) * LowGravityWeight;

        public void Sample(float time, Span<TransformTRS> output) => Blend(time, output, false);
        public void SampleRotations(float time, Span<TransformTRS> output) => Blend(time, output, true);

        private void Blend(float time, Span<TransformTRS> output, bool rotations)
        {
            var phase = time / MathF.Max(AnimLength, 0.01f);
            IAnimation first = LowGravityWeight < 1 ? ground : lowGravity;
            Sample(first, phase, output, rotations);
            if (LowGravityWeight is <= 0 or >= 1) return;
            Span<TransformTRS> other = stackalloc TransformTRS[output.Length];
            Sample(lowGravity, phase, other, rotations);
            for (var i = 0; i < output.Length; i++) output[i] = TransformTRS.Lerp(output[i], other[i], LowGravityWeight);
        }

        private static void Sample(IAnimation clip, float phase, Span<TransformTRS> output, bool rotations)
        {
            if (rotations) clip.SampleRotations(phase * clip.AnimLength, output); else clip.Sample(phase * clip.AnimLength, output);
        }

        public override string ToString() => $"{ground}/{lowGravity}";
    }

    /// <summary>The MMU's directional blend; its position is the pilot's translation input, centred here.</summary>
    public sealed class AnimationDirectionalBlendSampler
    {
        public Vector2 BlendSamplePosition;
    }
}
