/*
 * Holds the name and explanation shown before an exercise and raises change notifications so
 * bindings refresh. The start command reports completion through OnFinished.
 */
using Game5S.Base;
using Game5S.Localization;
using Xamarin.Forms;

namespace Game5S.Features.ExplicacionEjercicio
{
    public class ExplicacionEjercicioViewModel : BaseViewModel
    {
        private string name;
        private string explicacion;

        public ExplicacionEjercicioViewModel()
        {
            StartCommand = new Command(() => OnFinished?.Invoke());
        }

        public Command StartCommand { get; }

        public string Name
        {
            get => name;
            set
            {
                name = value;
                OnPropertyChanged();
            }
        }

        public string Explicacion
        {
            get => explicacion;
            set
            {
                explicacion = value;
                OnPropertyChanged();
            }
        }

        public void SetExplicacion(string name)
        {
            // The key is "Explicacion" plus the argument, so "3" reads "Explicacion3". The
            // argument does not set Name.
            Explicacion = AppResources.ResourceManager.GetString("Explicacion" + name, AppResources.Culture);
        }
    }
}
