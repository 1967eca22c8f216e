/*
 * Runs a tap-in-order game: each tap is checked against the next expected entry of
 * GlobalKeys.Caracteres_pulsar. A per-second timer counts CurrentTime up until the entry "20" is
 * tapped in its turn. The view starts and stops the timer, and subclasses supply the labels.
 */
using AsyncAwaitBestPractices;
using System.Threading.Tasks;
using System.Timers;
using Game5S.Base;
using Xamarin.Forms;
using System;
using Game5S.Common;
using System.Collections.Generic;

namespace Game5S.Features.Ejercicio1y2
{
    public abstract class Ejercicio1y2ViewModel : BaseViewModel
    {
        //ATRIBUTOS 
        public Command Numero_TappedCommand { get; set; }
        private string[] caracteres_pulsar = GlobalKeys.Caracteres_pulsar;
        private int currentNumber = 0;
        private bool CanNavigateMessageView = true;
        public Timer timer;
        private TimeSpan currentTime;
        public abstract List<Label> GetLabelList();

        public TimeSpan CurrentTime
        {
            get { return currentTime; }
            set
            {
                currentTime = value;
                OnPropertyChanged(nameof(CurrentTime));
            }
        }


        //METODOS
        public Ejercicio1y2ViewModel()
        {
            // The can-execute test reads CanNavigateMessageView, which is false only while the
            // finish handler is being awaited.
            Numero_TappedCommand = new Command<Label>(async label => await Numero_Tapped(label), label => CanNavigateMessageView);
        }

        public void Start_timer()
        {
            // A new timer replaces any earlier one on each start, and CurrentTime restarts at
            // zero, so time counts from the latest appearance.
            timer = new Timer
            {
                Interval = 1000, // 1 sec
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
        /// <summary>
        /// Raised on a pool thread every second and passed on to the main thread, where the taps
        /// run too; each tick adds exactly one second, so shown time is whole seconds elapsed.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(() => CurrentTime = CurrentTime.Add(new TimeSpan(0, 0, 1)));
        }

        public async Task Numero_Tapped(Label label)
        {
            // A tap counts only when its text equals the expected entry. A match advances the
            // index, turns the label green and disables it, while a wrong tap changes nothing.
            if (label.Text == caracteres_pulsar[currentNumber] && label.Text != "20")
            {
                currentNumber++;
                label.TextColor = Color.Green;
                label.IsEnabled = false;
            }
            else if (label.Text == caracteres_pulsar[currentNumber] && label.Text == "20")
            {
                Stop_timer();
                label.IsEnabled = false;
                CanNavigateMessageView = false;
                await OnTimedFinished?.Invoke(CurrentTime);
                CanNavigateMessageView = true;
            }
        }
    }
}
