/*
 * Unlocks and lists crafting pieces in the running campaign, considering only pieces not given by
 * default. A piece counts as unlocked when the crafting campaign behavior reports it opened for at
 * least one crafting template. Unlocking calls the behavior's non-public OpenPart method by
 * reflection, once per template, and picks the argument list from that method's parameter count.
 * unlockCraftingPieces opens either one piece matched by name or, when the name is empty, every
 * locked piece.
 */
using CharacterManager.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.CharacterDevelopment;
using TaleWorlds.CampaignSystem.CampaignBehaviors;
using TaleWorlds.CampaignSystem.Encounters;
using TaleWorlds.CampaignSystem.ViewModelCollection;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.ObjectSystem;
using TaleWorlds.CampaignSystem.Inventory;
using TaleWorlds.CampaignSystem.ViewModelCollection.Inventory;

namespace CharacterManager
{
    class CraftManager
    {

        /// <summary>
        /// With a non-empty name, the first locked piece whose display name equals the trimmed name
        /// case-insensitively is opened, and the method returns at once. With an empty name, every
        /// locked piece is opened. A name matching no locked piece, including a piece already
        /// unlocked, returns an error message, and a null name throws inside the try and returns
        /// "Error".
        /// </summary>
        public static string unlockCraftingPieces(string craftName)
        {

            try
            {
                // this gets all pieces that you dont get by default and that are not unlocked yet.
                List<CraftingPiece> piecesToExplore = new List<CraftingPiece>();


                ICraftingCampaignBehavior craftingBehavior = Campaign.Current.GetCampaignBehavior<ICraftingCampaignBehavior>();

                // The locked list is built before anything is opened, so pieces opened during the
                // loop below stay in it.
                piecesToExplore = CraftingPiece.All.Where(x => !x.IsGivenByDefault && !isPieceUnlocked(x, craftingBehavior)).ToList();

                foreach (CraftingPiece piece in piecesToExplore)
                {
                
                    if (craftName.Length > 0)
                    {
                        if (piece.Name.ToString().ToLower() == craftName.ToLower().Trim())
                        {
                            openPart(piece);
                            Tools.userLog(craftName + " piece unlocked");
                            return craftName + " piece unlocked";
                        }
                    }
                    else
                    {
                            openPart(piece);
                    }
                }

                if (craftName.Length > 0)
                {
                    Tools.userLog("Error : " + craftName + " piece not found or already unlocked");
                    return "Error : " + craftName + " piece not found or already unlocked";
                }

                Tools.userLog("All crafting pieces unlocked");
                return "Done";
            }
            catch (Exception e)
            {
                Tools.userLog("Error : during crafting piece unlock");
                return "Error";
            }

        }


        /// <summary>
        /// Looks up OpenPart among non-public instance methods and opens the piece for every
        /// template in CraftingTemplate.All. With two parameters it passes the piece and the
        /// template; with three it adds true as the third argument; with any other count it only
        /// logs an error.
        /// </summary>
        public static void openPart(CraftingPiece selectedPiece)
        {
            ICraftingCampaignBehavior craftingBehavior = Campaign.Current.GetCampaignBehavior<ICraftingCampaignBehavior>();
            MBReadOnlyList<CraftingTemplate> allTemplate = CraftingTemplate.All;

            // If no such method exists, this is null and GetParameters throws; calls coming from
            // unlockCraftingPieces catch that and return "Error".
            MethodInfo method = craftingBehavior.GetType().GetMethod("OpenPart", BindingFlags.NonPublic | BindingFlags.Instance);
            bool gameVersion = method.GetParameters().Count() == 2;


            if (gameVersion)
            {
                foreach (CraftingTemplate template in allTemplate)
                {
                    method.Invoke(craftingBehavior, new object[] { selectedPiece, template });
                }
            }
            else
            {
                bool oldGameVersion = method.GetParameters().Count() == 3;
                if (oldGameVersion)
                {
                    foreach (CraftingTemplate template in allTemplate)
                    {
                        method.Invoke(craftingBehavior, new object[] { selectedPiece, template, true });
                    }
                }
                else
                {
                    Tools.userLog("Error in openPart");
                }
            }
        }

        /// <summary>
        /// Builds a comma-joined list of locked, non-default piece names with no spaces and the
        /// trailing comma removed; for example, pieces A and B give "A,B", and no pieces gives an
        /// empty string.
        /// </summary>
        public static string getLockedCraftParts()
        {
            string str = "";

            ICraftingCampaignBehavior craftingBehavior = Campaign.Current.GetCampaignBehavior<ICraftingCampaignBehavior>();


            List<CraftingPiece> pieces = new List<CraftingPiece>();
            pieces = CraftingPiece.All.Where(x => !x.IsGivenByDefault && !isPieceUnlocked(x, craftingBehavior)).ToList();

            foreach (CraftingPiece piece in pieces)
            {
                str = str + piece.Name.ToString() + ",";
            }
            if (str.Length > 0) { str = str.Remove(str.Length - 1); }
            return str;
        }

        /// <summary>
        /// Uses the same format as getLockedCraftParts, but lists non-default pieces already opened
        /// for some template.
        /// </summary>
        public static string getUnlockedCraftParts()
        {
            string str = "";

            ICraftingCampaignBehavior craftingBehavior = Campaign.Current.GetCampaignBehavior<ICraftingCampaignBehavior>();


            List<CraftingPiece> pieces = new List<CraftingPiece>();
            pieces = CraftingPiece.All.Where(x => !x.IsGivenByDefault && isPieceUnlocked(x, craftingBehavior)).ToList();

            foreach (CraftingPiece piece in pieces)
            {
                str = str + piece.Name.ToString() + ",";
            }
            if (str.Length > 0) { str = str.Remove(str.Length - 1); }
            return str;
        }

        /// <summary>
        /// Returns the same pieces as getUnlockedCraftParts as a list with one name per entry, in
        /// CraftingPiece.All order.
        /// </summary>
        public static List<string> getUnlockedParts()
        {
            List<string> str = new List<string>();
            List<CraftingPiece> pieces = new List<CraftingPiece>();
            ICraftingCampaignBehavior craftingBehavior = Campaign.Current.GetCampaignBehavior<ICraftingCampaignBehavior>();
            pieces = CraftingPiece.All.Where(x => !x.IsGivenByDefault && isPieceUnlocked(x, craftingBehavior)).ToList();
            foreach (CraftingPiece piece in pieces)
            {
                str.Add(piece.Name.ToString());
            }
            return str;
        }

        /// <summary>
        /// Checks templates in CraftingTemplate.All order and stops at the first one that reports
        /// the piece opened; it returns false if none does, including when there are no templates.
        /// </summary>
        private static bool isPieceUnlocked(CraftingPiece piece, ICraftingCampaignBehavior craftingBehavior)
        {
            bool unlocked = false;

            foreach (CraftingTemplate craftingTemplate in TaleWorlds.Core.CraftingTemplate.All)
            {
                if (craftingBehavior.IsOpened(piece, craftingTemplate))
                {
                    unlocked = true;
                    break;
                }
            }

            return unlocked;
        }
    }
}
