// Stand-in for the game: namespaces that the mod's files import without using their types; one
// type each lets those using directives resolve.
namespace Helpers { internal class HeroHelper { } }
namespace TaleWorlds.CampaignSystem { public class CharacterObject { } }
namespace TaleWorlds.CampaignSystem.Encounters { internal class PlayerEncounter { } }
namespace TaleWorlds.CampaignSystem.Inventory { internal class InventoryLogic { } }
namespace TaleWorlds.CampaignSystem.Map { internal class MapState { } }
namespace TaleWorlds.CampaignSystem.Roster { internal class TroopRoster { } }
namespace TaleWorlds.CampaignSystem.Settlements { internal class Settlement { } }
namespace TaleWorlds.CampaignSystem.ViewModelCollection.Encyclopedia.Items { internal class EncyclopediaListItemVM { } }
namespace TaleWorlds.CampaignSystem.ViewModelCollection.Inventory { internal class SPInventoryVM { } }
