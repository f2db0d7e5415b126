using com.torroria.domain;

namespace WpfControlLibrary
{
    /// <summary>
    /// Interaction logic for WindowSolucao.xaml
    /// </summary>
    public partial class WindowSolucao
    {
        /// <summary>
        /// Displays the given solution as the window's binding source.
        /// </summary>
        public WindowSolucao(Solucao solucao)
        {
            InitializeComponent();
            DataContext = solucao;
        }
    }
}
