/*
 * Serializable container for an ordered list of GroupSelectorGroup entries; the list is
 * initialized empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using DentalBaseDotNet;
using welnodor;

namespace DentalHelperLib
{
    [Serializable()]
    [GenerateXmlSerializerInclude]
    public class GroupSelectorGroupOrder
    {
        public List<GroupSelectorGroup> GroupSelectorGroups = new List<GroupSelectorGroup>();
    }
}
