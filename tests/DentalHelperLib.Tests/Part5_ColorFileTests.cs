using Xunit;

namespace DentalHelperLib.Tests
{
    public class Part5_ColorFileTests
    {
        [Fact]
        public void Probe()
        {
            Inner(false);
        }

        static void Inner(bool b)
        {
            if (b) DentalGUIHelper.SolverenNotification.Show("a", "b", System.Windows.MessageBoxImage.Information);
        }
    }
}
