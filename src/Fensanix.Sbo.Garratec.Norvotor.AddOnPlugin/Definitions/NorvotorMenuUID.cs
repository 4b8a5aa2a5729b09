/*
 * Defines constant menu identifiers for counting locations and for duplicating a count row.
 */
namespace Fensanix.Sbo.Garratec.Norvotor.AddOnPlugin.Definitions
{
    public static class NorvotorMenuUID
    {
        public const string COUNT_LOCATIONS = "MER_COUNT_LOCATIONS";
        public const string DUPLICATE_COUNT_ROW = "MER_DUPL_COUNT_ROW";
    }
}
