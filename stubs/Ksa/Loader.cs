// Stand-in for the mod loader StarMap and the game's main loop: loads the CharacterManager mod,
// the content mods of a folder, then plays frames on the commands typed on standard input.
using System.Globalization;
using System.Reflection;
using Brutal.ImGuiApi;
using KSA;
using StarMap.API;

namespace StarMap.API
{
    [AttributeUsage(AttributeTargets.Class)] public sealed class StarMapModAttribute : Attribute;
    [AttributeUsage(AttributeTargets.Method)] public sealed class StarMapBeforeMainAttribute : Attribute;
    [AttributeUsage(AttributeTargets.Method)] public sealed class StarMapAllModsLoadedAttribute : Attribute;
    [AttributeUsage(AttributeTargets.Method)] public sealed class StarMapAfterGuiAttribute : Attribute;
}

namespace StarMap
{
    public static class Loader
    {
        private const string Help = """
            frames [N]                 run N frames (1), print the last one's GUI
            click LABEL                click a menu item (Mods > Characters), checkbox, radio button, button or header
            hover [LABEL]              hover an item (none without LABEL)
            set LABEL = VALUE          set a slider
            new                        start a new game and print its roster
            roster                     print the roster: number, name, character, flags
            recruit                    create a recruit
            seat N | eva N             put roster kitten N in the vessel's seat, or out on EVA
            loco N MODE [SPEED] [RAIL] [GRAVITY]   an EVA kitten's locomotion: Ground, Ladder, Airborne, Floating or Mmu
            rcs N on|off               an EVA kitten's RCS
            vehicle N SPEED [HEIGHT] [ACCEL] [SPIN]   kitten N's vehicle: m/s, m, m/s², rad/s
            warp X                     time warp
            show                       each kitten's clips, MMU idle, arm clip and nozzles
            """;

        private static Type _modType = null!;
        private static object? _mod;
        private static int _frame;

        public static void Main(string[] args)
        {
            if (args.Length == 0) { Console.WriteLine("usage: Ksa MODS_FOLDER [CharacterManager.dll]"); return; }
            Start(args[0], Assembly.LoadFrom(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "CharacterManager.dll")));
            while (Console.ReadLine() is { } line)
            {
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                Run(line);
            }
        }

