using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using com.torroria.domain.Abstract;
using Newtonsoft.Json;

namespace com.torroria.domain
{
    /// <summary>
    /// A price list: the price of each raw material, keyed by its Id, in the currency Moeda. It is
    /// kept as JSON in a .prc file.
    /// </summary>
    public class PrecosLista : ObservableObject
    {
        private string nome;
        private string moeda;
        private DateTime modifiedOn;

        public string Nome
        {
            get { return nome; }
            set { nome = value; NotifyPropertyChanged("Nome"); }
        }

        public string Moeda
        {
            get { return moeda; }
            set { moeda = value; NotifyPropertyChanged("Moeda"); }
        }

        /// <summary>
        /// When the list was last saved.
        /// </summary>
        public DateTime ModifiedOn
        {
            get { return modifiedOn; }
            set { modifiedOn = value; NotifyPropertyChanged("ModifiedOn"); }
        }

        public Dictionary<string, double> Precos { get; set; } = new Dictionary<string, double>();

        /// <summary>
        /// Setting NaN clears the raw material's price.
        /// </summary>
        public double this[MateriaPrima materiaPrima]
        {
            get { return Precos[materiaPrima.Id]; }
            set
            {
                if (double.IsNaN(value))
                {
                    Precos.Remove(materiaPrima.Id);
                }
                else
                {
                    Precos[materiaPrima.Id] = value;
                }
                NotifyPropertyChanged("Precos");
            }
        }

        public double this[string id]
        {
            get { return Precos[id]; }
        }

        public bool containsKey(string id)
        {
            return Precos.ContainsKey(id);
        }

        /// <summary>
        /// Adds value to every price.
        /// </summary>
        public void add(double value)
        {
            foreach (var id in Precos.Keys.ToList())
            {
                Precos[id] += value;
            }
            NotifyPropertyChanged("Precos");
        }

        /// <summary>
        /// Multiplies every price by factor.
        /// </summary>
        public void multiply(double factor)
        {
            foreach (var id in Precos.Keys.ToList())
            {
                Precos[id] *= factor;
            }
            NotifyPropertyChanged("Precos");
        }

        public void save(string path)
        {
            ModifiedOn = DateTime.Now;
            File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        public static PrecosLista Load(string path)
        {
            return JsonConvert.DeserializeObject<PrecosLista>(File.ReadAllText(path));
        }

        public override string ToString()
        {
            return Nome;
        }
    }
}
