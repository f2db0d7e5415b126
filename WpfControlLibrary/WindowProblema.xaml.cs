/*
 * Shows a Problema by making it the window's data context once the XAML components are created.
 */
using com.torroria.domain;

namespace WpfControlLibrary
{
    public partial class WindowProblema : WindowBase
    {
        public WindowProblema(Problema problema)
        {
            InitializeComponent();
            DataContext = problema;
        }
    }
}
