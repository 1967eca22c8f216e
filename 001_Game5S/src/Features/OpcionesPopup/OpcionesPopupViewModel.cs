/*
 * Reacts to a tapped option button by comparing its text with one localized answer: a match turns
 * the button green, starts the finish callback without awaiting it and closes all open popups,
 * while any other text turns the button red and half transparent and leaves the popup open.
 */
using AsyncAwaitBestPractices;
using AsyncAwaitBestPractices.MVVM;
using Game5S.Base;
using Game5S.Localization;
using Rg.Plugins.Popup.Services;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Game5S.Features.OpcionesPopup
{
  public class OpcionesPopupViewModel : BaseViewModel
  {
    #region Variables-miembro.
    private bool buttonEnabled;
    #endregion
    #region Propiedades.
    public IAsyncCommand<Button> OpcionCommand { get; set; }
    public ManagerJuego.OnFinish OnFinish { get; }
    public bool ButtonEnabled
    {
      get => buttonEnabled;
      set
      {
        buttonEnabled = value;
        OnPropertyChanged(nameof(ButtonEnabled));
      }
    }
    #endregion
    #region Constructor(es).
    public OpcionesPopupViewModel(ManagerJuego.OnFinish onFinish)
    {
      OpcionCommand = new AsyncCommand<Button>(OpcionSelecionada);
      OnFinish = onFinish;
    }
    #endregion
    #region Métodos.
    public async Task OpcionSelecionada(Button opcionseleccionada)
    {
      // The correct option is recognized by the displayed text alone, so it depends on the current
      // localization.
      if (opcionseleccionada.Text == AppResources.Opcion3)
      {
        opcionseleccionada.BackgroundColor = Color.Green;
        opcionseleccionada.TextColor = Color.White;
        // The callback runs without being awaited, so popups close while it is still working.
        OnFinish?.Invoke().SafeFireAndForget();
        await PopupNavigation.Instance.PopAllAsync();
      }
      else
      {
        opcionseleccionada.BackgroundColor = Color.Red;
        opcionseleccionada.TextColor = Color.White;
        // A wrong choice does not disable the button, so it can be tapped again.
        opcionseleccionada.Opacity = 0.50;
      }
    }
    #endregion
  }
}
