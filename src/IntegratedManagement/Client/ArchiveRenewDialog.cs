/*
 * A modal form collects start and end dates, a problem text, remarks and an optional order for
 * renewing one archive row, then sends them to the API. The caller may await LoadOrdersAsync to
 * fill the order list before showing the form. Saving validates the dates, calls RenewArchiveAsync
 * and closes with OK. Errors appear in a message box and the dialog stays open. A _saving flag
 * blocks a second save and blocks closing while the request runs.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace IntegratedManagement.Client;
internal sealed class ArchiveRenewDialog : Form
{
	private readonly ClientApi _api;
	private readonly ArchiveRow _archive;
	private readonly ExpenseDateFilter _start = new() { CenterText = false, Checked = true, Height = 34 };
	private readonly ExpenseDateFilter _end = new() { CenterText = false, Height = 34, Placeholder = "назва частина" };
	private readonly ExpenseFormCombo _order = new("Зв’язать з заказом...") { Height = 34, DropDownWidth = 620 };
	private readonly TextBox _reason = new() { Multiline = true, Height = 66, MaxLength = 200, ScrollBars = ScrollBars.Vertical, PlaceholderText = "Данное обслуживание оговорённое за период. При возможности будет выполнена раньше." };
	private readonly TextBox _remarks = new() { Multiline = true, Height = 58, MaxLength = 300, ScrollBars = ScrollBars.Vertical, PlaceholderText = "Примечания" };
	private readonly Button _save = ReferenceUi.Button("Создать и напечатать", true, 102), _cancel = ReferenceUi.Button("Закрыть", false, 80);
	/// <summary>
	/// Set just before the API call and cleared again afterwards. FormClosing reads it to refuse
	/// closing while a request is in flight.
	/// </summary>
	private bool _saving;
	public ArchiveRenewDialog(ClientApi api, ArchiveRow archive)
	{
		_api = api;
		_archive = archive;
		Text = "Заявка на продление";
		Tag = AppTheme.MainTag;
		Font = ReferenceUi.Font(9);
		BackColor = Color.White;
		AutoScaleMode = AutoScaleMode.Dpi;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		StartPosition = FormStartPosition.CenterParent;
		MinimizeBox = MaximizeBox = false;
		ClientSize = new(590, Math.Min(480, Screen.FromControl(this).WorkingArea.Height - 80));
		// The start date is the date part of the archive's ServiceEndTime when that parses,
		// otherwise the first day of the current month. For example, an unparsable value on 17
		// March gives 1 March.
		_start.Value = DateTime.TryParse(archive.ServiceEndTime, out DateTime from) ? from.Date : new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
		_end.Value = _start.Value;
		Panel body = new() { Dock = DockStyle.Fill, AutoScroll = true, Padding = new(20, 18, 20, 8) };
		TableLayoutPanel fields = new() { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
		fields.ColumnStyles.Add(new(SizeType.Absolute, 94));
		fields.ColumnStyles.Add(new(SizeType.Percent, 100));
		// Appends one fixed-height row with the caption in column 0 and the input in column 1.
		// Only TextBoxes are wrapped by ArchiveBorder.Wrap.
		void Add(string caption, Control input, int height)
		{
			int row = fields.RowCount++;
			fields.RowStyles.Add(new(SizeType.Absolute, height));
			fields.Controls.Add(new Label { Text = caption, Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomRight, ForeColor = ReferenceUi.Muted, Margin = new(0, 0, 12, 10) }, 0, row);
			Control wrapped = input is TextBox ? ArchiveBorder.Wrap(input) : input;
			wrapped.Dock = DockStyle.Fill;
			wrapped.Margin = new(0, 0, 0, 12);
			fields.Controls.Add(wrapped, 1, row);
		}
		Add("Старт обслуживания*", _start, 46);
		Add("Окончание обслуживания*", _end, 46);
		Add("Определение проблемы*", _reason, 86);
		Add("Примечания", _remarks, 78);
		Add("Заказ на обслуживание", _order, 46);
		// The hint takes its own new row. Controls[^1] on the next line is this label, so it can
		// span both columns.
		fields.Controls.Add(new Label { Text = "Без заказа продление создастся черновиком, чтобы заявка не потерялась.", ForeColor = ReferenceUi.Muted, Font = ReferenceUi.Font(8), Dock = DockStyle.Fill, Margin = new(0, 0, 0, 4) }, 0, fields.RowCount++);
		fields.SetColumnSpan(fields.Controls[^1], 2);
		body.Controls.Add(fields);
		FlowLayoutPanel actions = new() { Dock = DockStyle.Bottom, Height = 62, FlowDirection = FlowDirection.RightToLeft, Padding = new(16, 14, 12, 8), WrapContents = false };
		actions.Controls.AddRange(new Control[] { _save, _cancel });
		Controls.Add(body); Controls.Add(actions);
		_cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
		_save.Click += async (_, _) => await SaveAsync();
		CancelButton = _cancel;
		// This covers the title-bar close and Esc as well, since Esc triggers the cancel button.
		FormClosing += (_, e) => { if (_saving) e.Cancel = true; };
	}
	public async Task LoadOrdersAsync()
	{
		var orders = await _api.GetArchiveRenewalOrdersAsync(_archive.Id);
		// The dialog may have been closed during the await, so filling disposed controls is
		// skipped.
		if (IsDisposed) return;
		// Entry 0 is a placeholder option with Id 0, which SaveAsync turns into a null order id.
		_order.Items.Clear(); _order.Items.Add(new ArchiveOrderOption(0, "Не выбирать заказ", "—", "—", "—")); _order.Items.AddRange(orders.Cast<object>().ToArray()); _order.SelectedIndex = 0;
	}
	private async Task SaveAsync()
	{
		if (_saving) return;
		try
		{
			// Validation throws so that the catch shows the text as a message. _saving is not set
			// yet at this point, so nothing is locked.
			if (!_start.Checked || !_end.Checked) throw new ArgumentException("Укажите дату старта и окончания.");
			if (_end.Value < _start.Value) throw new ArgumentException("Окончание не может быть раньше старта.");
			_saving = true; _save.Enabled = _cancel.Enabled = false;
			long? orderId = (_order.SelectedItem as ArchiveOrderOption)?.Id;
			// Dates are sent as yyyy-MM-dd. A missing order, or an id of 0 or less, is sent as
			// null. Both texts are trimmed.
			await _api.RenewArchiveAsync(_archive.Id, _start.Value.ToString("yyyy-MM-dd"), _end.Value.ToString("yyyy-MM-dd"), orderId == null || orderId <= 0 ? null : orderId, _reason.Text.Trim(), _remarks.Text.Trim());
			// _saving is cleared before Close, otherwise the FormClosing handler would cancel this
			// close.
			_saving = false; DialogResult = DialogResult.OK; Close();
		}
		catch (Exception ex) { MainForm.Message("Заявка на продление", ex.Message); }
		finally { _saving = false; if (!IsDisposed) _save.Enabled = _cancel.Enabled = true; }
	}
}
