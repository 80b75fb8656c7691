using System.Collections.Generic;

namespace DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility
{
    /// <summary>
    /// Table-of-contents entry; Children nests sub-entries, and the constructor stores the sequence
    /// as given, so a null or lazily evaluated sequence is kept as is.
    /// </summary>
    public class IndexPageItem
    {
        private string _description;

        public string Description
        {
            get => _description;
            set => _description = value;
        }

        public int PageNumber { get; set; }

        /// <summary>
        /// May be null when the caller passes null; consumers should check before enumerating.
        /// </summary>
        public IEnumerable<IndexPageItem> Children { get; set; }


        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="description">Description text of the index item</param>
        /// <param name="pageNumber">Page number of this index item</param>
        /// <param name="children">Children elements of this index item</param>
        public IndexPageItem(string description, int pageNumber, IEnumerable<IndexPageItem> children)
        {
            Description = description;
            Children = children;
            PageNumber = pageNumber;

        }
    }
}
