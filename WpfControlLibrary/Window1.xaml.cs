/*
 * Shows a ProblemaMulti and re-solves it with Solver after every relevant change, publishing the
 * result as the window's DataContext. The constructor subscribes Solve to the multi's own property
 * changes, to both collections, to each existing item and to the price combo. It then solves once
 * so the bindings start filled. Items added later are hooked in OnCollectionChanged and removed
 * ones are unhooked. The grid handlers open detail dialogs and restrict editing.
 */
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using com.torroria;
using com.torroria.domain;
using com.torroria.optimization;

namespace WpfControlLibrary
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {
        ProblemaMulti multi;


        public Window1(ProblemaMulti multi)
        {
            this.multi = multi;
            InitializeComponent();

            multi.PropertyChanged += Solve;

            multi.Problemas.CollectionChanged += OnCollectionChanged;
            multi.Ofertas.CollectionChanged += OnCollectionChanged;
            HookUpdatesOnItems(multi.Problemas);
            HookUpdatesOnItems(multi.Ofertas);
            cbPrecos.SelectionChanged += Solve;

            Solve();
        }

        /// <summary>
        /// Every item must implement INotifyPropertyChanged, otherwise the cast throws.
        /// </summary>
        private void HookUpdatesOnItems(IEnumerable oc)
        {
            foreach(var i in oc)
                ((INotifyPropertyChanged)i).PropertyChanged += Solve;
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (var i in e.NewItems)
                    ((INotifyPropertyChanged)i).PropertyChanged += Solve;
            // Removed items are unhooked so they stop triggering Solve, then the solution is
            // recomputed without them.
            if (e.OldItems != null)
            {
                foreach (var i in e.OldItems)
                    ((INotifyPropertyChanged)i).PropertyChanged -= Solve;
                Solve();
            }
        }

        /// <summary>
        /// The parameters default to null so the same method works both as an event handler and as
        /// a direct call.
        /// </summary>
        private void Solve(object sender = null, object e = null)
        {
            var sol = Solver.Solve(multi, multi.Precos);
            // Each run replaces the whole DataContext with a new anonymous object. Materias_Primas
            // lists the raw materials used by the offers inside the problems but absent from the
            // multi's own offers, ordered by numeric Id; int.Parse throws if an Id is not an
            // integer.
            DataContext = new
            {
                Multi = multi,
                SolucaoMulti = sol,
                Problemas = Storage.Problemas.Values,
                Precos = Storage.Precos.Values,
                Materias_Primas = (from p in multi.Problemas.SelectMany(p => p.Ofertas.Select(o => o.MateriaPrima))
                                   .Except(multi.Ofertas.Select(o => o.MateriaPrima))
                                   orderby int.Parse(p.Id)
                                   select p).Distinct()
            };
        }

        private void dataGridSolucoes_MouseDoubleClick(object sender, RoutedEventArgs e)
        {
            new WindowSolucao((sender as DataGridRow).DataContext as Solucao).ShowDialog();
        }

        private void DataGrid_MouseDoubleClick(object sender, RoutedEventArgs e)
        {
            new WindowProblema((sender as DataGridRow).DataContext as Problema).ShowDialog();
        }

        private void DataGrid_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            var dg = sender as DataGrid;
            // The column at display position 0 stays locked once an offer already has a raw
            // material, while rows without one may still pick it.
            if (e.Column.DisplayIndex == 0)
            {
                var oferta = dg.CurrentItem as Oferta;
                e.Cancel = oferta != null && oferta.MateriaPrima != null;
            }
        }



        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Tab moves focus on only when an item was actually selected, not when the selection
            // is just cleared.
            if(e.AddedItems.Count > 0)
                System.Windows.Forms.SendKeys.Send("{TAB}");
        }

    }
}
