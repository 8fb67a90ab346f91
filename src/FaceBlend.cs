using KSA;
using RenderCore;
using RenderCore.Animation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Brutal.Numerics;

namespace CharacterManager;

// The face and head as blend trees of clips, driven by the expression and the two
// variance axes, and applied on top of the character's pose.
static class FaceBlend
{
  // The blend inputs, in the order their values are passed.
  private static readonly string[] Parameters = ["Expression", "Variance", "SecondaryVariance"];

  internal sealed class Node
  {
    public string? Param;
    public string? ClipId;   // null when the node is a blend
    /// <summary>
    /// Children stay in file order here; Build sorts them.
    /// </summary>
    public List<(float Threshold, Node Node)> Children = [];
  }

  // What the module declared. Built per character in Attach, because the clips a
  // declaration names resolve per character.
  internal sealed class Declared
  {
    public required string[] Bones;
    public required Node Root;
    public bool Female;
  }

  internal sealed class Runtime
  {
    public int Param;
    public AnimationAssetRef? Clip;           // the leaf, when there is one
    public string? ClipId;                    // null for a blend
    /// <summary>
    /// Sorted by ascending threshold, which Evaluate relies on.
    /// </summary>
    public (float Threshold, Runtime Node)[] Children = [];
  }

  // Weighted average per bone, since transforms are not additive.
  internal sealed class Layer
  {
    internal required Runtime Root;
    internal required string[] BoneNames;

    private int[]? _bones;   // the indices in the skeleton the declared bones resolved to
    private TransformTRS[]? _acc, _scratch;
    private float _phase;
    private float _fade;    // 0 hidden, 1 fully shown

    // What is playing and how hard.
    internal readonly List<(Runtime Clip, float Weight)> Active = [];

    internal void Apply(Skeleton skeleton, Span<TransformTRS> localPose, float dt, ReadOnlySpan<float> values, bool shown)
    {
      // Fades in while shown and out while hidden, over FadeSeconds.
      _fade = Math.Clamp(_fade + (shown ? dt : -dt) / FadeSeconds, 0f, 1f);

      // When fully hidden, nothing is sampled and the pose is left as earlier processors left it.
      if (_fade <= 0f) { Active.Clear(); return; }

      // Bone names are resolved once, case-insensitively, and unknown names are dropped. The
      // indices are cached, so later calls reuse the first skeleton's.
      _bones ??= BoneNames.Select(n => skeleton.BoneNames?.FindIndex(b => string.Equals(b, n, StringComparison.OrdinalIgnoreCase)) ?? -1).Where(i => i >= 0).ToArray();

      Active.Clear();

      Evaluate(Root, values, 1, Active);

      if (Active.Count == 0) return;

      // One phase for every clip in the mix.
      float duration = 0;

      foreach (var (runtime, weight) in Active)
        duration += weight * runtime.Clip!.AnimLength;

      // The phase is a fraction of the blended length, keeping every clip in step. Weights 0.25 on
      // a 2 s clip and 0.75 on a 4 s clip give 3.5 s.
      if (duration > 0.0001f) _phase = (_phase + dt / duration) % 1f;

      _acc ??= new TransformTRS[skeleton.WorldTransforms.Length];
      _scratch ??= new TransformTRS[skeleton.WorldTransforms.Length];

      float accumulated = 0;

      foreach (var (runtime, weight) in Active)
      {
        float time = _phase * runtime.Clip!.AnimLength;

        runtime.Clip!.Sample(time, _scratch);
        accumulated += weight;

        // Running weighted average: with weights 0.25 then 0.75, the first is copied and the
        // second lerped in at 0.75 / 1.
        float t = weight / accumulated;

        foreach (int bone in _bones)
          _acc[bone] = accumulated == weight ? _scratch[bone] : TransformTRS.Lerp(_acc[bone], _scratch[bone], t);
      }

      foreach (int bone in _bones)
        localPose[bone] = TransformTRS.Lerp(localPose[bone], _acc[bone], _fade);
    }
  }

