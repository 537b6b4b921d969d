/*
 * Builds a form where a plain TextBox and a ten-row DataGridView each get their own DataSearchList
 * over the same five-city table, so typing in either one looks a city up by Name. The OK and
 * Escape handlers show the chosen text and its Tag in a label.
 */
using System;
using System.Data;
using System.Windows.Forms;
using EvriTor;

namespace DataSearchListExample
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            DataTable cities = new DataTable();
            cities.Columns.Add("Code");
            cities.Columns.Add("Name");
            // Each row puts the code string in column 0 (Code) and the city in column 1 (Name);
            // the indexes below refer to this order.
            cities.Rows.Add("1", "Amsterdam");
            cities.Rows.Add("2", "Antwerp");
            cities.Rows.Add("3", "Berlin");
            cities.Rows.Add("4", "Bern");
            cities.Rows.Add("5", "Cairo");

            Form form = new Form();
            form.Text = "DataSearchList example";
            form.Size = new System.Drawing.Size(480, 400);

            TextBox textBox = new TextBox();
            textBox.SetBounds(10, 10, 200, 20);
            DataGridView grid = new DataGridView();
            grid.SetBounds(10, 150, 300, 150);
            grid.Columns.Add("City", "City");
            grid.Columns.Add("Note", "Note");
            grid.AllowUserToAddRows = false;
            // Ten empty rows give the user cells to type into, and AllowUserToAddRows set to false
            // keeps out the extra new-row line.
            grid.Rows.Add(10);
            Label label = new Label();
            label.SetBounds(10, 320, 440, 20);

            DataSearchList textBoxList = new DataSearchList();
            DataSearchList gridList = new DataSearchList();
            form.Controls.AddRange(new Control[] { textBox, grid, label, textBoxList, gridList });

            textBoxList.SourceDataTable = cities;
            // ReturnCol 1 writes the Name into the box's Text and TagCol 0 writes the Code into
            // its Tag. For example, picking Bern gives Text "Bern" and Tag "4", which the handlers
            // print.
            textBoxList.ReturnCol = 1;
            textBoxList.TagCol = 0;
            textBoxList.DataSearchTextBox = textBox;
            textBoxList.OKPressed += delegate { label.Text = "TextBox OK: " + textBox.Text + " (" + textBox.Tag + ")"; };
            textBoxList.EscapePressed += delegate { label.Text = "TextBox Escape: " + textBox.Text + " (" + textBox.Tag + ")"; };

            gridList.SourceDataTable = cities;
            gridList.ReturnCol = 1;
            gridList.TagCol = 0;
            // Searching happens in grid column 0 (City). In the drop-down list the Code column is
            // hidden and the Name column is 140 pixels wide.
            gridList.GridShowCol = 0;
            gridList.HideColumn[0] = true;
            gridList.ColumnWidth[1] = 140;
            gridList.DataSearchGrid = grid;
            // The grid handlers read the current row's first cell, since that is where the list
            // writes the Name as Value and the Code as Tag.
            gridList.OKPressed += delegate { label.Text = "Grid OK: " + grid.CurrentRow.Cells[0].Value + " (" + grid.CurrentRow.Cells[0].Tag + ")"; };
            gridList.EscapePressed += delegate { label.Text = "Grid Escape: " + grid.CurrentRow.Cells[0].Value + " (" + grid.CurrentRow.Cells[0].Tag + ")"; };

            Application.Run(form);
        }
    }
}
