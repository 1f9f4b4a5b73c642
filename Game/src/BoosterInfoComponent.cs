/*
 * Holds configured booster data and turns a booster type or a full booster name into a menu icon
 * path. BoosterPacks, BoosterIcons and BoosterTypeInfos are plain lists that are filled from
 * outside through their setters. The constructor creates only the BoosterTypeInfos list, so
 * BoosterIcons must be assigned before either GetMenuIcon overload runs. Both overloads first look
 * for a BoosterIcon whose Type matches exactly. If none matches, they fall back to the menu icon
 * of the first active building for one of four categories, and otherwise they return an empty
 * string.
 */
using Ixtarex.Engine;
using Ixtarex.Sequences;
using Ixtarex.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Game
{
    [Component("Game Specific/Meta/BoosterInfo", false)]
    [KeepInHeadlessMode(true)]
    class BoosterInfoComponent : Component
    {
        /// <summary>
        /// Groups a booster key with a list of booster names; AffectedBoosters stays null until it
        /// is assigned.
        /// </summary>
        public class BoosterPack
        {
            string mBoosterKey;
            List<string> mAffectedBoosters;
            public BoosterPack()
            {
            }

            public string BoosterKey
            {
                get
                {
                    return mBoosterKey;
                }
                set
                {
                    mBoosterKey = value;
                }
            }

            public List<string> AffectedBoosters
            {
                get
                {
                    return mAffectedBoosters;
                }
                set
                {
                    mAffectedBoosters = value;
                }
            }
        }

        /// <summary>
        /// Maps a type string to an icon path; both GetMenuIcon overloads match Type by exact,
        /// case-sensitive string equality.
        /// </summary>
        public class BoosterIcon
        {
            string mType;
            string mPath;
            public BoosterIcon()
            {
            }

            public string Type
            {
                get
                {
                    return mType;
                }
                set
                {
                    mType = value;
                }
            }

            public string Path
            {
                get
                {
                    return mPath;
                }
                set
                {
                    mPath = value;
                }
            }
        }

        /// <summary>
        /// Pairs a BoosterApplyType with the particle template stored for it.
        /// </summary>
        public class BoosterTypeInfo
        {
            BoosterApplyType mType;
            Template mCollectParticle;
            public BoosterTypeInfo()
            {
            }

            public BoosterApplyType Type
            {
                get
                {
                    return mType;
                }
                set
                {
                    mType = value;
                }
            }

            public Template CollectParticle
            {
                get
                {
                    return mCollectParticle;
                }
                set
                {
                    mCollectParticle = value;
                }
            }
        }

        /// <summary>
        /// The setters store the list reference they are given, so later changes to that list show
        /// through these properties.
        /// </summary>
        List<BoosterPack> mBoosterPacks;
        List<BoosterIcon> mBoosterIcons;
        List<BoosterTypeInfo> mBoosterTypeInfos;

        public List<BoosterPack>BoosterPacks
        {
            get
            {
                return mBoosterPacks;
            }
            set
            {
                mBoosterPacks = value;
            }
        }

        public List<BoosterIcon> BoosterIcons
        {
            get
            {
                return mBoosterIcons;
            }
            set
            {
                mBoosterIcons = value;
            }
        }

        public List<BoosterTypeInfo> BoosterTypeInfos
        {
            get
            {
                return mBoosterTypeInfos;
            }
            set
            {
                mBoosterTypeInfos = value;
            }
        }

        public BoosterInfoComponent()
        {
            // Only this list is created here; the other two stay null until set.
            BoosterTypeInfos = new List<BoosterTypeInfo>();
        }

        /// <summary>
        /// The type lookup runs first, and a match wins over any category. If category is null it
        /// is read from booster, so booster is dereferenced whenever category is null, even when
        /// the type lookup succeeds.
        /// </summary>
        public string GetMenuIcon(string type, BoosterComponent.Booster booster, string category = null)
        {
            BoosterIcon iconData = BoosterIcons.FirstOrDefault(x => x.Type == type);
            category = category ?? booster.Category;
            if (iconData == null)
            {
                // Each category maps to one building component, and "Wall" maps to GateComponent.
                // The first active one's BuildingComponent MenuIcon is used. An unrecognised or
                // null category falls through to the empty string below.
                switch (category)
                {
                    case "CardCrafter":
                        // FirstOrDefault yields null when no such building is active, and the
                        // chain then falls back to an empty
                        // string.
                        return Scene.EnumerateActiveComponents<CardCrafterComponent>().FirstOrDefault()?.GetComponent<BuildingComponent>().MenuIcon ?? "";
                    case "CardKeeper":
                        return Scene.EnumerateActiveComponents<CardKeeperComponent>().FirstOrDefault()?.GetComponent<BuildingComponent>().MenuIcon ?? "";
                    case "Keep":
                        return Scene.EnumerateActiveComponents<KeepComponent>().FirstOrDefault()?.GetComponent<BuildingComponent>().MenuIcon ?? "";
                    case "Wall":
                        return Scene.EnumerateActiveComponents<GateComponent>().FirstOrDefault()?.GetComponent<BuildingComponent>().MenuIcon ?? "";
                }
                return "";
            }
            return iconData.Path;
        }

        public string GetMenuIcon(string fullName)
        {
            // Split on '_'. For example, "A_B_C_D_E" gives five parts, so type becomes "CB" (third
            // part, then second). If no icon has that Type, the fallback switches on "C".
            string[] splittedName = fullName.Split('_');
            if (splittedName.Length == 5)
            {
                string type = splittedName[2] + splittedName[1];
                BoosterIcon iconData = BoosterIcons.FirstOrDefault(x => x.Type == type);

                if(iconData == null)
                {
                    switch (splittedName[2])
                    {
                        case "CardCrafter":
                            return Scene.EnumerateActiveComponents<CardCrafterComponent>().FirstOrDefault()?.GetComponent<BuildingComponent>().MenuIcon ?? "";
                        case "CardKeeper":
                            return Scene.EnumerateActiveComponents<CardKeeperComponent>().FirstOrDefault()?.GetComponent<BuildingComponent>().MenuIcon ?? "";
                        case "Keep":
                            return Scene.EnumerateActiveComponents<KeepComponent>().FirstOrDefault()?.GetComponent<BuildingComponent>().MenuIcon ?? "";
                        case "Wall":
                            return Scene.EnumerateActiveComponents<GateComponent>().FirstOrDefault()?.GetComponent<BuildingComponent>().MenuIcon ?? "";
                    }
                    return "";
                }
                return iconData.Path;
            }
            else if (splittedName.Length == 4)
            {
                // A four-part name ignores its parts and uses the icon whose Type is "All", or ""
                // if there is none.
                var iconData = BoosterIcons.FirstOrDefault(x => x.Type == "All");
                return iconData != null ? iconData.Path : "";
            }

            // Any other part count returns "", including a name with no underscore, which splits
            // into one part.
            return "";
        }
    }
}
