/*
 * Text and image source for one message, passed to MessageViewFixed.
 */
namespace Game5S.Models
{
    public class Mensaje
    {
        public string Message { get; set; }
        public string ImagenSource { get; set; }
    }
}