  /// <summary>
  /// Used in Manual mode, and when Wander is off for the two variance axes.
  /// </summary>
  internal static float Expression;
  internal static float Variance = 0.5f;
  internal static float SecondaryVariance = 0.5f;
  internal static bool Wander = true;

  private static readonly ConditionalWeakTable<KittenRenderable, Processor> ByRenderable = new();
  internal static bool TryGet(KittenRenderable r, out Processor processor) => ByRenderable.TryGetValue(r, out processor!);

  /// <summary>
  /// Weak, so processors are not kept alive. Dead entries are pruned on each Attach.
  /// </summary>
  internal static readonly List<WeakReference<Processor>> All = new();

  internal static readonly Dictionary<string, Declared> ByExpressions = new(StringComparer.Ordinal);
  internal static readonly Dictionary<string, Declared> HeadByExpressions = new(StringComparer.Ordinal);

  internal static void Clear()
  {
    ByExpressions.Clear();
    HeadByExpressions.Clear();
  }

  internal static void Read(XElement block)
  {
    string? id = AnimationExtensions.IdOf(block);

    // A block without an id is ignored.
    if (id == null) return;

    if (block.Element(Tag) is { } face)
    {
      var declared = Declare(face, female: (string?)face.Attribute("Gender") == "Female");

      // A later block with the same id replaces the earlier one.
      if (declared != null) ByExpressions[id] = declared;
    }

    if (block.Element(HeadTag) is { } head)
    {
      var declared = Declare(head, female: false);

      if (declared != null) HeadByExpressions[id] = declared;
    }
  }

  private static Declared? Declare(XElement layer, bool female)
  {
    var bones = layer.Element("Bones")?.Elements("Bone").Select(b => (string?)b.Attribute("Name")).OfType<string>().ToArray() ?? [];
    var root = layer.Element("Blend");

    // A layer with no bones or no Blend is not declared at all.
    return bones.Length > 0 && root != null ? new Declared { Bones = bones, Root = Parse(root), Female = female } : null;
  }

  private static Node Parse(XElement e)
  {
    if (e.Name.LocalName == "Clip")
      return new Node { ClipId = AnimationExtensions.RefOf(e) };

    var node = new Node { Param = (string?)e.Attribute("Param") };

    foreach (var child in e.Elements("Child"))
    {
      // Only the first element inside each Child counts; an empty Child is skipped. A Child
      // without a Threshold sits at 0.
      var inner = child.Elements().FirstOrDefault();

      if (inner != null)
        node.Children.Add(((float?)child.Attribute("Threshold") ?? 0, Parse(inner)));
    }

    return node;
  }

  // Per character, because the asset a clip resolves to depends on who is wearing it.
  private static Runtime? Build(Node node, string characterId)
  {
    if (node.ClipId != null)
    {
      var clip = AnimationExtensions.Load(node.ClipId, characterId);

      return clip == null ? null : new Runtime { Clip = clip, ClipId = node.ClipId };
    }

    var children = new List<(float Threshold, Runtime Node)>();

    foreach (var (threshold, child) in node.Children.OrderBy(c => c.Threshold))
    {
      var built = Build(child, characterId);

      // One unloadable clip fails the whole tree.
      if (built == null) return null;

      children.Add((threshold, built));
    }

    // A missing or unknown Param falls back to index 0, Expression. A blend left with no children
    // is dropped.
    return children.Count == 0 ? null : new Runtime { Param = Math.Max(0, Array.IndexOf(Parameters, node.Param)), Children = children.ToArray() };
  }

