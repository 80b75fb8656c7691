/*
 * Checks ProcessorViewStatistics, which turns a view type name and a processor type name into one
 * short statistics name and logs load and end keywords for it. The tests pass a
 * RecordingStatistics that keeps every keyword. In the last test it is registered with the
 * dependency locator instead, for the constructor that takes no service.
 */
using System.Collections.Generic;
using DentalData;
using Xunit;

namespace DentalHelperLib.Tests
{
    /// <summary>
    /// The usage statistics that every processor screen keeps.
    /// </summary>
    public class ProcessorViewStatisticsTests
    {
        /// <summary>
        /// Keeps keywords in call order so a test can compare the whole sequence at once.
        /// </summary>
        private class RecordingStatistics : IApplicationStatisticsService
        {
            public List<string> Logged { get; } = new List<string>();

            public void StatisticsLogUsage(string keyword)
            {
                Logged.Add(keyword);
            }
        }

        [Fact]
        public void ScreenOpenedInWizardLogsLoadAndEndOnceUnderTheCombinedName()
        {
            var statistics = new RecordingStatistics();

            // The third argument true marks a screen opened in a wizard. It adds
            // DPCClassLoadedInWizard right after DPCClassLoaded.
            var viewStatistics = new ProcessorViewStatistics("DentalProcessors.Views.MarginProcessorView", "DentalProcessors.MarginEditProcessor", true, null, statistics);
            viewStatistics.Dispose();
            // Dispose runs twice, yet the expected log holds DPCClassEnded only once.
            viewStatistics.Dispose();

            Assert.Equal("MarginEdit", viewStatistics.ProcessorControlTypeStatisticsString);
            Assert.Equal(new[] { "DPCClassLoaded.MarginEdit", "DPCClassLoadedInWizard.MarginEdit", "DPCClassEnded.MarginEdit" }, statistics.Logged);
        }

        [Fact]
        public void NamesAreStrippedAndCombinedControlFirst()
        {
            // The namespace and the Processor-related suffixes are stripped, leaving Margin. A
            // control name goes before the processor name with an underscore, as in Slider_Crown.
            // A control of NonInteractive or null adds nothing.
            Assert.Equal("Margin", ProcessorViewStatistics.ProcessorTypeStatisticsStringGenerateFromTypeName("DentalProcessors.ViewModels.MarginProcessorViewModel"));
            Assert.Equal("Slider_Crown", ProcessorViewStatistics.ProcessorTypeStatisticsStringGenerateFromTypeNameWithControl("CrownProcessor", "SliderProcessorControl"));
            Assert.Equal("Crown", ProcessorViewStatistics.ProcessorTypeStatisticsStringGenerateFromTypeNameWithControl("CrownProcessor", "NonInteractive"));
            Assert.Equal("Crown", ProcessorViewStatistics.ProcessorTypeStatisticsStringGenerateFromTypeNameWithControl("CrownProcessor", null));
        }

        [Fact]
        public void EmptyCombinedNameLogsNothingAndMissingNameIsRefused()
        {
            var statistics = new RecordingStatistics();

            // ProcessorView and Processor strip down to an empty combined name. Loading, the drag
            // start and the end then log nothing.
            var viewStatistics = new ProcessorViewStatistics("ProcessorView", "Processor", false, null, statistics);
            viewStatistics.MouseInteractionStatisticsStart("Drag", null);
            viewStatistics.Dispose();

            Assert.Empty(statistics.Logged);
            // An empty view type name is refused with ArgumentException at construction.
            Assert.Throws<System.ArgumentException>(() => new ProcessorViewStatistics("", "CrownProcessor", null, null, statistics));
        }

        [Fact]
        public void ScreenWithoutHandedInServicesLogsToTheServiceTheHostRegistered()
        {
            var statistics = new RecordingStatistics();
            // The locator registration is global and is removed in finally, so later screens don't
            // log into this recorder. With no wizard flag, only load and end are expected.
            DentalConfig.Ioc.DependencyLocator.Register<IApplicationStatisticsService>(statistics);
            try
            {
                new ProcessorViewStatistics("DentalProcessors.Views.MarginProcessorView", "DentalProcessors.MarginEditProcessor", null).Dispose();
            }
            finally
            {
                DentalConfig.Ioc.DependencyLocator.Dependencies.Remove(typeof(IApplicationStatisticsService));
            }

            Assert.Equal(new[] { "DPCClassLoaded.MarginEdit", "DPCClassEnded.MarginEdit" }, statistics.Logged);
        }
    }
}
