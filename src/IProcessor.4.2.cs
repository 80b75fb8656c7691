namespace DentalHelperLib
{
    using DentalConfig;
    using DentalData;
    using DentalServices;
    using System;
    using System.Windows.Media.Media3D;

    public partial class IProcessor : IIProcessor, IDisposable
    {
    }
}
