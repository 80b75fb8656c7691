/*
 * Exercises the undo backup kept by IProcessorBackup. Each test builds a tooth with parts and
 * construction parameters, records a backup through AddBackup, changes the tooth, then checks what
 * Undo, RemoveBackup or the query methods report. A backup is kept per tooth and holds only the
 * parts of the requested types plus the listed construction parameters. The mesh history of each
 * part is read through Backup_GetCount and Backup_FindBackupID. Two tests touch shared state, the
 * static ignored part types and the current dispatcher, and either restore it or pump it before
 * asserting.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using DentalData;
using Xunit;

namespace DentalHelperLib.Tests
{
    /// <summary>
    /// The processor's undo backup of teeth, parts and construction parameters.
    /// </summary>
    public class ProcessorBackupTests
    {
        /// <summary>
        /// Builds tooth 16 as a crown case with one CROWN part, one Preparation part and
        /// CrownCliffDistance 0.2. The tests mostly back up only the CROWN type, so the preparation
        /// serves as the part outside the backup.
        /// </summary>
        private static Tooth ToothWithCrown(out ToothPart crown, out ToothPart preparation)
        {
            var tooth = new Tooth { ToothNumber = 16, ReconstructionType = ReconstructionType.CROWN };
            crown = new ToothPart { PartType = ToothPartType.CROWN };
            preparation = new ToothPart { PartType = ToothPartType.Preparation };
            tooth.AddPart(crown);
            tooth.AddPart(preparation);
            tooth.SetConstructionParam(ConstructionParam.CrownCliffDistance, 0.2);
            return tooth;
        }

        [Fact]
        public void AddedBackupHoldsTheModifiedPartsAndUndoRestoresTheTooth()
        {
            var tooth = ToothWithCrown(out var crown, out var preparation);
            var backup = new IProcessorBackup();

            // The arguments are the tooth, the part types to back up, the construction parameters
            // to save, a boolean, the processor name and another boolean. Only the CROWN part and
            // CrownCliffDistance go into this backup.
            backup.AddBackup(tooth, new ToothPartTypeCollection(ToothPartType.CROWN), new ConstructionParamCollection { ConstructionParam.CrownCliffDistance }, false, "CrownProcessor", false);
            // Both the reconstruction type and the parameter change after the backup. The test
            // expects Undo to put back CROWN and 0.2, even though only the parameter was listed.
            tooth.ReconstructionType = ReconstructionType.INLAY;
            tooth.SetConstructionParam(ConstructionParam.CrownCliffDistance, 0.5);
            backup.Undo();

            // The preparation is not of a backed-up type, so it is absent from the tooth's backup
            // and from the type query. For the Preparation type that query yields an empty list.
            Assert.Equal(new List<ToothPart> { crown }, backup.GetBackup(tooth).PartsInThisBackup);
            Assert.Equal(new List<ToothPart> { crown }, backup.GetPartsInThisBackupByTypeForTooth(tooth, new ToothPartTypeCollection(ToothPartType.CROWN)));
            Assert.Empty(backup.GetPartsInThisBackupByType(new ToothPartTypeCollection(ToothPartType.Preparation)));
            Assert.Equal(ReconstructionType.CROWN, tooth.ReconstructionType);
            Assert.Equal(0.2, tooth.GetConstructionParam(ConstructionParam.CrownCliffDistance, false));
        }

        [Fact]
        public void UndoKeepsAPartOfAnIgnoredTypeThatWasOnTheToothAtTheBackup()
        {
            // IgnoreInProcessorBackupPartTypes is static. Its old value is kept here and put back
            // in finally, so other tests see the list they started with.
            var ignored = ToothPartTypeCollection.IgnoreInProcessorBackupPartTypes;
            try
            {
                ToothPartTypeCollection.IgnoreInProcessorBackupPartTypes = new ToothPartTypeCollection(ToothPartType.MarkerToothSelectedOverlay);
                var tooth = ToothWithCrown(out var crown, out _);
                var marker = new ToothPart { PartType = ToothPartType.MarkerToothSelectedOverlay };
                tooth.AddPart(marker);
                var backup = new IProcessorBackup();
                // The marker type is ignored here and null is passed as the part types. After Undo
                // the test expects both the marker and the crown to still be on the tooth.
                backup.AddBackup(tooth, null, new ConstructionParamCollection(), false, "CrownProcessor", false);

                backup.Undo();

                Assert.Contains(marker, tooth.Parts);
                Assert.Contains(crown, tooth.Parts);
            }
            finally
            {
                ToothPartTypeCollection.IgnoreInProcessorBackupPartTypes = ignored;
            }
        }

        [Fact]
        public void AConstructionParamAddedToABackupIsInTheBackup()
        {
            var tooth = ToothWithCrown(out _, out _);
            var backup = new IProcessorBackup();
            backup.AddBackup(tooth, new ToothPartTypeCollection(ToothPartType.CROWN), new ConstructionParamCollection(), false, "CrownProcessor", false);

            // The backup was made with an empty parameter list. IsConstructionParamInBackup can
            // therefore only become true through AddConstructionParamToBackup.
            backup.GetBackup(tooth).AddConstructionParamToBackup(ConstructionParam.CrownCliffDistance);

            Assert.True(backup.GetBackup(tooth).IsConstructionParamInBackup(ConstructionParam.CrownCliffDistance));
        }

        [Fact]
        public void TrimAfterUndoDropsTheMeshStepsStoredAfterTheBackup()
        {
            var tooth = ToothWithCrown(out var crown, out _);
            var backup = new IProcessorBackup();
            backup.AddBackup(tooth, new ToothPartTypeCollection(ToothPartType.CROWN), new ConstructionParamCollection(), false, "CrownProcessor", false);
            // AddBackup stores the crown's first mesh step. The two Backup_StoreData calls bring
            // it to three steps. Trimming after the undo point must cut it back to the single step
            // the backup took.
            crown.Backup_StoreData(true);
            crown.Backup_StoreData(true);

            backup.Backup_TrimAllAfterUndoAction(crown);

            Assert.Equal(1, crown.Backup_GetCount());
        }

        [Fact]
        public void NewPartsAndPartsOutsideTheBackupCountAsChanged()
        {
            var tooth = ToothWithCrown(out var crown, out var preparation);
            var backup = new IProcessorBackup();
            backup.AddBackup(tooth, new ToothPartTypeCollection(ToothPartType.CROWN), new ConstructionParamCollection(), false, "CrownProcessor", false);
            // added is a new part the backup never saw. preparation is on the tooth but outside
            // the CROWN backup. Both are reported, in input order, while the backed-up crown is
            // not.
            var added = new ToothPart { PartType = ToothPartType.CROWN };

            var changed = backup.FindNewOrChangedPartsSinceProcessorUndoBackup(new List<ToothPart> { crown, preparation, added });

            Assert.Equal(new List<ToothPart> { preparation, added }, changed);
        }

        [Fact]
        public void ASecondBackupOfAToothReplacesTheFirstAndRemoveForgetsIt()
        {
            var tooth = ToothWithCrown(out _, out var preparation);
            var backup = new IProcessorBackup();
            backup.AddBackup(tooth, new ToothPartTypeCollection(ToothPartType.CROWN), new ConstructionParamCollection(), false, "CrownProcessor", false);

            // A second AddBackup for the same tooth replaces the first rather than merging with
            // it, so PartsInThisBackup lists only the preparation.
            backup.AddBackup(tooth, new ToothPartTypeCollection(ToothPartType.Preparation), new ConstructionParamCollection(), false, "MarginProcessor", false);
            Assert.Equal(new List<ToothPart> { preparation }, backup.PartsInThisBackup);

            backup.RemoveBackup(tooth, true);
            // After RemoveBackup, GetBackup returns null for the tooth instead of throwing.
            Assert.Null(backup.GetBackup(tooth));
        }

        [Fact]
        public void APartOnTwoTeethIsBackedUpOnceAndRestoredOnce()
        {
            // One part added to both teeth stands for a bridge. Backing up both teeth stores its
            // mesh step only once (count 1), and both tooth backups share the same part backup
            // object.
            var bridge = new ToothPart { PartType = ToothPartType.CROWN };
            var tooth21 = new Tooth { ToothNumber = 21 };
            var tooth22 = new Tooth { ToothNumber = 22 };
            tooth21.AddPart(bridge);
            tooth22.AddPart(bridge);
            var backup = new IProcessorBackup();
            var types = new ToothPartTypeCollection(ToothPartType.CROWN);
            backup.AddBackup(tooth21, types, new ConstructionParamCollection(), false, "BridgeProcessor", false);
            backup.AddBackup(tooth22, types, new ConstructionParamCollection(), false, "BridgeProcessor", false);
            Assert.Equal(1, bridge.Backup_GetCount());
            Assert.Same(backup.GetBackup(tooth21).PartBackups[bridge], backup.GetBackup(tooth22).PartBackups[bridge]);

            // A second step is stored after the backup, giving count 2. After Undo,
            // Backup_FindBackupID must report 0.
            bridge.Backup_StoreData(true);
            backup.Undo();
            Assert.Equal(0, bridge.Backup_FindBackupID());

            // Removing the first tooth's backup leaves the shared part backup alive, so both steps
            // remain (count 2). Only removing the second tooth releases them, leaving 0.
            backup.RemoveBackup(tooth21, true);
            Assert.Equal(2, bridge.Backup_GetCount());
            backup.RemoveBackup(tooth22, true);
            Assert.Equal(0, bridge.Backup_GetCount());
        }

        [Fact]
        public void ADroppedPartBackupReleasesItsMeshStepOnTheJawsDispatcher()
        {
            // The part's Jaw is bound to the test thread's dispatcher. The backup is made and
            // dropped in a separate method, so no local keeps it reachable when the collector
            // runs.
            var crown = new ToothPart { PartType = ToothPartType.CROWN, Jaw = new Jaw(Dispatcher.CurrentDispatcher) };
            DropBackupOf(crown);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // After finalisation the step is still there (count 1). The release has been queued on
            // the jaw's dispatcher and has not yet run.
            Assert.Equal(1, crown.Backup_GetCount());

            // Pushing a frame that ends at ContextIdle lets the dispatcher run the queued release
            // before the count is checked again, which should now be 0.
            var frame = new DispatcherFrame();
            crown.Jaw.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
            Assert.Equal(0, crown.Backup_GetCount());
        }

        /// <summary>
        /// NoInlining keeps the new ToothPartBackup inside this method's own frame, so the
        /// collector in the test can treat it as unreachable.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DropBackupOf(ToothPart part) { new ToothPartBackup(part); }
    }
}
