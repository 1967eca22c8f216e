/*
 * Backs a message view: SetMessage fills the text and image from a Mensaje, the frame flag follows
 * whether an image was given, and the continue command hands control back through OnFinished.
 */
using Game5S.Base;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Game5S.Features.Message
{
    public class MessageViewViewModel : BaseViewModel
    {
        string imagenSource;
        string messagetxt;
        bool isEnabledFrame;       
        public bool IsEnabledFrame
        {
            get => isEnabledFrame;
            set
            {
                isEnabledFrame = value;
                OnPropertyChanged();
            }
        }
        public string ImagenSource
        {
            get => imagenSource;
            set
            {
                 imagenSource = value;
                 OnPropertyChanged(); 
            }
        }
        public string Messagetxt
        {
            get => messagetxt;
            set
            {
                messagetxt = value;
                OnPropertyChanged();
            }
        }
        public Command ContinueMessageCommand { get; set; }

        public MessageViewViewModel()
        {
            // The command only calls NavigateMessageView, so triggering the bound command and
            // calling the method directly behave the same.
            ContinueMessageCommand = new Command(() => NavigateMessageView());        
        }

        public void SetMessage(Models.Mensaje message) 
        {
            Messagetxt = message.Message;
            ImagenSource = message.ImagenSource;
            // The frame is enabled only when the message carries a non-null image source; a null
            // image leaves it disabled.
            IsEnabledFrame = message.ImagenSource != null;
        }

        public void NavigateMessageView()
        {
            // With no OnFinished handler attached, continuing does nothing.
            OnFinished?.Invoke();
        }
    }
}
