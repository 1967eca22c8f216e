/*
 * Board model for numEjercicio 4, which the view shows with orange cells.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Xamarin.Forms;

namespace Game5S.Features.Ejercicio3y4
{
    public class Ejercicio4ViewModel : Ejercicio3y4ViewModel
    {
        public Ejercicio4ViewModel() { }

        #region FUNCTIONS
        /// <summary>
        /// The view builds its labels itself; this returns an empty list.
        /// </summary>
        public override List<Label> GetLabelList()
        {
            List<Label> labels = new List<Label>();
            return labels;
        }

        public override int numEjercicio()
        {
            return 4;
        }
        #endregion
    }
}
