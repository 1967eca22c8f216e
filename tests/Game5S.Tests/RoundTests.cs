using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using Game5S.Base;
using Game5S.Common;
using Game5S.Features;
using Game5S.Features.ComoPulsar;
using Game5S.Features.Contactar;
using Game5S.Features.Ejercicio1y2;
using Game5S.Features.Ejercicio3y4;
using Game5S.Features.Ejercicio5;
using Game5S.Features.Ejercicio6;
using Game5S.Features.ExplicacionEjercicio;
using Game5S.Features.Main;
using Game5S.Features.Message;
using Game5S.Features.OpcionesPopup;
using Game5S.Features.OrdenadoEjercicio6;
using Game5S.Models;
using Game5S.Services;
using Xamarin.Forms;
using Xunit;

namespace Game5S.Tests
{
    public class RoundTests
    {
        /// <summary>
        /// Numbers 6 and 9 get a trailing dot in their tap command, e.g. "6.", and any other number
        /// is its plain digits.
        /// </summary>
        static string Shown(int number) => number == 6 || number == 9 ? number + "." : number.ToString();

        [Fact]
        public void PracticarRunsEveryPhaseInOrderBackToTheMenu()
        {
            var phone = new Phone();
            phone.Do("wait 3", "tap Practicar");
            var tutorial = (ComoPulsarViewViewModel)Assert.IsType<ComoPulsarView>(phone.Host.TopPage).BindingContext;
            // Tapping the smaller and then the larger number ends the tutorial, and the first
            // explanation page then comes up.
            phone.Do("tap " + Shown(tutorial.menor), "tap " + Shown(tutorial.mayor));

            // Expected board type for each phase index: phases 0 and 1 share Ejercicio1y2View and
            // phases 2 and 3 share Ejercicio3y4View, each time with a different view model.
            var boards = new[]
            {
                typeof(Ejercicio1y2View<Ejercicio1ViewModel>), typeof(Ejercicio1y2View<Ejercicio2ViewModel>),
                typeof(Ejercicio3y4View<Ejercicio3ViewModel>), typeof(Ejercicio3y4View<Ejercicio4ViewModel>),
                typeof(Ejercicio5View), typeof(Ejercicio6View)
            };
            for (int phase = 0; phase < boards.Length; phase++)
            {
                var explanation = Assert.IsType<ExplicacionEjercicioView>(phone.Host.TopPage);
                // Explanation names count from 1, so phase 0 shows "1" and phase 5 shows "6".
                Assert.Equal((phase + 1).ToString(), ((ExplicacionEjercicioViewModel)explanation.BindingContext).Name);
                phone.Do("tap Start!", "tap 20");
                Assert.IsType(boards[phase], phone.Host.TopPage);

                // Tapping every entry of Caracteres_pulsar in its stored order finishes a board.
                // After boards 0 to 4 a MessageViewFixed appears and Continuar moves on. After the
                // sixth board the ordering board comes next with no message.
                foreach (var number in GlobalKeys.Caracteres_pulsar)
                {
                    phone.Do("tap " + number);
                }
                if (phase < 5)
                {
                    Assert.IsType<MessageViewFixed>(phone.Host.TopPage);
                    phone.Do("tap Continuar");
                }
            }

            Assert.IsType<OrdenadoEjercicio6View>(phone.Host.TopPage);
            // By then the chart entries are six, labelled Inicio and 1ªS to 5ªS in that order.
            Assert.Equal(new[] { "Inicio", "1ªS", "2ªS", "3ªS", "4ªS", "5ªS" }, GlobalKeys.Entries.Select(e => e.Label));
            foreach (var number in GlobalKeys.Caracteres_pulsar)
            {
                phone.Do("tap " + number);
            }
            // Five seconds after the ordering board is finished the quiz page is on top. A wrong
            // answer turns its button red and keeps the same page; the right one opens the contact
            // page.
            phone.Do("wait 5");
            var quiz = Assert.IsType<OpcionesPopupView>(phone.Host.TopPage);
            phone.Do("wait 2", "tap Porque hay menos números");
            Assert.Same(quiz, phone.Host.TopPage);
            Assert.Equal(Color.Red, quiz.FindByName<Button>("botonOP1").BackgroundColor);

            phone.Do("tap Porque los números están ordenados");
            Assert.IsType<ContactarView>(phone.Host.TopPage);
            var handedToThePhone = new StringWriter();
            var console = Console.Out;
            Console.SetOut(handedToThePhone);
            try
            {
                phone.Do("tap Descubre más sobre el método 5S en nuestra web", "tap correo", "tap shareIcon");
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("[browser] opens " + GlobalKeys.PaginaWeb, handedToThePhone.ToString());
            Assert.Contains("[e-mail] to " + GlobalKeys.EmailContacto, handedToThePhone.ToString());
            // The share line must end with the web address; its dots are escaped so the pattern
            // matches them literally.
            Assert.Matches(@"\[share\] .+: .+ " + GlobalKeys.PaginaWeb.Replace(".", @"\."), handedToThePhone.ToString());
            phone.Do("tap Continuar");
            Assert.IsType<MainPage>(phone.Host.TopPage);
            Assert.Empty(phone.Host.Errors);
        }
    
        [Fact]
        public void BoardClocksTickOnTheMainThreadAndTheQuizOpensAtFiveSeconds()
        {
            var phone = new Phone();
            phone.Do("wait 3");
            var ticksOffTheMainThread = 0;
            // Counts PropertyChanged events raised while Device.IsInvokeRequired is true, that is,
            // off the main thread. Each board gets 1.5 seconds after its push, and the last,
            // OrdenadoEjercicio6View, has 1.5 + 4 = 5.5 seconds before the quiz check.
            foreach (var board in new ContentPage[] { new Ejercicio1y2View<Ejercicio1ViewModel>(), new Ejercicio3y4View<Ejercicio3ViewModel>(), new OrdenadoEjercicio6View() })
            {
                ((BaseViewModel)board.BindingContext).PropertyChanged += (sender, e) => ticksOffTheMainThread += Device.IsInvokeRequired ? 1 : 0;
                NavigationService.Instance.PushAsyncPage(board).Wait();
                phone.Do("wait 1.5");
            }
            phone.Do("wait 4");

            Assert.IsType<OpcionesPopupView>(phone.Host.TopPage);
            Assert.Equal(0, ticksOffTheMainThread);
            Assert.Empty(phone.Host.Errors);
        }

        [Fact]
        public void APhaseWhoseMessageQueueIsEmptyGoesOnToTheNextPhase()
        {
            var phone = new Phone();
            phone.Do("wait 3");
            // Three phases are queued by hand: one with only an empty message queue, board 5 with
            // an empty queue, and the contact page. Wait blocks until InitProcess has run on the
            // main thread. After Start! and all taps, the contact page must be on top.
            GlobalKeys.GamePhases.Enqueue(new GamePhase { MessageQueue = new ConcurrentQueue<Mensaje>() });
            GlobalKeys.GamePhases.Enqueue(new GamePhase { Name = "5", View = new Ejercicio5View(), ColorProgress = "#662483", MessageQueue = new ConcurrentQueue<Mensaje>() });
            GlobalKeys.GamePhases.Enqueue(new GamePhase { View = new ContactarView() });
            Device.InvokeOnMainThreadAsync(ManagerJuego.Instance.InitProcess).Wait();
            phone.Do("tap Start!");
            foreach (var number in GlobalKeys.Caracteres_pulsar)
            {
                phone.Do("tap " + number);
            }

            Assert.IsType<ContactarView>(phone.Host.TopPage);
        }
    }
}