        /// <summary>StarMap's start: the mod's [StarMapBeforeMain] method, then the mods of the folder.</summary>
        public static void Start(string modsFolder, Assembly mod)
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Directory.CreateDirectory(Constants.DocumentsFolderPath);
            _modType = mod.GetTypes().First(t => t.IsDefined(typeof(StarMapModAttribute)));
            _mod = Activator.CreateInstance(_modType);
            Call<StarMapBeforeMainAttribute>();
            Load(modsFolder);
        }

        /// <summary>Each subfolder is a mod; the game loads them all, then StarMap calls [StarMapAllModsLoaded].</summary>
        public static void Load(string modsFolder)
        {
            ModLibrary.Mods = Directory.GetDirectories(modsFolder).Order(StringComparer.Ordinal)
                .Select(d => new Mod { Id = Path.GetFileName(d), DirectoryPath = Path.GetFullPath(d) }).ToList();
            ModLibrary.LoadAll();
            Call<StarMapAllModsLoadedAttribute>();
        }

        /// <summary>Static and instance methods alike, on the one instance.</summary>
        private static void Call<T>(params object[] args) where T : Attribute
        {
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            foreach (var method in _modType.GetMethods(all).Where(m => m.IsDefined(typeof(T))))
                method.Invoke(method.IsStatic ? null : _mod, args);
        }

        /// <summary>One frame: the game's update and GUI, then the mod's [StarMapAfterGui] method; returns the GUI's text.</summary>
        public static string Frame()
        {
            Universe.Time += Universe.FrameDt * Universe.Warp;
            foreach (var vehicle in Universe.Vehicles.ToList()) vehicle.UpdateRenderData(null!, _frame);
            ImGui.NewFrame();
            if (ImGui.BeginMainMenuBar())
            {
                ProfilerUi.DrawMenuItems();
                ImGui.EndMainMenuBar();
            }
            Call<StarMapAfterGuiAttribute>((double)Universe.FrameDt);
            return $"--- frame {++_frame}, {Universe.Time:0.00} s ---\n" + ImGui.EndFrame();
        }

        /// <summary>Runs one typed command, printing what it shows.</summary>
        public static void Run(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            var rest = line.Trim()[words[0].Length..].Trim();
            try
            {
                switch (words[0])
                {
                    case "frames": Frames(words.Length > 1 ? int.Parse(words[1]) : 1); break;
                    case "click": ImGui.Act(rest); Frames(1); break;
                    case "hover": ImGui.Hovered = rest.Length > 0 ? rest : null; Frames(1); break;
                    case "set":
                        var at = rest.LastIndexOf('=');
                        if (at < 0) throw new FormatException("set LABEL = VALUE");
                        ImGui.Act(rest[..at].Trim(), rest[(at + 1)..].Trim());
                        Frames(1);
                        break;
                    case "new":
                        Universe.Vehicles.Clear();
                        Universe.KittenRoster = KittenRosterData.Create();
                        Print(Roster.Kittens);
                        break;
                    case "roster": Print(Roster.Kittens); break;
                    case "recruit": Print([Roster.CreateKitten()]); break;
                    case "seat" or "eva": Place(Kitten(words), words[0] == "eva"); break;
                    case "loco":
                        ref var state = ref Eva(words).Locomotion;
                        state.Mode = Enum.Parse<LocomotionMode>(words[2], true);
                        if (words.Length > 3) state.GroundSpeed = float.Parse(words[3]);
                        if (words.Length > 4) state.LadderRailT = float.Parse(words[4]);
                        if (words.Length > 5) state.GravityMagnitude = float.Parse(words[5]);
                        break;
                    case "rcs":
                        var eva = Eva(words);
                        eva.AnimInputs.RcsEnabled = words[2] == "on";
                        eva.FlightComputer.RCSMode = words[2] == "on" ? RcsMode.On : RcsMode.Off;
                        break;
                    case "vehicle": Move(VehicleOf(Kitten(words)), words.Skip(2).Select(double.Parse).ToArray()); break;
                    case "warp": Universe.Warp = double.Parse(words[1]); break;
                    case "show": Show(); break;
                    case "help": Console.WriteLine(Help); break;
                    default: Console.WriteLine($"unknown command '{words[0]}'; type help"); break;
                }
            }
            catch (Exception e) { Console.WriteLine($"{words[0]}: {e.Message} (type help)"); }
        }

        private static void Frames(int count)
        {
            var text = "";
            for (var i = 0; i < count; i++) text = Frame();
            Console.Write(text);
        }

        private static KittenRosterData Roster => Universe.KittenRoster ?? throw new InvalidOperationException("no game yet: type new");

        private static KittenRosterEntryData Kitten(string[] words) => Roster.Kittens[int.Parse(words[1]) - 1];

        private static void Print(IEnumerable<KittenRosterEntryData> kittens)
        {
            foreach (var k in kittens)
                Console.WriteLine($"{Roster.Kittens.IndexOf(k) + 1}. {k.Name} - {k.Character}{(k.AssignedToVehicle ? ", assigned" : "")}{(k.Kia ? ", KIA" : "")}, {k.MissionCount} missions");
        }

        private static KittenEva Eva(string[] words)
        {
            var kitten = Kitten(words);
            return Universe.Vehicles.OfType<KittenEva>().FirstOrDefault(e => e.Id == kitten.NameHash) ?? throw new InvalidOperationException($"{kitten.Name} is not on EVA");
        }

        private static Vehicle VehicleOf(KittenRosterEntryData kitten) =>
            Universe.Vehicles.FirstOrDefault(v => v is KittenEva e ? e.Id == kitten.NameHash : v.Crew.Any(s => s.AssignedKittenHash == kitten.NameHash))
            ?? throw new InvalidOperationException($"{kitten.Name} is neither seated nor on EVA");

        /// <summary>Out of wherever the kitten is, into the vessel's next seat or out on EVA.</summary>
        private static void Place(KittenRosterEntryData kitten, bool eva)
        {
            Universe.Vehicles.RemoveAll(v => v is KittenEva e && e.Id == kitten.NameHash);
            foreach (var v in Universe.Vehicles) v.Crew.RemoveAll(s => s.AssignedKittenHash == kitten.NameHash);
            kitten.AssignedToVehicle = true;
            if (eva) { Universe.Vehicles.Add(new KittenEva(kitten)); return; }
            if (Universe.Vehicles.FirstOrDefault(v => v is not KittenEva) is not { } vessel) Universe.Vehicles.Add(vessel = new Vehicle());
            vessel.Crew.Add(new() { Renderable = new(kitten.Character, true), AssignedKittenHash = kitten.NameHash });
        }

        private static void Move(Vehicle vehicle, double[] values)
        {
            vehicle.Move(values[0], values.Length > 1 ? values[1] : vehicle.Height);
            if (values.Length > 2) vehicle.AccelerationBody = new(0, values[2], 0);
            if (values.Length > 3) vehicle.BodyRates = new(0, 0, values[3]);
        }

        private static void Show()
        {
            foreach (var vehicle in Universe.Vehicles)
            {
                if (vehicle is KittenEva e)
                    Console.WriteLine($"{Roster.Find(e.Id)?.Name} on EVA ({e.Locomotion.Mode}, speed {e.Locomotion.GroundSpeed}, rail {e.Locomotion.LadderRailT}, RCS {e.FlightComputer.RCSMode}): " +
                        e.Renderable.Describe() + ", nozzles " + string.Join("; ", e.Parts.RocketNozzles.ModulesAndStates.Select(n => $"{n.Module.TemplateId} at {n.Module.FxLocationAsmb} to {n.Module.FxExhaustDirectionAsmb}")));
                foreach (var seat in vehicle.Crew)
                    Console.WriteLine($"{Roster.Find(seat.AssignedKittenHash)?.Name} seated: {seat.Renderable?.Describe()}");
            }
        }
    }
}
