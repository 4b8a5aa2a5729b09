/*
 * Prepares the company database for the Norvotor pick list robot in two steps, each inside its own
 * transaction scope that is completed only after every call in it has returned. First it reads SQL
 * scripts embedded in the assembly that defines SboCommands and runs one table script and seven
 * view scripts on a plain SQL connection. Then, on an Sbo connection built from the same
 * connection string, it registers a user table and object, adds a user field to OSHP, and
 * registers the robot extension with nine parameters. Three of those parameters default to names
 * that match view scripts run in the first step.
 */
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.Attributes;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Convertors;
using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Foundation.Resources;
using Fensanix.Sbo.Garratec.Data.BusinessObjects.Definitions;
using Fensanix.Sbo.Garratec.Data.Generators;
using Fensanix.Sbo.Garratec.Data.Providers;
using Fensanix.Sbo.Garratec.Norvotor;
using Fensanix.Sbo.Garratec.Norvotor.BusinessObjects;
using Fensanix.Sbo.Garratec.Norvotor.BusinessObjects.Definitions;
using Fensanix.Sbo.Garratec.Norvotor.BusinessObjects.Definitions.Tables;
using Fensanix.Sbo.Garratec.Norvotor.ViewObjects.Definitions.Views;
using Fensanix.Sbo.Garratec.Norvotor.Generators.PickListRobot;
using System;
using System.Data.SqlClient;
using System.Reflection;
using System.Transactions;

namespace AddUpdateData
{
    class Program
    {
        /// <summary>
        /// Read by both steps: RunTableOrViewSqlScripts opens a PmxDbConnectionSql with it, and
        /// Main opens an SboConnection with it.
        /// </summary>
        private static string CONNECTION_STRING =
            "Server=sqlserver.example;CompanyDB=SBODemo_US_53;ExtraDb=PMX_SBODemo_US_53;UseTrusted=False;DbUserName=sa;DbPassword=<db-password>;UserName=manager;Password=<password>;Pooling=True;MinPoolSize=2;MaxPoolSize=10;ServerType=MSSQL2008;DBCultureInfo=en-US;LicenseServer=localhost:30000";

        /// <summary>
        /// In a static field initializer GetCurrentMethod returns the type initializer of Program,
        /// so DeclaringType is Program and the logger is named after it; this logger is handed to
        /// every script run.
        /// </summary>
        private static readonly ILog s_log = LogProvider.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The scripts' scope is completed and disposed before the second scope is created, so the
        /// scripts and the registrations are separate units of work.
        /// </summary>
        static void Main(string[] args)
        {
            // insert tables and views needed for DB update
            RunTableOrViewSqlScripts();

            //Records updates
            using (var transactionScope = PmxDbConnection.GetNewTransactionScope())
            using (var sboConnection = new SboConnection(CONNECTION_STRING))
            {
                //open connection to database
                sboConnection.Open();
                Console.WriteLine("Connection is open to database");
                // Every table, object, extension and parameter registration below goes through
                // this one updater on the open connection.
                var updater = new PmxDbVersionUpdaterProvider(sboConnection);

                // The same type is passed twice: its SboTableDefinition attribute describes
                // @PMX_MEF_ALUOM2 as a master table, and its SboUserDefinedObject attribute
                // declares an object on that same name; the table call is made first.
                updater.AddUpdateUserDefinedTable(typeof(PmxAllowedUsersUpdateUom2));
                updater.AddUpdateUserDefinedObject(typeof(PmxAllowedUsersUpdateUom2));

                var updSbo = new SboUserFieldMDProvider(sboConnection);

                // Builds the field from the ShowInLoadBuilder constants: the name PMX_M_SILB
                // without the U_ prefix, Alpha of size 1 with no subtype, mapped through
                // SboBooleanConvertor, mandatory, not nullable, and with "Y" as its default.
                var definition = new SboColumnDefinitionAttribute(PmxShippingTypeNorvotorTable.Columns.ShowInLoadBuilder.NAME_WITHOUT_U_,
                    PmxShippingTypeNorvotorTable.Columns.ShowInLoadBuilder.DESCR,
                    PmxShippingTypeNorvotorTable.Columns.ShowInLoadBuilder.TYPE, PmxShippingTypeNorvotorTable.Columns.ShowInLoadBuilder.SIZE,
                    PmxShippingTypeNorvotorTable.Columns.ShowInLoadBuilder.SUB_TYPE)
                {
                    SboBOColumnConverterType = typeof(SboBooleanConvertor),
                    IsMandatory = true,
                    CanBeNull = false,
                    DefaultValue = "Y"
                };
                // The field goes onto table OSHP, where its full column name is U_PMX_M_SILB, as
                // ShowInLoadBuilder.NAME records.
                updSbo.AddUpdateUserfield("OSHP", definition);

                //pick list robot logs & extension
                updater.AddUpdateExtension(PmxExtensionCodesNorvotor.PICKLIST_ROBOT, "Norvotor Pick List robot", typeof(PickListRobot), "PLRBT");
                AddUpdateExtensionParameters_PickListRobot(updater);

                // Reached only when every registration above returned without an exception;
                // otherwise the scope is disposed without being completed.
                transactionScope.Complete();
            }
            
        }

