// Stand-in for the maker's UI framework: the controls, grid and data sources of a form (see SboGui.cs).
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Fensanix.Foundation.SboGui.Data;

namespace Fensanix.Foundation.SboGui.Controls
{
    /// <summary>An item on a form.</summary>
    public abstract class SboControl
    {
        public SboForm Form { get; internal set; }
        public string UniqueID { get; internal set; }
        public Point Location { get; set; }
        public Size Size { get; set; }
        public string LinkTo { get; set; }
        public bool Enabled { get; set; } = true;
        public bool AffectsFormMode { get; set; } = true;
        public string LocalizationKey { get; set; }
    }

    public class SboControls
    {
        private readonly SboForm m_form;
        private readonly Dictionary<string, SboControl> m_controls = new Dictionary<string, SboControl>();

        internal SboControls(SboForm form) { m_form = form; }

        public T Add<T>(string uniqueID) where T : SboControl, new()
        {
            var control = new T { Form = m_form, UniqueID = uniqueID };
            m_controls.Add(uniqueID, control);
            return control;
        }

        public SboControl this[string uniqueID] => m_controls[uniqueID];
    }

    public class SboButtonEventArgs : EventArgs
    {
        public bool Cancel { get; set; }
    }

    public class SboChooseFromListEventArgs : EventArgs
    {
        public bool BeforeAction { get; internal set; }
        public int Row { get; internal set; }
        public string ColumnID { get; internal set; }
        public string SelectedCodeValue { get; internal set; }
        public string SelectedNameValue { get; internal set; }
    }

    public class SboLinkPressedEventArgs : EventArgs
    {
        public int Row { get; internal set; }
        public string ColumnID { get; internal set; }
    }

    public class SboButton : SboControl
    {
        public string Caption { get; set; }

        public event EventHandler<SboButtonEventArgs> Click;

        /// <summary>The user presses the button (driver); false when a handler cancelled.</summary>
        public bool RaiseClick()
        {
            var e = new SboButtonEventArgs();
            Click?.Invoke(this, e);
            return !e.Cancel;
        }
    }

    public class SboStaticText : SboControl
    {
        public string Caption { get; set; }
    }

    public class SboLinkedButton : SboControl
    {
        public SboBusinessObjectType LinkedBusinessObject { get; set; }
    }

    public class SboEditText : SboControl
    {
        private string m_value = "";
        private string m_dataSourceUID;

        public string ChooseFromListUID { get; private set; }
        public string ChooseFromListAlias { get; private set; }

        public event EventHandler<SboChooseFromListEventArgs> ChooseFromList;

        /// <summary>The text; a bound edit text reads and writes its user data source.</summary>
        public string Value
        {
            get { return m_dataSourceUID == null ? m_value : Form.UserDataSources.Item(m_dataSourceUID).Value; }
            set
            {
                if (m_dataSourceUID == null) m_value = value;
                else Form.UserDataSources.Item(m_dataSourceUID).Value = value;
            }
        }

        public void BindToUserDataSource(string uid) => m_dataSourceUID = uid;

        public void SetChooseFromList(string uid, string alias)
        {
            ChooseFromListUID = uid;
            ChooseFromListAlias = alias;
        }

        /// <summary>The user picks a row of the choose from list (driver): before and after action.</summary>
        public void RaiseChooseFromList(string selectedCode, string selectedName)
        {
            foreach (var before in new[] { true, false })
                ChooseFromList?.Invoke(this, new SboChooseFromListEventArgs { BeforeAction = before, Row = -1, SelectedCodeValue = selectedCode, SelectedNameValue = selectedName });
        }
    }
}

namespace Fensanix.Foundation.SboGui.Controls.ComboBox
{
    using Fensanix.Foundation.SboGui.Controls;

    public class SboValidValues : List<KeyValuePair<string, string>>
    {
        public void Add(string value, string description) => Add(new KeyValuePair<string, string>(value, description));
    }

    public class SboComboBox : SboControl
    {
        private string m_dataSourceUID;

        public bool DisplayValidValueDescription { get; set; }
        public SboValidValues ValidValues { get; } = new SboValidValues();

        /// <summary>The selected value: the bound user data source's value.</summary>
        public string SelectedValue
        {
            get { return Form.UserDataSources.Item(m_dataSourceUID).Value; }
            set
            {
                if (!ValidValues.Any(v => v.Key == value)) throw new ArgumentException("Not a valid value: " + value);
                Form.UserDataSources.Item(m_dataSourceUID).Value = value;
            }
        }

        public void BindToUserDataSource(string uid) => m_dataSourceUID = uid;
    }
}

namespace Fensanix.Foundation.SboGui.Controls.Grid
{
    using Fensanix.Foundation.SboGui.Controls;

    public enum SboGridSelectionMode { ssmMulti }

    public class SboGridEventArgs : EventArgs
    {
        public bool BeforeAction { get; internal set; }
        public int Row { get; internal set; }
        public string ColumnID { get; internal set; }
    }

    public class SboGridColumn
    {
        public string UniqueID { get; internal set; }
        public string Title { get; set; }
        public bool Editable { get; set; } = true;
        public bool Sortable { get; set; }
        public bool Visible { get; set; } = true;
    }

