/*
 * Holds the user permission code for counting locations as a constant string.
 */
namespace Fensanix.Sbo.Garratec.Norvotor.AddOnPlugin.Definitions
{
    public static class NorvotorUserPermissionCodes
    {
        public const string COUNT_LOCATIONS = "PMX_M_CL";
    }
}
