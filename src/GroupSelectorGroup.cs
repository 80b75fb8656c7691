/*
 * Serializable record holding one group's name, which defaults to an empty string.
 */
using System;

using DentalBaseDotNet;

namespace DentalHelperLib
{
    [Serializable()]
    public class GroupSelectorGroup
    {
        public string Name = "";
    }
}
