/*
 * Drives ReferencePager on the WinForms collection's UI thread through DashUi.Run and reaches its
 * child controls by their position. One test checks the page strip, the Previous and Next buttons
 * and the jump box after Update for several totals, pages and limits. The other checks that only
 * user moves raise Changed, and with which page and limit.
 */
namespace IntegratedManagement.Client.Tests;

[Collection("WinForms")]
public class ReferencePagerTests
{
    // The pager's controls in the order it adds them.
    private static Button Previous(ReferencePager pager) => (Button)pager.Controls[2];
    /// <summary>
    /// The strip's children are page buttons plus a non-button control for each gap, which Numbers
    /// writes as "..".
    /// </summary>
    private static FlowLayoutPanel Pages(ReferencePager pager) => (FlowLayoutPanel)pager.Controls[3];
    private static Button Next(ReferencePager pager) => (Button)pager.Controls[4];
    private static NumericUpDown Jump(ReferencePager pager) => (NumericUpDown)pager.Controls[6];
    private static string Numbers(ReferencePager pager) => string.Join(" ", Pages(pager).Controls.Cast<Control>().Select(control => control is Button ? control.Text : ".."));

    [Fact]
    public void Update_counts_the_pages_and_shows_first_last_and_two_either_side() => DashUi.Run(() =>
    {
        using var pager = new ReferencePager();

        // 45 rows at 20 a page need ceil(45/20) = 3 pages, so all three are listed, page 2 has a
        // neighbour each way, and the jump box tops out at 3.
        pager.Update(45, 2, 20);
        Assert.Equal("1 2 3", Numbers(pager));
        Assert.True(Previous(pager).Enabled);
        Assert.True(Next(pager).Enabled);
        Assert.Equal(3, Jump(pager).Maximum);

        pager.Update(200, 7, 10);
        // 200 rows at 10 a page make 20 pages. Around page 7 the strip shows 5 to 9, plus 1 and
        // 20, with a gap on each side.
        Assert.Equal("1 .. 5 6 7 8 9 .. 20", Numbers(pager));

        pager.Update(200, 2, 10);
        // Near the start there is no gap after 1; the run goes on to 5 before the gap to 20.
        Assert.Equal("1 2 3 4 5 .. 20", Numbers(pager));

        pager.Update(60, 3, 20);
        // 60 rows at 20 make exactly 3 pages, so page 3 is the last one and Next is off.
        Assert.False(Next(pager).Enabled);

        // No rows still make one page, with nowhere to go.
        pager.Update(0, 1, 10);
        // Zero rows still count as one page, so the jump box's maximum stays 1.
        Assert.Equal("1", Numbers(pager));
        Assert.False(Previous(pager).Enabled);
        Assert.False(Next(pager).Enabled);
        Assert.Equal(1, Jump(pager).Maximum);
    });

    [Fact]
    public void Moving_and_changing_the_page_size_ask_for_the_new_page_while_Update_asks_nothing() => DashUi.Run(() =>
    {
        using var form = new Form();
        // The pager sits on a shown form so its buttons and combo have handles and react to clicks
        // and selection.
        var pager = new ReferencePager();
        form.Controls.Add(pager);
        form.Show();
        var asked = new List<(int Page, int Limit)>();
        pager.Changed += (page, limit) => { asked.Add((page, limit)); return Task.CompletedTask; };

        // Update only redraws, so Changed stays silent even with a handler attached.
        pager.Update(100, 2, 20);
        Assert.Empty(asked);

        Next(pager).PerformClick();
        Previous(pager).PerformClick();
        ((ComboBox)pager.Controls[1]).SelectedIndex = 2;

        // From page 2, Next asks for 3 and Previous for 2, both at the old limit. Picking the
        // third page-size entry asks for page 1 at 50 and updates Limit.
        Assert.Equal([(3, 20), (2, 20), (1, 50)], asked);
        Assert.Equal(50, pager.Limit);
    });
}
