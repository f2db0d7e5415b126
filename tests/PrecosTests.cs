/*
 * Tests a price list's editing, change notifications and round trip through a .prc file. Also
 * exports a listing to PDF and reads it back with the external pdftotext tool.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using com.torroria;
using com.torroria.domain;
using Xunit;

namespace Tests
{
    public class PrecosTests
    {
        static readonly MateriaPrima Cevada = new MateriaPrima { Id = "7", Nome = "Cevada" };

        [Fact]
        public void EditsPricesAndNotifiesEveryChange()
        {
            // The initializer adds to the existing Precos dictionary, so the list starts with id
            // "1" at 1.
            var lista = new PrecosLista { Moeda = "EUR", Precos = { ["1"] = 1 } };
            var changes = new List<string>();
            lista.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);

            lista[Cevada] = 2;
            // add applies to every price before multiply: "1" goes 1 → 1.5 → 3, and Cevada goes 2
            // → 2.5 → 5.
            lista.add(0.5);
            lista.multiply(2);
            Assert.Equal(3, lista["1"]);
            Assert.Equal(5, lista[Cevada]);

            // Setting NaN removes the entry: the indexer keys a MateriaPrima by its Id, so "7"
            // disappears.
            lista[Cevada] = double.NaN;
            Assert.False(lista.containsKey("7"));
            // The four edits (set, add, multiply, NaN removal) are expected to give four
            // notifications in total.
            Assert.Equal(4, changes.Count);
        }

        [Fact]
        public void SavesAndLoadsPrc()
        {
            var path = Path.Combine(Path.GetTempPath(), "precos-test.prc");
            var lista = new PrecosLista { Nome = "Março", Moeda = "USD", Precos = { ["7"] = 0.25 } };

            lista.save(path);
            var lida = PrecosLista.Load(path);

            Assert.Equal("Março", lida.Nome);
            Assert.Equal("USD", lida.Moeda);
            // ModifiedOn must survive the round trip exactly and not be left at its default.
            Assert.Equal(lista.ModifiedOn, lida.ModifiedOn);
            Assert.NotEqual(default(System.DateTime), lida.ModifiedOn);
            Assert.Equal(0.25, lida[Cevada]);
        }

        [Fact]
        public void ExportsPriceListingToPdf()
        {
            // The listing looks names up in Storage, so id "7" must be registered for "Cevada" to
            // appear.
            Storage.MateriasPrimas["7"] = Cevada;
            var listagem = new ListagemPrecos();
            listagem.addPrecos(new PrecosLista { Nome = "Lista", Moeda = "EUR", Precos = { ["7"] = 0.25 } });
            listagem.SetHeader("Fábrica", "Rua", "Porto", "4000", "Produtor");
            var pdf = Path.Combine(Path.GetTempPath(), "listagem-test.pdf");

            listagem.ToPDF(pdf);

            // With UseShellExecute false, pdftotext is found on PATH; the "-" argument sends the
            // text to stdout.
            var pdftotext = Process.Start(new ProcessStartInfo("pdftotext", "\"" + pdf + "\" -") { RedirectStandardOutput = true, UseShellExecute = false });
            var text = pdftotext.StandardOutput.ReadToEnd();
            Assert.Contains("Fábrica", text);
            Assert.Contains("Cevada", text);
            Assert.Contains("0.25", text);
            Assert.Contains("EUR", text);
            // The export must leave no DATA.js in the templates folder beside the assembly.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(typeof(ListagemPrecos).Assembly.Location), "templates", "DATA.js")));
        }
    }
}
