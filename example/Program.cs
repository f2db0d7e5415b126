/*
 * Fills Storage with three raw materials and their protein content, two currencies and one EUR
 * price list. It then solves a single blend, an infeasible blend with the second argument true,
 * two products together and a batch. Finally it saves the price list to a .prc file, reads it back
 * and writes it as a PDF listing.
 */
using System;
using System.IO;
using System.Linq;
using com.torroria;
using com.torroria.domain;
using com.torroria.optimization;

namespace Example
{
    /// <summary>
    /// Does a host program's part: fills Storage, then calls the solver, the price lists, the PDF
    /// listing and the licence manager.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Every raw material's protein amount and every protein restriction use this one instance.
        /// Nutriente does not override equality, so another instance with the same Id would not
        /// match these dictionary keys.
        /// </summary>
        static readonly Nutriente Proteina = new Nutriente { Id = "1" };

        static void Main()
        {
            Storage.MateriasPrimas["1"] = new MateriaPrima { Id = "1", Nome = "Milho", Nutrientes = { [Proteina] = 0.08 } };
            Storage.MateriasPrimas["2"] = new MateriaPrima { Id = "2", Nome = "Soja", Nutrientes = { [Proteina] = 0.44 } };
            Storage.MateriasPrimas["3"] = new MateriaPrima { Id = "3", Nome = "Trigo", Nutrientes = { [Proteina] = 0.12 } };
            Storage.Moedas["EUR"] = new Moeda { Codigo = "EUR", Cambio = 1 };
            Storage.Moedas["USD"] = new Moeda { Codigo = "USD", Cambio = 0.9 };
            // Prices are keyed by raw-material Id and given in EUR, whose Cambio of 1 makes it
            // equal to the base currency.
            var precos = new PrecosLista { Nome = "Dezembro", Moeda = "EUR", Precos = { ["1"] = 0.20, ["2"] = 0.40, ["3"] = 0.25 } };
            Storage.Precos[precos.Nome] = precos;

            var engorda = Racao("1", "Engorda", 0.18, precos);
            Storage.Problemas[engorda.Id] = engorda;
            Print("Single blend", Solver.Solve(engorda));

            // The protein contents are 0.08, 0.44 and 0.12, so even pure Soja gives only 0.44 per
            // unit against the 0.5 minimum, and no mix can meet it.
            var inviavel = Racao("2", "Proteína 50%", 0.5, precos);
            Print("Relaxed diagnosis of an infeasible blend", Solver.Solve(inviavel, true));

            var multi = new ProblemaMulti { Precos = precos };
            multi.Problemas.Add(engorda);
            multi.Problemas.Add(Racao("3", "Crescimento", 0.22, precos));
            // This offer caps Milho at 5000 across both products together, while the offers from
            // Racao leave it unbounded within each product.
            multi.Ofertas.Add(new Oferta { MateriaPrima = Storage.MateriasPrimas["1"], Max = 5000 });
            var solucaoMulti = Solver.Solve(multi);
            Console.WriteLine($"== Multi-product blend: {solucaoMulti.Status}, total cost {solucaoMulti.CustoTotal:0.00}");
            foreach (var solucao in solucaoMulti.Solucoes)
            {
                Print("  " + solucao.Problema.Nome, solucao);
            }
            foreach (var mp in solucaoMulti.MateriasPrimas)
            {
                Console.WriteLine($"  {mp.MateriaPrima.Nome}: {mp.Quantidade:0.00} in all, cost {mp.Custo:0.00}");
            }

            var batch = Solver.Solve(new BatchProblemas { Problemas = { engorda, inviavel } });
            Console.WriteLine("== Batch: " + string.Join(", ", batch.Solucoes.Select(s => $"{s.Problema.Nome} {s.Status} {s.CustoTotal:0.00}")));

            // save stamps ModifiedOn with the current time before writing, so the copy that is
            // read back reports the time of the save.
            precos.save("precos.prc");
            var lida = PrecosLista.Load("precos.prc");
            Console.WriteLine($"== precos.prc: {lida.Nome} [{lida.Moeda}] saved {lida.ModifiedOn}, {lida.Precos.Count} prices");

            var listagem = new ListagemPrecos();
            // addPrecos must come first, because GetData reads the stored list without a null
            // check.
            listagem.addPrecos(lida);
            listagem.SetHeader("Fábrica de Rações", "Rua Direita 1", "Porto", "4000-001", "Produtor");
            listagem.ToPDF(Path.GetFullPath("listagem.pdf"));
            Console.WriteLine("== listagem.pdf written");

            Console.WriteLine("== Licence request hash: " + LicenseManager.GetLicenseRequestHash());
            Console.WriteLine("== Licence from a missing file: " + (LicenseManager.LoadLicense("missing.lic") == null ? "none" : "loaded"));
        }

        /// <summary>
        /// Builds a fresh Oferta for each raw material already in Storage, with Min 0 and no
        /// maximum, so it must run after Storage is filled. Lote is 1000, and the only restriction
        /// is the protein minimum.
        /// </summary>
        static Problema Racao(string id, string nome, double proteinaMin, PrecosLista precos)
        {
            return new Problema
            {
                Id = id, Nome = nome, Lote = 1000, PrevisaoFabrico = 4000, Precos = precos,
                Ofertas = Storage.MateriasPrimas.Values.Select(mp => new Oferta { MateriaPrima = mp }).ToList(),
                Restricoes = { new Restricao { Nutriente = Proteina, Min = proteinaMin } }
            };
        }

        static void Print(string title, Solucao solucao)
        {
            // CustoUnitario is CustoTotal divided by Quantidade, or 0 when Quantidade is 0.
            Console.WriteLine($"== {title}: {solucao.Status}, cost {solucao.CustoTotal:0.00} ({solucao.CustoUnitario:0.0000} per unit)");
            foreach (var variable in solucao.Variables)
            {
                Console.WriteLine($"  {variable.MateriaPrima.Nome}: {variable.Value:0.00}");
            }
            // Lists only the rows whose Relax is nonzero, that is, the ones the relaxed solve had
            // to move.
            foreach (var sensibilidade in solucao.Sensibilidades.Where(s => s.Relax != 0))
            {
                Console.WriteLine($"  {sensibilidade.Name} had to move by {sensibilidade.Relax:0.00}");
            }
        }
    }
}
