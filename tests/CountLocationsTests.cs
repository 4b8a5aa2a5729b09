/*
 * Tests the Count locations form against seeded items, locations and stock through a fixed set of
 * helpers. Filter clicks the filter button, which fills table PMX_DT1 behind grid PMX_M1. Edit
 * sets a cell and raises validation, as leaving the cell would. Ok selects rows and clicks button
 * 1, after which Registrations reads what was stored in PMX_CCRE. xUnit builds a new instance for
 * every test, so each test starts with its own Company and a new form. The grid cell methods count
 * rows and columns from 1, while table rows and FocusedCell count from 0.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using Fensanix.Foundation.SboGui;
using Fensanix.Foundation.SboGui.Controls;
using Fensanix.Foundation.SboGui.Controls.ComboBox;
using Fensanix.Foundation.SboGui.Controls.Grid;
using Fensanix.Foundation.SboGui.Data;
using Fensanix.Sbo.Garratec.Gui;
using Fensanix.Sbo.Garratec.Norvotor.AddOnPlugin.Forms;
using Xunit;

namespace Norvotor.Tests
{
    /// <summary>
    /// The Count locations form, created behind the host's licence check as the host would create it,
    /// and driven as the SAP client would drive it.
    /// </summary>
    public sealed class CountLocationsTests : IDisposable
    {
        private readonly Company m_company = new Company();
        private SboAddOn m_addOn;
        private PmxCountLocationsNorvotorForm m_form;

        public CountLocationsTests()
        {
            // L3 is the only location flagged 'N' in PMX_OSSL, and its SCREW stock never appears
            // after a filter. A plain filter lists BEAM and SCREW at L1, then PIPE at L2. PIPE
            // alone has a second unit, PCS, which feeds DifferenceUom2.
            m_company.Execute(@"
                INSERT INTO OITB VALUES (100, 'Steel'), (200, 'Fasteners');
                INSERT INTO OUOM VALUES (1, 'EA'), (2, 'M');
                INSERT INTO OITM (ItemCode, ItemName, ItmsGrpCod, InvntryUom, IUoMEntry, U_PMX_UOM2) VALUES
                    ('BEAM', 'Beam', 100, 'M', 2, NULL), ('PIPE', 'Pipe', 100, 'M', 2, 'PCS'), ('SCREW', 'Screw', 200, 'PCE', 1, NULL);
                INSERT INTO PMX_OSWH VALUES ('WH01', '01');
                INSERT INTO PMX_OSEL VALUES ('L1', 'WH01'), ('L2', 'WH01'), ('L3', 'WH01');
                INSERT INTO PMX_OSSL VALUES ('L1', 'Y'), ('L2', 'Y'), ('L3', 'N');
                INSERT INTO PMX_LUID VALUES (1, 'S1', 'N');
                INSERT INTO PMX_INVT (ItemCode, StorLocCode, LogUnitIdentKey, SSCC, QualityStatusCode, Quantity, QuantityUom2) VALUES
                    ('BEAM', 'L1', 1, 'S1', 'RELEASED', 60, NULL), ('SCREW', 'L1', NULL, NULL, 'RELEASED', 100, NULL),
                    ('PIPE', 'L2', NULL, NULL, 'BLOCKED', 30, 5), ('SCREW', 'L3', NULL, NULL, 'RELEASED', 5, NULL);");
            Open();
        }

        private void Open()
        {
            m_addOn = new SboAddOn(Company.CONNECTION_STRING);
            // Each form gets a unique id from a Guid, so calling Open again within a test does not
            // clash with the earlier form.
            m_form = new PmxCountLocationsNorvotorForm(m_addOn, "F" + Guid.NewGuid().ToString("N"), null);
            m_form.Initialize();
        }

        public void Dispose() => m_company.Dispose();

        private SboGrid Grid => (SboGrid)m_form.Controls["PMX_M1"];
        private SboDataTable Table => m_form.DataTables.Item("PMX_DT1");
        private DataRow Row(int row) => Table.Rows[row];
        /// <summary>
        /// FindIndex counts from 0 while the grid cell methods count columns from 1, hence the + 1.
        /// A missing column name gives 0.
        /// </summary>
        private int Column(string name) => Grid.Columns.FindIndex(c => c.UniqueID == name) + 1;

        private void Filter() => ((SboButton)m_form.Controls["PMX_BTN_FI"]).RaiseClick();

        /// <summary>
        /// Joins the named columns of each table row with spaces. Convert.ToString turns DBNull
        /// into an empty string, which is why the empty SSCC shows as a trailing space in "01 L1
        /// SCREW ".
        /// </summary>
        private string[] Rows(params string[] columns) =>
            Table.Rows.Cast<DataRow>().Select(r => string.Join(" ", columns.Select(c => Convert.ToString(r[c])))).ToArray();

        /// <summary>
        /// SetValue alone only changes the table. Raising validate runs the form's row calculation
        /// and colouring, as leaving an edited cell would.
        /// </summary>
        private void Edit(int row, string column, object value)
        {
            Table.SetValue(column, row, value);
            Grid.RaiseValidate(row, column);
        }

        /// <summary>
        /// Clicks the first selected row first (row 0 when none are given), then adds the
        /// selection. It then clicks button 1 and returns the click's result, which is false when
        /// the form refuses.
        /// </summary>
        private bool Ok(params int[] selectedRows)
        {
            Grid.RaiseClick(selectedRows.FirstOrDefault(), "LocationCode");
            Grid.SelectedRows.AddRange(selectedRows);
            return ((SboButton)m_form.Controls["1"]).RaiseClick();
        }

        /// <summary>
        /// IFNULL shows a missing SSCC or second-unit difference as '-', and the ORDER BY keeps the
        /// list comparable.
        /// </summary>
        private string[] Registrations() =>
            m_company.Rows("SELECT ItemCode, StorLocCode, IFNULL(SSCC, '-'), QualityStatusCode, CurrentStock, Difference, IFNULL(DifferenceUom2, '-') FROM PMX_CCRE ORDER BY StorLocCode, ItemCode, Difference")
                .Select(r => string.Join(" ", r)).ToArray();

        [Fact]
        public void Count_FilterEnterSelectOk_RegistersTheCountsAndShowsThemOnReload()
        {
            // The form's setup leaves two saved searches on query PMX_LOCATIONS, one for each
            // location field. Opening the form again must not add more, so CSHS still holds 2
            // rows.
            Assert.Equal(new[] { "MER_0002 PMX_0009", "MER_0002 PMX_0013" },
                m_company.Rows("SELECT FormID, ItemID FROM CSHS WHERE QueryId = (SELECT IntrnalKey FROM OUQR WHERE QName = 'PMX_LOCATIONS') ORDER BY ItemID").Select(r => string.Join(" ", r)));
            Open();
            Assert.Equal(2L, m_company.Scalar("SELECT COUNT(*) FROM CSHS"));

            Filter();
            // Filtering with no criteria lists the L1 and L2 stock and leaves the form in OK mode.
            Assert.Equal(new[] { "01 L1 BEAM S1", "01 L1 SCREW ", "01 L2 PIPE " }, Rows("SboWarehouseCode", "LocationCode", "ItemCode", "SSCC"));
            Assert.Equal(SboFormMode.fm_OK_MODE, m_form.FormMode);

            // BEAM is counted as 2 bundles of 5 pieces at length 6, which gives 2 × 5 × 6 = 60,
            // equal to its stock. SCREW's bundle and length cells are hidden, so its total is set
            // directly in the table.
            Edit(0, "Bundle", 2);
            Edit(0, "PcsPerBundle", 5);
            Edit(0, "Length", 6.0);
            Table.SetValue("TotalInventoryQuantity", 1, 90.0);
            Assert.True(Ok(0, 1));

            // Each registration holds the count minus the stock: BEAM 60 − 60 = 0 and SCREW 90 −
            // 100 = −10. PIPE at L2 was not selected and gets no registration.
            Assert.Equal(new[] { "BEAM L1 S1 RELEASED 60 0 -", "SCREW L1 - RELEASED 100 -10 -" }, Registrations());
            Assert.Equal("Update Complete", m_addOn.StatusBarMessages.Last(m => m.Type == SboStatusBarMessageType.sbmt_Success).Text);
            // On reload the rows show the counted totals: BEAM as one piece of length 60, and
            // PIPE, which was not counted, as zeros.
            Assert.Equal(new[] { "BEAM 60 60 1 60", "SCREW 90 90 0 0", "PIPE 0 0 0 0" }, Rows("ItemCode", "TotalCountedInventoryQuantity", "TotalInventoryQuantity", "TotalPcs", "Length"));
        }

        [Fact]
        public void Filter_NarrowsByItemItemGroupAndLocation()
        {
            var itemFrom = (SboEditText)m_form.Controls["PMX_0003"];
            var itemTo = (SboEditText)m_form.Controls["PMX_0007"];
            var group = (SboComboBox)m_form.Controls["PMX_0015"];
            var locationFrom = (SboEditText)m_form.Controls["PMX_0009"];
            var locationTo = (SboEditText)m_form.Controls["PMX_0013"];
            // The group combo starts with an empty entry followed by both item groups.
            Assert.Equal(new[] { "", "100 Steel", "200 Fasteners" }, group.ValidValues.Select(v => (v.Key + " " + v.Value).Trim()));

            // Choosing an item from the list also fills the name field PMX_0004. With only the
            // from-item set, the filter returns just PIPE.
            itemFrom.RaiseChooseFromList("PIPE", "Pipe");
            Assert.Equal("Pipe", ((SboEditText)m_form.Controls["PMX_0004"]).Value);
            Filter();
            Assert.Equal(new[] { "L2 PIPE" }, Rows("LocationCode", "ItemCode"));

            itemFrom.Value = "BEAM";
            itemTo.RaiseChooseFromList("PIPE", "Pipe");
            Filter();
            Assert.Equal(new[] { "L1 BEAM", "L1 SCREW", "L2 PIPE" }, Rows("LocationCode", "ItemCode"));

            // Each step clears the previous criterion first, so only one kind of filter applies at
            // a time.
            itemFrom.Value = itemTo.Value = "";
            group.SelectedValue = "200";
            Filter();
            Assert.Equal(new[] { "L1 SCREW" }, Rows("LocationCode", "ItemCode"));

            group.SelectedValue = "";
            locationFrom.Value = "L2";
            Filter();
            Assert.Equal(new[] { "L2 PIPE" }, Rows("LocationCode", "ItemCode"));

            locationFrom.Value = "L1";
            // L3 falls inside the L1 to L3 range but still does not appear, matching the
            // unfiltered list.
            locationTo.Value = "L3";
            Filter();
            Assert.Equal(new[] { "L1 BEAM", "L1 SCREW", "L2 PIPE" }, Rows("LocationCode", "ItemCode"));
        }

        [Fact]
        public void ItemGroups_AreTheVisibleItemGroupsWhenSet()
        {
            // VisibleItemGroups is shared static state that the form uses once it is reopened,
            // hence the second Open. The finally block clears it so later tests see every group
            // again.
            GarratecGuiData.GI.VisibleItemGroups.Add(100, "Steel");
            try
            {
                Open();
                Assert.Equal(new[] { "", "100 Steel" }, ((SboComboBox)m_form.Controls["PMX_0015"]).ValidValues.Select(v => (v.Key + " " + v.Value).Trim()));
                // With visible groups set, the item choose-from-list gains a condition on
                // ItmsGrpCod after the one on InvntItem.
                Assert.Equal(new[] { "InvntItem", "ItmsGrpCod" }, m_form.ChooseFromLists.Item("PMX_CFL1").Conditions.Select(c => c.Alias));
            }
            finally
            {
                GarratecGuiData.GI.VisibleItemGroups.Clear();
            }
        }

        [Fact]
        public void Cells_OfItemsCountedInEaches_AreHidden_OthersAreEditable()
        {
            // After the update, PIPE's InvntryUom is 'EA', and SCREW's IUoMEntry 1 is 'EA' in
            // OUOM. These are table rows 1 and 2, which are grid rows 2 and 3.
            m_company.Execute("UPDATE OITM SET InvntryUom = 'EA', IUoMEntry = 2 WHERE ItemCode = 'PIPE'");
            Filter();

            foreach (var row in new[] { 2, 3 })
            {
                foreach (var column in new[] { "Bundle", "Pcs", "PcsPerBundle", "Length" })
                {
                    Assert.False(Grid.InternalSboGridObject.CommonSetting.GetCellEditable(row, Column(column)));
                    Assert.True(Grid.IsTextHiddenForCell(row, Column(column)));
                }
                // On these rows only the total inventory quantity is editable. BEAM on grid row 1
                // is the reverse: its bundle cells are editable and visible, while its total and
                // its item code are not editable.
                Assert.True(Grid.InternalSboGridObject.CommonSetting.GetCellEditable(row, Column("TotalInventoryQuantity")));
            }
            Assert.True(Grid.InternalSboGridObject.CommonSetting.GetCellEditable(1, Column("Bundle")));
            Assert.False(Grid.IsTextHiddenForCell(1, Column("Length")));
            Assert.False(Grid.InternalSboGridObject.CommonSetting.GetCellEditable(1, Column("TotalInventoryQuantity")));
            Assert.False(Grid.InternalSboGridObject.CommonSetting.GetCellEditable(1, Column("ItemCode")));
        }

        [Fact]
        public void Validate_ComputesTheTotals_MarksAMissingPartnerValueRed_AndAnItemChangeResetsTheRow()
        {
            Filter();
            // A bundle count without pieces per bundle marks PcsPerBundle red, while Length stays
            // black at this point.
            Edit(0, "Bundle", 2);
            Assert.Equal(Color.Red, Grid.GetFontColorForCell(1, Column("PcsPerBundle")));
            Assert.Equal(Color.Black, Grid.GetFontColorForCell(1, Column("Length")));

            // Pieces per bundle without a bundle count marks Bundle red instead.
            Edit(0, "Bundle", 0);
            Edit(0, "PcsPerBundle", 5);
            Assert.Equal(Color.Red, Grid.GetFontColorForCell(1, Column("Bundle")));
            Assert.Equal(Color.Black, Grid.GetFontColorForCell(1, Column("PcsPerBundle")));

            // With 2 bundles of 5 and 3 loose pieces, TotalPcs = 2 × 5 + 3 = 13. Length stays red
            // until it is set, and at 1.5 the total quantity becomes 13 × 1.5 = 19.5.
            Edit(0, "Bundle", 2);
            Edit(0, "Pcs", 3);
            Assert.Equal(Color.Red, Grid.GetFontColorForCell(1, Column("Length")));
            Edit(0, "Length", 1.5);
            Assert.Equal(Color.Black, Grid.GetFontColorForCell(1, Column("Length")));
            Assert.Equal("13 19.5", string.Join(" ", Rows("TotalPcs", "TotalInventoryQuantity")[0]));

            // Choosing PIPE from the list sets both the code and the name. Clearing the code
            // resets the name and every quantity to zero and locks the Bundle cell.
            Grid.RaiseChooseFromList(0, "ItemCode", "PIPE", "Pipe");
            Assert.Equal("PIPE Pipe", Rows("ItemCode", "ItemName")[0]);
            Edit(0, "ItemCode", "");
            Assert.Equal(" 0 0 0 0 0 0", Rows("ItemName", "Bundle", "PcsPerBundle", "Pcs", "Length", "TotalPcs", "TotalInventoryQuantity")[0]);
            Assert.False(Grid.InternalSboGridObject.CommonSetting.GetCellEditable(1, Column("Bundle")));
        }

        [Fact]
        public void Ok_RefusesNoSelectedRows_QuantitiesThatDoNotAddUp_AndALocationWithRowsLeftUnselected()
        {
            Filter();
            // A click on its own selects no rows, so button 1 is refused.
            Grid.RaiseClick(0, "LocationCode");
            Assert.False(((SboButton)m_form.Controls["1"]).RaiseClick());
            Assert.Equal("No Rows Selected", m_addOn.StatusBarMessages.Last().Text);

            // Bundles without pieces per bundle do not add up to a quantity, so OK is refused even
            // with both L1 rows selected.
            Edit(0, "Bundle", 2);
            Assert.False(Ok(0, 1));
            Assert.Equal("Quantity Incorrect", m_addOn.StatusBarMessages.Last().Text);

            // With the quantities put right, selecting only row 0 leaves SCREW at L1 unselected.
            // The form names L1 in a message box and stores nothing.
            Edit(0, "Bundle", 0);
            Grid.SelectedRows.Clear();
            Assert.False(Ok(0));
            Assert.Equal("Locations Not All Lines Selected: L1", m_addOn.MessageBoxes.Single());
            Assert.Empty(Registrations());
        }

        [Fact]
        public void Ok_RegistersCountedItemsNotInStock_AndTheStockLeftUncounted()
        {
            // The default quality status for cycle counting is changed, and the form is opened
            // again before counting.
            m_company.Execute("UPDATE PMX_OSCO SET DefaultQualityStatusCodeCycleCounting = 'COUNTED'");
            Open();
            Filter();
            // Row 0 is switched from BEAM to PIPE at L1 while keeping logistic unit S1. 4 pieces
            // of 2.5 give 10.
            Grid.RaiseChooseFromList(0, "ItemCode", "PIPE", "Pipe");
            Grid.RaiseValidate(0, "ItemCode");
            Edit(0, "Pcs", 4);
            Edit(0, "Length", 2.5);
            Assert.True(Ok(0, 1));

            // BEAM's 60 at L1 is no longer counted, so it is registered as −60. SCREW is selected
            // with no quantity, giving −100. PIPE has no stock at L1, so it gets 0 stock, +10 and
            // 4 in its second unit, under the COUNTED status.
            Assert.Equal(new[] { "BEAM L1 S1 RELEASED 60 -60 -", "PIPE L1 S1 COUNTED 0 10 4", "SCREW L1 - RELEASED 100 -100 -" }, Registrations());
        }

        [Fact]
        public void DuplicateRowMenu_AddsTheRowAgainWithoutQuantities_AndGoesAwayAfterTheRightClick()
        {
            Filter();
            Edit(0, "Bundle", 2);
            // The right-click before the action adds MER_DUPL_COUNT_ROW under menu 1280, and the
            // one after the action removes it again.
            m_form.RaiseRightClick(0, true);
            Assert.Equal("1280", m_addOn.Application.Menus.Item("MER_DUPL_COUNT_ROW").Parent.UID);

            m_addOn.RaiseMenuEvent("MER_DUPL_COUNT_ROW");
            m_form.RaiseRightClick(0, false);

            // The copy is appended with the warehouse, location and item but no quantities, even
            // though row 0 had 2 bundles. Focus moves to its Bundle cell, at zero-based (3, column
            // − 1).
            Assert.Equal("01 L1 BEAM Beam 0 0", Rows("SboWarehouseCode", "LocationCode", "ItemCode", "ItemName", "Bundle", "TotalInventoryQuantity").Last());
            Assert.Equal(4, Grid.RowCount);
            Assert.Equal(Tuple.Create(3, Column("Bundle") - 1), Grid.InternalSboGridObject.FocusedCell);
            Assert.False(m_addOn.Application.Menus.Exists("MER_DUPL_COUNT_ROW"));
        }
    }
}
