/*
 * Builds a timed find-the-missing-number page entirely in code: an orange header row shows the
 * view model's CurrentTime beside a logo, and a nine-by-six grid below it holds the numbers 1 to
 * 54 in shuffled order. One number between 2 and 18 is taken out, stored in
 * GlobalKeys.numeroPerdido and replaced by an empty label. Each label gets a random size,
 * rotation, corner alignment and font style, and tapping it runs the view model's
 * Numero_TappedCommand with the tapped Label as its parameter. The view model's timer runs only
 * while the page is visible, and the back button asks for confirmation before returning to the
 * root page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Game5S.Base;
using Game5S.Common;
using Xamarin.Forms.Xaml;

namespace Game5S.Features.Ejercicio6
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Ejercicio6View : BaseContentPage<Ejercicio6ViewModel>
    {
        public Ejercicio6View()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);

            var liststackLayout = new StackLayout
            {
                BackgroundColor = (Color)Application.Current.Resources["fenraroOrange"]
            };

            var stackLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Start,
                Children =
                {
                    new Label
                    {
                        TextColor = Color.White,
                        BackgroundColor = (Color)Application.Current.Resources["fenraroOrange"],
                        FontSize = 30,
                        Style = (Style)Application.Current.Resources["OpenSans"],
                        VerticalOptions = LayoutOptions.CenterAndExpand,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                    }.Apply(x => x.SetBinding(Label.TextProperty, new Binding("CurrentTime"))), new FFImageLoading.Forms.CachedImage
                    {
                        Source = "acmplogoWhite.png",
                        Aspect = Aspect.AspectFit,
                        HeightRequest = 40,
                        DownsampleToViewSize = true,
                        BitmapOptimizations = true,
                        WidthRequest = 40,
                        HorizontalOptions = LayoutOptions.End,
                        Margin = new Thickness(0, 10, 10, 0),
                    }
                }
            };
            liststackLayout.Children.Add(stackLayout);

            // Nine rows by six columns gives exactly 54 cells, one for each entry in cadenaA.
            Grid titulos = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = (Color)Application.Current.Resources["fenraroOrange"],
                Padding = 10,
                ColumnDefinitions =
                            {
                                new ColumnDefinition(),
                                new ColumnDefinition(),
                                new ColumnDefinition(),
                                new ColumnDefinition(),
                                new ColumnDefinition(),
                                new ColumnDefinition()
                            },
                RowDefinitions =
                            {
                                new RowDefinition(),
                                new RowDefinition(),
                                new RowDefinition(),
                                new RowDefinition(),
                                new RowDefinition(),
                                new RowDefinition(),
                                new RowDefinition(),
                                new RowDefinition(),
                                new RowDefinition()
                            },
                ColumnSpacing = 10,
                RowSpacing = 10,
            };

            // Holds the texts of all 54 labels in order; the entries for 6 and 9 carry a trailing
            // period, so they read "6." and "9.".
            var cadenaA = new List<string>();

            var labels = new List<Label>();
            for (int i = 1; i <= 54; i++)
            {
                if (i == 6 || i == 9)
                {
                    cadenaA.Add(i.ToString() + ".");
                }
                else
                {
                cadenaA.Add(i.ToString());
                }
            }

            var hola = new Random();
            // Random.Next excludes its upper bound, so the index is 1 to 17 and the removed value
            // is one of the numbers from 2 to 18; for example, index 4 removes "5".
            int miNumero = hola.Next(1, 18);

            // The removed text, including any trailing period, is stored before its slot is
            // blanked.
            GlobalKeys.numeroPerdido = cadenaA[miNumero];

            // The slot stays in the list as an empty string, so the count remains 54 and one grid
            // cell shows a blank label.
            cadenaA[miNumero] = "";

            // Each pass draws a random remaining entry and removes it, which deals out all 54
            // texts in a random order without repeats; after the last pass cadenaA is empty.
            for (int i = 0; i < 54; i++)
            {

                var width = Application.Current.MainPage.Width;
                var heigth = Application.Current.MainPage.Height;
                // Same cell-size estimate as in the other exercise, recomputed on every pass: 360
                // by 640 gives about 65, so font sizes fall between 18 and 31.
                var area = (int)Math.Sqrt(width * heigth / 54);
                var randomSize = hola.Next((int)(area / 3.50), area / 2);
                var randomindex = hola.Next(0, cadenaA.Count);
                var text = cadenaA[randomindex];
                cadenaA.RemoveAt(randomindex);
                // Any whole angle from 0 to 359 degrees, so labels can appear upside down or
                // sideways.
                var angle = (int)hola.Next(0, 360);
                var o1 = text == "9" || text == "6" ? text + "." : text;
                bool esbold = hola.Next(0, 2) == 1;
                bool esItalic = hola.Next(0, 2) == 1;
                // One flag drives both alignments, so a label sits either in the top-left or in
                // the bottom-right corner of its cell.
                bool esalineacionesquinas = hola.Next(0, 2) == 1;
                var el_label = new Label
                {
                    Text = o1,
                    TextColor = Color.White,
                    VerticalOptions = esalineacionesquinas == true ? LayoutOptions.End : LayoutOptions.Start,
                    HorizontalOptions = esalineacionesquinas == true ? LayoutOptions.End : LayoutOptions.Start,
                    FontSize = randomSize,
                    Rotation = angle,
                    Style = esbold == true ? (Style)Application.Current.Resources["OpenSansBold"] : esItalic == true ? (Style)Application.Current.Resources["OpenSansItalic"] : (Style)Application.Current.Resources["OpenSans"],
                };
                // Requires BindingContext to be the view model already, because the `as` cast
                // yields null otherwise and the command lookup would throw.
                el_label.GestureRecognizers.Add(new TapGestureRecognizer
                {
                    Command = (BindingContext as Ejercicio6ViewModel).Numero_TappedCommand,
                    CommandParameter = el_label
                });
                labels.Add(el_label);
            }

            // indicador equals i * 6 + j, so the shuffled labels fill the grid row by row.
            int indicador = 0;
            for (int i = 0; i < 9; i++)
            {
                for (int j = 0; j < 6; j++)
                {
                    titulos.Children.Add(labels[indicador], j, i);
                    indicador++;
                }
            }
            liststackLayout.Children.Add(titulos);
            Content = liststackLayout;
        }
        /// <summary>
        /// The timer starts on each appearance and stops on each disappearance, so it measures only
        /// time spent on this page.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            viewModel.Start_timer();
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            viewModel.Stop_timer();
        }
        /// <summary>
        /// Only a confirmed answer pops the whole navigation stack; cancelling leaves the exercise
        /// and its timer as they were.
        /// </summary>
        private async void OnAlertYesNoClicked()
        {
            var answer = await DisplayAlert(Localization.AppResources.AlertVolverInicio, Localization.AppResources.DeseaContinuar, Localization.AppResources.GRAL_Aceptar, Localization.AppResources.GRAL_Cancelar);
            if (answer)
            {
                await Navigation.PopToRootAsync();
            }
        }
        /// <summary>
        /// Returning true keeps the page open until the dialog decides; the async call is not
        /// awaited.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {

            OnAlertYesNoClicked();
            return true;
        }
    }
}
