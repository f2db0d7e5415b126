/*
 * Drives Solver on small feed blends of milho, soja and trigo priced per unit, checking
 * quantities, costs and named sensitivity rows against hand-worked optima. Racao builds a 1000 lot
 * whose protein minimum is a fraction of the lot. The same builder feeds the single, multi-product
 * and batch cases, so a change to its prices shifts every expected number.
 */
using System;
using System.Linq;
using com.torroria.domain;
using com.torroria.optimization;
using Xunit;

namespace Tests
{
    public class SolverTests
    {
        static readonly Nutriente Proteina = new Nutriente { Id = "1" };
        static readonly Nutriente Gordura = new Nutriente { Id = "2" };
        /// <summary>
        /// Nutrient contents are fractions of a unit; Trigo has no fat entry.
        /// </summary>
        static readonly MateriaPrima Milho = new MateriaPrima { Id = "1", Nome = "Milho", Nutrientes = { [Proteina] = 0.08, [Gordura] = 0.04 } };
        static readonly MateriaPrima Soja = new MateriaPrima { Id = "2", Nome = "Soja", Nutrientes = { [Proteina] = 0.44, [Gordura] = 0.02 } };
        static readonly MateriaPrima Trigo = new MateriaPrima { Id = "3", Nome = "Trigo", Nutrientes = { [Proteina] = 0.12 } };

        /// <summary>
        /// Prices are keyed by MateriaPrima Id, so Trigo ("3") has no price unless a test adds one.
        /// </summary>
        static PrecosLista Precos(double milho, double soja)
        {
            return new PrecosLista { Nome = "P", Moeda = "EUR", Precos = { ["1"] = milho, ["2"] = soja } };
        }

        // 1000 of feed with at least 20% protein: cheapest is 2/3 milho and 1/3 soja.
        static Problema Racao(string id, double proteinaMin)
        {
            return new Problema
            {
                Id = id, Lote = 1000, PrevisaoFabrico = 5000, Precos = Precos(0.2, 0.4),
                Ofertas = { new Oferta { MateriaPrima = Milho }, new Oferta { MateriaPrima = Soja } },
                Restricoes = { new Restricao { Nutriente = Proteina, Min = proteinaMin } }
            };
        }

        static double Quantidade(Solucao solucao, MateriaPrima mp)
        {
            // Single throws when the material is absent or listed twice, which fails the test.
            return solucao.Variables.Single(v => v.MateriaPrima == mp).Value;
        }

        [Fact]
        public void SolvesSingleBlendAtLeastCost()
        {
            var problema = Racao("1", 0.2);

            var solucao = Solver.Solve(problema);

            Assert.Equal(Status.OPTIMAL, solucao.Status);
            // With m + s = 1000 and 0.08 m + 0.44 s ≥ 200, soja is 120 / 0.36 = 333.33 and milho
            // 666.67, at a cost of 133.33 + 133.33 = 266.67.
            Assert.Equal(666.6667, Quantidade(solucao, Milho), 4);
            Assert.Equal(333.3333, Quantidade(solucao, Soja), 4);
            Assert.Equal(266.6667, solucao.CustoTotal, 4);
            // The unit cost is the total over the lot: 266.6667 / 1000.
            Assert.Equal(0.266667, solucao.CustoUnitario, 6);
            // Nutrient 1's lower-bound row reports protein per unit of lot: 200 over 1000 gives
            // 0.2.
            Assert.Equal(0.2, solucao.Sensibilidades.Single(s => s.Name == "N1_lb").Result, 6);
            // A successful solve records its cost on the problem as UltimaOptimizacao.
            Assert.Equal(266.6667, problema.UltimaOptimizacao.Valor, 4);

            // A second price list overrides the problem's own. Soja at 0.3 is both cheaper and
            // richer than milho at 0.5, so the whole 1000 is soja, costing 300.
            var outraLista = Solver.Solve(problema, Precos(0.5, 0.3));
            Assert.Equal(1000, Quantidade(outraLista, Soja), 6);
            Assert.Equal(300, outraLista.CustoTotal, 6);
        }

