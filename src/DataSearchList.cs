/*
 * A pop-up lookup list for large data sets: a user control holding its own read-only DataGridView
 * bound to a DataTable, shown beside either an attached TextBox or one column of an attached
 * DataGridView. Keystrokes in that host run a prefix search on the ReturnCol column, select the
 * first matching row in the inner grid and complete the host's text in place. Closing the list by
 * Enter, double-click, Escape, focus loss, scrolling or a header click copies the ReturnCol and
 * TagCol values back into the host and raises OKPressed or EscapePressed. The control attaches its
 * handlers through reflection on the WinForms Events list so they run before the host's existing
 * handlers. The Visible flag doubles as the open or closed state that every handler checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace EvriTor
{
    /// <summary>
    /// A user control which provides Autocomplete searching on a bound DataGridView, useful when the population of the DataGridView or a bound source is too large for a 
    /// combobox control to handle.
    /// </summary>
    public class DataSearchList : UserControl
    {
        /// <summary>
        /// Moves every handler out of a control's private EventHandlerList and later puts them
        /// back. Between Suppress and Resume the caller can add new handlers; because re-added
        /// delegates are appended, the new ones end up first in each invocation list. Calls must
        /// alternate Suppress, Resume; repeating either one throws ApplicationException.
        /// </summary>
        protected class EventSuppressResume
        {
            /// <summary>
            /// The control whose handlers are moved; fixed for the life of the instance.
            /// </summary>
            Control _source;
            /// <summary>
            /// The control's own handler list, read once from the non-public Events property; every
            /// removal and re-add goes through this same instance.
            /// </summary>
            EventHandlerList _sourceEventHandlerList;
            /// <summary>
            /// Field holding the first entry of the list's linked chain, looked up under either
            /// "head" or "_head", whichever the runtime's EventHandlerList declares. If neither
            /// exists it stays null and BuildList throws.
            /// </summary>
            FieldInfo _headFI;
            /// <summary>
            /// Snapshot of event key to individual delegates. It is non-null only between Suppress
            /// and Resume, which is how both methods detect calls made out of order.
            /// </summary>
            Dictionary<object, Delegate[]> _handlers;
            PropertyInfo _sourceEventsInfo;
            Type _eventHandlerListType;
            Type _sourceType;

            /// <summary>
            /// Resolves all reflection metadata up front so Suppress and Resume only read and write
            /// values. A null control throws ArgumentNullException at once.
            /// </summary>
            public EventSuppressResume(Control control)
            {
                if (control == null)
                {
                    throw new ArgumentNullException("control", "An instance of a control must be provided.");
                }

                _source = control;

                _sourceType = _source.GetType();
                // Events is a protected member inherited from Component, so NonPublic | Instance
                // binding is needed to reach it.
                _sourceEventsInfo = _sourceType.GetProperty("Events",
                    BindingFlags.NonPublic | BindingFlags.Instance);
                _sourceEventHandlerList = (System.ComponentModel.EventHandlerList)_sourceEventsInfo.
                    GetValue(_source, null);

                _eventHandlerListType = _sourceEventHandlerList.GetType();
                _headFI = _eventHandlerListType.GetField("head",BindingFlags.NonPublic | BindingFlags.Instance) ?? _eventHandlerListType.GetField("_head",BindingFlags.NonPublic | BindingFlags.Instance);
            }

            /// <summary>
            /// Starts a fresh snapshot and walks the chain from its head. Field metadata for the
            /// entry type is resolved once here, again under either naming, rather than once per
            /// entry. An empty list leaves an empty dictionary, so Suppress removes nothing and
            /// Resume adds nothing.
            /// </summary>
            private void BuildList()
            {
                _handlers = new Dictionary<object, Delegate[]>();

                object listEntry = _headFI.GetValue(_sourceEventHandlerList);

                if (listEntry != null)
                {
                    Type eventEntryType = listEntry.GetType();
                    FieldInfo delegateFI = eventEntryType.GetField("handler",
                        BindingFlags.NonPublic | BindingFlags.Instance) ?? eventEntryType.GetField("_handler",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                    FieldInfo keyFI = eventEntryType.GetField("key",
                        BindingFlags.NonPublic | BindingFlags.Instance) ?? eventEntryType.GetField("_key",
                        BindingFlags.NonPublic | BindingFlags.Instance);
                    FieldInfo nextFI = eventEntryType.GetField("next",
                        BindingFlags.NonPublic | BindingFlags.Instance) ?? eventEntryType.GetField("_next",
                        BindingFlags.NonPublic | BindingFlags.Instance);

                    BuildListWalk(listEntry, delegateFI, keyFI, nextFI);
                }
            }

            /// <summary>
            /// Recursive walk along the next links, one call per entry. EventHandlerList keeps a
            /// single entry per key, so Add never meets a duplicate key.
            /// </summary>
            private void BuildListWalk(object entry, FieldInfo delegateFI, FieldInfo keyFI, FieldInfo nextFI)
            {
                if (entry != null)
                {
                    Delegate dele = (System.Delegate)delegateFI.GetValue(entry);
                    object key = keyFI.GetValue(entry);
                    object next = nextFI.GetValue(entry);

                    // Stores the separate delegates rather than the combined one so that Suppress
                    // and Resume can remove and add them one at a time.
                    Delegate[] handlers = dele.GetInvocationList();
                    if (handlers != null && handlers.Length > 0)
                    {
                        _handlers.Add(key, handlers);
                    }

                    if (next != null)
                    {
                        BuildListWalk(next, delegateFI, keyFI, nextFI);
                    }
                }
            }

            /// <summary>
            /// Re-adds every captured delegate in its original order, after anything registered
            /// since Suppress. Clearing the snapshot afterwards lets Suppress be called again.
            /// </summary>
            public void Resume()
            {
                if (_handlers == null)
                {
                    throw new ApplicationException("Events have not been suppressed.");
                }
                foreach (KeyValuePair<object, Delegate[]> handler in _handlers)
                {
                    for (int i = 0; i < handler.Value.Length; i++)
                    {
                        _sourceEventHandlerList.AddHandler(handler.Key, handler.Value[i]);
                    }
                }

                _handlers = null;
            }

            /// <summary>
            /// Takes the snapshot before removing anything, because removal changes the very chain
            /// that BuildList reads.
            /// </summary>
            public void Suppress()
            {
                if (_handlers != null)
                {
                    throw new ApplicationException("Events are already being suppressed.");
                }

                BuildList();

                foreach (KeyValuePair<object, Delegate[]> handler in _handlers)
                {
                    // Walks each invocation list from last to first; each RemoveHandler strips one
                    // delegate until that event's entry is empty.
                    for (int i = handler.Value.Length - 1; i >= 0; i--)
                    {
                        _sourceEventHandlerList.RemoveHandler(handler.Key, handler.Value[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Turns a string into a deterministic token: its UTF-8 bytes are Triple DES encrypted with
        /// a key and IV fixed in the code and the result is Base64 encoded. VerifyKey compares this
        /// token with the Key property.
        /// </summary>
        protected class clsEncrypt
        {
            public clsEncrypt()
            {
            }

            public string Encrypt(string strToEncrypt)
            {
                string ReturnString = "";
                try
                {
                    TripleDESCryptoServiceProvider des = new TripleDESCryptoServiceProvider();
                    // Mode and padding are the provider defaults, and key and IV never change, so
                    // the same input always yields the same Base64 text; the comparison in
                    // VerifyKey depends on that.
                    ICryptoTransform ct = des.CreateEncryptor(System.Text.Encoding.UTF8.GetBytes("KEY_PLACEHOLDER_24BYTES!"), System.Text.Encoding.UTF8.GetBytes("IV_PLACEHOLDER"));
                    byte[] input = System.Text.Encoding.UTF8.GetBytes(strToEncrypt);
                    byte[] output = ct.TransformFinalBlock(input, 0, input.Length);
                    ReturnString = Convert.ToBase64String(output);
                    ct.Dispose();
                    ct = null;
                    des = null;
                }
                catch
                {
                }
                // Any exception leaves the empty string. VerifyKey also rejects an empty Key, so a
                // failed encryption can never count as a match.
                return ReturnString;
            }
        }

        /// <summary>
        /// Container component
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Standard designer disposal: the components container is disposed only on an explicit
        /// Dispose, not from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // dataGridView1
            // 
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView1.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.dataGridView1.Location = new System.Drawing.Point(0, 0);
            this.dataGridView1.MultiSelect = false;
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.ReadOnly = true;
            this.dataGridView1.RowHeadersVisible = false;
            this.dataGridView1.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect;
            this.dataGridView1.Size = new System.Drawing.Size(149, 148);
            this.dataGridView1.TabIndex = 0;
            // 
            // DataSearchList
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.dataGridView1);
            this.Name = "DataSearchList";
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        /// <summary>
        /// The inner list. Its DataSource is always the SourceDataTable, and every search casts it
        /// back to DataTable; a null or non-DataTable source makes those searches do nothing or
        /// throw into their catch blocks.
        /// </summary>
        private System.Windows.Forms.DataGridView dataGridView1;

        /// <summary>
        /// This event is raised when pressing okay in the datasearchlist
        /// </summary>
        public event OkPressedDelegate OKPressed;
        
        /// <summary>
        /// Parameterless callback; listeners read the chosen values through GetCurrentValue or from
        /// the host control.
        /// </summary>
        public delegate void OkPressedDelegate();
        
        /// <summary>
        /// This event is raised when pressing escape in the datasearchlist
        /// </summary>
        public event EscapePressedDelegate EscapePressed;
        
        /// <summary>
        /// Same shape as OkPressedDelegate; also raised when a commit clears a previously chosen
        /// value.
        /// </summary>
        public delegate void EscapePressedDelegate();

        /// <summary>
        /// When false, the key handlers skip both searching and in-place text completion. Only the
        /// private AutoComplete property changes it, so it stays true unless that property is used.
        /// </summary>
        bool autocomplete = true;
        /// <summary>
        /// Index used both into the DataTable's columns and into the inner grid's cells: it names
        /// the column searched and the value copied back to the host.
        /// </summary>
        int returncol;
        /// <summary>
        /// Column of the host grid whose cells open the list and receive the chosen value.
        /// </summary>
        int gridshowcol;
        /// <summary>
        /// Column of the inner grid whose value is stored in the host's Tag; the Tag is what
        /// decides whether a commit counts as a change.
        /// </summary>
        int tagcol;

        /// <summary>
        /// Characters typed straight into the open list, used for incremental search in
        /// dataGridViewKeyPress.
        /// </summary>
        string stringToSearch = "";
        /// <summary>
        /// Column name searched by the previous keypress; a change of column starts a new buffer.
        /// </summary>
        string PreviousColumnName = "";
        /// <summary>
        /// Row index matched by the previous keypress; moving to any other row starts a new buffer.
        /// </summary>
        long PreviousRow = 0;
        /// <summary>
        /// Time of the previous keypress; DateTime.MinValue until the first one, which
        /// dataGridViewKeyPress treats as a fresh start.
        /// </summary>
        DateTime dtPreviousTime;

        /// <summary>
        /// Host textbox. Either host, or both, may be set; each event path checks the one it serves
        /// for null.
        /// </summary>
        TextBox datasearchtextbox;
        /// <summary>
        /// Host grid. Its handlers are attached only by the first non-null assignment, guarded by
        /// gridKeyDownHandler.
        /// </summary>
        DataGridView datasearchgrid;

        /// <summary>
        /// User name checked by VerifyKey together with m_Key.
        /// </summary>
        string m_User = "";
        string m_Key = "";

        /// <summary>
        /// Becomes non-null on the first grid hookup and is never cleared, so a later
        /// DataSearchGrid assignment stores the grid without attaching handlers to it.
        /// </summary>
        KeyEventHandler gridKeyDownHandler;
        /// <summary>
        /// Last editing control that received handlers. A DataGridView reuses its editing control,
        /// so comparing against it keeps the hookup from being repeated on every edit.
        /// </summary>
        Control editingControl;

        DataTable sourceDataTable;
        /// <summary>
        /// Top-level form found while positioning; the cast throws if the top-level control is not
        /// a Form, ending that positioning step in its catch.
        /// </summary>
        Form oParent;

        /// <summary>
        /// Ensures the trial message appears at most once per instance, however often the source
        /// table is replaced.
        /// </summary>
        bool bMessageShown = false;
        /// <summary>
        /// Recreated on every non-null SourceDataTable assignment with one flag per column, so hide
        /// settings made earlier are lost.
        /// </summary>
        HideCol m_HideColumn;
        /// <summary>
        /// Recreated alongside m_HideColumn; all widths start at 0, meaning leave the grid's own
        /// width.
        /// </summary>
        WidthCol m_ColumnWidth;

        /// <summary>
        /// Wires the inner grid and the control itself, then starts hidden, since Visible is the
        /// open state every handler tests.
        /// </summary>
        public DataSearchList()
        {
            InitializeComponent();

            this.Resize += new EventHandler(DataSearchList_Resize);

            this.KeyDown += new KeyEventHandler(DataSearchList_KeyDown);
            dataGridView1.KeyDown += new KeyEventHandler(dataGridView1_KeyDown);
            dataGridView1.LostFocus += new EventHandler(dataGridView1_LostFocus);
            dataGridView1.KeyPress += new KeyPressEventHandler(dataGridView1_KeyPress);
            dataGridView1.DoubleClick += new EventHandler(dataGridView1_DoubleClick);

            this.LostFocus += new EventHandler(DataSearchList_LostFocus);

            this.Visible = false;

        }

        /// <summary>
        /// Private switch for autocomplete; nothing outside this class can reach it.
        /// </summary>
        private bool AutoComplete
        {
            get
            {
                return autocomplete;
            }
            set
            {
                autocomplete = value;
            }
        }

        /// <summary>
        /// Setting the table also rebinds the inner grid and resizes the column settings.
        /// </summary>
        [Browsable(false)] 
        public DataTable SourceDataTable
        {
            get
            {
                return sourceDataTable;
            }
            set
            {
                // The grid is bound before HideCol and WidthCol are sized so that ColumnCount is
                // read after binding.
                sourceDataTable = value;
                dataGridView1.DataSource = sourceDataTable;

                if (sourceDataTable != null)
                {
                    m_HideColumn = new HideCol(dataGridView1.ColumnCount);
                    m_ColumnWidth = new WidthCol(dataGridView1.ColumnCount);

                    // Runs the key check only at run time and only once; User and Key must already
                    // be set before the table is assigned, because this is the only place the
                    // check happens.
                    if (!bMessageShown && !DesignMode && !VerifyKey())
                    {
                        MessageBox.Show("This is the trial version. You can get the full version of this control from www.datasearchlist.example", "DataSearchlist");
                        bMessageShown = true;
                    }
                }
            }
        }

        /// <summary>
        /// Host grid column served by the list; compared against the current cell's column index in
        /// every grid handler.
        /// </summary>
        [Browsable(false)] 
        public int GridShowCol
        {
            get
            {
                return gridshowcol;
            }
            set
            {
                gridshowcol = value;
            }
        }

        /// <summary>
        /// The controls gets or sets a value indicating the textbox that will be bound to the datasearchlist
        /// </summary>
        [Browsable(false)] 
        public TextBox DataSearchTextBox
        {
            get
            {
                return datasearchtextbox;
            }
            // Attachevent puts each handler ahead of the textbox's existing ones. Assigning the
            // same textbox again does not duplicate them, because Attachevent drops an equal
            // delegate; a previously assigned textbox keeps its handlers.
            set
            {
                datasearchtextbox = value;
                if (datasearchtextbox != null)
                {
                    Attachevent(datasearchtextbox, "KeyDown", new KeyEventHandler(datasearchtextbox_KeyDown));

                    Attachevent(datasearchtextbox, "DoubleClick", new EventHandler(datasearchtextbox_DoubleClick));

                    Attachevent(datasearchtextbox, "LostFocus", new EventHandler(datasearchtextbox_LostFocus));

                    Attachevent(datasearchtextbox, "KeyUp", new KeyEventHandler(datasearchtextbox_KeyUp));

                }
            }
        }

        /// <summary>
        /// The controls gets or sets a value indicating the datagridview that will be bound to the datasearchlist
        /// </summary>
        [Browsable(false)] 
        public DataGridView DataSearchGrid
        {
            get
            {

                return datasearchgrid;
            }
            // Suppress removes every handler the host grid already has, the seven handlers below
            // are added to an empty list, and Resume re-adds the originals after them, so this
            // control sees KeyDown, CellBeginEdit and the rest before the host's own code.
            set
            {
                datasearchgrid = value;
                if (datasearchgrid != null && gridKeyDownHandler == null)
                {
                    EventSuppressResume gridEvents = new EventSuppressResume(datasearchgrid);
                    gridEvents.Suppress();

                    gridKeyDownHandler = new KeyEventHandler(datasearchgrid_KeyDown);
                    datasearchgrid.KeyDown += gridKeyDownHandler;

                    datasearchgrid.CellDoubleClick += new DataGridViewCellEventHandler(datasearchgrid_CellDoubleClick);

                    datasearchgrid.Scroll += new ScrollEventHandler(datasearchgrid_Scroll);

                    datasearchgrid.CellEnter += new DataGridViewCellEventHandler(datasearchgrid_CellEnter);

                    datasearchgrid.ColumnHeaderMouseClick += new DataGridViewCellMouseEventHandler(datasearchgrid_ColumnHeaderMouseClick);

                    datasearchgrid.CellBeginEdit += new DataGridViewCellCancelEventHandler(datasearchgrid_CellBeginEdit);

                    datasearchgrid.EditingControlShowing += new DataGridViewEditingControlShowingEventHandler(datasearchgrid_EditingControlShowing);

                    gridEvents.Resume();
                    // The helper is used once; only its effect on the grid's handler list remains.
                    gridEvents = null;

                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating the column to be used for searching, this column must not be hidden in the datagridview, this indicates the column that will contain the 
        /// string to be searched. Also the data from this row will be selected when pressing ok.
        /// </summary>
        [Category("Custom")]
        [Browsable(true)]
        [Description("Column that will be returned when pressing enter")]
        public int ReturnCol
        {
            get
            {
                return returncol;
            }
            // No range check here; an index outside the table's columns makes each later search
            // throw into its catch.
            set
            {
                returncol = value;
            }
        }

        /// <summary>
        /// gets the selected value of colindex that belongs to the currently selected row in the datagridview
        /// </summary>
        /// <param name="i">column index</param>
        /// <returns>value from the selected row's given colindex</returns>
        public string GetCurrentValue(int i)
        {
            // Reads the inner grid's current row. A DBNull cell gives an empty string; no current
            // row or a null Value throws to the caller.
            try
            {
                return dataGridView1.CurrentRow.Cells[i].Value.ToString();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Column used to assign more data, this data is selected when pressing ok. can be used as an extra return col
        /// </summary>
        [Browsable(false)] 
        public int TagCol
        {
            get
            {
                return tagcol;
            }
            // Written to the host's Tag on every commit, so it must be a valid column index even
            // when no extra value is needed.
            set
            {
                tagcol = value;
            }
        }

        /// <summary>
        /// Provide the key for the control here
        /// </summary>
        [Browsable(false)] 
        public string Key
        {
            get
            {
                return m_Key;
            }
            // Compared with the encrypted User by VerifyKey when SourceDataTable is assigned.
            set
            {
                m_Key = value;
            }
        }
        /// <summary>
        /// Provide the user name here
        /// </summary>
        [Browsable(false)] 
        public string User
        {
            get
            {
                return m_User;
            }
            // Must be set together with Key before the table is assigned.
            set
            {
                m_User = value;
            }
        }
        /// <summary>
        /// Null until SourceDataTable has been set; setGrid reads it each time the list opens.
        /// </summary>
        public HideCol HideColumn
        {
            get
            {
                return m_HideColumn;
            }
        }

        /// <summary>
        /// Only entries above 0 are applied, so 0 or a negative value leaves the column's current
        /// width.
        /// </summary>
        public WidthCol ColumnWidth
        {
            get
            {
                return m_ColumnWidth;
            }
        }

        #region eventhandling
        /// <summary>
        /// Every handler in this region forwards to a worker method inside a try/catch that
        /// discards any exception, so a failed lookup never reaches the WinForms message loop.
        /// </summary>
        private void DataSearchList_Resize(object sender, EventArgs e)
        {
            try
            {
                resize();
            }
            catch
            {
            }
        }

        /// <summary>
        /// A double-click in the list picks the current row, the same as Enter.
        /// </summary>
        private void dataGridView1_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                dataGridViewDoubleClick();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Typing while the list has focus runs the incremental search over stringToSearch.
        /// </summary>
        private void dataGridView1_KeyPress(object sender, KeyPressEventArgs e)
        {
            try
            {
                dataGridViewKeyPress(e);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Focus leaving the control itself may close the list and commit the host value.
        /// </summary>
        private void DataSearchList_LostFocus(object sender, EventArgs e)
        {
            try
            {
                datasearchlistLostFocus();
            }
            catch
            {
            }
        }

        private void dataGridView1_LostFocus(object sender, EventArgs e)
        {
            try
            {
                dataGridViewLostFocus();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Enter picks and Escape cancels while the inner grid has focus.
        /// </summary>
        private void dataGridView1_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                dataGridViewKeyDown(e);
            }
            catch
            {
            }
        }

        private void DataSearchList_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                DataSearchListKeyDown(e);
            }
            catch
            {
            }
        }

        /// <summary>
        /// KeyUp sees the text after the key has taken effect, so completion runs here.
        /// </summary>
        private void datasearchtextbox_KeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                datasearchtextboxKeyUp(e);
            }
            catch
            {
            }
        }

        /// <summary>
        /// KeyDown runs before the key's character reaches the text, so only navigation and the
        /// open shortcut are handled here.
        /// </summary>
        private void datasearchtextbox_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                datasearchtextboxKeyDown(e);
            }
            catch
            {
            }
        }

        private void datasearchtextbox_LostFocus(object sender, EventArgs e)
        {
            try
            {
                datasearchtextboxLostFocus();
            }
            catch
            {
            }
        }

        private void datasearchtextbox_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                datasearchtextboxDoubleClick();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Raised each time a cell editor is shown; used to hook the editor's key and focus events.
        /// </summary>
        private void datasearchgrid_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            try
            {
                datasearchgridEditingControlShowing();
            }
            catch
            {
            }
        }

        private void EditingControl_LostFocus(object sender, EventArgs e)
        {
            try
            {
                EditingControlLostFocus();
            }
            catch
            {
            }
        }
        
        private void EditingControl_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                EditingControlKeyDown(e);
            }
            catch
            {
            }
        }

        private void EditingControl_KeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                EditingControlKeyUp(e);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starting an edit in the served column opens the list beside the cell.
        /// </summary>
        private void datasearchgrid_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            try
            {
                datasearchgridCellBeginEdit(e);
            }
            catch
            {
            }
        }

        private void datasearchgrid_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            try
            {
                datasearchgridColumnHeaderMouseClick();
            }
            catch
            {
            }
        }

        private void datasearchgrid_CellEnter(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                datasearchgridCellEnter(e);
            }
            catch
            {
            }
        }

        private void datasearchgrid_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                datasearchgridKeyDown(e);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scrolling moves the host cell, so an open list is closed rather than left in a stale
        /// place.
        /// </summary>
        private void datasearchgrid_Scroll(object sender, ScrollEventArgs e)
        {
            try
            {
                datasearchgridScroll();
            }
            catch
            {
            }
        }

        private void datasearchgrid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                datasearchgridCellDoubleClick(e);
            }
            catch
            {
            }
        }
        #endregion

        /// <summary>
        /// Finds the key object a control class uses for an event in its EventHandlerList, a field
        /// named "Event"+name or name+"Event" searched from the runtime type up through its base
        /// types, then rebuilds that event's list so EventToAdd runs first. Example: existing
        /// KeyDown [A, B] becomes [ours, A, B]. If no type declares such a field, nothing is
        /// attached and no error is raised.
        /// </summary>
        private void Attachevent(object target, string eventName, Delegate EventToAdd)
        {
            string eventFieldName="Event" + eventName;
            Type TypeTarget=target.GetType();


            do
            {
                FieldInfo fi = TypeTarget.GetField(
                    eventFieldName,
                    BindingFlags.Static | BindingFlags.Instance |BindingFlags.NonPublic) ?? TypeTarget.GetField(
                    eventName + "Event",
                    BindingFlags.Static | BindingFlags.Instance |BindingFlags.NonPublic);
                if(fi != null)
                {
                    EventHandlerList list = (EventHandlerList)target.GetType().GetProperty(
                        "Events", 
                        BindingFlags.Instance|BindingFlags.FlattenHierarchy|BindingFlags.NonPublic
                    ).GetValue(target, null);

                    // The key field is normally static; GetValue ignores the instance argument for
                    // static fields.
                    object eventObj=fi.GetValue(target);

                    // The indexer returns the combined delegate for that key, or null when nothing
                    // is registered.
                    Delegate existinghandler=list[eventObj];
                    if (existinghandler != null)
                    {
                        Delegate[] OldExistingDelegates =  existinghandler.GetInvocationList();
                        foreach (Delegate CurrentDelegate in OldExistingDelegates)
                        {
                            // Everything is removed first so the new handler can be added to an
                            // empty entry and become first in invocation order.
                            list.RemoveHandler(eventObj, CurrentDelegate);
                        }
 
                        list.AddHandler(eventObj, EventToAdd);

                        foreach (Delegate CurrentDelegate in OldExistingDelegates)
                        {
                            // Delegates are equal when target and method match, so a handler
                            // attached by an earlier call is dropped here instead of being
                            // attached twice.
                            if(CurrentDelegate!=EventToAdd)
                                list.AddHandler(eventObj, CurrentDelegate);
                        }
                    }
                    else
                    {
                        list.AddHandler(eventObj, EventToAdd);
                    }
                    
                    // Stops at the most-derived type that declares the key field.
                    return;
                }

                TypeTarget = TypeTarget.BaseType;
            }
            while (TypeTarget != null);
        }

        /// <summary>
        /// Prepares text for a LIKE pattern in a DataTable filter expression: brackets and the *
        /// and % wildcards are wrapped in brackets so they match literally, and single quotes are
        /// doubled because the value sits inside a quoted string. Example: 50%'s becomes 50[%]''s.
        /// </summary>
        private static string EscapeLikeValue(string value)
        {
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                switch (ch)
                {
                    case '[':
                    case ']':
                    case '*':
                    case '%':
                        sb.Append('[').Append(ch).Append(']');
                        break;
                    case '\'':
                        sb.Append("''");
                        break;
                    default:
                        sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// When the list is closed the textbox is normalised at once. When it is open, focus moving
        /// into the list or its grid (for example after Down) keeps it open; going anywhere else
        /// closes it and commits.
        /// </summary>
        private void datasearchtextboxLostFocus()
        {
            try
            {
                if (!Visible)
                {
                    FillValuesAndRaiseEventTextBox();                    
                }
                else if (!dataGridView1.ContainsFocus && !ContainsFocus)
                {
                    Visible = false;
                    FillValuesAndRaiseEventTextBox();

                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// True only when User and Key are both non-empty and Key equals the Base64 token
        /// clsEncrypt produces for User; any exception counts as false.
        /// </summary>
        private  bool VerifyKey()
        {
            bool returnval = false;
            try
            {
                clsEncrypt objEncrypt = new clsEncrypt();
                if (!string.IsNullOrEmpty(m_Key) && !string.IsNullOrEmpty(m_User) && (objEncrypt.Encrypt(m_User) == m_Key))
                {
                    returnval = true;
                }
            }
            catch
            {
            }
            return returnval;
        }

        /// <summary>
        /// Keeps the inner grid, placed at (0,0), filling the whole control.
        /// </summary>
        private void resize()
        {
            try
            {
                dataGridView1.Height = this.Height;
                dataGridView1.Width = this.Width;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Raised only when the list holds at least one row, so an empty source never reports a
        /// cancel.
        /// </summary>
        private void raiseescapepressevent()
        {
            try
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (EscapePressed != null)
                    {
                        EscapePressed();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same row-count guard as the escape event; an empty list never reports a pick.
        /// </summary>
        private void raiseokpressevent()
        {
            try
            {
                if (dataGridView1.Rows.Count > 0)
                {
                    if (OKPressed != null)
                    {
                        OKPressed();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Down while the list is open moves focus into it so the arrow keys move through rows.
        /// Enter while it is closed opens it.
        /// </summary>
        private void datasearchtextboxKeyDown(KeyEventArgs e)
        {
            try
            {
                if (Visible && e.KeyCode == Keys.Down)
                {
                    BringToFront();
                    Focus();
                }

                if (autocomplete)
                {
                    // Whole-value lookup on the text as it stood before this key; a hit selects
                    // that row in the list.
                    int pos = FindPosAndPosition(datasearchtextbox.Text);

                    // With no exact match, any key other than these four moves the caret to the
                    // end of the text.
                    if (pos == -1 && e.KeyCode != Keys.Escape && e.KeyCode != Keys.Delete && e.KeyCode != Keys.ControlKey && e.KeyCode != Keys.Return)
                    {
                        if (datasearchtextbox.Text.Length > 0)
                        {
                            datasearchtextbox.SelectionStart = datasearchtextbox.Text.Length;
                        }
                    }
                }
                if (!Visible && e.KeyCode == Keys.Return)
                {
                    setPosition(false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies ReturnCol and TagCol into the host before hiding, so OKPressed listeners already
        /// see the new values.
        /// </summary>
        private void dataGridViewDoubleClick()
        {
            try
            {
                FillValues();
                Visible = false;
                raiseokpressevent();
            }
            catch
            {
            }
        }

        private void dataGridViewKeyDown(KeyEventArgs e)
        {
            try
            {
                // Enter commits the current row exactly like a double-click.
                if (e.KeyCode == Keys.Return)
                {
                    FillValues();
                    Visible = false;
                    raiseokpressevent();
                }
                // Escape hides the list without copying anything back to the host.
                if (e.KeyCode == Keys.Escape)
                {
                    Visible = false;
                    raiseescapepressevent();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Type-to-find inside the open list. A keypress starts a new buffer when the current row
        /// differs from the last match, on the first keypress, when the column changed, or when
        /// over one second has passed; otherwise it is appended. Example: a then b within a second
        /// searches ab; a pause of two seconds then c searches c. The first match in ascending
        /// order becomes the current row.
        /// </summary>
        private void dataGridViewKeyPress(KeyPressEventArgs e)
        {
            try
            {
                DataTable sourcedt = (DataTable)dataGridView1.DataSource;
                if (sourcedt != null)
                {
                    if (dataGridView1.CurrentCell != null)
                    {
                        // The search always runs on the ReturnCol column, whatever cell the user
                        // is in.
                        string sCurrentColumnName = sourcedt.Columns[returncol].ColumnName;

                        if (dataGridView1.CurrentRow.Index != PreviousRow)
                        {
                            stringToSearch = e.KeyChar.ToString();
                        }
                        else if (dtPreviousTime == DateTime.MinValue)
                        {
                            stringToSearch = e.KeyChar.ToString();
                            dtPreviousTime = DateTime.Now;
                        }
                        else if (sCurrentColumnName != PreviousColumnName)
                        {
                            stringToSearch = e.KeyChar.ToString();
                        }
                        else
                        {
                            TimeSpan ts = DateTime.Now.Subtract(dtPreviousTime);
                            if (ts.TotalSeconds > 1)
                            {
                                stringToSearch = e.KeyChar.ToString();
                            }
                            else
                            {
                                stringToSearch = stringToSearch + e.KeyChar.ToString();
                            }
                        }
                        PreviousColumnName = sCurrentColumnName;
                        dtPreviousTime = DateTime.Now;

                        if (!string.IsNullOrEmpty(stringToSearch))
                        {
                            // Adding '' turns the column into text so LIKE also works on numeric
                            // columns; brackets allow names with spaces, and sorting ascending
                            // makes RowBuffer[0] the smallest matching value.
                            DataRow[] RowBuffer = sourcedt.Select("[" + sCurrentColumnName + "] +'' like '" + EscapeLikeValue(stringToSearch) + "%'", "[" + sCurrentColumnName + "]" + " asc");
                            if (RowBuffer.Length > 0)
                            {
                                DataRow foundRow = RowBuffer[0];
                                BindingSource bs = new BindingSource();
                                bs.DataSource = sourcedt;
                                // Find gives the row's index in the table's default view, the
                                // order the inner grid shows. With duplicate values the first
                                // equal row in that order is chosen, which may not be the row
                                // Select returned.
                                int pos = bs.Find(sCurrentColumnName, foundRow.ItemArray[returncol]);

                                dataGridView1.Rows[pos].Selected = true;
                                dataGridView1.CurrentCell = dataGridView1.Rows[pos].Cells[returncol];

                                // Remembered so the next keypress continues this buffer only if
                                // the user stays on the matched row.
                                PreviousRow = pos;
                                bs.Dispose();
                                bs = null;
                                foundRow = null;
                            }
                            RowBuffer = null;
                        }
                        else
                        {
                            PreviousRow = -1;
                        }
                    }
                    sourcedt = null;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// After the key has changed the text, finds the first value starting with it, replaces the
        /// text with the full value and selects the completed tail so the next key overwrites it.
        /// Example: typing ap with apple and apricot present gives apple with ple selected from
        /// position 2. With no match, the list opens and the last character is removed, so the text
        /// can only grow into a prefix of an existing value: apx becomes ap.
        /// </summary>
        private void datasearchtextboxKeyUp(KeyEventArgs e)
        {
            try
            {
                if (autocomplete)
                {
                    int pos = -1;
                    DataTable sourcedt = (DataTable)dataGridView1.DataSource;
                    if (sourcedt != null)
                    {
                        string sFindColumn = sourcedt.Columns[returncol].ColumnName;
                        if (datasearchtextbox.Text != "")
                        {
                            DataRow[] RowBuffer = sourcedt.Select("[" + sFindColumn + "] +'' like '" + EscapeLikeValue(datasearchtextbox.Text) + "%'", "[" + sFindColumn + "]" + " asc");
                            if (RowBuffer.Length > 0)
                            {
                                DataRow foundRow = RowBuffer[0];
                                BindingSource bs = new BindingSource();
                                bs.DataSource = sourcedt;
                                int ipos = bs.Find(sFindColumn, foundRow.ItemArray[returncol]);
                                dataGridView1.Rows[ipos].Selected = true;
                                dataGridView1.CurrentCell = dataGridView1.Rows[ipos].Cells[returncol];
                                pos = ipos;
                                bs.Dispose();
                                bs = null;
                                foundRow = null;
                            }
                            RowBuffer = null;
                        }
                        else
                        {
                            pos = -1;
                        }
                        if (pos != -1)
                        {
                            int position = datasearchtextbox.Text.Length;
                            // After Backspace the selection starts one character earlier. Example:
                            // apple with ple selected, Backspace leaves ap, which completes back
                            // to apple with pple selected from position 1.
                            if (e.KeyCode == Keys.Back && position > 0)
                            {
                                position = position - 1;
                            }
                            // Reads the value back from the grid row rather than the DataRow, so
                            // the text shows the grid's string form of the value.
                            datasearchtextbox.Text = dataGridView1.Rows[pos].Cells[ReturnCol].Value.ToString();
                            datasearchtextbox.SelectionStart = position;
                            datasearchtextbox.SelectionLength = datasearchtextbox.Text.Length - position;
                        }
                        else if (e.KeyCode != Keys.Escape && e.KeyCode != Keys.Delete && e.KeyCode != Keys.ControlKey && e.KeyCode != Keys.Return)
                        {
                            // Opening the list here shows the user the nearest values while the
                            // unmatched character is taken back.
                            setPosition(false);
                            if (datasearchtextbox.Text.Length > 0)
                            {
                                datasearchtextbox.Text = datasearchtextbox.Text.Substring(0, datasearchtextbox.Text.Length - 1);
                                datasearchtextbox.SelectionStart = datasearchtextbox.Text.Length;
                            }
                        }
                        sourcedt = null;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs when the inner grid loses focus. The list closes and commits only if focus went
        /// neither to the host nor to this control; textbox and grid hosts are checked
        /// independently.
        /// </summary>
        private void dataGridViewLostFocus()
        {
            try
            {
                if (datasearchtextbox != null)
                {
                    if (!datasearchtextbox.ContainsFocus && !ContainsFocus)
                    {
                        Visible = false;
                        FillValuesAndRaiseEventTextBox();
                    }
                }

                if (datasearchgrid != null)
                {
                    if (!datasearchgrid.ContainsFocus && !ContainsFocus)
                    {
                        Visible = false;
                        FillValuesAndRaiseEventGrid();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Escape on the control itself cancels like Escape in the inner grid.
        /// </summary>
        private void DataSearchListKeyDown(KeyEventArgs e)
        {
            try
            {
                if (e.KeyCode == Keys.Escape)
                {
                    Visible = false;
                    raiseescapepressevent();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Mirror of dataGridViewLostFocus for focus leaving the control itself; staying inside the
        /// inner grid keeps the list open.
        /// </summary>
        private void datasearchlistLostFocus()
        {
            try
            {
                if (datasearchtextbox != null)
                {
                    if (!datasearchtextbox.ContainsFocus && !dataGridView1.ContainsFocus)
                    {
                        Visible = false;
                        FillValuesAndRaiseEventTextBox();
                    }
                }

                if (datasearchgrid != null)
                {
                    if (!datasearchgrid.ContainsFocus && !dataGridView1.ContainsFocus)
                    {
                        Visible = false;
                        FillValuesAndRaiseEventGrid();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens the list only for the served column and only when it is closed; the edit itself is
        /// not cancelled, so typing then goes to the cell editor.
        /// </summary>
        private void datasearchgridCellBeginEdit(DataGridViewCellCancelEventArgs e)
        {
            try
            {
                if (!Visible)
                {
                    if (e.ColumnIndex == gridshowcol)
                    {
                        setPosition(true);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the grid's CurrentCell rather than the event arguments to decide the column.
        /// </summary>
        private void datasearchgridCellDoubleClick(DataGridViewCellEventArgs e)
        {
            try
            {
                if (!Visible)
                {
                    if (datasearchgrid.CurrentCell.ColumnIndex == gridshowcol)
                    {
                        setPosition(true);
                    }
                }
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Hooks the editor only when it is a different instance from last time. The handlers stay
        /// on the editor while other columns are edited, which is why the editor workers check the
        /// current column themselves.
        /// </summary>
        private void datasearchgridEditingControlShowing()
        {
            try
            {
                if (editingControl != datasearchgrid.EditingControl)
                {
                    editingControl = datasearchgrid.EditingControl;
                    Attachevent(datasearchgrid.EditingControl, "KeyDown", new KeyEventHandler(EditingControl_KeyDown));

                    Attachevent(datasearchgrid.EditingControl, "KeyUp", new KeyEventHandler(EditingControl_KeyUp));

                    Attachevent(datasearchgrid.EditingControl, "LostFocus", new EventHandler(EditingControl_LostFocus));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Entering a cell outside the served column while the list is open closes it and commits.
        /// </summary>
        private void datasearchgridCellEnter(DataGridViewCellEventArgs e)
        {
            try
            {
                if (Visible)
                {
                    if (e.ColumnIndex != gridshowcol)
                    {
                        Visible = false;
                        FillValuesAndRaiseEventGrid();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A header click may sort the host grid, so an open list is closed and committed first.
        /// </summary>
        private void datasearchgridColumnHeaderMouseClick()
        {
            try
            {
                if (Visible)
                {
                    Visible = false;
                    FillValuesAndRaiseEventGrid();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Enter on a served cell that is not being edited opens the list; while editing, the
        /// editor receives the keys and EditingControlKeyDown handles them.
        /// </summary>
        private void datasearchgridKeyDown(KeyEventArgs e)
        {
            try
            {
                if (!Visible)
                {
                    if (datasearchgrid.CurrentCell.ColumnIndex == gridshowcol)
                    {
                        if (e.KeyCode == Keys.Return)
                        {
                            setPosition(true);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Scrolling closes an open list and commits the current row's cell.
        /// </summary>
        private void datasearchgridScroll()
        {
            try
            {
                if (Visible)
                {
                    Visible = false;
                    FillValuesAndRaiseEventGrid();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same steps as datasearchtextboxKeyDown, applied to the cell editor of the served column;
        /// the editor is expected to be a TextBox.
        /// </summary>
        private void EditingControlKeyDown(KeyEventArgs e)
        {
            try
            {
                if (datasearchgrid.CurrentCell.ColumnIndex == gridshowcol)
                {
                    if (Visible && e.KeyCode == Keys.Down)
                    {
                        BringToFront();
                        Focus();
                    }

                    if (autocomplete)
                    {
                        int pos = 0;
                        DataTable sourcedt = (DataTable)dataGridView1.DataSource;
                        if (sourcedt != null)
                        {
                            string sFindColumn = sourcedt.Columns[returncol].ColumnName;

                            TextBox objTextBox = datasearchgrid.EditingControl as TextBox;
                            if (!string.IsNullOrEmpty(objTextBox.Text))
                            {
                                BindingSource bs = new BindingSource();
                                bs.DataSource = sourcedt;
                                // Whole-value lookup only; unlike FindPosAndPosition it does not
                                // select the found row in the list.
                                pos = bs.Find(sFindColumn, objTextBox.Text);
                                bs.Dispose();
                                bs = null;
                            }
                            else
                            {
                                pos = -1;
                            }

                            if (pos == -1 && e.KeyCode != Keys.Escape && e.KeyCode != Keys.Delete && e.KeyCode != Keys.ControlKey && e.KeyCode != Keys.Return)
                            {
                                if (objTextBox.Text.Length > 0)
                                {
                                    objTextBox.SelectionStart = objTextBox.Text.Length;
                                }
                            }
                        }
                        sourcedt = null;
                    }
                    if (!Visible && e.KeyCode == Keys.Return)
                    {
                        setPosition(false);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same completion as datasearchtextboxKeyUp, applied to the cell editor of the served
        /// column.
        /// </summary>
        private void EditingControlKeyUp(KeyEventArgs e)
        {
            try
            {
                if (datasearchgrid.CurrentCell.ColumnIndex == gridshowcol)
                {
                    if (autocomplete)
                    {
                        int pos = -1;
                        DataTable sourcedt = (DataTable)dataGridView1.DataSource;
                        if (sourcedt != null)
                        {
                            string sFindColumn = sourcedt.Columns[returncol].ColumnName;
                            TextBox objTextBox = datasearchgrid.EditingControl as TextBox;

                            if (objTextBox.Text != "")
                            {
                                DataRow[] RowBuffer = sourcedt.Select("[" + sFindColumn + "] +'' like '" + EscapeLikeValue(objTextBox.Text) + "%'", "[" + sFindColumn + "]" + " asc");
                                if (RowBuffer.Length > 0)
                                {
                                    DataRow foundRow = RowBuffer[0];
                                    BindingSource bs = new BindingSource();
                                    bs.DataSource = sourcedt;
                                    int ipos = bs.Find(sFindColumn, foundRow.ItemArray[returncol]);
                                    dataGridView1.Rows[ipos].Selected = true;
                                    dataGridView1.CurrentCell = dataGridView1.Rows[ipos].Cells[returncol];
                                    pos = ipos;
                                    bs.Dispose();
                                    bs = null;
                                    foundRow = null;
                                }
                                RowBuffer = null;
                            }
                            else
                            {
                                pos = -1;
                            }
                            if (pos != -1)
                            {
                                int position = objTextBox.Text.Length;
                                if (e.KeyCode == Keys.Back && position > 0)
                                {
                                    position = position - 1;
                                }
                                // Writing the editor's Text changes only the editor; the cell
                                // value is set later by FillValuesAndRaiseEventGrid.
                                objTextBox.Text = dataGridView1.Rows[pos].Cells[ReturnCol].Value.ToString();
                                objTextBox.SelectionStart = position;
                                objTextBox.SelectionLength = objTextBox.Text.Length - position;
                            }
                            else if (e.KeyCode != Keys.Escape && e.KeyCode != Keys.Delete && e.KeyCode != Keys.ControlKey && e.KeyCode != Keys.Return)
                            {
                                setPosition(false);
                                if (objTextBox.Text.Length > 0)
                                {
                                    objTextBox.Text = objTextBox.Text.Substring(0, objTextBox.Text.Length - 1);
                                    objTextBox.SelectionStart = objTextBox.Text.Length;
                                }
                            }
                            sourcedt = null;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clearing the editor's text also clears its Tag, then the cell is committed the same way
        /// as the textbox: at once when the list is closed, or when focus has left both the list
        /// and its grid.
        /// </summary>
        private void EditingControlLostFocus()
        {
            try
            {
                if (datasearchgrid.EditingControl.Text == "")
                {
                    datasearchgrid.EditingControl.Tag = "";
                }
                if (!Visible)
                {
                    FillValuesAndRaiseEventGrid();
                }
                else if (!dataGridView1.ContainsFocus && !ContainsFocus)
                {
                    Visible = false;
                    FillValuesAndRaiseEventGrid();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Whole-value lookup of sFindString in the ReturnCol column; on a hit the row becomes
        /// current in the list. Returns the row index, or -1 for an empty string or no match. If no
        /// DataTable is bound, or the lookup throws before the result is stored, it returns 0.
        /// </summary>
        private int FindPosAndPosition(string sFindString)
        {
            int pos = 0;
            try
            {
                DataTable sourcedt = (DataTable)dataGridView1.DataSource;
                if (sourcedt != null)
                {
                    string sFindColumn = sourcedt.Columns[returncol].ColumnName;
                    if (!string.IsNullOrEmpty(sFindString))
                    {
                        BindingSource bs = new BindingSource();
                        bs.DataSource = sourcedt;
                        int ipos = bs.Find(sFindColumn, sFindString);
                        pos = ipos;

                        if (ipos != -1)
                        {
                            dataGridView1.Rows[ipos].Selected = true;
                            dataGridView1.CurrentCell = dataGridView1.Rows[ipos].Cells[returncol];
                        }
                        bs.Dispose();
                        bs = null;
                    }
                    else
                    {
                        pos = -1;
                    }
                }
                sourcedt = null;
            }
            catch
            {
            }
            return pos;
        }

        /// <summary>
        /// Opens the list: shows it, applies column settings, places it beside the chosen host,
        /// preselects the row equal to the host's current value and takes focus. bGrid chooses the
        /// grid host over the textbox; layout is suspended so these steps show as one change.
        /// </summary>
        private void setPosition(bool bGrid)
        {
            try
            {
                SuspendLayout();
                Visible = true;
                setGrid();

                if (datasearchtextbox != null)
                {
                    if (!bGrid)
                    {
                        SetPositionTextBox();
                        // Preselects the row whose value equals the textbox text exactly; a
                        // partial text leaves the previous selection.
                        FindPosAndPosition(datasearchtextbox.Text);

                    }
                }
                if (datasearchgrid != null)
                {
                    if (bGrid)
                    {
                        SetPositionGrid();
                        // Convert.ToString turns a null or DBNull cell into an empty string, which
                        // FindPosAndPosition treats as no match.
                        FindPosAndPosition(Convert.ToString(datasearchgrid.CurrentCell.Value));
                    }
                }
                Focus();
                BringToFront();
                ResumeLayout();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Applies the HideCol flags and every positive width to the inner grid. SourceDataTable
        /// must have been set, since that creates both collections; if the grid has more columns
        /// than they hold, the indexer throws and setPosition stops early.
        /// </summary>
        private void setGrid()
        {
            for (int i = 0; i < dataGridView1.ColumnCount; i++)
            {
                dataGridView1.Columns[i].Visible = !m_HideColumn[i];
            }

            for (int i = 0; i < dataGridView1.ColumnCount; i++)
            {
                if (m_ColumnWidth[i] > 0)
                {
                    dataGridView1.Columns[i].Width = m_ColumnWidth[i];
                }
            }
        }

        /// <summary>
        /// A double-click on the textbox opens the list when it is closed.
        /// </summary>
        private void datasearchtextboxDoubleClick()
        {
            try
            {
                if (!Visible)
                {
                    setPosition(false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reparents the list into the top-level form and places it at the current cell. Offsets of
        /// every container from the grid's parent up to, but not including, the form are summed.
        /// The list goes below the cell unless it would pass the form's height, then above it when
        /// there is room; horizontally it aligns with the cell's left edge unless it would pass the
        /// right edge, then with the cell's right edge. Example: form height 400, cell top 300,
        /// cell height 20, list height 150: below ends at 470, so Top becomes 150.
        /// </summary>
        private void SetPositionGrid()
        {
            try
            {
                int bottomWhenBelow, topWhenAbove, rightWhenLeftAligned, leftWhenRightAligned;
                int LeftAdd = 0;
                int TopAdd = 0;

                Control oControl = datasearchgrid.Parent;
                while (oControl.Parent != null)
                {
                    LeftAdd += oControl.Left;
                    TopAdd += oControl.Top;
                    oControl = oControl.Parent;
                }

                // Reparenting lets the list float over every other control instead of being
                // clipped by the grid's container.
                Parent = oControl;
                oParent = (Form)oControl;
                oControl = null;

                // Cell rectangle relative to the grid; the grid's own position and the summed
                // container offsets turn it into form coordinates.
                Rectangle cr = datasearchgrid.GetCellDisplayRectangle(datasearchgrid.CurrentCell.ColumnIndex, datasearchgrid.CurrentCell.RowIndex, false);

                int iLeft = cr.Left;
                int iTop = cr.Top;
                int iHeight = cr.Height;
                int iWidth = cr.Width;

                topWhenAbove = TopAdd + datasearchgrid.Top + iTop - Height;
                bottomWhenBelow = TopAdd + datasearchgrid.Top + iTop + iHeight + Height;

                leftWhenRightAligned = LeftAdd + datasearchgrid.Left + iLeft + iWidth - Width;
                rightWhenLeftAligned = LeftAdd + datasearchgrid.Left + iLeft + Width;

                if (bottomWhenBelow > Parent.Height)
                {
                    if (topWhenAbove > 0)
                    {
                        Top = topWhenAbove;
                    }
                    else if (topWhenAbove < 0)
                    {
                        Top = TopAdd + datasearchgrid.Top + iTop + iHeight;
                    }
                    else if ((bottomWhenBelow - Height) > Math.Abs(topWhenAbove))
                    {
                        Top = topWhenAbove;
                    }
                }
                else
                {
                    Top = TopAdd + datasearchgrid.Top + iTop + iHeight;
                }

                if (rightWhenLeftAligned > Parent.Width)
                {
                    if (leftWhenRightAligned > 0)
                    {
                        Left = leftWhenRightAligned;
                    }
                    else if (leftWhenRightAligned < 0)
                    {
                        // A small fixed margin from the form's left edge when right alignment
                        // would start off-screen.
                        Left = 2;
                    }
                    else if ((rightWhenLeftAligned - Width) > Math.Abs(leftWhenRightAligned))
                    {
                        Left = leftWhenRightAligned;
                    }
                }
                else
                {
                    Left = LeftAdd + datasearchgrid.Left + iLeft;
                }

            }
            catch
            {
            }
        }

        /// <summary>
        /// Same placement as SetPositionGrid, measured from the textbox instead of a cell. There
        /// are no branches for a negative result, so if neither condition holds Top or Left keeps
        /// its previous value.
        /// </summary>
        private void SetPositionTextBox()
        {
            try
            {
                int bottomWhenBelow, topWhenAbove, rightWhenLeftAligned, leftWhenRightAligned;
                int LeftAdd = 0;
                int TopAdd = 0;

                Control oControl = datasearchtextbox.Parent;
                while (oControl.Parent != null)
                {
                    LeftAdd += oControl.Left;
                    TopAdd += oControl.Top;
                    oControl = oControl.Parent;
                }

                Parent = oControl;
                oParent = (Form)oControl;
                oControl = null;

                topWhenAbove = TopAdd + datasearchtextbox.Top - Height;
                bottomWhenBelow = TopAdd + datasearchtextbox.Top + datasearchtextbox.Height + Height;

                leftWhenRightAligned = LeftAdd + datasearchtextbox.Left + datasearchtextbox.Width - Width;
                rightWhenLeftAligned = LeftAdd + datasearchtextbox.Left + Width;

                if (bottomWhenBelow > Parent.Height)
                {
                    if (topWhenAbove > 0)
                    {
                        Top = topWhenAbove;
                    }
                    else if ((bottomWhenBelow - Height) > Math.Abs(topWhenAbove))
                    {
                        Top = topWhenAbove;
                    }
                }
                else
                {
                    Top = TopAdd + datasearchtextbox.Top + datasearchtextbox.Height;
                }

                if (rightWhenLeftAligned > Parent.Width)
                {
                    if (leftWhenRightAligned > 0)
                    {
                        Left = leftWhenRightAligned;
                    }
                    else if ((rightWhenLeftAligned - Width) > Math.Abs(leftWhenRightAligned))
                    {
                        Left = leftWhenRightAligned;
                    }
                }
                else
                {
                    Left = LeftAdd + datasearchtextbox.Left;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies the current list row into every host that is set: ReturnCol into the textbox text
        /// or the host grid's served cell, TagCol into the matching Tag. Nothing happens when the
        /// list has no current cell.
        /// </summary>
        private void FillValues()
        {
            try
            {
                if (dataGridView1.CurrentCell != null)
                {
                    if (datasearchgrid != null)
                    {
                        datasearchgrid.CurrentRow.Cells[gridshowcol].Value = GetCurrentValue(returncol);
                        datasearchgrid.CurrentRow.Cells[gridshowcol].Tag = GetCurrentValue(tagcol);
                    }
                    if (datasearchtextbox != null)
                    {
                        datasearchtextbox.Text = GetCurrentValue(returncol);
                        datasearchtextbox.Tag = GetCurrentValue(tagcol);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Commits the textbox: an exact match replaces text and Tag with the stored values,
        /// anything else clears both. An event is raised only if the Tag changed: an empty new Tag
        /// raises EscapePressed, any other raises OKPressed. Example: Tag 17, text no longer
        /// matches, Tag becomes empty, EscapePressed. Re-confirming the same row leaves the Tag
        /// unchanged and raises nothing.
        /// </summary>
        private void FillValuesAndRaiseEventTextBox()
        {
            try
            {
                string OldTag = "";
                int pos = FindPosAndPosition(datasearchtextbox.Text);

                if (datasearchtextbox.Tag == null)
                {
                    OldTag = "";
                }
                else
                {
                    OldTag = datasearchtextbox.Tag.ToString();
                }

                if (pos != -1)
                {
                    datasearchtextbox.Text = GetCurrentValue(returncol);
                    datasearchtextbox.Tag = GetCurrentValue(tagcol);
                }
                else
                {
                    datasearchtextbox.Text = "";
                    datasearchtextbox.Tag = "";
                }

                // Tag was set just above, always to a string, so the cast and comparison are by
                // string value.
                if (OldTag != (string)datasearchtextbox.Tag)
                {
                    if ((string)datasearchtextbox.Tag == "")
                    {
                        if (EscapePressed != null)
                        {
                            EscapePressed();
                        }
                    }
                    else
                    {
                        if (OKPressed != null)
                        {
                            OKPressed();
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Grid version of FillValuesAndRaiseEventTextBox, acting on the host grid's current row in
        /// the served column: an exact match stores value and Tag, no match clears both, and a Tag
        /// change raises EscapePressed when the new Tag is empty or OKPressed otherwise.
        /// </summary>
        private void FillValuesAndRaiseEventGrid()
        {
            try
            {
                string OldTag = "";
                string sFindValue = Convert.ToString(datasearchgrid.CurrentRow.Cells[gridshowcol].Value);
                int pos = FindPosAndPosition(sFindValue);

                if (datasearchgrid.CurrentRow.Cells[gridshowcol].Tag == null)
                {
                    OldTag = "";
                }
                else
                {
                    OldTag = datasearchgrid.CurrentRow.Cells[gridshowcol].Tag.ToString();
                }

                if (pos != -1)
                {
                    datasearchgrid.CurrentRow.Cells[gridshowcol].Value = GetCurrentValue(returncol);
                    datasearchgrid.CurrentRow.Cells[gridshowcol].Tag = GetCurrentValue(tagcol);
                }
                else
                {
                    datasearchgrid.CurrentRow.Cells[gridshowcol].Value = "";
                    datasearchgrid.CurrentRow.Cells[gridshowcol].Tag = "";
                }
                if (OldTag != (string)datasearchgrid.CurrentRow.Cells[gridshowcol].Tag)
                {
                    if ((string)datasearchgrid.CurrentRow.Cells[gridshowcol].Tag == "")
                    {
                        if (EscapePressed != null)
                        {
                            EscapePressed();
                        }
                    }
                    else
                    {
                        if (OKPressed != null)
                        {
                            OKPressed();
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// HideColumn with a column count property, the bool with a particular array index indicates whichever column's hidden
        /// </summary>
        public class HideCol
        {
            /// <summary>
            /// One flag per inner grid column; true hides that column when the list opens.
            /// </summary>
            private bool[] hidden;

            /// <summary>
            /// Index must lie in 0 to length minus 1; anything else throws
            /// ArgumentOutOfRangeException naming that range.
            /// </summary>
            public bool this[int Index]
            {
                set
                {
                    if (Index >= 0 & Index < hidden.Length)
                    {
                        hidden[Index] = value;
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException(
                            "Index", "Index should be between 0 and " + (hidden.Length - 1).ToString() + "."
                            );
                    }
                }
                get
                {
                    if (Index >= 0 & Index < hidden.Length)
                    {
                        return hidden[Index];
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException(
                                "Index", "Index should be between 0 and " + (hidden.Length - 1).ToString() + "."
                                );
                    }
                }
            }

            /// <summary>
            /// Leaves the array null, so any indexer access throws until the sized constructor is
            /// used.
            /// </summary>
            public HideCol()
            {
            }

            /// <summary>
            /// All flags start false, so every column is shown until set.
            /// </summary>
            public HideCol(long ColumnCount)
            {
                hidden = new bool[ColumnCount];
            }
        }

        /// <summary>
        /// WidthCol with n widths, where n can be the columncount of the source bound datagridview, width = datagridview.column(index).width, can be used to set the preffered widths for the 
        /// child grid
        /// </summary>
        public class WidthCol
        {
            /// <summary>
            /// Preferred width per inner grid column; setGrid applies only values above 0.
            /// </summary>
            private int[] widths;

            /// <summary>
            /// Leaves the array null, so any indexer access throws.
            /// </summary>
            public WidthCol()
            {
            }

            /// <summary>
            /// All widths start at 0, which setGrid treats as keep the current width.
            /// </summary>
            public WidthCol(int nSize)
            {
                widths = new int[nSize];
            }

            /// <summary>
            /// Valid indices run from 0 to nSize minus 1; reads and writes outside that range throw
            /// ArgumentOutOfRangeException.
            /// </summary>
            public int this[int Index]
            {
                get
                {
                    if (Index >= 0 & Index < widths.Length)
                    {
                        return widths[Index];
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException(
                                "Index", "Index should be between 0 and " + (widths.Length - 1).ToString() + "."
                                );
                    }
                }
                set
                {
                    if (Index >= 0 & Index < widths.Length)
                    {
                        widths[Index] = value;
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException(
                            "Index", "Index should be between 0 and " + (widths.Length - 1).ToString() + "."
                            );
                    }
                }
            }
        }
    }
}
