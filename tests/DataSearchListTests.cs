/*
 * xUnit tests that place DataSearchList controls on a shown form through Host helpers, drive them
 * with simulated keys, typing and focus changes, and then check text, Tag, visibility and the
 * OKPressed/EscapePressed counts. They cover text-box and grid modes, completion when leaving the
 * control, type-ahead inside the list, layout settings and the per-control notice count.
 * Application.DoEvents lets pending focus and edit events run before each assertion.
 */
using System;
using System.Data;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using EvriTor;
using Xunit;

namespace DataSearchListTests
{
    public class DataSearchListTests
    {
        [Fact]
        public void TrialNoticeShowsOncePerControlWithoutAnIssuedKey()
        {
            DataSearchList first = new DataSearchList();
            DataSearchList second = new DataSearchList();
            first.Key = "never-issued";
            first.User = "someone";
            using (Host.Show(first, second))
            {
                // The first Bind of a control reports 1 and binding the same control again reports
                // 0, while the second control reports 1 again, so the count is kept per control
                // even though Key and User are set.
                Assert.Equal(1, Host.Bind(first, Host.Cities()));
                Assert.Equal(0, Host.Bind(first, Host.Cities()));
                Assert.Equal(1, Host.Bind(second, Host.Cities()));
            }
        }

        [Fact]
        public void TextBoxSearchCompletesOpensAndPicks()
        {
            TextBox textBox = new TextBox();
            DataSearchList list = new DataSearchList();
            using (Host.ShowTextBoxList(textBox, list, Host.Cities()))
            {
                int ok = 0, escape = 0;
                list.OKPressed += () => ok++;
                list.EscapePressed += () => escape++;

                // The single letter completes to the first B city in table order, and the appended
                // "erlin" stays selected so further typing replaces it.
                Host.Type(textBox, "b");
                Assert.Equal("Berlin", textBox.Text);
                Assert.Equal("erlin", textBox.SelectedText);

                // Return opens the list directly under the box, with its current row already on
                // the matching city, Berlin (code 3).
                Host.Key(textBox, Keys.Return);
                Assert.True(list.Visible);
                Assert.Equal(textBox.Bottom, list.Top);
                Assert.Equal("3", list.GetCurrentValue(0));

                // Down keeps the list open. Down inside the list's grid then moves to Bern, and
                // Return closes the list, writes the Name and Code back, and raises OKPressed
                // exactly once.
                Host.Key(textBox, Keys.Down);
                Assert.True(list.Visible);
                Host.Key(Host.Grid(list), Keys.Down);
                Host.Key(Host.Grid(list), Keys.Return);
                Assert.False(list.Visible);
                Assert.Equal("Bern", textBox.Text);
                Assert.Equal("4", textBox.Tag);
                Assert.Equal(1, ok);

                Host.Key(textBox, Keys.Return);
                // Escape from the reopened list closes it and raises only EscapePressed.
                Host.Key(Host.Grid(list), Keys.Escape);
                Assert.False(list.Visible);
                Assert.Equal(1, escape);
            }
        }

        [Fact]
        public void LetterMatchingNothingIsTakenBackAndOpensTheList()
        {
            TextBox textBox = new TextBox();
            DataSearchList list = new DataSearchList();
            using (Host.ShowTextBoxList(textBox, list, Host.Cities()))
            {
                // After "b" completes to "Berlin" with "erlin" selected, "x" would leave "Bx",
                // which matches no city. That letter is dropped, "B" remains, and the list opens
                // so the user can choose.
                Host.Type(textBox, "bx");
                Assert.Equal("B", textBox.Text);
                Assert.True(list.Visible);
            }
        }

        [Fact]
        public void LeavingTheTextBoxCompletesAMatchOrClearsTheTag()
        {
            TextBox textBox = new TextBox();
            TextBox next = new TextBox();
            DataSearchList list = new DataSearchList();
            using (Form form = Host.ShowTextBoxList(textBox, list, Host.Cities()))
            {
                form.Controls.Add(next);
                int ok = 0, escape = 0;
                list.OKPressed += () => ok++;
                list.EscapePressed += () => escape++;

                textBox.Focus();
                // Lower-case "bern" still matches when focus leaves, and Text is rewritten in the
                // table's casing, "Bern".
                textBox.Text = "bern";
                next.Focus();
                Application.DoEvents();
                Assert.Equal("Bern", textBox.Text);
                Assert.Equal("4", textBox.Tag);
                Assert.Equal(1, ok);

                // Leaving again without changing the text must not raise OKPressed a second time.
                textBox.Focus();
                next.Focus();
                Application.DoEvents();
                Assert.Equal(1, ok);

                textBox.Focus();
                // Leaving with empty text resets Tag to "" and counts as Escape, not OK.
                textBox.Text = "";
                next.Focus();
                Application.DoEvents();
                Assert.Equal("", textBox.Tag);
                Assert.Equal(1, escape);
            }
        }

