/*
 * Shows an exercise explanation page, passing the exercise name and finish callback into the view
 * model set as BindingContext. Pressing back asks for confirmation before returning to the root
 * page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Game5S.Helpers.Extensions;
using Game5S.Base;
using Game5S.Localization;

namespace Game5S.Features.ExplicacionEjercicio
{
    public partial class ExplicacionEjercicioView : BaseContentPage<ExplicacionEjercicioViewModel>
    {
        public ExplicacionEjercicioView(string name, ManagerJuego.OnFinish onFinish)
        {
            InitializeComponent();

            // If BindingContext is not this view model type, the cast yields null and the name and
            // callback are never applied.
            var viewModel = BindingContext as ExplicacionEjercicioViewModel;
            if(viewModel != null)
            {
                viewModel.OnFinished = onFinish;
                viewModel.Name = name;
                viewModel.SetExplicacion(name);
            }
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            viewModel.IsBusy = false;
        }
        async void OnAlertYesNoClicked()
        {

            bool answer = await DisplayAlert(AppResources.AlertVolverInicio, AppResources.DeseaContinuar, AppResources.GRAL_Aceptar, AppResources.GRAL_Cancelar);
            if (answer)
            {
                await Navigation.PopToRootAsync();
            }
        }
        /// <summary>
        /// Returning true cancels the default back navigation, so only an accepted dialog leaves
        /// the page.
        /// </summary>
        protected override bool OnBackButtonPressed() { OnAlertYesNoClicked(); return true; }
    }
}
