/*
 * Defines a real-valued solver variable for one MateriaPrima, holding the Oferta and Problema it
 * was built with; these are set only by the constructor.
 */
using com.torroria.domain;
using Optimization;

namespace com.torroria.optimization
{
    class VariableMateriaPrima : Variable
    {
        public MateriaPrima MateriaPrima { get; private set; }
        public Oferta Oferta { get; private set; }
        public Problema Problema { get; private set; }
        /// <summary>
        /// The name depends only on the material's Id: Id 7 gives "mp7", so variables for the same
        /// material with different offers share a name.
        /// </summary>
        public VariableMateriaPrima(MateriaPrima mp, Oferta oferta, Problema problema)
            : base("mp" + mp.Id, type: VariableType.Real)
        {
            this.MateriaPrima = mp;
            this.Oferta = oferta;
            this.Problema = problema;
        }
    }
}
