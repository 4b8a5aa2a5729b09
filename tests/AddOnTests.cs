/*
 * Drives the add-on plug-in end to end against a fresh company database in each test. Each test
 * creates a Company, seeds tables with SQL, starts the plug-in the way the host does and raises a
 * menu event. It then checks the database, the status-bar messages and any window that opened.
 * MenuPath walks the menu tree built at start-up to check where each item was attached. In the
 * first and third tests the licence check refuses the add-on user, so those tests also pin down
 * what still happens after that refusal.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Fensanix.Foundation.SboGui;
using Fensanix.Sbo.Garratec.Norvotor.AddOnPlugin;
using Xunit;

namespace Norvotor.Tests
{
    public class AddOnTests
    {
        /// <summary>Starts the plug-in as SAP Business One does through the add-on runner.</summary>
        private static SboAddOn StartAddOn()
        {
            // The connection string names the company database. InitializePlugin runs before
            // AddMenuItems, and the plug-in's items are attached under host menu 43520 and under
            // the add-on's own menu.
            var addOn = new SboAddOn(Company.CONNECTION_STRING);
            var plugin = new PmxNorvotorAddOnPlugin(addOn);
            plugin.InitializePlugin();
            plugin.AddMenuItems(addOn.Application, addOn.Application.Menus.Item("43520"), addOn.AddOnMenu);
            return addOn;
        }

        /// <summary>
        /// Builds the UID path from the top menu down by recursing on Parent until a menu has none.
        /// For MER_ROUTE_PLANNING it climbs to MER_ROUTES, PMX_ROOT and 43520, giving "43520 &gt;
        /// PMX_ROOT &gt; MER_ROUTES &gt; MER_ROUTE_PLANNING".
        /// </summary>
        private static string MenuPath(SboAddOn addOn, string uid)
        {
            var menu = addOn.Application.Menus.Item(uid);
            return menu.Parent == null ? uid : MenuPath(addOn, menu.Parent.UID) + " > " + uid;
        }

        [Fact]
        public void Start_AddsThePermission_BuildsTheMenus_AndTheLicenceIsRefused()
        {
            using (var company = new Company())
            {
                var addOn = StartAddOn();

                // Starting the plug-in leaves exactly one permission row for PMX_M_CL, tied to
                // form type MER_0002, granted and under parent PMX_PR. Single fails if the row was
                // added twice.
                Assert.Equal(new object[] { "Norvotor Count locations form", "MER_0002", "AuthorizationGranted", "PMX_PR" },
                    company.Rows("SELECT Name, FormType, Options, ParentId FROM OUPT WHERE PermId = 'PMX_M_CL'").Single());
                Assert.Equal("43520 > PMX_ROOT > MER_ROUTES > MER_ROUTE_PLANNING", MenuPath(addOn, "MER_ROUTE_PLANNING"));
                Assert.Equal("43520 > PMX_ROOT > PMX_0031 > MER_EXEC_PLR", MenuPath(addOn, "MER_EXEC_PLR"));
                // Count locations hangs under the add-on menu PMX_ADDON, while route planning and
                // the robot hang under PMX_ROOT.
                Assert.Equal("43520 > PMX_ADDON > PMX_0026 > MER_COUNT_LOCATIONS", MenuPath(addOn, "MER_COUNT_LOCATIONS"));
                // The root menu's Image is a file path, and that file must exist on disk once
                // start-up has finished.
                Assert.True(File.Exists(addOn.Application.Menus.Item("PMX_ROOT").Image));

                // The licence check refuses this menu event, so no form opens and a single
                // status-bar message is the only outcome.
                addOn.RaiseMenuEvent("MER_COUNT_LOCATIONS");

                Assert.Equal("The licence AddOnUser is refused", addOn.StatusBarMessages.Single().Text);
                Assert.Empty(addOn.Forms);
            }
        }

        [Fact]
        public void PickListRobotMenu_RunsTheRobotManually_WithItsProgressInTheStatusBar()
        {
            using (var company = new Company())
            {
                // One order line with 10 open gives the robot exactly one proposal to create,
                // which is why one log row with run number 1 is expected.
                company.Execute("INSERT INTO ORDR (DocEntry, DocNum, CardName, DocDueDate) VALUES (1, 1001, 'Customer', '2026-12-20')");
                company.Execute("INSERT INTO RDR1 (DocEntry, LineNum, ItemCode, Quantity, OpenQty, WhsCode) VALUES (1, 0, 'ITEM1', 10, 10, '01')");
                var addOn = StartAddOn();

                // Starting the robot from the menu logs the run as Manual. Its progress reaches
                // the status bar, opening and closing with fixed messages and counting sales
                // orders as "1 of 1" in between.
                addOn.RaiseMenuEvent("MER_EXEC_PLR");

                Assert.Equal(new object[] { "PMX_PLPH", "Create Picklist Proposal", 1, "Manual" },
                    company.Rows("SELECT BaseType, Message, RobotRunNumber, RunType FROM PMX_M_PRLO").Single());
                Assert.Equal("Picklist Robot has been started", addOn.StatusBarMessages.First().Text);
                Assert.Contains("Picklist Robot - Creating picklist proposals - 1 of 1 sales orders", addOn.StatusBarMessages.Select(m => m.Text));
                Assert.Equal("Picklist Robot has been finished", addOn.StatusBarMessages.Last().Text);
            }
        }

        [Fact]
        public void RoutePlanningMenu_OpensTheLoadBuilder_WithRoutesTheirLinesAndTheShownDocumentsWithoutRoute()
        {
            using (var company = new Company())
            {
                // Route 1 (North) carries proposal 1 and pick list 1, route 2 (South) has no lines
                // and route 3 is closed. Proposal 2's order uses shipping type 2, whose
                // U_PMX_M_SILB is 'N', and proposal 4 is closed. That leaves proposal 3 as the
                // only document expected without a route.
                company.Execute(@"
                    INSERT INTO OSHP (TrnspCode, TrnspName, U_PMX_M_SILB) VALUES (1, 'Truck', 'Y'), (2, 'Pickup', 'N');
                    INSERT INTO OITM (ItemCode, ItemName, SWeight1) VALUES ('ITEM1', 'Beam', 2.5), ('ITEM2', 'Plate', 1);
                    INSERT INTO ORDR (DocEntry, DocNum, CardCode, DocDueDate, NumAtCard, TrnspCode, TotalExpns) VALUES
                        (1, 1001, 'C1', '2026-12-20', 'PO-1', 1, 100), (2, 1002, 'C2', '2026-12-21', 'PO-2', 2, 50), (3, 1003, 'C1', '2026-12-22', 'PO-3', 1, 10);
                    INSERT INTO RDR1 VALUES (1, 0, 'ITEM1', 10, 10, '01', 'O'), (1, 1, 'ITEM2', 10, 10, '01', 'O'), (2, 0, 'ITEM1', 4, 4, '01', 'O'), (3, 0, 'ITEM2', 8, 8, '01', 'O');
                    INSERT INTO PMX_PLPH (DocEntry, DocStatus, PickListType) VALUES (1, 'O', 'STD'), (2, 'O', 'STD'), (3, 'O', 'RUSH'), (4, 'C', 'STD');
                    INSERT INTO PMX_PLPL VALUES (1, 0, '17', 1, 0, 'ITEM1', 10), (2, 0, '17', 2, 0, 'ITEM1', 4), (3, 0, '17', 3, 0, 'ITEM2', 8), (4, 0, '17', 1, 1, 'ITEM2', 10);
                    INSERT INTO PMX_PLHE VALUES (1, 'O', 'STD'); INSERT INTO PMX_PLLI VALUES (1, 0, 4, 0, 10);
                    INSERT INTO PMX_ROHE VALUES (1, 'O', '2026-12-19', 'North', 3, 1), (2, 'O', '2026-12-20', 'South', 0, 0), (3, 'C', '2026-12-01', 'Done', 0, 0);
                    INSERT INTO PMX_ROLI VALUES (1, 0, 'PMX_PLPH', 1), (1, 1, 'PMX_PLHE', 1);");
                var addOn = StartAddOn();

                addOn.RaiseMenuEvent("MER_ROUTE_PLANNING");

                // The licence refusal is still reported, yet the Load Builder window is expected
                // to open anyway, so the test goes on to look for it.
                Assert.Equal("The licence AddOnUser is refused", addOn.StatusBarMessages.Single().Text);
                Form window = null;
                // Polls every 100 ms for up to 300 tries, about 30 seconds, for a visible form
                // titled Load Builder. If none appears, window stays null and the NotNull assert
                // fails.
                for (int i = 0; i < 300 && window == null; i++)
                {
                    Thread.Sleep(100);
                    window = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Load Builder" && f.Visible);
                }
                Assert.NotNull(window);
                // The window's controls and data sources belong to the window's thread, so the
                // checks run through Invoke. An assert that fails inside is rethrown by Invoke in
                // the test.
                window.Invoke((Action)(() =>
                {
                    Assert.Equal(new[] { 1300, 600 }, new[] { window.Width, window.Height });
                    var routes = (DataGridView)window.Controls.Find("Routes", true).Single();
                    var lines = (DataGridView)window.Controls.Find("RouteLines", true).Single();
                    var withoutRoute = (DataTable)((DataGridView)window.Controls.Find("PicklistsAndProposalsWithoutRoute", true).Single()).DataSource;
                    // The closed route 3 is left out of the routes grid.
                    Assert.Equal(new[] { "North 3 1", "South 0 0" }, ((DataTable)routes.DataSource).Rows.Cast<DataRow>().Select(r => $"{r["Description"]} {r["NrOfLogUnits"]} {r["ContainerStatus"]}"));
                    // Both lines come from order 1, whose freight is 100. Proposal 1 holds 10 of
                    // ITEM1 at weight 2.5 (25), and pick list 1 holds 10 of ITEM2 at weight 1 (10)
                    // through proposal 4. The freight therefore splits as 100 × 25/35 = 71.43 and
                    // 100 × 10/35 = 28.57.
                    Assert.Equal(new[] { "PO-1 10 71.4285714285714", "PO-1 10 28.5714285714286" },
                        ((DataTable)lines.DataSource).Rows.Cast<DataRow>().Select(r => $"{r["CustomerPO"]} {r["OrderedQtyPicklistProposal"]} {r["AllocatedFreight"]}"));
                    Assert.Equal(new[] { "PO-3 Truck RUSH" }, withoutRoute.Rows.Cast<DataRow>().Select(r => $"{r["CustomerPO"]} {r["ShippingType"]} {r["PickListType"]}"));

                    // The lines grid follows the selected route, and South has no PMX_ROLI rows,
                    // so the grid empties.
                    routes.CurrentCell = routes.Rows[1].Cells[0];
                    Assert.Empty(((DataTable)lines.DataSource).Rows);
                    // Closing the window removes it from Application.OpenForms before the next
                    // test polls that list.
                    window.Close();
                }));
            }
        }
    }
}
