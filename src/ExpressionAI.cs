using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using Brutal.Numerics;
using HarmonyLib;
using KSA;
using RenderCore;

namespace CharacterManager;

// Where the numbers the face and idle system act on come from. They are keyed by the renderable
// because the processor runs in the model's skinning pass, which has no vehicle in it.
static class ExpressionAI
{
  internal sealed class Inputs
  {
    public bool Seated;
    public string Kitten = "";
    public bool Jetpack;
    public bool GroundedIdle;
    public bool Falling;
    public bool Contact;
    public double Speed;
    public double SurfaceSpeed;
    public double VerticalSpeed;
    public double RadarAltitude;
    public double Gee;
    public double Rates;
    public Vector3 Acceleration;
  }

  /// <summary>
  /// Entries die with their renderable, so nothing has to remove them.
  /// </summary>
  internal static readonly ConditionalWeakTable<KittenRenderable, Inputs> ByRenderable = new();

  // Time warp. Idle timers and idle actions hold while it runs.
  internal static bool Warped => Universe.GetSimulationSpeed() > 1.0001;

  internal static bool TryGetInputs(KittenRenderable r, out Inputs inputs) => ByRenderable.TryGetValue(r, out inputs);

  private static void Fill(KittenRenderable r, Vehicle v, bool seated, string? kitten, bool jetpack, bool groundedIdle, bool falling)
  {
    if (r == null) return;
    try
    {
      // One Inputs object per renderable, created on first sight and overwritten every frame after
      // that.
      var inputs = ByRenderable.GetOrCreateValue(r);

      inputs.Seated = seated;
      // A missing name becomes "", which Identify ignores, so stats stay at their defaults until a
      // name shows up.
      inputs.Kitten = kitten ?? "";

      inputs.SurfaceSpeed = v.GetSurfaceSpeed();
      inputs.RadarAltitude = v.GetRadarAltitude();
      inputs.Contact = v.Situation.HasAnyContact();

      // How fast we're going away from the planet, m/s. Positive is up.
      inputs.VerticalSpeed = double3.Dot(v.Orbit.StateVectors.VelocityCci, v.Orbit.StateVectors.PositionCci.Normalized());

      // In contact or close to the ground it is surface speed, which is what somebody
      // there actually perceives. Higher up it is capped.
      bool low = inputs.Contact || inputs.RadarAltitude < (seated ? SeatedKrakensbaneAltitude : EvaKrakensbaneAltitude);
      // At 40 m/s surface speed, seated, 1000 m radar altitude and no contact, Speed is 5. At 100
      // m it is 40.
      inputs.Speed = low ? inputs.SurfaceSpeed : Math.Min(inputs.SurfaceSpeed, KrakensbaneSpeed);

      double3 a = v.AccelerationBody;
      inputs.Acceleration = new Vector3((float)a.X, (float)a.Y, (float)a.Z);
      // This is one frame's raw value. The brain keeps its own averaged Gee.
      inputs.Gee = a.Length() / StandardGravity;
      inputs.Rates = v.BodyRates.Length();

      inputs.Jetpack = jetpack;
      inputs.GroundedIdle = groundedIdle;
      inputs.Falling = falling;
    }
    catch (Exception e) { Log.Error("could not read the vehicle's state for the Kerbal's expression", e); }
  }


  // Drawn from the kitten's name, so the same answer every time.
  internal static (float Courage, float Stupidity, bool Badass) Stats(string name)
  {
    // Folds every character of the name into the hash. The ulong multiply wraps on overflow.
    ulong hash = 14695981039346656037ul;

    foreach (var c in name)
      hash = (hash ^ c) * 1099511628211ul;

    // Each call advances the state by a fixed step and scrambles it, so one name yields a sequence
    // of different values.
    float Next()
    {
      hash += 0x9E3779B97F4A7C15ul;

      var z = hash;
      z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9ul;
      z = (z ^ (z >> 27)) * 0x94D049BB133111EBul;
      z ^= z >> 31;

      // Takes the top 24 bits over 2^24, which gives a value in [0, 1) that a float holds exactly.
      return (z >> 40) / 16777216.0f;
    }

    // The draw order fixes every kitten's stats; reordering these calls changes them all. Badass
    // holds for roughly one name in ten.
    return (Next(), Next(), Next() > 0.9f);
  }

  private const double StandardGravity = 9.80665;

