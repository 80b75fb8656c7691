namespace DentalHelperLib
{
    /// <summary>
    /// Interface controls that can show a documentation-keyword for an online help
    /// </summary>
    public interface IOnlineHelp
    {
        /// <summary>
        ///  The documentation keyword, which is a part of the URL like 'Dental-CAD/Help-Video/Help-Video1-basics/'
        /// </summary>
        string OnlineHelpKeyword
        {
            // Holds only a path fragment, not a full URL; it becomes part of the help address.
            set;
            get;
        }
    }
}