        [Fact]
        public void EmptyProblemGivesEmptySolutionAndMissingPricesThrow()
        {
            var semLote = Racao("1", 0.2);
            semLote.Lote = 0;
            // A zero lot or a problem with no offers yields an empty solution rather than an
            // error.
            Assert.Empty(Solver.Solve(semLote).Variables);
            Assert.Empty(Solver.Solve(new Problema { Lote = 1000 }).Variables);

            var semPrecos = Racao("1", 0.2);
            semPrecos.Precos = null;
            // Assert.Throws matches the exact type, so Solver must throw plain Exception when
            // prices are missing or empty.
            Assert.Throws<Exception>(() => Solver.Solve(semPrecos));
            Assert.Throws<Exception>(() => Solver.Solve(Racao("1", 0.2), new PrecosLista()));
        }

        [Fact]
        public void KeepsOfferAndGroupLimits()
        {
            var problema = Racao("1", 0);
            problema.Precos.Precos["3"] = 0.1;
            problema.Ofertas.Add(new Oferta { MateriaPrima = Trigo, Max = 500 });
            problema.RestricoesGrupo.Add(new RestricaoGrupo { GrupoAfinidade = new GrupoAfinidade { Id = "1", MateriasPrimas = { Milho } }, Max = 300 });

            var solucao = Solver.Solve(problema);

            // With no protein floor, cost decides the blend: trigo (0.1) hits its 500 cap, milho
            // (0.2) its group cap of 300, and soja fills the remaining 200.
            Assert.Equal(500, Quantidade(solucao, Trigo), 6);
            Assert.Equal(300, Quantidade(solucao, Milho), 6);
            Assert.Equal(200, Quantidade(solucao, Soja), 6);

            var comMinimo = Racao("1", 0);
            // Ofertas[1] is soja. Its Min of 250 is kept even though milho is cheaper.
            comMinimo.Ofertas[1].Min = 250;
            Assert.Equal(250, Quantidade(Solver.Solve(comMinimo), Soja), 6);
        }

        [Fact]
        public void KeepsNutrientRatios()
        {
            // protein at least 3 times fat: 0.08 m + 0.44 s >= 3 (0.04 m + 0.02 s)
            var problema = Racao("1", 0);
            problema.RestricoesRelacoesNutrientes.Add(new RestricaoRelacaoNutrientes { Nutriente1 = Proteina, Nutriente2 = Gordura, Min = 3 });

            // 0.08 m + 0.44 s ≥ 0.12 m + 0.06 s gives 0.38 s ≥ 0.04 m. With m = 1000 − s this
            // becomes 0.42 s ≥ 40, so the least soja is 95.24.
            Assert.Equal(1000 * 0.04 / 0.42, Quantidade(Solver.Solve(problema), Soja), 6);

            // equal Min and Max fix the ratio
            problema.RestricoesRelacoesNutrientes[0].Max = 3;
            // With soja now cheaper, an unbounded ratio would allow all soja at 22:1; Max 3 pins
            // it at exactly 3.
            problema.Precos = Precos(0.4, 0.2);
            var solucao = Solver.Solve(problema);
            var proteina = 0.08 * Quantidade(solucao, Milho) + 0.44 * Quantidade(solucao, Soja);
            var gordura = 0.04 * Quantidade(solucao, Milho) + 0.02 * Quantidade(solucao, Soja);
            Assert.Equal(3 * gordura, proteina, 6);
        }

        [Fact]
        public void LeavesOutOffersWithoutPrice()
        {
            var problema = Racao("1", 0);
            problema.Ofertas.Add(new Oferta { MateriaPrima = Trigo });

            var solucao = Solver.Solve(problema);

            // An offer without a price is dropped from the model rather than costed at zero, so
            // milho takes the whole lot.
            Assert.DoesNotContain(solucao.Variables, v => v.MateriaPrima == Trigo);
            Assert.Equal(1000, Quantidade(solucao, Milho), 6);
        }

