/*
 * Builds a dialog in code: a title, a message and a right-aligned row of buttons inside a styled
 * frame. Its text properties read and write the controls directly. A click only raises Accepted or
 * Cancelled, so closing the dialog is left to whoever set those actions. Neither a background tap
 * nor the back button dismisses it, and the cancel button stays hidden until EnableCancelButton is
 * set.
 */
using System;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Game5S.Controls
{
    /// <summary>
    /// Popup with a title, a message, an accept button and an optional cancel button.
    /// </summary>
    public class CustomPopUp : PopupPage
    {
        private readonly Label titleLabel = new Label();
        private readonly Label messageLabel = new Label();
        private readonly Button acceptedButton = new Button();
        private readonly Button cancelledButton = new Button { IsVisible = false };

        public CustomPopUp()
        {
            // Only its buttons close it; CustomPopUpService pops it in their callbacks.
            CloseWhenBackgroundIsClicked = false;
            // Styles are looked up by key in the application's resources, so those resources must
            // be loaded before any popup is built.
            titleLabel.Style = (Style)Application.Current.Resources["TitleMedium"];
            messageLabel.Style = (Style)Application.Current.Resources["TextLineMedium"];
            // The lambdas read Accepted and Cancelled at click time, so actions assigned after
            // construction still run. A click with no action set does nothing.
            acceptedButton.Clicked += (sender, e) => Accepted?.Invoke();
            cancelledButton.Clicked += (sender, e) => Cancelled?.Invoke();

            // Cancel is placed to the left of accept in the button row.
            Content = new Frame
            {
                Style = (Style)Application.Current.Resources["PopUpFrameStyle"],
                VerticalOptions = LayoutOptions.Center,
                Margin = 20,
                Content = new StackLayout
                {
                    Children =
                    {
                        titleLabel,
                        messageLabel,
                        new StackLayout
                        {
                            Orientation = StackOrientation.Horizontal,
                            HorizontalOptions = LayoutOptions.End,
                            Children = { cancelledButton, acceptedButton }
                        }
                    }
                }
            };
        }

        public string TitleText
        {
            get => titleLabel.Text;
            set => titleLabel.Text = value;
        }

        public string MessageText
        {
            get => messageLabel.Text;
            set => messageLabel.Text = value;
        }

        public string AcceptedText
        {
            get => acceptedButton.Text;
            set => acceptedButton.Text = value;
        }

        public string CancelledText
        {
            get => cancelledButton.Text;
            set => cancelledButton.Text = value;
        }

        public bool EnableCancelButton
        {
            get => cancelledButton.IsVisible;
            set => cancelledButton.IsVisible = value;
        }

        public Action Accepted { get; set; }

        public Action Cancelled { get; set; }

        /// <summary>
        /// Returning true consumes the back button, so the popup stays open until a button callback
        /// closes it.
        /// </summary>
        protected override bool OnBackButtonPressed() => true;
    }
}
