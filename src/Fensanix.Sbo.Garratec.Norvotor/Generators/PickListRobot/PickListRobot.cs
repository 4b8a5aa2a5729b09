/*
 * Runs an unattended pick-list job in three stages: it closes sales order lines chosen by a
 * configured view, generates pick list proposals for sales orders chosen by another view, and
 * mails a CSV report of what changed. PerformPickListRobot drives the sequence. It takes a report
 * snapshot before and after proposal generation and keeps only the rows for the selected sales
 * orders in both. Each action is written to a robot log table, tagged with a run number one above
 * the stored maximum and with manual or automatic mode. The run number, mode, run times and both
 * report tables are instance fields set during a run and read by the mail step, so the stages must
 * run in this order. Each stage catches and logs its own failure, so later stages still run.
 */
namespace Fensanix.Sbo.Garratec.Norvotor.Generators.PickListRobot
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data;
    using System.Linq;
    using System.Net;
    using System.Net.Mail;
    using System.Reflection;
    using System.Text;
    using System.Transactions;
    using Fensanix.Foundation.Collections;
    using Fensanix.Foundation.Data;
    using Fensanix.Foundation.Data.Sbo;
    using Fensanix.Foundation.Data.Sbo.BusinessObjects;
    using Fensanix.Foundation.Data.Sbo.BusinessObjects.Definitions;
    using Fensanix.Foundation.Data.Sbo.DataObjects;
    using Fensanix.Foundation.Data.Sbo.Providers;
    using Fensanix.Foundation.Data.Sbo.Utilities;
    using Fensanix.Foundation.Diagnostics;
    using Fensanix.Sbo.Garratec.Data.BusinessObjects;
    using Fensanix.Sbo.Garratec.Data.Generators.PickListRobot;
    using Fensanix.Sbo.Garratec.Data.Providers;
    using Fensanix.Sbo.Garratec.Norvotor.BusinessObjects.Definitions;
    using Fensanix.Sbo.Garratec.Norvotor.Providers;
    using SAPbobsCOM;

    /// <summary>
    /// Provider bound to an SBO connection (this.Connection). That connection is used for the
    /// run-number query, the proposal transaction and the sales order selection queries, while
    /// sales order reads and the report queries also open separate connections.
    /// </summary>
    public class PickListRobot : Foundation.Data.Sbo.Providers.SboProvider, IPickListRobot
    {
        /// <summary>
        /// Parameter codes for this extension; every parameter code is the extension code plus a
        /// dot plus a suffix.
        /// </summary>
        public static class IDs
        {
            /// <summary>
            /// Extension code under which the parameters below are grouped.
            /// </summary>
            public const string ExtCode = "MEF_PLRB";

            /// <summary>
            /// Prefix shared by every parameter code; for example ExtParamMailHost is built as
            /// "MEF_PLRB." + "PLRB_MH", giving "MEF_PLRB.PLRB_MH".
            /// </summary>
            private const string ExtCodeWithDot = "MEF_PLRB.";

            /// <summary>
            /// Szókészlet amiből kiválasztásra kerülnek a vevői rendelések amikre proposal-t lehet létrehozni
            /// </summary>
            public const string ExtParamViewSalesOrdersForProposals = ExtCodeWithDot + "PLRB_VSP";

            /// <summary>
            /// Szókészlet vevői rendelésekre csak a ViewSalesOrdersForProposals alapján kinyert listából
            /// </summary>
            public const string ExtParamViewSalesOrdersForProposalsOrderBy = ExtCodeWithDot + "PLRB_VSO";

            /// <summary>
            /// Szókészlet vevői rendelésekre amiket le lehet zárni
            /// </summary>
            public const string ExtParamViewSalesOrdersToClose = ExtCodeWithDot + "PLRB_VSC";

            /// <summary>
            /// Mail címzettjeinek listája
            /// </summary>
            public const string ExtParamMailRecipients = ExtCodeWithDot + "PLRB_MR";

            /// <summary>
            /// Mailküldő SMTP szerver
            /// </summary>
            public const string ExtParamMailHost = ExtCodeWithDot + "PLRB_MH";

            /// <summary>
            /// Mailküldő/Feladó
            /// </summary>
            public const string ExtParamMailSentFrom = ExtCodeWithDot + "PLRB_MSF";

            /// <summary>
            /// Szókészlet a mailre
            /// </summary>
            public const string ExtParamViewForMails = ExtCodeWithDot + "PLRB_VM";

            /// <summary>
            /// Mail felhasználó
            /// </summary>
            public const string ExtParamMailUsername = ExtCodeWithDot + "PLRB_MUN";
            
            /// <summary>
            /// Mail jelszó
            /// </summary>
            public const string ExtParamMailPassword = ExtCodeWithDot + "PLRB_MPW";
        }

        /// <summary>
        /// One logger for the whole class, named after the declaring type found through reflection.
        /// </summary>
        private static readonly ILog s_log = LogProvider.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Status bar callback kept between runs; a later run that passes null leaves an earlier
        /// callback in place rather than clearing it.
        /// </summary>
        private Action<string> m_setStatusBarMessage;

        /// <summary>
        /// Report rows captured before proposals are created; the mail step later rewrites this
        /// table into the final report.
        /// </summary>
        private DataTable m_tableReportForMailBefore;
        /// <summary>
        /// Report rows captured after proposals are created, compared row by row against the before
        /// table.
        /// </summary>
        private DataTable m_tableReportForMailAfter;

        /// <summary>
        /// Chooses the mode text written to the log table: "Manual" when true, "Automatic"
        /// otherwise.
        /// </summary>
        private bool m_manualRun;
        /// <summary>
        /// Run number for the current run, used in every log row and in the mail subject and
        /// attachment.
        /// </summary>
        private int m_robotRunNumber;
        /// <summary>
        /// Run start and stop moments, written as short date and short time columns on every
        /// attachment line.
        /// </summary>
        private DateTime m_runStartDateTime;
        private DateTime m_runStopDateTime;

        /// <summary>
        /// Separator written after every CSV field, including the last field on each line.
        /// </summary>
        private const string DELIMITER_CSV = ";";

        #region Interface implementation

        /// <summary>
        /// Entry point for automatic runs: no status bar callback is supplied and the mode is
        /// recorded as automatic.
        /// </summary>
        public void PerformPickListRobot(string pmxWarehouseCode, string cardCode, PmxDictionary<string, PmxParameterValue> parameters)
        {
            this.PerformPickListRobot(pmxWarehouseCode, cardCode, parameters, false, null);
        }

        /// <summary>
        /// Runs the whole job; the order of steps matters because each later step reads fields set
        /// by the earlier ones.
        /// </summary>
        public void PerformPickListRobot(string pmxWarehouseCode, string cardCode, Dictionary<string, PmxParameterValue> parameters, bool manualRun, Action<string> setStatusBarMessage)
        {
            if (setStatusBarMessage != null)
            {
                m_setStatusBarMessage = setStatusBarMessage;
            }

            // Status messages go only to the callback, and any exception the callback throws is
            // swallowed.
            this.SetStatusBarMessage("Picklist Robot has been started");
            this.m_runStartDateTime = DateTime.Now;
            this.m_manualRun = manualRun;
            // The run number is fixed before any log row is written, so every row of this run
            // shares it; an empty log table gives run number 1.
            this.m_robotRunNumber = this.GetMaxRobotRunNumberFromLogTable() + 1;
            // The before snapshot is taken before lines are closed, so its quantities and proposal
            // numbers reflect the state at the very start of the run.
            this.GetReportForMailRows(parameters, out this.m_tableReportForMailBefore);

            // Close sales order lines according to settings
            this.PerformPickListRobot_CloseSalesOrderLines(parameters);

            // Create picklist proposals according to settings
            List<int> listOfSalesOrders;
            // If the selection query fails, the out list stays empty, so both report tables are
            // trimmed to nothing and no proposals are created.
            this.PerformPickListRobot_GetSalesOrdersForCreatingProposals(parameters, out listOfSalesOrders);
            // Both snapshots are limited to the same sales orders so their rows can be matched by
            // order and line in the mail step.
            RemoveUnneededRowsFromTable(listOfSalesOrders, this.m_tableReportForMailBefore);

            if (listOfSalesOrders != null)
            {
                this.PerformPickListRobot_CreateProposals(parameters, listOfSalesOrders);
            }

            // After snapshot, taken once proposal creation has finished or failed, read through
            // the same view as the before snapshot.
            this.GetReportForMailRows(parameters, out this.m_tableReportForMailAfter);
            RemoveUnneededRowsFromTable(listOfSalesOrders, this.m_tableReportForMailAfter);
            // Stop time is recorded before mailing, so the mail itself is not counted in the run
            // duration.
            this.m_runStopDateTime = DateTime.Now;
            this.PerformPickListRobot_SendMail(parameters);
            this.SetStatusBarMessage("Picklist Robot has been finished");
        }

        #endregion

        /// <summary>
        /// Keeps only the rows whose SalesOrderDocEntry is in the list, for example list {10, 12}
        /// keeps rows for orders 10 and 12 and drops a row for order 11.
        /// </summary>
        private static void RemoveUnneededRowsFromTable(List<int> listOfSalesOrders, DataTable table)
        {
            // Iterates from the last row down so RemoveAt never shifts a row that has not been
            // visited yet.
            for (int i = table.Rows.Count - 1; i >= 0; i--)
            {
                int soDocEntry = Convertor.ConvertToInt32(table.Rows[i]["SalesOrderDocEntry"]);
                if (!listOfSalesOrders.Contains(soDocEntry))
                {
                    table.Rows.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Forwards progress text to the optional callback; a failing callback cannot interrupt the
        /// robot because its exception is discarded.
        /// </summary>
        private void SetStatusBarMessage(string message)
        {
            if (m_setStatusBarMessage != null)
            {
                try
                {
                    m_setStatusBarMessage(message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Wraps the mail step so an SMTP, file or parameter error is logged and reported as false
        /// instead of escaping from PerformPickListRobot.
        /// </summary>
        private bool PerformPickListRobot_SendMail(Dictionary<string, PmxParameterValue> parameters)
        {
            try
            {
                this.SetStatusBarMessage("Picklist Robot - Sending mail");
                s_log.Info("Sending mail");
                this.SendMail(parameters);
                return true;
            }
            catch (Exception ex)
            {
                s_log.Error("General error on sending mail", ex);
                return false;
            }
        }

        /// <summary>
        /// Builds the report from both snapshots and sends it; host, recipients, sender and
        /// credentials all come from the run parameters.
        /// </summary>
        private void SendMail(Dictionary<string, PmxParameterValue> parameters)
        {
            string mailHost = PmxParameterValueProvider.GetParameterValue<string>(parameters, PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_MAIL_HOST);
            string mailRecipients = PmxParameterValueProvider.GetParameterValue<string>(parameters, PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_MAIL_RECIPIENTS);
            string mailSentFrom = PmxParameterValueProvider.GetParameterValue<string>(parameters, PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_MAIL_SENT_FROM);

            string mailUsername = PmxParameterValueProvider.GetParameterValue<string>(parameters, PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_MAIL_USERNAME);
            string mailPassword = PmxParameterValueProvider.GetParameterValue<string>(parameters, PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_MAIL_PASSWORD);

            // Must run before the attachment is built, because it merges the after table into the
            // before table that the column and line writers read.
            this.SendMail_SetNewPLPsAndQuantities();

            StringBuilder sbAttachmentContent = new StringBuilder();

            // The header and the lines both read the before table's columns and skip the same
            // names, so each header cell lines up with its data cell.
            this.SendMail_SetAttachmentColumns(sbAttachmentContent);
            this.SendMail_SetAttachmentLines(sbAttachmentContent);
            string attachmentContentString = sbAttachmentContent.ToString();
            // The subject carries the run number, for example "Pick List Robot Run #42" for run
            // 42.
            string mailSubject = "Pick List Robot Run #" + this.m_robotRunNumber;
            string mailBody = @"Pick List Robot report is attached.";

            SendMailWithAttachmentBySmtp(mailHost, mailUsername, mailPassword, mailRecipients, mailSentFrom, attachmentContentString, mailSubject, mailBody);
        }

        /// <summary>
        /// Writes one CSV line per report row: five run fields first, then every column except the
        /// five internal key and quantity columns, in column order.
        /// </summary>
        private void SendMail_SetAttachmentLines(StringBuilder attachmentContentSB)
        {
            foreach (DataRow row in this.m_tableReportForMailBefore.Rows)
            {
                attachmentContentSB.Append(this.m_robotRunNumber).Append(DELIMITER_CSV);
                attachmentContentSB.Append(this.m_runStartDateTime.ToShortDateString()).Append(DELIMITER_CSV);
                attachmentContentSB.Append(this.m_runStopDateTime.ToShortDateString()).Append(DELIMITER_CSV);
                attachmentContentSB.Append(this.m_runStartDateTime.ToShortTimeString()).Append(DELIMITER_CSV);
                attachmentContentSB.Append(this.m_runStopDateTime.ToShortTimeString()).Append(DELIMITER_CSV);
                foreach (DataColumn column in this.m_tableReportForMailBefore.Columns)
                {
                    // This exclusion list must match the one in SendMail_SetAttachmentColumns;
                    // changing only one of them shifts the data under the wrong headers.
                    if (column.ColumnName != "SalesOrderDocEntry"
                        && column.ColumnName != "SalesOrderLineNum"
                        && column.ColumnName != "ProposalDocEntry"
                        && column.ColumnName != "PickListDocEntry"
                        && column.ColumnName != "Quantity")
                    {
                        // Values are written as their plain text form, with no quoting.
                        attachmentContentSB.Append(row[column.ColumnName]).Append(DELIMITER_CSV);
                    }
                }

                attachmentContentSB.AppendLine();
            }
        }

        /// <summary>
        /// Writes the CSV header line: five fixed run headers followed by the report column names
        /// that survive the same exclusion filter used for the lines.
        /// </summary>
        private void SendMail_SetAttachmentColumns(StringBuilder attachmentContentSB)
        {
            attachmentContentSB.Append("Run Run #").Append(DELIMITER_CSV);
            attachmentContentSB.Append("Run Start Date").Append(DELIMITER_CSV);
            attachmentContentSB.Append("Run Stop Date").Append(DELIMITER_CSV);
            attachmentContentSB.Append("Run Start Time").Append(DELIMITER_CSV);
            attachmentContentSB.Append("Run Stop Time").Append(DELIMITER_CSV);
            foreach (DataColumn column in this.m_tableReportForMailBefore.Columns)
            {
                if (column.ColumnName != "SalesOrderDocEntry"
                    && column.ColumnName != "SalesOrderLineNum"
                    && column.ColumnName != "ProposalDocEntry"
                    && column.ColumnName != "PickListDocEntry"
                    && column.ColumnName != "Quantity")
                {
                    attachmentContentSB.Append(column.ColumnName).Append(DELIMITER_CSV);
                }
            }

            attachmentContentSB.AppendLine();
        }

        /// <summary>
        /// Reduces each before row to what this run added. Proposal numbers already present before
        /// are removed from the after list. If none are left, the row is dropped; otherwise the row
        /// keeps only the new numbers and both quantities. After rows with no matching before row
        /// are copied in unchanged.
        /// </summary>
        private void SendMail_SetNewPLPsAndQuantities()
        {
            foreach (DataRow rowAfter in this.m_tableReportForMailAfter.Rows)
            {
                int soDocEntry = Convertor.ConvertToInt32(rowAfter["SalesOrderDocEntry"]);
                int soLineNum = Convertor.ConvertToInt32(rowAfter["SalesOrderLineNum"]);
                // The filter string is built from two integers, for example "SalesOrderDocEntry =
                // 10 AND SalesOrderLineNum = 0".
                DataRow[] tableBeforeSelection = this.m_tableReportForMailBefore.Select("SalesOrderDocEntry = " + soDocEntry + " AND SalesOrderLineNum = " + soLineNum);
                DataRow rowBefore = tableBeforeSelection.Length > 0 ? tableBeforeSelection[0] : null;

                if (rowBefore != null)
                {
                    // The proposal column holds numbers joined by "|" by
                    // GetReportForMailByDataTable; an empty value splits into a single empty
                    // entry, which matches an empty entry on the other side.
                    string plosStringBefore = rowBefore["NEW PLP #"].ToString();
                    string plosStringAfter = rowAfter["NEW PLP #"].ToString();
                    List<string> plosListBefore = plosStringBefore.Split('|').ToList();
                    List<string> plosListAfter = plosStringAfter.Split('|').ToList();

                    // Example: before "5" and after "5|8" leaves ["8"]; before "5" and after "5"
                    // leaves an empty list, and the row is removed.
                    foreach (var proposal in plosListBefore)
                    {
                        if (plosListAfter.Contains(proposal))
                        {
                            plosListAfter.Remove(proposal);
                        }
                    }

                    if (plosListAfter.Count > 0)
                    {
                        // Quantity is the summed line quantity from GetReportForMailByDataTable,
                        // copied into the before and after columns for the report.
                        rowBefore["NEW PLP #"] = string.Join("|", plosListAfter);
                        rowBefore["Qty Before"] = rowBefore["Quantity"];
                        rowBefore["Qty After"] = rowAfter["Quantity"];
                    }
                    else
                    {
                        // No new proposal is created due to existing proposals
                        this.m_tableReportForMailBefore.Rows.Remove(rowBefore);
                    }
                }
                else
                {
                    // ImportRow keeps the after row's values, so a line that first appears after
                    // the run is reported with all its proposal numbers.
                    this.m_tableReportForMailBefore.ImportRow(rowAfter);
                }
            }
        }

        /// <summary>
        /// Sends one message with the report as a file attachment over SMTP with SSL enabled and
        /// the given credentials.
        /// </summary>
        private static void SendMailWithAttachmentBySmtp(string mailHost,
            string mailUsername,
            string mailPassword,
            string mailRecipients,
            string mailSentFrom,
            string attachmentContent,
            string subject,
            string body)
        {
            using (MailMessage message = new MailMessage())
            using (SmtpClient mailClient = new SmtpClient())
            {
                message.From = new MailAddress(mailSentFrom);
                // Recipients are separated by semicolons; with an empty or null list no recipient
                // is added.
                if (!string.IsNullOrEmpty(mailRecipients))
                {
                    string[] recipientsSplit = mailRecipients.Split(';');
                    foreach (string recipient in recipientsSplit)
                    {
                        message.To.Add(recipient);
                    }
                }

                message.Subject = subject;
                message.Body = body;
                // The attachment is written to a fixed file name in the user's temp folder and
                // attached by path, so each run overwrites the previous file.
                string filePath = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(),
                    "PickListRobotReport.csv");
                System.IO.File.WriteAllText(filePath, attachmentContent);

                message.Attachments.Add(new Attachment(filePath));
                // An optional port follows a colon: "smtp.host:587" sets Host to "smtp.host" and
                // Port to 587, while "smtp.host" keeps the client's default port.
                string[] mailHostSplit = mailHost.Split(':');
                mailClient.Host = mailHostSplit[0];
                if (mailHostSplit.Length > 1)
                {
                    mailClient.Port = Convert.ToInt32(mailHostSplit[1]);
                }

                mailClient.Credentials = new NetworkCredential(mailUsername, mailPassword);
                mailClient.EnableSsl = true;
                mailClient.Send(message);
            }
        }

        /// <summary>
        /// Run the create proposal part of the robot
        /// </summary>
        private bool PerformPickListRobot_CreateProposals(Dictionary<string, PmxParameterValue> parameters, List<int> listOfSalesOrders)
        {
            try
            {
                this.SetStatusBarMessage("Picklist Robot - Creating picklist proposals");
                s_log.Info("Creating picklist proposals");
                this.CreateProposals(parameters, listOfSalesOrders);
                return true;
            }
            catch (Exception ex)
            {
                s_log.Error("General error on creating picklist proposals", ex);
                return false;
            }
        }

        /// <summary>
        /// Generates proposals for every listed sales order inside one transaction on
        /// this.Connection. Because scope.Complete is reached only after the loop ends, an
        /// exception for any order leaves the whole transaction incomplete, including its log rows.
        /// </summary>
        private void CreateProposals(Dictionary<string, PmxParameterValue> parameters, List<int> listOfSalesOrders)
        {
            using (TransactionScope scope = PmxDbConnection.GetNewTransactionScope())
            {
                this.Connection.EnlistTransaction(Transaction.Current);
                PmxPickListProposalProvider plpProvider = new PmxPickListProposalProvider(this.Connection);
                PmxPickListRobotLogProviderNorvotor plrLogProvider = new PmxPickListRobotLogProviderNorvotor(this.Connection);

                int salesOrderIndex = 0;
                foreach (int soDocEntry in listOfSalesOrders)
                {
                    // Progress text counts orders from 1, for example "3 of 10 sales orders".
                    this.SetStatusBarMessage("Picklist Robot - Creating picklist proposals - " + (++salesOrderIndex) + " of " + listOfSalesOrders.Count + " sales orders");

                    // First, check for preexisting in proposals (BEFORE creating the picklists, to avoid double proposals)
                    string query = SboCommands.GetProposalsWithoutPicklistsBySalesOrder(this.Connection.DbTool, soDocEntry);
                    // These proposals are read before generation so the second pass can check
                    // which of them were closed during this run.
                    List<int> listOfProposalDocEntriesBefore = this.GetColumnValuesFromQueryResult<int>(query, "DocEntry");

                    // Get warehouses from the sales order lines
                    string warehousesQuery = SboCommands.GetWarehousesFromSalesOrderLinesByDocEntry(this.Connection.DbTool, soDocEntry);
                    List<string> listOfWarehouses = this.GetColumnValuesFromQueryResult<string>(warehousesQuery, "WhsCode");
                    // Generation is called once per warehouse found on the order's lines, each
                    // call covering the single order for that warehouse.
                    foreach (string warehouseCode in listOfWarehouses)
                    {
                        Collection<int> listOfProposalIds = plpProvider.GeneratePickListProposalsForSalesOrders(
                            new Collection<DocumentRef> { new DocumentRef(SboObjectType.Order, soDocEntry) },
                            warehouseCode,
                            null,
                            null,
                            null);
                        if (listOfProposalIds != null)
                        {
                            foreach (int proposalId in listOfProposalIds)
                            {
                                // Each newly generated proposal is logged with base type
                                // "PMX_PLPH" and status InProgress.
                                this.LogToTable(plrLogProvider, "PMX_PLPH", proposalId, null, "Create Picklist Proposal", PmxDocumentStatus.InProgress);
                            }
                        }
                    }

                    // Second, check the preexisting proposals after creating the new ones
                    foreach (int proposalDocEntry in listOfProposalDocEntriesBefore)
                    {
                        // Each earlier proposal is reloaded after generation; only those now in
                        // Closed status get a close entry in the log.
                        using (PmxPickListProposal proposal = plpProvider.GetBO(proposalDocEntry))
                        {
                            if (proposal.DocStatus == PmxDocumentStatus.Closed)
                            {
                                this.LogToTable(plrLogProvider, "PMX_PLPH", proposalDocEntry, null, "Close Picklist Proposal", PmxDocumentStatus.Closed);
                            }
                        }
                    }
                }

                scope.Complete();
            }
        }

        /// <summary>
        /// Wraps line closing so a failure while reading the selection or opening the connection is
        /// logged and the robot continues to proposal creation.
        /// </summary>
        private bool PerformPickListRobot_CloseSalesOrderLines(Dictionary<string, PmxParameterValue> parameters)
        {
            try
            {
                this.SetStatusBarMessage("Picklist Robot - Closing sales order lines");
                s_log.Info("Closing sales order lines");
                this.CloseSalesOrderLines(parameters);
                return true;
            }
            catch (Exception ex)
            {
                s_log.Error("General error on closing sales orders", ex);
                return false;
            }
        }

        /// <summary>
        /// Always assigns the out list before the call, so callers get an empty list rather than
        /// null when the query fails.
        /// </summary>
        private bool PerformPickListRobot_GetSalesOrdersForCreatingProposals(Dictionary<string, PmxParameterValue> parameters, out List<int> listOfSalesOrders)
        {
            listOfSalesOrders = new List<int>();
            try
            {
                s_log.Info("Get sales orders for proposals");
                listOfSalesOrders = this.GetSalesOrdersForCreatingProposals(parameters);
                return true;
            }
            catch (Exception ex)
            {
                s_log.Error("General error on getting sales orders for proposals", ex);
                return false;
            }
        }

        /// <summary>
        /// Closes the order lines returned by the configured view. Each order is handled on a
        /// separately opened connection in its own transaction, so one failing order does not undo
        /// the others.
        /// </summary>
        private void CloseSalesOrderLines(Dictionary<string, PmxParameterValue> parameters)
        {
            string salesOrdersToClose = SboCommands.GetSalesOrdersToClose(PmxParameterValueProvider.GetParameterValue<string>(parameters, PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_VIEW_SALES_ORDER_LINES_TO_CLOSE), this.Connection.DbTool);

            // InCaseOfOpenedTransaction: open a new company object so this part will not be in the same transaction!
            PmxDbConnectionMgr.GI.SetConnectionSource(this.Connection.ConnectionStringObject.ToString(true, false));
            using (SboConnection connector = PmxDbConnectionMgr.GI.GetOpenSboConnection())
            {
                PmxSalesOrderProvider soProvider = new PmxSalesOrderProvider(connector);
                PmxPickListRobotLogProviderNorvotor plrLogProvider = new PmxPickListRobotLogProviderNorvotor(connector);

                // The selection query itself runs on this.Connection; its rows are grouped by
                // DocEntry, giving each order's line numbers to close.
                Dictionary<int, List<int>> listOfSalesOrders = this.GetSalesOrderDocEntryAndLineNumFromQueryResult(salesOrdersToClose);
                int soIndex = 0;
                foreach (KeyValuePair<int, List<int>> salesOrder in listOfSalesOrders)
                {
                    // Per-order try block: an error on one order is handled here and the loop
                    // moves on to the next order.
                    try
                    {
                        this.SetStatusBarMessage("Picklist Robot - Closing sales order lines - " + (++soIndex) + " of " + listOfSalesOrders.Count + " sales orders");

                        using (TransactionScope scope = PmxDbConnection.GetNewTransactionScope())
                        {
                            connector.EnlistTransaction(Transaction.Current);
                            using (PmxSalesOrder so = soProvider.GetBO(salesOrder.Key))
                            {
                                if (so != null)
                                {
                                    bool wasSomethingClosed = false;
                                    bool allLinesAreClosed = true;
                                    for (int i = 0; i < so.Lines.Count; i++)
                                    {
                                        PmxSalesOrderLine line = so.Lines[i];
                                        bool lineWasClosed = false;
                                        foreach (var lineNum in salesOrder.Value)
                                        {
                                            if (line.LineNum == lineNum)
                                            {
                                                // The log row is written before the status change,
                                                // inside the same transaction scope as the order
                                                // update.
                                                this.LogToTable(plrLogProvider, SboLinkDocumentType.Order, salesOrder.Key, lineNum, "Close Sales Order Line", PmxDocumentStatus.Closed);
                                                line.SboObject.LineStatus = BoStatus.bost_Close;
                                                wasSomethingClosed = true;
                                                lineWasClosed = true;
                                                break;
                                            }
                                        }

                                        // A line that is neither listed nor already closed keeps
                                        // the order open.
                                        if (!lineWasClosed && line.SboObject.LineStatus != BoStatus.bost_Close)
                                        {
                                            allLinesAreClosed = false;
                                        }
                                    }

                                    // Closing the whole order takes priority; the update branch
                                    // runs only when some lines changed but at least one line
                                    // stays open.
                                    if (allLinesAreClosed)
                                    {
                                        this.LogToTable(plrLogProvider, SboLinkDocumentType.Order, salesOrder.Key, null, "Close Sales Order", PmxDocumentStatus.Closed);
                                        this.SalesOrder_Close(soProvider, so);
                                    }
                                    else if (wasSomethingClosed)
                                    {
                                        this.SalesOrder_Update(soProvider, so);
                                    }
                                }
                            }

                            // Reached only when the close or update call returns without throwing;
                            // both rethrow after logging.
                            scope.Complete();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions whose message contains "50600" are not logged; all others are
                        // logged, and the loop continues in both cases.
                        if (!ex.Message.Contains("50600"))
                        {
                            s_log.Error(ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts the SBO link document type to its numeric code as text, so order rows and
        /// "PMX_PLPH" proposal rows share one base-type column.
        /// </summary>
        private void LogToTable(PmxPickListRobotLogProviderNorvotor plrLogProvider, SboLinkDocumentType baseType, int baseEntry, int? baseLine, string message, PmxDocumentStatus docStatus)
        {
            this.LogToTable(plrLogProvider, ((int)baseType).ToString(), baseEntry, baseLine, message, docStatus);
        }

        private void LogToTable(PmxPickListRobotLogProviderNorvotor plrLogProvider, string baseType, int baseEntry, int? baseLine, string message, PmxDocumentStatus docStatus)
        {
            // Every log row carries the current run number and the mode text chosen from
            // m_manualRun.
            plrLogProvider.LogData(baseType, baseEntry, baseLine, message, docStatus, this.m_robotRunNumber, this.m_manualRun ? "Manual" : "Automatic");
        }

        /// <summary>
        /// Closes the whole order through the provider; the error is logged with the DocEntry and
        /// rethrown so the caller's transaction scope is not completed.
        /// </summary>
        private void SalesOrder_Close(PmxSalesOrderProvider soProv, PmxSalesOrder so)
        {
            int soDocEntry = so.DocEntry;

            try
            {
                // Close the current sales order
                s_log.Info("Close sales order: " + soDocEntry);
                soProv.CloseBO(so);
            }
            catch (Exception ex)
            {
                s_log.Error("Error on closing sales order: " + soDocEntry, ex);
                throw;
            }
        }

        /// <summary>
        /// Saves the changed line statuses through the provider; a failure is logged with the
        /// DocEntry and rethrown so the caller's scope is not completed.
        /// </summary>
        private void SalesOrder_Update(PmxSalesOrderProvider soProv, PmxSalesOrder so)
        {
            int soDocEntry = so.DocEntry;

            try
            {
                // Update the current sales order
                s_log.Info("Update sales order: " + soDocEntry);
                soProv.UpdateBO(so, false, false);
            }
            catch (Exception ex)
            {
                s_log.Error("Error on updating sales order: " + soDocEntry, ex);
                throw;
            }
        }

        private int GetMaxRobotRunNumberFromLogTable()
        {
            using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, SboCommands.GetMaxRobotRunNumberFromLogTable(this.Connection.DbTool), this.Connection))
            {
                // An empty result gives 0, so the next run number is 1.
                return rs.EoF ? 0 : rs.GetTypedValue<int>(0);
            }
        }

        /// <summary>
        /// Collects the SalesOrderDocEntry column of every row in recordset order, which follows
        /// the optional order-by clause; duplicates are kept.
        /// </summary>
        private List<int> GetSalesOrdersForCreatingProposalsByQuery(string query, SboConnection connection)
        {
            List<int> listOfSalesOrders = new List<int>();
            using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, query, connection))
            {
                while (!rs.EoF)
                {
                    listOfSalesOrders.Add(rs.GetTypedValue<int>("SalesOrderDocEntry"));
                    rs.MoveNext();
                }
            }

            return listOfSalesOrders;
        }

        /// <summary>
        /// Returns the first table of the converted recordset. An empty result or a failed
        /// conversion returns a new DataTable with no columns and no rows.
        /// </summary>
        private DataTable GetReportForMailByQuery(string query, SboConnection connection)
        {
            using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, query, connection))
            {
                if (!rs.EoF)
                {
                    var ds = SboRecordsetHelper.ConvertRecordsetToDataSet(s_log, rs);
                    if (ds != null && ds.Tables.Count > 0)
                    {
                        return ds.Tables[0];
                    }
                }
            }

            return new DataTable();
        }

        /// <summary>
        /// Merges the view's rows into one row per order and line. Proposal and pick list numbers
        /// are joined with "|" and quantities are summed, with null counted as 0. For example, rows
        /// (10, 0, proposal 5, no pick list, qty 2) and (10, 0, proposal 7, pick list 3, qty 1.5)
        /// become one row with "5|7", "|3" and 3.5.
        /// </summary>
        private DataTable GetReportForMailByDataTable(DataTable table)
        {
            // Clone copies only the schema, so the output has the view's columns, including the
            // "NEW PLP #" and "Related Open PL #" columns written below.
            DataTable outputTable = table.Clone();
            foreach (DataRow row in table.Rows)
            {
                int soDocEntry = Convertor.ConvertToInt32(row["SalesOrderDocEntry"]);
                int soLineNum = Convertor.ConvertToInt32(row["SalesOrderLineNum"]);
                int? proposalDocEntry = Convertor.ConvertToInt32Nullable(row["ProposalDocEntry"]);
                // A null proposal becomes an empty string, which still takes a slot in the "|"
                // list.
                string proposalDocEntryString = proposalDocEntry.HasValue ? proposalDocEntry.Value.ToString() : "";
                int? pickListDocEntry = Convertor.ConvertToInt32Nullable(row["PickListDocEntry"]);
                string pickListDocEntryString = pickListDocEntry.HasValue ? pickListDocEntry.Value.ToString() : "";
                double? quantity = Convertor.ConvertToDoubleNullable(row["Quantity"]);

                DataRow[] outputTableSelection = outputTable.Select("SalesOrderDocEntry = " + soDocEntry + " AND SalesOrderLineNum = " + soLineNum);
                DataRow outputRow = outputTableSelection.Length > 0 ? outputTableSelection[0] : null;
                if (outputRow == null)
                {
                    outputRow = outputTable.NewRow();
                    outputTable.Rows.Add(outputRow);
                    // The first row for a line copies every value, then overwrites the two list
                    // columns with plain text values.
                    outputRow.ItemArray = row.ItemArray;
                    outputRow["NEW PLP #"] = proposalDocEntryString;
                    outputRow["Related Open PL #"] = pickListDocEntryString;
                }
                else
                {
                    outputRow["NEW PLP #"] = outputRow["NEW PLP #"] + "|" + proposalDocEntryString;
                    outputRow["Related Open PL #"] = outputRow["Related Open PL #"] + "|" + pickListDocEntryString;
                    double? quantityBefore = Convertor.ConvertToDoubleNullable(outputRow["Quantity"]);
                    outputRow["Quantity"] = (quantityBefore ?? 0) + (quantity ?? 0);
                }
            }

            return outputTable;
        }

        /// <summary>
        /// Runs the query on this.Connection and reads one column from every row as T; inside
        /// CreateProposals this uses the enlisted connection.
        /// </summary>
        private List<T> GetColumnValuesFromQueryResult<T>(string query, string columnName)
        {
            List<T> values = new List<T>();
            using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, query, this.Connection))
            {
                while (!rs.EoF)
                {
                    values.Add(rs.GetTypedValue<T>(columnName));
                    rs.MoveNext();
                }
            }

            return values;
        }

        /// <summary>
        /// Groups result rows by DocEntry in the order they are read, for example rows (10, 0),
        /// (10, 2), (11, 1) give {10: [0, 2], 11: [1]}.
        /// </summary>
        private Dictionary<int, List<int>> GetSalesOrderDocEntryAndLineNumFromQueryResult(string query)
        {
            Dictionary<int, List<int>> listOfSalesOrders = new Dictionary<int, List<int>>();
            using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, query, this.Connection))
            {
                while (!rs.EoF)
                {
                    int docEntry = rs.GetTypedValue<int>("DocEntry");
                    int lineNum = rs.GetTypedValue<int>("LineNum");
                    List<int> lineNums;
                    if (!listOfSalesOrders.TryGetValue(docEntry, out lineNums))
                    {
                        lineNums = new List<int>();
                        listOfSalesOrders.Add(docEntry, lineNums);
                    }

                    lineNums.Add(lineNum);
                    rs.MoveNext();
                }
            }

            return listOfSalesOrders;
        }

        /// <summary>
        /// Builds the selection query from the configured view and appends the configured order-by
        /// clause if one is set, for example "DocDueDate" adds " order by DocDueDate".
        /// </summary>
        private List<int> GetSalesOrdersForCreatingProposals(Dictionary<string, PmxParameterValue> parameters)
        {
            List<int> listOfSalesOrders;

            string viewSalesOrdersForProposals = PmxParameterValueProvider.GetParameterValue<string>(parameters, PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_VIEW_SALES_ORDERS_FOR_PROPOSALS);

            // InCaseOfOpenedTransaction: open a new company object so this part will not be in the same transaction!
            string orderByClause = PmxParameterValueProvider.GetParameterValue<string>(parameters, PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_VIEW_SALES_ORDERS_FOR_PROPOSALS_ORDER_BY);
            string query = SboCommands.GetSalesOrdersForCreatingProposals(viewSalesOrdersForProposals, this.Connection.DbTool) + (string.IsNullOrEmpty(orderByClause) ? "" : " order by " + orderByClause);

            // The query runs on a newly opened connection that uses this.Connection's connection
            // string.
            PmxDbConnectionMgr.GI.SetConnectionSource(this.Connection.ConnectionStringObject.ToString(true, false));
            using (SboConnection conn = PmxDbConnectionMgr.GI.GetOpenSboConnection())
            {
                listOfSalesOrders = this.GetSalesOrdersForCreatingProposalsByQuery(query, conn);
            }

            return listOfSalesOrders;
        }

        /// <summary>
        /// Reads the report view on a separately opened connection, then merges its rows per order
        /// line through GetReportForMailByDataTable.
        /// </summary>
        private void GetReportForMailRows(Dictionary<string, PmxParameterValue> parameters, out DataTable table)
        {
            string reportForMailView = SboCommands.GetReportForMail(PmxParameterValueProvider.GetParameterValue<string>(parameters, PmxExtensionParameterCodesNorvotor.PICKLIST_ROBOT_VIEW_FOR_MAILS), this.Connection.DbTool);

            // InCaseOfOpenedTransaction: open a new company object so this part will not be in the same transaction!
            PmxDbConnectionMgr.GI.SetConnectionSource(this.Connection.ConnectionStringObject.ToString(true, false));
            using (SboConnection conn = PmxDbConnectionMgr.GI.GetOpenSboConnection())
            {
                table = this.GetReportForMailByDataTable(this.GetReportForMailByQuery(reportForMailView, conn));
            }
        }
    }
}
