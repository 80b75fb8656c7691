using System.Collections.Generic;

namespace DentalHelperLib.ImplantPlanning.ImplantPlanningReport.Utility
{
    /// <summary>
    /// Item for Indexpages
    /// </summary>
    public class IndexPageItem
    {
        /// <summary>
        /// Backing field for Description; the property adds no checks, so null or empty text is
        /// stored as given.
        /// </summary>
        private string _description;

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }


        /// <summary>
        /// Page Number of the item
        /// </summary>
        public int PageNumber
        {
            // Page on which this entry's content starts, as shown beside the description in the
            // index.
            get;
            set;
        }


        /// <summary>
        /// Child Items
        /// Optional
        /// Default: null
        /// </summary>
        public IEnumerable<IndexPageItem> Children
        {
            get;
            set;
        }


        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="description">Description-Text</param>
        /// <param name="pageNumber">PageNumber associated with the item</param>
        /// <param name="children">Children of the item. May be null</param>
        public IndexPageItem(string description, int pageNumber, IEnumerable<IndexPageItem> children)
        {
            Description = description;
            // Stored as given. A null value means the entry has no sub-entries, so readers must
            // check for null before enumerating.
            Children = children;
            PageNumber = pageNumber;
        }
    }
}
