/*
 * Tests the shared WinForms helpers: placeholder centring, the inline record detail, rounded panel
 * paths, the rounded text box, theming of fonts and backgrounds, and the common input height. The
 * inline record detail swaps a page's children for a detail view and puts them back. The rounded
 * text box passes its text, events and settings through to an inner TextBox. Each test builds a
 * small control tree, calls the helper and reads back the properties it set. All flattens a tree
 * so that nested controls can be searched by type or text.
 */
namespace IntegratedManagement.Client.Tests;

// Controls are made on the one UI thread of the window tests: Mono's Windows Forms is not safe across threads.
[Collection("WinForms")]
public class SharedUiTests
{
    /// <summary>
    /// Depth-first listing of every descendant, with each child placed before its own descendants;
    /// the root itself is left out.
    /// </summary>
    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    [Fact]
    public void PlaceholderText_is_kept_per_box_and_centres_single_line_boxes_that_have_one() => DashUi.Run(() =>
    {
        var page = new UserControl();
        var search = new TextBox { PlaceholderText = "search" };
        var plain = new TextBox();
        var note = new TextBox { Multiline = true, PlaceholderText = "note" };
        page.Controls.AddRange([search, plain, note]);

        ReferenceUi.CenterSingleLineInputPlaceholders(page);
        // This box is added after the call and is still centred below, so the centring also
        // reaches controls added later.
        var later = new TextBox { PlaceholderText = "later" };
        page.Controls.Add(later);

        Assert.Equal("search", search.PlaceholderText);
        Assert.Equal(string.Empty, plain.PlaceholderText);
        Assert.Equal(HorizontalAlignment.Center, search.TextAlign);
        // Only single-line boxes with a placeholder are centred: the plain box has no placeholder
        // and the note is multiline, so both stay Left.
        Assert.Equal(HorizontalAlignment.Left, plain.TextAlign);
        Assert.Equal(HorizontalAlignment.Left, note.TextAlign);
        Assert.Equal(HorizontalAlignment.Center, later.TextAlign);
    });

    [Fact]
    public void InlineRecordDetail_shows_the_fields_in_place_of_the_page_and_back_brings_the_page_again() => DashUi.Run(() =>
    {
        using var form = new Form();
        var page = new UserControl { Dock = DockStyle.Fill };
        var list = new Label { Text = "list" };
        var hiddenFilter = new Panel { Visible = false };
        page.Controls.AddRange([list, hiddenFilter]);
        form.Controls.Add(page);
        // Showing the form matters for the Visible checks at the end, because a control's Visible
        // reads false while its form is hidden.
        form.Show();
        var preview = new Button { Text = "preview" };

        InlineRecordDetail.Show(page, "Contract", [("Number", "C-7"), ("Amount", "120.00")], preview);

        // The detail replaces the page's children, so exactly one control remains. It holds the
        // title, each label and value, and the preview control that was passed in.
        var detail = Assert.Single(page.Controls.Cast<Control>());
        var texts = All(detail).Select(control => control.Text).ToList();
        Assert.Contains("Contract", texts);
        Assert.Contains("Number", texts);
        Assert.Contains("C-7", texts);
        Assert.Contains("120.00", texts);
        Assert.Contains(preview, All(detail));

        // The only other button in the detail is taken as the way back. Clicking it must put the
        // original children back in order, dispose the detail and leave each child's own
        // visibility as it was.
        All(detail).OfType<Button>().Single(button => button != preview).PerformClick();

        Assert.Equal([list, hiddenFilter], page.Controls.Cast<Control>());
        Assert.True(detail.IsDisposed);
        Assert.True(list.Visible);
        Assert.False(hiddenFilter.Visible);
    });

    [Fact]
    public void Mount_closes_once() => DashUi.Run(() =>
    {
        var page = new UserControl();
        var list = new Label();
        page.Controls.Add(list);
        var first = new Panel();
        // Mount docks the given panel to fill the page and returns the action that closes it.
        var close = InlineRecordDetail.Mount(page, first);

        Assert.Equal(DockStyle.Fill, first.Dock);
        close();
        page.Controls.Add(new Label());
        // A second call must not remove the label added after the first close, so the close action
        // acts only once.
        close();

        // Two children remain: the original list, still first, and the label added between the two
        // calls.
        Assert.Equal(2, page.Controls.Count);
        Assert.Same(list, page.Controls[0]);
    });

