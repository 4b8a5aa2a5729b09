/*
 * Code under which Program registers the pick list robot extension and all its parameters.
 */
namespace Fensanix.Sbo.Garratec.Norvotor.BusinessObjects.Definitions
{
    public static class PmxExtensionCodesNorvotor
    {
        public const string PICKLIST_ROBOT = "MEF_PLRB";
    }
}
