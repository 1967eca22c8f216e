/*
 * View model for an exercise in which labels must be tapped in the order given by
 * GlobalKeys.Caracteres_pulsar while a one-second timer runs. A correct tap turns the label green
 * and advances the expected index, skipping the entry equal to GlobalKeys.numeroPerdido; a wrong
 * tap changes nothing. When the clock reaches five seconds, the timer stops and an options popup
 * opens. The popup's finish action calls OnFinished, which ManagerJuego sets so the game moves on.
 */
using System.Threading.Tasks;
using System.Timers;
using Xamarin.Forms;
using System;
using Game5S.Common;
using Game5S.Base;
using Game5S.Features.OpcionesPopup;
using Game5S.Features.Message;
using static Game5S.Features.ManagerJuego;
using Rg.Plugins.Popup.Services;
using Rg.Plugins.Popup.Animations;

namespace Game5S.Features.OrdenadoEjercicio6
{
    public class OrdenadoEjercicio6ViewModel : BaseViewModel
    {
        public Command Numero_TappedCommand { get; set; }
        /// <summary>
        /// The timer is created only in Start_timer, so Start_timer must run before Stop_timer or
        /// OpcionesAction.
        /// </summary>
        public Timer timer;

        string[] caracteres_pulsar = GlobalKeys.Caracteres_pulsar;

        private TimeSpan currentTime;
        public TimeSpan CurrentTime
        {
            get => currentTime;
            set
            {
                this.currentTime = value;
                OnPropertyChanged(nameof(CurrentTime));
            }
        }




        /// <summary>
        /// Index into caracteres_pulsar of the next expected string; it equals the array length
        /// once every entry has been tapped.
        /// </summary>
        int currentNumber = 0;
        /// <summary>
        /// Can-execute flag for the tap command; it is false while Finish waits on OnFinished.
        /// </summary>
        bool CanNavigateMessageView = true;

        public OrdenadoEjercicio6ViewModel()
        {

            this.Numero_TappedCommand = new Command<Label>(
                 async (Label label) => await Numero_Tapped(label),
                  (Label label) => CanNavigateMessageView
             );
        }

       

        #region Timer
        public void Start_timer()
        {
            // One-second ticks; Elapsed runs on a thread-pool thread and hands each tick to the UI
            // thread.
            timer = new Timer()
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
        }

        void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                CurrentTime = CurrentTime.Add(new TimeSpan(0,0,1));
                var fiveSeconds = new TimeSpan(0, 0, 5);
                // Because this is an equality check, the popup opens only on the tick that reaches
                // exactly 5 s. OpcionesAction then stops the timer, so the count ends there.
                if (CurrentTime == fiveSeconds)
                {
                    await OpcionesAction();
                }
            });
        }

        #endregion


        #region Methods

        /// <summary>
        /// Example: with {"1","2","3"} and numeroPerdido "2", tapping "1" moves the index from 0 to
        /// 1. The index then finds "2" and moves on to 2, so "3" is expected next.
        /// </summary>
        public async Task Numero_Tapped(Label label)
        {
           
            if (currentNumber < caracteres_pulsar.Length && label.Text == caracteres_pulsar[currentNumber])
            {
                currentNumber++;
                label.TextColor = Color.Green;
                // The lost number is skipped automatically so it never has to be tapped; after
                // the last number there is no next slot to read.
                if (currentNumber < caracteres_pulsar.Length && caracteres_pulsar[currentNumber] == GlobalKeys.numeroPerdido)
                {
                    currentNumber++; //Se salta el número perdido
                }
            }



        }


        // Manejar botón opciones
        public Task OpcionesAction()
        {
            Stop_timer();
            //Animación del PopUp que aparece
            var animation = new ScaleAnimation();
            animation.PositionIn = Rg.Plugins.Popup.Enums.MoveAnimationOptions.Left;
            animation.PositionOut = Rg.Plugins.Popup.Enums.MoveAnimationOptions.Right;

            //Vista del popUp
            OpcionesPopupView popup = new OpcionesPopupView(Finish);
            // Tapping outside the popup does not close it.
            popup.CloseWhenBackgroundIsClicked = false;
            popup.Animation = animation;


            return PopupNavigation.Instance.PushAsync(popup);
        }

        private async Task Finish()
        {
            CanNavigateMessageView = false;
            await OnFinished?.Invoke();
            CanNavigateMessageView = true;
        }
        #endregion
    }




}
