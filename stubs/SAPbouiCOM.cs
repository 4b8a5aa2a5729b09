// Stand-in for SAP Business One's UI API (SAPbouiCOM): in-memory menus, grids and form settings that
// keep what the code sets. Rows and columns of CommonSetting count from 1, as SAP's do.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SAPbouiCOM
{
    public enum BoMenuType { mt_STRING, mt_POPUP }

    /// <summary>The SAP client: its menus, with the Modules (43520) and Data (1280) menus at the top.</summary>
    public class Application
    {
        public Application()
        {
            Menus = new Menus(this, null);
            Menus.Add("43520", "Modules", BoMenuType.mt_POPUP, 0);
            Menus.Add("1280", "Data", BoMenuType.mt_POPUP, 1);
        }

        public Menus Menus { get; }

        internal Dictionary<string, MenuItem> AllMenus { get; } = new Dictionary<string, MenuItem>();
    }

    public class MenuItem
    {
        private string m_image;

        internal MenuItem(Application application, MenuItem parent, string uid, string caption, BoMenuType type)
        {
            UID = uid;
            String = caption;
            Type = type;
            Parent = parent;
            SubMenus = new Menus(application, this);
        }

        public string UID { get; }
        public string String { get; set; }
        public BoMenuType Type { get; }
        public MenuItem Parent { get; }
        public Menus SubMenus { get; }

        /// <summary>The image file of the menu (a Windows path); it must exist.</summary>
        public string Image
        {
            get { return m_image; }
            set
            {
                var path = value.Replace('\\', Path.DirectorySeparatorChar);
                if (!File.Exists(path)) throw new FileNotFoundException("Menu image not found", path);
                m_image = path;
            }
        }
    }

    /// <summary>The application's menus (Item and RemoveEx find any menu), or the sub menus of one menu.</summary>
    public class Menus : IEnumerable<MenuItem>
    {
        private readonly Application m_application;
        private readonly MenuItem m_owner;
        private readonly List<MenuItem> m_items = new List<MenuItem>();

        internal Menus(Application application, MenuItem owner)
        {
            m_application = application;
            m_owner = owner;
        }

        public int Count => m_items.Count;

        public MenuItem Item(string uid)
        {
            MenuItem item;
            if (!m_application.AllMenus.TryGetValue(uid, out item)) throw new ArgumentException("Menu not found: " + uid);
            return item;
        }

        public bool Exists(string uid) => m_application.AllMenus.ContainsKey(uid);

        public MenuItem Add(string uid, string caption, BoMenuType type, int position)
        {
            if (Exists(uid)) throw new ArgumentException("Menu already exists: " + uid);
            var item = new MenuItem(m_application, m_owner, uid, caption, type);
            m_items.Insert(Math.Min(Math.Max(position, 0), m_items.Count), item);
            m_application.AllMenus.Add(uid, item);
            return item;
        }

        public void RemoveEx(string uid)
        {
            var item = Item(uid);
            foreach (var sub in item.SubMenus.ToList()) item.SubMenus.RemoveEx(sub.UID);
            (item.Parent?.SubMenus ?? m_application.Menus).m_items.Remove(item);
            m_application.AllMenus.Remove(uid);
        }

        public IEnumerator<MenuItem> GetEnumerator() => m_items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The settings of a form (copy and paste in a matrix).</summary>
    public class FormSettings
    {
        public bool Enabled { get; set; }
        public string MatrixUID { get; set; }
    }

    public class Form
    {
        public FormSettings Settings { get; } = new FormSettings();
    }

    /// <summary>Cell settings of a grid, numbered from 1.</summary>
    public class CommonSetting
    {
        private readonly Dictionary<Tuple<int, int>, bool> m_editable = new Dictionary<Tuple<int, int>, bool>();

        public void SetCellEditable(int row, int column, bool editable) => m_editable[Tuple.Create(row, column)] = editable;

        public bool GetCellEditable(int row, int column)
        {
            bool editable;
            return !m_editable.TryGetValue(Tuple.Create(row, column), out editable) || editable;
        }
    }

    /// <summary>A grid over a data table; its rows are the data table's rows in order.</summary>
    public class Grid
    {
        public CommonSetting CommonSetting { get; } = new CommonSetting();

        /// <summary>The focused cell: row and column from 0.</summary>
        public Tuple<int, int> FocusedCell { get; private set; }

        public int GetDataTableRowIndex(int row) => row;

        public void SetCellFocus(int row, int column) => FocusedCell = Tuple.Create(row, column);
    }
}
