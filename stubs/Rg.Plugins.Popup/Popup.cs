// Stand-in for the Rg.Plugins.Popup package (not served here): popup pages shown over the app's
// pages, kept on a stack that is pushed and popped with their appearing and disappearing.
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Enums
{
    /// <summary>
    /// Only Left and Right are declared here; the real plugin's MoveAnimationOptions also has
    /// Center, Top and Bottom.
    /// </summary>
    public enum MoveAnimationOptions
    {
        Left,
        Right
    }
}

namespace Rg.Plugins.Popup.Animations
{
    public class ScaleAnimation
    {
        public Enums.MoveAnimationOptions PositionIn { get; set; }

        public Enums.MoveAnimationOptions PositionOut { get; set; }
    }
}

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        public bool CloseWhenBackgroundIsClicked { get; set; } = true;

        public ScaleAnimation Animation { get; set; }
    }
}

namespace Rg.Plugins.Popup.Services
{
    public class PopupNavigation
    {
        readonly List<PopupPage> popupStack = new List<PopupPage>();

        public static PopupNavigation Instance { get; } = new PopupNavigation();

        public IReadOnlyList<PopupPage> PopupStack => popupStack;

        /// <summary>
        /// The animate argument is ignored, so pages appear and go at once; the real plugin runs
        /// the page's animation when it is true.
        /// </summary>
        public Task PushAsync(PopupPage page, bool animate = true)
        {
            return Device.InvokeOnMainThreadAsync(() =>
            {
                // The popup navigates the stack of the page it covers.
                page.Parent = Application.Current.MainPage;
                popupStack.Add(page);
                page.SendAppearing();
            });
        }

        public Task PopAsync(bool animate = true)
        {
            return Device.InvokeOnMainThreadAsync(() =>
            {
                if (popupStack.Count > 0)
                {
                    Remove(popupStack[popupStack.Count - 1]);
                }
            });
        }

        public Task PopAllAsync(bool animate = true)
        {
            return Device.InvokeOnMainThreadAsync(() =>
            {
                while (popupStack.Count > 0)
                {
                    Remove(popupStack[popupStack.Count - 1]);
                }
            });
        }

        void Remove(PopupPage page)
        {
            popupStack.Remove(page);
            page.SendDisappearing();
            page.Parent = null;
        }
    }
}
