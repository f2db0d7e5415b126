/*
 * Edits a price list for raw materials in a window, next to last-purchase and average price lists
 * that are shown for comparison. The edited list is loaded from and saved to .prc files, and each
 * display change goes through updateContext, which rebuilds the grid rows from
 * Storage.MateriasPrimas and binds each row's price to the current list. SetCurrency rescales all
 * three lists with rates taken from Storage.Moedas, so they are shown in one currency. isModified
 * is raised by list changes or New and cleared on load or save, and Window_Closing uses it to ask
 * whether to save. GridLine is the row type, and HideNaNConverter shows missing prices (NaN) as
 * empty cells.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Input;
using System.Globalization;
using com.torroria;
using com.torroria.domain;
using com.torroria.domain.Abstract;
using Microsoft.Win32;
using System.Net;

using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WpfControlLibrary
{
    /// <summary>
    /// Interaction logic for WindowPrecos.xaml
    /// </summary>
    public partial class WindowPrecos : WindowBase
    {
        /// <summary>
        /// Null until a file is loaded or a Save As path is chosen; while it is null, Save falls
        /// back to Save As.
        /// </summary>
        private string filePath;
        public string FilePath { get { return filePath; } }

        /// <summary>
        /// Starting folder for every open, save and export dialog.
        /// </summary>
        private string initialDirectory;

        /// <summary>
        /// The list being edited; the other two lists only feed the comparison columns and are not
        /// saved by this window.
        /// </summary>
        private PrecosLista lista;
        private PrecosLista listaUltimaCompra;
        private PrecosLista listaPrecoMedio;
        /// <summary>
        /// Set by list changes and by New, and cleared after a load or a successful save; it
        /// decides whether closing asks to save.
        /// </summary>
        private Boolean isModified = false;

        /// <summary>
        /// Currency menu entries, one per key of rates, built from the query when the binding
        /// enumerates it.
        /// </summary>
        private IEnumerable<MenuItem> MenusCurrencies;
        /// <summary>
        /// Currency code to rate, as computed by getStorageRates; SetCurrency's factors are ratios
        /// of these values.
        /// </summary>
        private Dictionary<String, double> rates;

        public WindowPrecos(String initialDirectory, String filePath = null, PrecosLista ultimaCompra = null, PrecosLista medio = null)
        {
            this.initialDirectory = initialDirectory;

            lista = new PrecosLista { Moeda = "EUR" };
            listaUltimaCompra = ultimaCompra ?? new PrecosLista { Moeda = "EUR" };
            listaPrecoMedio = medio ?? new PrecosLista { Moeda = "EUR" };
            rates = getStorageRates();

            MenusCurrencies = rates.Keys.Select(name => new MenuItem { Header = name });

            InitializeComponent();

            // File.Exists is false for a null path, so the default argument skips loading and the
            // window keeps the empty EUR list.
            if (File.Exists(filePath))
            {
                LoadLista(filePath);
            }
        }

        private void LoadLista(String filePath)
        {
            this.filePath = filePath;
            lista = PrecosLista.Load(filePath);
            Title = $"{filePath} ({lista.ModifiedOn}) [{lista.Moeda}]";
            // Converting to the file's own currency gives a factor of 1 for the loaded list, but
            // it still rebuilds the grid and converts the comparison lists into that currency.
            SetCurrency(lista.Moeda);

            // Reset last, because SetCurrency rescales the list and may raise its change
            // notifications through an earlier subscription.
            isModified = false;
        }

        private void SetCurrency(String currency)
        {
            // Only the target code is checked here; the codes of the three lists are looked up
            // without a check and must also be keys of rates.
            if(!rates.ContainsKey(currency))
            {
                System.Windows.Forms.MessageBox.Show(string.Format(Strings.ResourceManager.GetString("moeda_nao_existente"), currency));
                return;
            }

            // Factor = target rate / rate of the list's own currency; e.g. with rates EUR=1 and
            // USD=2, switching an EUR list to USD gives (1/1)*2 = 2, so a price of 10 becomes 20.
            var r = (1.0 / rates[lista.Moeda]) * rates[currency];
            // Each list is scaled from its own currency and relabelled, so the comparison columns
            // end in the displayed currency.
            lista.multiply(r);
            lista.Moeda = currency;
            listaUltimaCompra.multiply((1.0 / rates[listaUltimaCompra.Moeda]) * rates[currency]);
            listaUltimaCompra.Moeda = currency;
            listaPrecoMedio.multiply((1.0 / rates[listaPrecoMedio.Moeda]) * rates[currency]);
            listaPrecoMedio.Moeda = currency;
            updateContext();
        }

        /// <summary>
        /// Replaces the whole DataContext with a new anonymous object, so every binding refreshes
        /// after a load, currency change, New or edit.
        /// </summary>
        private void updateContext()
        {
            // Rows cover all raw materials in Storage, not only priced ones; Preco reads and
            // writes the live list, while UltimaCompra and Medio are copied once. Priced rows come
            // first (true sorts above false when descending), then rows are ordered by numeric Id.
            DataContext = new
            {
                MenusCurrencies,
                Lista = lista,
                GridLines = Storage.MateriasPrimas.Values
                    .Select(mp => new GridLine(lista)
                    {
                        MateriaPrima = mp,
                        Preco = GetPrice(lista, mp.Id),
                        UltimaCompra = GetPrice(listaUltimaCompra, mp.Id),
                        Medio = GetPrice(listaPrecoMedio, mp.Id)
                    })
                    .OrderByDescending(line => !Double.IsNaN(line.Preco))
                    .ThenBy(line => line.Id)
                    .ToList()
            };

            // Each change notification from the list marks the window as modified.
            lista.PropertyChanged += Lista_PropertyChanged;
        }

        private void Lista_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            isModified = true;
        }

        /// <summary>
        /// A missing entry becomes NaN, which HideNaNConverter shows as an empty cell and which the
        /// grid ordering treats as unpriced.
        /// </summary>
        private double GetPrice(PrecosLista precos, String mpId)
        {
            if (!precos.containsKey(mpId))
                return Double.NaN;

            return precos[mpId];
        }

        /// <summary>
        /// Loading replaces the current list without asking to save pending changes.
        /// </summary>
        private void CommandBinding_Open_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog
            {
                Filter = "Prices (*.prc)|*.prc",
                InitialDirectory = initialDirectory
            };

            if (dlg.ShowDialog() == true)
            {
                LoadLista(dlg.FileName);
            }
        }

        /// <summary>
        /// Cancelling the dialog leaves filePath and isModified unchanged; on OK the chosen path is
        /// kept for later Save calls.
        /// </summary>
        private void CommandBinding_SaveAs_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog
            {
                Filter = "Prices (*.prc)|*.prc",
                InitialDirectory = initialDirectory
            };

            if (dlg.ShowDialog() == true)
            {
                filePath = dlg.FileName;
                CommandBinding_Save_Executed(sender, e);
            }
        }

        /// <summary>
        /// Save and Save As call each other: with no path Save opens Save As, which only comes back
        /// here once a path is set.
        /// </summary>
        private void CommandBinding_Save_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (filePath != null)
            {
                lista.save(filePath);
                isModified = false;
            }
            else
            {
                CommandBinding_SaveAs_Executed(sender, e);
            }
        }

        private void CommandBinding_New_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // Dropping the path makes the next Save ask for one.
            filePath = null;
            // The new list starts in the displayed currency, the one the comparison lists are in.
            lista = new PrecosLista { Moeda = lista.Moeda };
            Title = "New";
            isModified = true;
            updateContext();
        }

        private void CommandBinding_Close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Unchecks every item of the menu that raised the click, then checks the clicked one, so
        /// the currencies act as a single choice; setting IsChecked to true raises Checked only if
        /// the item was not already checked.
        /// </summary>
        private void MenuItem_Currency_Click(object sender, RoutedEventArgs e)
        {
            var ori = e.OriginalSource as MenuItem;
            foreach (MenuItem item in (sender as MenuItem).Items)
                item.IsChecked = false;

            ori.IsChecked = true;
        }

        private void MenuItem_Currency_Checked(object sender, RoutedEventArgs e)
        {
            var ori = e.OriginalSource as MenuItem;
            // The header is the currency code, since the items were created with the keys of rates
            // as headers.
            SetCurrency(ori.Header.ToString());
        }

        #region Currencies
        private Dictionary<String, double> getStorageRates()
        {
            // Each rate is the reciprocal of the currency's Cambio, keyed by Codigo; a duplicate
            // Codigo makes ToDictionary throw.
            return Storage.Moedas.Values.ToDictionary(m => m.Codigo, m => 1 / m.Cambio);
        }

        private Dictionary<String, double> getWebRates()
        {
            // The base currency gets rate 1 and each entry of the response's rates object is added
            // by name; on any download or parse error the message goes to the console and the
            // entries gathered so far, possibly none, are returned.
            var rates = new Dictionary<String, double>();

            using (var wc = new System.Net.WebClient())
            {
                try
                {
                    var json = JObject.Parse(wc.DownloadString("http://api.fixer.io/latest"));
                    rates[(String)json.SelectToken("base")] = 1;
                    json.SelectToken("rates").Select(e => e as JProperty).ToList().ForEach(e => rates[e.Name] = (Double)e.Value);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }

            return rates;
        }
        #endregion

        private void MenuItem_Edit_Add(object sender, RoutedEventArgs e)
        {
            // The input is parsed with the current culture; cancelling (empty text) or text that
            // is not a number throws and is swallowed, leaving the list untouched.
            var input = Interaction.InputBox("Value", "", "");
            try
            {
                lista.add(double.Parse(input));
                updateContext();
            }
            catch (Exception) { }
        }

        private void MenuItem_Edit_Multiply(object sender, RoutedEventArgs e)
        {
            // Scales every price by the typed factor, with the same parsing and silent failure as
            // Add.
            var input = Interaction.InputBox("Value", "", "");
            try
            {
                lista.multiply(double.Parse(input));
                updateContext();
            }
            catch (Exception) { }
        }

        private void MenuItem_Export_PDF(object sender, RoutedEventArgs e)
        {
            var sfd = new SaveFileDialog
            {
                Filter = "PDF (*.pdf)|*.pdf",
                InitialDirectory = initialDirectory
            };

            if (sfd.ShowDialog() == false)
                return;

            // The PDF uses the list as currently held, in the displayed currency.
            var listagemPrecos = new ListagemPrecos();
            listagemPrecos.addPrecos(lista);
            listagemPrecos.ToPDF(sfd.FileName);
        }

        private void MenuItem_Export_CSV(object sender, RoutedEventArgs e)
        {
            var sfd = new SaveFileDialog
            {
                Filter = "CSV (*.csv)|*.csv",
                InitialDirectory = initialDirectory
            };

            if (sfd.ShowDialog() == false)
                return;

            // The grid's CSV text is taken through the clipboard, so headers and rows come out as
            // displayed; this replaces the clipboard contents.
            dataGrid.SelectAll();
            dataGrid.ClipboardCopyMode = DataGridClipboardCopyMode.IncludeHeader;
            ApplicationCommands.Copy.Execute(null, dataGrid);
            var result = (string)System.Windows.Clipboard.GetData(DataFormats.CommaSeparatedValue);
            dataGrid.UnselectAllCells();

            StreamWriter file = new StreamWriter(sfd.FileName, false, System.Text.Encoding.GetEncoding("windows-1252"));
            // Every comma, including any inside cell text, becomes a semicolon, and the file is
            // written in windows-1252.
            file.WriteLine(result.Replace(",", ";"));
            file.Close();
        }

        private void dataGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            DataGrid grid = (DataGrid)sender;

            // Only prices are cleared: cells of the column whose sort path is Preco get NaN
            // through GridLine, which writes it into the list; other selected cells are skipped
            // and the key is not marked handled.
            if (Key.Delete == e.Key)
            {
                foreach (DataGridCellInfo cellInfo in grid.SelectedCells)
                {

                    if (cellInfo.Column.SortMemberPath == "Preco")
                        (cellInfo.Item as GridLine).Preco = double.NaN;
                }
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Answering No closes without saving; Cancel keeps the window open.
            if (isModified)
            {
                // Yes with no file path opens Save As; cancelling that dialog leaves the list
                // modified and keeps the window open.
                var result = Interaction.MsgBox(Strings.saveChangesQuestion, MsgBoxStyle.YesNoCancel, "TorroRia");
                if (result == MsgBoxResult.Yes)
                {
                    CommandBinding_Save_Executed(sender, null);
                    e.Cancel = isModified;
                }
                else if (result == MsgBoxResult.Cancel)
                    e.Cancel = true;
            }
        }
    }

    /// <summary>
    /// One grid row: Preco is read from and written to the shared list, the comparison prices are
    /// fixed values, and Id parses the raw material id as an integer, so ids must be numeric for
    /// the sort.
    /// </summary>
    class GridLine : ObservableObject
    {
        public double Preco
        {
            get
            {
                if (!lista.containsKey(MateriaPrima.Id))
                    return Double.NaN;
                return lista[MateriaPrima];
            }
            set
            {
                // NaN set by Delete or an empty cell is stored in the list as is; the notification
                // lets the cell refresh.
                lista[MateriaPrima] = value;
                NotifyPropertyChanged("Preco");
            }
        }
        public MateriaPrima MateriaPrima { get; set; }
        public double UltimaCompra { get; set; }
        public double Medio { get; set; }

        public int Id { get { return int.Parse(MateriaPrima.Id); } }
        private PrecosLista lista;

        public GridLine(PrecosLista lista)
        {
            this.lista = lista;
        }
    }

    /// <summary>
    /// Shows NaN as an empty cell and turns empty text back into NaN; other values pass through
    /// unchanged, and Convert expects a boxed double.
    /// </summary>
    class HideNaNConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (Double.IsNaN((double)value))
                return string.Empty;

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value as String == string.Empty)
                return double.NaN;

            return value;
        }
    }
}
