/*
 * Builds the 3 by 3 number board and its timer header, and forwards taps and page lifecycle to the
 * view model. The numbers 1 to 20 are spread over the nine cells, each cell placing its two or
 * three numbers at random slots of its own 3-row by 2-column grid with one shared random size,
 * rotation and style. Each label's tap runs the view model's Numero_TappedCommand with the label
 * itself. Appearing starts a fresh timer, disappearing stops it, and the back button asks before
 * returning to the root page.
 */
#region

#endregion





using System;
using System.Collections.Generic;
using System.Linq;
using Game5S.Base;
using Game5S.Localization;
using Xamarin.Forms;

namespace Game5S.Features.Ejercicio3y4
{
    #region

    #endregion

    public class Ejercicio3y4View<T> : BaseContentPage<T>
        where T : Ejercicio3y4ViewModel
    {
        public Ejercicio3y4View()
        {
            #region UI

            NavigationPage.SetHasNavigationBar(this, false);

            var timeLabel = new Label
            {
                TextColor = Color.White,
                BackgroundColor = (Color)Application.Current.Resources["fenraroOrange"],
                FontSize = 30,
                Style = (Style)Application.Current.Resources["OpenSans"],
                VerticalOptions = (LayoutOptions.CenterAndExpand),
                HorizontalOptions = (LayoutOptions.FillAndExpand)
            };
            // The binding path is just the name CurrentTime, resolved against the BindingContext,
            // so the label updates each time the view model raises the change.
            timeLabel.SetBinding(Label.TextProperty, nameof(viewModel.CurrentTime));

            // The 2-unit spacing over the white background leaves white lines between the nine
            // cells.
            var labelGrid = new Grid
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = Color.White,
                ColumnDefinitions =
                {
                    new ColumnDefinition(),
                    new ColumnDefinition(),
                    new ColumnDefinition()
                    {

                    }
                },
                RowDefinitions =
                {
                    new RowDefinition(),
                    new RowDefinition(),
                    new RowDefinition(),
                },
                RowSpacing = 2,
                ColumnSpacing = 2
            };

            #region label_grid

            viewModel.GetLabelList();

            // Posiciones (fila, columna) dentro de cada celda
            var cellPositions = new List<(int Row, int Column)>();
            // Six slots, rows 0 to 2 by columns 0 and 1, inside one cell; order indexes into them.
            for (int row = 0; row < 3; row++)
            {
                for (int column = 0; column < 2; column++)
                {
                    cellPositions.Add((row, column));
                }
            }

            Random random = new Random();
            // A random permutation of 0 to 5, so slots picked through different indexes never
            // coincide.
            int[] order = Enumerable.Range(0, 6).OrderBy(c => random.Next()).ToArray();
            // Cells are filled row by row, so cell (0,0) gets 1, (0,1) gets 2 and (2,2) gets 9.
            int number = 1;

            for (int row = 0; row < 3; row++)
            {
                for (int column = 0; column < 3; column++)
                {
                    // CALCULO
                    double ScreenWidth = Application.Current.MainPage.Width;
                    double ScreenHeight = Application.Current.MainPage.Height;
                    // Same sizing as the 54-label board; for a 195 maximum the range is (int)55.7
                    // = 55 up to (int)78.0 = 78 exclusive, shared by all labels in the cell.
                    int maxFontSize = (int)(Math.Sqrt((ScreenWidth * ScreenHeight) / 54));
                    int fontSize = random.Next((int)(maxFontSize / 3.5), (int)(maxFontSize / 2.5));
                    int textRotation = random.Next(0, 360);
                    Color textColor = Color.White;

                    bool isBold = random.Next(0, 2) == 1;
                    bool isItalic = random.Next(0, 2) == 1;
                    bool isUp = random.Next(0, 2) == 1;

                    // Reshuffled per cell so each cell places its numbers differently.
                    order = order.OrderBy(c => random.Next()).ToArray();
                    int ejercicio = viewModel.numEjercicio();

                    // For numEjercicio 3 the image is added to the outer grid before the cell at
                    // the same spot, so it sits under the cell's labels.
                    if (ejercicio == 3)
                    {
                        labelGrid.BackgroundColor = Color.White;
                        var background = new FFImageLoading.Forms.CachedImage
                        {
                            Aspect = Aspect.AspectFill,
                            DownsampleToViewSize = true,
                            BitmapOptimizations = true,
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.FillAndExpand,
                            Source = "granito3.jpg"
                        };
                        labelGrid.Children.Add(background, column, row);
                    }

                    var cell = new Grid
                    {
                        VerticalOptions = LayoutOptions.FillAndExpand,
                        Padding = 25,
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        ColumnDefinitions =
                        {
                            new ColumnDefinition(),
                            new ColumnDefinition()
                        },
                        RowDefinitions =
                        {
                            new RowDefinition(),
                            new RowDefinition(),
                            new RowDefinition()
                        }
                    };

                    if (ejercicio == 4)
                    {
                        cell.BackgroundColor = (Color)Application.Current.Resources["fenraroOrange"];
                    }

                    // Slots order[0], order[1] and order[4] are distinct positions of the
                    // permutation.
                    AddNumberLabel(cell, number, cellPositions[order[0]], fontSize, textRotation, textColor, isBold, isItalic, isUp);
                    AddNumberLabel(cell, number + 9, cellPositions[order[1]], fontSize, textRotation, textColor, isBold, isItalic, isUp);
                    // Only cells 1 and 2 take a third number, 19 and 20, so the board shows 1 to
                    // 20 once each; cell 1 holds 1, 10 and 19.
                    if (number + 18 <= 20)
                    {
                        AddNumberLabel(cell, number + 18, cellPositions[order[4]], fontSize, textRotation, textColor, isBold, isItalic, isUp);
                    }

                    number++;
                    labelGrid.Children.Add(cell, column, row);
                }
            }

            #endregion

            Content = new StackLayout
            {
                BackgroundColor = (Color)Application.Current.Resources["fenraroOrange"],
                Children =
                {
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children =
                        {
                            timeLabel,
                            new FFImageLoading.Forms.CachedImage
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
                    },
                    labelGrid
                }
            };

            #endregion

        }

