/*
 * Checks the pick-list robot against orders and proposals seeded through AddOrder and AddProposal.
 * The robot closes order lines with nothing left open and then whole orders, and closes proposals
 * on closed lines unless a pick list is open on them. It proposes whatever open quantity no open
 * proposal or pick list already holds, logs its actions in PMX_M_PRLO under a run number and mails
 * a CSV report. RunRobot calls the robot directly and collects its status messages, while the
 * first test goes through the host program. Tests that read mail create a MailServer after the
 * Company, and Attachment decodes the report from the stored message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Sbo.Garratec.Norvotor.Generators.PickListRobot;
using Xunit;

namespace Norvotor.Tests
{
    public class RobotTests
    {
        /// <summary>Runs the robot as the add-on's menu does, on the PLRBT parameters; returns its status-bar messages.</summary>
        private static List<string> RunRobot()
        {
            var messages = new List<string>();
            using (var connection = new SboConnection(Company.CONNECTION_STRING))
            {
                connection.Open();
                var robot = new PickListRobot { Connection = connection };
                // Reads the PLRBT parameter group as a dictionary and passes messages.Add as the
                // status callback, so the reported messages come back in order.
                robot.PerformPickListRobot(null, null, new PmxParameterValueProvider(connection).GetParameterValuesAsDictionary("PLRBT", true, true), false, messages.Add);
            }
            return messages;
        }

        private static void AddOrder(Company company, int docEntry, string dueDate, params string[] lines)
        {
            // DocNum is 1000 + DocEntry, so order 1 appears as 1001 in the report, with customer
            // name "Customer 1". Each line string supplies the remaining RDR1 values, from LineNum
            // to LineStatus.
            company.Execute($"INSERT INTO ORDR (DocEntry, DocNum, CardCode, CardName, DocDueDate) VALUES ({docEntry}, {1000 + docEntry}, 'C{docEntry}', 'Customer {docEntry}', '{dueDate}')");
            foreach (var line in lines) company.Execute($"INSERT INTO RDR1 (DocEntry, LineNum, ItemCode, Quantity, OpenQty, WhsCode, LineStatus) VALUES ({docEntry}, {line})");
        }

        private static void AddProposal(Company company, int docEntry, string status, int orderEntry, int orderLine, double quantity)
        {
            company.Execute($"INSERT INTO PMX_PLPH (DocEntry, DocStatus) VALUES ({docEntry}, '{status}')");
            company.Execute($"INSERT INTO PMX_PLPL (DocEntry, LineNum, BaseType, BaseEntry, BaseLine, ItemCode, Quantity) VALUES ({docEntry}, 0, '17', {orderEntry}, {orderLine}, 'X', {quantity})");
        }

        private static string Attachment(string message)
        {
            // Splits the MIME message at its boundary lines and keeps the one part that names
            // PickListRobotReport.csv. Single fails if there is no such part or more than one.
            var part = Regex.Split(message, @"^--.*$", RegexOptions.Multiline).Single(p => p.Contains("PickListRobotReport.csv"));
            // The first blank line ends the part's headers, so element 1 is the base64 body, which
            // is decoded as UTF-8.
            var body = Regex.Split(part.Trim(), @"\r?\n\r?\n", RegexOptions.None)[1];
            return Encoding.UTF8.GetString(Convert.FromBase64String(body.Trim()));
        }

        [Fact]
        public void Robot_FromTheHost_ClosesLinesCreatesProposalsLogsAndMailsTheReport()
        {
            using (var company = new Company())
            using (var mail = new MailServer(company))
            {
                // Order 1 has ITEM1 fully open and ITEM2 with nothing open. Order 2 has 10 of
                // ITEM3, of which proposals 1 and 2 already hold 3 + 5 = 8.
                AddOrder(company, 1, "2026-12-20", "0, 'ITEM1', 10, 10, '01', 'O'", "1, 'ITEM2', 5, 0, '01', 'O'");
                AddOrder(company, 2, "2026-12-18", "0, 'ITEM3', 10, 10, '01', 'O'");
                AddProposal(company, 1, "O", 2, 0, 3);
                AddProposal(company, 2, "O", 2, 0, 5);

                // Runs the host program with the argument robot, and the log marks this run as
                // Automatic.
                Company.RunProgram("Example", "robot");

                Assert.Equal("C", company.Scalar("SELECT LineStatus FROM RDR1 WHERE DocEntry = 1 AND LineNum = 1"));
                // New proposal 3 takes order 2's remaining 10 − 8 = 2, and proposal 4 takes order
                // 1's 10 of ITEM1. Order 2, whose due date is earlier, gets the lower number.
                Assert.Equal(new object[] { 2, 2.0 }, company.Rows("SELECT BaseEntry, Quantity FROM PMX_PLPL WHERE DocEntry = 3")[0]);
                Assert.Equal(new object[] { 1, 10.0 }, company.Rows("SELECT BaseEntry, Quantity FROM PMX_PLPL WHERE DocEntry = 4")[0]);
                Assert.Equal(new[] { "17 1 1 Close Sales Order Line C 1 Automatic", "PMX_PLPH 3  Create Picklist Proposal I 1 Automatic", "PMX_PLPH 4  Create Picklist Proposal I 1 Automatic" },
                    company.Rows("SELECT BaseType, BaseEntry, BaseLine, Message, DocStatus, RobotRunNumber, RunType FROM PMX_M_PRLO ORDER BY InternalKey").Select(r => string.Join(" ", r)));

                var message = mail.Messages().Single();
                Assert.Contains("Subject: Pick List Robot Run #1", message);
                Assert.Contains("planning@customer.example", message);
                // Splits on either line ending. The first five fields of each data row hold run
                // number, dates and times, and are dropped before the rows are compared in sorted
                // order.
                var csv = Attachment(message).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal("Run Run #;Run Start Date;Run Stop Date;Run Start Time;Run Stop Time;Sales Order #;Customer Name;Item #;NEW PLP #;Related Open PL #;Qty Before;Qty After;", csv[0]);
                // For ITEM3, new proposal 3 raises the held quantity from 8 to 10. ITEM2's closed
                // line still gets a row, but with no numbers.
                Assert.Equal(new[] { "1001;Customer 1;ITEM1;4;;;10;", "1001;Customer 1;ITEM2;;;;;", "1002;Customer 2;ITEM3;3;|;8;10;" },
                    csv.Skip(1).Select(line => string.Join(";", line.Split(';').Skip(5))).OrderBy(line => line));
            }
        }

        [Fact]
        public void MailReport_IsSortedByItemThenCustomer_AndALineWhoseProposalHasNoQuantityStillAddsUp()
        {
            using (var company = new Company())
            using (var mail = new MailServer(company))
            {
                // Order 2 is inserted before order 1, yet the report lists ITEMA before ITEMB and,
                // within ITEMA, customer 1 before customer 2.
                AddOrder(company, 2, "2026-12-20", "0, 'ITEMA', 10, 10, '01', 'O'");
                AddOrder(company, 1, "2026-12-20", "0, 'ITEMB', 10, 10, '01', 'O'", "1, 'ITEMA', 10, 10, '01', 'O'");
                AddProposal(company, 1, "O", 1, 0, 3);
                // Proposal 2's line has no Quantity and adds nothing to what is held. ITEMB
                // therefore reports 3 before and 10 after.
                company.Execute("INSERT INTO PMX_PLPH (DocEntry, DocStatus) VALUES (2, 'O'); INSERT INTO PMX_PLPL (DocEntry, LineNum, BaseType, BaseEntry, BaseLine, ItemCode) VALUES (2, 0, '17', 1, 0, 'X')");

                RunRobot();

                var csv = Attachment(mail.Messages().Single()).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                // Unlike the first test, these rows are compared in the order the report writes
                // them.
                Assert.Equal(new[] { "1001;Customer 1;ITEMA;3;;;10;", "1002;Customer 2;ITEMA;4;;;10;", "1001;Customer 1;ITEMB;3;|;3;10;" },
                    csv.Skip(1).Select(line => string.Join(";", line.Split(';').Skip(5))));
            }
        }

        [Fact]
        public void ClosingLines_ClosesALineWhileTheOrderStaysOpen_AndTheWholeOrderWhenAllItsLinesAreClosed()
        {
            using (var company = new Company())
            {
                AddOrder(company, 1, "2026-12-20", "0, 'ITEM1', 10, 10, '01', 'O'", "1, 'ITEM2', 5, 0, '01', 'O'");
                AddOrder(company, 2, "2026-12-20", "0, 'ITEM1', 4, 0, '01', 'O'", "1, 'ITEM2', 5, 5, '01', 'C'");

                RunRobot();

                Assert.Equal(new object[] { "O", "O", "C" }, company.Rows("SELECT ORDR.DocStatus, (SELECT LineStatus FROM RDR1 WHERE DocEntry = 1 AND LineNum = 0), (SELECT LineStatus FROM RDR1 WHERE DocEntry = 1 AND LineNum = 1) FROM ORDR WHERE DocEntry = 1")[0]);
                Assert.Equal(new object[] { "C", 2L }, company.Rows("SELECT DocStatus, (SELECT COUNT(*) FROM RDR1 WHERE DocEntry = 2 AND LineStatus = 'C') FROM ORDR WHERE DocEntry = 2")[0]);
                // The order close is logged with an empty base line, which produces the double
                // space in "2  Close Sales Order".
                Assert.Equal(new[] { "1 1 Close Sales Order Line", "2 0 Close Sales Order Line", "2  Close Sales Order" },
                    company.Rows("SELECT BaseEntry, BaseLine, Message FROM PMX_M_PRLO WHERE BaseType = '17' ORDER BY InternalKey").Select(r => string.Join(" ", r)));
            }
        }

        [Fact]
        public void CreatingProposals_ProposesOnlyTheOpenQuantityThatNoOpenProposalOrPickListHolds()
        {
            using (var company = new Company())
            {
                AddOrder(company, 1, "2026-12-20", "0, 'ITEM1', 10, 10, '01', 'O'", "1, 'ITEM2', 10, 10, '01', 'O'", "2, 'ITEM3', 10, 10, '02', 'O'");
                AddProposal(company, 1, "O", 1, 0, 10);
                AddProposal(company, 2, "C", 1, 1, 4);
                company.Execute("INSERT INTO PMX_PLHE (DocEntry, DocStatus) VALUES (1, 'O'); INSERT INTO PMX_PLLI (DocEntry, LineNum, BaseEntry, BaseLine, Quantity) VALUES (1, 0, 2, 0, 4)");
                AddProposal(company, 3, "C", 1, 2, 10);

                RunRobot();

                Assert.Equal(new[] { "4 1 6", "5 2 10" }, company.Rows("SELECT DocEntry, BaseLine, Quantity FROM PMX_PLPL WHERE DocEntry > 3 ORDER BY DocEntry").Select(r => string.Join(" ", r)));

                // A second run finds every open quantity held, so it creates no more proposals or
                // log rows.
                RunRobot();

                Assert.Equal(5L, company.Scalar("SELECT MAX(DocEntry) FROM PMX_PLPH"));
                Assert.Equal(2L, company.Scalar("SELECT COUNT(*) FROM PMX_M_PRLO WHERE Message = 'Create Picklist Proposal'"));
            }
        }

        [Fact]
        public void PreexistingProposal_WhoseOrderLinesAreClosed_IsClosedAndLogged_UnlessItHasAnOpenPickList()
        {
            using (var company = new Company())
            {
                AddOrder(company, 1, "2026-12-20", "0, 'ITEM1', 10, 0, '01', 'O'", "1, 'ITEM2', 5, 0, '01', 'O'", "2, 'ITEM3', 5, 5, '01', 'O'");
                AddProposal(company, 1, "O", 1, 0, 10);
                AddProposal(company, 2, "O", 1, 1, 5);
                company.Execute("INSERT INTO PMX_PLHE (DocEntry, DocStatus) VALUES (1, 'O'); INSERT INTO PMX_PLLI (DocEntry, LineNum, BaseEntry, BaseLine, Quantity) VALUES (1, 0, 2, 0, 5)");

                RunRobot();

                // Proposal 1 closes, while proposal 2 stays open because open pick list 1 is based
                // on it. Only proposal 1's close is logged.
                Assert.Equal(new[] { "1 C", "2 O" }, company.Rows("SELECT DocEntry, DocStatus FROM PMX_PLPH WHERE DocEntry < 3").Select(r => string.Join(" ", r)));
                Assert.Equal(new object[] { "PMX_PLPH", 1, "C" }, company.Rows("SELECT BaseType, BaseEntry, DocStatus FROM PMX_M_PRLO WHERE Message = 'Close Picklist Proposal'").Single());
            }
        }

        [Fact]
        public void RunNumber_CountsUpFromTheHighestInTheLog()
        {
            using (var company = new Company())
            {
                // A log row with run number 41 makes the next two runs 42 and 43.
                company.Execute("INSERT INTO PMX_M_PRLO (BaseType, BaseEntry, Message, DocStatus, RobotRunNumber) VALUES ('17', 9, 'old', 'C', 41)");
                AddOrder(company, 1, "2026-12-20", "0, 'ITEM1', 10, 0, '01', 'O'");
                RunRobot();
                AddOrder(company, 2, "2026-12-20", "0, 'ITEM1', 10, 0, '01', 'O'");
                RunRobot();

                // Each order's single line has nothing open, so each run closes one order and logs
                // it under its own run number.
                Assert.Equal(new[] { "1 42", "2 43" }, company.Rows("SELECT DISTINCT BaseEntry, RobotRunNumber FROM PMX_M_PRLO WHERE Message = 'Close Sales Order'").Select(r => string.Join(" ", r)));
            }
        }

        [Fact]
        public void MailThatFails_DoesNotStopTheRun()
        {
            using (var company = new Company())
            {
                // Port 0 lets the system pick a free port. Stopping the listener leaves nothing
                // listening there, so the robot's mail connection fails.
                var closed = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                closed.Start();
                company.SetParameter("PLRB_MH", "localhost:" + ((System.Net.IPEndPoint)closed.LocalEndpoint).Port);
                closed.Stop();
                company.SetParameter("PLRB_MSF", "robot@norvotor.example");
                AddOrder(company, 1, "2026-12-20", "0, 'ITEM1', 10, 10, '01', 'O'");

                var messages = RunRobot();

                // The proposal is still created, and the mail step is reported just before the
                // finishing message.
                Assert.Equal(1L, company.Scalar("SELECT COUNT(*) FROM PMX_PLPH"));
                Assert.Equal(new[] { "Picklist Robot - Sending mail", "Picklist Robot has been finished" }, messages.Skip(messages.Count - 2));
            }
        }
    }
}
