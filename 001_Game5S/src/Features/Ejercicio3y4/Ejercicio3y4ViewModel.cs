/*
 * Shared base for the board view models: it keeps the elapsed time and checks each tapped label
 * against the expected sequence from GlobalKeys.Caracteres_pulsar. Correct taps turn green and
 * lock; the final "20" stops the timer and hands the time to OnTimedFinished. Subclasses supply
 * the label list, the exercise number and optionally a number to skip.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Game5S.Base;
using Xamarin.Forms;

namespace Game5S.Features.Ejercicio3y4
{
    public abstract class Ejercicio3y4ViewModel : BaseViewModel
    {
        #region Variables
        public System.Timers.Timer timer;
        private TimeSpan currentTime;

        #endregion
        #region Abstract Functions
        public abstract List<Label> GetLabelList();
        public abstract int numEjercicio();

        /// <summary>
        /// A number missing from the board, skipped in the sequence; none by default.
        /// </summary>
        protected virtual string NumeroPerdido => null;

        #endregion
        #region Methods
        public Command Numero_TappedCommand { get; set; }

        private string[] caracteres_pulsar = Common.GlobalKeys.Caracteres_pulsar;

        /// <summary>
        /// Index of the next expected entry in caracteres_pulsar; it only moves forward.
        /// </summary>
        private int currentNumber = 0;
        /// <summary>
        /// Read by the command's can-execute check; false while OnTimedFinished runs.
        /// </summary>
        private bool CanNavigateMessageView = true;

        public Ejercicio3y4ViewModel()
        {
            Numero_TappedCommand = new Command<Label>(
              async (label) => await Numero_Tapped(label),
              (label) => CanNavigateMessageView);
        }

        public void Start_timer()
        {
            // A new timer on each call, ticking every 1000 ms until stopped.
            timer = new System.Timers.Timer
            {
                Interval = 1000,
                AutoReset = true,
                Enabled = false
            };
            timer.Elapsed += Timer_Elapsed;
            CurrentTime = new TimeSpan(0);

            timer.Start();
        }

        public void Stop_timer()
        {
            timer.Stop();
            timer.Dispose();
        }

        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Runs on a timer thread, so the change is made on the UI thread, where the binding
            // picks it up through OnPropertyChanged.
            Device.BeginInvokeOnMainThread(() => CurrentTime = CurrentTime.Add(new TimeSpan(0, 0, 1)));
        }

        public async Task Numero_Tapped(Label label)
        {
            // The text must equal the expected entry exactly, trailing period included; a wrong
            // tap changes nothing.
            if (label.Text == caracteres_pulsar[currentNumber] && label.Text != "20")
            {
                currentNumber++;
                // Skips one entry equal to NumeroPerdido; with the default null, no non-null entry
                // is skipped.
                if (caracteres_pulsar[currentNumber] == NumeroPerdido)
                {
                    currentNumber++;
                }
                label.TextColor = Color.Green;
                label.IsEnabled = false;
            }
            else if (label.Text == caracteres_pulsar[currentNumber] && label.Text == "20")
            {
                // Reaching 20 ends the game: the clock stops before the time is reported.
                Stop_timer();
                label.IsEnabled = false;
                CanNavigateMessageView = false;
                await OnTimedFinished?.Invoke(CurrentTime);
                CanNavigateMessageView = true;
            }

        }

        #endregion

        #region Properties
        public TimeSpan CurrentTime
        {
            get { return currentTime; }
            set { currentTime = value; OnPropertyChanged(); }
        }
        #endregion

    }
}
