/*
 * Shows a multi-problem and rebuilds its solution whenever the multi, any contained item, either
 * item collection or the price selection changes. Each change calls Solve, which replaces the
 * DataContext with fresh solver output and lookup lists for the bindings. The collection handlers
 * keep per-item subscriptions in step with additions and removals. Double-clicking a row opens a
 * modal detail window owned by this one.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;


namespace WpfControlLibrary
{
    /// <summary>
    /// Interaction logic for WindowMulti.xaml
    /// </summary>
    public partial class WindowMulti : WindowBase
    {
        private com.torroria.domain.ProblemaMulti multi;

        public WindowMulti(com.torroria.domain.ProblemaMulti multi)
        {
            this.multi = multi;
            InitializeComponent();
            multi.PropertyChanged += Solve;

            multi.Problemas.CollectionChanged += OnCollectionChanged;
            multi.Ofertas.CollectionChanged += OnCollectionChanged;

            // Items that are already present raise no CollectionChanged, so they are hooked here
            // directly.
            HookUpdatesOnItems(multi.Problemas);
            HookUpdatesOnItems(multi.Ofertas);

            // cbPrecos exists only after InitializeComponent. The final call fills the DataContext
            // for the first display.
            cbPrecos.SelectionChanged += Solve;
            Solve();
        }

        private void HookUpdatesOnItems(System.Collections.IEnumerable oc)
        {
            foreach (INotifyPropertyChanged o in oc)
            {
                o.PropertyChanged += Solve;
            }
        }

        private void OnCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (INotifyPropertyChanged item in e.NewItems)
                    item.PropertyChanged += Solve;
            }
            // Removed items are unhooked and the solution is rebuilt at once. Added items are only
            // subscribed.
            if (e.OldItems != null)
            {
                foreach (INotifyPropertyChanged item in e.OldItems)
                    item.PropertyChanged -= Solve;
                Solve();
            }
        }

        /// <summary>
        /// The optional parameters let this method serve as both event handlers and as a plain
        /// call. The arguments are ignored.
        /// </summary>
        private void Solve(object sender = null, object e = null)
        {
            DataContext = new
            {
                Multi = multi,
                Solucao = com.torroria.optimization.Solver.Solve(multi, multi.Precos),
                Problemas = com.torroria.Storage.Problemas.Values, 
                Precos = com.torroria.Storage.Precos.Values,
                MPs = (from p in multi.Problemas
                      from o in p.Ofertas
                      select o.MateriaPrima).Except(from o in multi.Ofertas select o.MateriaPrima).OrderBy(p => int.Parse(p.Id)).Distinct()
            };
        }

        private void dataGridSolucoes_MouseDoubleClick(object sender, RoutedEventArgs e)
        {
            WindowSolucao wSolucao = new WindowSolucao((sender as DataGridRow).DataContext as com.torroria.domain.Solucao) { Owner = this };
            wSolucao.ShowDialog();
        }

        private void DataGrid_MouseDoubleClick(object sender, RoutedEventArgs e)
        {
            WindowProblema wProblema = new WindowProblema((sender as DataGridRow).DataContext as com.torroria.domain.Problema) { Owner = this };
            wProblema.ShowDialog();
        }

        private void DataGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            var dataGrid = sender as DataGrid;
            // Column 0 stays read-only for an offer whose raw material is already set.
            if (e.Column.DisplayIndex == 0)
            {
                var o = dataGrid.CurrentItem as com.torroria.domain.Oferta;
                e.Cancel = o != null && o.MateriaPrima != null;
            }
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // After a pick, a Tab key press is sent to move focus onward.
            if (e.AddedItems.Count > 0)
                System.Windows.Forms.SendKeys.Send("{TAB}");
        }
    }
}
