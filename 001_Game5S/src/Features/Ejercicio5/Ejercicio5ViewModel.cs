using System.Collections.Generic;
using Game5S.Features.Ejercicio3y4;
using Xamarin.Forms;

namespace Game5S.Features.Ejercicio5
{
    /// <summary>
    /// The ordered board follows the tap and clock rules of exercises 3 and 4; its view builds
    /// its own labels.
    /// </summary>
    public class Ejercicio5ViewModel : Ejercicio3y4ViewModel
    {
        public override List<Label> GetLabelList()
        {
            return new List<Label>();
        }

        public override int numEjercicio()
        {
            return 5;
        }
    }
}
