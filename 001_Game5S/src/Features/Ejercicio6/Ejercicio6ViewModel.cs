using Game5S.Common;
using Game5S.Features.Ejercicio5;

namespace Game5S.Features.Ejercicio6
{
    /// <summary>
    /// Rules of the ordered board, except that the number lost from the board is skipped.
    /// </summary>
    public class Ejercicio6ViewModel : Ejercicio5ViewModel
    {
        public override int numEjercicio()
        {
            return 6;
        }

        protected override string NumeroPerdido => GlobalKeys.numeroPerdido;
    }
}
