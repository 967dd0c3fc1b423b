/*
 * Gives an input control a flat one-pixel frame: the input fills a white padded panel, which sits
 * inside a gray panel whose one-pixel padding shows as the border.
 */
using System.Drawing;
using System.Windows.Forms;

namespace IntegratedManagement.Client
{
    internal static class ArchiveBorder
    {
        public static Control Wrap(Control input, Padding? inputPadding = null)
        {
            Panel border = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(4, 7, 12, 8),
                BackColor = Color.FromArgb(213, 218, 227),
                Padding = new Padding(1)
            };

            Panel inner = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = inputPadding ?? (input is TextBox { Multiline: true } ? new Padding(7, 5, 7, 5) : new Padding(7, 5, 4, 3))
            };

            if (input is TextBox textBox)
            {
                textBox.BorderStyle = BorderStyle.None;
            }

            if (input is NumericUpDown numericUpDown)
            {
                numericUpDown.BorderStyle = BorderStyle.None;
            }

            input.Dock = DockStyle.Fill;
            inner.Controls.Add(input);
            border.Controls.Add(inner);
            // Callers add this outer panel, not the input, to their layout.
            return border;
        }
    }
}
