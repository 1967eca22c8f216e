/*
 * Runs the game as a series of phases taken one at a time from GlobalKeys.GamePhases. For each
 * phase it can show an explanation page, then the phase's exercise page or its messages, and it
 * goes back to the root page when the queue is empty or null. The current phase is held in one
 * field: Siguiente overwrites it and every callback reads it, so a phase's callbacks must finish
 * before the next phase is dequeued. Exercise view models get FinishUntimedView or FinishTimedView
 * as their finish callbacks, and message pages chain through FinishUntimedView.
 */
using Game5S.Base;
using Game5S.Common;
using Game5S.Features.ExplicacionEjercicio;
using Game5S.Features.Message;
using Game5S.Localization;
using Game5S.Models;
using Game5S.Services;
using Microcharts;
using SkiaSharp;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Game5S.Features
{
    public class ManagerJuego
    {
        /// <summary>
        /// The static constructor creates the single shared instance once, and the private
        /// constructor stops other code from creating more.
        /// </summary>
        static ManagerJuego() => Instance = new ManagerJuego();

    
        private ManagerJuego()
        {
        }
        
        /// <summary>
        /// Callback shapes: OnFinish matches FinishUntimedView, and OnTimeFinish matches
        /// FinishTimedView, which receives the elapsed play time.
        /// </summary>
        public delegate Task OnFinish();
        public delegate Task OnTimeFinish(TimeSpan time);
        

        public static ManagerJuego Instance { get; }

        GamePhase phase;


        public void InitProcess()
        {
            // This call is not awaited, so InitProcess returns as soon as the first step starts.
            Siguiente();
        }

        private async Task Siguiente()
        {

            // A null queue is treated like an empty one through ?? false, so the game goes back to
            // the root page.
            if (GlobalKeys.GamePhases?.TryDequeue(out phase) ?? false)
            {
                // A phase with no Name skips the explanation page. OnNameOK is the explanation
                // page's continue callback.
                if(phase.Name != null)
                    await NavigationService.Instance.PushAsyncPage(new ExplicacionEjercicioView(phase.Name, OnNameOK));
                else
                    await OnNameOK();
            }
            else
                await Application.Current.MainPage.Navigation.PopToRootAsync();
        }

        private async Task OnNameOK()
        {
            if (phase.View != null)
            {
                // Only views whose BindingContext is a BaseViewModel get the finish callbacks; any
                // other view is pushed without them.
                var viewModel = phase.View.BindingContext as BaseViewModel;
                if (viewModel != null)
                {
                    viewModel.OnFinished = FinishUntimedView;
                    viewModel.OnTimedFinished = FinishTimedView;
                }
                await NavigationService.Instance.PushAsyncPage(phase.View);
            }
            else if (phase.MessageQueue != null)
            {

                // With View null, the message chain starts here; an empty queue goes on to the next
                // phase.
                if (phase.MessageQueue.TryDequeue(out Mensaje message))
                {
                    await NavigationService.Instance.PushAsyncPage(new MessageViewFixed(message, FinishUntimedView));
                }
                else
                {
                    await Siguiente().ConfigureAwait(false);
                }
            }
            else
            {
                await Siguiente().ConfigureAwait(false);
            }
        }

        private async Task FinishTimedView(TimeSpan timeSpan)
        {
            Mensaje message = null;
            // Records the phase's elapsed time and its color under the phase name.
            GlobalKeys.Tiempos.Add(phase.Name, (timeSpan,phase.ColorProgress));

            Microcharts.Entry entry = new Microcharts.Entry((float)timeSpan.TotalSeconds)
            {
                Color = SKColor.Parse(phase.ColorProgress),
                ValueLabel = GlobalKeys.Tiempos[phase.Name].Item1.ToString(@"mm\:ss")
            };

            // Label rule: phase "1" gets the localized "Inicio" text. A numeric name n gets n-1
            // followed by "ªS", so "4" becomes "3ªS". Any other name leaves the label unset.
            if (phase.Name == "1")
            {
                entry.Label = AppResources.ResourceManager.GetString("Inicio", AppResources.Culture);
            }
            else
            {
                int result;
                if (Int32.TryParse(phase.Name, out result))
                {
                    entry.Label = (--result + "ªS");
                }

            }

            GlobalKeys.Entries.Add(entry);


            if (phase.MessageQueue != null)
            {
                // A non-null but empty queue goes on to the next phase, as FinishUntimedView does.
                if (phase.MessageQueue?.TryDequeue(out message) ?? false)
                    await NavigationService.Instance.PushAsyncPage(new MessageViewFixed(message, FinishUntimedView));
                else
                    await Siguiente().ConfigureAwait(false);
            }
            else
                await Siguiente().ConfigureAwait(false);

        }

        private async Task FinishUntimedView()
        {
            Mensaje message = null;
            if (phase.MessageQueue?.TryDequeue(out message) ?? false)
           {
                await NavigationService.Instance.PushAsyncPage(new MessageViewFixed(message, FinishUntimedView));
            }
            else
                await Siguiente().ConfigureAwait(false);

        }
    }
}
