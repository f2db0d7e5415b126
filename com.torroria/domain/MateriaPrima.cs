using System.Collections.Generic;
using com.torroria.domain.Abstract;

namespace com.torroria.domain
{
    public class MateriaPrima
    {
        /// <summary>
        /// An integer, held as text.
        /// </summary>
        public string Id { get; set; }
        public string Nome { get; set; }

        /// <summary>
        /// The amount of each nutrient in one unit of the raw material.
        /// </summary>
        public Dictionary<Nutriente, double> Nutrientes { get; set; } = new Dictionary<Nutriente, double>();

        public override string ToString()
        {
            return Nome;
        }
    }

    public class Nutriente
    {
        public string Id { get; set; }
    }

    public class GrupoAfinidade
    {
        public string Id { get; set; }
        public List<MateriaPrima> MateriasPrimas { get; set; } = new List<MateriaPrima>();
    }

    /// <summary>
    /// A raw material that a blend may use, between Min and Max; an infinite Max is no maximum.
    /// </summary>
    public class Oferta : ObservableObject
    {
        private MateriaPrima materiaPrima;
        private double min;
        private double max = double.PositiveInfinity;
        private bool enable = true;

        public MateriaPrima MateriaPrima
        {
            get { return materiaPrima; }
            set { materiaPrima = value; NotifyPropertyChanged("MateriaPrima"); }
        }

        public double Min
        {
            get { return min; }
            set { min = value; NotifyPropertyChanged("Min"); }
        }

        public double Max
        {
            get { return max; }
            set { max = value; NotifyPropertyChanged("Max"); }
        }

        public bool Enable
        {
            get { return enable; }
            set { enable = value; NotifyPropertyChanged("Enable"); }
        }
    }

    public class Moeda
    {
        public string Codigo { get; set; }

        /// <summary>
        /// Units of the base currency per unit of this one.
        /// </summary>
        public double Cambio { get; set; }
    }
}
