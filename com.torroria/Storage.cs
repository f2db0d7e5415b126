using System.Collections.Generic;
using com.torroria.domain;

namespace com.torroria
{
    /// <summary>
    /// What the program that hosts the windows has loaded, each keyed by its Id (price lists by
    /// Nome, currencies by Codigo). The host fills it.
    /// </summary>
    public static class Storage
    {
        public static Dictionary<string, Problema> Problemas { get; } = new Dictionary<string, Problema>();
        public static Dictionary<string, PrecosLista> Precos { get; } = new Dictionary<string, PrecosLista>();
        public static Dictionary<string, MateriaPrima> MateriasPrimas { get; } = new Dictionary<string, MateriaPrima>();
        public static Dictionary<string, Moeda> Moedas { get; } = new Dictionary<string, Moeda>();
    }
}
