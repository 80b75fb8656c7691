namespace DentalHelperLib
{
    using DentalBaseDotNet;
    using DentalConfig;
    using DentalData;
    using DentalServices;
    using PdfSharp.Pdf.IO;
    using PdfSharp.Xps;
    using System;
    using System.Windows;
    using System.Windows.Media.Media3D;

    public partial class IProcessor: IIProcessor, IDisposable
    {

    }
}