    public class SboGridEditTextColumn : SboGridColumn
    {
        public string LinkedObjectType { get; set; }
        public string ChooseFromListUID { get; set; }
        public string ChooseFromListAlias { get; set; }
    }

    /// <summary>A grid over a UI data table. Cell marks number rows and columns from 1.</summary>
    public class SboGrid : SboControl
    {
        private SboDataTable m_dataTable;
        private readonly Dictionary<Tuple<int, int>, Color> m_fontColors = new Dictionary<Tuple<int, int>, Color>();
        private readonly HashSet<Tuple<int, int>> m_hiddenTexts = new HashSet<Tuple<int, int>>();

        public SboGridSelectionMode SelectionMode { get; set; }
        public List<SboGridColumn> Columns { get; } = new List<SboGridColumn>();
        public SAPbouiCOM.Grid InternalSboGridObject { get; } = new SAPbouiCOM.Grid();
        /// <summary>The rows the user selected (driver), from 0.</summary>
        public List<int> SelectedRows { get; } = new List<int>();
        public int RowCount => m_dataTable.Rows.Count;

        public event EventHandler<SboGridEventArgs> Validate;
        public event EventHandler<SboGridEventArgs> Click;
        public event EventHandler<SboLinkPressedEventArgs> LinkPressed;
        public event EventHandler<SboChooseFromListEventArgs> ChooseFromList;

        public void DataTable(SboDataTable dataTable) => m_dataTable = dataTable;

        /// <summary>Fills the grid's data table with the query's rows; the columns follow the query's.</summary>
        public void ExecuteQueryOnDataTable(string query)
        {
            m_dataTable.ExecuteQuery(query);
            Columns.Clear();
            foreach (DataColumn column in m_dataTable.Columns) Columns.Add(new SboGridEditTextColumn { UniqueID = column.ColumnName, Title = column.ColumnName });
            SelectedRows.Clear();
            m_fontColors.Clear();
            m_hiddenTexts.Clear();
        }

        public int GetDataTableRowIndex(int row) => InternalSboGridObject.GetDataTableRowIndex(row);

        public int[] GetSelectedRows() => SelectedRows.OrderBy(r => r).ToArray();

        public void SetCellFocusForDataTableIndex(int dataTableRow, int column) => InternalSboGridObject.SetCellFocus(dataTableRow, column);

        public void SetFontColorForCell(int row, int column, Color color) => m_fontColors[Tuple.Create(row, column)] = color;

        public Color GetFontColorForCell(int row, int column)
        {
            Color color;
            return m_fontColors.TryGetValue(Tuple.Create(row, column), out color) ? color : Color.Black;
        }

        public void HideTextForCell(int row, int column) => m_hiddenTexts.Add(Tuple.Create(row, column));

        public void UnhideTextForCell(int row, int column) => m_hiddenTexts.Remove(Tuple.Create(row, column));

        public bool IsTextHiddenForCell(int row, int column) => m_hiddenTexts.Contains(Tuple.Create(row, column));

        /// <summary>The user leaves an edited cell (driver): before and after action.</summary>
        public void RaiseValidate(int row, string columnID) => Raise(Validate, row, columnID);

        /// <summary>The user clicks a cell (driver): before and after action.</summary>
        public void RaiseClick(int row, string columnID) => Raise(Click, row, columnID);

        /// <summary>The user presses a cell's link arrow (driver).</summary>
        public void RaiseLinkPressed(int row, string columnID) => LinkPressed?.Invoke(this, new SboLinkPressedEventArgs { Row = row, ColumnID = columnID });

        /// <summary>The user picks a row of a cell's choose from list (driver): before and after action.</summary>
        public void RaiseChooseFromList(int row, string columnID, string selectedCode, string selectedName)
        {
            foreach (var before in new[] { true, false })
                ChooseFromList?.Invoke(this, new SboChooseFromListEventArgs { BeforeAction = before, Row = row, ColumnID = columnID, SelectedCodeValue = selectedCode, SelectedNameValue = selectedName });
        }

        private void Raise(EventHandler<SboGridEventArgs> handler, int row, string columnID)
        {
            foreach (var before in new[] { true, false })
                handler?.Invoke(this, new SboGridEventArgs { BeforeAction = before, Row = row, ColumnID = columnID });
        }
    }
}

namespace Fensanix.Foundation.SboGui.Data
{
    public enum SboUserDataSourceDataType { dst_ALPHANUMERIC, dst_INTEGER }

    public class SboUserDataSource
    {
        public string UID { get; internal set; }
        public SboUserDataSourceDataType DataType { get; internal set; }
        public int Length { get; internal set; }
        public string Value { get; set; } = "";
    }

    public class SboUserDataSources
    {
        private readonly Dictionary<string, SboUserDataSource> m_sources = new Dictionary<string, SboUserDataSource>();

        public SboUserDataSource Add(string uid, SboUserDataSourceDataType dataType) => Add(new SboUserDataSource { UID = uid, DataType = dataType });

