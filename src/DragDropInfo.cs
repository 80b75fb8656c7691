/*
 * Describes a file with the tooth part types it could load as, the chosen type and a target type;
 * the candidate list starts empty rather than null.
 */
using DentalData;
using System;
using System.Collections.Generic;


namespace DentalHelperLib
{
    public class DragDropInfo
    {
        public System.IO.FileInfo FileInfo { get; set; }

        public List<ToothPartType> PossiblePartTypes { get; set; }

        public ToothPartType LoadAsPartType { get; set; }

        public Type DropTarget { get; set; }

        public DragDropInfo()
        {
            PossiblePartTypes = new List<ToothPartType>();
        }
    }
}
