/*
 * A plain, settable holder for a latitude, a longitude and a validity flag.
 */
namespace Braroro.Elvovia.TC.Libs.Abstractions.SpatialReference
{
    public class GeographyPoint
    {
        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public bool IsValid { get; set; }
    }
}
