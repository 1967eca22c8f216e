// Stand-in for the FFImageLoading.Forms package (not served here): a CachedImage is a plain
// Xamarin.Forms Image that keeps the loading options the views set.
using System.Collections.Generic;
using Xamarin.Forms;

namespace FFImageLoading.Forms
{
    public class CachedImage : Image
    {
        public bool DownsampleToViewSize { get; set; }

        public bool BitmapOptimizations { get; set; }

        public List<object> Transformations { get; } = new List<object>();
    }
}
