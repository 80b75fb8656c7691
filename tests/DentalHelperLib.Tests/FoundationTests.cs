/*
 * Tests small helper pieces: the memento undo/redo engine, process launching that a watch dog can
 * cancel, matching box axes to X, Y and Z, colour and math helpers, and XML round trips of the
 * group selector models. The undo tests add test steps that write each engine call into a shared
 * log, then check the log, the HasUndo/HasRedo flags and the Changed count, so the order of calls
 * is what is under test. The process tests start the Unix commands true and sleep.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using System.Threading.Tasks;
using DentalBaseDotNet;
using DentalHelperLib.Service;
using DentalHelperLib.UndoRedo;
using Xunit;

namespace DentalHelperLib.Tests
{
    public class FoundationTests
    {
        /// <summary>
        /// Test step that adds "undo:" or "redo:" plus its value to a list shared by all steps of a
        /// test, so the order in which the engine calls the steps can be checked.
        /// </summary>
        private class Snapshot : IUndoRedoStep
        {
            private readonly List<string> state;
            private readonly string value;

            public Snapshot(List<string> state, string value)
            {
                this.state = state;
                this.value = value;
            }

            public void Undo() => state.Add("undo:" + value);

            public void Redo() => state.Add("redo:" + value);
        }

        [Fact]
        public void UndoRedoEngineStepsThroughSnapshotsInOrderAndStopsAtBothEnds()
        {
            var log = new List<string>();
            var engine = new MementoUndoRedoEngine();
            int changes = 0;
            engine.Changed += sender => changes++;
            foreach (var v in new[] { "A", "B", "C" })
            {
                engine.Add(new Snapshot(log, v));
            }

            // Undoing from C calls Undo on B and then on A, the step each undo returns to, so the
            // log reads undo:B, undo:A and nothing lies before A.
            engine.Undo();
            engine.Undo();
            Assert.False(engine.HasUndo);
            // This undo at the first snapshot must change neither the log nor the Changed count.
            engine.Undo();
            engine.Redo();
            engine.Redo();
            Assert.False(engine.HasRedo);
            engine.Redo();

            Assert.Equal(new[] { "undo:B", "undo:A", "redo:B", "redo:C" }, log);
            // 7 is three adds, two undos and two redos; the two calls past the ends raise no
            // Changed event.
            Assert.Equal(7, changes);
        }

        [Fact]
        public void AddingAStepAfterUndoDropsTheRedoSteps()
        {
            var log = new List<string>();
            var engine = new MementoUndoRedoEngine();
            engine.Add(new Snapshot(log, "A"));
            engine.Add(new Snapshot(log, "B"));
            // The undo returns to A and logs undo:A; adding C then drops B, so the next Redo finds
            // nothing and logs nothing.
            engine.Undo();

            engine.Add(new Snapshot(log, "C"));
            engine.Redo();

            Assert.False(engine.HasRedo);
            Assert.Equal(new[] { "undo:A" }, log);
        }

        [Fact]
        public void RunProcessReturnsTrueWhenTheProcessEnds()
        {
            var service = new RunProcessService();
            Assert.True(service.RunProcess(new RunProcessInfo("true", "", 50), new AsyncOperationWatchDog()));
        }

        [Fact]
        public void RunProcessStopsALongProcessWhenTheWatchDogCancels()
        {
            var service = new RunProcessService();
            var watchDog = new AsyncOperationWatchDog();
            var stopwatch = Stopwatch.StartNew();
            // Cancels after 300 ms on a pool thread while RunProcess is blocked on sleep 30.
            Task.Delay(300).ContinueWith(t => watchDog.CancelAsync());

            bool finished = service.RunProcess(new RunProcessInfo("sleep", "30", 50), watchDog);

            Assert.False(finished);
            // A limit far below the 30 seconds of sleep shows the process was stopped, not waited
            // out.
            Assert.True(stopwatch.Elapsed.TotalSeconds < 10);
        }

        [Fact]
        public void BoxHelperMapsTheAxesOfARotatedBoxToXYZ()
        {
            var box = new OBox3(Vec3.Zero, new Vec3(0, 3, 0), new Vec3(4, 0, 0), new Vec3(0, 0, 2));
            // The box's second axis (4,0,0) lies along X and its first (0,3,0) along Y, so in the
            // identity frame x is 1 and y is 0.
            BoxHelper.FindOBox3AxisIndexesParallelToXYZ(Matrix4.Identity, box, out int x, out int y, out int z);
            Assert.Equal((1, 0, 2), (x, y, z));

            // The same box seen from a frame turned 90 degrees about Z swaps the first two.
            BoxHelper.FindOBox3AxisIndexesParallelToXYZ(Matrix4.Rotation(Vec3.AxisZ, System.Math.PI / 2), box, out x, out y, out z);
            Assert.Equal((0, 1, 2), (x, y, z));

            // A mirrored mapping is not right-handed and falls back to 0, 1, 2.
            var mirrored = new OBox3(Vec3.Zero, new Vec3(0, 3, 0), new Vec3(4, 0, 0), new Vec3(0, 0, -2));
            BoxHelper.FindOBox3AxisIndexesParallelToXYZ(Matrix4.Identity, mirrored, out x, out y, out z);
            Assert.Equal((0, 1, 2), (x, y, z));
        }

        [Fact]
        public void BasicsHelperConvertsColoursAndClamps()
        {
            // Each channel is divided by 255: blue 51 becomes 0.2, and alpha 255 becomes the last
            // component, 1.
            Vec4 v = BasicsHelper.Color.ColorToVec4(System.Drawing.Color.FromArgb(255, 255, 0, 51));
            Assert.Equal(new Vec4(1, 0, 0.2, 1), v);

            // Scaled by 255 and clamped: 0.5 gives 127 (127.5 cut down), 2 stops at 255 and -1
            // stops at 0.
            System.Drawing.Color c = BasicsHelper.Color.VecToColor(new Vec3(0.5, 2, -1));
            Assert.Equal((127, 255, 0), (c.R, c.G, c.B));

            // The first argument is the value: 0 lies below the lower bound 3 and comes back as 3,
            // even though 3 is above the upper bound 1.
            Assert.Equal(3, BasicsHelper.Math.Clamp(0, 3, 1));
            Assert.True(double.IsNaN(BasicsHelper.Math.Clamp(double.NaN, 0, 1)));
            // A null side is ignored; only two nulls give null.
            Assert.Equal(2.0, BasicsHelper.Math.MaxNullable(null, 2));
            Assert.Null(BasicsHelper.Math.MaxNullable(null, null));
        }
    
        [Fact]
        public void GroupSelectorModelsReadBackTheirItemsAndAnEmptyDocumentAsEmptyLists()
        {
            var serializer = new XmlSerializer(typeof(GroupSelectorOrthoObjects));
            var objects = new GroupSelectorOrthoObjects();
            objects.OrthoObjects.Add(new GroupSelectorItem { Name = "Upper", Icon = "upper.png" });
            var writer = new StringWriter();
            serializer.Serialize(writer, objects);

            var read = (GroupSelectorOrthoObjects)serializer.Deserialize(new StringReader(writer.ToString()));
            Assert.Equal(("Upper", "", "upper.png"), (read.OrthoObjects[0].Name, read.OrthoObjects[0].NameAfterTranslation, read.OrthoObjects[0].Icon));

            var empty = (GroupSelectorGroupOrder)new XmlSerializer(typeof(GroupSelectorGroupOrder)).Deserialize(new StringReader("<GroupSelectorGroupOrder />"));
            // An element with no children gives an empty list, not null.
            Assert.Empty(empty.GroupSelectorGroups);
        }
    }
}
