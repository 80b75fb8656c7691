/*
 * Builds a PDF that pairs an embedded 3D (U3D) annotation of a scene with WPF elements rendered as
 * page content and a grid of 2D screenshots of the same scene. The public Write overloads first
 * call CreateDocumentWith3DAnnotation, which creates blank landscape pages, adds one PDF view per
 * configured scene view and can draw the screenshot page. While it does so it temporarily changes
 * the viewer's size, view, camera mode and touch-button visibility, and restores them afterwards.
 * Write then adds pages as needed, draws each WPF element onto its page through an XPS-to-PDF
 * round trip in AddXamlToPage, appends the extra pages and saves. Settings holds every layout
 * option and the ordered view list that both the annotation and the screenshot grid walk.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using static DentalData.Config;
using static DentalData.ScreenshotItemInformation;
using Newtonsoft.Json;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using PdfSharp.Xps;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Packaging;
using System.Linq;
using System.Printing;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Xps.Packaging;
using Size = System.Drawing.Size;

namespace DentalHelperLib
{
	/// <summary>
	/// Contains tools for creating PDF 3D document
	/// </summary>
	public class PDFWriter
	{

        /// <summary>
        /// Builds the jaw page contents in list order, so the jaw control goes onto page 0 and the
        /// 2D jaw control onto page 1. These may be the same pages that already hold the 3D
        /// annotation or the screenshot grid, because Write draws onto existing pages before it
        /// appends any. User screenshot pages are passed separately so they always land after those
        /// pages.
        /// </summary>
        public static bool Write(Jaw jaw, FrameworkElement containerOfScene, Scene Viewer, String fileName, Settings settings, Dictionary<ViewerObject, List<string>> treePathes)
        {
            List<FrameworkElement> customPages = new List<FrameworkElement>();
            customPages.Add(new PDFWriterJawControl(jaw, settings));
            customPages.Add(new PDFWriterJawControl2D(jaw, settings));

            var additionalPages = UserScreenshotPagesContent(jaw, settings);

            return Write(containerOfScene, Viewer, fileName, settings, customPages, additionalPages, treePathes);
        }

        /// <summary>
        /// Returns false when the 3D document could not be built or a page render reports failure.
        /// Exceptions from saving reach the caller. The using block disposes the document on every
        /// path, so a false return writes no file.
        /// </summary>
        public static bool Write(FrameworkElement containerOfScene, Scene Viewer, String fileName, Settings settings,
            List<FrameworkElement> pageContent, List<FrameworkElement> additionalPages,
            Dictionary<ViewerObject, List<string>> treePathes)
		{

			using (new HourGlassHolder())
			{
				using (PdfDocument doc = CreateDocumentWith3DAnnotation(containerOfScene, Viewer, settings, treePathes))
				{
					if (doc == null)
					{
						return false;
					}

					using (new HourGlassHolder())
					{

						// Pads the document until every page content has a page. For example, with
						// NumberOfPagesBefore3D 0 and AddScreenShotPageIndex 1 the base document
						// has 2 pages, so three contents add one more page.
						while (pageContent != null && pageContent.Count > doc.Pages.Count)
						{
							PdfPage page = doc.AddPage();
							page.Size = settings.PaperSize;
							page.Orientation = PdfSharp.PageOrientation.Landscape;
						}

                        for (int pageIndex = 0; pageIndex < doc.Pages.Count; pageIndex++)
                        {
                            // A null entry, or an index past the end of the list, leaves that page
                            // with only what was already drawn on it.
                            if (pageContent != null && pageContent.Count > pageIndex && pageContent[pageIndex] != null)
                            {
                                if (!AddXamlToPage(doc.Pages[pageIndex], pageContent[pageIndex]))
                                {
                                    return false;
                                }
                            }
                        }

                        if (additionalPages != null)
                        {
                            // Each additional element gets a new page at the end, in list order,
                            // with the same paper size and landscape orientation as the base
                            // pages.
                            foreach (FrameworkElement item in additionalPages)
                            {
                                PdfPage page = doc.AddPage();
                                page.Size = settings.PaperSize;
                                page.Orientation = PdfSharp.PageOrientation.Landscape;
                                if (!AddXamlToPage(page, item))
                                {
                                    return false;
                                }
                            }
                        }

                        // Both caught exception types are rethrown unchanged, so true is returned
                        // only after the save completes.
                        try
                        {
                            doc.Save(fileName);
                        }
                        catch (InvalidOperationException)
                        {
                            throw;
                        }
                        catch (PdfSharpException)
                        {
                            throw;
                        }
                        return true;
                    }
				}

			}
		}


        /// <summary>
        /// Collects one user screenshot control for each screenshot flagged for the PDF tab. A
        /// missing jaw, screenshot data or settings gives an empty list, so no extra pages are
        /// added.
        /// </summary>
        protected static List<FrameworkElement> UserScreenshotPagesContent(Jaw jaw, Settings settings)
        {
            List<FrameworkElement> res = new List<FrameworkElement>();
            if (jaw == null || jaw.ScreenshotsData == null || jaw.ScreenshotsData.Screenshots == null || settings == null)
            {
                return res;
            }
            // The mask test only checks the PDFUserScreenshotTab bit, so items that carry other
            // export targets as well are still included.
            var data = jaw.ScreenshotsData.Screenshots.Where(x => (x.ExportTargets & ScreenshotExportTargets.PDFUserScreenshotTab) == ScreenshotExportTargets.PDFUserScreenshotTab).ToList();
            foreach (ScreenshotItemInformation item in data)
            {
                res.Add(new PDFWriterUserScreenshotControl(jaw, item, settings));
            }

            return res;
        }

        /// <summary>
        /// Renders a WPF element onto a PDF page. The element is written into a temporary XPS
        /// package, that file is converted to a temporary PDF, and the result is loaded as a form
        /// and drawn at the page origin at its own point size, without scaling it to the page. A
        /// null element counts as success. Errors surface as exceptions, never as false.
        /// </summary>
        protected static bool AddXamlToPage(PdfPage page, FrameworkElement pageContent)
		{


			if (pageContent == null)
			{
				return true;
			}

			string file1 = null;
			string file2 = null;
			try
			{
				// GetTempFileName creates both empty files now; Package.Open with FileMode.Create
				// overwrites the first one.
				file1 = Path.GetTempFileName();
				file2 = Path.GetTempFileName();
			}
			catch (Exception)
			{
				throw;
			}

			Package p = null;
			try
			{
				p = System.IO.Packaging.Package.Open(file1, FileMode.Create);
			}
			catch (Exception)
			{
				throw;
			}
			XpsDocument doc = new XpsDocument(p);
			PrintTicket pt = new PrintTicket();
			pt.PageMediaSize = new PageMediaSize(1123, 798); //A4 横
			pt.PageBorderless = PageBorderless.Borderless;   //ページの余白はない（描画エリアだけで構成している）
			XpsDocument.CreateXpsDocumentWriter(doc).Write(pageContent, pt);
			// The XPS document and the package are closed before conversion so the file on disk is
			// complete when XpsConverter reads it.
			doc.Close();
			p.Close();
			XpsConverter.Convert(file1, file2, 0);
			XGraphics gfx = XGraphics.FromPdfPage(page);
			XPdfForm form = XPdfForm.FromFile(file2);
			gfx.DrawImage(form, new XRect(0, 0, form.PointWidth, form.PointHeight));
			// Failures while deleting the temporary files are swallowed, so cleanup never changes
			// the result.
			try
			{
				File.Delete(file1);
				File.Delete(file2);
			}
			catch
			{
			}

			return true;

		}


		/// <summary>
		/// Creates the base pages, adds the 3D annotation with its views, appearance image and U3D
		/// data, and optionally draws the screenshot page. Returns null when U3D export throws or
		/// produces no bytes. In every case the finally block restores the viewer's touch-button
		/// setting and camera view mode.
		/// </summary>
		protected static PdfDocument CreateDocumentWith3DAnnotation(FrameworkElement containerOfScene, Scene Viewer, Settings settings, Dictionary<ViewerObject, List<string>> treePathes)
		{

			PdfDocument doc = new PdfDocument();
			doc.Info.Title = settings.DocumentTitle;

			// Creates pages 0 through the larger of the two configured indexes, so both the
			// annotation page and the screenshot page exist. For example, NumberOfPagesBefore3D 0
			// with a screenshot page at index 1 gives max(0, 1) = 1, so two pages are created.
			for (int i = 0; i <= Math.Max(settings.NumberOfPagesBefore3D, settings.AddScreenshotPage ? settings.AddScreenShotPageIndex : settings.NumberOfPagesBefore3D); i++)
			{
				PdfPage page = doc.AddPage();
				page.Size = settings.PaperSize;
				page.Orientation = PdfSharp.PageOrientation.Landscape;
			}
			// Millimetres (left, top, width, height), used only when the custom rectangle in
			// settings has been set to null.
			Rect defaultView3DRectangle = new Rect(10, 10, 260, 180);

			// The guard hides the owning window's child windows during the captures and undoes
			// this when the using block ends; a null container passes a null window.
			using (Scene.TemporaryHideChildWindows stcwh = new Scene.TemporaryHideChildWindows((containerOfScene==null)?null:Window.GetWindow(containerOfScene), ApplicationSettings.PDFSaveKeepWindowTopMost))
			{
				// Hides touch-screen buttons and switches the camera to binocular mode for the
				// captures; both are saved here and put back in finally.
				int oldTouchScreenButtonVisibilityByDefault = Viewer.TouchScreenButtonVisibilityByDefault;
				Viewer.TouchScreenButtonVisibilityByDefault = 0;
				CameraUtils.TemporaryViewSetupGuard viewSwitchGuard = new CameraUtils.TemporaryViewSetupGuard(Viewer.Camera);
				Viewer.Camera.SetViewMode(ViewerCamera.ViewMode.Binocular);
				try
				{
					Pdf3DAnnotation pdfModelAnnot = null;
					if (!settings.View3DDisabled)
					{
						Rect view3DRectangle;
						if (settings.View3DRectangleCustomInMM.HasValue)
						{
							view3DRectangle = settings.View3DRectangleCustomInMM.Value;
						}
						else
						{
							view3DRectangle = defaultView3DRectangle;
						}
						pdfModelAnnot = new Pdf3DAnnotation(doc);
						XUnit width = XUnit.FromMillimeter(view3DRectangle.Width);
						XUnit height = XUnit.FromMillimeter(view3DRectangle.Height);
						XUnit left = XUnit.FromMillimeter(view3DRectangle.Left);
						XUnit top = XUnit.FromMillimeter(view3DRectangle.Top);
						// The millimetre rectangle is converted to points. For example, the
						// default custom width of 186 mm becomes 186 / 25.4 * 72 ≈ 527.2 pt.
						pdfModelAnnot.Rectangle = new PdfRectangle(new XPoint(left.Point, top.Point), new XSize(width.Point, height.Point));
						pdfModelAnnot.Contents = settings.HumanReadable3DAnnotationDescription;
						pdfModelAnnot.Flags = PdfAnnotationFlags.Print | PdfAnnotationFlags.ReadOnly;

						// Adds the view dictionaries and sets the annotation's normal appearance
						// image; this happens before the U3D bytes are attached.
						AddViews(Viewer, pdfModelAnnot, settings);
					}

					if (settings.AddScreenshotPage)
					{
						PdfPage screenShotPage = doc.Pages[settings.AddScreenShotPageIndex];
						Rect screenshotPage2DRectangle;
						if (settings.ScreenshotPage2DRectangleCustomInMM.HasValue)
						{
							screenshotPage2DRectangle = settings.ScreenshotPage2DRectangleCustomInMM.Value;
						}
						using (HourGlassHolder hgh = new HourGlassHolder())
						{
							VisualTreeConfigurator.DoWPFRedrawEvents(DispatcherPriority.Render, true);     //必ず描画が終わるまで待つ。

							// Draws the grid of view screenshots onto the page at
							// AddScreenShotPageIndex, while the viewer is still set up for
							// capturing.
							AddScreenShotPage(Viewer, settings, doc);

							VisualTreeConfigurator.DoWPFRedrawEvents(DispatcherPriority.Render, true);     //必ず描画が終わるまで待つ。
						}
					}

					// Releases the topmost setting held by the window guard once all screenshots
					// are taken, before the U3D export starts.
					stcwh.DisposeTopmostProperty();

					if (pdfModelAnnot != null)
					{
						byte[] data = null;
						try
						{
							using (HourGlassHolder hgh = new HourGlassHolder())
							{
								data = Viewer.CreateU3D(treePathes);
							}
						}
						catch (Exception ex)
						{
							// The exception is reported and null is returned; the finally block
							// still restores the viewer state.
							ErrorReporting.HandleException(ex, false);
							return null;
						}
						if (data == null || data.Length == 0)
						{
							return null;
						}

						pdfModelAnnot.U3Ddata = data;
						// The annotation goes onto the page at NumberOfPagesBefore3D, which the
						// page loop above always created.
						doc.Pages[settings.NumberOfPagesBefore3D].Annotations.Add(pdfModelAnnot);
                    }
				}
				finally
				{
					Viewer.TouchScreenButtonVisibilityByDefault = oldTouchScreenButtonVisibilityByDefault;
					viewSwitchGuard.Dispose(); viewSwitchGuard = null;
				}
				return doc;
			}
		}

		/// <summary>
		/// Shrinks a size to fit inside a constraint while keeping its aspect ratio; it never
		/// enlarges. For example, 400x200 into 300x100 becomes 300x150 after the width check and
		/// then 200x100 after the height check.
		/// </summary>
		protected static XSize ResizeInto(XSize toResize, XSize constraint)
		{
			double aspect = toResize.Width / toResize.Height;
			if (constraint.Width < toResize.Width)
			{
				toResize.Width = constraint.Width;
				toResize.Height = constraint.Width / aspect;
			}
			if (constraint.Height < toResize.Height)
			{
				toResize.Height = constraint.Height;
				toResize.Width = constraint.Height * aspect;
			}
			return toResize;
		}

		/// <summary>
		/// Integer version of the same fit, truncating each computed side. For example, 2000x2000
		/// into a 1280x720 viewer becomes 1280x1280, then 720x720.
		/// </summary>
		protected static Size ResizeInto(Size toResize, Size constraint)
		{
			float aspect = (float)toResize.Width / (float)toResize.Height;
			if (constraint.Width < toResize.Width)
			{
				toResize.Width = constraint.Width;
				toResize.Height = (int)((float)constraint.Width / aspect);
			}
			if (constraint.Height < toResize.Height)
			{
				toResize.Height = constraint.Height;
				toResize.Width = (int)((float)constraint.Height * aspect);
			}
			return toResize;
		}

		/// <summary>
		/// Returns how many times the image fits into the viewer size along its larger direction,
		/// using integer division with a minimum of 1, and raises odd counts above 1 to the next
		/// even number. For example, 2000 / 720 gives 2, while a quotient of 3 becomes 4.
		/// </summary>
		protected static int EstimateNumTiles(Size imageSize, Size viewerSize)
		{
			int numTiles = Math.Max(1, Math.Max(viewerSize.Width / imageSize.Width, viewerSize.Height / imageSize.Height));
			if (numTiles > 1 && numTiles % 2 == 1)
			{
				numTiles += 1;
			}
			return numTiles;
		}

		/// <summary>
		/// Without a codec the image is wrapped as it is. Otherwise it is encoded into memory and
		/// decoded again, so the XImage holds the compressed version of the picture.
		/// </summary>
		protected static XImage ImageEncode(Image image, ImageCodecInfo codecInfo, EncoderParameters parameters)
		{
			if (codecInfo == null)
			{
				return XImage.FromGdiPlusImage(image);
			}
			MemoryStream memoryStream = new MemoryStream();
			image.Save(memoryStream, codecInfo, parameters);
			image = Image.FromStream(memoryStream);
			return XImage.FromGdiPlusImage(image);
		}

		/// <summary>
		/// Uses the first installed encoder whose MIME type is image/jpeg, with the given quality
		/// as its only parameter. If no such encoder exists, the codec stays null and the image is
		/// passed on without encoding.
		/// </summary>
		private static XImage JpgImageEncode(Image image, long imageQuality)
		{
			ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
			ImageCodecInfo codec = null;
			EncoderParameters parameters = null;
			foreach (ImageCodecInfo currentCodec in encoders)
			{
				if (currentCodec.MimeType == "image/jpeg")
				{
					codec = currentCodec;
					parameters = new EncoderParameters();
					parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, imageQuality);
					break;
				}
			}
			return ImageEncode(image, codec, parameters);
		}

		/// <summary>
		/// For each usable entry in settings._views, in order, sets the viewer to that view, reads
		/// its axes and position, and adds a PDF 3D view with a 12-float transform and an
		/// orthographic scale. For the one view chosen as default, it also renders a screenshot as
		/// the annotation's normal appearance. The viewer's size and view definition are restored
		/// at the end.
		/// </summary>
		protected static void AddViews(Scene Viewer, Pdf3DAnnotation annotation, Settings settings)
		{
			Size oldSize = Viewer.Size;
			ViewDefinition oldViewDefinition = Viewer.ViewDefinition;
			float xRatio, yRatio;
			Vec3 center = Viewer.SceneBox.Center;
			bool defaultAdded = false;
			// The default is the first view flagged IsDefaultView. If no view is flagged, the last
			// list entry becomes the default, provided it is usable, because an unusable entry is
			// skipped by continue before this test.
			for (int i = 0; i < settings._views.Count; ++i)
			{
				bool isDefaultView = false;

				var currentView = settings._views[i];
				if (currentView.ViewDefinition != null)
				{
					Viewer.ViewDefinition = currentView.ViewDefinition;
				}
				else if (currentView._right != null && currentView._up != null && currentView._z != null)
				{
					Viewer.SetViewAxes(currentView._right.Value, currentView._up.Value, currentView._z.Value);
					Viewer.ZoomToFullScene(true);
				}
				else
				{
					continue;
				}


				if (currentView.IsDefaultView && !defaultAdded)
				{
					isDefaultView = true;

				}
				else if (!defaultAdded && i == settings._views.Count - 1)
				{
					isDefaultView = true;
				}

				// Maps viewer pixels to annotation points. For example, a 527.2 pt wide annotation
				// over a 1054 px wide view gives 0.5; the smaller of the two ratios is used as the
				// orthographic scale.
				xRatio = (float)annotation.Rectangle.Width / (float)Viewer.ViewWidth;
				yRatio = (float)annotation.Rectangle.Height / (float)Viewer.ViewHeight;
				Vec3 viewAxisRight = Viewer.ViewAxisRight;
				Vec3 viewAxisUp = Viewer.ViewAxisUp;
				Vec3 viewAxisZ = Viewer.ViewAxisZ;
				Vec3 viewPosition = Viewer.ViewPosition;

				center = Viewer.SceneBox.Center;

				// Row order is right axis, up axis, view axis, then camera position, each as x, y,
				// z.
				float[] transform = new float[] {
					(float)viewAxisRight.x, (float)viewAxisRight.y, (float)viewAxisRight.z,
					(float)viewAxisUp.x, (float)viewAxisUp.y, (float)viewAxisUp.z,
					(float)viewAxisZ.x, (float)viewAxisZ.y, (float)viewAxisZ.z,
					(float)viewPosition.x, (float)viewPosition.y, (float)viewPosition.z
				};
				var view = new Pdf3DAnnotation.Pdf3DViewDict(currentView._name, transform);
				view.OrthographicProjection(Math.Min(xRatio, yRatio));
				// The orbit centre distance is the length from the camera position to the centre
				// of the scene bounding box.
				view.CenterOfOrbit = (float)(viewPosition - center).Length;
				if (currentView._backgroundColor.HasValue)
				{
					// The three vector components are passed to the view's Background call as
					// colour channels.
					var bc = currentView._backgroundColor.GetValueOrDefault();
					view.Background((float)bc.x, (float)bc.y, (float)bc.z);
				}
				annotation.AddViewDict(view);

				if (isDefaultView)
				{
					defaultAdded = true;

					// The configured resolution is first fitted inside the current viewer size,
					// and the tile count says how many times that fits back into the resolution.
					// For example, 2000x2000 with a 1280x720 viewer gives 720x720 and 2 by 2
					// tiles.
					Size imageSize = ResizeInto(settings.AnnotationScreenshotResolution, Viewer.Size);
					int numTiles = EstimateNumTiles(imageSize, settings.AnnotationScreenshotResolution);
					Viewer.Size = imageSize;
					Viewer.EnforceDrawNow();
					if (currentView.ViewDefinition != null)
					{
						// The view definition is applied again after the resize, then the scene is
						// zoomed to fit, so the capture matches the new viewport.
						Viewer.ViewDefinition = currentView.ViewDefinition;
					}
					Viewer.ZoomToFullScene();
					XForm form = new XForm(annotation.Owner, XUnit.FromPoint(annotation.Rectangle.Width), XUnit.FromPoint(annotation.Rectangle.Height));
					XGraphics gfx = XGraphics.FromForm(form);
					XImage img = JpgImageEncode(Viewer.ScreenshotHuge(numTiles, numTiles, Config.ColorParams.GetColor("PDF2DImageBackground")), settings.ImageQuality);
					double imgRatio = (double)img.PointWidth / (double)img.PointHeight;
					double annRatio = annotation.Rectangle.Width / annotation.Rectangle.Height;
					RectangleF dstRect = new RectangleF(0.0F, 0.0F, (float)annotation.Rectangle.Width, (float)annotation.Rectangle.Height);
					// Fits the image into the annotation rectangle and centres it on the spare
					// axis. For example, a square image in a 527.2x484.7 pt rectangle takes the
					// second branch: its width becomes 484.7 and X becomes 0.5 * (527.2 − 484.7) ≈
					// 21.3.
					if (imgRatio > annRatio)
					{
						float xScale = dstRect.Width / (float)img.PointWidth;
						dstRect.Height = (float)img.PointHeight * xScale;
						dstRect.Y = 0.5F * ((float)annotation.Rectangle.Height - dstRect.Height);
					}
					if (imgRatio < annRatio)
					{
						float yScale = dstRect.Height / (float)img.PointHeight;
						dstRect.Width = (float)img.PointWidth * yScale;
						dstRect.X = 0.5F * ((float)annotation.Rectangle.Width - dstRect.Width);
					}
					gfx.DrawImage(img, dstRect);
					annotation.NormalAppearance = form;
					Viewer.Size = oldSize;
				}
			}
			Viewer.Size = oldSize;
			Viewer.ViewDefinition = oldViewDefinition;
		}

		/// <summary>
		/// Returns the size of one grid cell: the page size minus a border on each side, divided by
		/// images per row and by the number of rows. Rows are the count divided by images per row,
		/// rounded up, with a minimum of 1. For example, a usable width of 800 and height of 600
		/// with 6 images at 3 per row gives 266.7 by 300.
		/// </summary>
		protected static XSize CalculateScreenshotSize(Settings settings, PdfPage page, int imagesPerRow, int totalImageCount)
		{
			double horizontalSize = ((double)page.Width - 2 * (double)settings.PageBorderSize) / (double)imagesPerRow;
			int numRows = totalImageCount / imagesPerRow;
			numRows = Math.Max(1, numRows);
			if (totalImageCount % imagesPerRow > 0)
			{
				++numRows;
			}
			double verticalSize = ((double)page.Height - 2 * (double)settings.PageBorderSize) / (double)numRows;
			return new XSize(horizontalSize, verticalSize);
		}

		/// <summary>
		/// Converts a size in points to pixels at 150 per inch. For example, 288 pt is 4 inches and
		/// becomes 600 px.
		/// </summary>
		protected static System.Drawing.Size CalculateImagePixelSize(XSize imageSize)
		{
			XUnit horizontalSize = new XUnit(imageSize.Width);
			XUnit verticalSize = new XUnit(imageSize.Height);
			int horizontalSizeInPixel = (int)(horizontalSize.Inch * 150.0);
			int verticalSizeInPixel = (int)(verticalSize.Inch * 150.0);
			return new Size(horizontalSizeInPixel, verticalSizeInPixel);
		}


		/// <summary>
		/// Draws one labelled screenshot per usable view into a grid on the page at
		/// AddScreenShotPageIndex, with the viewer resized to the cell's pixel size. It restores
		/// the viewer's size and view definition afterwards. It does nothing when the screenshot
		/// page is disabled.
		/// </summary>
		protected static void AddScreenShotPage(Scene Viewer, Settings settings, PdfDocument document)
		{
			if (!settings.AddScreenshotPage)
			{
				return;
			}
			int index = settings.AddScreenShotPageIndex;

            //数を取得する
            int numberOfItemsToLayout = settings._views.Where(view => (view._right != null && view._up != null && view._z != null) || view.ViewDefinition != null).Count();

			// Uses half the count rounded up, with a minimum of 2 per line; a single view gets 1,
			// and NumScreenshotsPerLine overrides both. For example, 6 views give 3 per line and 3
			// views give 2.
			int numberOfItemsPerLine = Math.Max(2, (int)Math.Ceiling((double)numberOfItemsToLayout / 2.0));

			if (numberOfItemsToLayout == 1)
			{
				numberOfItemsPerLine = 1;
			}

			if (settings.NumScreenshotsPerLine != null)
			{
				numberOfItemsPerLine = settings.NumScreenshotsPerLine.Value;
			}
			//描画領域の幅、高さを計算する
			XSize size = CalculateScreenshotSize(settings, document.Pages[index], numberOfItemsPerLine, numberOfItemsToLayout);
			//イメージの縦横ピクセル数を計算する
			Size xRatio = CalculateImagePixelSize(size);
			//イメージの描画矩形領域の一つの長方形のサイズを計算する
			XRect xRect = new XRect(new XPoint(settings.PageBorderSize, settings.PageBorderSize), size);



			//ウィンドウの大きさを保存しておく
			Size oldSize = Viewer.Size;
			ViewDefinition oldViewDefinition = Viewer.ViewDefinition;

			//画像のウィンドウサイズを設定する
			Size imageSize = ResizeInto(xRatio, Viewer.Size);

			//スクリーンショットの繰り返し倍率を計算する
			//格子を作ってくれる倍率
			int numTilesX = Math.Min(1, xRatio.Width / imageSize.Width);
			int numTilesY = Math.Min(1, xRatio.Height / imageSize.Height);
			Viewer.Size = imageSize;
			for (int i = 0; i < settings._views.Count; ++i)
			{
				var currentView = settings._views[i];

				//スクリーンショット
				if (currentView.ViewDefinition != null)
				{
					Viewer.ViewDefinition = currentView.ViewDefinition;
				}
				else if (currentView._right != null && currentView._up != null && currentView._z != null)
				{
					Viewer.SetViewAxes(currentView._right.Value, currentView._up.Value, currentView._z.Value);
					Viewer.ZoomToFullScene(true);
				}
				else
				{
					continue;
				}
				// The cell is chosen by the index in the full view list, not by the count of
				// usable views. For example, with 3 per line, i = 4 goes to column 1, row 1.
				xRect.Location = new XPoint((i % numberOfItemsPerLine) * size.Width + settings.PageBorderSize, (i / numberOfItemsPerLine) * size.Height + settings.PageBorderSize);
				Viewer.EnforceDrawNow();
				XImage img = JpgImageEncode(Viewer.ScreenshotHuge(numTilesX, numTilesY, Config.ColorParams.GetColor("PDF2DImageBackground")), settings.ImageQuality);

				// A graphics object is opened for each view and disposed after that view's label
				// is drawn.
				XGraphics gfx = XGraphics.FromPdfPage(document.Pages[index]);
				gfx.DrawImage(img, xRect);

				XFont font = new XFont("Verdana", 12, XFontStyle.Regular);
				XPoint labelPosition = xRect.BottomLeft;
				// The label starts one font height right of and above the cell's bottom-left
				// corner.
				labelPosition.Offset(font.GetHeight(), -font.GetHeight());
				gfx.DrawString(currentView._name, font, XBrushes.Black, labelPosition);
				gfx.Dispose();

			}

			//ウィンドウサイズをもとに戻す
			Viewer.Size = oldSize;
			Viewer.ViewDefinition = oldViewDefinition;

		}


		/// <summary>
		/// Encapsulates all properties needed to create the document.
		/// </summary>
		public class Settings
		{
            /// <summary>
            /// Sets the defaults and builds the view list. ImageQuality ends at 100 because the
            /// later assignment wins. The overlay picture tries the PDF-specific icon before the
            /// generic background icon. Views come from the scene's custom views, or the five
            /// standard views when there are none. If the count is 1 or even, the last view becomes
            /// the default. Otherwise the user's current view is appended as the default, so five
            /// standard views become six.
            /// </summary>
            public Settings(Scene scene)
            {
                ImageQuality = 90L;
                PageBorderSize = XUnit.FromMillimeter(0);
                PaperSize = PageSize.A4;
                _views = new List<View>();
                this.ImageQuality = 100;
                // A missing translation falls back to an empty string rather than null.
                this.DocumentTitle = DentalConfig.ConfigBase.Translation["PDFPrinter.DocumentTitle"]??"";
                this.HumanReadable3DAnnotationDescription = DentalConfig.ConfigBase.Translation["PDFPrinter.3DContentDescription"] ?? "";
                this.AddScreenshotPage = true;
                Bitmap iconBitmap = ConfigBase.Icon.GetBitmap("BackgroundImagePDF");
                if (iconBitmap == null)
                {
                    iconBitmap = ConfigBase.Icon.GetBitmap("BackgroundImage");
                }
                if (iconBitmap != null)
                {
                    this.OverlayImageBitmap = iconBitmap;
                }
                BitmapSource iconImage = DentalConfig.ConfigBase.Icon["BackgroundImagePDF"];
                if (iconImage == null)
                {
                    iconImage = DentalConfig.ConfigBase.Icon["BackgroundImage"];
                }
                if (iconImage != null)
                {
                    this.OverlayImage = iconImage;
                }

                this.OverlayImageText = ApplicationSettings.VendorProductName + " " + ApplicationSettings.VendorProductVersion;
                // Adds the build component of the entry assembly's version and the date derived
                // from it in BuildDate.
                this.OverlayImageText += " - Engine build " + Assembly.GetEntryAssembly().GetName().Version.Build.ToString() + " (" + BuildDate + ")";

                if (scene.CustomViews != null && scene.CustomViews.Count > 0)
                {
                    foreach (var customView in scene.CustomViews)
                    {
                        this._views.Add(new View(customView));
                    }
                }
                else
                {
                    this._views.Add(View.Front());
                    this._views.Add(View.Left());
                    this._views.Add(View.Right());
                    this._views.Add(View.Top());
                    this._views.Add(View.Bottom());
                }
                if (this._views.Count == 1 || this._views.Count % 2 == 0)
                {
                    this._views[this._views.Count - 1].IsDefaultView = true;
                }
                else
                {
                    var userView = new View(scene.ViewDefinition);
                    userView.IsDefaultView = true;
                    userView._name = "User's View";
                    this._views.Add(userView);
                }
                this.AnnotationScreenshotResolution = new Size(2000, 2000);
            }

            /// <summary>
            /// Treats the entry assembly's build number as a day count from a fixed start date and
            /// formats the result as year-month-day, zero-padding one-digit months and days.
            /// </summary>
            private static string BuildDate
            {
                get
                {
                    var startDateOfVer2 = new DateTime(2000, 1, 1);
                    var buildDate = startDateOfVer2.AddDays(Assembly.GetEntryAssembly().GetName().Version.Build);
                    string date = buildDate.Year.ToString() + "-";
                    if (buildDate.Month.ToString().Length < 2) date += "0";
                    date += buildDate.Month.ToString() + "-";
                    if (buildDate.Day.ToString().Length < 2) date += "0";
                    date += buildDate.Day.ToString();
                    return date;
                }
            }

            public string DocumentTitle { get; set; }

			public System.Drawing.Image OverlayImageBitmap { get; set; }
			public System.Windows.Media.Imaging.BitmapSource OverlayImage { get; set; }
			public string OverlayImageText { get; set; }

			/// <summary>
			/// When true, no 3D annotation is built and no U3D export runs; the pages and the
			/// screenshot grid are still produced.
			/// </summary>
			public bool View3DDisabled;

			/// <summary>
			/// Human readable descrition of 3d object in the pdf
			/// </summary>
			public string HumanReadable3DAnnotationDescription { get; set; }

			public PageSize PaperSize { get; set; }

			/// <summary>
			/// If true, the document contains a screenshot page
			/// </summary>
			public bool AddScreenshotPage { get; set; }

			/// <summary>
			/// If not null, specifies the number of images per horizontal line on the screenshot page.
			/// </summary>
			public int? NumScreenshotsPerLine { get; set; }

			/// <summary>
			/// Margin kept on every side of the screenshot grid; it defaults to zero.
			/// </summary>
			public XUnit PageBorderSize { get; set; }

			/// <summary>
			/// JPEG quality passed to the encoder for every screenshot.
			/// </summary>
			public long ImageQuality { get; set; }

			/// <summary>
			/// Target pixel size of the annotation's appearance image, before it is fitted into the
			/// viewer size.
			/// </summary>
			public Size AnnotationScreenshotResolution { get; set; }


			/// <summary>
			/// Order matters: the 3D views, the default-view choice and the grid cells all follow
			/// this list's order.
			/// </summary>
			public List<View> _views;

			/// <summary>
			/// 3D object will be placed to this page
			/// </summary>
			public int NumberOfPagesBefore3D;

			/// <summary>
			/// Rectangle in millimetres as left, top, width, height. It is non-null by default, so
			/// the built-in default rectangle is used only if this is set to null.
			/// </summary>
			public Rect? View3DRectangleCustomInMM = new Rect(105, 19, 186, 171);

            /// <summary>
            /// 2D screenshot page will be placed to this page.
            /// </summary>
            public int AddScreenShotPageIndex = 1;

			public Rect? ScreenshotPage2DRectangleCustomInMM = new Rect(105, 19, 186, 171);

			/// <summary>
			/// A view is usable when it has a ViewDefinition or all three axes; a ViewDefinition
			/// takes precedence over the axes. Entries with neither are skipped by both the
			/// annotation and the screenshot grid.
			/// </summary>
			public class View
			{
				public string _name;
				public Vec3? _right;
				public Vec3? _up;
				public Vec3? _z;
				public Vec3? _backgroundColor;
				public bool IsDefaultView;
				public ViewDefinition ViewDefinition;

                /// <summary>
                /// The name is read from the definition, so the definition must not be null.
                /// </summary>
                public View(ViewDefinition vd)
                {
                    ViewDefinition = vd;
                    _name = vd.Name;

                }
				public View(string displayedName, Vec3? rightAxis, Vec3? upAxis, Vec3? zAxis)
				{
					_name = displayedName;
					_right = rightAxis;
					_up = upAxis;
					_z = zAxis;
				}

				/// <summary>
				/// All axes are null, so this view is skipped unless a ViewDefinition is assigned
				/// to it later.
				/// </summary>
				public static View Viewer()
				{
					return new View("View Default", null, null, null);
				}

				/// <summary>
				/// The arguments are the right, up and view axes, in that order, as used by
				/// SetViewAxes.
				/// </summary>
				public static View Left()
				{
					return new View("View Left", new Vec3(0.0, 1.0, 0.0), new Vec3(0.0, 0.0, 1.0), new Vec3(-1.0, 0.0, 0.0));
				}

				public static View Right()
				{
					return new View("View Right", new Vec3(0.0, -1.0, 0.0), new Vec3(0.0, 0.0, 1.0), new Vec3(1.0, 0.0, 0.0));
				}

				public static View Top()
				{
					return new View("View Top", new Vec3(-1.0, 0.0, 0.0), new Vec3(0.0, 1.0, 0.0), new Vec3(0.0, 0.0, -1.0));
				}

				public static View Bottom()
				{
					return new View("View Bottom", new Vec3(1.0, 0.0, 0.0), new Vec3(0.0, 1.0, 0.0), new Vec3(0.0, 0.0, 1.0));
				}

				public static View Front()
				{
					return new View("View Front", new Vec3(-1.0, 0.0, 0.0), new Vec3(0.0, 1.0, 0.0), new Vec3(0.0, -1.0, 0.0));
				}

				public static View Back()
				{
					return new View("View Back", new Vec3(1.0, 0.0, 0.0), new Vec3(0.0, 0.0, 1.0), new Vec3(0.0, 1.0, 0.0));
				}

				/// <summary>
				/// The view axis points along a diagonal, and the right and up vectors are rotated
				/// by −π/4 about it; the other diagonal views follow the same pattern with their
				/// own signs.
				/// </summary>
				public static View TopA()
				{
					var z = new Vec3(-0.5, -0.5, -1);
					var rotation = Matrix4.Rotation(z, -Math.PI / 4);
					return new View("View TopA", rotation.Mult(new Vec3(-0.25, 1.25, -0.5)), rotation.Mult(new Vec3(-1, 0, 0.5)), z);
				}

				public static View TopB()
				{
					var z = new Vec3(0.5, -0.5, -1);
					var rotation = Matrix4.Rotation(z, -Math.PI / 4);
					return new View("View TopB", rotation.Mult(new Vec3(-1, 0, -0.5)), rotation.Mult(new Vec3(0.25, 1.25, -0.5)), z);
				}

				public static View BottomA()
				{
					var z = new Vec3(-0.5, -0.5, 1);
					var rotation = Matrix4.Rotation(z, Math.PI / 4);
					return new View("View BottomA", rotation.Mult(new Vec3(-0.25, 1.25, 0.5)), rotation.Mult(new Vec3(1, 0, 0.5)), z);
				}

				public static View BottomB()
				{
					var z = new Vec3(0.5, -0.5, 1);
					var rotation = Matrix4.Rotation(z, Math.PI / 4);
					return new View("View BottomB", rotation.Mult(new Vec3(-1, 0, 0.5)), rotation.Mult(new Vec3(-0.25, -1.25, 0.5)), z);
				}
			}
		}
	}
}
