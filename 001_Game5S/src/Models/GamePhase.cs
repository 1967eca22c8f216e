/*
 * One game phase: an optional explanation name, an optional exercise page, an optional message
 * queue, and a color string parsed for its chart entry.
 */
using System.Collections.Concurrent;
using Xamarin.Forms;

namespace Game5S.Models
{
    public class GamePhase
    {
        public string Name { get; set; }
        public ContentPage View { get; set; }
        public ConcurrentQueue<Mensaje> MessageQueue { get; set; }
        public string ColorProgress { get; set; }
    }
}
