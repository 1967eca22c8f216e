using System.Collections.Generic;
using Xamarin.Forms;

namespace Game5S.Features.Ejercicio3y4
{
    public class Ejercicio3ViewModel : Ejercicio3y4ViewModel
    {
        public Ejercicio3ViewModel() { }

        #region FUNCTIONS
        /// <summary>
        /// Returns an empty list; exercise 3 needs no prebuilt labels since the view creates its
        /// own.
        /// </summary>
        public override List<Label> GetLabelList()
        {
            List<Label> labels = new List<Label>();
            return labels;
        }

        public override int numEjercicio()
        {
            return 3;
        }
        #endregion
    }
}
