/*
 * Hooks the mod into the game in two ways: console hints on the initial screen, and an extra UI
 * layer on the campaign encyclopedia's hero pages. Every encyclopedia page change first removes
 * any layer added for the previous page. Then, only for a hero page, it finds the displayed hero
 * through the map encyclopedia view's non-public data and loads the EncyclopediaHeroPageCM movie
 * bound to a GuiManager for that hero. The layer, the movie and the screen they were added to are
 * kept in fields so the next page change can undo them.
 */
using SandBox.GauntletUI.Encyclopedia;
using SandBox.View.Map;
using System;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.ViewModelCollection.Encyclopedia;
using TaleWorlds.CampaignSystem.ViewModelCollection.Encyclopedia.Pages;
using TaleWorlds.Core;
using TaleWorlds.Engine;
using TaleWorlds.Engine.GauntletUI;
using TaleWorlds.GauntletUI.Data;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using TaleWorlds.ObjectSystem;
using TaleWorlds.ScreenSystem;

namespace CharacterManager
{
    public class SubModule : MBSubModuleBase
    {
        private GuiManager guiManager;
        private ScreenBase gauntletLayerTopScreen;
        private GauntletLayer gauntletLayer;
        private IGauntletMovie gauntletMovie;

        protected override void OnBeforeInitialModuleScreenSetAsRoot()
        {
            Tools.userLog("Character Manager ready !");
            Tools.userLog("> Activate console : Alt + <key over tab>");
            Tools.userLog("> Use character_manager.help for information");
        }

        /// <summary>
        /// Registers for EncyclopediaPageChangedEvent on each game start. Each page change calls
        /// addSaveLoadLayer.
        /// </summary>
        protected override void OnGameStart(Game game, IGameStarter gameStarterObject)
        {
            game.EventManager.RegisterEvent(delegate (EncyclopediaPageChangedEvent e)
                {
                    addSaveLoadLayer(e);
                });
        }

        
        EncyclopediaHeroPageVM selectedHeroPage = null;
        Hero selectedHero = null;
        /// <summary>
        /// Runs on every encyclopedia page change. Its catch only logs, so a UI failure does not
        /// reach the event system.
        /// </summary>
        private void addSaveLoadLayer(EncyclopediaPageChangedEvent e)
        {
            try
            {
                EncyclopediaPages page = e.NewPage;
                selectedHeroPage = null;
                selectedHero = null;
                // Removes the layer left by the previous page before anything else, so navigating
                // away from a hero page also removes the overlay. Clearing gauntletLayerTopScreen
                // keeps a later call from removing the same layer twice.
                if (gauntletLayerTopScreen != null && gauntletLayer != null)
                {
                    gauntletLayerTopScreen.RemoveLayer(gauntletLayer);
                    if (gauntletMovie != null)
                    {
                        gauntletLayer.ReleaseMovie(gauntletMovie);
                    }
                    gauntletLayerTopScreen = null;
                    gauntletMovie = null;
                }

                if (!(page == EncyclopediaPages.Hero)) //Only if we are stating a hero
                {
                    return;
                }
                MapScreen mapScreen = MapScreen.Instance;
                GauntletMapEncyclopediaView mapEncyclopediaView = mapScreen.EncyclopediaScreenManager as GauntletMapEncyclopediaView;
                if (mapEncyclopediaView == null)
                {
                    return;
                }
                // The encyclopedia data and the active page view model are read by field name
                // through Tools.getField. A view model that is not a hero page leaves
                // selectedHeroPage null, and the method stops before adding a layer.
                EncyclopediaData encyclopediaData = Tools.getField<EncyclopediaData>("_encyclopediaData", mapEncyclopediaView);
                EncyclopediaPageVM activeDatasource = Tools.getField<EncyclopediaPageVM>("_activeDatasource", encyclopediaData);
                selectedHeroPage = activeDatasource as EncyclopediaHeroPageVM;
                if (selectedHeroPage == null)
                {
                    return;
                }
                selectedHero = selectedHeroPage.Obj as Hero;
                // A new layer and a new GuiManager are created for each hero page shown. The
                // screen on top at that moment is stored for the later removal.
                gauntletLayer = new GauntletLayer(547, "GauntletLayer");
                guiManager = new GuiManager();
                guiManager.SetHero(selectedHero);
                gauntletMovie = gauntletLayer.LoadMovie("EncyclopediaHeroPageCM", guiManager);
                gauntletLayerTopScreen = ScreenManager.TopScreen;
                gauntletLayerTopScreen.AddLayer(gauntletLayer);
                // The layer takes mouse button input.
                gauntletLayer.InputRestrictions.SetInputRestrictions(true, InputUsageMask.MouseButtons);
            }
            catch (Exception)
            {
                Tools.userLog("Error during the UI process");
            }
        }
    }
}