  // Below these radar altitudes speed counts in full; above them it is capped at KrakensbaneSpeed.
  private const double SeatedKrakensbaneAltitude = 150, EvaKrakensbaneAltitude = 300, KrakensbaneSpeed = 5;

  // Boxcar average over a window. What is felt over the window counts, not each frame's jolt.
  sealed class Boxcar(float span)
  {
    internal Vector3 Mean => _total > 0 ? _sum / _total : Vector3.Zero;

    internal void Add(Vector3 value, float dt)
    {
      // A zero or negative dt is dropped, so a positive total always means a usable mean.
      if (dt <= 0) return;

      _samples.Enqueue((dt, value));
      _total += dt;
      _sum += value * dt;

      // Drops the oldest sample while the rest still cover the span, and always keeps one. With a
      // 0.4 s span and 0.1 s frames, four samples remain.
      while (_samples.Count > 1 && _total - _samples.Peek().Dt >= _span)
      {
        var (d, v) = _samples.Dequeue();

        _total -= d;
        _sum -= v * d;
      }
    }

    private readonly Queue<(float Dt, Vector3 Value)> _samples = [];
    private readonly float _span = span;
    private float _total;

    private Vector3 _sum;
  }

  // What the head and face are doing.
  internal sealed class Brain
  {
    internal float Courage = 0.5f, Stupidity = 0.5f;  // drawn from the name the first time the kitten is spotted
    internal bool Badass;
    internal string Kitten = "";
    internal bool Female;
    internal float Expression;           // from -1 terrified to 1 overjoyed
    internal float Whee, Panic, Fear;  // 0 to 1, what the two halves of the expression add up to
    internal float Variance = 0.5f;     // the first wandering blend axis, 0 to 1
    internal float Secondary = 0.5f;    // and the second
    internal float Gee = 1f;            // averaged acceleration in g
    internal float GExperienced;        // g-force weighted by the time spent under it, capped by tolerance
    internal float GNormalized;         // the cap as a fraction, so the cap can change without the mood

    private float _targetVariance, _targetSecondary;  // what the look is wandering towards
    private float _varianceTimer, _secondaryTimer;    // when each target is redrawn
    internal float IdleTimer;
    internal bool IsIdle;             // content and settled
    internal bool ActionRequested;    // the next schedule pass cashes it in
    internal bool CanIdleAction;      // calm enough for an idle action

    private const float ExpressionLerpRate = 3f;

    // Targets are redrawn every few seconds and glided towards in between.
    private const float VarianceInterval = 4f, SecondaryInterval = 5f;

    // The stats are drawn from the name once.
    internal void Identify(string name)
    {
      // Only the first non-empty name counts; a later name never redraws the stats.
      if (_known || name.Length == 0) return;

      (Courage, Stupidity, Badass) = ExpressionAI.Stats(name);
      Kitten = name;
      _known = true;
    }
    private bool _known;

    // Keeps both blend axes drifting, whatever else the face is doing.
    internal void WanderVariance(float dt)
    {
      Step(ref Variance, ref _targetVariance, ref _varianceTimer, VarianceInterval, dt);
      Step(ref Secondary, ref _targetSecondary, ref _secondaryTimer, SecondaryInterval, dt);
    }

    private static void Step(ref float value, ref float target, ref float timer, float interval, float dt)
    {
      timer += dt;

      if (timer >= interval)
      {
        timer = 0;
        // Targets fall in [0, 1). Until the first redraw, each target is 0.
        target = Random.Shared.NextSingle();
      }

      // At 60 fps each frame closes about 1.7% of the gap. A frame of 1 s or more lands on the
      // target.
      value += (target - value) * Math.Min(dt, 1);
    }

    private readonly Boxcar _acceleration = new(0.4f);

    private readonly Boxcar _target = new(0.4f);


