/*
 * Serializable item record with a name, translated name and icon, each defaulting to empty.
 */
using System;

using DentalBaseDotNet;

namespace DentalHelperLib
{
    [Serializable()]
    public class GroupSelectorItem
    {
        public string Name = "";
        public string NameAfterTranslation = "";
        public string Icon = "";
    }
}
