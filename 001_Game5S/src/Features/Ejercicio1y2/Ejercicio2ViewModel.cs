/*
 * Supplies the exercise 2 labels by blanking every label whose text parses as an integer above 20,
 * directly in the shared GlobalKeys.LabelList. For example, "35" becomes empty, while "7" and
 * non-numeric text stay as they are.
 */
using Game5S.Common;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Game5S.Features.Ejercicio1y2
{
    public class Ejercicio2ViewModel : Ejercicio1y2ViewModel
    {
        public Ejercicio2ViewModel() : base()
        {
        }

        public override List<Label> GetLabelList()
        {
            for (int i = 0; i < GlobalKeys.LabelList.Count; i++)
            {
                if (int.TryParse(GlobalKeys.LabelList[i].Text, out int number))
                {
                    if (number > 20)
                    {
                        GlobalKeys.LabelList[i].Text = "";
                    }
                }
            }
            return GlobalKeys.LabelList;
        }
    }
}
