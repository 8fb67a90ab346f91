// Stand-in for the game: screens, Gauntlet layers and movies, the map screen and its encyclopedia.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using SandBox.GauntletUI.Encyclopedia;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.ViewModelCollection.Encyclopedia;
using TaleWorlds.Core;
using TaleWorlds.GauntletUI.Data;
using TaleWorlds.Library;
using TaleWorlds.ScreenSystem;

namespace TaleWorlds.ScreenSystem
{
    public class InputRestrictions
    {
        public InputUsageMask InputUsageMask { get; private set; }
        /// <summary>
        /// isMouseVisible is ignored in this stub; in the game it shows or hides the mouse cursor
        /// for the layer.
        /// </summary>
        public void SetInputRestrictions(bool isMouseVisible, InputUsageMask mask) { InputUsageMask = mask; }
    }

    public class ScreenLayer
    {
        public InputRestrictions InputRestrictions { get; } = new InputRestrictions();
    }

    public class ScreenBase
    {
        internal readonly List<ScreenLayer> Layers = new List<ScreenLayer>();
        public void AddLayer(ScreenLayer layer) { if (!Layers.Contains(layer)) Layers.Add(layer); }
        public void RemoveLayer(ScreenLayer layer) { Layers.Remove(layer); }
    }

    public static class ScreenManager
    {
        public static ScreenBase TopScreen { get; internal set; }
    }
}

namespace TaleWorlds.GauntletUI.Data
{
    public interface IGauntletMovie { }

    public class GauntletMovie : IGauntletMovie
    {
        internal readonly string MovieName;
        internal readonly ViewModel DataSource;
        internal readonly XElement Prefab;
        internal GauntletMovie(string movieName, ViewModel dataSource, XElement prefab) { MovieName = movieName; DataSource = dataSource; Prefab = prefab; }

        // A button's text is its own Text or that of the first TextWidget inside it.
        internal IEnumerable<KeyValuePair<string, string>> Buttons()
        {
            return Prefab.Descendants("ButtonWidget").Select(b => new KeyValuePair<string, string>(
                (string)b.Attribute("Text") ?? b.Descendants("TextWidget").Select(t => (string)t.Attribute("Text")).FirstOrDefault(), (string)b.Attribute("Command.Click")));
        }
    }
}

namespace TaleWorlds.Engine.GauntletUI
{
    public class GauntletLayer : ScreenLayer
    {
        internal readonly List<GauntletMovie> Movies = new List<GauntletMovie>();

        /// <summary>
        /// Both arguments are ignored in this stub; in the game localOrder places the layer among
        /// the screen's layers.
        /// </summary>
        public GauntletLayer(int localOrder, string categoryId) { }

        // The prefab is looked up by name in the GUI/Prefabs folders of the loaded modules.
        public IGauntletMovie LoadMovie(string movieName, ViewModel dataSource)
        {
            string file = StandIn.Launcher.ModulePaths.Select(m => Path.Combine(m, "GUI", "Prefabs")).Where(Directory.Exists)
                .SelectMany(d => Directory.GetFiles(d, movieName + ".xml", SearchOption.AllDirectories)).FirstOrDefault();
            if (file == null) throw new InvalidOperationException("Could not find the prefab " + movieName);
            // Only the prefab XML is parsed and kept. No widgets are built or bound to dataSource,
            // as the game does.
            GauntletMovie movie = new GauntletMovie(movieName, dataSource, XElement.Load(file));
            Movies.Add(movie);
            return movie;
        }

        public void ReleaseMovie(IGauntletMovie movie) { Movies.Remove((GauntletMovie)movie); }
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.Encyclopedia
{
    public enum EncyclopediaPages { Home, Hero, Clan, Settlement, Concept }

    public class EncyclopediaPageChangedEvent : EventBase
    {
        public EncyclopediaPages NewPage { get; private set; }
        public EncyclopediaPageChangedEvent(EncyclopediaPages newPage) { NewPage = newPage; }
    }

    public class EncyclopediaPageVM : ViewModel
    {
        internal readonly EncyclopediaPages Page;
        public object Obj { get; private set; }
        internal EncyclopediaPageVM(EncyclopediaPages page, object obj) { Page = page; Obj = obj; }
    }

    public class EncyclopediaData
    {
        private EncyclopediaPageVM _activeDatasource;
        internal EncyclopediaPageVM ActivePage { get { return _activeDatasource; } }

        internal void GoToLink(EncyclopediaPageVM page)
        {
            _activeDatasource = page;
            Game.Current.EventManager.TriggerEvent(new EncyclopediaPageChangedEvent(page.Page));
        }
    }
}

namespace TaleWorlds.CampaignSystem.ViewModelCollection.Encyclopedia.Pages
{
    public class EncyclopediaHeroPageVM : EncyclopediaPageVM
    {
        internal EncyclopediaHeroPageVM(Hero hero) : base(EncyclopediaPages.Hero, hero) { }
    }
}

namespace SandBox.View.Map
{
    public class MapEncyclopediaView { }

    public class MapScreen : ScreenBase
    {
        public static MapScreen Instance { get; private set; }
        public MapEncyclopediaView EncyclopediaScreenManager { get; } = new GauntletMapEncyclopediaView();
        internal MapScreen() { Instance = this; ScreenManager.TopScreen = this; }
    }
}

namespace SandBox.GauntletUI.Encyclopedia
{
    public class GauntletMapEncyclopediaView : SandBox.View.Map.MapEncyclopediaView
    {
        private readonly EncyclopediaData _encyclopediaData = new EncyclopediaData();
        internal EncyclopediaData Data { get { return _encyclopediaData; } }
    }
}
