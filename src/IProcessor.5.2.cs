namespace DentalHelperLib
{
    using DentalBaseDotNet;
    using DentalConfig;
    using DentalData;
    using DentalServices;
    using System;
    using System.Printing;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Windows;
    using System.Xml.Serialization;

    public partial class IProcessor : IIProcessor, IDisposable
    {
    }
}
