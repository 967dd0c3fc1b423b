/*
 * Builds a static placeholder page: a bold title above a white bordered card showing a fixed
 * UiText message with the given path beneath it.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

internal sealed class NativeModulePage : UserControl
{
    public NativeModulePage(string title, string path)
    {
        BackColor = Color.FromArgb(244, 246, 249);
        Label head = new() { Text = title, Font = new Font(UiText.FontFamilyName(), 18, FontStyle.Bold), AutoSize = true, Location = new Point(12, 10) };
        // Anchored left and right, the card keeps its margins and stretches with the page width
        // from its initial 800 pixels.
        Panel card = new() { Location = new Point(12, 58), Size = new Size(800, 220), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        Label msg = new() { Text = UiText.NativeModuleMessage(), AutoSize = true, Location = new Point(28, 28), ForeColor = Color.FromArgb(111, 121, 138), Font = new Font(UiText.FontFamilyName(), 10) };
        Label route = new() { Text = path, AutoSize = true, Location = new Point(28, 64), ForeColor = Color.FromArgb(151, 159, 171) };
        // Message and route belong to the card, so their locations are relative to the card's
        // corner.
        card.Controls.AddRange(new Control[] { msg, route });
        Controls.AddRange(new Control[] { head, card });
    }
}
