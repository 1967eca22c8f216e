using System;
using System.Threading.Tasks;
using Game5S.Common;
using Game5S.Controls;
using Game5S.Features.ComoPulsar;
using Game5S.Features.Main;
using Game5S.Features.OrdenadoEjercicio6;
using Game5S.Helpers.Extensions;
using Game5S.Models;
using Game5S.Services;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace Game5S.Tests
{
    public class MenuTests
    {
        /// <summary>
        /// Numbers 6 and 9 are named with a trailing dot, so their tap commands read "tap 6." and
        /// "tap 9."; any other number is its plain digits, e.g. 12 gives "12".
        /// </summary>
        static string Shown(int number) => number == 6 || number == 9 ? number + "." : number.ToString();

        [Fact]
        public void StartFadesTheSplashIntoTheMenuAndResetsTheRound()
        {
            // Assert.Empty throws on null, so clearing Entries first makes the later check prove
            // that starting the app sets it to a new empty collection.
            GlobalKeys.Entries = null;
            var phone = new Phone();

            var screen = phone.Screen();
            Assert.Contains("Juego 5S", screen);
            Assert.Contains("[Practicar]", screen);
            var menu = Assert.IsType<MainPage>(phone.Host.TopPage);
            // Just after start the menu grid is still transparent; after three seconds it must be
            // fully shown and the splash grid fully hidden.
            Assert.Equal(0, menu.FindByName<Grid>("Pantalla").Opacity);
            phone.Do("wait 3");
            Assert.Equal(1, menu.FindByName<Grid>("Pantalla").Opacity);
            Assert.Equal(0, menu.FindByName<Grid>("SplashGrid").Opacity);
            var viewModel = (MainPageViewModel)menu.BindingContext;
            Assert.True(viewModel.PrimerAcceso);
            Assert.True(viewModel.PopupEnabled);
            Assert.Empty(GlobalKeys.GamePhases);
            Assert.Empty(GlobalKeys.Entries);
            Assert.Empty(phone.Host.Errors);
        }

        [Fact]
        public void EachRowOpensItsOwnPopupThatOnlyAceptarCloses()
        {
            var phone = new Phone();
            phone.Do("wait 3");
            var viewModel = (MainPageViewModel)phone.Host.TopPage.BindingContext;
            // Parallel arrays: the same index picks the tap target and the title its popup must
            // show.
            var rows = new[] { "cabecera", "s1", "s2", "s3", "s4", "s5" };
            var titles = new[] { "El método 5S", "1ªS Seiri: Clasificar", "2ªS Seiton: Ordenar", "3ªS Seiso: Limpiar", "4ªS Seiketsu: Estandarizar", "5ªS Shitsuke: Disciplina" };

            for (int row = 0; row < rows.Length; row++)
            {
                phone.Do("tap " + rows[row]);
                var popup = Assert.IsType<CustomPopUp>(Assert.Single(PopupNavigation.Instance.PopupStack));
                Assert.Equal(titles[row], popup.TitleText);
                Assert.False(string.IsNullOrEmpty(popup.MessageText));
                Assert.False(viewModel.PopupEnabled);

                // Back must leave that same single popup open; only Aceptar empties the stack and
                // turns PopupEnabled on again.
                phone.Do("back");
                Assert.Same(popup, Assert.Single(PopupNavigation.Instance.PopupStack));
                phone.Do("tap Aceptar");
                Assert.Empty(PopupNavigation.Instance.PopupStack);
                Assert.True(viewModel.PopupEnabled);
            }
            Assert.Empty(phone.Host.Errors);
        }

        [Fact]
        public async Task ASecondPopupRequestIsDroppedWhileOneIsOpen()
        {
            var phone = new Phone();
            phone.Do("wait 3", "tap s1");

            // The second request comes while the s1 popup is open, and the stack must still hold
            // only the s1 popup.
            await new CustomPopUpService().OpenPopUpAsync(new CustomPopUpInitializeParameters { Title = "Otro" }, () => { });

            var popup = Assert.IsType<CustomPopUp>(Assert.Single(PopupNavigation.Instance.PopupStack));
            Assert.Equal("1ªS Seiri: Clasificar", popup.TitleText);
        }

        [Fact]
        public void TutorialMarksTheAppInfoSeenOnlyWhenTappedInOrder()
        {
            var phone = new Phone();
            phone.Do("wait 3", "tap InfoIcon");
            var tutorial = (ComoPulsarViewViewModel)Assert.IsType<ComoPulsarView>(phone.Host.TopPage).BindingContext;

            // Tapping the larger number first must not mark the smaller one as tapped.
            // IsAppInfoShowedKey is written only after menor and then mayor, in that order.
            phone.Do("tap " + Shown(tutorial.mayor));
            Assert.False(tutorial.menorpulsado);
            phone.Do("tap " + Shown(tutorial.menor));
            Assert.True(tutorial.menorpulsado);
            Assert.False(Preferences.ContainsKey(GlobalKeys.IsAppInfoShowedKey));
            phone.Do("tap " + Shown(tutorial.mayor));
            Assert.True(Preferences.ContainsKey(GlobalKeys.IsAppInfoShowedKey));

            phone.Do("tap Volver");
            Assert.IsType<MainPage>(phone.Host.TopPage);
            // A new Phone on the same data folder reads the stored key, so the menu of the second
            // start has PrimerAcceso false.
            var restarted = new Phone(phone.DataFolder);
            Assert.False(((MainPageViewModel)restarted.Host.TopPage.BindingContext).PrimerAcceso);
        }

        [Fact]
        public void BackOnAGameScreenAsksBeforeReturningToTheMenu()
        {
            var phone = new Phone();
            // Back on the page opened by Practicar prints the confirm alert. "no" keeps the page
            // and "yes" returns to the menu.
            phone.Do("wait 3", "tap Practicar", "back");
            Assert.Contains("ALERT Volver al inicio", phone.Output.ToString());

            phone.Do("no");
            Assert.IsType<ComoPulsarView>(phone.Host.TopPage);
            phone.Do("back", "yes");
            Assert.IsType<MainPage>(phone.Host.TopPage);

            // The board is pushed straight through NavigationService, outside any round. Leaving
            // it must stop its timer, and six more seconds must bring no popup.
            var board = new OrdenadoEjercicio6View();
            NavigationService.Instance.PushAsyncPage(board).Wait();
            phone.Do("back", "yes");
            Assert.IsType<MainPage>(phone.Host.TopPage);
            Assert.False(((OrdenadoEjercicio6ViewModel)board.BindingContext).timer.Enabled);
            phone.Do("wait 6");
            Assert.Empty(PopupNavigation.Instance.PopupStack);
            Assert.Empty(phone.Host.Errors);
        }

        [Fact]
        public void AMissingTranslationKeyThrows()
        {
            // An unknown key makes ProvideValue throw ArgumentException rather than return text.
            Assert.Throws<ArgumentException>(() => new TranslateExtension { Text = "NoExiste" }.ProvideValue(null));
        }
    }
}
