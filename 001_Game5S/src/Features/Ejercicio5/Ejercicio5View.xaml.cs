/*
 * Builds a timed number-tapping exercise page entirely in code: an orange header row shows the
 * view model's CurrentTime beside a logo, and a grid below it holds the numbers 1 to 20 in reading
 * order, each with a random font size and font style. Tapping a number runs the view model's
 * Numero_TappedCommand with the tapped Label as its parameter. The view model's timer runs only
 * while the page is on screen. Pressing back asks for confirmation and, if the user accepts,
 * returns to the root page.
 */
using System;
using Xamarin.Forms;
using Game5S.Base;
using Game5S.Common;
using Xamarin.Forms.Xaml;

namespace Game5S.Features.Ejercicio5
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Ejercicio5View : BaseContentPage<Ejercicio5ViewModel>
    {
        /// <summary>
        /// The whole layout is created here rather than in XAML, after InitializeComponent, and
        /// then assigned to Content, which replaces any content set by the markup.
        /// </summary>
        public Ejercicio5View()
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

            // Two-point spacing over a white background leaves thin white lines between the orange
            // labels.
            Grid titulos = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White,
                RowSpacing = 2,
                ColumnSpacing = 2,
                ColumnDefinitions =
                            {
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
                                new RowDefinition()
                            }
            };

            // Counter for the label text, starting at 1 and incremented once per cell, so the
            // five-by-four loop yields 1 through 20.
            var randomNublo = 1;
            var hola = new Random();
            var width = Application.Current.MainPage.Width;
            var heigth = Application.Current.MainPage.Height;
            // Side of a square cell if the page area were split into 54 equal squares; for
            // example, 360 by 640 gives sqrt(230400 / 54), about 65.
            var area = (int)Math.Sqrt(width * heigth / 54);
            
            for (int i = 0; i < 5; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    // Random.Next excludes its upper bound, so with area 65 the size falls between
                    // 18 (65 / 3.5 truncated) and 31.
                    var randomSize = hola.Next((int)(area / 3.50), area / 2);
                    bool esbold = hola.Next(0, 2) == 1;
                    bool esItalic = hola.Next(0, 2) == 1;
                    var text = randomNublo.ToString();

                    var el_label = new Label
                    {
                        Text = text == "9" || text == "6" ? text + "." : text,
                        BackgroundColor = (Color)Application.Current.Resources["fenraroOrange"],
                        FontSize = randomSize,
                        Style = esbold == true ? (Style)Application.Current.Resources["OpenSansBold"] : esItalic == true ? (Style)Application.Current.Resources["OpenSansItalic"] : (Style)Application.Current.Resources["OpenSans"],
                        HorizontalTextAlignment = TextAlignment.Center,
                        VerticalTextAlignment = TextAlignment.Center,
                        TextColor = Color.White,
                    };
                    // The `as` cast returns null unless BindingContext is already the view model
                    // at this point, and reading the command from null would throw.
                    el_label.GestureRecognizers.Add(new TapGestureRecognizer
                    {
                        Command = (BindingContext as Ejercicio5ViewModel).Numero_TappedCommand,
                        CommandParameter = el_label
                    });
                    // Column j and row i place the numbers in reading order, four per row.
                    titulos.Children.Add(el_label, j, i);
                    randomNublo++;
                }
            }
            liststackLayout.Children.Add(titulos);
            Content = liststackLayout;
            
        }
        /// <summary>
        /// The timer starts each time the page appears and stops each time it disappears, so time
        /// spent on other pages is not counted.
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
        private async void OnAlertYesNoClicked()
        {
            var answer = await DisplayAlert(Localization.AppResources.AlertVolverInicio, Localization.AppResources.DeseaContinuar, Localization.AppResources.GRAL_Aceptar, Localization.AppResources.GRAL_Cancelar);
            if (answer)
            {
                await Navigation.PopToRootAsync();
            }
        }
        /// <summary>
        /// Returning true cancels the default back navigation; the confirmation dialog runs without
        /// being awaited and decides whether to leave.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {

            OnAlertYesNoClicked();
            return true;
        }
    }
}
