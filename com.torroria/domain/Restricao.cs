using com.torroria.domain.Abstract;

namespace com.torroria.domain
{
    /// <summary>
    /// The least and the most; an infinite Max is no maximum.
    /// </summary>
    public class MinMax
    {
        public double Min { get; set; }
        public double Max { get; set; } = double.PositiveInfinity;
    }

    /// <summary>
    /// The least and the most of a nutrient per unit of product.
    /// </summary>
    public class Restricao : MinMax
    {
        public Nutriente Nutriente { get; set; }
    }

    /// <summary>
    /// The least and the most quantity of an affinity group's raw materials in a batch.
    /// </summary>
    public class RestricaoGrupo : MinMax
    {
        public GrupoAfinidade GrupoAfinidade { get; set; }
    }

    /// <summary>
    /// Nutriente1 between Min and Max times Nutriente2.
    /// </summary>
    public class RestricaoRelacaoNutrientes : MinMax
    {
        public Nutriente Nutriente1 { get; set; }
        public Nutriente Nutriente2 { get; set; }
    }

    public enum ConstraintType
    {
        Lote
    }

    /// <summary>
    /// Where a row of the model comes from: the offer, restriction or limit, and its problem.
    /// </summary>
    public class ConstraintInfo
    {
        public object Restricao { get; private set; }
        public AbstractProblema Problema { get; private set; }

        private ConstraintInfo(object restricao, AbstractProblema problema)
        {
            Restricao = restricao;
            Problema = problema;
        }

        public ConstraintInfo(Oferta oferta, AbstractProblema problema) : this((object)oferta, problema)
        {
        }

        public ConstraintInfo(Restricao restricao, Problema problema) : this((object)restricao, problema)
        {
        }

        public ConstraintInfo(RestricaoGrupo restricao, Problema problema) : this((object)restricao, problema)
        {
        }

        public ConstraintInfo(RestricaoRelacaoNutrientes restricao, Problema problema) : this((object)restricao, problema)
        {
        }

        public ConstraintInfo(string name, ConstraintType type, MinMax limits, Problema problema) : this((object)limits, problema)
        {
        }
    }
}
