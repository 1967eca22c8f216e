// Stand-in for the Microcharts package (not served here): one value of a chart with its colour
// and labels.
using SkiaSharp;

namespace Microcharts
{
    public class Entry
    {
        public Entry(float value)
        {
            Value = value;
        }

        public float Value { get; }

        public SKColor Color { get; set; }

        public string Label { get; set; }

        public string ValueLabel { get; set; }
    }
}