        /// <summary>
        /// Registers nine parameters: eight use the string convertor, and the mail password uses
        /// the password convertor. Each code is the extension code, a dot and the parameter code,
        /// so the first is "MEF_PLRB.PLRB_VSP". The bare parameter code is also passed as the
        /// general parameter code.
        /// </summary>
        private static void AddUpdateExtensionParameters_PickListRobot(PmxDbVersionUpdaterProvider updateProv)
        {
            AddUpdateStringExtensionParameterString_PickListRobot(updateProv, PmxExtensionCodesNorvotor.PICKLIST_ROBOT + "." + PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_VIEW_SALES_ORDERS_FOR_PROPOSALS,
                "View of Sales Orders for creating Picklist Proposals",
                "PMX_MEF_SALES_ORDERS_FOR_PROPOSALS", PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_VIEW_SALES_ORDERS_FOR_PROPOSALS);

            // The default is built from the view's column constants and gives
            // "SalesOrderDocDueDate, SalesOrderDocEntry", so renaming either constant changes the
            // registered value.
            AddUpdateStringExtensionParameterString_PickListRobot(updateProv, PmxExtensionCodesNorvotor.PICKLIST_ROBOT + "." + PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_VIEW_SALES_ORDERS_FOR_PROPOSALS_ORDER_BY,
                "View of Sales Orders for creating Picklist Proposals Order By",
                $"{PmxNorvotorSalesOrdersForProposal.Columns.SalesOrderDocDueDate.NAME}, {PmxNorvotorSalesOrdersForProposal.Columns.SalesOrderDocEntry.NAME}", PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_VIEW_SALES_ORDERS_FOR_PROPOSALS_ORDER_BY);

            AddUpdateStringExtensionParameterString_PickListRobot(updateProv, PmxExtensionCodesNorvotor.PICKLIST_ROBOT + "." + PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_VIEW_SALES_ORDER_LINES_TO_CLOSE,
                "View of Sales Orders to close",
                "PMX_MEF_SALES_ORDER_LINES_TO_CLOSE", PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_VIEW_SALES_ORDER_LINES_TO_CLOSE);

            //Mail recipients
            AddUpdateStringExtensionParameterString_PickListRobot(updateProv, PmxExtensionCodesNorvotor.PICKLIST_ROBOT + "." + PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_MAIL_RECIPIENTS,
                "Mail recipients",
                "sales@customer.example;user1@customer.example;user2@customer.example", PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_MAIL_RECIPIENTS);

            // Host, sender, username and password get null as their default, unlike the view names
            // and the recipients.
            AddUpdateStringExtensionParameterString_PickListRobot(updateProv, PmxExtensionCodesNorvotor.PICKLIST_ROBOT + "." + PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_MAIL_HOST,
                "Mail host", null, PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_MAIL_HOST);

            AddUpdateStringExtensionParameterString_PickListRobot(updateProv, PmxExtensionCodesNorvotor.PICKLIST_ROBOT + "." + PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_MAIL_SENT_FROM,
                "Mail sent from", null, PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_MAIL_SENT_FROM);

            AddUpdateStringExtensionParameterString_PickListRobot(updateProv, PmxExtensionCodesNorvotor.PICKLIST_ROBOT + "." + PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_VIEW_FOR_MAILS,
                "View for mails", "PMX_MEF_REPORT_FOR_MAIL", PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_VIEW_FOR_MAILS);

            AddUpdateStringExtensionParameterString_PickListRobot(updateProv, PmxExtensionCodesNorvotor.PICKLIST_ROBOT + "." + PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_MAIL_USERNAME,
                "Mail username", null, PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_MAIL_USERNAME);

            // This is the only parameter routed through the CONVPW convertor code instead of
            // CONVSTR.
            AddUpdateStringExtensionParameterPassword_PickListRobot(updateProv, PmxExtensionCodesNorvotor.PICKLIST_ROBOT + "." + PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_MAIL_PASSWORD,
                "Mail password", null, PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_MAIL_PASSWORD);
        }
        private static void AddUpdateStringExtensionParameterString_PickListRobot(PmxDbVersionUpdaterProvider updateProv,
            string code, string name, string defaultValue, string generalParameterCode)
        {
            AddUpdateStringExtensionParameter_PickListRobot(updateProv, code, name, "CONVSTR", defaultValue, generalParameterCode);
        }

