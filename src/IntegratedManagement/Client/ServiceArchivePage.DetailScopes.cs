/*
 * Small holder classes capture the state that the archive page's detail view needs in its WinForms
 * event handlers, so each click, link or resize event is wired to an instance method. Click
 * handlers forward to page methods or the page's API object. Resize handlers recompute the widths
 * and heights of the tab strip, sections, cards and label pairs. DetailScope is shared by the tab,
 * section, order, notice and document scopes, which reach the page through its page field. All
 * fields must be assigned before a handler is attached, because the handlers read them directly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Drawing2D=System.Drawing.Drawing2D;
using Imaging=System.Drawing.Imaging;
using WinForms=System.Windows.Forms;

namespace IntegratedManagement.Client;

internal sealed partial class ServiceArchivePage : WinForms.UserControl
{
    private sealed partial class ActionBarScope
    {
		internal async void OnFirstActionClick(object e, EventArgs f) { await actionOwner.page.DoEdit(result.Archive); }
		internal async void OnSecondActionClick(object e, EventArgs f) { await actionOwner.page.DoRenew(result.Archive); }
		internal async void OnThirdActionClick(object e, EventArgs f) { await actionOwner.page.DeleteArchiveAsync(result.Archive); }
/// <summary>
/// Places the actions right to left, starting 12 px in from the right edge at y 16 with 6 px gaps,
/// so the last action ends up rightmost. For a 400 px bar with two 80 px buttons, x goes 388 → 308
/// for the last button, then 302 → 222 for the first.
/// </summary>
internal void LayoutActions() { int x = bar.ClientSize.Width - 12; foreach (WinForms.Control action in actions.AsEnumerable().Reverse()) { x -= action.Width; action.Location = new Point(x, 16); x -= 6; } }
		internal void OnBarResize(object e, EventArgs f) => LayoutActions();
    }
    private sealed class UploadDocumentScope
    {
		internal ServiceArchivePage page;
		internal long archiveId;
		internal WinForms.OpenFileDialog files;
		internal WinForms.TextBox title;
		/// <summary>
		/// Uses the dialog's chosen file name and the title text, and returns true only after the
		/// upload finishes; any exception from the API call reaches the caller.
		/// </summary>
		internal async Task<bool> UploadAsync() { await page._api.UploadOfficialArchiveDocumentAsync(archiveId, files.FileName, title.Text); return true; }
    }
    private sealed class AddNoteScope
    {
		internal ServiceArchivePage page;
		internal ArchiveRow row;
		internal WinForms.TextBox note;
		internal WinForms.Form form;
		/// <summary>
		/// The dialog is closed with OK only after the note is saved; on failure the message is
		/// owned by the form and the form stays open for another attempt.
		/// </summary>
		internal async void OnSaveClick(object e, EventArgs f) { try { await page._api.AddArchiveNoteAsync(row.Id, note.Text); form.DialogResult = WinForms.DialogResult.OK; form.Close(); } catch (Exception ex) { WinForms.MessageBox.Show(form, ex.Message); } }
    }
    private sealed class DetailScope
    {
		internal Dictionary<string, string> common;
		internal ServiceArchivePage page;
		internal WinForms.Control[] sections;
		internal WinForms.Panel content;
		internal List<WinForms.Button> buttons;
		internal WinForms.Panel body;
		internal WinForms.FlowLayoutPanel stack;
		internal WinForms.FlowLayoutPanel tabs;
		internal Func<ArchiveFieldDefinition,bool> commonFieldFilter;
/// <summary>
/// A field counts as common only when its Kind matches and its Key is present in the common
/// dictionary.
/// </summary>
internal bool IsCommonField(ArchiveFieldDefinition field) => field.Kind == baa.dvb.hT() && common.ContainsKey(field.Key);
/// <summary>
/// Shows only the chosen section and sizes content to that section's preferred height at a width of
/// at least 200. A button is highlighted only if its Tag references the chosen section.
/// </summary>
internal void SelectSection (WinForms.Control selected) { foreach (var section in sections) section.Visible = ReferenceEquals(section, selected); selected.BringToFront(); content.Height = selected.GetPreferredSize(new Size(Math.Max(200, content.Width), 0)).Height; foreach (var button in buttons) { var active = ReferenceEquals(button.Tag, selected); button.BackColor = active ? ReferenceUi.Blue : Color.White; button.ForeColor = active ? Color.White : ReferenceUi.Muted; } }
		/// <summary>
		/// Re-measures the visible section after a width change; if no section is visible, the
		/// height is left as it is.
		/// </summary>
		internal void OnContentResize(object e, EventArgs f) { var active = sections.FirstOrDefault(section => section.Visible); if (active is not null) content.Height = active.GetPreferredSize(new Size(Math.Max(200, content.Width), 0)).Height; }
/// <summary>
/// The width reserves room for a vertical scrollbar and never drops below 420. Below 670 the tabs
/// wrap into a 92 px strip, otherwise they sit in one 48 px row. For example, a 700 px client area
/// with 20 px of padding and a 17 px scrollbar gives 663, so the tabs wrap.
/// </summary>
internal void LayoutBody() { var width = Math.Max(420, body.ClientSize.Width - body.Padding.Horizontal - WinForms.SystemInformation.VerticalScrollBarWidth); stack.MinimumSize = new Size(width, 0); stack.MaximumSize = new Size(width, 0); stack.Width = width; foreach (WinForms.Control control in stack.Controls) control.Width = width; tabs.Height = width < 670 ? 92 : 48; tabs.WrapContents = width < 670; }
		internal void OnBodyResize(object e, EventArgs f) => LayoutBody();
    }
    private sealed class OrderLinkScope
    {
		internal ArchiveOrderOption order;
		internal DetailScope scope;
		/// <summary>
		/// Without a route callback the page shows a message instead of navigating; failures raised
		/// while navigating go to MainForm.Message.
		/// </summary>
		internal async void OnOrderLinkClicked(object e, WinForms.LinkLabelLinkClickedEventArgs f) { try { if (scope.page._openRoute is not null) await scope.page._openRoute($"{baa.dvb.aUd()}{order.Id}"); else WinForms.MessageBox.Show(scope.page, baa.dvb.BHc(), baa.dvb.JG()); } catch (Exception ex) { MainForm.Message(baa.dvb.BHD(), ex.Message); } }
    }
    private sealed class TrademarkNoticeScope
    {
		internal ArchiveTrademarkNotice notice;
		internal DetailScope scope;
		internal async void OnNoticeLinkClicked(object e, WinForms.LinkLabelLinkClickedEventArgs f) { await scope.page.ShowTrademarkNoticeAsync(notice); }
    }
    private sealed class ReceivedDocumentScope
    {
		internal ReceivedDocumentRow document;
		internal DetailScope scope;
		internal async void OnOpenClick(object e, EventArgs f) { await ArchiveDocumentFiles.PreviewAsync(scope.page, scope.page._api, document); }
		internal async void OnSaveClick(object e, EventArgs f) { await ArchiveDocumentFiles.DownloadAsync(scope.page, scope.page._api, document); }
    }
    private sealed class TabButtonScope
    {
		internal WinForms.Control section;
		internal DetailScope scope;
internal void OnTabClick(object e, EventArgs f) => scope.SelectSection(section);
    }
    private sealed class SectionResizeScope
    {
		internal WinForms.Control section;
		internal DetailScope scope;
/// <summary>
/// Unlike SelectSection, this follows the section's actual Height, and only while the section is
/// visible.
/// </summary>
internal void OnSectionResize(object e, EventArgs f) { if (section.Visible) scope.content.Height = section.Height; }
    }
    private sealed class CardLayoutScope
    {
		internal WinForms.FlowLayoutPanel card;
/// <summary>
/// The usable width is the client width minus padding, at least 100. Labels wrap at that width,
/// picture boxes are fixed at 180 px high, galleries at 224 px, nested flow panels at 40 px, and
/// tables take the full width. Other control types are left unchanged.
/// </summary>
internal void OnCardResize(object e, EventArgs f) { int width = Math.Max(100, card.ClientSize.Width - card.Padding.Horizontal); foreach (WinForms.Control control in card.Controls) { switch (control) { case WinForms.Label: control.MaximumSize = new Size(width, 0); break; case WinForms.PictureBox: control.MinimumSize = new Size(0, 180); control.MaximumSize = new Size(width, 180); control.Size = new Size(width, 180); break; case WinForms.TableLayoutPanel: control.MinimumSize = new Size(width, 0); control.MaximumSize = new Size(width, 0); control.Width = width; break; case ArchiveImageGallery: control.MinimumSize = new Size(width, 224); control.MaximumSize = new Size(width, 224); control.Width = width; break; case WinForms.FlowLayoutPanel: control.MinimumSize = new Size(0, 40); control.MaximumSize = new Size(width, 40); control.Size = new Size(width, 40); break; } } }
    }
    private sealed class PairLayoutScope
    {
		internal WinForms.Label value;
		internal WinForms.TableLayoutPanel pair;
/// <summary>
/// The value label wraps at the pair's width minus 116, at least 80; a 300 px pair gives 184.
/// </summary>
internal void OnPairResize(object e, EventArgs f) => value.MaximumSize = new Size(Math.Max(80, pair.Width - 116), 0);
    }
    private sealed class ImageLoadScope
    {
		internal CancellationTokenSource cancellation;
		internal WinForms.PictureBox target;
/// <summary>
/// Cancels the token this image load was started with.
/// </summary>
internal void CancelLoad(object sender, EventArgs args) => cancellation.Cancel();
/// <summary>
/// Disposes only the image the target currently shows.
/// </summary>
internal void DisposeImage(object e, EventArgs f) => target.Image?.Dispose();
    }
    private sealed partial class TrademarkOverviewScope
    {
		internal Dictionary<string,string> values;
		internal WinForms.PictureBox image;
		internal ServiceArchivePage page;
		internal CustomerRoundedPanel hero;
		internal WinForms.Label title;
		internal WinForms.Label number;
		internal WinForms.Label applicant;
		internal WinForms.Label application;
		internal WinForms.TableLayoutPanel grid;
		internal CustomerRoundedPanel overview;
		internal WinForms.Panel container;
/// <summary>
/// Returns the fallback, "-" by default, when the key is missing or its value is empty.
/// </summary>
internal string Value(string key, string fallback = "-") => values.TryGetValue(key,out var value)&&value.Length>0?value:fallback;
    }
}
