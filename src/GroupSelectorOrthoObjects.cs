/*
 * Serializable container for a list of GroupSelectorItem entries held as ortho objects; the list
 * is initialized empty rather than null.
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
    public class GroupSelectorOrthoObjects
    {
        public List<GroupSelectorItem> OrthoObjects = new List<GroupSelectorItem>();
    }
}
