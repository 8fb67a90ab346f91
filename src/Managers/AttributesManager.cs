using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;

namespace CharacterManager.Managers
{
    class AttributesManager
    {
        /// <summary>
        /// Sets the attribute to value: the difference is added, without taking it from the
        /// unspent attribute points. Example: Vigor 3 set to 20 adds 17.
        /// </summary>
        public static void setAttributeValue(Hero hero, CharacterAttribute attribute, int value)
        {
            int attributeNow = hero.GetAttributeValue(attribute);
            hero.HeroDeveloper.AddAttribute(attribute, value - attributeNow, false);
        }
    }
}