    [Fact]
    public void Rounded_path_cuts_the_corners_and_clamps_the_radius()
    {
        var bounds = new Rectangle(0, 0, 100, 40);
        // For a 100 by 40 rectangle, radius 10 cuts the corner so that (1,1) falls outside, while
        // (10,3) near the top edge stays inside.
        using var rounded = CustomerRoundedPanel.RoundedPath(bounds, 10);
        // Radius 500 is far beyond the 40-pixel height, yet the bounds still match exactly, so the
        // path is held to the rectangle.
        using var pill = CustomerRoundedPanel.RoundedPath(bounds, 500);
        // Radius 0 gives a plain rectangle, whose corner point (1,1) lies inside.
        using var square = CustomerRoundedPanel.RoundedPath(bounds, 0);

        Assert.Equal(bounds, Rectangle.Round(rounded.GetBounds()));
        Assert.False(rounded.IsVisible(1, 1));
        Assert.True(rounded.IsVisible(50, 20));
        Assert.True(rounded.IsVisible(10, 3));
        // A radius past half the height makes the ends round, no wider than the bounds.
        Assert.Equal(bounds, Rectangle.Round(pill.GetBounds()));
        Assert.False(pill.IsVisible(4, 4));
        Assert.True(square.IsVisible(1, 1));
    }

    [Fact]
    public void Rounded_text_box_is_the_text_of_its_inner_box() => DashUi.Run(() =>
    {
        var field = new CustomerRoundedTextBox { PlaceholderText = "find", UseSystemPasswordChar = true };
        // The rounded box hosts a TextBox as its first child; the test drives that inner box and
        // watches the outer control's events.
        var inner = (TextBox)field.Controls[0];
        var changes = 0;
        var keys = new List<Keys>();
        field.TextChanged += (_, _) => changes++;
        field.KeyDown += (_, e) => keys.Add(e.KeyCode);

        inner.Text = "tea";
        // OnKeyDown is protected, so reflection raises the key press on the inner box, which must
        // surface once as the outer control's KeyDown.
        typeof(TextBox).GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(inner, [new KeyEventArgs(Keys.Enter)]);

        Assert.Equal("tea", field.Text);
        // Exactly one TextChanged on the outer control for one change of the inner text.
        Assert.Equal(1, changes);
        Assert.Equal([Keys.Enter], keys);
        // Settings given to the outer control at construction reach the inner box.
        Assert.Equal("find", inner.PlaceholderText);
        Assert.True(inner.UseSystemPasswordChar);
        field.Clear();
        Assert.Equal(string.Empty, field.Text);
    });

    [Fact]
    public void Theme_gives_every_control_the_reference_family_with_its_own_size_and_a_default_page_the_background() => DashUi.Run(() =>
    {
        using var reference = ReferenceUi.Font();
        // The page and the label carry their own family, size and style; the button sets none and
        // so takes the page's font.
        var page = new UserControl { Font = new Font(FontFamily.GenericMonospace, 12, FontStyle.Bold) };
        var label = new Label { Font = new Font(FontFamily.GenericSerif, 8, FontStyle.Italic) };
        var inherits = new Button();
        page.Controls.AddRange([label, inherits]);
        // The dialog has its own BackColor, which must survive ApplyDialog, while the page, left
        // at its default, takes ReferenceUi.Background.
        var dialog = new Form { BackColor = Color.Beige };

        CustomerUiTheme.Apply(page);
        CustomerUiTheme.ApplyDialog(dialog);

        // Only the family is replaced: every control ends with the reference family, while sizes
        // and styles stay 12 bold and 8 italic.
        Assert.All(new Control[] { page, label, inherits }, control => Assert.Equal(reference.FontFamily.Name, control.Font.FontFamily.Name));
        Assert.Equal((12f, FontStyle.Bold), (page.Font.Size, page.Font.Style));
        Assert.Equal((8f, FontStyle.Italic), (label.Font.Size, label.Font.Style));
        Assert.Equal(ReferenceUi.Background, page.BackColor);
        Assert.Equal(Color.Beige, dialog.BackColor);
    });

    [Fact]
    public void Input_fields_and_buttons_of_a_tree_take_the_common_height() => DashUi.Run(() =>
    {
        var row = new FlowLayoutPanel();
        var note = new TextBox { Multiline = true, Height = 80 };
        var query = new Button { Height = 20 };
        var caption = new Label { Height = 15 };
        var field = new CustomerRoundedTextBox { Height = 50 };
        // Mono keeps a single-line TextBox at its font's height, so a button stands in the nested panel.
        row.Controls.AddRange([new Panel { Controls = { query } }, note, caption, field]);
        // The separator is made and sized by ReferenceUi, outside the tree given to ApplyTree.
        var separator = ReferenceUi.DateRangeSeparator();

        InputFieldHeight.ApplyTree(row);

        // Pixels is read for the same tree after ApplyTree; the test only bounds it from below at
        // 34.
        var height = InputFieldHeight.Pixels(row);
        Assert.True(height >= 34);
        // The nested button and the rounded box both take the common height. The multiline note
        // keeps 80 and the label keeps 15.
        Assert.Equal([height, height], new[] { query.Height, field.Height });
        Assert.Equal(80, note.Height);
        Assert.Equal(15, caption.Height);
        Assert.Equal(InputFieldHeight.Pixels(separator), separator.Height);
    });
}
