using System.Collections.Generic;
using Game5S.Common;
using Game5S.Features.Ejercicio3y4;
using Xamarin.Forms;

namespace Game5S.Features.Ejercicio6
{
    /// <summary>
    /// Rules of exercises 3 and 4, except that the number lost from the board is skipped.
    /// </summary>
    public class Ejercicio6ViewModel : Ejercicio3y4ViewModel
    {
        public override List<Label> GetLabelList()
        {
            return new List<Label>();
        }

        public override int numEjercicio()
        {
            return 6;
        }

        protected override string NumeroPerdido => GlobalKeys.numeroPerdido;
    }
}