        private static void AddUpdateStringExtensionParameterPassword_PickListRobot(PmxDbVersionUpdaterProvider updateProv,
            string code, string name, string defaultValue, string generalParameterCode)
        {
            AddUpdateStringExtensionParameter_PickListRobot(updateProv, code, name, "CONVPW", defaultValue, generalParameterCode);
        }
        /// <summary>
        /// Common path for both wrappers. It ties the parameter to the PICKLIST_ROBOT extension and
        /// passes the literal 0 unchanged for every parameter, along with generalParameterCode,
        /// which appears twice in the argument list.
        /// </summary>
        private static void AddUpdateStringExtensionParameter_PickListRobot(PmxDbVersionUpdaterProvider updateProv,
            string code, string name, string convertorCode, string defaultValue, string generalParameterCode)
        {
            updateProv.AddUpdateExtensionParameter(code, name, PmxExtensionCodesNorvotor.PICKLIST_ROBOT, convertorCode, defaultValue, generalParameterCode, 0, generalParameterCode);
        }

        /// <summary>
        /// Opens its own transaction scope and SQL connection and runs the table script, then the
        /// seven view scripts, in the listed order; the scope is completed only if none of them
        /// threw.
        /// </summary>
        private static void RunTableOrViewSqlScripts()
        {
            using (var transactionScope = PmxDbConnection.GetNewTransactionScope())
            {
                using (var conn = new PmxDbConnectionSql(CONNECTION_STRING))
                {
                    //open connection to database
                    conn.Open();

                    Console.WriteLine("Tables");
                    // The script name comes from the table constant, so it resolves to
                    // "PMX_M_PRLO.sql" under the Tables folder.
                    RunTableOrViewSqlScript(PmxPickListRobotLogNorvotorTable.NAME + ".sql", conn, false);

                    Console.WriteLine("Views");
                    // View scripts are named literally; the first three match the default values
                    // of the view parameters registered in Main.
                    RunTableOrViewSqlScript("PMX_MEF_SALES_ORDERS_FOR_PROPOSALS.sql", conn, true);
                    RunTableOrViewSqlScript("PMX_MEF_SALES_ORDER_LINES_TO_CLOSE.sql", conn, true);
                    RunTableOrViewSqlScript("PMX_MEF_REPORT_FOR_MAIL.sql", conn, true);
                    RunTableOrViewSqlScript("PMX_MEF_OPEN_ROUTES.sql", conn, true);
                    RunTableOrViewSqlScript("PMX_MEF_LOAD_BUILDER_DOCUMENTS.sql", conn, true);
                    RunTableOrViewSqlScript("PMX_MEF_ROUTE_LINES_WITH_DETAILS.sql", conn, true);
                    RunTableOrViewSqlScript("PMX_MEF_PICKLISTS_AND_PROPOSALS_WITHOUT_ROUTE.sql", conn, true);
                }

                transactionScope.Complete();
            }
        }

        /// <summary>
        /// Despite its name, tableScript also carries view file names. The resource name is a fixed
        /// prefix, a Views or Tables segment and the file name; for example, isView true with
        /// "PMX_MEF_OPEN_ROUTES.sql" gives
        /// "Fensanix.Sbo.Garratec.Norvotor.Scripts.Views.PMX_MEF_OPEN_ROUTES.sql". The text is read
        /// from the assembly that defines SboCommands and run on conn with the class logger.
        /// </summary>
        private static void RunTableOrViewSqlScript(string tableScript, PmxDbConnection conn, bool isView)
        {
            string tableSql = ResourceHelper.ReadResourceContentAsString(Assembly.GetAssembly(typeof(SboCommands)),
                "Fensanix.Sbo.Garratec.Norvotor.Scripts." + (isView ? "Views." : "Tables.") + tableScript);

            SboRecordsetHelper.RunSqlScript(s_log, tableSql, conn);
        }
    }
    
}
