/*
 * WinForms building blocks for the app's windows: theme colours and fonts, plus factory methods
 * for preconfigured buttons, grids, labels and log boxes. It also defines containers for a
 * two-column form, a header bar, a card, a vertical stack and a page host with side navigation.
 * The containers rely on WinForms docking, where the control added last is docked first. So the
 * order of Controls.Add calls decides which control takes an edge and which fills the rest.
 * PageHost keeps one panel per key and shows one at a time, and SyncRows refreshes a grid in
 * place.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BackupBox.Common
{
    /// <summary>窗体按页切换的约定：有哪些页，切到哪一页。</summary>
    public interface IPageFlow
    {
        IEnumerable<string> PageKeys { get; }
        void NavigateTo(string key);
    }

    public static class Theme
    {
        public static readonly Color Page = Color.FromArgb(243, 245, 248);
        public static readonly Color Card = Color.White;
        public static readonly Color Text1 = Color.FromArgb(31, 41, 55);
        public static readonly Color Text2 = Color.FromArgb(107, 114, 128);
        public static readonly Color Ok = Color.FromArgb(22, 163, 74);
        public static readonly Color Err = Color.FromArgb(220, 38, 38);
        public static readonly Color Disabled = Color.FromArgb(156, 163, 175);
        public static readonly Color Info = Color.FromArgb(37, 99, 235);
        public static readonly Color InfoSoft = Color.FromArgb(219, 234, 254);
        public static readonly Color LogBg = Color.FromArgb(17, 24, 39);

        /// <summary>
        /// Each call creates a new Font that belongs to the caller.
        /// </summary>
        public static Font Body() { return new Font(FontFamily.GenericSansSerif, 9f); }
        public static Font Mono(float size, FontStyle style) { return new Font(FontFamily.GenericMonospace, size, style); }
    }

    public static class Branding
    {
        /// <summary>占位图标：没有美术资源，给一张该尺寸的空白图。</summary>
        public static Icon AppIcon(int size)
        {
            using (Bitmap b = new Bitmap(size, size)) return Icon.FromHandle(b.GetHicon());
        }
    }

    /// <summary>
    /// Adds no behaviour to Button; Widgets.Button returns this type.
    /// </summary>
    public class FlatButton : Button
    {
    }

    public static class Widgets
    {
        public static void ThemeForm(Form f)
        {
            f.BackColor = Theme.Card;
            f.ForeColor = Theme.Text1;
            f.Font = Theme.Body();
        }

        public static Control Field(Control c, int width)
        {
            c.Width = width;
            c.Margin = new Padding(0, 3, 0, 3);
            return c;
        }

        public static FlatButton Button(string text, EventHandler onClick, bool primary)
        {
            FlatButton b = new FlatButton();
            b.Text = text;
            b.AutoSize = true;
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = primary ? Theme.Info : Theme.Card;
            b.ForeColor = primary ? Color.White : Theme.Text1;
            // Only the right margin is set, so buttons placed side by side are 8 pixels apart.
            b.Margin = new Padding(0, 0, 8, 0);
            // A null handler gives a button with no click action.
            if (onClick != null) b.Click += onClick;
            return b;
        }

        public static Control Note(string text, Color fore, Color back, out Label label)
        {
            // The same label is both returned and handed out through label, so the caller can
            // place it and later change its text.
            label = new Label();
            label.Text = text;
            label.AutoSize = true;
            label.ForeColor = fore;
            label.BackColor = back;
            label.Padding = new Padding(8, 6, 8, 6);
            label.Margin = new Padding(0, 8, 0, 0);
            return label;
        }

        public static FlowLayoutPanel ButtonRow(params Control[] cs)
        {
            FlowLayoutPanel row = new FlowLayoutPanel();
            row.AutoSize = true;
            row.BackColor = Theme.Card;
            row.FlowDirection = FlowDirection.LeftToRight;
            // With wrapping off, all controls stay on one line, and AutoSize widens the row to fit
            // them.
            row.WrapContents = false;
            row.Margin = new Padding(0, 6, 0, 6);
            row.Controls.AddRange(cs);
            return row;
        }

        public static DataGridView Grid()
        {
            DataGridView g = new DataGridView();
            g.Dock = DockStyle.Fill;
            // Read-only, with single full-row selection and no user-added or deleted rows, so the
            // grid only shows what code such as SyncRows puts into it.
            g.ReadOnly = true;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.MultiSelect = false;
            g.AllowUserToAddRows = false;
            g.AllowUserToDeleteRows = false;
            g.RowHeadersVisible = false;
            g.BackgroundColor = Theme.Card;
            g.BorderStyle = BorderStyle.None;
            return g;
        }

        public static DataGridViewColumn ColFit(string name, string header, int minWidth)
        {
            // Starts at minWidth, then sizes to its widest cell; SyncRows repeats that sizing
            // after every refresh.
            DataGridViewColumn c = Col(name, header, minWidth, minWidth, false);
            c.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
            return c;
        }

        public static DataGridViewColumn Col(string name, string header, int width, int minWidth, bool fill)
        {
            DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn();
            c.Name = name;
            c.HeaderText = header;
            c.MinimumWidth = minWidth;
            c.Width = width;
            // With fill set, the column takes the remaining width; otherwise it keeps the given
            // width.
            c.AutoSizeMode = fill ? DataGridViewAutoSizeColumnMode.Fill : DataGridViewAutoSizeColumnMode.None;
            return c;
        }

        /// <summary>贴边、按文字自动定宽的标题类标签。</summary>
        public static Label Caption(string text, DockStyle dock, float size, FontStyle style, Color fore)
        {
            Label l = new Label();
            l.Text = text;
            l.Dock = dock;
            l.AutoSize = true;
            l.ForeColor = fore;
            l.Font = new Font(FontFamily.GenericSansSerif, size, style);
            return l;
        }

        public static TextBox LogBox()
        {
            TextBox t = new TextBox();
            t.Multiline = true;
            t.ReadOnly = true;
            t.WordWrap = false;
            t.ScrollBars = ScrollBars.Both;
            t.Dock = DockStyle.Fill;
            t.BorderStyle = BorderStyle.None;
            t.BackColor = Theme.LogBg;
            t.ForeColor = Color.Gainsboro;
            t.Font = Theme.Mono(9f, FontStyle.Regular);
            return t;
        }

        /// <summary>行数不变时只覆盖单元格值，滚动位置与选中行不丢；每行的 tag 放在 Cells[0].Tag。</summary>
        public static void SyncRows(DataGridView grid, List<object[]> rows, List<object> tags)
        {
            // Rows are rebuilt only when the count changes. Going from 3 rows to 3 keeps the rows
            // and selection and overwrites their values, while going from 3 to 4 clears the grid
            // and adds 4 blank rows before filling them.
            if (grid.Rows.Count != rows.Count)
            {
                grid.Rows.Clear();
                // Rows.Add with a count needs a positive number, so an empty list just leaves the
                // grid cleared.
                if (rows.Count > 0) grid.Rows.Add(rows.Count);
            }
            for (int i = 0; i < rows.Count; i++)
            {
                grid.Rows[i].SetValues(rows[i]);
                // tags needs an entry for every row, in the same order as rows.
                grid.Rows[i].Cells[0].Tag = tags[i];
            }
            // AllCells columns are resized explicitly after the values change.
            foreach (DataGridViewColumn c in grid.Columns)
                if (c.AutoSizeMode == DataGridViewAutoSizeColumnMode.AllCells) grid.AutoResizeColumn(c.Index);
        }
    }

    /// <summary>标签在左、输入在右的表单排版。</summary>
    public class FormGrid : TableLayoutPanel
    {
        private int _rows;

        public FormGrid(int labelWidth)
        {
            // Column 0 has the fixed label width, and column 1 grows to its widest control.
            ColumnCount = 2;
            ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, labelWidth));
            ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            AutoSize = true;
            BackColor = Theme.Card;
        }

        public void Add(string label, Control field)
        {
            Label l = new Label();
            l.Text = label;
            l.AutoSize = true;
            l.ForeColor = Theme.Text2;
            l.Anchor = AnchorStyles.Left;
            Controls.Add(l, 0, _rows);
            // _rows counts used rows. Add, AddSpan and AddRight each take the next row, so rows
            // appear in call order.
            Controls.Add(field, 1, _rows++);
        }

        public void AddSpan(Control c)
        {
            Controls.Add(c, 0, _rows++);
            SetColumnSpan(c, 2);
        }

        public void AddRight(Control c)
        {
            // Column 0 is left empty, so the control lines up under the inputs, as with the button
            // row in UpdatePanel.
            Controls.Add(c, 1, _rows++);
        }
    }

    /// <summary>窗口顶部的标题条，右侧是状态与说明。</summary>
    public class HeaderBand : Panel
    {
        private readonly Label _status, _detail;

        public HeaderBand(string title)
        {
            Dock = DockStyle.Top;
            Height = 56;
            BackColor = Theme.Text1;
            Padding = new Padding(20, 17, 20, 0);
            // _status is added before _detail, and later-added controls dock first. So _detail
            // sits at the right edge with _status just to its left.
            _status = Widgets.Caption("", DockStyle.Right, 10f, FontStyle.Bold, Color.White);
            _detail = Widgets.Caption("", DockStyle.Right, 10f, FontStyle.Regular, Theme.Disabled);
            Controls.Add(Widgets.Caption(title, DockStyle.Left, 13f, FontStyle.Bold, Color.White));
            Controls.Add(_status);
            Controls.Add(_detail);
        }

        /// <summary>
        /// A bullet is put before the status text, and only the status, not the detail, takes the
        /// colour.
        /// </summary>
        public void SetStatus(string text, string detail, Color color)
        {
            _status.Text = "● " + text;
            _status.ForeColor = color;
            _detail.Text = detail;
        }
    }

    /// <summary>左侧导航、右侧页面；一次只显示一页。</summary>
    public class PageHost : Panel
    {
        private readonly ListBox _nav = new ListBox();
        private readonly Panel _content = new Panel();
        private readonly List<string> _keys = new List<string>();
        private readonly Dictionary<string, Panel> _pages = new Dictionary<string, Panel>();
        /// <summary>
        /// Set while ShowPage changes the selection, so Navigate fires only for selections made in
        /// the list itself.
        /// </summary>
        private bool _showing;

        /// <summary>用户在导航里点了某页（参数为页的 key）。</summary>
        public event Action<string> Navigate;

        /// <summary>
        /// Null until ShowPage is first called with a known key.
        /// </summary>
        public string Current { get; private set; }
        /// <summary>
        /// Returns a copy, so callers cannot change the page order.
        /// </summary>
        public IEnumerable<string> PageKeys { get { return _keys.ToArray(); } }

        public PageHost()
        {
            Dock = DockStyle.Fill;
            BackColor = Theme.Page;
            _content.Dock = DockStyle.Fill;
            _content.Padding = new Padding(16);
            _nav.Dock = DockStyle.Left;
            _nav.Width = 150;
            _nav.BorderStyle = BorderStyle.None;
            _nav.ItemHeight = 32;
            _nav.Font = new Font(FontFamily.GenericSansSerif, 11f);
            _nav.SelectedIndexChanged += delegate
            {
                Action<string> h = Navigate;
                // The selected index maps straight to _keys, because AddPage appends to both lists
                // together.
                if (!_showing && _nav.SelectedIndex >= 0 && h != null) h(_keys[_nav.SelectedIndex]);
            };
            // _content is added before _nav, so the nav docks left first and the content fills
            // what remains.
            Controls.Add(_content);
            Controls.Add(_nav);
        }

        public void AddPage(string key, string title)
        {
            Panel p = new Panel();
            p.Dock = DockStyle.Fill;
            p.Visible = false;
            p.AutoScroll = true;
            _pages[key] = p;
            // _keys and the nav items grow together, so an index in one names the same page in the
            // other.
            _keys.Add(key);
            _content.Controls.Add(p);
            _nav.Items.Add(title);
        }

        public Panel Page(string key, string title)
        {
            // Creates the page on first use; later calls with the same key return the existing
            // panel and ignore title.
            if (!_pages.ContainsKey(key)) AddPage(key, title);
            return _pages[key];
        }

        public Stack AddStack(string key, string title)
        {
            Stack s = new Stack();
            Page(key, title).Controls.Add(s);
            return s;
        }

        public Card AddFillCard(string key, string title)
        {
            Card c = new Card(title, 46);
            c.Dock = DockStyle.Fill;
            Page(key, title).Controls.Add(c);
            return c;
        }

        public void ShowPage(string key)
        {
            // Unknown keys are ignored, leaving the visible page and Current unchanged.
            if (!_pages.ContainsKey(key)) return;
            foreach (KeyValuePair<string, Panel> p in _pages) p.Value.Visible = p.Key == key;
            Current = key;
            _showing = true;
            // finally clears the flag even if setting SelectedIndex throws, so later list
            // selections still raise Navigate.
            try { _nav.SelectedIndex = _keys.IndexOf(key); }
            finally { _showing = false; }
        }
    }

    /// <summary>带标题与副标题的白底卡片，内容放进 Body。</summary>
    public class Card : Panel
    {
        private readonly Label _sub;
        public readonly Panel Body = new Panel();

        public Card(string title, int headerHeight)
        {
            BackColor = Theme.Card;
            Padding = new Padding(16, 0, 16, 12);
            Panel head = new Panel();
            head.Dock = DockStyle.Top;
            head.Height = headerHeight;
            // Top padding centres a title about 20 pixels high, so headerHeight 46 gives (46 - 20)
            // / 2 = 13.
            head.Padding = new Padding(0, (headerHeight - 20) / 2, 0, 0);
            _sub = Widgets.Caption("", DockStyle.Left, 9f, FontStyle.Regular, Theme.Text2);
            _sub.Padding = new Padding(8, 4, 0, 0);
            // _sub is added before the title, so the title docks to the left edge first and the
            // subtitle sits right after it.
            head.Controls.Add(_sub);
            head.Controls.Add(Widgets.Caption(title, DockStyle.Left, 11f, FontStyle.Bold, Theme.Text1));
            Body.Dock = DockStyle.Fill;
            Body.BackColor = Theme.Card;
            // Body is added before head, so head takes the top edge and Body fills the rest.
            Controls.Add(Body);
            Controls.Add(head);
        }

        public string Subtitle
        {
            get { return _sub.Text; }
            set { _sub.Text = value; }
        }

        public Color BodyColor
        {
            get { return Body.BackColor; }
            set { Body.BackColor = value; }
        }
    }

    /// <summary>自上而下依次排列的卡片。</summary>
    public class Stack : Panel
    {
        public Stack()
        {
            Dock = DockStyle.Fill;
            AutoScroll = true;
        }

        public void Add(Control c, bool fill)
        {
            c.Dock = fill ? DockStyle.Fill : DockStyle.Top;
            Controls.Add(c);
            // BringToFront puts the newest control at the front of the docking order. It is
            // therefore docked last and appears below the controls added before it.
            c.BringToFront();
        }
    }

    /// <summary>小色块状态标签。</summary>
    public class Badge : Label
    {
        public Badge()
        {
            AutoSize = true;
            ForeColor = Color.White;
            BackColor = Theme.Disabled;
            Padding = new Padding(6, 2, 6, 2);
        }

        /// <summary>
        /// Each setter changes text and colour together.
        /// </summary>
        public void SetOk(string text) { Text = text; BackColor = Theme.Ok; }
        public void SetErr(string text) { Text = text; BackColor = Theme.Err; }
    }
}
