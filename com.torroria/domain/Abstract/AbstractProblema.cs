namespace com.torroria.domain.Abstract
{
    /// <summary>
    /// What a single blend and a multi-product blend share; a constraint's info points at either.
    /// </summary>
    public abstract class AbstractProblema : ObservableObject
    {
        private double lote;
        private PrecosLista precos;

        public double Lote
        {
            get { return lote; }
            set { lote = value; NotifyPropertyChanged("Lote"); }
        }

        public PrecosLista Precos
        {
            get { return precos; }
            set { precos = value; NotifyPropertyChanged("Precos"); }
        }
    }
}
