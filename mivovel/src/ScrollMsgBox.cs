using System;
using System.Drawing;
using System.Windows.Forms;

namespace mivovel
{
    /// <summary>
    /// A message box for long texts: the text in a read-only box that scrolls, and an OK button.
    /// </summary>
    class ScrollMsgBox : Form
    {
        internal TextBox textBox;

        public ScrollMsgBox(string text)
        {
            Text = Application.ProductName;
            ClientSize = new Size(520, 360);

            textBox = new TextBox() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = text };
            textBox.Select(0, 0);
            Button okButton = new Button() { Text = "OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
            okButton.Click += (sender, e) => Close();

            Controls.Add(textBox);
            Controls.Add(okButton);
            AcceptButton = okButton;
        }
    }
}