        /// <summary>
        /// Creates one tappable number label and puts it in the given slot of the cell;
        /// BindingContext must already be an Ejercicio3y4ViewModel, since the cast otherwise yields
        /// null and reading the command throws.
        /// </summary>
        private void AddNumberLabel(Grid cell, int number, (int Row, int Column) position, int fontSize, int textRotation, Color textColor, bool isBold, bool isItalic, bool isUp)
        {
            string texto = number.ToString();

            // 6 and 9 get a period here too, so the text compared on tap is "6." or "9.".
            Label label = new Label
            {
                Text = (texto == "9" || texto == "6") ? texto + "." : texto,
                FontSize = fontSize,
                Style = (isBold) ? (Style)Application.Current.Resources["OpenSansBold"] : (isItalic) ? (Style)Application.Current.Resources["OpenSansItalic"] : (Style)Application.Current.Resources["OpenSans"],
                TextColor = textColor,
                VerticalOptions = (isUp) ? LayoutOptions.End : LayoutOptions.Start,
                HorizontalOptions = (isUp) ? LayoutOptions.End : LayoutOptions.Start,
                Rotation = textRotation
            };

            // Passes the label itself, so the command can check its text and recolor or disable
            // it.
            label.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = (BindingContext as Ejercicio3y4ViewModel).Numero_TappedCommand,
                CommandParameter = label
            });

            cell.Children.Add(label, position.Column, position.Row);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Start_timer builds a new timer and zeroes CurrentTime, so the count restarts on each
            // appearance.
            this.viewModel.Start_timer();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Stops and disposes the timer created in OnAppearing.
            this.viewModel.Stop_timer();
        }

        /// <summary>
        /// Asks, with localized texts, whether to go back to the start, and pops to the root page
        /// only on accept.
        /// </summary>
        private async void OnAlertYesNoClicked()
        {
            bool answer = await DisplayAlert(AppResources.ResourceManager.GetString("AlertVolverInicio", AppResources.Culture),
                AppResources.ResourceManager.GetString("DeseaContinuar", AppResources.Culture),
                AppResources.ResourceManager.GetString("GRAL_Aceptar", AppResources.Culture),
                AppResources.ResourceManager.GetString("GRAL_Cancelar", AppResources.Culture));

            if (answer)
                await Navigation.PopToRootAsync();
        }

        protected override bool OnBackButtonPressed()
        {
            OnAlertYesNoClicked();
            // True suppresses the default back navigation; the dialog decides instead, without
            // being awaited.
            return true;
        }
    }
}
