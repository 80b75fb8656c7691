using System;
using static DentalData.Config;

namespace DentalHelperLib
{
    /// <summary>
    /// use this only to catch cases where something invokes the ToolWindow callback before 
    /// the host has had the chance to set context fields such as DataContext correctly.
    /// Don't catch every exception.
    /// </summary>
    public class StopDentalToolWindowException : Exception
    {
        public StopDentalToolWindowException()
            : base()
        {
        }
        public StopDentalToolWindowException(string reason) : base(reason)
        {
        }
    }
}
