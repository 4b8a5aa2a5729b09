/*
 * Parameter codes for the pick list robot extension. Program joins each one to the extension code
 * with a dot to form the parameter code, and also passes it bare as the general parameter code, so
 * two equal values here would yield the same parameter code.
 */
namespace Fensanix.Sbo.Garratec.Norvotor.BusinessObjects.Definitions
{
    public static class PmxExtensionParameterCodesNorvotor
    {
        public const string PICKLIST_ROBOT_VIEW_SALES_ORDERS_FOR_PROPOSALS = "PLRB_VSP";
        public const string PICKLIST_ROBOT_VIEW_SALES_ORDERS_FOR_PROPOSALS_ORDER_BY = "PLRB_VSO";
        public const string PICKLIST_ROBOT_VIEW_SALES_ORDER_LINES_TO_CLOSE = "PLRB_VSC";
        public const string PICKLIST_ROBOT_MAIL_RECIPIENTS = "PLRB_MR";
        public const string PICKLIST_ROBOT_MAIL_HOST = "PLRB_MH";
        public const string PICKLIST_ROBOT_MAIL_SENT_FROM = "PLRB_MSF";
        public const string PICKLIST_ROBOT_VIEW_FOR_MAILS = "PLRB_VM";
        public const string PICKLIST_ROBOT_MAIL_USERNAME = "PLRB_MUN";
        public const string PICKLIST_ROBOT_MAIL_PASSWORD = "PLRB_MPW";
    }
}
