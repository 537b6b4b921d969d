using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using EvriTor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataSearchListTests
{
    // Hosts the control on a shown Form, as a program does, and plays a user's keys through the On* methods.
    static class Host
    {
        public static DataTable Cities()
        {
            DataTable cities = new DataTable();
            cities.Columns.Add("Code");
            cities.Columns.Add("Name");
            cities.Rows.Add("1", "Amsterdam");
            cities.Rows.Add("2", "Antwerp");
            cities.Rows.Add("3", "Berlin");
            cities.Rows.Add("4", "Bern");
            cities.Rows.Add("5", "Cairo");
            return cities;
        }

        public static Form Show(params Control[] controls)
        {
            Form form = new Form();
            form.Controls.AddRange(controls);
            form.Show();
            Application.DoEvents();
            return form;
        }

        // A shown Form with the TextBox, bound to the list over the table, in focus.
        public static Form ShowTextBoxList(TextBox textBox, DataSearchList list, DataTable table)
        {
            Form form = Show(textBox, list);
            Bind(list, table);
            list.DataSearchTextBox = textBox;
            textBox.Focus();
            return form;
        }

        // Sets SourceDataTable, ReturnCol 1 and TagCol 0; returns how often the trial notice showed.
        public static int Bind(DataSearchList list, DataTable table)
        {
            list.ReturnCol = 1;
            list.TagCol = 0;
            return ClosingNotices(() => list.SourceDataTable = table);
        }

        // Runs the action and presses OK on each trial notice that it shows.
        public static int ClosingNotices(Action action)
        {
            int shown = 0;
            using (Timer timer = new Timer())
            {
                timer.Interval = 100;
                timer.Tick += delegate
                {
                    foreach (Form notice in Application.OpenForms.Cast<Form>().Where(f => f.Text == "DataSearchlist").ToArray())
                    {
                        shown++;
                        notice.Controls.OfType<Button>().First().PerformClick();
                    }
                };
                timer.Start();
                action();
            }
            return shown;
        }

        public static DataGridView Grid(DataSearchList list)
        {
            return (DataGridView)list.Controls[0];
        }

        public static void Key(Control control, Keys key)
        {
            Raise(control, "OnKeyDown", new KeyEventArgs(key));
            Raise(control, "OnKeyUp", new KeyEventArgs(key));
            Application.DoEvents();
        }

        // A letter typed into a TextBox: KeyDown, the letter replacing the selection, KeyUp.
        public static void Type(TextBox box, string letters)
        {
            foreach (char letter in letters)
            {
                Keys key = (Keys)char.ToUpper(letter);
                Raise(box, "OnKeyDown", new KeyEventArgs(key));
                box.SelectedText = letter.ToString();
                Raise(box, "OnKeyUp", new KeyEventArgs(key));
                Application.DoEvents();
            }
        }

        // A letter typed into a control, as the key's messages reach its window.
        public static void Press(Control control, char letter)
        {
            int key = char.ToUpper(letter);
            Send(control, 0x100, key);
            Send(control, 0x102, letter);
            Send(control, 0x101, key);
            Application.DoEvents();
        }

        static void Send(Control control, int message, int wParam)
        {
            object[] args = { Message.Create(control.Handle, message, (IntPtr)wParam, IntPtr.Zero) };
            typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, args);
        }

        public static void Raise(Control control, string method, EventArgs args)
        {
            control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { args.GetType() }, null)
                .Invoke(control, new object[] { args });
        }
    }
}
