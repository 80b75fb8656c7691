/*
 * WPF user control whose constructor builds its content from its XAML markup.
 */
namespace DentalHelperLib {

    public partial class PdfWriterControl : System.Windows.Controls.UserControl {

        public PdfWriterControl() {
            InitializeComponent();
        }
    }
}