    internal void Update(float dt, ExpressionAI.Inputs? inputs)
    {
      bool seated = inputs?.Seated ?? false;

      // Magnitude of the averaged vector is what registers as g.
      if (inputs != null)
      {
        // Averaging the vector lets opposing jolts cancel before the magnitude is taken.
        _acceleration.Add(inputs.Acceleration, dt);
        Gee = _acceleration.Mean.Length() / (float)StandardGravity;
      }

      // Without inputs, 1 g is assumed, so the built-up load drains.
      AccumulateG(inputs == null ? 1 : Gee, dt);

      // Any contact counts as 1 g for the mood, whatever the accelerometer says.
      float gee = inputs == null || inputs.Contact ? 1 : Gee;

      // Stupidity pushes the exhilaration axis: makes the cat more prone to goofily smiling.
      float whee = inputs == null ? 0 : (float)inputs.Speed;
      float rates = (float)Math.Min(inputs?.Rates ?? 0, 100);

      // Free fall gives 0.6; 1 g or more gives nothing.
      float positive = (1f - Math.Clamp(Math.Abs(gee), 0f, 1f)) * 0.6f;

      positive += Badass ? (whee / 100f) : 0f;
      positive += Math.Clamp(rates / 40f, 0f, 1f) * Stupidity;
      positive -= Fear;

      if (!seated && inputs is { Jetpack: true })
        positive += 0.3f;

      // Scales by 1 to 3: a stupidity of 1 triples the positive pull.
      positive *= 1f + (Stupidity * 2f);

      // For a non-badass cat at 5 m/s with stupidity 0.5, speed adds 0.025. Load adds only once
      // GNormalized passes 0.5, or 0.75 when badass.
      float panic = (Badass ? 0 : (whee / 100f) * (1 - Stupidity)) + (Badass ? rates / 100f : rates / 50f) + Fear / (1 + Stupidity) +
        MathF.Sqrt(Math.Max(0f, GNormalized - (Badass ? 0.75f : 0.5f))) * 0.5f;

      if (!seated && inputs != null)
      {
        if (inputs is { GroundedIdle: true })
        {
          // A grounded idle overrides the whole mood with a fixed pose.
          positive = Female ? 0.1f : 0.35f;
          panic = 0;

          Variance = Female ? 0.1f : 0;
          Secondary = Female ? 0.9f : 0;
        }
        else if (inputs is { Falling: true })
        {
          float falling = Math.Clamp(whee / 100f, 0, 1);

          if (Badass) positive += falling;
          else Fear = falling;
        }
      }

      // Fear shrinks once per call, faster under low panic. With courage 1 and panic under 0.3 it
      // halves each call.
      Fear *= 1 - Courage * (panic < 0.3f ? 0.5f : 0.2f);

      Whee = Math.Clamp(positive, 0f, 1f);
      Panic = Math.Clamp(panic, 0f, 1f);

      // This is Whee minus Panic, in [-1, 1].
      float target = ((Whee * 0.5f) - (Panic * 0.5f)) * 2f;

      if (seated)
      {
        // Seated crew smooth the target over 0.4 s before the glide, so seat jolts don't flicker
        // the face.
        _target.Add(new Vector3(target, 0, 0), dt);
        target = _target.Mean.X;
      }

      // The glide runs at 3 per second. A frame of a third of a second or more jumps straight to
      // the target.
      Expression += (target - Expression) * Math.Min(dt * ExpressionLerpRate, 1);

      if (seated)
        TickIdle(dt);
      else
        IsIdle = CanIdleAction = false;
    }

    // How much g the cat tolerates.
    private float Tolerance => (1 + 0.5f * Courage) * (Badass ? 1.5f : 1);

    // Builds up above the tolerated load and drains below it.
    private void AccumulateG(float gee, float dt)
    {
      // Caps dt so a single long frame can't dump a large load at once.
      dt = Math.Min(dt, 0.1f);

      // Grows only above about 6.2 g when tolerance is 1, since 6.2^4 ≈ 1500. Input is capped at
      // 20 g.
      float felt = (MathF.Pow(Math.Min(gee, 20), 4) - (1500 * Tolerance)) * dt;

      // Below the threshold the negative amount is squared and kept negative. At 1 g, tolerance 1
      // and 60 fps, that drains about 625 per frame.
      if (felt < 0) felt = -(felt * felt);

      // ±5% jitter.
      felt *= 1 + (Random.Shared.NextSingle() * 0.1f - 0.05f);

      // The load stays in [0, 60000 × tolerance], so GNormalized stays in [0, 1].
      GExperienced = Math.Clamp(GExperienced + felt, 0f, 60000f * Tolerance);
      GNormalized = GExperienced / (60000f * Tolerance);
    }

