/*
 * Checks the three processor compatibility attributes through their static check methods. Each
 * call passes one processor type and its teeth, then the type carrying the attribute and its
 * teeth, and the result is true when the two must not run together. The processor classes declared
 * here are empty, so only the attribute lists and the inheritance among these classes decide each
 * answer. The shared tooth list passed in every call is empty.
 */
using System;
using System.Collections.Generic;
using DentalData;
using Xunit;

namespace DentalHelperLib.Tests
{
    /// <summary>
    /// The processor compatibility attributes as the context menu and wizard ask them.
    /// </summary>
    public class ProcessorCompatibilityTests
    {
        /// <summary>
        /// These classes have no members. They exist only as distinct types for the attributes to
        /// name, and SpecialCrown derives from Crown to test matching on subclasses.
        /// </summary>
        private class Margin : IProcessor { }

        private class Crown : IProcessor { }

        private class SpecialCrown : Crown { }

        private class Ruler : IProcessor { }

        /// <summary>
        /// Registration forbids Margin. No other class here carries a forbidden list.
        /// </summary>
        [ProcessorMustNotRunParallelToThisProcessor(typeof(Margin))]
        private class Registration : IProcessor { }

        [ProcessorIsCompatibleWithTheseOtherProcessors(typeof(Crown))]
        private class Measure : IProcessor { }

        [Registration3DToolIsCompatibleWithTheseOtherProcessors(typeof(Crown))]
        private class Registration3D : IProcessor { }

        /// <summary>
        /// The allow list names a type that is not found, so it resolves to no allowed type.
        /// </summary>
        [ProcessorIsCompatibleWithTheseOtherProcessors("DentalProcessors.NoSuchProcessor")]
        private class Preview : IProcessor { }

        private static readonly List<Tooth> Teeth = new List<Tooth>();

        [Fact]
        public void ForbiddenListBlocksThePairInBothDirectionsOnly()
        {
            // The attribute sits on Registration. With both directions checked, the pair is
            // blocked whichever type comes first. With checkBothDirections false, Registration
            // passed first against Margin is not blocked. Crown is not on the list and runs
            // freely.
            Assert.True(ProcessorMustNotRunParallelToThisProcessor.CheckProcessorMustNotRunParallelToThisProcessor(typeof(Margin), Teeth, typeof(Registration), Teeth));
            Assert.True(ProcessorMustNotRunParallelToThisProcessor.CheckProcessorMustNotRunParallelToThisProcessor(typeof(Registration), Teeth, typeof(Margin), Teeth));
            Assert.False(ProcessorMustNotRunParallelToThisProcessor.CheckProcessorMustNotRunParallelToThisProcessor(typeof(Registration), Teeth, typeof(Margin), Teeth, checkBothDirections: false));
            Assert.False(ProcessorMustNotRunParallelToThisProcessor.CheckProcessorMustNotRunParallelToThisProcessor(typeof(Crown), Teeth, typeof(Registration), Teeth));
        }

        [Fact]
        public void AllowListAdmitsListedTypesAndTheirSubclassesAndBlocksTheRest()
        {
            // Measure allows only Crown. SpecialCrown passes as a subclass, and Ruler is blocked
            // in either order. Ruler with Margin, where neither side has an allow list, is not
            // blocked.
            Assert.False(ProcessorIsCompatibleWithTheseOtherProcessors.CheckProcessorMustNotRunParallelToThisProcessor(typeof(SpecialCrown), Teeth, typeof(Measure), Teeth));
            Assert.True(ProcessorIsCompatibleWithTheseOtherProcessors.CheckProcessorMustNotRunParallelToThisProcessor(typeof(Ruler), Teeth, typeof(Measure), Teeth));
            Assert.True(ProcessorIsCompatibleWithTheseOtherProcessors.CheckProcessorMustNotRunParallelToThisProcessor(typeof(Measure), Teeth, typeof(Ruler), Teeth));
            Assert.False(ProcessorIsCompatibleWithTheseOtherProcessors.CheckProcessorMustNotRunParallelToThisProcessor(typeof(Ruler), Teeth, typeof(Margin), Teeth));
        }

        [Fact]
        public void AllowListWithNoTypeFoundAdmitsEveryProcessor()
        {
            // Preview's allow list resolved to no type, and the test expects that to mean no
            // restriction, so Ruler passes.
            Assert.False(ProcessorIsCompatibleWithTheseOtherProcessors.CheckProcessorMustNotRunParallelToThisProcessor(typeof(Ruler), Teeth, typeof(Preview), Teeth));
        }

        [Fact]
        public void RegistrationToolAllowsEveryProcessorUnlessTheSettingForbidsOthers()
        {
            // The setting is global. The finally block sets it back to false, so the other tests
            // run with it off.
            var settings = Config.ApplicationSettings;
            try
            {
                settings.Registration3DToolForbidOtherProcessorsInParallel = false;
                // Registration3D's own list names Crown, yet with the setting off even Ruler
                // passes. With the setting on, Ruler is blocked.
                Assert.False(ProcessorIsCompatibleWithTheseOtherProcessors.CheckProcessorMustNotRunParallelToThisProcessor(typeof(Ruler), Teeth, typeof(Registration3D), Teeth));

                settings.Registration3DToolForbidOtherProcessorsInParallel = true;
                Assert.True(ProcessorIsCompatibleWithTheseOtherProcessors.CheckProcessorMustNotRunParallelToThisProcessor(typeof(Ruler), Teeth, typeof(Registration3D), Teeth));
            }
            finally
            {
                settings.Registration3DToolForbidOtherProcessorsInParallel = false;
            }
        }

        [Fact]
        public void NamesFoundInNeitherProcessorAssemblyAddNoRestriction()
        {
            // Built from a name that resolves in neither processor assembly, the attribute ends up
            // with an empty forbidden list rather than throwing.
            var attribute = new ProcessorMustNotRunParallelToThisProcessor("DentalProcessors.NoSuchProcessor");

            Assert.Empty(attribute.ForbiddenProcessorTypes);
        }
    }
}
