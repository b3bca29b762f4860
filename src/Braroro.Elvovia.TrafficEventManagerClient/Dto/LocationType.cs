/*
 * Three location kinds numbered from one, so a default zero matches no member.
 */
namespace TrafficEventManagerClient.Dto
{
    public enum LocationType
    {
        Arcs = 1,
        Geometry = 2,
        Area = 3
    }
}
