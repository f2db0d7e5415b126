/*
 * Builds a linear cost-minimising blend model from a problem's priced offers, batch size and
 * nutrient, group and nutrient-ratio limits, solves it with lp_solve, and turns the native result
 * into a Solucao with quantities, costs and sensitivity ranges. Every solving path runs getModel,
 * then lpModel and then ProcessSolution. lpModel converts the model into a native handle and fills
 * a map from row name to ConstraintInfo. ProcessSolution solves the handle, reads rows and columns
 * back through that map and the model's variable names, and frees the handle. The single-problem
 * path can re-solve an infeasible model with penalised slack variables, the multi-product path
 * merges scaled sub-models under shared offer limits, and the batch path solves problems one by
 * one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Optimization;
using Optimization.Interfaces;
using com.torroria.domain;
using lpsolve55;
using com.torroria.domain.Abstract;

namespace com.torroria.optimization
{
    /// <summary>
    /// All members are static; the only state written outside a call is the UltimaOptimizacao set
    /// on the problem by a successful solve.
    /// </summary>
    public class Solver
    {
        /// <summary>
        /// Passing null prices makes the main overload fall back to the problem's own price list.
        /// </summary>
        public static Solucao Solve (Problema problema, Boolean relax)
        {
            return Solve (problema, null, relax);
        }

        /// <summary>
        /// Offers whose raw material has no price are left out of the model, and an infeasible
        /// result is only explained by slacks when relax is true.
        /// </summary>
        public static Solucao Solve (Problema problema, PrecosLista prices = null, Boolean relax = false)
        {
            // With no offers or a zero batch there is nothing to blend, so the returned Solucao
            // holds only the problem, without status, cost or Quantidade.
            if (problema.Ofertas.Count == 0 || problema.Lote == 0) {
                return new Solucao {
                    Problema = problema
                };
            }

            if (prices == null) {
                prices = problema.Precos;
            }

            // A missing price list and an empty one are both rejected, because the objective and
            // the offer filter in getModel both read it.
            if (prices == null || prices.Precos.Count == 0) {
                throw new Exception ("Price list can't be empty");
            }

            var model = getModel (problema, prices);
            // lpModel fills this map, and ProcessSolution needs it to attach each lp_solve row
            // back to the restriction or offer it came from.
            var constraintsSources = new Dictionary<String, ConstraintInfo> ();

            var lp = Solver.lpModel (model, constraintsSources);
            // The native model is written to a text LP file in the working directory, and each
            // call overwrites the previous file.
            lpsolve.write_lp (lp, "lp.lp");

            Solucao solucao = ProcessSolution (lp, constraintsSources, problema, model);

            // lp_solve numeric failures are also reported as INFEASIBLE, so they trigger
            // relaxation too.
            if (relax && solucao.Status == com.torroria.domain.Status.INFEASIBLE) {
                // The relaxed cost carries the slack penalties, so it is not kept as the last
                // optimization.
                var ultimaOptimizacao = problema.UltimaOptimizacao;
                // The objective function
                var objective = model.Objectives.First ();
                foreach (ConstraintExtra constraint in model.Constraints) {
                    // The batch-size row is never relaxed, so the relaxed blend still totals
                    // exactly Lote.
                    if (constraint.Name != "lote") {
                        // Slack variables are made for the row's lower and upper bounds and
                        // added to the objective function
                        if (!Double.IsInfinity (constraint.UpperBound)) {
                            var ub = new VariableExtra ("relax_ub_" + constraint.Name, constraint.info);
                            model.AddVariable (ub);

                            // Each unit of slack costs Lote in the objective, so the solver breaks
                            // limits only where ingredient cost can't satisfy them.
                            objective.Expression += problema.Lote * ub;

                            // Subtracting the slack lets the row exceed UpperBound by ub. For
                            // example, a limit of 50 with the mix forced to 60 needs ub = 10,
                            // which adds 10 × Lote to the cost.
                            constraint.Expression -= ub;
                        }

                        // Equality rows have both bounds finite, so they get both an upper and a
                        // lower slack.
                        if (!Double.IsInfinity (constraint.LowerBound)) {
                            var lb = new VariableExtra ("relax_lb_" + constraint.Name, constraint.info);
                            model.AddVariable (lb);

                            objective.Expression += problema.Lote * lb;

                            // Adding the slack covers a shortfall. For example, a minimum of 20
                            // reached only at 15 gives lb = 5.
                            constraint.Expression += lb;
                        }
                    }
                }
                // A new lp model is built from the model with the slack variables added
                var lpRelax = Solver.lpModel (model, new Dictionary<String, ConstraintInfo> ());
                // Constraint names are unchanged by relaxation, so the row-name map filled for the
                // strict model still resolves every relaxed row, and the fresh map passed to
                // lpModel here goes unused.
                lpsolve.write_lp (lpRelax, "lp_relax.lp");

                // Solve the relaxed problem
                solucao = ProcessSolution (lpRelax, constraintsSources, problema, model);
                // ProcessSolution records an OPTIMAL result on the problem, so the value saved
                // before relaxation is restored here.
                problema.UltimaOptimizacao = ultimaOptimizacao;

                // A relaxed optimum still means the real limits can't all be met, so the status
                // stays INFEASIBLE and the Relax values on the sensitivities show how far each
                // limit had to move.
                if (solucao.Status == com.torroria.domain.Status.OPTIMAL) {
                    solucao.Status = com.torroria.domain.Status.INFEASIBLE;
                } else {
                    throw new Exception ("solution relax failed");
                }
            }

            // Quantidade is set to the batch size whatever the status.
            solucao.Quantidade = problema.Lote;

            return solucao;
        }

        public static SolucaoMulti Solve (ProblemaMulti problema)
        {
            return Solve (problema, problema.Precos);
        }

        /// <summary>
        /// Each sub-problem is modelled on the shared prices and scaled from its batch size to its
        /// production forecast, and then all of them are solved as one LP that shares per-offer
        /// limits.
        /// </summary>
        public static SolucaoMulti Solve (ProblemaMulti problema, PrecosLista prices)
        {
            var multi = new global::Optimization.Model ();
            var objectives = new List<Expression> ();

            foreach (var item in problema.Problemas) {
                var model = getModel (item, prices);

                foreach (VariableMateriaPrima variable in model.Variables) {
                    // The sub-problem id prefix keeps column and row names unique across
                    // sub-problems with the same raw materials.
                    variable.Name = String.Format ("p{0}_{1}", lpConvertName (item.Id), variable.Name);
                    // Bounds are rescaled from batch to forecast. For example, a cap of 200 on a
                    // batch of 1000 with a forecast of 5000 becomes 1000, and infinite bounds stay
                    // infinite.
                    variable.LowerBound = variable.LowerBound / item.Lote * item.PrevisaoFabrico;
                    variable.UpperBound = variable.UpperBound / item.Lote * item.PrevisaoFabrico;
                }

                foreach (ConstraintExtra constraint in model.Constraints) {
                    constraint.Name = String.Format ("p{0}_{1}", lpConvertName (item.Id), constraint.Name);
                    // A ratio between two nutrient totals doesn't change with scale, so ratio rows
                    // keep their bounds. Every other row is scaled, including "lote", which
                    // becomes the forecast.
                    if (!(constraint.info.Restricao is RestricaoRelacaoNutrientes)) {
                        constraint.LowerBound = constraint.LowerBound / item.Lote * item.PrevisaoFabrico;
                        constraint.UpperBound = constraint.UpperBound / item.Lote * item.PrevisaoFabrico;
                    }
                }

                // Summing the sub-objectives gives the total cost of producing every forecast.
                objectives.Add (model.GetObjective ("obj").Expression);

                multi.AddVariables (model.Variables);
                multi.AddConstraints (model.Constraints);
            }

            multi.AddObjective (Optimization.Expression.Sum (objectives), "obj");

            // The cast holds because every variable merged above came from getModel, which only
            // creates VariableMateriaPrima.
            var variables = multi.Variables.Select (v => (VariableMateriaPrima)v);

            // Each enabled offer of the multi-problem limits the combined quantity of its raw
            // material across all sub-problems, on top of each sub-problem's own limits.
            problema.Ofertas.Where (oferta => oferta.MateriaPrima != null).Where (oferta => oferta.Enable).ToList ().ForEach (oferta => {
                var constraint = new ConstraintExtra (
                    "MP" + oferta.MateriaPrima.Id,
                    oferta.Min,
                    oferta.Max,
                    Optimization.Expression.Sum (
                        variables.Where (v => v.MateriaPrima == oferta.MateriaPrima)
                    ),
                    new ConstraintInfo (oferta, problema)
                );

                // The row is only added when at least one sub-problem uses that raw material.
                if (constraint.Expression.Variables != null) {
                    multi.AddConstraint (constraint);
                }
            });

            var constraintsSources = new Dictionary<String, ConstraintInfo> ();

            var lp = Solver.lpModel (multi, constraintsSources);
            lpsolve.write_lp (lp, "lp_multi.lp");

            // A null problema makes ProcessSolution leave UltimaOptimizacao alone and rescale
            // nutrient sensitivities by each row's own forecast.
            var sol = ProcessSolution (lp, constraintsSources, null, multi);

            return new SolucaoMulti {
                Status = sol.Status,
                Solucoes = problema.Problemas.Select (p => {
                    // Select is deferred, so these Solucao objects are rebuilt each time the
                    // sequence is enumerated.
                    return new Solucao {
                        Problema = p,
                        Quantidade = sol.Variables.FindAll (v => v.Problema == p).Sum (v => v.Value),
                        CustoTotal = sol.Variables.FindAll (v => v.Problema == p).Sum (v => v.Value * v.ObjCoef),
                        Variables = sol.Variables.FindAll (v => v.Problema == p),
                        Sensibilidades = sol.Sensibilidades.FindAll (sen => sen.Info.Problema == p).FindAll (lpSens => !Double.IsInfinity (lpSens.From) || !Double.IsInfinity (lpSens.Till))
                    };
                }),
                Sensibilidades = sol.Sensibilidades.FindAll (sen => sen.Info.Problema == problema)
                            .FindAll (lpSens => !Double.IsInfinity (lpSens.From) || !Double.IsInfinity (lpSens.Till)),
                MateriasPrimas = sol.Variables.GroupBy (lpVar => lpVar.MateriaPrima).Select (lpVars => {
                    // Each sub-problem has at most one variable per raw material, so the
                    // per-problem quantities in this group have distinct keys.
                    return new MateriaPrimaInfoMulti {
                        MateriaPrima = lpVars.First ().MateriaPrima,
                        Quantidade = lpVars.Sum (v => v.Value),
                        Quantidades = lpVars.ToDictionary (lpVar => lpVar.Problema, lpVar => lpVar.Value),
                        Custo = lpVars.Sum (v => v.Value * v.ObjCoef)

                    };
                }),
                Variables = sol.Variables,
                CustoTotal = sol.CustoTotal
            };
        }

        /// <summary>
        /// Each problem is solved on its own through the one-argument overload, so with its own
        /// prices and no relaxation, and results keep the input order.
        /// </summary>
        public static BatchSolucoes Solve (BatchProblemas batch)
        {
            var batchSolucoes = new BatchSolucoes ();

            batchSolucoes.Solucoes = batch.Problemas.Select (p => Solve (p)).ToList ();

            return batchSolucoes;
        }

        /// <summary>
        /// Spaces, plus and minus signs become underscores so the id can be used in LP row and
        /// column names. For example, "A-1 x" becomes "A_1_x".
        /// </summary>
        private static String lpConvertName (String str)
        {
            return str.Replace (' ', '_').Replace ('+', '_').Replace ('-', '_');
        }

        /// <summary>
        /// Solves the native model, fills status and cost, and then reads row sensitivities before
        /// column values. Slack-variable values are written onto row sensitivities that were
        /// already collected. The native handle is deleted before this method returns or throws.
        /// </summary>
        private static Solucao ProcessSolution (IntPtr lp, Dictionary<String, ConstraintInfo> constraintsSources, Problema problema, Optimization.Model model)
        {
            var res = lpsolve.solve (lp);

            var solucao = new Solucao ();
            solucao.Problema = problema;
            // The objective is read before the status is checked, so infeasible results carry
            // whatever value lp_solve reports.
            solucao.CustoTotal = OutRound (lpsolve.get_objective (lp));

            // When a problem is given, a successful solve overwrites its last-optimisation record
            // with the current time and value.
            if (res == lpsolve.lpsolve_return.OPTIMAL) {
                solucao.Status = com.torroria.domain.Status.OPTIMAL;

                if (problema != null) {
                    solucao.Quantidade = problema.Lote;
                    problema.UltimaOptimizacao = new UltimaOptimizacao {
                        Data = DateTime.Now,
                        Valor = solucao.CustoUnitario * problema.Lote
                    };
                }
            } else if (res == lpsolve.lpsolve_return.INFEASIBLE || res == lpsolve.lpsolve_return.NUMFAILURE) {
                solucao.Status = com.torroria.domain.Status.INFEASIBLE;
            } else {
                // Only OPTIMAL, INFEASIBLE and NUMFAILURE are handled, and any other result frees
                // the handle and throws.
                lpsolve.delete_lp (lp);
                throw new Exception ("solution status is " + res);
            }

            double[] duals = new double[lpsolve.get_Ncolumns (lp) + lpsolve.get_Nrows (lp) + 1];
            lpsolve.get_dual_solution (lp, duals);

            // These are the row activity values, one per row, in the order lpModel added them.
            double[] constraints = new double[lpsolve.get_Nrows (lp)];
            lpsolve.get_constraints (lp, constraints);

            // lp_solve fills these arrays with all rows first and then all columns, so column j's
            // entries sit at Nrows + j − 1.
            var dualValues = new double[lpsolve.get_Ncolumns (lp) + lpsolve.get_Nrows (lp)];
            var dualsFrom = new double[lpsolve.get_Ncolumns (lp) + lpsolve.get_Nrows (lp)];
            var dualsTill = new double[lpsolve.get_Ncolumns (lp) + lpsolve.get_Nrows (lp)];
            lpsolve.get_sensitivity_rhs (lp, dualValues, dualsFrom, dualsTill);

            // Rounding to ten decimals removes floating-point noise such as 1e-15 from reported
            // values.
            OutRound (dualValues);
            OutRound (dualsFrom);
            OutRound (dualsTill);
            OutRound (constraints);

            // lp_solve rows are numbered from 1, while the arrays are indexed from 0.
            for (var i = 1; i <= constraints.Length; i++) {
                var row_name = lpsolve.get_row_name (lp, i);
                var lpSens = new LpSensitivity {
                    Name = row_name,
                    DualValue = dualValues [i - 1],
                    From = dualsFrom [i - 1],
                    Till = dualsTill [i - 1],
                    Result = constraints [i - 1],
                    Info = constraintsSources [row_name]
                };

                // Nutrient rows were built as totals over the whole batch, or over the forecast
                // production in a multi-product blend (null problema). Dividing by that quantity
                // gives per-unit figures again. For example, 20 over a batch of 1000 becomes 0.02.
                if (lpSens.Info.Restricao is Restricao) {
                    // Only Result and the range are divided, and DualValue keeps its per-total
                    // scale.
                    var total = problema == null ? ((Problema)lpSens.Info.Problema).PrevisaoFabrico : lpSens.Info.Problema.Lote;
                    lpSens.Result /= total;
                    lpSens.From /= total;
                    lpSens.Till /= total;
                }

                solucao.Sensibilidades.Add (lpSens);
            }

            double[] vars = new double[lpsolve.get_Ncolumns (lp)];
            lpsolve.get_variables (lp, vars);

            // These arrays are sized one past the column count. Only entries 0 to Ncolumns − 1 are
            // read, with column j at j − 1.
            var objfrom = new double[lpsolve.get_Ncolumns (lp) + 1];
            var objtill = new double[lpsolve.get_Ncolumns (lp) + 1];
            var objfromValue = new double[lpsolve.get_Ncolumns (lp) + 1];
            var objtillValue = new double[lpsolve.get_Ncolumns (lp) + 1];
            lpsolve.get_sensitivity_objex (lp, objfrom, objtill, objfromValue, objtillValue);

            OutRound (vars);
            OutRound (objfrom);
            OutRound (objtill);
            OutRound (objfromValue);
            OutRound (objtillValue);

            for (var j = 1; j <= lpsolve.get_Ncolumns (lp); j++) {
                var col_name = lpsolve.get_col_name (lp, j);
                // Columns are matched back to model variables by name, which is why the names must
                // be unique.
                var variable = model.GetVariable (col_name);

                if (variable is VariableMateriaPrima) {
                    var variableMp = variable as VariableMateriaPrima;
                    // ObjCoef is read from the first objective term for this variable, and
                    // getModel gives every raw-material variable such a term.
                    var lpVar = new LpVariable {
                        Name = col_name,
                        MateriaPrima = variableMp.MateriaPrima,
                        Value = vars [j - 1],
                        From = objfrom [j - 1],
                        Till = objtill [j - 1],
                        FromValue = objfromValue [j - 1],
                        LowerBound = lpsolve.get_lowbo (lp, j),
                        UpperBound = lpsolve.get_upbo (lp, j),
                        ObjCoef = model.Objectives.First ().Expression.Terms.First (t => t.Variable == variable).Factor,
                        Oferta = variableMp.Oferta,
                        Problema = variableMp.Problema,
                        Dual = new LpSensitivity {
                            Name = col_name,
                            DualValue = dualValues [constraints.Length + j - 1],
                            From = dualsFrom [constraints.Length + j - 1],
                            Till = dualsTill [constraints.Length + j - 1],
                            Info = new ConstraintInfo (variableMp.Oferta, variableMp.Problema),
                            Result = vars [j - 1]
                        }
                    };

                    solucao.Variables.Add (lpVar);
                    // The column's reduced-cost entry is kept both on the variable and in the
                    // sensitivity list.
                    solucao.Sensibilidades.Add (lpVar.Dual);
                } else if (variable is VariableExtra) {
                    // Slack columns exist only in a relaxed model, and each carries the
                    // ConstraintInfo of the row it relaxes.
                    var info = ((VariableExtra)variable).Extra;
                    var value = vars [j - 1];

                    // Upper-bound slack is stored as a negative value, so a negative Relax means
                    // the row overshot its maximum and a positive one means it fell short of its
                    // minimum.
                    if (variable.Name.StartsWith ("relax_ub")) {
                        value = -value;
                    }

                    if (value != 0) {
                        // The value goes to the first sensitivity with the same Info, and when
                        // both slacks of a row are non-zero the later one overwrites it.
                        solucao.Sensibilidades.Find (sens => sens.Info == info).Relax = value;
                    }
                }
            }

            // The handle is freed here, so lp must not be used after this method returns.
            lpsolve.delete_lp (lp);

            return solucao;
        }

        /// <summary>
        /// lp_solve row arrays are 1-based with element 0 ignored, so variable index i from mapVars
        /// goes to slot i + 1, and variables missing from the expression stay 0.
        /// </summary>
        private static double[] constraintData (Dictionary<IVariable, Int32> mapVars, Optimization.Expression exp)
        {
            var values = new double[mapVars.Count + 1];
            // The expression is normalised before its terms are copied into the array.
            exp = exp.Normalize ();

            if (exp.Terms != null) {
                foreach (var term in exp.Terms) {
                    values [mapVars [term.Variable] + 1] = term.Factor;
                }
            }

            return values;
        }

        /// <summary>
        /// Model quantities are absolute amounts for the whole batch, so per-unit nutrient limits
        /// are multiplied by Lote, while group and offer limits are used as given.
        /// </summary>
        private static Optimization.Model getModel (Problema problema, PrecosLista prices)
        {
            var model = new global::Optimization.Model ();

            // An offer without a price for its raw material gets no variable and appears in no
            // row.
            var ofertas = problema.Ofertas.FindAll (o => prices.Precos.ContainsKey (o.MateriaPrima.Id));

            // The map is keyed by raw material, so two priced offers of the same material throw
            // here.
            var vars = ofertas.ToDictionary (oferta => oferta.MateriaPrima, oferta => new VariableMateriaPrima (oferta.MateriaPrima, oferta, problema));

            var objective = Optimization.Expression.Sum (ofertas.Select (oferta => prices [oferta.MateriaPrima] * vars [oferta.MateriaPrima]));
            model.AddObjective (objective, "obj");

            // The ingredient quantities must add up to exactly the batch size.
            model.AddConstraint (new ConstraintExtra (
                "lote",
                problema.Lote,
                problema.Lote,
                Optimization.Expression.Sum (ofertas.Select (oferta => vars [oferta.MateriaPrima])),
                new ConstraintInfo ("lote", ConstraintType.Lote, new MinMax {
                    Min = problema.Lote,
                    Max = problema.Lote
                }, problema)
            ));

            // Offer limits are rows rather than column bounds, so they get dual values and ranges
            // in the sensitivity output.
            foreach (var oferta in ofertas) {
                model.AddConstraint (new ConstraintExtra (
                    "MP" + oferta.MateriaPrima.Id,
                    oferta.Min,
                    oferta.Max,
                    vars [oferta.MateriaPrima] * 1,
                    new ConstraintInfo (oferta, problema)
                ));
            }

            // Nutrient total equals content times quantity, summed. For example, a minimum of 0.02
            // on a batch of 1000 requires at least 20.
            foreach (var restricao in problema.Restricoes) {
                model.AddConstraint (new ConstraintExtra (
                    "N" + restricao.Nutriente.Id,
                    restricao.Min * problema.Lote,
                    restricao.Max * problema.Lote,
                    Optimization.Expression.Sum (
                        ofertas.FindAll (oferta => oferta.MateriaPrima.Nutrientes.ContainsKey (restricao.Nutriente))
                        .Select (oferta => oferta.MateriaPrima.Nutrientes [restricao.Nutriente] * vars [oferta.MateriaPrima])
                    ),
                    new ConstraintInfo (restricao, problema)
                ));
            }

            foreach (var restricao in problema.RestricoesGrupo) {
                // A group with no members produces no row at all.
                if (restricao.GrupoAfinidade.MateriasPrimas.Count == 0) {
                    continue;
                }

                // A group whose members have no priced offers still gets a row, with an empty
                // expression.
                model.AddConstraint (new ConstraintExtra (
                    "G" + restricao.GrupoAfinidade.Id,
                    restricao.Min,
                    restricao.Max,
                    Optimization.Expression.Sum (
                        ofertas.FindAll (oferta => restricao.GrupoAfinidade.MateriasPrimas.Contains (oferta.MateriaPrima))
                        .Select (oferta => vars [oferta.MateriaPrima])
                    ),
                    new ConstraintInfo (restricao, problema)
                ));
            }

            // Nutrient ratios are kept linear by multiplying the second total by the ratio. For
            // example, a range of 1.5 to 2 gives N1 ≥ 1.5·N2 and N1 ≤ 2·N2.
            foreach (var restricao in problema.RestricoesRelacoesNutrientes) {
                var exp1 = Optimization.Expression.Sum (
                        ofertas.FindAll (oferta => oferta.MateriaPrima.Nutrientes.ContainsKey (restricao.Nutriente1))
                        .Select (oferta => oferta.MateriaPrima.Nutrientes [restricao.Nutriente1] * vars [oferta.MateriaPrima])
                    );
                var exp2 = Optimization.Expression.Sum (
                        ofertas.FindAll (oferta => oferta.MateriaPrima.Nutrientes.ContainsKey (restricao.Nutriente2))
                        .Select (oferta => oferta.MateriaPrima.Nutrientes [restricao.Nutriente2] * vars [oferta.MateriaPrima])
                    );
                var key = "R_" + restricao.Nutriente1.Id + "_" + restricao.Nutriente2.Id;

                // Equal bounds produce one equality row and no separate min or max rows.
                if (restricao.Min == restricao.Max) {
                    model.AddConstraint (new ConstraintExtra (
                        key + "_eq",
                        exp1 == exp2 * restricao.Min,
                        new ConstraintInfo (restricao, problema)
                    ));
                } else {
                    // A zero minimum adds no row.
                    if (restricao.Min != 0) {
                        model.AddConstraint (new ConstraintExtra (
                            key + "_min",
                            exp1 >= exp2 * restricao.Min,
                            new ConstraintInfo (restricao, problema)
                        ));
                    }

                    if (!Double.IsInfinity (restricao.Max)) {
                        model.AddConstraint (new ConstraintExtra (
                            key + "_max",
                            exp1 <= exp2 * restricao.Max,
                            new ConstraintInfo (restricao, problema)
                        ));
                    }
                }
            }

            return model;
        }

        /// <summary>
        /// Creates a native lp_solve model with one column per variable, in model order, and one or
        /// two rows per constraint. It also records which ConstraintInfo each row name came from.
        /// </summary>
        private static IntPtr lpModel (Optimization.Model model, Dictionary<String, ConstraintInfo> constraintsSources)
        {
            // The zero-based position of each variable becomes its column number minus one, and
            // constraintData relies on that.
            var mapVars = model.Variables.Select ((v, index) => new { v, index })
                .ToDictionary (e => e.v, e => e.index);

            var objective = model.Objectives.First ();

            // The model starts with no rows, and each add_constraint call appends one.
            var lp = lpsolve.make_lp (0, model.VariablesCount);
            // This makes .NET infinities mean "unbounded" to lp_solve.
            lpsolve.set_infinite (lp, Double.PositiveInfinity);
            // A zero timeout means lp_solve runs without a time limit.
            lpsolve.set_timeout (lp, 0);

            // lp_solve minimises by default, so the objective is total ingredient cost.
            lpsolve.set_obj_fn (lp, constraintData (mapVars, objective.Expression));

            Int32 column = 1;
            foreach (var v in model.Variables) {
                lpsolve.set_lowbo (lp, column, v.LowerBound);
                lpsolve.set_upbo (lp, column, v.UpperBound);
                lpsolve.set_col_name (lp, column, v.Name);

                column++;
            }

            int row = 1;
            foreach (ConstraintExtra restricao in model.Constraints) {
                var data = constraintData (mapVars, restricao.Expression);

                // Equal bounds give one EQ row under the constraint's own name. Otherwise each
                // finite bound gets its own row with a "_ub" or "_lb" suffix, for example "MP7_ub"
                // (≤ 50) and "MP7_lb" (≥ 10).
                if (restricao.LowerBound == restricao.UpperBound) {
                    lpsolve.add_constraint (lp, data, lpsolve.lpsolve_constr_types.EQ, restricao.LowerBound);
                    lpsolve.set_row_name (lp, row++, restricao.Name);
                    constraintsSources [restricao.Name] = restricao.info;
                } else {
                    // A constraint with both bounds infinite adds no row and no map entry.
                    if (!Double.IsInfinity (restricao.UpperBound)) {
                        lpsolve.add_constraint (lp, data, lpsolve.lpsolve_constr_types.LE, restricao.UpperBound);

                        var name = restricao.Name + "_ub";

                        lpsolve.set_row_name (lp, row++, name);
                        constraintsSources [name] = restricao.info;
                    }

                    if (!Double.IsInfinity (restricao.LowerBound)) {
                        lpsolve.add_constraint (lp, data, lpsolve.lpsolve_constr_types.GE, restricao.LowerBound);

                        var name = restricao.Name + "_lb";

                        lpsolve.set_row_name (lp, row++, name);
                        constraintsSources [name] = restricao.info;
                    }
                }
            }

            return lp;
        }

        /// <summary>
        /// Ten decimal places keep every meaningful digit while dropping solver rounding residue.
        /// </summary>
        private static Double OutRound (Double value)
        {
            return Math.Round (value, 10);
        }

        /// <summary>
        /// Rounds the array in place, so lp_solve's own buffers end up holding the rounded values.
        /// </summary>
        private static void OutRound (Double[] values)
        {
            for (Int32 i = 0; i < values.Length; i++) {
                values [i] = OutRound (values [i]);
            }
        }

        /// <summary>
        /// Only the dual value is rounded, and the range and result are left as they are.
        /// </summary>
        private static void OutRound (LpSensitivity sens)
        {
            sens.DualValue = OutRound (sens.DualValue);
        }
    }
}
