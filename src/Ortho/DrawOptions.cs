namespace DentalHelperLib.Ortho
{
    /// <summary>
    /// What drawing options are available.
    /// </summary>
    public enum DrawOptions
    {
        /// <summary>
        /// No drawing
        /// </summary>
        None,
        /// <summary>
        /// Move the elastic
        /// </summary>
        Move,
        /// <summary>
        /// Stretch the elastic
        /// </summary>
        Draw
    }
}
