namespace DentalHelperLib
{
    using DentalBaseDotNet;
    using DentalConfig;
    using DentalData;
    using DentalServices;
    using GalaSoft.MvvmLight.Messaging;
    using PdfSharp.Pdf.IO;
    using PdfSharp.Xps;
    using System;
    using System.Collections.Concurrent;
    using System.Drawing.Printing;
    using System.IO.Compression;
    using System.IO.Packaging;
    using System.Net.Http;
    using System.Net.NetworkInformation;
    using System.Net.Security;
    using System.Printing;
    using System.Printing.Interop;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using System.Windows.Media.Media3D;
    using System.Xml.Serialization;

    public partial class IProcessor : IIProcessor, IDisposable
    {
    }
}
