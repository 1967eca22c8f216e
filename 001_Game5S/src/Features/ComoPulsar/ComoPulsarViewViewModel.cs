/*
 * Sets up a two-number tapping puzzle: two distinct random numbers from 0 to 20 are shown with
 * random font sizes and rotations. The player must tap the smaller number first and then the
 * larger one. The view passes the tapped Label to Numero_TappedCommand, and Numero_Tapped compares
 * its text against the expected strings. A correct pair stores a preference flag and raises
 * OnFinished.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Game5S.Base;
using Xamarin.Essentials;
using static Game5S.Common.GlobalKeys;

namespace Game5S.Features.ComoPulsar
{
    public class ComoPulsarViewViewModel : BaseViewModel
    {
        public int menor;
        public int mayor;

        public Command Numero_TappedCommand { get; set; }
        public Command VolverCommand { get; set; }

        public string Label1 { get; set; }
        public string Label2 { get; set; }
        public int Size1 { get; set; }
        public int Size2 { get; set; }
        public int Rotation1 { get; set; }
        public int Rotation2 { get; set; }

        public bool menorpulsado = false;
        private bool CanNavigateMessageView = true;

        public ComoPulsarViewViewModel()
        {
            var rand = new Random();
            var x = rand.Next(0, 21);
            var y = rand.Next(0, 21);

            // Redraws y until it differs from x, so one label is strictly smaller and the order
            // rule always has an answer.
            while (x == y) { y = rand.Next(0, 21); }

            string xString;
            string yString;

            // 6 and 9 get a trailing period; Numero_Tapped builds the same suffix, so a label
            // showing "9." still matches mayor = 9.
            if (x.ToString() == "9" || x.ToString() == "6") { xString = x.ToString() + "."; } else { xString = x.ToString(); }
            if (y.ToString() == "9" || y.ToString() == "6") { yString = y.ToString() + "."; } else { yString = y.ToString(); }

            Label1 = xString;
            Label2 = yString;

            // Next's upper bound is exclusive: 25–49 on phones, 35–59 elsewhere.
            Size1 = Device.Idiom == TargetIdiom.Phone ? rand.Next(25, 50) : rand.Next(35, 60);
            Size2 = Device.Idiom == TargetIdiom.Phone ? rand.Next(25, 50) : rand.Next(35, 60);

            Rotation1 = rand.Next(0, 360);
            Rotation2 = rand.Next(0, 360);

            if (x < y)
            {
                menor = x;
                mayor = y;
            }
            else if (y < x)
            {
                menor = y;
                mayor = x;
            }

            menor = x < y ? x : y;

            // CanExecute reads CanNavigateMessageView, which Numero_Tapped clears while OnFinished
            // runs.
            Numero_TappedCommand = new Command<Label>(async (label) => await Numero_Tapped(label), (label) => CanNavigateMessageView);
            VolverCommand = new Command(() => VolverButtonClicked());
        }

        public async void VolverButtonClicked()
        {
            await Application.Current.MainPage.Navigation.PopToRootAsync();
        }

        public async Task Numero_Tapped(Label label)
        {
            string menorPulsar;

            if (menor == 6 || menor == 9) { menorPulsar = menor.ToString() + "."; } else { menorPulsar = menor.ToString(); }

            string mayorPulsar;

            if (mayor == 6 || mayor == 9) { mayorPulsar = mayor.ToString() + "."; } else { mayorPulsar = mayor.ToString(); }

            // Example: x=9, y=4 gives menor "4" and mayor "9.". Tapping "4" turns it green, then
            // tapping "9." finishes. Tapping "9." first does nothing.
            if (label.Text == menorPulsar && menorpulsado == false)
            {
                menorpulsado = true;
                label.TextColor = Color.Green;
                label.IsEnabled = false;
            }
            else if (label.Text == mayorPulsar && menorpulsado == true)
            {
                Preferences.Set(IsAppInfoShowedKey, true);
                // OnFinished is null-checked, so finishing only stores the flag and disables the
                // label when nothing is subscribed.
                CanNavigateMessageView = false;
                label.IsEnabled = false;
                OnFinished?.Invoke();
                CanNavigateMessageView = true;
            }
        }
    }
}
