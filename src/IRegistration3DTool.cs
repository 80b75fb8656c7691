using System;

namespace DentalHelperLib
{
    /// <summary>
    /// The role of an interactive 3D registration tool.
    /// </summary>
    public interface IRegistration3DTool : IDisposable
    {
    }
}
