/*
 * Builds the 54 number labels for the board: numbers 1 to 54 are drawn in random order without
 * repeats, each with a random size, rotation, font style and corner. Each number is built twice
 * with identical settings, one label returned and one added to GlobalKeys.LabelList, which is
 * replaced on each call.
 */
#region

using System;
using System.Collections.Generic;
using Game5S.Base;
using Game5S.Common;
using Game5S.Features.Ejercicio3y4;
using Xamarin.Forms;
using static Game5S.Common.GlobalKeys;

#endregion

namespace Game5S.Features.Ejercicio1y2
{
    #region

    #endregion

    public class Ejercicio1ViewModel : Ejercicio1y2ViewModel
    {
        public Ejercicio1ViewModel()
        {
        }

        #region FUNCTIONS

        public override List<Label> GetLabelList()
        {
            Random rnd = new Random();
            var numbers = new List<string>();
            #region numbers
            for (int i = 1; i <= 54; i++)
            {
                numbers.Add(i.ToString());
            }
            #endregion

            List<Label> labels = new List<Label>();
            Game5S.Common.GlobalKeys.LabelList = new List<Label>();
            for (int i = 0; i < 54; i++)
            {
                // The pool shrinks from 54 entries to 1, so each number is used exactly once.
                int randomIndex = rnd.Next(0, numbers.Count);
                string randomElement = numbers[randomIndex];
                numbers.RemoveAt(randomIndex); // Borramos el número para que no haya repetidos

                // CALCULO
                double ScreenWidth = Application.Current.MainPage.Width;
                double ScreenHeight = Application.Current.MainPage.Height;
                // Side of one square if the page were split into 54 equal squares: for 1080 by
                // 1920, sqrt(2,073,600 / 54) gives 195.
                int maxFontSize = (int) (Math.Sqrt((ScreenWidth * ScreenHeight) / 54));
                // For 195 the lower bound is (int)55.7 = 55 and the upper is 195 / 2 = 97 by
                // integer division and exclusive, so sizes run 55 to 96.
                int fontSize = rnd.Next((int) (maxFontSize / 3.5), maxFontSize / 2);
                int textRotation = rnd.Next(0, 360);

                // Labels are rotated at random, so 6 and 9 get a trailing period to be told apart.
                string texto = (randomElement == "9" || randomElement == "6") ? randomElement + "." : randomElement;

                bool isBold = rnd.Next(0, 2) == 1;
                bool isItalic = rnd.Next(0, 2) == 1;
                // Bold wins over italic in the style chosen below; isUp pins the label to the end
                // corner of its cell on both axes, otherwise to the start corner.
                bool isUp = rnd.Next(0, 2) == 1;

                Label label1 = new Label
                {
                    Text = texto,
                    TextColor = Color.White,
                    FontSize = fontSize,
                    VerticalOptions = (isUp) ? LayoutOptions.End : LayoutOptions.Start,
                    HorizontalOptions = (isUp) ? LayoutOptions.End : LayoutOptions.Start,
                    Rotation = textRotation,
                    Style = (isBold) ? (Style)Application.Current.Resources["OpenSansBold"] : (isItalic) ? (Style)Application.Current.Resources["OpenSansItalic"] : (Style)Application.Current.Resources["OpenSans"],
                };
                Label label2 = new Label
                {
                    Text = texto,
                    TextColor = Color.White,
                    FontSize = fontSize,
                    VerticalOptions = (isUp) ? LayoutOptions.End : LayoutOptions.Start,
                    HorizontalOptions = (isUp) ? LayoutOptions.End : LayoutOptions.Start,
                    Rotation = textRotation,
                    Style = (isBold) ? (Style)Application.Current.Resources["OpenSansBold"] : (isItalic) ? (Style)Application.Current.Resources["OpenSansItalic"] : (Style)Application.Current.Resources["OpenSans"],
                };

                labels.Add(label1);
                Game5S.Common.GlobalKeys.LabelList.Add(label2);
            }
            return labels;
        }

        #endregion
    }
}
