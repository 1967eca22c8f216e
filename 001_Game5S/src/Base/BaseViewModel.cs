using System.ComponentModel;
using System.Runtime.CompilerServices;
using Game5S.Features;

namespace Game5S.Base
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        private bool isBusy;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Set by ManagerJuego: called when an untimed screen is done.
        /// </summary>
        public ManagerJuego.OnFinish OnFinished { get; set; }

        /// <summary>
        /// Set by ManagerJuego: called with the time a board took.
        /// </summary>
        public ManagerJuego.OnTimeFinish OnTimedFinished { get; set; }

        public bool IsBusy
        {
            get => isBusy;
            set
            {
                isBusy = value;
                OnPropertyChanged();
            }
        }

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
