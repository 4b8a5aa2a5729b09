/*
 * Defines the form type identifiers for the route planning and location counting forms as constant
 * strings.
 */
namespace Fensanix.Sbo.Garratec.Norvotor.AddOnPlugin.Definitions
{
    public static class NorvotorFormType
    {
        public const string NORVOTOR_ROUTE_PLANNING = @"MER_0001";
        public const string NORVOTOR_COUNT_LOCATIONS = @"MER_0002";
    }
}
