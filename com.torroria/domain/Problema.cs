using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using com.torroria.domain.Abstract;

namespace com.torroria.domain
{
    /// <summary>
    /// A single blend: a batch of Lote made from the offered raw materials within the limits.
    /// </summary>
    public class Problema : AbstractProblema
    {
        private string id;
        private string nome;
        private double previsaoFabrico;

        public string Id
        {
            get { return id; }
            set { id = value; NotifyPropertyChanged("Id"); }
        }

        public string Nome
        {
            get { return nome; }
            set { nome = value; NotifyPropertyChanged("Nome"); }
        }

        /// <summary>
        /// The quantity forecast to be made, which a multi-product blend plans for.
        /// </summary>
        public double PrevisaoFabrico
        {
            get { return previsaoFabrico; }
            set { previsaoFabrico = value; NotifyPropertyChanged("PrevisaoFabrico"); }
        }

        public List<Oferta> Ofertas { get; set; } = new List<Oferta>();
        public List<Restricao> Restricoes { get; set; } = new List<Restricao>();
        public List<RestricaoGrupo> RestricoesGrupo { get; set; } = new List<RestricaoGrupo>();
        public List<RestricaoRelacaoNutrientes> RestricoesRelacoesNutrientes { get; set; } = new List<RestricaoRelacaoNutrientes>();
        public UltimaOptimizacao UltimaOptimizacao { get; set; }

        public override string ToString()
        {
            return Nome;
        }
    }

    /// <summary>
    /// Several products planned together, sharing the offers that limit a raw material across all
    /// of them.
    /// </summary>
    public class ProblemaMulti : AbstractProblema
    {
        public ObservableCollection<Problema> Problemas { get; set; } = new ObservableCollection<Problema>();
        public ObservableCollection<Oferta> Ofertas { get; set; } = new ObservableCollection<Oferta>();
    }

    public class BatchProblemas
    {
        public List<Problema> Problemas { get; set; } = new List<Problema>();
    }

    public class UltimaOptimizacao
    {
        public DateTime Data { get; set; }
        public double Valor { get; set; }
    }
}