        [Fact]
        public void DiagnosesInfeasibleBlend()
        {
            // 50% protein is more than soja alone gives (44%): 60 of protein must be given up.
            var problema = Racao("1", 0.5);
            // The true argument requests diagnosis: Sensibilidades carry the Relax each constraint
            // needs.
            var solucao = Solver.Solve(problema, true);

            Assert.Equal(Status.INFEASIBLE, solucao.Status);
            // An infeasible solve leaves UltimaOptimizacao unset.
            Assert.Null(problema.UltimaOptimizacao);
            // All-soja gives 440 of protein against the 500 required, so the protein row needs 60
            // of relaxation.
            Assert.Equal(1000, Quantidade(solucao, Soja), 6);
            Assert.Equal(60, solucao.Sensibilidades.Single(s => s.Name == "N1_lb").Relax, 6);
            Assert.All(solucao.Sensibilidades.Where(s => s.Name != "N1_lb"), s => Assert.Equal(0, s.Relax));
        }

        [Fact]
        public void SolvesMultiProductBlendWithSharedOffer()
        {
            var multi = new ProblemaMulti { Precos = Precos(0.2, 0.4) };
            multi.Problemas.Add(Racao("1", 0.2));
            multi.Problemas.Add(Racao("2", 0.2));
            // alone, each product would take 3333.3 of milho for its forecast of 5000
            multi.Ofertas.Add(new Oferta { MateriaPrima = Milho, Max = 6000 });
            // Enable false drops this offer's cap of 1, as the 4000 of soja below shows.
            multi.Ofertas.Add(new Oferta { MateriaPrima = Soja, Max = 1, Enable = false });

            var solucao = Solver.Solve(multi);

            Assert.Equal(Status.OPTIMAL, solucao.Status);
            Assert.Equal(2, solucao.Solucoes.Count());
            // Each product's quantity is its PrevisaoFabrico of 5000, not its Lote.
            Assert.All(solucao.Solucoes, s => Assert.Equal(5000, s.Quantidade, 6));
            var milho = solucao.MateriasPrimas.Single(m => m.MateriaPrima == Milho);
            // Together the products would want 6666.67 of milho, so the 6000 cap binds. Soja
            // covers the other 4000 of the 10000 total, for a cost of 1200 + 1600 = 2800.
            Assert.Equal(6000, milho.Quantidade, 6);
            Assert.Equal(6000, milho.Quantidades.Values.Sum(), 6);
            Assert.Equal(4000, solucao.MateriasPrimas.Single(m => m.MateriaPrima == Soja).Quantidade, 6);
            // The shared offer's row is named from the material Id ("MP1_ub"), and its result
            // equals the 6000 used.
            Assert.Equal(6000, solucao.Sensibilidades.Single(s => s.Name == "MP1_ub").Result, 6);
            // Rows inside each product are prefixed with "p" and the product Id.
            Assert.Equal(0.2, solucao.Solucoes.Last().Sensibilidades.Single(s => s.Name == "p2_N1_lb").Result, 6);
            Assert.Equal(2800, solucao.CustoTotal, 6);
            // The per-product costs must add up to the shared total.
            Assert.Equal(solucao.CustoTotal, solucao.Solucoes.Sum(s => s.CustoTotal), 6);
        }

        [Fact]
        public void SolvesBatchEachAtItsOwnPrices()
        {
            var barata = Racao("2", 0.2);
            barata.Precos = Precos(0.2, 0.2);

            var batch = Solver.Solve(new BatchProblemas { Problemas = { Racao("1", 0.2), barata } });

            // Each batch problem uses its own prices: with both at 0.2, any blend of 1000 costs
            // 200, against 266.6667 for the first problem.
            Assert.Equal(new[] { 266.6667, 200 }, batch.Solucoes.Select(s => Math.Round(s.CustoTotal, 4)));
        }
    }
}
