using System.Collections.Generic;

namespace com.torroria.domain
{
    public enum Status
    {
        OPTIMAL,
        INFEASIBLE
    }

    public class Solucao
    {
        public Problema Problema { get; set; }
        public Status Status { get; set; }
        public double Quantidade { get; set; }
        public double CustoTotal { get; set; }

        /// <summary>
        /// Cost per unit of Quantidade; 0 while there is no quantity.
        /// </summary>
        public double CustoUnitario
        {
            get { return Quantidade == 0 ? 0 : CustoTotal / Quantidade; }
        }

        public List<LpVariable> Variables { get; set; } = new List<LpVariable>();
        public List<LpSensitivity> Sensibilidades { get; set; } = new List<LpSensitivity>();
    }

    public class SolucaoMulti
    {
        public Status Status { get; set; }
        public IEnumerable<Solucao> Solucoes { get; set; }
        public List<LpSensitivity> Sensibilidades { get; set; }
        public IEnumerable<MateriaPrimaInfoMulti> MateriasPrimas { get; set; }
        public List<LpVariable> Variables { get; set; }
        public double CustoTotal { get; set; }
    }

    /// <summary>
    /// One raw material over all the products of a multi-product blend.
    /// </summary>
    public class MateriaPrimaInfoMulti
    {
        public MateriaPrima MateriaPrima { get; set; }
        public double Quantidade { get; set; }
        public Dictionary<Problema, double> Quantidades { get; set; }
        public double Custo { get; set; }
    }

    public class BatchSolucoes
    {
        public List<Solucao> Solucoes { get; set; }
    }

    /// <summary>
    /// A row of the model, or a column's reduced cost: its dual value, the range over which that
    /// holds, its value, and how far it had to move when the blend was relaxed.
    /// </summary>
    public class LpSensitivity
    {
        public string Name { get; set; }
        public double DualValue { get; set; }
        public double From { get; set; }
        public double Till { get; set; }
        public double Result { get; set; }
        public double Relax { get; set; }
        public ConstraintInfo Info { get; set; }
    }

    /// <summary>
    /// A raw material's column: its quantity, cost and sensitivity.
    /// </summary>
    public class LpVariable
    {
        public string Name { get; set; }
        public MateriaPrima MateriaPrima { get; set; }
        public double Value { get; set; }
        public double From { get; set; }
        public double Till { get; set; }
        public double FromValue { get; set; }
        public double LowerBound { get; set; }
        public double UpperBound { get; set; }
        public double ObjCoef { get; set; }
        public Oferta Oferta { get; set; }
        public Problema Problema { get; set; }
        public LpSensitivity Dual { get; set; }
    }
}
