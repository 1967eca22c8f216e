/*
 * Text settings for a custom popup; CustomPopUpService replaces null button texts with localized
 * defaults.
 */
namespace Game5S.Models
{
    public class CustomPopUpInitializeParameters
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string AcceptedText { get; set; }
        public string CancelledText { get; set; } 
    }
}
