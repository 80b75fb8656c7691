namespace DentalHelperLib
{
    /// <summary>
    /// Result of writing WebGL models to the HTML file.
    /// </summary>
    public class WebGLWriteResult
    {
        /// <summary>
        /// Gets the export ID of the written models.
        /// </summary>
        public string ExportId { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="WebGLWriteResult" /> class.
        /// </summary>
        /// <param name="exportId">Export ID of the written models.</param>
        public WebGLWriteResult(string exportId)
        {
            // The ID is set only here and cannot be changed afterwards; it is stored as given,
            // without checks.
            ExportId = exportId;
        }
    }
}
