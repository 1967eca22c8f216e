/*
 * Drives the main menu: an info popup for each S, a link to the how-to-play screen, and a start
 * command. Start queues every game screen into the shared phase queue and then hands that queue to
 * the game manager. PopupEnabled is cleared while a popup is open. Texts are read from the
 * localized resources under a key prefix plus a row or phase number.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Game5S.Base;
using Game5S.Common;
using Game5S.Features.ComoPulsar;
using Game5S.Features.Contactar;
using Game5S.Features.Ejercicio1y2;
using Game5S.Features.Ejercicio3y4;
using Game5S.Features.Ejercicio5;
using Game5S.Features.Ejercicio6;
using Game5S.Features.OrdenadoEjercicio6;
using Game5S.Localization;
using Game5S.Models;
using Game5S.Services;
using Xamarin.Forms;

namespace Game5S.Features.Main
{
    public class MainPageViewModel : BaseViewModel
    {
        private readonly ICustomPopUpService customPopUpService = new CustomPopUpService();
        private bool popupEnabled;

        public MainPageViewModel()
        {
            SPopup = new Command<string>(async (fila) => await AbrirPopup(fila));
            StartCommand = new Command(Start);
            NavigateInformacion5SViewCommand = new Command(async () => await NavigationService.Instance.PushAsync<ComoPulsarView>());
        }

        public Command<string> SPopup { get; }
        public Command StartCommand { get; }
        public Command NavigateInformacion5SViewCommand { get; }

        /// <summary>
        /// True while the how-to-play screen has never been completed.
        /// </summary>
        public bool PrimerAcceso { get; set; }

        public bool PopupEnabled
        {
            get => popupEnabled;
            set
            {
                popupEnabled = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Row 0 is the 5S header, rows 1 to 5 each S.
        /// </summary>
        private async Task AbrirPopup(string fila)
        {
            // Cleared before opening and set again only in the accept callback, after the popup
            // has closed; no cancel action is passed. Row "2" reads "TituloS2" and "MensajeS2".
            PopupEnabled = false;
            await customPopUpService.OpenPopUpAsync(new CustomPopUpInitializeParameters
            {
                Title = Texto("TituloS" + fila),
                Message = Texto("MensajeS" + fila)
            }, async () =>
            {
                await customPopUpService.ClosePopUpAsync();
                PopupEnabled = true;
            });
        }

        private void Start()
        {
            // IsBusy is checked and set before anything is queued, so a repeated tap cannot queue
            // the phases twice.
            if (IsBusy)
                return;
            IsBusy = true;

            // When PrimerAcceso is set, the how-to-play screen goes ahead of exercise 1.
            if (PrimerAcceso)
                GlobalKeys.GamePhases.Enqueue(new GamePhase { View = new ComoPulsarView() });

            // Views are built in this order: exercise 2 reuses the labels of exercise 1 and the
            // ordered board reads the number that exercise 6 lost.
            GlobalKeys.GamePhases.Enqueue(Fase("1", new Ejercicio1y2View<Ejercicio1ViewModel>(), "#F29100"));
            GlobalKeys.GamePhases.Enqueue(Fase("2", new Ejercicio1y2View<Ejercicio2ViewModel>(), "#E94E1B"));
            GlobalKeys.GamePhases.Enqueue(Fase("3", new Ejercicio3y4View<Ejercicio3ViewModel>(), "#95C11F"));
            GlobalKeys.GamePhases.Enqueue(Fase("4", new Ejercicio3y4View<Ejercicio4ViewModel>(), "#009FE3"));
            GlobalKeys.GamePhases.Enqueue(Fase("5", new Ejercicio5View(), "#662483"));
            GlobalKeys.GamePhases.Enqueue(Fase("6", new Ejercicio6View(), "#E6007E"));
            // The last two phases carry no name, color or messages.
            GlobalKeys.GamePhases.Enqueue(new GamePhase { View = new OrdenadoEjercicio6View() });
            GlobalKeys.GamePhases.Enqueue(new GamePhase { View = new ContactarView() });

            // Called only once every phase is in the queue.
            ManagerJuego.Instance.InitProcess();
        }

        /// <summary>
        /// Phases 1 to 5 end with a message that introduces the next S; phase 6 has none.
        /// </summary>
        private static GamePhase Fase(string name, ContentPage view, string color)
        {
            // Fase("3", view, "#95C11F") gets one message, from key "MensajeFase3" with image
            // source "s3". Fase("6", ...) leaves MessageQueue unset.
            var phase = new GamePhase { Name = name, View = view, ColorProgress = color };
            if (name != "6")
            {
                phase.MessageQueue = new ConcurrentQueue<Mensaje>();
                phase.MessageQueue.Enqueue(new Mensaje { Message = Texto("MensajeFase" + name), ImagenSource = "s" + name });
            }
            return phase;
        }

        /// <summary>
        /// Uses the culture currently set on AppResources.
        /// </summary>
        private static string Texto(string key) => AppResources.ResourceManager.GetString(key, AppResources.Culture);
    }
}
