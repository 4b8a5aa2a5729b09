/*
 * Builds a count screen where the user filters stock by item range, item group and storage
 * location range, enters counted bundles, pieces, lengths or plain quantities in a grid, and posts
 * the selected rows as a cycle count. Initialize lays out the controls and registers location
 * lookups. The filter button runs LoadData, which fills the data table, rebuilds the item and UOM
 * caches and then sets per-cell editability. Grid edits recompute totals in the Validate handler.
 * OK in update mode runs IsDataValid, then RegisterCount inside a transaction, then reloads the
 * grid. Column positions found by LayoutColumns and the two item caches are shared by most
 * handlers, so they must be filled before rows are touched.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Transactions;
using System.Windows.Forms;
using Fensanix.Foundation.Data;
using Fensanix.Foundation.Data.SqlClient;
using Fensanix.Foundation.Data.Sbo;
using Fensanix.Foundation.Data.Sbo.BusinessObjects;
using Fensanix.Foundation.Data.Sbo.Providers;
using Fensanix.Foundation.Data.Sbo.Utilities;
using Fensanix.Foundation.Diagnostics;
using Fensanix.Foundation.SboGui;
using Fensanix.Foundation.SboGui.Attributes;
using Fensanix.Foundation.SboGui.Controls;
using Fensanix.Foundation.SboGui.Controls.ComboBox;
using Fensanix.Foundation.SboGui.Controls.Grid;
using Fensanix.Foundation.SboGui.Data;
using Fensanix.Foundation.SboGui.Utilities;
using Fensanix.Foundation.Utilities;
using Fensanix.Sbo.Garratec.Data;
using Fensanix.Sbo.Garratec.Data.BusinessObjects;
using Fensanix.Sbo.Garratec.Data.DataObjects;
using Fensanix.Sbo.Garratec.Data.Providers;
using Fensanix.Sbo.Garratec.Gui;
using Fensanix.Sbo.Garratec.Norvotor.AddOnPlugin.Definitions;

namespace Fensanix.Sbo.Garratec.Norvotor.AddOnPlugin.Forms
{
    /// <summary>
    /// The attribute links this class to the count-locations form type and menu UID with
    /// per-instance loading; AddFormattedSearch stores its location lookups under the same form
    /// type, so the two must stay in step.
    /// </summary>
    [SboForm(SboFormLoadType.PerInstance, NorvotorFormType.NORVOTOR_COUNT_LOCATIONS, NorvotorMenuUID.COUNT_LOCATIONS)]
    public class PmxCountLocationsNorvotorForm : SboForm
    {
        /// <summary>
        /// OK and Cancel use the item IDs "1" and "2" from Definitions; only OK has logic, and it
        /// acts solely in update mode.
        /// </summary>
        private SboButton m_btnOk;
        private SboButton m_btnCancel;

        private IFormatProvider m_fmtProvGui;
        private IFormatProvider m_fmtProvConvertToDouble;

        private SboStaticText m_lblItemCode;
        private SboEditText m_txtItemCode;
        private SboEditText m_txtItemName;
        private SboLinkedButton m_itemLinkedButton;

        private SboStaticText m_lblItemCodeTo;
        private SboEditText m_txtItemCodeTo;
        private SboEditText m_txtItemNameTo;
        private SboLinkedButton m_itemToLinkedButton;

        /// <summary>
        /// The from and to item fields are bound to 50-character user data sources, which the
        /// choose-from-list handlers fill with the chosen code; LoadData reads the controls' values
        /// when it builds its query.
        /// </summary>
        private SboUserDataSource m_itemUserDataSource;
        private SboChooseFromList m_itemCodeChooseFromList;

        private SboUserDataSource m_itemToUserDataSource;
        private SboChooseFromList m_itemToChooseFromList;

        private SboStaticText m_lblItemGroup;
        /// <summary>
        /// Used only when no visible item groups are configured; it then supplies the combo's
        /// values from the OITB table.
        /// </summary>
        private SboDBDataSource m_itemGroupDBDataSource;
        private SboComboBox m_cmbItemGroup;

        private SboStaticText m_lblStorageLocationFrom;
        private SboEditText m_txtStorageLocationFrom;

        private SboStaticText m_lblStorageLocationTo;
        private SboEditText m_txtStorageLocationTo;

        /// <summary>
        /// m_dtCount backs m_dgCount; grid row numbers can differ from data table indexes, so
        /// handlers convert with GetDataTableRowIndex before reading or writing m_dtCount.
        /// </summary>
        private SboDataTable m_dtCount;
        private SboGrid m_dgCount;
        private SboButton m_btnFilter;
        /// <summary>
        /// Choose-from-list for the grid's ItemCode column, limited to inventory items and, when
        /// visible item groups are configured, to those groups.
        /// </summary>
        private SboChooseFromList m_itemChooseFromList;
        /// <summary>
        /// Grid row under the last right-click, stored before the context menu appears and read by
        /// DuplicateRow when the duplicate entry is picked.
        /// </summary>
        private int m_rightClickRowNumber;

        /// <summary>
        /// Loaded once in Initialize; RegisterCount takes the default cycle-counting quality status
        /// code from it for surplus stock and for counted stock with no match.
        /// </summary>
        private PmxOseCompany m_company;

        /// <summary>
        /// Item info keyed by item code. GetItemInfos replaces it on each load that returns rows,
        /// and it is extended when an item is picked in the grid or found in stock during
        /// RegisterCount. SetCellProperties, the Validate handler, DuplicateRow and RegisterCount
        /// index it directly, so every item code in the grid needs an entry.
        /// </summary>
        private Dictionary<string, PmxItemInfo> m_itemInfos;
        /// <summary>
        /// First UOM code per item from the UOM query, kept in step with m_itemInfos and read by
        /// IsEaches when the inventory UOM is not "EA".
        /// </summary>
        private Dictionary<string, string> m_uomItemInfos;

        /// <summary>
        /// Filled on first use by GetCompanyInfo through the SBO connection.
        /// </summary>
        private PmxOseCompanyInfo m_companyInfo;

        /// <summary>
        /// One-based grid column positions (column index plus one) set by LayoutColumns; they stay
        /// -1 until the first load. CommonSetting and cell colour calls take them as they are,
        /// while SetCellFocus calls subtract one. Example: if Bundle is the fifth column, at index
        /// 4, m_bundleIndex is 5 and focus uses 4.
        /// </summary>
        private int m_bundleIndex = -1;
        private int m_pcsIndex = -1;
        private int m_pcsPerBundleIndex = -1;
        private int m_lengthIndex = -1;
        private int m_totalInventoryQuantityIndex = -1;
        private int m_totalPcsIndex = -1;
        private int m_whsIndex = -1;
        private int m_locationIndex = -1;
        private int m_itemCodeIndex = -1;
        private int m_ssccIndex = -1;

        private static readonly ILog s_log = LogProvider.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Layout coordinates in form units, plus the item IDs of the form's controls, data
        /// sources, data table and choose-from-lists. The two location edit IDs are also the keys
        /// under which AddFormattedSearch looks up its lookups for this form type, so a renamed ID
        /// makes it add a new definition on the next Initialize.
        /// </summary>
        private static class Definitions
        {
            public const string OK_BUTTON_ID = "1";
            public const string CANCEL_BUTTON_ID = "2";
            /// <summary>
            /// Labels sit at 5 with width 120 and inputs at 140 with width 180; the "to" labels sit
            /// at 325 and their inputs at 380, and each row lies 15 units below the one before.
            /// </summary>
            public const int TXT_LEFT = 140;
            public const int WIDTH_TXT = 180;
            public const int LBL_TO_LEFT = 325;
            public const int TXT_TO_LEFT = 380;
            public const int VERTICAL_SPACER = 15;
            public const int WIDTH_LBL = 120;
            public const int LBL_LEFT = 5;
            public const string LBL_ITEM_CODE_ID = "PMX_0001";
            public const string LINKED_BUTTON_ITEM_CODE_ID = "PMX_0002";
            public const string TXT_ITEM_CODE_ID = "PMX_0003";
            public const string TXT_ITEM_NAME_ID = "PMX_0004";
            public const string DS_ITEM_ID = "DS_I";
            public const string LBL_ITEM_CODE_TO_ID = "PMX_0005";
            public const string LINKED_BUTTON_ITEM_CODE_TO_ID = "PMX_0006";
            public const string TXT_ITEM_CODE_TO_ID = "PMX_0007";
            public const string TXT_ITEM_NAME_TO_ID = "PMX_0008";
            public const string DS_ITEM_TO_ID = "DS_I_TO";
            public const string LOCATION_FROM_EDIT_TEXT_ID = "PMX_0009";
            public const string LOCATION_FROM_STATIC_TEXT_ID = "PMX_0010";
            public const string LOCATION_FROM_BUTTON_ID = "PMX_0011";
            public const string LOCATION_TO_BUTTON_ID = "PMX_0012";
            public const string LOCATION_TO_EDIT_TEXT_ID = "PMX_0013";
            public const string LOCATION_TO_STATIC_TEXT_ID = "PMX_0014";
            public const string ITEM_GROUP_COMBOBOX_ID = "PMX_0015";
            public const string ITEM_GROUP_STATIC_TEXT_ID = "PMX_0016";
            public const string USER_DATA_SOURCE_ITEM_GROUP_ID = "DS_IG";
            public const string COUNT_DATA_TABLE_ID = "PMX_DT1";
            public const string COUNT_MATRIX_ID = "PMX_M1";
            public const string CFL_ITEM_GRID = "PMX_CFL1";
            public const string CFL_ITEM_TO_ID = "PMX_CL_02";
            public const string CFL_ITEM_ID = "PMX_CL_03";
            public const string BTN_FILTER_ID = "PMX_BTN_FI";
        }

        /// <summary>
        /// Both format providers come from the parent add-on: its language for display and its SBO
        /// connection's database culture for parsing numbers read from the data table.
        /// </summary>
        public PmxCountLocationsNorvotorForm(SboAddOn parent, string formUID, SboForm parentForm) : base(parent, formUID, parentForm)
        {
            m_fmtProvGui = base.Parent.Language;
            m_fmtProvConvertToDouble = this.Parent.SboConnection.DbCultureInfo;
        }

        public override void Initialize()
        {
            base.Initialize();
            base.Title = "Count locations";

            // The size before any control is added is kept, so the form can be enlarged to at
            // least 900 by 500 at the end of Initialize.
            Size s = base.Size;

            base.Location = new Point(400, 100);

            base.LocalizationKey = "Garratec.Norvotor.AddOn.CountLocationsForm";

            #region Item controls

            base.UserDataSources.Add(Definitions.USER_DATA_SOURCE_ITEM_GROUP_ID, SboUserDataSourceDataType.dst_INTEGER);
            // top is the running vertical position; each row of filter controls moves it down by
            // VERTICAL_SPACER.
            int top = 5;
            m_txtItemCode = base.Controls.Add<SboEditText>(Definitions.TXT_ITEM_CODE_ID);
            m_txtItemCode.Location = new Point(Definitions.TXT_LEFT, top);
            m_txtItemCode.Size = new Size(Definitions.WIDTH_TXT, 14);
            m_txtItemCode.AffectsFormMode = false;
            m_txtItemCode.Enabled = true;
            m_itemUserDataSource = base.UserDataSources.Add(Definitions.DS_ITEM_ID, 50);
            // Both item choose-from-lists accept only rows where InvntItem is "Y", so each end of
            // the item range is an inventory item.
            m_itemCodeChooseFromList = base.ChooseFromLists.Add(Definitions.CFL_ITEM_ID, SboBusinessObjectType.boitem_masterdata, false);
            m_itemCodeChooseFromList.Conditions.Add("InvntItem", SboConditionOperation.co_EQUAL, "Y");
            m_txtItemCode.BindToUserDataSource(Definitions.DS_ITEM_ID);
            m_txtItemCode.SetChooseFromList(Definitions.CFL_ITEM_ID, "ItemCode");
            // The handler copies the chosen code into the user data source and the name into the
            // disabled name field below.
            m_txtItemCode.ChooseFromList += m_txtItemCode_ChooseFromList;

            m_lblItemCode = base.Controls.Add<SboStaticText>(Definitions.LBL_ITEM_CODE_ID);
            m_lblItemCode.Location = new Point(Definitions.LBL_LEFT, top);
            m_lblItemCode.Size = new Size(Definitions.WIDTH_LBL, 14);
            m_lblItemCode.LinkTo = Definitions.TXT_ITEM_CODE_ID;
            m_lblItemCode.Caption = "Item";
            m_lblItemCode.LocalizationKey = "Garratec.Norvotor.AddOn.CountLocationsForm.LblItemCode";

            m_itemLinkedButton = base.Controls.Add<SboLinkedButton>(Definitions.LINKED_BUTTON_ITEM_CODE_ID);
            // The link arrow sits right after the label, 125 units from the left, and targets the
            // item master record for the code in the from field.
            m_itemLinkedButton.Location = new Point(Definitions.LBL_LEFT + Definitions.WIDTH_LBL, top + 1);
            m_itemLinkedButton.LinkedBusinessObject = SboBusinessObjectType.boitem_masterdata;
            m_itemLinkedButton.LinkTo = Definitions.TXT_ITEM_CODE_ID;
            m_itemLinkedButton.Size = new Size(9, 9);

            m_txtItemName = base.Controls.Add<SboEditText>(Definitions.TXT_ITEM_NAME_ID);
            m_txtItemName.Location = new Point(Definitions.TXT_LEFT, top + Definitions.VERTICAL_SPACER);
            m_txtItemName.Size = new Size(Definitions.WIDTH_TXT, 14);
            m_txtItemName.AffectsFormMode = false;
            // The name field is display-only; only the choose-from-list handler sets it, and
            // LoadData does not read it.
            m_txtItemName.Enabled = false;

            m_txtItemCodeTo = base.Controls.Add<SboEditText>(Definitions.TXT_ITEM_CODE_TO_ID);
            m_txtItemCodeTo.Location = new Point(Definitions.TXT_TO_LEFT, top);
            m_txtItemCodeTo.Size = new Size(Definitions.WIDTH_TXT, 14);
            m_txtItemCodeTo.AffectsFormMode = false;
            m_txtItemCodeTo.Enabled = true;
            m_txtItemCodeTo.LinkTo = Definitions.TXT_ITEM_CODE_ID;
            m_itemToUserDataSource = base.UserDataSources.Add(Definitions.DS_ITEM_TO_ID, 50);
            m_itemToChooseFromList = base.ChooseFromLists.Add(Definitions.CFL_ITEM_TO_ID, SboBusinessObjectType.boitem_masterdata, false);
            m_itemToChooseFromList.Conditions.Add("InvntItem", SboConditionOperation.co_EQUAL, "Y");
            m_txtItemCodeTo.BindToUserDataSource(Definitions.DS_ITEM_TO_ID);
            m_txtItemCodeTo.SetChooseFromList(Definitions.CFL_ITEM_TO_ID, "ItemCode");
            m_txtItemCodeTo.ChooseFromList += m_txtItemCodeTo_ChooseFromList;

            m_lblItemCodeTo = base.Controls.Add<SboStaticText>(Definitions.LBL_ITEM_CODE_TO_ID);
            m_lblItemCodeTo.Location = new Point(Definitions.LBL_TO_LEFT, top);
            m_lblItemCodeTo.Size = new Size(55, 14);
            m_lblItemCodeTo.Caption = "To";
            m_lblItemCodeTo.LocalizationKey = "Garratec.Norvotor.AddOn.CountLocationsForm.LblItemCodeTo";
            m_lblItemCodeTo.LinkTo = Definitions.TXT_ITEM_CODE_ID;

            m_itemToLinkedButton = base.Controls.Add<SboLinkedButton>(Definitions.LINKED_BUTTON_ITEM_CODE_TO_ID);
            m_itemToLinkedButton.Location = new Point(Definitions.LBL_TO_LEFT + 40, top + 1);
            m_itemToLinkedButton.LinkedBusinessObject = SboBusinessObjectType.boitem_masterdata;
            m_itemToLinkedButton.LinkTo = Definitions.TXT_ITEM_CODE_TO_ID;
            m_itemToLinkedButton.Size = new Size(9, 9);

            m_txtItemNameTo = base.Controls.Add<SboEditText>(Definitions.TXT_ITEM_NAME_TO_ID);
            m_txtItemNameTo.Location = new Point(Definitions.TXT_TO_LEFT, top + Definitions.VERTICAL_SPACER);
            m_txtItemNameTo.Size = new Size(Definitions.WIDTH_TXT, 14);
            m_txtItemNameTo.LinkTo = Definitions.TXT_ITEM_CODE_ID;
            m_txtItemNameTo.AffectsFormMode = false;
            m_txtItemNameTo.Enabled = false;

            // Two spacers leave room for the item name row before the item group row.
            top += Definitions.VERTICAL_SPACER;
            top += Definitions.VERTICAL_SPACER;

            m_cmbItemGroup = base.Controls.Add<SboComboBox>(Definitions.ITEM_GROUP_COMBOBOX_ID);
            m_cmbItemGroup.Location = new Point(Definitions.TXT_LEFT, top);
            m_cmbItemGroup.Size = new Size(Definitions.WIDTH_TXT, 14);
            m_cmbItemGroup.LinkTo = Definitions.ITEM_GROUP_STATIC_TEXT_ID;
            m_cmbItemGroup.DisplayValidValueDescription = true;
            m_cmbItemGroup.BindToUserDataSource(Definitions.USER_DATA_SOURCE_ITEM_GROUP_ID);
            m_cmbItemGroup.AffectsFormMode = false;
            // An empty first entry lets the user clear the group; LoadData then fails to parse it
            // as an integer and passes null for the group.
            m_cmbItemGroup.ValidValues.Add("", "");
            // Configured visible item groups replace the full group list, so the combo then offers
            // only those keys with their descriptions.
            if (GarratecGuiData.GI.VisibleItemGroups.Count > 0)
            {
                for (int i = 0; i < GarratecGuiData.GI.VisibleItemGroups.Count; i++)
                {
                    m_cmbItemGroup.ValidValues.Add(GarratecGuiData.GI.VisibleItemGroups.Keys[i].ToString(), GarratecGuiData.GI.VisibleItemGroups.Values[i].ToString());
                }
            }
            else
            {
                // Without configured groups, the OITB data source is queried, and each record
                // contributes column 0 as the value and column 1 as the description.
                m_itemGroupDBDataSource = base.DBDataSources.Add("OITB");
                m_itemGroupDBDataSource.Query();
                for (int i = 0; i < m_itemGroupDBDataSource.Size; i++)
                {
                    m_cmbItemGroup.ValidValues.Add(m_itemGroupDBDataSource.GetValue(0, i), m_itemGroupDBDataSource.GetValue(1, i).ToString());
                }
            }

            m_lblItemGroup = base.Controls.Add<SboStaticText>(Definitions.ITEM_GROUP_STATIC_TEXT_ID);
            m_lblItemGroup.Location = new Point(Definitions.LBL_LEFT, top);
            m_lblItemGroup.Size = new Size(Definitions.WIDTH_LBL, 14);
            m_lblItemGroup.LinkTo = Definitions.ITEM_GROUP_COMBOBOX_ID;
            m_lblItemGroup.Caption = "Item Group";
            m_lblItemGroup.LocalizationKey = "Garratec.Norvotor.AddOn.CountLocationsForm.LblItemGroup";

            top += Definitions.VERTICAL_SPACER;

            // The location from and to fields are free text; AddFormattedSearch attaches the
            // PMX_LOCATIONS user query to both as a lookup.
            m_txtStorageLocationFrom = base.Controls.Add<SboEditText>(Definitions.LOCATION_FROM_EDIT_TEXT_ID);
            m_txtStorageLocationFrom.Location = new Point(Definitions.TXT_LEFT, top);
            m_txtStorageLocationFrom.Size = new Size(Definitions.WIDTH_TXT, 14);
            m_txtStorageLocationFrom.LinkTo = Definitions.TXT_ITEM_CODE_ID;

            m_lblStorageLocationFrom = base.Controls.Add<SboStaticText>(Definitions.LOCATION_FROM_STATIC_TEXT_ID);
            m_lblStorageLocationFrom.Location = new Point(Definitions.LBL_LEFT, top);
            m_lblStorageLocationFrom.Size = new Size(Definitions.WIDTH_LBL, 14);
            m_lblStorageLocationFrom.LinkTo = Definitions.LOCATION_FROM_EDIT_TEXT_ID;
            m_lblStorageLocationFrom.Caption = "Storage Location From";
            m_lblStorageLocationFrom.LocalizationKey = "Garratec.Norvotor.AddOn.CountLocationsForm.LblStorageLocationFrom";

            m_txtStorageLocationTo = base.Controls.Add<SboEditText>(Definitions.LOCATION_TO_EDIT_TEXT_ID);
            m_txtStorageLocationTo.Location = new Point(Definitions.TXT_TO_LEFT, top);
            m_txtStorageLocationTo.Size = new Size(Definitions.WIDTH_TXT, 14);
            m_txtStorageLocationTo.LinkTo = Definitions.LOCATION_FROM_EDIT_TEXT_ID;

            m_lblStorageLocationTo = base.Controls.Add<SboStaticText>(Definitions.LOCATION_TO_STATIC_TEXT_ID);
            m_lblStorageLocationTo.Location = new Point(Definitions.LBL_TO_LEFT, top);
            m_lblStorageLocationTo.Size = new Size(55, 14);
            m_lblStorageLocationTo.LinkTo = Definitions.LOCATION_TO_EDIT_TEXT_ID;

            m_lblStorageLocationTo.Caption = "To";
            m_lblStorageLocationTo.LocalizationKey = "Garratec.Norvotor.AddOn.CountLocationsForm.LblStorageLocationTo";

            m_lblStorageLocationTo.LinkTo = Definitions.TXT_ITEM_CODE_ID;

            // The lookups are registered after both location fields exist and before the grid is
            // created, inside their own transaction scope.
            AddFormattedSearch();

            m_btnFilter = base.Controls.Add<SboButton>(Definitions.BTN_FILTER_ID);
            m_btnFilter.Size = new Size(100, 19);
            // The filter button sits 20 units right of the to-location input and 4 units higher,
            // to line up with the text row.
            m_btnFilter.Location = new Point(Definitions.TXT_TO_LEFT + Definitions.WIDTH_TXT + 20, top - 4);
            m_btnFilter.Click += m_btnFilter_Click;
            m_btnFilter.Caption = "Apply filter";
            m_btnFilter.LocalizationKey = "Garratec.Norvotor.AddOn.CountLocationsForm.BtnFilter";
            m_btnFilter.LinkTo = Definitions.TXT_ITEM_CODE_ID;

            top += Definitions.VERTICAL_SPACER;
            top += Definitions.VERTICAL_SPACER;
            #endregion

            #region Grid controls
            // The data table starts empty; the grid is bound to it near the end of Initialize,
            // LoadData fills it, and column setup happens in LayoutColumns after each load.
            m_dtCount = base.DataTables.Add(Definitions.COUNT_DATA_TABLE_ID);
            m_dgCount = base.Controls.Add<SboGrid>(Definitions.COUNT_MATRIX_ID);
            m_dgCount.Location = new Point(10, top);
            // The grid takes the form width minus 28 and the height below the filters minus 80,
            // leaving room for the OK and Cancel buttons.
            m_dgCount.Size = new Size(base.Width - 28, base.Height - top - 80);
            // Multi-selection lets the user choose which rows OK posts; IsDataValid then requires
            // every row of an affected location to be selected.
            m_dgCount.SelectionMode = SboGridSelectionMode.ssmMulti;
            m_dgCount.LocalizationKey = "Garratec.Norvotor.AddOn.CountLocationsForm.Grid";

            m_dgCount.Validate += m_dgCount_Validate;
            m_dgCount.Click += m_dgCount_Click;
            m_dgCount.LinkPressed += m_dgCount_LinkPressed;
            m_dgCount.ChooseFromList += m_dgCount_ChooseFromList;
            m_dgCount.Enabled = true;
            m_itemChooseFromList = base.ChooseFromLists.Add(Definitions.CFL_ITEM_GRID, SboBusinessObjectType.boitem_masterdata, false);
            // With visible item groups, the grid lookup adds InvntItem = "Y" joined by AND to the
            // group conditions; without them only the inventory condition applies.
            if (GarratecGuiData.GI.VisibleItemGroups.Count > 0)
            {
                m_itemChooseFromList.Conditions.Add("InvntItem", SboConditionOperation.co_EQUAL, "Y", SboConditionReleationship.cr_AND);
                // With two or more groups, the first group condition gets the extra arguments 1
                // and 0 and OR, middle groups are joined with OR, and the last gets 0 and 1 with
                // no relationship. Example with groups 100, 105 and 110: 100 with OR, then the
                // loop (i from 1 to Count - 2) adds 105 with OR, then 110 ends the list; with two
                // groups the loop adds nothing.
                if (GarratecGuiData.GI.VisibleItemGroups.Count > 1)
                {
                    m_itemChooseFromList.Conditions.Add(1, "ItmsGrpCod", SboConditionOperation.co_EQUAL, GarratecGuiData.GI.VisibleItemGroups.Keys[0].ToString(), SboConditionReleationship.cr_OR, 0);
                    for (int i = 1; i < GarratecGuiData.GI.VisibleItemGroups.Count - 1; i++)
                    {
                        m_itemChooseFromList.Conditions.Add("ItmsGrpCod", SboConditionOperation.co_EQUAL, GarratecGuiData.GI.VisibleItemGroups.Keys[i].ToString(), SboConditionReleationship.cr_OR);
                    }
                    m_itemChooseFromList.Conditions.Add(0, "ItmsGrpCod", SboConditionOperation.co_EQUAL, GarratecGuiData.GI.VisibleItemGroups.Keys[GarratecGuiData.GI.VisibleItemGroups.Count - 1].ToString(),
                        SboConditionReleationship.cr_NONE, 1);
                }
                else
                {
                    // A single group is a plain equality condition following the AND on the
                    // inventory condition.
                    m_itemChooseFromList.Conditions.Add("ItmsGrpCod", SboConditionOperation.co_EQUAL, GarratecGuiData.GI.VisibleItemGroups.Keys[0].ToString());
                }
            }
            else
            {
                m_itemChooseFromList.Conditions.Add("InvntItem", SboConditionOperation.co_EQUAL, "Y");
            }

            #endregion

            #region OK and CANCEL buttons
            m_btnOk = base.Controls.Add<SboButton>(Definitions.OK_BUTTON_ID);
            // Buttons sit 62 units above the form's bottom edge, with Cancel 75 units to the right
            // of OK.
            m_btnOk.Location = new Point(5, base.Height - 62);
            m_btnOk.Size = new Size(65, 19);
            m_btnOk.Click += m_btnOk_Click;

            m_btnCancel = base.Controls.Add<SboButton>(Definitions.CANCEL_BUTTON_ID);
            m_btnCancel.Location = new Point(m_btnOk.Location.X + 75, m_btnOk.Location.Y);
            m_btnCancel.Size = new Size(65, 19);
            m_btnCancel.Click += m_btnCancel_Click;
            #endregion

            // These menu entries are disabled for this form by their fixed UIDs.
            base.DisableMenu("1290");
            base.DisableMenu("1289");
            base.DisableMenu("1288");
            base.DisableMenu("1291");
            base.DisableMenu("1281");
            base.DisableMenu("1282");

            // The form is only ever enlarged: each dimension keeps its stored size when that
            // already exceeds 900 or 500.
            base.Size = new Size(Math.Max(s.Width, 900), Math.Max(s.Height, 500));

            // The binding happens after the resize; the grid shows columns once LoadData runs a
            // query into the table.
            m_dgCount.DataTable(m_dtCount);

            // enable copy past inside the matrix
            this.InternalSboFormObject.Settings.Enabled = false;
            this.InternalSboFormObject.Settings.MatrixUID = m_dgCount.UniqueID;
            this.InternalSboFormObject.Settings.Enabled = true;

            // The company record is read once per form instance through a short-lived connection
            // that is disposed right after.
            using (var connection = PmxDbConnectionMgr.GI.GetOpenDbConnection())
            {
                PmxOseCompanyProvider companyProvider = new PmxOseCompanyProvider(connection);
                m_company = companyProvider.GetCompany();
            }

            this.SetActiveControl(m_txtItemCode);
        }

        /// <summary>
        /// Acts only when the click lands on a row, since Row is -1 otherwise. Before the menu
        /// opens, the duplicate entry is added under menu "1280" and the row is saved in
        /// m_rightClickRowNumber; after the event the entry is removed again, so it exists only
        /// while the context menu is shown.
        /// </summary>
        protected override void OnRightClick(SboForm sender, ItemEventArgs e)
        {
            if (e.Row != -1)
            {
                if (e.BeforeAction)
                {
                    SAPbouiCOM.MenuItem menuItem = this.InternalSboApplicationObject.Menus.Item("1280");

                    SboApplicationHelper.AddMenuItem(InternalSboApplicationObject,
                        menuItem,
                        NorvotorMenuUID.DUPLICATE_COUNT_ROW,
                        LocalizerHelper.GetMessage(this.Parent.ScreenLocalizer, "Garratec.Norvotor.AddOn.CountLocationsForm.DuplicateRow"),
                        SAPbouiCOM.BoMenuType.mt_STRING);
                    m_rightClickRowNumber = e.Row;
                }
                else
                {
                    this.InternalSboApplicationObject.Menus.RemoveEx(NorvotorMenuUID.DUPLICATE_COUNT_ROW);
                }

            }
        }

        /// <summary>
        /// The duplicate entry is handled in two phases: before the action DuplicateRow appends the
        /// copy, and after it focus moves to the new last data table row. The focus column is the
        /// total inventory quantity for eaches items and Bundle otherwise, each minus one to turn
        /// the one-based index into a zero-based one.
        /// </summary>
        protected override void OnAllMenuEvents(MenuEventArgs e)
        {
            base.OnAllMenuEvents(e);

            if (e.MenuUID == NorvotorMenuUID.DUPLICATE_COUNT_ROW && e.BeforeAction)
            {
                this.DuplicateRow();
            }

            if (e.MenuUID == NorvotorMenuUID.DUPLICATE_COUNT_ROW && !e.BeforeAction)
            {
                string itemCode = Convert.ToString(this.m_dtCount.Rows[m_dtCount.Rows.Count - 1]["ItemCode"]);
                if (!String.IsNullOrEmpty(itemCode))
                {
                    // Rows without an item code get no focus change, since there is no item to
                    // classify.
                    PmxItemInfo itemInfo = m_itemInfos[itemCode];
                    this.m_dgCount.SetCellFocusForDataTableIndex(m_dtCount.Rows.Count - 1,
                        this.IsEaches(itemInfo) ? m_totalInventoryQuantityIndex - 1 : m_bundleIndex - 1);
                }
            }
        }

        /// <summary>
        /// Runs after a lookup in the ItemCode column. The chosen code and name are written into
        /// the data table row; if the item is new to this form, its info and UOM are fetched and
        /// added to both caches. The row's cells are then set up for eaches or bundle entry,
        /// without focus or recount prefill. Any error is logged and shown in the status bar and is
        /// not rethrown.
        /// </summary>
        private void m_dgCount_ChooseFromList(object sender, SboChooseFromListEventArgs e)
        {
            if (e.BeforeAction == false && e.ColumnID == "ItemCode")
            {
                try
                {
                    // e.Row is a grid row; the data table index can differ once the sortable
                    // columns are sorted, so it is translated first.
                    int rowIndex = this.m_dgCount.InternalSboGridObject.GetDataTableRowIndex(e.Row);

                    string itemCode = e.SelectedCodeValue;
                    string itemName = e.SelectedNameValue;
                    m_dtCount.SetValue("ItemCode", rowIndex, itemCode);
                    m_dtCount.SetValue("ItemName", rowIndex, itemName);
                    // check if iteminfo was cached
                    PmxItemInfo itemInfo;
                    if (!m_itemInfos.TryGetValue(itemCode, out itemInfo))
                    {
                        using (PmxDbConnection dbConn = PmxDbConnectionMgr.GI.GetOpenDbConnection())
                        {
                            PmxItemAllConnectionsProvider itemProvider = new PmxItemAllConnectionsProvider(dbConn);
                            m_itemInfos.Add(itemCode, itemProvider.GetCachedItemInfo(itemCode));

                            string uomQuery = SboCommands.GetItemUomInfo(new Collection<String> { itemCode }, dbConn.DbTool);
                            using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, uomQuery, dbConn))
                            {
                                while (!rs.EoF)
                                {
                                    string itemCodeRes = rs.GetTypedValue<string>("ItemCode");
                                    // The UOM query can return several rows per item; only the
                                    // first code per item is kept, as in GetItemInfos.
                                    if (!m_uomItemInfos.ContainsKey(itemCodeRes))
                                    {
                                        m_uomItemInfos.Add(itemCodeRes, rs.GetTypedValue<string>("UomCode"));
                                    }
                                    rs.MoveNext();
                                }
                            }
                        }
                    }
                    // No focus and no prefill: the row only gets the eaches or bundle layout for
                    // its new item.
                    this.SetCellProperties(e.Row, false, false);
                }
                catch (Exception ex)
                {
                    s_log.Error(ex.Message, ex);
                    this.Parent.SetStatusBarMessage(ex.Message, SboStatusBarMessageTime.smt_Long, SboStatusBarMessageType.sbmt_Error);
                }
            }
        }

        private void m_dgCount_LinkPressed(object sender, SboLinkPressedEventArgs e)
        {

        }

        /// <summary>
        /// Clicking a row puts the form in update mode after the click is processed; that is the
        /// only mode in which OK posts counts.
        /// </summary>
        private void m_dgCount_Click(object sender, SboGridEventArgs e)
        {
            if (!e.BeforeAction)
            {
                if (e.Row > -1)
                    this.FormMode = SboFormMode.fm_UPDATE_MODE;
            }
        }

        /// <summary>
        /// Runs after a cell is left. For bundle, pieces and length edits on non-eaches items it
        /// recomputes the row's totals and colours inconsistent cells red; for ItemCode edits it
        /// resets or reconfigures the row.
        /// </summary>
        private void m_dgCount_Validate(object sender, SboGridEventArgs e)
        {
            if (!e.BeforeAction)
            {
                if (e.ColumnID == "Bundle" || e.ColumnID == "PcsPerBundle" || e.ColumnID == "Pcs" || e.ColumnID == "Length")
                {
                    int rowIndex = m_dgCount.GetDataTableRowIndex(e.Row);
                    string itemCode = Convert.ToString(m_dtCount.Rows[rowIndex]["ItemCode"]);
                    PmxItemInfo itemInfo = m_itemInfos[itemCode];

                    if (!IsEaches(itemInfo))
                    {
                        using (var refresher = new Freezer(this))
                        {

                            // The four values are read back from the data table, so they reflect
                            // the whole current row and not just the edited cell; length is parsed
                            // with the database culture.
                            int bundle = Convert.ToInt32(m_dtCount.Rows[rowIndex]["Bundle"]);
                            int pcsPerBundle = Convert.ToInt32(m_dtCount.Rows[rowIndex]["PcsPerBundle"]);
                            int pcs = Convert.ToInt32(m_dtCount.Rows[rowIndex]["Pcs"]);
                            double length = Convert.ToDouble(m_dtCount.Rows[rowIndex]["Length"], this.m_fmtProvConvertToDouble);

                            // Red marks the same combinations that IsDataValid rejects. Example:
                            // bundle 3 with pieces per bundle 0 colours PcsPerBundle red, bundle 0
                            // with pieces per bundle 12 colours Bundle red, and any pieces with
                            // length 0 colour Length red. Cell colour calls use the grid row plus
                            // one and the one-based column index.
                            if (bundle > 0 && pcsPerBundle == 0)
                            {
                                this.m_dgCount.SetFontColorForCell(e.Row + 1, this.m_pcsPerBundleIndex, Color.Red);
                            }
                            else
                            {
                                this.m_dgCount.SetFontColorForCell(e.Row + 1, this.m_pcsPerBundleIndex, Color.Black);
                            }

                            if (pcsPerBundle > 0 && bundle == 0)
                            {
                                this.m_dgCount.SetFontColorForCell(e.Row + 1, this.m_bundleIndex, Color.Red);
                            }
                            else
                            {
                                this.m_dgCount.SetFontColorForCell(e.Row + 1, this.m_bundleIndex, Color.Black);
                            }

                            if (((pcsPerBundle > 0 && bundle > 0) || pcs > 0) && length == 0)
                            {
                                this.m_dgCount.SetFontColorForCell(e.Row + 1, this.m_lengthIndex, Color.Red);
                            }
                            else
                            {
                                this.m_dgCount.SetFontColorForCell(e.Row + 1, this.m_lengthIndex, Color.Black);
                            }

                            // Total pieces are bundles times pieces per bundle plus loose pieces,
                            // and the inventory quantity is that sum times the length. Example: 2
                            // bundles of 10 plus 3 pieces at length 6.5 gives TotalPcs 23 and
                            // TotalInventoryQuantity 149.5.
                            m_dtCount.Rows[rowIndex]["TotalInventoryQuantity"] = (bundle * pcsPerBundle + pcs) * length;
                            m_dtCount.Rows[rowIndex]["TotalPcs"] = (bundle * pcsPerBundle + pcs);
                        }
                    }
                }
                // OriginalItemCode holds the code the row was loaded with; the row is reprocessed
                // when its code changed or was cleared. Clearing wipes the name and every
                // quantity, and SetCellProperties then hides and locks the quantity cells.
                if (e.ColumnID == "ItemCode")
                {
                    int rowIndex = m_dgCount.GetDataTableRowIndex(e.Row);
                    string itemCode = Convert.ToString(m_dtCount.Rows[rowIndex]["ItemCode"]);
                    string orgItemCode = Convert.ToString(this.m_dtCount.Rows[rowIndex]["OriginalItemCode"]);

                    if (itemCode != orgItemCode || String.IsNullOrEmpty(itemCode))
                    {
                        using (var refresher = new Freezer(this))
                        {
                            if (String.IsNullOrEmpty(itemCode))
                            {
                                m_dtCount.Rows[rowIndex]["ItemName"] = "";
                                m_dtCount.Rows[rowIndex]["Bundle"] = 0;
                                m_dtCount.Rows[rowIndex]["Pcs"] = 0;
                                m_dtCount.Rows[rowIndex]["PcsPerBundle"] = 0;
                                m_dtCount.Rows[rowIndex]["Length"] = 0;
                                m_dtCount.Rows[rowIndex]["TotalInventoryQuantity"] = 0;
                                m_dtCount.Rows[rowIndex]["TotalPcs"] = 0;
                            }
                            this.SetCellProperties(e.Row, false, false);
                        }
                    }
                }
            }
        }

        private void m_btnFilter_Click(object sender, SboButtonEventArgs e)
        {
            // Focus leaves the grid before the reload, and ApplyFilter(true) sets OK mode
            // afterwards, so a fresh load starts with no pending changes.
            this.ActiveControl = m_txtItemCode;
            this.ApplyFilter(true);
        }

        /// <summary>
        /// An empty selection leaves the current value untouched.
        /// </summary>
        private void m_txtItemCode_ChooseFromList(object sender, SboChooseFromListEventArgs e)
        {
            if (e.BeforeAction == false)
            {
                if (!string.IsNullOrEmpty(e.SelectedCodeValue))
                {
                    m_itemUserDataSource.Value = e.SelectedCodeValue;
                    m_txtItemName.Value = e.SelectedNameValue;
                }
            }
        }

        private void m_txtItemCodeTo_ChooseFromList(object sender, SboChooseFromListEventArgs e)
        {
            if (e.BeforeAction == false)
            {
                if (!string.IsNullOrEmpty(e.SelectedCodeValue))
                {
                    m_itemToUserDataSource.Value = e.SelectedCodeValue;
                    m_txtItemNameTo.Value = e.SelectedNameValue;
                }
            }
        }

        /// <summary>
        /// Only update mode does anything. Focus moves out of the grid, IsDataValid may cancel the
        /// button, RegisterCount posts the selected rows, a success message is shown and the grid
        /// reloads without resetting the form mode. An exception is logged, shown in the status bar
        /// and cancels the button; the reload is then skipped, so the grid keeps the user's
        /// entries.
        /// </summary>
        private void m_btnOk_Click(object sender, SboButtonEventArgs e)
        {
            switch (this.FormMode)
            {
                case SboFormMode.fm_UPDATE_MODE:
                    {
                        try
                        {
                            base.SetActiveControl(m_txtItemCode);
                            if (!this.IsDataValid())
                            {
                                e.Cancel = true;
                                return;
                            }
                            this.RegisterCount();
                            this.Parent.SetStatusBarMessageLocalized("Garratec.Norvotor.AddOn.CountLocationsForm.Messages.UpdateComplete",
                                SboStatusBarMessageTime.smt_Long, SboStatusBarMessageType.sbmt_Success);
                            // ApplyFilter(false) reloads with the same filter values and leaves
                            // the form mode as it is.
                            this.ApplyFilter(false);
                        }
                        catch (Exception ex)
                        {
                            s_log.Error(ex.Message, ex);
                            this.Parent.SetStatusBarMessage(ex.Message, SboStatusBarMessageTime.smt_Long, SboStatusBarMessageType.sbmt_Error);
                            e.Cancel = true;
                        }

                        break;
                    }
            }
        }

        private void m_btnCancel_Click(object sender, SboButtonEventArgs e)
        {

        }

        /// <summary>
        /// Posts the selected grid rows as cycle count differences per location inside one
        /// transaction scope. Selected rows are first grouped by location and by item plus SSCC.
        /// Then, for each location, existing registrations are removed, current stock is queried
        /// and matched against each counted entry, and unmatched stock is written off. The scope is
        /// completed only after every location is processed, so an exception disposes it
        /// uncompleted.
        /// </summary>
        private void RegisterCount()
        {
            using (TransactionScope transaction = PmxDbConnection.GetNewTransactionScope())
            {
                using (PmxDbConnection dbConn = PmxDbConnectionMgr.GI.GetOpenDbConnection())
                {
                    PmxItemAllConnectionsProvider itemInfoProvider = new PmxItemAllConnectionsProvider(dbConn);
                    PmxCycleCountProvider countProvider = new PmxCycleCountProvider(dbConn);
                    PmxCycleCountRegistrationProvider registrationProvider = new PmxCycleCountRegistrationProvider(dbConn);

                    // Maps a location code to entries keyed "itemCode|sscc"; duplicated rows with
                    // the same item and SSCC add into one entry.
                    Dictionary<string, Dictionary<string, CycleCountInventoryItemInfo>> locationRows
                        = new Dictionary<string, Dictionary<string, CycleCountInventoryItemInfo>>();

                    foreach (int row in this.m_dgCount.GetSelectedRows())
                    {
                        int dtRow = this.m_dgCount.GetDataTableRowIndex(row);

                        // Rows with no location or no item code are skipped.
                        string locationCode = m_dtCount.Rows[dtRow]["LocationCode"] as string;
                        if (!string.IsNullOrEmpty(locationCode))
                        {
                            if (!locationRows.ContainsKey(locationCode))
                            {
                                locationRows.Add(locationCode, new Dictionary<string, CycleCountInventoryItemInfo>());
                            }

                            string itemCode = Convert.ToString(m_dtCount.Rows[dtRow]["ItemCode"]);
                            if (!string.IsNullOrEmpty(itemCode))
                            {
                                string sscc = Convert.ToString(m_dtCount.Rows[dtRow]["SSCC"]);
                                // TotalInventoryQuantity becomes the counted difference; TotalPcs
                                // serves as the second-UOM amount only for catch-weight items.
                                double countedQty = Convert.ToDouble(m_dtCount.Rows[dtRow]["TotalPcs"], m_fmtProvConvertToDouble);
                                double countedInventoryQty = Convert.ToDouble(m_dtCount.Rows[dtRow]["TotalInventoryQuantity"], m_fmtProvConvertToDouble);
                                PmxItemInfo itemInfo = m_itemInfos[itemCode];

                                string key = string.Format("{0}|{1}", itemCode, sscc);

                                // Existing keys accumulate whatever the amount. Example: two rows
                                // for item A without SSCC counting 40 and 15 give one entry with
                                // Difference 55.
                                if (locationRows[locationCode].ContainsKey(key))
                                {
                                    locationRows[locationCode][key].Difference += countedInventoryQty;
                                    if (itemInfo.IsCatchWeightItem)
                                    {
                                        locationRows[locationCode][key].DifferenceUom2 += countedQty;
                                    }
                                }
                                else
                                {
                                    // A first row with zero counted inventory creates no entry, so
                                    // its stock falls through to the write-off of unmatched rows
                                    // at the end of the location.
                                    if (countedInventoryQty > 0)
                                    {
                                        CycleCountInventoryItemInfo inventoryItemInfo = new CycleCountInventoryItemInfo();
                                        inventoryItemInfo.ItemCode = itemCode;
                                        inventoryItemInfo.SSCC = sscc;
                                        inventoryItemInfo.LocationCode = locationCode;
                                        inventoryItemInfo.Difference = countedInventoryQty;
                                        inventoryItemInfo.ItemInfo = itemInfo;
                                        if (itemInfo.IsCatchWeightItem)
                                        {
                                            inventoryItemInfo.DifferenceUom2 = countedQty;
                                        }
                                        locationRows[locationCode].Add(key, inventoryItemInfo);
                                    }
                                }
                            }
                        }
                    }

                    foreach (string location in locationRows.Keys)
                    {
                        // Gathers every difference line for this location, sent in a single
                        // PerformCountDuringCycleCount call.
                        Collection<CycleCountInventoryItemInfo> newInventoryItemInfos = new Collection<CycleCountInventoryItemInfo>();
                        // Existing registrations for the location are cleared before the new count
                        // is computed.
                        registrationProvider.RemoveRegistrations(location);

                        // Stock is fetched for this location only, in the inventory packaging
                        // unit, and copied into a DataSet so it can be filtered with
                        // DataTable.Select and trimmed as entries are matched.
                        string productsQuery = SboCommands.GetProductsFromStockOrderByName(null, null, location, null, false, null, false, null, null, null, false,
                            Fensanix.Sbo.Garratec.Data.SboCommands.PackagingUnit.Inventory, null, dbConn.DbTool);
                        DataSet productsInLocationDataSet = null;
                        using (ISboRecordset productsInLocationRecordset = SboRecordsetHelper.RunQuery(s_log, productsQuery, dbConn))
                        {
                            productsInLocationDataSet = SboRecordsetHelper.ConvertRecordsetToDataSet(s_log, productsInLocationRecordset);
                        }
                        // Invariant culture on the DataSet governs how DataTable.Select compares
                        // values in the filter built below.
                        productsInLocationDataSet.Locale = CultureInfo.InvariantCulture;

                        foreach (CycleCountInventoryItemInfo countedItemInfo in locationRows[location].Values)
                        {
                            DataRow[] foundRows = null;
                            // The filter matches the product code exactly and requires batch,
                            // second batch, best-before date and SSCC each to equal the counted
                            // value, or to be null when the counted value is empty. Single quotes
                            // are doubled for the filter syntax, and a best-before date becomes a
                            // one-day range. Example: item AB'1 with SSCC S1 and no batch or date
                            // gives ProductCode='AB''1' AND BatchNumber IS NULL AND BatchNumber2
                            // IS NULL AND BestBeforeDate IS NULL AND SSCC='S1'.
                            if (this.GetNumberOfRows(productsInLocationDataSet) > 0)
                            {
                                StringBuilder s = new StringBuilder();
                                string op = String.Empty;
                                s.Append(String.Format("{0}{1}='{2}'", op, "ProductCode", countedItemInfo.ItemCode.Replace("'", "''")));

                                op = " AND ";
                                if (!String.IsNullOrEmpty(countedItemInfo.BatchNumber))
                                {
                                    s.Append(String.Format("{0}{1}='{2}'", op, "BatchNumber", countedItemInfo.BatchNumber.Replace("'", "''")));
                                    op = " AND ";
                                }
                                else
                                {
                                    s.Append(String.Format("{0}{1} IS NULL", op, "BatchNumber"));
                                    op = " AND ";
                                }

                                if (!String.IsNullOrEmpty(countedItemInfo.SecondBatchNumber))
                                {
                                    s.Append(String.Format("{0}{1}='{2}'", op, "BatchNumber2", countedItemInfo.SecondBatchNumber.Replace("'", "''")));
                                    op = " AND ";
                                }
                                else
                                {
                                    s.Append(String.Format("{0}{1} IS NULL", op, "BatchNumber2"));
                                    op = " AND ";
                                }

                                if (countedItemInfo.BestBeforeDate.HasValue)
                                {
                                    s.Append(String.Format("{0}({1}>=#{2}# AND {1}<#{3}#)", op, "BestBeforeDate", countedItemInfo.BestBeforeDate.Value.ToString("yyyy/MM/dd"), countedItemInfo.BestBeforeDate.Value.AddDays(1).ToString("yyyy/MM/dd")));
                                    op = " AND ";
                                }
                                else
                                {
                                    s.Append(String.Format("{0}{1} IS NULL", op, "BestBeforeDate"));
                                    op = " AND ";
                                }

                                if (!String.IsNullOrEmpty(countedItemInfo.SSCC))
                                {
                                    s.Append(String.Format("{0}{1}='{2}'", op, "SSCC", countedItemInfo.SSCC.Replace("'", "''")));
                                    op = " AND ";
                                }
                                else
                                {
                                    s.Append(String.Format("{0}{1} IS NULL", op, "SSCC"));
                                    op = " AND ";
                                }

                                foundRows = productsInLocationDataSet.Tables[0].Select(s.ToString());
                            }

                            if (foundRows != null && foundRows.Length > 0)
                            {
                                // The counted amount is rounded to the item's UOM decimals, and
                                // CurrentStock sums all matched rows, so every line written for
                                // this entry carries the same total stock.
                                double diff = Math.Round(countedItemInfo.Difference, countedItemInfo.ItemInfo.UomDecimals);
                                double? diffUom2 = null;
                                if (countedItemInfo.ItemInfo.IsCatchWeightItem)
                                {
                                    diffUom2 = Math.Round(countedItemInfo.DifferenceUom2.Value, countedItemInfo.ItemInfo.Uom2Decimals);
                                }
                                double currentStock = 0;
                                double? currentStockUom2 = 0;
                                foreach (DataRow dr in foundRows)
                                {
                                    currentStock += Convert.ToDouble(dr["Quantity"]);
                                    if (countedItemInfo.ItemInfo.IsCatchWeightItem)
                                    {
                                        currentStockUom2 += Convert.ToDouble(dr["QuantityUom2"]);
                                    }
                                }
                                // Matched rows are consumed in order while diff stays
                                // non-negative: each row's quantity is subtracted, and a line is
                                // written only once diff reaches zero or below, carrying that
                                // remainder with the row's logistic unit, quality status and
                                // transactional info. After diff turns negative, every later row
                                // is written off at minus its full quantity. Example: counted 7
                                // against rows of 5 and 4 gives 2 (nothing written), then -2 for
                                // the second row; counted 5 gives 0 for the first, then -4.
                                foreach (DataRow dr in foundRows)
                                {
                                    double currentQty = Convert.ToDouble(dr["Quantity"]);
                                    double? currentQtyUom2 = null;
                                    if (countedItemInfo.ItemInfo.IsCatchWeightItem)
                                    {
                                        currentQtyUom2 = Convert.ToDouble(dr["QuantityUom2"]);
                                    }
                                    int? logisticUnitIdentKey = Convertor.ConvertToInt32Nullable(dr["LogUnitIdentKey"]);
                                    int? itemTransactionalInfoKey = Convertor.ConvertToInt32Nullable(dr["ItemTransactionalInfoKey"]);
                                    string qualityStatusCode = Convert.ToString(dr["QualityStatusCode"]);
                                    if (diff >= 0)
                                    {
                                        diff = diff - currentQty;
                                        if (countedItemInfo.ItemInfo.IsCatchWeightItem)
                                        {
                                            diffUom2 = diffUom2 - currentQtyUom2;
                                        }

                                        // For catch-weight items a zero main difference still
                                        // takes this branch when the second-UOM difference is not
                                        // zero; this branch and the zero branch copy the same
                                        // fields.
                                        if ((diff < 0 || (countedItemInfo.ItemInfo.IsCatchWeightItem && diffUom2.Value != 0 && diff == 0)))
                                        {
                                            //Write the new count
                                            CycleCountInventoryItemInfo cycleCountInventoryItemInfo = PmxCycleCountProvider.CopyCycleCountInventoryItemInfo(countedItemInfo);
                                            cycleCountInventoryItemInfo.Difference = diff;
                                            cycleCountInventoryItemInfo.LogisticUnitIdentKey = logisticUnitIdentKey;
                                            cycleCountInventoryItemInfo.QualityStatusCode = qualityStatusCode;
                                            cycleCountInventoryItemInfo.CurrentStock = currentStock;
                                            if (countedItemInfo.ItemInfo.IsCatchWeightItem)
                                            {
                                                cycleCountInventoryItemInfo.DifferenceUom2 = diffUom2;
                                                cycleCountInventoryItemInfo.CurrentStockUom2 = currentStockUom2;
                                            }
                                            cycleCountInventoryItemInfo.ItemTransactionalInfoKey = itemTransactionalInfoKey;
                                            newInventoryItemInfos.Add(cycleCountInventoryItemInfo);
                                        }
                                        else if (diff == 0)
                                        {
                                            CycleCountInventoryItemInfo cycleCountInventoryItemInfo = PmxCycleCountProvider.CopyCycleCountInventoryItemInfo(countedItemInfo);
                                            cycleCountInventoryItemInfo.Difference = diff;
                                            cycleCountInventoryItemInfo.LogisticUnitIdentKey = logisticUnitIdentKey;
                                            cycleCountInventoryItemInfo.QualityStatusCode = qualityStatusCode;
                                            cycleCountInventoryItemInfo.CurrentStock = currentStock;
                                            if (countedItemInfo.ItemInfo.IsCatchWeightItem)
                                            {
                                                cycleCountInventoryItemInfo.CurrentStockUom2 = currentStockUom2;
                                                cycleCountInventoryItemInfo.DifferenceUom2 = diffUom2;
                                            }
                                            cycleCountInventoryItemInfo.ItemTransactionalInfoKey = itemTransactionalInfoKey;
                                            newInventoryItemInfos.Add(cycleCountInventoryItemInfo);
                                        }
                                    }
                                    else
                                    {
                                        CycleCountInventoryItemInfo cycleCountInventoryItemInfo = PmxCycleCountProvider.CopyCycleCountInventoryItemInfo(countedItemInfo);
                                        cycleCountInventoryItemInfo.Difference = -currentQty;
                                        if (countedItemInfo.ItemInfo.IsCatchWeightItem)
                                        {
                                            cycleCountInventoryItemInfo.DifferenceUom2 = -currentQtyUom2;
                                        }
                                        cycleCountInventoryItemInfo.LogisticUnitIdentKey = logisticUnitIdentKey;
                                        cycleCountInventoryItemInfo.QualityStatusCode = qualityStatusCode;
                                        cycleCountInventoryItemInfo.CurrentStock = currentStock;
                                        if (countedItemInfo.ItemInfo.IsCatchWeightItem)
                                        {
                                            cycleCountInventoryItemInfo.CurrentStockUom2 = currentStockUom2;
                                        }
                                        cycleCountInventoryItemInfo.ItemTransactionalInfoKey = itemTransactionalInfoKey;
                                        newInventoryItemInfos.Add(cycleCountInventoryItemInfo);
                                    }
                                }
                                // A positive remainder means more was counted than all matched
                                // rows hold; the surplus is written as a new line with the
                                // company's default cycle-counting quality status and no logistic
                                // unit. Example: counted 12 against rows of 5 and 4 leaves 3.
                                if (diff > 0)
                                {
                                    CycleCountInventoryItemInfo cycleCountInventoryItemInfo = PmxCycleCountProvider.CopyCycleCountInventoryItemInfo(countedItemInfo);
                                    cycleCountInventoryItemInfo.QualityStatusCode = this.m_company.DefaultQualityStatusCodeCycleCounting;
                                    cycleCountInventoryItemInfo.Difference = diff;
                                    cycleCountInventoryItemInfo.CurrentStock = currentStock;
                                    if (countedItemInfo.ItemInfo.IsCatchWeightItem)
                                    {
                                        cycleCountInventoryItemInfo.CurrentStockUom2 = currentStockUom2;
                                        cycleCountInventoryItemInfo.DifferenceUom2 = diffUom2;
                                    }
                                    newInventoryItemInfos.Add(cycleCountInventoryItemInfo);
                                }

                                // Matched rows are removed, so the table ends up holding only
                                // stock that no counted entry claimed.
                                foreach (DataRow dr in foundRows)
                                {
                                    productsInLocationDataSet.Tables[0].Rows.Remove(dr);
                                }
                            }
                            else
                            {
                                // No stock matches this entry, so the whole counted amount is
                                // posted as new stock with the default cycle-counting quality
                                // status.
                                countedItemInfo.QualityStatusCode = this.m_company.DefaultQualityStatusCodeCycleCounting;
                                newInventoryItemInfos.Add(countedItemInfo);
                            }
                        }
                        // Every stock row left unmatched is written off. Difference is minus its
                        // quantity and CurrentStock is its quantity, and its batch, date, SSCC,
                        // logistic unit, quality status and UOMs are copied from the row where
                        // they are not null. This covers stock in a counted location that no
                        // selected row entered, or that was counted as zero.
                        if (this.GetNumberOfRows(productsInLocationDataSet) > 0)
                        {
                            foreach (DataRow dr in productsInLocationDataSet.Tables[0].Rows)
                            {
                                CycleCountInventoryItemInfo cycleCountInventoryItemInfo = new CycleCountInventoryItemInfo();
                                cycleCountInventoryItemInfo.Difference = -1 * Convert.ToDouble(dr["Quantity"]);
                                double? quantityUom2 = Convertor.ConvertToDoubleNullable(dr["QuantityUom2"]);
                                if (quantityUom2 != null)
                                {
                                    cycleCountInventoryItemInfo.DifferenceUom2 = -quantityUom2.Value;
                                    cycleCountInventoryItemInfo.CurrentStockUom2 = quantityUom2;
                                }
                                cycleCountInventoryItemInfo.LocationCode = Convert.ToString(dr["DefaultLocationCode"]);
                                cycleCountInventoryItemInfo.ItemCode = Convert.ToString(dr["ProductCode"]);
                                cycleCountInventoryItemInfo.ItemTransactionalInfoKey = dr.IsNull("ItemTransactionalInfoKey") ? null : (int?)Convert.ToInt32(dr["ItemTransactionalInfoKey"]);
                                cycleCountInventoryItemInfo.CurrentStock = Convert.ToDouble(dr["Quantity"]);
                                if (!dr.IsNull("ProductDescription"))
                                {
                                    cycleCountInventoryItemInfo.ItemDescription = Convert.ToString(dr["ProductDescription"]);
                                }
                                if (!dr.IsNull("BatchNumber"))
                                {
                                    cycleCountInventoryItemInfo.BatchNumber = Convert.ToString(dr["BatchNumber"]);
                                }
                                if (!dr.IsNull("BatchNumber2"))
                                {
                                    cycleCountInventoryItemInfo.SecondBatchNumber = Convert.ToString(dr["BatchNumber2"]);
                                }
                                if (!dr.IsNull("BestBeforeDate"))
                                {
                                    cycleCountInventoryItemInfo.BestBeforeDate = Convert.ToDateTime(dr["BestBeforeDate"]);
                                }
                                if (!dr.IsNull("SSCC"))
                                {
                                    cycleCountInventoryItemInfo.SSCC = Convert.ToString(dr["SSCC"]);
                                }
                                if (!dr.IsNull("LogUnitIdentKey"))
                                {
                                    cycleCountInventoryItemInfo.LogisticUnitIdentKey = Convert.ToInt32(dr["LogUnitIdentKey"]);
                                }
                                if (!dr.IsNull("QualityStatusCode"))
                                {
                                    cycleCountInventoryItemInfo.QualityStatusCode = Convert.ToString(dr["QualityStatusCode"]);
                                }
                                if (!dr.IsNull("InventoryUom"))
                                {
                                    cycleCountInventoryItemInfo.Uom = Convert.ToString(dr["InventoryUom"]);
                                }
                                if (!dr.IsNull("Uom2"))
                                {
                                    cycleCountInventoryItemInfo.Uom2 = Convert.ToString(dr["Uom2"]);
                                }

                                // Items found only in stock may be missing from the caches, so
                                // their info and first UOM code are fetched here before ItemInfo
                                // is set.
                                if (!m_itemInfos.ContainsKey(cycleCountInventoryItemInfo.ItemCode))
                                {
                                    m_itemInfos.Add(cycleCountInventoryItemInfo.ItemCode, itemInfoProvider.GetCachedItemInfo(cycleCountInventoryItemInfo.ItemCode));
                                    string uomQuery = SboCommands.GetItemUomInfo(new Collection<String> { cycleCountInventoryItemInfo.ItemCode }, dbConn.DbTool);
                                    using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, uomQuery, dbConn))
                                    {
                                        while (!rs.EoF)
                                        {
                                            string itemCodeRes = rs.GetTypedValue<string>("ItemCode");
                                            if (!m_uomItemInfos.ContainsKey(itemCodeRes))
                                            {
                                                m_uomItemInfos.Add(itemCodeRes, rs.GetTypedValue<string>("UomCode"));
                                            }
                                            rs.MoveNext();
                                        }
                                    }
                                }
                                cycleCountInventoryItemInfo.ItemInfo = m_itemInfos[cycleCountInventoryItemInfo.ItemCode];
                                newInventoryItemInfos.Add(cycleCountInventoryItemInfo);
                            }
                        }
                        // A location with nothing to post makes no count call, though its
                        // registrations were already removed above.
                        if (newInventoryItemInfos.Count > 0)
                        {
                            countProvider.PerformCountDuringCycleCount(newInventoryItemInfos, location);
                        }
                    }
                }
                transaction.Complete();
            }
        }

        /// <summary>
        /// Returns 0 for a null DataSet or one without tables, otherwise the row count of its first
        /// table.
        /// </summary>
        private int GetNumberOfRows(DataSet ds)
        {
            if (ds != null && ds.Tables.Count > 0)
            {
                return ds.Tables[0].Rows.Count;
            }
            return 0;
        }

        /// <summary>
        /// Checks the selected rows before posting. At least one row must be selected, each must
        /// have consistent bundle, piece and length values, and every row of a location that has
        /// any selected row must itself be selected. The last rule matters because RegisterCount
        /// writes off any stock in a processed location that no selected row matched. Each failure
        /// shows a message and returns false.
        /// </summary>
        private bool IsDataValid()
        {
            int[] selectedRows = this.m_dgCount.GetSelectedRows();
            if (selectedRows.Length == 0)
            {
                this.Parent.SetStatusBarMessageLocalized("Garratec.AddOn.Messages.NoRowsSelected",
                    SboStatusBarMessageTime.smt_Long, SboStatusBarMessageType.sbmt_Error);
                return false;
            }

            Collection<string> locations = new Collection<string>();
            Collection<int> rows = new Collection<int>();
            Collection<string> locationsToInvalidate = new Collection<string>();

            foreach (int row in selectedRows)
            {
                int dtRow = this.m_dgCount.GetDataTableRowIndex(row);
                rows.Add(dtRow);
                string locationCode = m_dtCount.Rows[dtRow]["LocationCode"] as string;
                if (!locations.Contains(locationCode))
                {
                    locations.Add(locationCode);
                }
                int bundle = Convert.ToInt32(m_dtCount.Rows[dtRow]["Bundle"]);
                int pcsPerBundle = Convert.ToInt32(m_dtCount.Rows[dtRow]["PcsPerBundle"]);
                int pcs = Convert.ToInt32(m_dtCount.Rows[dtRow]["Pcs"]);
                double length = Convert.ToDouble(m_dtCount.Rows[dtRow]["Length"], this.m_fmtProvConvertToDouble);

                // && binds tighter than ||, so the last clause reads as a bundle count or loose
                // pieces together with zero length; the three cases match the red cells set in the
                // Validate handler. Example: bundle 0, pieces per bundle 0, pieces 4 and length 0
                // fails.
                if ((bundle > 0 && pcsPerBundle == 0) || (pcsPerBundle > 0 && bundle == 0) || ((pcsPerBundle > 0 && bundle > 0) || pcs > 0) && length == 0)
                {
                    this.Parent.SetStatusBarMessageLocalized("Garratec.Norvotor.AddOn.CountLocationsForm.Messages.QuantityIncorrect",
                        SboStatusBarMessageTime.smt_Long, SboStatusBarMessageType.sbmt_Error);
                    return false;
                }
            }
            //Determine is there are locations selected in grid that have rows unselected.
            for (int i = 0; i < m_dtCount.Rows.Count; i++)
            {
                // Data table indexes missing from the collected selection are the unselected rows;
                // their locations are compared with those of the selected ones.
                if (!rows.Contains(i))
                {
                    string grdLocationCode = m_dtCount.GetValue("LocationCode", i) as string;
                    if (locations.Contains(grdLocationCode) && !locationsToInvalidate.Contains(grdLocationCode))
                    {
                        locationsToInvalidate.Add(grdLocationCode);
                    }
                }
            }

            // The message names each such location once, formatted with the invariant culture.
            if (locationsToInvalidate.Count > 0)
            {
                this.Parent.ShowMessageBoxLocalized("Garratec.Norvotor.AddOn.CountLocationsForm.Messages.LocationsNotAllLinesSelected",
                    MessageBoxButtons.OK, SqlCommandHelper.FormatColumnValue(locationsToInvalidate, CultureInfo.InvariantCulture));
                return false;
            }
            return true;
        }
        /// <summary>
        /// Appends a copy of the right-clicked row at the end of the data table. Item, name,
        /// location and warehouse are copied, every entered quantity and total starts at zero, and
        /// the earlier counted totals are carried over. SSCC is not copied, so in RegisterCount the
        /// copy forms its own "itemCode|" key. Loaded rows lock ItemCode and SSCC, but this path
        /// does not, so the copy's item code can still be changed.
        /// </summary>
        private void DuplicateRow()
        {
            using (Freezer refresher = new Freezer(this))
            {
                int dtRow = this.m_dgCount.GetDataTableRowIndex(m_rightClickRowNumber);
                string itemCode = Convert.ToString(this.m_dtCount.Rows[dtRow]["ItemCode"]);
                string itemName = Convert.ToString(this.m_dtCount.Rows[dtRow]["ItemName"]);
                string locationCode = Convert.ToString(this.m_dtCount.Rows[dtRow]["LocationCode"]);
                string whsCode = Convert.ToString(this.m_dtCount.Rows[dtRow]["SboWarehouseCode"]);
                // The source row's earlier counted totals are read with the database culture and
                // carried to the new row below.
                double? oldQuantity = Convertor.ConvertToDoubleNullable(this.m_dtCount.Rows[dtRow]["TotalCountedPcs"], this.m_fmtProvConvertToDouble);
                double? oldInventoryQuantity = Convert.ToDouble(this.m_dtCount.Rows[dtRow]["TotalCountedInventoryQuantity"], this.m_fmtProvConvertToDouble);

                // Rows.Add appends at the end, so the new row is addressed as Rows.Count - 1 from
                // here on.
                this.m_dtCount.Rows.Add();

                this.m_dtCount.Rows[this.m_dtCount.Rows.Count - 1]["ItemCode"] = itemCode;
                this.m_dtCount.Rows[this.m_dtCount.Rows.Count - 1]["ItemName"] = itemName;
                this.m_dtCount.Rows[this.m_dtCount.Rows.Count - 1]["LocationCode"] = locationCode;
                this.m_dtCount.Rows[this.m_dtCount.Rows.Count - 1]["SboWarehouseCode"] = whsCode;

                this.m_dtCount.Rows[this.m_dtCount.Rows.Count - 1]["Bundle"] = 0;
                this.m_dtCount.Rows[this.m_dtCount.Rows.Count - 1]["Pcs"] = 0;
                this.m_dtCount.Rows[this.m_dtCount.Rows.Count - 1]["PcsPerBundle"] = 0;
                this.m_dtCount.Rows[this.m_dtCount.Rows.Count - 1]["Length"] = 0;
                this.m_dtCount.Rows[this.m_dtCount.Rows.Count - 1]["TotalInventoryQuantity"] = 0;
                this.m_dtCount.Rows[this.m_dtCount.Rows.Count - 1]["TotalPcs"] = 0;

                if (oldInventoryQuantity.HasValue || oldInventoryQuantity.Value != 0)
                {
                    this.m_dtCount.Rows[this.m_dtCount.Rows.Count - 1]["TotalCountedInventoryQuantity"] = oldInventoryQuantity.Value;
                }
                if (oldQuantity.HasValue && oldQuantity.Value != 0)
                {
                    this.m_dtCount.Rows[this.m_dtCount.Rows.Count - 1]["TotalCountedPcs"] = oldQuantity.Value;
                }

                // The new row is addressed as the last grid row, RowCount minus one, and gets no
                // focus or prefill here; focus is set separately below.
                this.SetCellProperties(this.m_dgCount.RowCount - 1, false, false);

                if (!String.IsNullOrEmpty(itemCode))
                {
                    PmxItemInfo itemInfo = this.m_itemInfos[itemCode];
                    this.m_dgCount.SetCellFocusForDataTableIndex(m_dtCount.Rows.Count - 1,
                        this.IsEaches(itemInfo) ? m_totalInventoryQuantityIndex - 1 : m_bundleIndex - 1);
                }
            }
        }

        /// <summary>
        /// Makes sure both location edit fields of this form type carry a formatted search that
        /// points at the user query named PMX_LOCATIONS. For each field an existing definition is
        /// updated with the query's key; otherwise a new one is added. Both writes share one
        /// transaction scope that is completed only after both succeed, and the method runs on
        /// every Initialize.
        /// </summary>
        private void AddFormattedSearch()
        {
            using (TransactionScope t = PmxDbConnection.GetNewTransactionScope())
            {
                using (SboConnection connection = PmxDbConnectionMgr.GI.GetOpenSboConnection())
                {
                    // The internal key of the PMX_LOCATIONS user query is read once and reused for
                    // both fields.
                    int queryId;
                    using (SboUserQuery query = new SboUserQueryProvider(connection).GetUserQueryByName("PMX_LOCATIONS"))
                    {
                        queryId = query.InternalKey;
                    }
                    SboFormattedSearchProvider provider = new SboFormattedSearchProvider(connection);
                    using (SboFormattedSearch fs = provider.GetFormattedSearchIndex(NorvotorFormType.NORVOTOR_COUNT_LOCATIONS,
                        Definitions.LOCATION_FROM_EDIT_TEXT_ID, null))
                    {
                        if (fs == null)
                        {
                            using (SboFormattedSearch formattedSearch = provider.GetNewBO())
                            {
                                formattedSearch.ActionType = SboFormattedSearchAction.AddDefinition;
                                formattedSearch.FormType = NorvotorFormType.NORVOTOR_COUNT_LOCATIONS;
                                formattedSearch.ItemID = Definitions.LOCATION_FROM_EDIT_TEXT_ID;
                                formattedSearch.UserQueryID = queryId;

                                provider.AddBO(formattedSearch);
                            }
                        }
                        else
                        {
                            fs.ActionType = SboFormattedSearchAction.AddDefinition;
                            fs.FormType = NorvotorFormType.NORVOTOR_COUNT_LOCATIONS;
                            fs.ItemID = Definitions.LOCATION_FROM_EDIT_TEXT_ID;
                            fs.UserQueryID = queryId;
                            provider.UpdateBO(fs);
                        }
                    }

                    using (SboFormattedSearch fs = provider.GetFormattedSearchIndex(NorvotorFormType.NORVOTOR_COUNT_LOCATIONS,
                        Definitions.LOCATION_TO_EDIT_TEXT_ID, null))
                    {
                        if (fs == null)
                        {
                            using (SboFormattedSearch formattedSearch = provider.GetNewBO())
                            {
                                formattedSearch.ActionType = SboFormattedSearchAction.AddDefinition;
                                formattedSearch.FormType = NorvotorFormType.NORVOTOR_COUNT_LOCATIONS;
                                formattedSearch.ItemID = Definitions.LOCATION_TO_EDIT_TEXT_ID;
                                formattedSearch.UserQueryID = queryId;

                                provider.AddBO(formattedSearch);
                            }
                        }
                        else
                        {
                            fs.ActionType = SboFormattedSearchAction.AddDefinition;
                            fs.FormType = NorvotorFormType.NORVOTOR_COUNT_LOCATIONS;
                            fs.ItemID = Definitions.LOCATION_TO_EDIT_TEXT_ID;
                            fs.UserQueryID = queryId;

                            provider.UpdateBO(fs);
                        }
                    }
                }
                t.Complete();
            }
        }

        /// <summary>
        /// Delegates to LoadData; setFormMode decides whether the form returns to OK mode
        /// afterwards.
        /// </summary>
        private void ApplyFilter(bool setFormMode)
        {
            LoadData(setFormMode);
        }

        /// <summary>
        /// Opens a connection around the load and disposes it when the load ends.
        /// </summary>
        private void LoadData(bool setFormMode)
        {
            using (PmxDbConnection dbConn = PmxDbConnectionMgr.GI.GetOpenDbConnection())
            {
                LoadData(dbConn, setFormMode);
            }
        }

        /// <summary>
        /// Reads the filter controls, runs the count query into the grid's data table, rebuilds
        /// both item caches, lays out columns and per-cell states, then localizes the grid. The
        /// order matters: SetCellProperties needs the caches from GetItemInfos and the column
        /// indexes from LayoutColumns. All of it runs inside a Freezer, and OK mode is set only
        /// when setFormMode is true, as it is for the filter button.
        /// </summary>
        private void LoadData(PmxDbConnection dbConn, bool setFormMode)
        {
            this.Parent.SetStatusBarMessage("Getting the locations to be counted ...", SboStatusBarMessageTime.smt_Medium, SboStatusBarMessageType.sbmt_Information);
            using (Freezer refresher = new Freezer(this))
            {

                int? itemGroupCode = null;
                int igc;
                // An empty or non-numeric combo value leaves itemGroupCode null, which is passed
                // to the query as no group.
                if (Int32.TryParse(m_cmbItemGroup.SelectedValue, out igc))
                {
                    itemGroupCode = igc;
                }

                string query = SboCommands.GetCountDataForScreen(m_txtItemCode.Value, m_txtItemCodeTo.Value,
                    m_txtStorageLocationFrom.Value, m_txtStorageLocationTo.Value, itemGroupCode, dbConn.DbTool);

                // The query result replaces the table's content, so the caches, column indexes and
                // cell states are rebuilt right after it.
                this.m_dgCount.ExecuteQueryOnDataTable(query);
                GetItemInfos(dbConn);
                SetCellProperties();

                this.Parent.ScreenLocalizer.LocalizeSboControl(m_dgCount);
            }
            this.Parent.SetStatusBarMessage("Done ...");

            if (setFormMode)
            {
                base.FormMode = SboFormMode.fm_OK_MODE;
            }
        }

        /// <summary>
        /// Lays out the columns first so the index fields are set, then configures every row with
        /// recount prefill and locks ItemCode and SSCC on each loaded row. CommonSetting rows are
        /// one-based, hence i + 1.
        /// </summary>
        private void SetCellProperties()
        {
            using (Freezer refresher = new Freezer(this))
            {
                this.LayoutColumns();

                if (this.m_dgCount.RowCount > 0)
                {
                    for (int i = 0; i < this.m_dgCount.RowCount; i++)
                    {
                        this.SetCellProperties(i, false, true);

                        this.m_dgCount.InternalSboGridObject.CommonSetting.SetCellEditable(i + 1, m_itemCodeIndex, false);
                        this.m_dgCount.InternalSboGridObject.CommonSetting.SetCellEditable(i + 1, m_ssccIndex, false);
                    }
                }
            }
        }

        /// <summary>
        /// Configures one grid row for its item. Eaches items get only the total inventory quantity
        /// editable, with bundle, pieces, length and total pieces hidden; other items get those
        /// four editable and the total locked. Rows without an item have every quantity cell locked
        /// and hidden. With setRecountQuantities, earlier counted totals above zero are copied into
        /// the entry columns; with setCellFocus, focus goes to the first entry column.
        /// </summary>
        private void SetCellProperties(int gridRowNumber, bool setCellFocus, bool setRecountQuantities)
        {
            int dtRow = this.m_dgCount.GetDataTableRowIndex(gridRowNumber);
            string itemCode = m_dtCount.Rows[dtRow]["ItemCode"] as string;
            if (!String.IsNullOrEmpty(itemCode))
            {
                double totalCountedPcs = 0;
                double totalCountedInventoryQuantity = 0;
                // Recount totals are read only when prefill is requested, using the database
                // culture.
                if (setRecountQuantities)
                {
                    totalCountedPcs = Convert.ToDouble(m_dtCount.Rows[dtRow]["TotalCountedPcs"], this.m_fmtProvConvertToDouble);
                    totalCountedInventoryQuantity = Convert.ToDouble(m_dtCount.Rows[dtRow]["TotalCountedInventoryQuantity"], this.m_fmtProvConvertToDouble);
                }

                PmxItemInfo itemInfo = m_itemInfos[itemCode];
                if (IsEaches(itemInfo))
                {
                    this.m_dgCount.InternalSboGridObject.CommonSetting.SetCellEditable(gridRowNumber + 1, m_bundleIndex, false);
                    this.m_dgCount.InternalSboGridObject.CommonSetting.SetCellEditable(gridRowNumber + 1, m_pcsIndex, false);
                    this.m_dgCount.InternalSboGridObject.CommonSetting.SetCellEditable(gridRowNumber + 1, m_pcsPerBundleIndex, false);
                    this.m_dgCount.InternalSboGridObject.CommonSetting.SetCellEditable(gridRowNumber + 1, m_lengthIndex, false);

                    this.m_dgCount.HideTextForCell(gridRowNumber + 1, m_bundleIndex);
                    this.m_dgCount.HideTextForCell(gridRowNumber + 1, m_pcsIndex);
                    this.m_dgCount.HideTextForCell(gridRowNumber + 1, m_pcsPerBundleIndex);
                    this.m_dgCount.HideTextForCell(gridRowNumber + 1, m_lengthIndex);
                    this.m_dgCount.HideTextForCell(gridRowNumber + 1, m_totalPcsIndex);

                    // Prefill happens only for a positive earlier count, so rows never counted
                    // keep their loaded values.
                    if (setRecountQuantities && totalCountedInventoryQuantity > 0)
                    {
                        if (itemInfo.IsCatchWeightItem)
                        {// se for item 2UMs vai para a coluna da 2UM e guarda informação nas duas colunas da grid, as que vão ser registadas
                            this.m_dtCount.Rows[dtRow]["TotalInventoryQuantity"] = totalCountedInventoryQuantity;
                            this.m_dtCount.Rows[dtRow]["TotalPcs"] = totalCountedPcs;
                        }
                        else
                        {
                            this.m_dtCount.Rows[dtRow]["TotalInventoryQuantity"] = totalCountedInventoryQuantity;  
                        }
                    }

                    this.m_dgCount.InternalSboGridObject.CommonSetting.SetCellEditable(gridRowNumber + 1, m_totalInventoryQuantityIndex, true);

                    if (setCellFocus)
                    {
                        this.m_dgCount.InternalSboGridObject.SetCellFocus(gridRowNumber, m_totalInventoryQuantityIndex - 1);
                    } 
                }
                else
                {
                    this.m_dgCount.InternalSboGridObject.CommonSetting.SetCellEditable(gridRowNumber + 1, m_bundleIndex, true);
                    this.m_dgCount.InternalSboGridObject.CommonSetting.SetCellEditable(gridRowNumber + 1, m_pcsIndex, true);
                    this.m_dgCount.InternalSboGridObject.CommonSetting.SetCellEditable(gridRowNumber + 1, m_pcsPerBundleIndex, true);
                    this.m_dgCount.InternalSboGridObject.CommonSetting.SetCellEditable(gridRowNumber + 1, m_lengthIndex, true);

                    this.m_dgCount.UnhideTextForCell(gridRowNumber + 1, m_bundleIndex);
                    this.m_dgCount.UnhideTextForCell(gridRowNumber + 1, m_pcsIndex);
                    this.m_dgCount.UnhideTextForCell(gridRowNumber + 1, m_pcsPerBundleIndex);
                    this.m_dgCount.UnhideTextForCell(gridRowNumber + 1, m_lengthIndex);
                    this.m_dgCount.UnhideTextForCell(gridRowNumber + 1, m_totalPcsIndex);

                    this.m_dgCount.InternalSboGridObject.CommonSetting.SetCellEditable(gridRowNumber + 1, m_totalInventoryQuantityIndex, false);

                    // The values are chosen so the Validate formula reproduces the counted total.
                    // Catch weight: 120 counted over 8 pieces gives Pcs 8 and Length 15, and (0 ×
                    // 0 + 8) × 15 = 120. Other items: 42.5 becomes one piece of length 42.5.
                    if (setRecountQuantities && totalCountedInventoryQuantity > 0)
                    {
                        if (itemInfo.IsCatchWeightItem)
                        {
                            this.m_dtCount.Rows[dtRow]["TotalInventoryQuantity"] = totalCountedInventoryQuantity;
                            this.m_dtCount.Rows[dtRow]["TotalPcs"] = totalCountedPcs;
                            this.m_dtCount.Rows[dtRow]["Length"] = totalCountedInventoryQuantity / totalCountedPcs;
                            this.m_dtCount.Rows[dtRow]["Pcs"] = totalCountedPcs;
                        }
                        else
                        {
                            this.m_dtCount.Rows[dtRow]["TotalInventoryQuantity"] = totalCountedInventoryQuantity;
                            this.m_dtCount.Rows[dtRow]["TotalPcs"] = 1;
                            this.m_dtCount.Rows[dtRow]["Length"] = totalCountedInventoryQuantity;
                            this.m_dtCount.Rows[dtRow]["Pcs"] = 1;
                        }
                    }

                    if (setCellFocus)
                    {
                        this.m_dgCount.InternalSboGridObject.SetCellFocus(gridRowNumber, m_bundleIndex - 1);
                    }
                }
            }
            else
            {
                this.m_dgCount.InternalSboGridObject.CommonSetting.SetCellEditable(gridRowNumber + 1, m_bundleIndex, false);
                this.m_dgCount.InternalSboGridObject.CommonSetting.SetCellEditable(gridRowNumber + 1, m_pcsIndex, false);
                this.m_dgCount.InternalSboGridObject.CommonSetting.SetCellEditable(gridRowNumber + 1, m_pcsPerBundleIndex, false);
                this.m_dgCount.InternalSboGridObject.CommonSetting.SetCellEditable(gridRowNumber + 1, m_lengthIndex, false);
                this.m_dgCount.InternalSboGridObject.CommonSetting.SetCellEditable(gridRowNumber + 1, m_totalInventoryQuantityIndex, false);

                this.m_dgCount.HideTextForCell(gridRowNumber + 1, m_bundleIndex);
                this.m_dgCount.HideTextForCell(gridRowNumber + 1, m_pcsIndex);
                this.m_dgCount.HideTextForCell(gridRowNumber + 1, m_pcsPerBundleIndex);
                this.m_dgCount.HideTextForCell(gridRowNumber + 1, m_lengthIndex);
                this.m_dgCount.HideTextForCell(gridRowNumber + 1, m_totalPcsIndex);
            }
        }

        /// <summary>
        /// An item counts as eaches when its inventory UOM is "EA"; m_uomItemInfos is consulted
        /// only otherwise, and that lookup needs an entry for the item code.
        /// </summary>
        private bool IsEaches(PmxItemInfo itemInfo)
        {
            return itemInfo.InventoryUom == "EA" || m_uomItemInfos[itemInfo.ItemCode] == "EA";
        }

        /// <summary>
        /// Resets every column to editable and sortable, then locks the display columns, hides the
        /// Original columns, wires the item and warehouse links and the grid choose-from-list, and
        /// records the one-based positions of the columns other methods address. The column IDs
        /// must match the names returned by the count query.
        /// </summary>
        private void LayoutColumns()
        {
            using (var refresher = new Freezer(this))
            {
                for (int i = 0; i < m_dgCount.Columns.Count; i++)
                {
                    SboGridColumn column = m_dgCount.Columns[i];
                    column.Editable = true;
                    column.Sortable = true;

                    switch (column.UniqueID)
                    {
                        case "ItemName":
                        case "TotalCountedInventoryQuantity":
                        case "TotalCountedPcs":
                            column.Editable = false;
                            break;

                        case "SSCC":
                            m_ssccIndex = i + 1;
                            break;

                        case "LocationCode":
                            column.Editable = false;
                            m_locationIndex = i + 1;
                            break;

                        case "Bundle":
                            m_bundleIndex = i + 1;
                            break;

                        case "Pcs":
                            m_pcsIndex = i + 1;
                            break;

                        case "PcsPerBundle":
                            m_pcsPerBundleIndex = i + 1;
                            break;

                        case "Length":
                            m_lengthIndex = i + 1;
                            break;

                        case "TotalInventoryQuantity":
                            m_totalInventoryQuantityIndex = i + 1;
                            column.Editable = false;
                            break;

                        case "TotalPcs":
                            m_totalPcsIndex = i + 1;
                            column.Editable = false;
                            break;

                        // ItemCode gets an item link and the grid choose-from-list, so picking a
                        // value raises the grid's ChooseFromList handler.
                        case "ItemCode":
                            m_itemCodeIndex = i + 1;
                            ((SboGridEditTextColumn)column).LinkedObjectType = SboBusinessObjectTypeHelper.BusinessObjectTypeAsString(SboBusinessObjectType.boitem_masterdata);
                            ((SboGridEditTextColumn)column).ChooseFromListUID = Definitions.CFL_ITEM_GRID;
                            ((SboGridEditTextColumn)column).ChooseFromListAlias = "ItemCode";
                            break;

                        case "SboWarehouseCode":
                            m_whsIndex = i + 1;
                            column.Editable = false;
                            ((SboGridEditTextColumn)column).LinkedObjectType = SboBusinessObjectTypeHelper.BusinessObjectTypeAsString(SboBusinessObjectType.bowarehouse);
                            break;

                        // Hidden but kept, because the Validate handler compares against
                        // OriginalItemCode.
                        case "OriginalItemCode":
                        case "OriginalQuantity":
                        case "OriginalQuantityUom2":
                            column.Visible = false;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Collects the distinct non-empty item codes from the data table, then replaces
        /// m_itemInfos with the provider's dictionary and m_uomItemInfos with the first UOM code
        /// per item. When the table has no rows, both caches keep their previous contents.
        /// </summary>
        private void GetItemInfos(PmxDbConnection dbConn)
        {
            Collection<string> items = new Collection<string>();

            if (this.m_dtCount != null && this.m_dtCount.Rows.Count > 0)
            {
                for (int i = 0; i < this.m_dtCount.Rows.Count; i++)
                {
                    string itemCode = m_dtCount.GetValue("ItemCode", i) as string;

                    if (!string.IsNullOrEmpty(itemCode) && !items.Contains(itemCode))
                    {
                        items.Add(itemCode);
                    }
                }

                PmxItemAllConnectionsProvider itemInfoProvider = new PmxItemAllConnectionsProvider(dbConn);
                m_itemInfos = itemInfoProvider.GetCachedItemInfoInDictionary(items);
                m_uomItemInfos = new Dictionary<string, string>();
                if (items.Count > 0)
                {
                    string uomQuery = SboCommands.GetItemUomInfo(items, dbConn.DbTool);
                    using (ISboRecordset rs = SboRecordsetHelper.RunQuery(s_log, uomQuery, dbConn))
                    {
                        while (!rs.EoF)
                        {
                            string itemCode = rs.GetTypedValue<string>("ItemCode");
                            if (!m_uomItemInfos.ContainsKey(itemCode))
                            {
                                m_uomItemInfos.Add(itemCode, rs.GetTypedValue<string>("UomCode"));
                            }
                            rs.MoveNext();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Loads the company info on the first call and returns the value cached in m_companyInfo
        /// on later calls.
        /// </summary>
        private PmxOseCompanyInfo GetCompanyInfo()
        {
            if (m_companyInfo == null)
            {
                PmxOseCompanyProvider companyProvider = new PmxOseCompanyProvider(base.Parent.SboConnection);
                this.m_companyInfo = companyProvider.GetCompanyInfo();
            }
            return this.m_companyInfo;
        }

        protected override void OnResize()
        {
            base.OnResize();
        }
    }
}