        public SboUserDataSource Add(string uid, int length) =>
            Add(new SboUserDataSource { UID = uid, DataType = SboUserDataSourceDataType.dst_ALPHANUMERIC, Length = length });

        public SboUserDataSource Item(string uid) => m_sources[uid];

        private SboUserDataSource Add(SboUserDataSource source)
        {
            m_sources.Add(source.UID, source);
            return source;
        }
    }

    public class SboCondition
    {
        public int BracketOpenNum { get; internal set; }
        public string Alias { get; internal set; }
        public SboConditionOperation Operation { get; internal set; }
        public string CondVal { get; internal set; }
        public SboConditionReleationship Relationship { get; internal set; }
        public int BracketCloseNum { get; internal set; }
    }

    public class SboConditions : List<SboCondition>
    {
        public void Add(string alias, SboConditionOperation operation, string value) => Add(0, alias, operation, value, SboConditionReleationship.cr_NONE, 0);

        public void Add(string alias, SboConditionOperation operation, string value, SboConditionReleationship relationship) =>
            Add(0, alias, operation, value, relationship, 0);

        public void Add(int bracketOpen, string alias, SboConditionOperation operation, string value, SboConditionReleationship relationship, int bracketClose) =>
            Add(new SboCondition { BracketOpenNum = bracketOpen, Alias = alias, Operation = operation, CondVal = value, Relationship = relationship, BracketCloseNum = bracketClose });
    }

    public class SboChooseFromList
    {
        public string UniqueID { get; internal set; }
        public SboBusinessObjectType ObjectType { get; internal set; }
        public bool MultiSelection { get; internal set; }
        public SboConditions Conditions { get; } = new SboConditions();
    }

    public class SboChooseFromLists
    {
        private readonly Dictionary<string, SboChooseFromList> m_lists = new Dictionary<string, SboChooseFromList>();

        public SboChooseFromList Add(string uid, SboBusinessObjectType objectType, bool multiSelection)
        {
            var list = new SboChooseFromList { UniqueID = uid, ObjectType = objectType, MultiSelection = multiSelection };
            m_lists.Add(uid, list);
            return list;
        }

        public SboChooseFromList Item(string uid) => m_lists[uid];
    }

    /// <summary>A table of the company database on a form, read by Query().</summary>
    public class SboDBDataSource
    {
        private readonly SboForm m_form;
        private DataTable m_rows = new DataTable();

        internal SboDBDataSource(SboForm form, string tableName)
        {
            m_form = form;
            TableName = tableName;
        }

        public string TableName { get; }
        public int Size => m_rows.Rows.Count;

        public void Query() => m_rows = m_form.Parent.SboConnection.Query("SELECT * FROM \"" + TableName + "\"");

        /// <summary>A field's value as text, as SAP gives it.</summary>
        public string GetValue(int column, int row) => Convert.ToString(m_rows.Rows[row][column], CultureInfo.InvariantCulture);
    }

    public class SboDBDataSources
    {
        private readonly SboForm m_form;

        internal SboDBDataSources(SboForm form) { m_form = form; }

        public SboDBDataSource Add(string tableName) => new SboDBDataSource(m_form, tableName);
    }

    /// <summary>A data table of the SAP client. It holds no NULL: a NULL number reads as 0 and a NULL text as "".</summary>
    public class SboDataTable
    {
        private readonly SboForm m_form;
        private DataTable m_table = new DataTable();

        internal SboDataTable(SboForm form, string uid)
        {
            m_form = form;
            UniqueID = uid;
        }

        public string UniqueID { get; }
        public DataRowCollection Rows => m_table.Rows;
        public DataColumnCollection Columns => m_table.Columns;

        public object GetValue(string column, int row) => m_table.Rows[row][column];

        public void SetValue(string column, int row, object value) => m_table.Rows[row][column] = value;

        public void ExecuteQuery(string query)
        {
            var result = m_form.Parent.SboConnection.Query(query);
            var table = new DataTable();
            foreach (DataColumn column in result.Columns)
            {
                // A column whose type the query leaves as object is made a double here, so its
                // NULLs read as 0. SAP's data table instead takes each column's type from the
                // database field the query returns.
                var type = column.DataType == typeof(object) ? typeof(double) : column.DataType;
                var number = type != typeof(string) && type != typeof(DateTime);
                table.Columns.Add(column.ColumnName, type).DefaultValue = number ? Convert.ChangeType(0, type) : (object)"";
            }
            foreach (DataRow row in result.Rows)
                table.Rows.Add(row.ItemArray.Select((v, i) => v is DBNull ? table.Columns[i].DefaultValue : v).ToArray());
            m_table = table;
        }
    }

    public class SboDataTables
    {
        private readonly SboForm m_form;
        private readonly Dictionary<string, SboDataTable> m_tables = new Dictionary<string, SboDataTable>();

        internal SboDataTables(SboForm form) { m_form = form; }

        public SboDataTable Add(string uid)
        {
            var table = new SboDataTable(m_form, uid);
            m_tables.Add(uid, table);
            return table;
        }

        public SboDataTable Item(string uid) => m_tables[uid];
    }
}
