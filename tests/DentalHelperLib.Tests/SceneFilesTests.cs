/*
 * Runs ResaveScandataService against in-memory fakes for the mesh writer, the message boxes and
 * the file system, then covers TemporaryRenderCopies, the cervical-border overlay, the
 * scan-texture lock, SceneFile screenshots and the load/save self-test. The fakes record every
 * call, so each test asserts what was saved, asked or deleted. ScriptedUI answers prompts from a
 * queue that the test fills before each call. Tests also set static values on
 * Config.ApplicationSettings, ToothPartTypeCollection.ScanData and Viewer, which stay set for
 * later tests; TestSettings.cs turns off parallel runs for the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalHelperLib.Service;
using Xunit;

namespace DentalHelperLib.Tests
{
    // Scene files, importing parts, the load/save self-test, save services, overlays and render copies.
    public class SceneFilesTests
    {
        /// <summary>
        /// Keeps each target file name in call order and only the last matrix passed. It returns
        /// Result, so setting it to an error code makes every save fail.
        /// </summary>
        private sealed class RecordingSaver : ISaveViewerObjectService
        {
            public RetVal Result = RetVal.eOK;
            public List<string> FileNames = new List<string>();
            public Matrix4 Matrix;

            public RetVal SaveToFile(ViewerObject vo, MeshFileFormat fmt, string fileName, Matrix4 transformationMatrix)
            {
                FileNames.Add(fileName);
                Matrix = transformationMatrix;
                return Result;
            }
        }

        /// <summary>
        /// Each ShowMessageBox call records its text and dequeues the next scripted answer. If the
        /// queue is empty, Queue.Dequeue throws, so a test fails on any prompt it did not script.
        /// </summary>
        private sealed class ScriptedUI : IUIMessagingService
        {
            public Queue<PromptResult> Answers = new Queue<PromptResult>();
            public List<string> Messages = new List<string>();

            public PromptResult ShowMessageBox(string text, string title = null, PromptOption option = PromptOption.Ok, DentalConfig.Services.UI.PromptImage image = DentalConfig.Services.UI.PromptImage.Question)
            {
                Messages.Add(text);
                return Answers.Dequeue();
            }

            public void ExoNotificationShow(string title, string description, DentalConfig.Services.UI.PromptImage image, bool autoClose)
            {
            }

            public void TraceAssert(string message)
            {
            }
        }

        /// <summary>
        /// Exists reads only Files. Delete records the name and removes it, so a later Exists on
        /// that name returns false.
        /// </summary>
        private sealed class FakeFiles : ISystemIOProvider
        {
            public HashSet<string> Files = new HashSet<string>();
            public List<string> Deleted = new List<string>();

            public bool Exists(string fileName) { return Files.Contains(fileName); }

            public void Delete(string fileName) { Deleted.Add(fileName); Files.Remove(fileName); }
        }

        private static string Dir => Path.GetDirectoryName(Path.GetFullPath("cases/upper.stl"));

        /// <summary>
        /// Resets the static ScanData group to ScanPrepPreciseFirst alone before building the part,
        /// replacing whatever an earlier test left there. The part's file sits in Dir and is named
        /// after it.
        /// </summary>
        private static ToothPart ScanPart(string fileName)
        {
            ToothPartTypeCollection.ScanData = new ToothPartTypeCollection(ToothPartType.ScanPrepPreciseFirst);
            return new ToothPart(ToothPartType.ScanPrepPreciseFirst, new Scene(), Path.Combine(Dir, fileName)) { Name = fileName };
        }

        [Fact]
        public void EditedScanIsSavedBesideTheOriginalUnderTheTagWithTheInverseLoadMatrix()
        {
            // With a tag set, the service writes a new file, "upper.stl" → "upper-edited.stl", and
            // asks nothing.
            Config.ApplicationSettings.FreeformAndEditScandataResaveToFileAddFileNameTag = "-edited";
            var part = ScanPart("upper.stl");
            var load = Matrix4.Identity;
            // The load matrix moves the part +5 along x. The saved matrix is expected to be the
            // inverse, with -5 at [0,3], so the written mesh is back in the file's own
            // coordinates.
            load[0, 3] = 5.0;
            part.SetMeshData_Matrix4("LoadToothPartMatrix", load);
            var saver = new RecordingSaver();
            var ui = new ScriptedUI();
            var service = new ResaveScandataService { UI = ui, IO = new FakeFiles(), ViewerObjectIO = saver };

            bool? result = service.ResaveScanDataEditorIfRequired("Edit", new List<ToothPart> { part });

            Assert.True(result);
            Assert.Equal(new[] { Dir + "\\upper-edited.stl" }, saver.FileNames);
            Assert.Equal(-5.0, saver.Matrix[0, 3], 9);
            Assert.Empty(ui.Messages);
            // The part still points at the original file, not at the tagged copy.
            Assert.Equal(Path.Combine(Dir, "upper.stl"), part.FileName);
        }

        [Fact]
        public void WithoutTagTheUserIsAskedAndOnlyYesResavesInPlace()
        {
            // With no tag the only choice is to overwrite the original, so the service asks first.
            Config.ApplicationSettings.FreeformAndEditScandataResaveToFileAddFileNameTag = null;
            Config.ApplicationSettings.JawRegistrationProcessorResaveUnregisteredFiles = true;
            var part = ScanPart("upper.stl");
            var saver = new RecordingSaver();
            var ui = new ScriptedUI();
            var files = new FakeFiles();
            files.Files.Add(part.FileName);
            var service = new ResaveScandataService { UI = ui, IO = files, ViewerObjectIO = saver };
            var parts = new List<ToothPart> { part };

            // Each call takes one prompt. Cancel returns false and No returns null, with nothing
            // saved. Only Yes saves, to the part's own file name, and returns true.
            ui.Answers.Enqueue(PromptResult.Cancel);
            Assert.False(service.ResaveScanDataEditorIfRequired("Edit", parts));
            ui.Answers.Enqueue(PromptResult.No);
            Assert.Null(service.ResaveScanDataEditorIfRequired("Edit", parts));
            Assert.Empty(saver.FileNames);

            ui.Answers.Enqueue(PromptResult.Yes);
            Assert.True(service.ResaveScanDataEditorIfRequired("Edit", parts));
            Assert.Equal(new[] { part.FileName }, saver.FileNames);
            Assert.Equal(3, ui.Messages.Count);
        }

        [Fact]
        public void FailedSaveIsReportedAndOkGivesNullCancelGivesFalse()
        {
            Config.ApplicationSettings.FreeformAndEditScandataResaveToFileAddFileNameTag = "-edited";
            var part = ScanPart("upper.stl");
            var ui = new ScriptedUI();
            // Every save returns INVALID_ARGUMENTS, so each call reaches the error box.
            var service = new ResaveScandataService { UI = ui, IO = new FakeFiles(), ViewerObjectIO = new RecordingSaver { Result = RetVal.INVALID_ARGUMENTS } };
            var parts = new List<ToothPart> { part };

            // Answering the error box with Yes returns null, and Cancel returns false. Both
            // messages start with "ErrorWritingFile" and name the file.
            ui.Answers.Enqueue(PromptResult.Yes);
            Assert.Null(service.ResaveScanDataEditorIfRequired("Edit", parts));
            ui.Answers.Enqueue(PromptResult.Cancel);
            Assert.False(service.ResaveScanDataEditorIfRequired("Edit", parts));
            Assert.All(ui.Messages, m => Assert.StartsWith("ErrorWritingFile", m));
            Assert.All(ui.Messages, m => Assert.Contains("upper.stl", m));
        }

        [Fact]
        public void RegisteredScanLosesItsUnregisteredSuffixAndTheOldFileIsDeleted()
        {
            Config.ApplicationSettings.JawRegistrationProcessorDeleteUnregisteredFiles = true;
            Config.ApplicationSettings.JawRegistrationProcessorResaveUnregisteredFiles = true;
            var jaw = new Jaw();
            var part = ScanPart("lower-unregistered.stl");
            // Registered, with the registration processor recorded once: the state this test
            // builds before the rename.
            part.IsUnregistered = false;
            part.ProcessorsUsed["DentalProcessors.JawRegistrationProcessor"] = 1;
            jaw.GetOrCreateByNumber(36).AddPart(part);
            string oldFile = part.FileName;
            var files = new FakeFiles();
            files.Files.Add(oldFile);
            var saver = new RecordingSaver();
            var service = new ResaveScandataService { UI = new ScriptedUI(), IO = files, ViewerObjectIO = saver };

            Assert.True(service.ReSaveFileIfUnregisteredToRegistered(part, false, false, false, false, false));

            // The "-unregistered" suffix is dropped ("lower-unregistered.stl" → "lower.stl"). The
            // mesh is saved once under the new name, and the old file is deleted.
            Assert.Equal(Dir + "\\lower.stl", part.FileName);
            Assert.Equal(new[] { part.FileName }, saver.FileNames);
            Assert.Equal(new[] { oldFile }, files.Deleted);
            Assert.True(part.IsUnregisteredReSaveFileDoneOnce);

            // With another processor now recorded and the resave already done once, a second call
            // returns false.
            part.ProcessorsUsed["DentalProcessors.AddRemoveMeshProcessor"] = 1;
            Assert.False(service.ReSaveFileIfUnregisteredToRegistered(part, false, false, false, false, false));
        }

        /// <summary>
        /// The part is on tooth 11, added to the viewer, visible at opacity 0.5, with
        /// LastChangedTimeInMs 100. Tests compare against these values.
        /// </summary>
        private static (Jaw jaw, Scene scene, ToothPart part) JawWithChangedPart(ToothPartType type)
        {
            var scene = new Scene();
            var jaw = new Jaw();
            var part = new ToothPart(type, scene) { IsAddedToViewer = true, Visible = true, Opacity = 0.5, LastChangedTimeInMs = 100 };
            jaw.GetOrCreateByNumber(11).AddPart(part);
            return (jaw, scene, part);
        }

        [Fact]
        public void RenderCopyOfAnEditedPartIsShownWhileActive()
        {
            var (jaw, scene, part) = JawWithChangedPart(ToothPartType.Healthy);
            var unchanged = new ToothPart(ToothPartType.Healthy, scene) { IsAddedToViewer = true, LastChangedTimeInMs = 100 };
            jaw.GetOrCreateByNumber(12).AddPart(unchanged);
            // The copies are created while both parts stand at 100. Raising only one part to 200
            // afterwards marks it alone as edited.
            var copies = new TemporaryRenderCopies(jaw.Teeth, new[] { ToothPartType.Healthy }, true);
            part.LastChangedTimeInMs = 200;

            copies.Toggle(true);

            // The exact-type check skips derived objects such as the parts, so it finds the plain
            // copy. Single fails if the unchanged part was also copied.
            ViewerObject copy = scene.ViewerObjects.Single(vo => vo.GetType() == typeof(ViewerObject));
            Assert.True(copy.Visible);
            Assert.Equal(0.5, copy.Opacity);
            Assert.True(copy.MatrixToWorld.isAlmostEqual(part.MatrixToWorld));

            // Toggling off hides the same copy object.
            copies.Toggle(false);
            Assert.False(copy.Visible);
        }

        [Fact]
        public void RestrictionListKeepsOnlyPartsThatHoldAllListedTeeth()
        {
            // "single" holds tooth 11 only, and "bridge" holds teeth 11 and 12.
            var (jaw, scene, single) = JawWithChangedPart(ToothPartType.Healthy);
            var bridge = new ToothPart(ToothPartType.Healthy, scene) { IsAddedToViewer = true };
            jaw.GetOrCreateByNumber(11).AddPart(bridge);
            jaw.GetOrCreateByNumber(12).AddPart(bridge);
            var restriction = new List<Tooth> { jaw.GetOrCreateByNumber(11), jaw.GetOrCreateByNumber(12) };

            // With a restriction of teeth 11 and 12, only a part holding both may be copied.
            var copies = new TemporaryRenderCopies(jaw.Teeth, new[] { ToothPartType.Healthy }, false, restriction);

            Assert.Equal(new[] { bridge }, copies.PartsThatMayGetCopied);
            Assert.DoesNotContain(single, copies.PartsThatMayGetCopied);
        }

        [Fact]
        public void CervicalBorderOverlaySharesTheParentMeshOnceAndOnlyForAllowedParts()
        {
            // Both switches must be on for an overlay. The ImplantScrew part checks that a type
            // can still be refused.
            Config.ApplicationSettings.CervicalBorderVisualizationAllowed = true;
            Viewer.OutlineSupported = true;
            var (_, _, part) = JawWithChangedPart(ToothPartType.Healthy);
            var (_, _, screw) = JawWithChangedPart(ToothPartType.ImplantScrew);

            CervicalBorderVisualizer.SetVisualizationEnabled(part, true);
            // Enabling twice still leaves a single overlay child. It shares the part's mesh and
            // draws with the "CervicalBorder" effect.
            CervicalBorderVisualizer.SetVisualizationEnabled(part, true);
            CervicalBorderVisualizer.SetVisualizationEnabled(screw, true);

            var overlay = Assert.Single(part.ChildObjects);
            Assert.IsType<CervicalBorderVisualizer>(overlay);
            Assert.True(overlay.IsSharedMeshOf(part));
            Assert.Equal("CervicalBorder", overlay.RenderEffectName);
            Assert.Empty(screw.ChildObjects);

            // Disabling removes the child and disposes it.
            CervicalBorderVisualizer.SetVisualizationEnabled(part, false);
            Assert.Empty(part.ChildObjects);
            Assert.True(overlay.IsDisposedViewerObject);
        }

        [Fact]
        public void ScanTexturesStayDisabledUntilTheLastLockIsReleased()
        {
            var jaw = new Jaw();
            var scene = new Scene();
            var changes = new List<bool>();
            // The event is static, so the handler is removed in finally; otherwise it would
            // outlive this test.
            ScanTexturesDisabledLock.ScanTexturesDisabledChangedEventHandler handler = (j, s, disabled) => changes.Add(disabled);
            ScanTexturesDisabledLock.OnScanTexturesDisabledChanged += handler;
            try
            {
                var first = new ScanTexturesDisabledLock(jaw, scene);
                var second = new ScanTexturesDisabledLock(jaw, scene);
                // A lock with no jaw, disposed at once, adds no entry to changes.
                new ScanTexturesDisabledLock(null, scene).Dispose();
                // The second Dispose of "first" must not release the hold of "second". Textures
                // turn back on only when the last lock goes, so the handler sees true once and
                // then false once.
                first.Dispose();
                first.Dispose();
                Assert.True(ScanTexturesDisabledLock.ScanTexturesDisabled);
                second.Dispose();
                Assert.False(ScanTexturesDisabledLock.ScanTexturesDisabled);
                Assert.Equal(new[] { true, false }, changes);
            }
            finally
            {
                ScanTexturesDisabledLock.OnScanTexturesDisabledChanged -= handler;
            }
        }

        // Saving and loading a scene file go through System.Windows.Application and importing parts
        // through MessageBoxImage (PresentationFramework), which Mono lacks; these tests cover what runs
        // without it.
        private static SceneFile NewSceneFile(string productName, int toothNumber, params ToothPartType[] partTypes)
        {
            // Width and Height (40×30) set the screenshot's pixel size. A nonzero ViewWidth is
            // needed for any screenshot at all.
            var scene = new Scene { Width = 40, Height = 30, ViewWidth = 4, ViewHeight = 3, ViewAxisRight = new Vec3(1, 0, 0), ViewAxisUp = new Vec3(0, 1, 0) };
            var jaw = new Jaw();
            var tooth = jaw.GetOrCreateByNumber(toothNumber);
            tooth.ReconstructionType = ReconstructionType.FrameworkWithFacing;
            foreach (var type in partTypes)
            {
                // Each part's short name and file name come from its type, and its mesh data
                // records the tooth number under "Source".
                var part = new ToothPart(type, scene) { NameShort = type + " " + toothNumber, FileName = type + ".stl" };
                part.SetMeshData_Int("Source", toothNumber);
                tooth.AddPart(part);
            }
            return new SceneFile(scene, jaw, productName);
        }

        [Fact]
        public void ScreenshotStoredInTheSceneFileIsHandedBackAndWrittenAsImage()
        {
            var sceneFile = NewSceneFile("SceneFileTest", 21, ToothPartType.Healthy);

            // Returns the image bytes and the extension with its dot. The bytes also stay in the
            // scene file.
            Tuple<byte[], string> screenshot = sceneFile.UpdateSceneScreenshot("png", true);

            Assert.Equal(".png", screenshot.Item2);
            Assert.Equal(screenshot.Item1, sceneFile.GetSceneScreenshotImageData());
            // A fresh temp base name. Saving appends the stored extension and returns the full
            // path.
            string baseName = Path.Combine(Path.GetTempPath(), "SceneFiles_" + Guid.NewGuid().ToString("N"));
            Assert.Equal(baseName + ".png", sceneFile.SaveSceneScreenshotImageDataToFile(baseName));
            Assert.Equal(screenshot.Item1, File.ReadAllBytes(baseName + ".png"));
            using (var image = System.Drawing.Image.FromFile(baseName + ".png"))
            {
                Assert.Equal(new System.Drawing.Size(40, 30), image.Size);
            }

            // A scene without a view size (recovery case) or an unknown format gives no screenshot.
            Assert.Null(sceneFile.UpdateSceneScreenshot("gif", true));
            // A zero view width gives null and also leaves no stored screenshot.
            sceneFile._scene.ViewWidth = 0;
            Assert.Null(sceneFile.UpdateSceneScreenshot("png", true));
            Assert.Null(sceneFile.GetSceneScreenshotImageData());
        }

        [Fact]
        public void SelfTestComparesJawAndSceneAndNamesTheFirstDifference()
        {
            SceneFile original = NewSceneFile("Original", 31, ToothPartType.Healthy);
            SceneFile other = NewSceneFile("Other", 31, ToothPartType.Healthy);

            // Comparing a scene file with itself passes. Two files built the same way still
            // differ, and the exception message names ViewerObjectId as the mismatch.
            Assert.True(Testing.LoadSaveSceneCompatibilityTestingOnStart.CompareSceneFile(original, original));
            var e = Assert.ThrowsAny<Exception>(() => Testing.LoadSaveSceneCompatibilityTestingOnStart.CompareSceneFile(original, other));
            Assert.Contains("ViewerObjectId mismatch", e.Message);

            var inputFolder = Path.Combine(Path.GetTempPath(), "SceneFiles_in_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(inputFolder);
            // A missing input folder is rejected in the constructor.
            Assert.Throws<DirectoryNotFoundException>(() => new Testing.LoadSaveSceneCompatibilityTestingOnStart(inputFolder + "-missing", null, 1f));
            // The nested output folder is created by the run. OutputFolderCleanAfterwards removes
            // the whole "-out" tree on Dispose, not just the innermost folder.
            string outputFolder = Path.Combine(inputFolder + "-out", "a", "b");
            using (var selfTest = new Testing.LoadSaveSceneCompatibilityTestingOnStart(inputFolder, outputFolder, 1f) { OutputFolderCleanAfterwards = true })
            {
                // An empty input folder is not an error: the result is a message naming the
                // folder.
                string result = selfTest.DoLoadSaveSceneCompatibilityTestingOnStart(new AsyncOperationWatchDog()).Result;
                Assert.Equal("Found no .dentalCAD input files in folder: " + inputFolder, result);
                Assert.True(Directory.Exists(outputFolder));
            }
            Assert.False(Directory.Exists(inputFolder + "-out"));
        }
    }
}