    private void TickIdle(float dt)
    {
      bool content = Math.Abs(Expression) <= 0.06f;

      // Idle actions are allowed when content, or when cheerful with little panic.
      CanIdleAction = content || (Expression > 0.06f && Panic < 0.2f);

      if (!content) IsIdle = false;
      if (!CanIdleAction) return;

      // Warp restarts the wait rather than pausing it.
      if (ExpressionAI.Warped) { IdleTimer = 0; return; }

      IdleTimer += dt;
      if (IdleTimer < Settings.Current.IdleSeconds) return;

      IdleTimer = 0;

      // Only a content cat goes idle, and idle hides the face layer in Ksp mode.
      if (content) IsIdle = true;

      // Rolls once per elapsed interval. A failed roll clears any request still pending.
      ActionRequested = Random.Shared.Next(0, 100) < Settings.Current.IdleChancePercent;
    }

    internal bool TakeActionRequest()
    {
      bool yes = ActionRequested;

      ActionRequested = false;
      return yes;
    }
  }

  // Seated crew of a vehicle.
  [HarmonyPatch(typeof(Vehicle), "UpdateRenderData", new[] { typeof(IViewport), typeof(int) })]
  internal static class SeatedStats
  {
    static void Prefix(Vehicle __instance)
    {
      // Kittens on EVA are filled by EvaStats. Skipping them here keeps them from being marked
      // seated.
      if (!GameMembers.ExpressionOk || __instance is KittenEva) return;

      foreach (var seat in __instance.Crew)
      {
        var renderable = seat.Renderable;

        if (renderable != null)
          Fill(renderable, __instance, true, Universe.KittenRoster.Find(seat.AssignedKittenHash)?.Name, false, false, false);
      }
    }
  }

  // A kitten out on its own.
  [HarmonyPatch(typeof(KittenEva), "UpdateRenderData", new[] { typeof(IViewport), typeof(int) })]
  internal static class EvaStats
  {
    static void Prefix(KittenEva __instance)
    {
      if (!GameMembers.ExpressionOk) return;

      var state = Locomotion(__instance);

      bool groundedIdle = state.Mode == LocomotionMode.Ground && state.GroundSpeed < KittenLocomotionTuning.Current.IdleSpeedThreshold;
      bool falling = state.Mode == LocomotionMode.Airborne && state.GravityMagnitude > 0.5f;

      Fill(__instance.Renderable, __instance, false, Universe.KittenRoster.Find(__instance.Id)?.Name,
        __instance.FlightComputer.RCSMode == default, groundedIdle, falling);
    }

    // Resolved by field name, so this depends on the game keeping that private field.
    private static readonly AccessTools.FieldRef<KittenEva, LocomotionState> Locomotion =
      AccessTools.FieldRefAccess<KittenEva, LocomotionState>("_locomotionState");
  }

  // Seated idle actions play when the brain asks for them rather than on the game's timer.
  [HarmonyPatch(typeof(KittenRenderable), "AdvanceIdleActionSchedule")]
  internal static class SeatedIdleSchedule
  {
    static bool Prefix(KittenRenderable __instance, AnimatedRenderable model, double time, AnimationAssetRef defaultAnim, List<AnimationAssetRef> actions)
    {
      // In any of these cases the game's own idle scheduler runs instead.
      if (!GameMembers.ExpressionOk || !Seated(__instance) || Settings.Current.FaceMode != FaceMode.Ksp ||
          actions == null || actions.Count == 0 || !FaceBlend.TryGet(__instance, out var processor))
        return true;

      var brain = processor.Brain;

      if (Playing(__instance))
      {
        // An action ends early once the brain stops allowing idle actions or warp starts.
        if (time >= EndTime(__instance) || !brain.CanIdleAction || Warped)
        {
          Playing(__instance) = false;

          if (defaultAnim != null)
            model.SetAnimation(defaultAnim, 0.2f, true);
        }
      }
      else if (brain.CanIdleAction && !Warped && brain.TakeActionRequest())
      {
        var action = actions[Random.Shared.Next(actions.Count)];

        Playing(__instance) = true;
        EndTime(__instance) = time + action.AnimLength;
        model.SetAnimation(action, 0.2f, true);
      }

      // Skips the game's scheduler, so seated idle actions only ever start from a brain request.
      return false;
    }

    private static readonly AccessTools.FieldRef<KittenRenderable, bool> Seated =
      AccessTools.FieldRefAccess<KittenRenderable, bool>("_seated");
    private static readonly AccessTools.FieldRef<KittenRenderable, bool> Playing =
      AccessTools.FieldRefAccess<KittenRenderable, bool>("_isPlayingIdleAction");
    private static readonly AccessTools.FieldRef<KittenRenderable, double> EndTime =
      AccessTools.FieldRefAccess<KittenRenderable, double>("_idleActionEndTime");
  }
}
