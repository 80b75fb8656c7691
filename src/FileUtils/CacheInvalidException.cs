using System;

namespace DentalHelperLib.FileUtils
{
    /// <summary>
    /// Thrown when a cached file no longer matches what it was made from.
    /// </summary>
    public class CacheInvalidException : Exception
    {
        public CacheInvalidException(string message) : base(message)
        {
        }

        public CacheInvalidException(string message, object validConfig) : base(message)
        {
            ValidConfig = validConfig;
        }

        /// <summary>
        /// The configuration that is valid now, for one retry; null when there is none.
        /// </summary>
        public object ValidConfig { get; }
    }
}
