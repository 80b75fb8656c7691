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
    }
}
