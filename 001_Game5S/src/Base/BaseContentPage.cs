using System;
using Xamarin.Forms;

namespace Game5S.Base
{
    /// <summary>
    /// Creates the page's view model as its BindingContext before the derived constructor runs.
    /// </summary>
    public class BaseContentPage<T> : ContentPage where T : BaseViewModel
    {
        protected readonly T viewModel;

        public BaseContentPage()
        {
            viewModel = Activator.CreateInstance<T>();
            BindingContext = viewModel;
        }
    }
}
