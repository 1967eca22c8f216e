// Stand-in for the FFImageLoading.Transformations package (not served here): the settings of a
// rounded-corner transformation, kept for the image that lists it.
namespace FFImageLoading.Transformations
{
    public class RoundedTransformation
    {
        public string BorderHexColor { get; set; }

        public double BorderSize { get; set; }

        public double Radius { get; set; }

        public double CropHeightRatio { get; set; }

        public double CropWidthRatio { get; set; }
    }
}
