/*
 * Turns one price list, given through addPrecos before GetData runs, into template data: its name,
 * its currency and one row per price with the Id, the raw material's name from Storage and the
 * price.
 */
using System.Collections.Generic;
using System.Linq;
using com.torroria.domain;

namespace com.torroria
{
    /// <summary>
    /// The price listing: each priced raw material with its Id, name and price, in the list's
    /// currency.
    /// </summary>
    public class ListagemPrecos : TemplatePrinter
    {
        private PrecosLista precos;

        public void addPrecos(PrecosLista lista)
        {
            precos = lista;
        }

        protected override Dictionary<string, object> GetData()
        {
            MateriaPrima materiaPrima;
            // Keys are sorted as integers, so "2" comes before "10"; a key that is not an integer
            // makes int.Parse throw, and an Id not in Storage gives a null name.
            return new Dictionary<string, object>
            {
                ["nome"] = precos.Nome,
                ["moeda"] = precos.Moeda,
                ["precos"] = precos.Precos
                    .OrderBy(preco => int.Parse(preco.Key))
                    .Select(preco => new
                    {
                        Id = preco.Key,
                        Nome = Storage.MateriasPrimas.TryGetValue(preco.Key, out materiaPrima) ? materiaPrima.Nome : null,
                        Preco = preco.Value
                    })
                    .ToList()
            };
        }
    }
}
