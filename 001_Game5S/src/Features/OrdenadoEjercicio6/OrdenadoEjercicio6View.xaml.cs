/*
 * Builds the screen of a number-grid exercise in code: an orange header with a label bound to
 * CurrentTime and a logo, then a white grid of tappable orange labels numbered 1 to 20 with random
 * size and weight. Each label sends itself to the view model's Numero_TappedCommand, and the
 * number equal to GlobalKeys.numeroPerdido is shown blank. The view model's timer runs only while
 * the page is visible. The hardware back button asks for confirmation and then returns to the root
 * page.
 */
using Xamarin.Forms;

namespace Game5S.Features.OrdenadoEjercicio6
{
    using Game5S.Base;
    using Game5S.Localization;
    using System;
    using Xamarin.Forms.Xaml;
    using Game5S.Common;
    using FFImageLoading.Forms;

    public partial class OrdenadoEjercicio6View : BaseContentPage<OrdenadoEjercicio6ViewModel>
    {
        public OrdenadoEjercicio6View()
        {

            InitializeComponent();

            var lblTime = new Label
            {
                TextColor = Color.White,
                BackgroundColor = (Color)Application.Current.Resources["acmpOrange"],
                FontSize = 30,
                Style = (Style)Application.Current.Resources["OpenSans"],
                VerticalOptions = LayoutOptions.CenterAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
            // The header text follows the view model's CurrentTime property through the page's
            // BindingContext.
            lblTime.SetBinding(Label.TextProperty, new Binding("CurrentTime"));

            var sl = new StackLayout
            {
                BackgroundColor = (Color)Application.Current.Resources["acmpOrange"],
                VerticalOptions = LayoutOptions.Fill,
                Children =
                {
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        VerticalOptions = LayoutOptions.Start,
                        Children =
                        {
                            lblTime,

                            new CachedImage
                            {
                                Source = "acmplogoWhite.png",
                                Aspect = Aspect.AspectFill,
                                HeightRequest = 40,
                                WidthRequest = 40,
                                DownsampleToViewSize = true,
                                BitmapOptimizations = true,
                                HorizontalOptions = LayoutOptions.End,
                                Margin = new Thickness(0, 10, 10, 0)
                            }
                        }
                    }

                }

            };

            // The custom orange header takes the place of the navigation bar.
            NavigationPage.SetHasNavigationBar(this, false);

            var grdMain = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White,
                RowSpacing = 2,
                ColumnSpacing = 2,
                ColumnDefinitions = {
                      new ColumnDefinition(),
                      new ColumnDefinition(),
                      new ColumnDefinition(),
                      new ColumnDefinition()
                },
                RowDefinitions = {
                     new RowDefinition(),
                     new RowDefinition(),
                     new RowDefinition(),
                     new RowDefinition()
                },
            };

            // Running number for the labels, incremented once per cell so the cells read 1 to 20
            // row by row.
            var cont = 1;
            Random rnd = new Random();
            var height = Application.Current.MainPage.Width;
            var width = Application.Current.MainPage.Height;
            // Font ceiling derived from page area, e.g. a 400 by 800 page gives sqrt(320000 / 54)
            // ≈ 76.98, truncated to 76; since the product is used, the two sizes being assigned
            // crosswise does not change it.
            var maxFontSize = (int)Math.Sqrt((width * height) / 54);

            // Five rows of four columns, twenty labels in all, though the grid declares four row
            // definitions.
            for (int r = 0; r < 5; r++)
            {
                for (int c = 0; c < 4; c++)
                {

                    string number;
                    // With maxFontSize 76 the bounds are (int)21.7 = 21 and 76 / 2 = 38, so sizes
                    // fall in 21 to 37 because the upper bound is exclusive.
                    int fontSize = rnd.Next((int)(maxFontSize / 3.5), (int)maxFontSize / 2);
                    // Bold takes precedence in the style choice below, so on average half the
                    // labels are bold, a quarter italic and a quarter regular.
                    bool isBold = rnd.Next(0, 2) == 1;
                    bool isItalic = rnd.Next(0, 2) == 1;
                    

                    // 6 and 9 get a trailing period, so their text becomes "6." and "9.", and that
                    // dotted form is what is compared with numeroPerdido.
                    if (cont.ToString() == "9" || cont.ToString() == "6")
                    {
                        number = $"{cont}.";
                    }
                    else
                    {
                        number = $"{cont}";
                    }

                    var lbl = new Label
                    {
                        FontSize = fontSize,
                        BackgroundColor = (Color)Application.Current.Resources["acmpOrange"],
                        HorizontalTextAlignment = TextAlignment.Center,
                        VerticalTextAlignment = TextAlignment.Center,
                        Style = isBold ? (Style)Application.Current.Resources["OpenSansBold"] : isItalic ? (Style)Application.Current.Resources["OpenSansItalic"] : (Style)Application.Current.Resources["OpenSans"],
                        TextColor = Color.White,
                    };

                    // Reading BindingContext here requires the view model to be assigned before
                    // this constructor body runs; otherwise the cast yields null and this line
                    // throws. The label itself is the parameter, so the command receives the
                    // tapped view.
                    lbl.GestureRecognizers.Add(new TapGestureRecognizer
                    {
                        Command = (BindingContext as OrdenadoEjercicio6ViewModel).Numero_TappedCommand,
                        CommandParameter = lbl
                    });

                    // The missing number still gets a tappable cell, only its text is empty.
                    if (number == GlobalKeys.numeroPerdido)
                    {
                        lbl.Text = "";
                    }
                    else
                    {
                        lbl.Text = number;
                    }
                    // Places the label at column c, row r.
                    grdMain.Children.Add(lbl, c, r);
                    cont++;
                }
            }

            sl.Children.Add(grdMain);

            Content = sl;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Paired with Stop_timer in OnDisappearing so the clock runs only while the page is
            // shown.
            viewModel.Start_timer();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            viewModel.Stop_timer();
        }

        async void OnAlertYesNoClicked()
        {
            // Resolves to true only when the accept button is chosen.
            var answer = await DisplayAlert(AppResources.AlertVolverInicio, AppResources.DeseaContinuar, AppResources.GRAL_Aceptar, AppResources.GRAL_Cancelar);

            if (answer)
            {
                await Navigation.PopToRootAsync();
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Not awaited; the dialog continues after this method has already returned.
            OnAlertYesNoClicked();

            // Returning true cancels the default back navigation, leaving the decision to the
            // dialog.
            return true;
        }



    }
}
