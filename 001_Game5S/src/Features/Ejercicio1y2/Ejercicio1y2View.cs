/*
 * Builds a timed tap page in code: a top bar holds an elapsed-time label bound to the view model's
 * CurrentTime and a logo. Below it is a nine-row grid whose six inner columns hold 54 labels taken
 * from the view model, laid over a background image. Each label gets a tap recognizer that passes
 * the label itself to the view model's tapped command. The view model's timer starts when the page
 * appears and stops when it disappears. The hardware back button asks for confirmation before
 * returning to the root page.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using Game5S.Common;
using FFImageLoading.Forms;
using Xamarin.Essentials;
using System.Timers;
using Game5S.Base;
using Game5S.Localization;

namespace Game5S.Features.Ejercicio1y2
{
    public class Ejercicio1y2View<T> : BaseContentPage<T> where T : Ejercicio1y2ViewModel
    {
        public Ejercicio1y2View()
        {
            var mainLayout = new StackLayout
            {
                BackgroundColor = (Color)Application.Current.Resources["acmpOrange"]
            };

            var topLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Start
            };

            NavigationPage.SetHasNavigationBar(this, false);

            var timeWatcher = new Label
            {
                TextColor = Color.White,
                FontSize = 30,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                Style = (Style)Application.Current.Resources["OpenSans"],
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };

            // The TimeSpan is shown through its default string form, so the label reads as
            // hours:minutes:seconds, for example 00:01:05 after sixty-five ticks.
            timeWatcher.SetBinding(Label.TextProperty, "CurrentTime");

            topLayout.Children.Add(timeWatcher);

            var logoView = new CachedImage
            {
                Source = "acmplogoWhite.png",
                HeightRequest = 40,
                DownsampleToViewSize = true,
                BitmapOptimizations = true,
                Aspect = Aspect.AspectFill,
                WidthRequest = 40,
                HorizontalOptions = LayoutOptions.End,
                Margin = new Thickness(0, 10, 10, 0)
            };

            topLayout.Children.Add(logoView);

            mainLayout.Children.Add(topLayout);


            // The grid has eight columns: a 10-unit gutter on each side and six equal star-sized
            // columns between them, plus nine equal rows. This six by nine layout must match the
            // loop bounds below, or labels land outside the defined cells.
            var gridLayout = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.Transparent,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = 10 },
                    new ColumnDefinition{ },
                    new ColumnDefinition{ },
                    new ColumnDefinition{ },
                    new ColumnDefinition{ },
                    new ColumnDefinition{ },
                    new ColumnDefinition{ },
                    new ColumnDefinition { Width = 10 },
                },
                RowDefinitions =
                {
                    new RowDefinition{ },
                    new RowDefinition{ },
                    new RowDefinition{ },
                    new RowDefinition{ },
                    new RowDefinition{ },
                    new RowDefinition{ },
                    new RowDefinition{ },
                    new RowDefinition{ },
                    new RowDefinition{ },
                },

                ColumnSpacing = 10,
                RowSpacing = 10,
            };

            var backImage = new CachedImage()
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                DownsampleToViewSize = true,
                BitmapOptimizations = true,
                Aspect = Aspect.AspectFill,
                Source = "granito3.jpg"
            };

            // The background image is added before the labels, so every label is drawn above it.
            // Spanning the full column and row counts makes it cover the whole grid, gutters
            // included.
            gridLayout.Children.Add(backImage, 0, 0);
            Grid.SetColumnSpan(backImage, gridLayout.ColumnDefinitions.Count);
            Grid.SetRowSpan(backImage, gridLayout.RowDefinitions.Count);
            //esto es para que la imagen de fondo abarque toda la pantalla

            var labelList = viewModel.GetLabelList();

            int numero = 0;


            // Rows are walked before columns, so the list index is row * 6 + column, and the list
            // must hold at least 54 labels. Example: row 2, column 3 uses labelList[15] and sits
            // in grid column 4, because column 0 is the left gutter.
            for (int rows = 0; rows < 9; rows++)
            {
                for (int column = 0; column < 6; column++)
                {
                    Label label = labelList[numero];

                    // The label itself is the command parameter, so the view model can read its
                    // text and change its colour and enabled state directly.
                    label.GestureRecognizers.Add(new TapGestureRecognizer
                    {
                        Command = (BindingContext as Ejercicio1y2ViewModel).Numero_TappedCommand,
                        CommandParameter = label
                    });

                    gridLayout.Children.Add(label, column + 1, rows); //Añadiendo el valor de la columna
                    numero++;
                }
            }

            mainLayout.Children.Add(gridLayout);

            Content = mainLayout;
        }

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

            // Only the accept button returns true. Cancel leaves the page, and its running timer,
            // as they were.
            bool answer = await DisplayAlert(AppResources.AlertVolverInicio, AppResources.DeseaContinuar, AppResources.GRAL_Aceptar, AppResources.GRAL_Cancelar);
            if (answer)
            {
                await Navigation.PopToRootAsync();
            }
        }
        /// <summary>
        /// Returning true stops the default back navigation from running, so only the alert's
        /// answer can leave the page.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            OnAlertYesNoClicked();
            return true;
        }
    }
}