        // Three empty rows of City and Note; a table-bound grid holds them as database nulls.
        static DataGridView CityGrid(bool tableBound = false)
        {
            DataGridView grid = new DataGridView();
            // With no new-row line the grid has exactly three rows, so grid[0, 2] below is the
            // last real row.
            grid.AllowUserToAddRows = false;
            if (tableBound)
            {
                DataTable table = new DataTable();
                table.Columns.Add("City");
                table.Columns.Add("Note");
                table.Rows.Add();
                table.Rows.Add();
                table.Rows.Add();
                grid.DataSource = table;
                return grid;
            }
            grid.Columns.Add("City", "City");
            grid.Columns.Add("Note", "Note");
            grid.Rows.Add(3);
            return grid;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GridSearchCompletesTheCellWhenLeavingIt(bool tableBound)
        {
            // The theory runs once with a grid that owns its rows and once with a DataTable-bound
            // grid, so writing the cell Value must work both ways.
            DataGridView grid = CityGrid(tableBound);
            DataSearchList list = new DataSearchList();
            using (Host.Show(grid, list))
            {
                Host.Bind(list, Host.Cities());
                list.GridShowCol = 0;
                list.DataSearchGrid = grid;
                int ok = 0;
                list.OKPressed += () => ok++;
                grid.Focus();
                grid.CurrentCell = grid[0, 2];
                // Return in column 0 opens the list and moves focus into it; Escape closes it
                // again before the per-row checks start.
                Host.Raise(grid, "OnKeyDown", new KeyEventArgs(Keys.Return));
                Assert.True(list.ContainsFocus);
                Host.Key(Host.Grid(list), Keys.Escape);

                foreach (int row in new[] { 0, 1 })
                {
                    grid.CurrentCell = grid[0, row];
                    grid.BeginEdit(false);
                    Application.DoEvents();
                    Assert.True(list.Visible);
                    // "an" skips Amsterdam and completes to Antwerp, and simply starting to edit
                    // column 0 already shows the list.
                    Host.Type((TextBox)grid.EditingControl, "an");
                    Assert.Equal("Antwerp", grid.EditingControl.Text);

                    // Moving to column 1 closes the list and completes the cell. OKPressed grows
                    // by one per row, so after rows 0 and 1 the count is 1 and then 2.
                    grid.CurrentCell = grid[1, row];
                    Application.DoEvents();
                    Assert.False(list.Visible);
                    Assert.Equal("Antwerp", grid[0, row].Value);
                    Assert.Equal("2", grid[0, row].Tag);
                    Assert.Equal(row + 1, ok);
                }
            }
        }

        [Fact]
        public void GridHandlersOfTheProgramRunAfterTheControls()
        {
            DataGridView grid = CityGrid();
            DataSearchList list = new DataSearchList();
            using (Host.Show(grid, list))
            {
                Host.Bind(list, Host.Cities());
                bool openBeforeProgramHandler = false;
                // This handler is subscribed before DataSearchGrid is set, yet it sees the list
                // already open. That shows the control's own Return handling ran before the
                // program's handler.
                grid.KeyDown += delegate { openBeforeProgramHandler = list.Visible; };
                list.DataSearchGrid = grid;
                grid.Focus();
                grid.CurrentCell = grid[0, 0];

                Host.Raise(grid, "OnKeyDown", new KeyEventArgs(Keys.Return));
                Assert.True(openBeforeProgramHandler);
            }
        }

        [Fact]
        public void TypeAheadInTheListSelectsByReturnColWithinASecond()
        {
            TextBox textBox = new TextBox();
            DataSearchList list = new DataSearchList();
            DataTable cities = Host.Cities();
            using (Host.ShowTextBoxList(textBox, list, cities))
            {
                Host.Key(textBox, Keys.Return);
                DataGridView grid = Host.Grid(list);

                // 'a' then 'n' within a second search Name (ReturnCol) for "an" and land on
                // Antwerp (code 2). After the 1.1 s pause the typed text starts over, so 'c' alone
                // finds Cairo (code 5).
                Host.Press(grid, 'a');
                Host.Press(grid, 'n');
                Assert.Equal("2", list.GetCurrentValue(0));
                Thread.Sleep(1100);
                Host.Press(grid, 'c');
                Assert.Equal("5", list.GetCurrentValue(0));
                // Type-ahead must neither start editing the list's cells nor change the source
                // table, which the Name checks on rows 1 and 4 confirm.
                Assert.False(grid.IsCurrentCellInEditMode);
                Host.Key(grid, Keys.Return);
                Assert.Equal("Cairo", textBox.Text);
                Assert.Equal("Antwerp", cities.Rows[1]["Name"]);
                Assert.Equal("Cairo", cities.Rows[4]["Name"]);
            }
        }

        [Fact]
        public void ListLayoutHoldsFromItsFirstOpening()
        {
            TextBox textBox = new TextBox();
            DataSearchList list = new DataSearchList();
            using (Host.ShowTextBoxList(textBox, list, Host.Cities()))
            {
                // Layout set before the first opening is applied when the list first opens. With
                // column 0 hidden, the current cell moves to column 1, and the row matches "Bern"
                // (code 4).
                list.HideColumn[0] = true;
                list.ColumnWidth[1] = 140;
                textBox.Text = "Bern";

                Host.Key(textBox, Keys.Return);
                DataGridView grid = Host.Grid(list);
                Assert.False(grid.Columns[0].Visible);
                Assert.Equal(140, grid.Columns[1].Width);
                Assert.Equal(1, grid.CurrentCell.ColumnIndex);
                Assert.Equal("4", list.GetCurrentValue(0));

                // Resizing the list resizes its inner grid to the same size.
                list.Size = new Size(300, 200);
                Assert.Equal(list.Size, grid.Size);
                // For a two-column table both indexers accept only 0 and 1, and any other index
                // throws ArgumentOutOfRangeException with a message that states the range.
                ArgumentOutOfRangeException hide = Assert.Throws<ArgumentOutOfRangeException>(() => list.HideColumn[2] = true);
                Assert.Contains("Index should be between 0 and 1.", hide.Message);
                ArgumentOutOfRangeException width = Assert.Throws<ArgumentOutOfRangeException>(() => list.ColumnWidth[-1]);
                Assert.Contains("Index should be between 0 and 1.", width.Message);
            }
        }
    }
}