  private static void Evaluate(Runtime node, ReadOnlySpan<float> values, float weight, List<(Runtime Clip, float Weight)> into)
  {
    // Branches at zero weight are pruned.
    if (weight <= 0) return;

    if (node.Clip != null)
    {
      into.Add((node, weight));
      return;
    }

    var children = node.Children;
    // Build guarantees that children is never empty here.
    float input = values[node.Param];

    // Below the first threshold the first child alone plays.
    if (input <= children[0].Threshold)
    {
      Evaluate(children[0].Node, values, weight, into);
      return;
    }

    for (int i = 0; i + 1 < children.Length; i++)
    {
      float high = children[i + 1].Threshold;

      if (input <= high)
      {
        float span = high - children[i].Threshold;
        // With thresholds -1, 0 and 1 and an input of 0.5, the last two children get 0.5 each.
        // Equal thresholds give everything to the upper child.
        float toNext = span > 1e-6f ? (input - children[i].Threshold) / span : 1;

        Evaluate(children[i].Node, values, weight * (1 - toNext), into);
        Evaluate(children[i + 1].Node, values, weight * toNext, into);
        return;
      }
    }

    // Above the last threshold the last child alone plays.
    Evaluate(children[children.Length - 1].Node, values, weight, into);
  }

  // Adds a processor for this character to the avatar's animation chain, when the
  // character cites declared expressions whose clips all load.
  internal static void Attach(KittenRenderable r, CharacterAvatar avatar, CharacterReference? character, string characterId)
  {
    string? citing = character?.CharacterExpressions?.Ref;

    // No declaration or a failed build means no processor, and the character keeps its plain
    // animation.
    if (citing == null || !ByExpressions.TryGetValue(citing, out var face) || Build(face.Root, characterId) is not { } root)
      return;

    Layer? head = null;

    // The head is optional; a head that fails to build does not block the face.
    if (HeadByExpressions.TryGetValue(citing, out var declaredHead) && Build(declaredHead.Root, characterId) is { } headRoot)
      head = new Layer { Root = headRoot, BoneNames = declaredHead.Bones };

    var processor = new Processor
    {
      CharacterAvatar = avatar, Priority = 1.5f,
      Face = new Layer { Root = root, BoneNames = face.Bones },
      Head = head, Owner = r
    };

    processor.Brain.Female = face.Female;

    avatar.Core.CharacterModel.AnimProcessors.Add(processor);
    ByRenderable.AddOrUpdate(r, processor);

    All.RemoveAll(w => !w.TryGetTarget(out _));
    All.Add(new WeakReference<Processor>(processor));
  }

  internal const string Tag = "CharacterManager.FaceBlend";
  internal const string HeadTag = "CharacterManager.HeadBlend";

  private const float FadeSeconds = 0.4f;

  // One per character, made afresh from the declaration, which is what lets one be
  // female and the next not.
  internal sealed class Processor : CatPostAnim
  {
    internal required Layer Face;
    internal Layer? Head;
    internal readonly ExpressionAI.Brain Brain = new();
    internal required KittenRenderable Owner;

    public override unsafe void UpdateLocalPose(float4x4 transform, Skeleton skeleton, Span<TransformTRS> localPose, float dt)
    {
      var mode = Settings.Current.FaceMode;

      // Identity and wandering run in every mode; the mood only updates in Ksp mode.
      ExpressionAI.ByRenderable.TryGetValue(Owner, out var inputs);
      // Identity only ever comes from the inputs, so a character without them keeps the default
      // stats.
      if (inputs != null) Brain.Identify(inputs.Kitten);

      Brain.WanderVariance(dt);

      if (mode == FaceMode.Ksp)
        Brain.Update(dt, inputs);

      // Read per frame rather than per character, so the change applies now.
      Span<float> values = mode == FaceMode.Ksp
        ? stackalloc float[] { Brain.Expression, Brain.Variance, Brain.Secondary }
        : stackalloc float[] { FaceBlend.Expression, Wander ? Brain.Variance : FaceBlend.Variance, Wander ? Brain.Secondary : FaceBlend.SecondaryVariance };

      // The face shows always in Manual mode, in Ksp mode only while not idle, and never in Off
      // mode.
      Face.Apply(skeleton, localPose, dt, values, shown: mode == FaceMode.Manual || (mode == FaceMode.Ksp && !Brain.IsIdle));

      // The head layer only shows for seated characters.
      Head?.Apply(skeleton, localPose, dt, values, shown: mode != FaceMode.Off && (inputs?.Seated ?? false));
    }
  }
}
