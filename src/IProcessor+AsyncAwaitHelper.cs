using System;
using System.Windows;
using DentalBaseDotNet;
using DentalData;
using static DentalHelperLib.IProcessor.ProcessorAsyncSettings;
using ToothPart = DentalData.ToothPart;

namespace DentalHelperLib
{
    public partial class IProcessor : IIProcessor, IDisposable
    {
    }
}
