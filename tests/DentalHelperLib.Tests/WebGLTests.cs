/*
 * Builds a jaw with one head scan and two implants, only one of them visible, then calls
 * WebGLWriter.GenerateDicomCrossSectionImages twice with different export settings on
 * Config.ApplicationSettings. The settings are written just before each call, so each expected
 * result follows from the values set directly above it.
 */
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalData;
using Xunit;

namespace DentalHelperLib.Tests
{
    public class WebGLTests
    {
        // The DICOM part of the WebGL export: one list of slices per head scan and visible implant,
        // each slice named with the implant's tooth number; no export when the image count is 0.
        [Fact]
        public void DicomCrossSectionsArePerScanAndVisibleImplant()
        {
            var settings = Config.ApplicationSettings;
            var jaw = new Jaw();
            var series = new DicomSeries();
            series.Images.Add(new DicomImage { Spacing = new[] { 0.4, 0.4, 0.5 } });
            jaw.DicomHeadScans.Add(new DicomScan(null) { LoadedSeries = series, MatrixToWorld = Matrix4.Identity });
            var box = new OBox3(new Vec3(0, 0, 0), new Vec3(0, 0, 1), new Vec3(1, 0, 0), new Vec3(0, 1, 0));
            box.AxisLengths[0] = 6;
            // Tooth 36 is visible and 46 is hidden, and both get the same box and axes, so
            // visibility is the only thing that sets them apart.
            foreach (var (number, visible) in new[] { (36, true), (46, false) })
            {
                jaw.AllParts.Add(new ToothPart { PartType = ToothPartType.Implant, Visible = visible, Tooth = new Tooth { ToothNumber = number }, AxisOcclusal = new Vec3(0, 0, 1), AxisMesial = new Vec3(1, 0, 0), BoundingBoxO = box });
            }

            settings.WebViewDicomImageExportImageCountPerImplant = 0;
            Assert.Empty(WebGLWriter.GenerateDicomCrossSectionImages(new Scene(), jaw, true));

            settings.WebViewDicomImageExportImageCountPerImplant = 4;
            settings.WebViewDicomImageExportImageResolutionFactor = 1;
            settings.WebViewDicomImageExportSpaceAroundImplant = 2;
            List<List<Image2DPart>> images = WebGLWriter.GenerateDicomCrossSectionImages(new Scene(), jaw, true);

            // One scan times one visible implant gives exactly one list, and it holds as many
            // slices as the count set above.
            var slices = Assert.Single(images);
            Assert.Equal(4, slices.Count);
            Assert.All(slices, s => Assert.Equal("36", s.NameShort));
        }
    }
}
