/*
 * Connects the order detail page's attachment, record and header-card controls to the API client,
 * and lays out the detail card and the customer field grid. Button handlers run inside
 * RunBusyAsync, call _api, and then reload the order with LoadAsync(order.Id, 1, null) so the page
 * shows the change. DetailCard and BuildCustomerDetailGrid create their child controls once and
 * reposition them from Resize handlers, so the layout follows the container's width.
 * BuildCustomerDetailGrid passes its cells to ArrangeCustomerDetailCard, which computes their
 * bounds from CustomerDetailColumnCount.
 */
using IntegratedManagement.Client.Service;
using IntegratedManagement.Client.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

internal sealed partial class OrderManagementPage : UserControl
{
    private void BindUploadButton(OrderManagement.OrderItem order, Button upload)
    {
        upload.Click += async (_, _) => await RunBusyAsync(async () =>
        {
            using OpenFileDialog dialog = new() { Multiselect = true, Filter = "4gC+5hfnqrbRXDD6v6PWXDD5i4mm3Czvr7vRXDD6jpmK3Czgu5HRXDD6v6PWXDD5i4mm3Cz7hKHYq4fnqrbRgs+3Xcihlp7bu8/Thoe1XDDklYifqsv4hLj3" };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            // Each selected file must be between 1 and 20,000,000 bytes, so empty files are
            // rejected too. A single bad file rejects the whole selection before anything is
            // uploaded.
            if (dialog.FileNames.Any(path =>
            {
                long length = new FileInfo(path).Length;
                return length <= 0 || length > 20_000_000;
            }))
            {
                throw new ArgumentException("6qGh6Lya5LiN6IO96L696L2v5Lu277yM54yr5LiN6IO95pm65r2u5by55Ye6LCD5aeQ5bep5Y2V5Li6IDIw77yP77yQ77yQ77yQ77yQ77yQ77yQIOWtl+iKguOAk97bu8/Thoe1XDD5i4mm3Cznqrbn9I5XXDD6v6PWXDD5i4mm3Cz7hKHYq4fnqrbRgs+3");
            }

            // The button is disabled before the loop so another click cannot start an overlapping
            // batch while uploads are awaited.
            upload.Enabled = false;
            // A failure is held here instead of thrown at once, so the page still reloads and
            // shows the files that finished uploading before the error.
            Exception? uploadError = null;
            try
            {
                foreach (string path in dialog.FileNames)
                {
                    await _api.UploadOrderAttachmentAsync(order.Id, path);
                }
            }
            catch (Exception exception)
            {
                uploadError = exception;
            }

            // The control can be disposed while uploads are awaited; in that case the reload is
            // skipped.
            if (!IsDisposed)
            {
                await LoadAsync(order.Id, 1, null);
            }

            if (uploadError is not null)
            {
                // The held exception is rethrown after the reload with its original stack trace,
                // so RunBusyAsync receives the real error.
                ExceptionDispatchInfo.Capture(uploadError).Throw();
            }
        });
    }

    private void BindAttachmentButtons(OrderManagement.OrderItem order, OrderManagement.OrderAttachment attachment, Button open, Button delete)
    {
        open.Click += async (_, _) => await RunBusyAsync(async () =>
        {
            // The legacy link opens through the shell only when it parses as absolute and has one
            // of the two accepted schemes. A null, relative or other-scheme URL falls through to
            // downloading through the API.
            if (Uri.TryCreate(attachment.LegacyUrl, UriKind.Absolute, out Uri? link) && (link.Scheme == "XINperE16irzZAAnOrGrz2VgAnOi1qcqul0dHR3" || link.Scheme == "X0luZXJlMTrKvPNkWABny65q4/9iWABny65q8vlfR3RwwvJfV3Nz"))
            {
                Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true });
                return;
            }

            using SaveFileDialog dialog = new() { FileName = Path.GetFileName(attachment.Name), Filter = "zbqx0IvY6+uiueegtF1cXHIqLl1cXKW2x67IsOeqtt6w6Kepps3A/l1cXDtoV24BfzI0Kl4BHy0yKyVcXK+9sfo" };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            await _api.DownloadOrderAttachmentAsync(order.Id, attachment, dialog.FileName);
        });

        delete.Click += async (_, _) => await RunBusyAsync(async () =>
        {
            // The prompt includes the attachment name, and any answer other than Yes cancels the
            // deletion.
            DialogResult confirmation = MessageBox.Show(this, "4gC+5hkwEhgSERoSERElEiYROzrYseulusDD27yw16qw1IzktcTqrqDSqrfRgs+3XD3bu8/Thoe1XDDllqukqfcz2wOU3cugqvYgzKDCqq6gzbjT3dihlp5d" + attachment.Name + "NBwy2bu8/T05S5XDCDgiBIRlYXFlX1xmajye5LmPNsKzgju5Y68zK8nKir5I", "MCVmeyM+VSg/MDglVjc7MC0lMz0/IzcgOC0jICM4Mz0zMj1YNS9VOyA9ViQ3VS0uNVgkLlUwJFZlPjdYPyU4PjdOaGVtbFVlYmB5Z0B2eGFpc25u", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (confirmation != DialogResult.Yes)
            {
                return;
            }

            // The attachment is deleted by its Key, and the page then reloads the order at page 1.
            await _api.DeleteOrderAttachmentAsync(order.Id, attachment.Key);
            await LoadAsync(order.Id, 1, null);
        });
    }

    /// <summary>
    /// The check runs synchronously and is wrapped in a completed task. A null selection or an item
    /// of another type yields false.
    /// </summary>
    private static Func<Task<bool>> OrderSelectionCheck(ComboBox options)
    {
        return () => Task.FromResult(options.SelectedItem is OrderManagement.OrderItem);
    }

    /// <summary>
    /// The TextBox itself is captured, so its text is read when the action runs, not when it is
    /// built. An exception from the API propagates instead of returning false.
    /// </summary>
    private Func<Task<bool>> AddRecordAction(OrderManagement.OrderItem order, TextBox text)
    {
        return async () =>
        {
            await _api.AddOrderRecordAsync(order.Id, text.Text);
            return true;
        };
    }

    private Control DetailCard(OrderManagement.OrderItem order, OrderManagement.OrderDetail detail)
    {
        List<Button> actions = new();

        Button favorite = ButtonStyleHelper.SoftButton("收藏", 78);
        // Only this order's id is passed, with true as the flag.
        favorite.Click += async (_, _) => await ToggleFavoriteAsync(new List<long> { order.Id }, true);
        actions.Add(favorite);

        Button messages = ButtonStyleHelper.SoftButton("64G00r6J", 78);
        messages.Click += async (_, _) => await OpenMessagesAsync(order);
        actions.Add(messages);

        Button more = ButtonStyleHelper.SoftButton("muytz8bc", 78);
        // The actions menu is anchored at the bottom-left corner of the More button.
        more.Click += (_, _) => ShowOrderActions(order, more, new Point(0, more.Height), false);
        actions.Add(more);

        Button source = ButtonStyleHelper.SoftButton("XCpy+6CQ2ILggs+3", 92);
        source.Click += async (_, _) => await RunBusyAsync(() => OpenSourceEditorAsync(detail));
        actions.Add(source);

        CustomerRoundedPanel card = new()
        {
            BackColor = Color.White,
            BorderColor = CustomerStyle.BorderLight,
            CornerRadius = 8,
            Dock = DockStyle.Top,
            Padding = new Padding(10)
        };
        const int actionRowY = 28;
        const int actionSecondRowY = 83;

        Control icon = CustomerOrderTypeHelper.CreateBadge(order, 50);
        icon.Location = new Point(16, 17);

        DetailPill type = new(CustomerOrderTypeHelper.GetType(order).ToUpper(CultureInfo.InvariantCulture), Color.FromArgb(231, 241, 253), CustomerStyle.AccessibleBlue);

        // A blank or missing Chinese product name falls back to order.ProductType.
        string customerName = !string.IsNullOrWhiteSpace(detail?.ProductNameChinese) ? detail.ProductNameChinese : Text(order.ProductType);
        // The spec value comes from the detail fields first and falls back to order.Dimension when
        // it is blank or the detail is null.
        string specValue = GetFieldValue(detail?.Fields, "1sfKqg");
        if (string.IsNullOrWhiteSpace(specValue))
        {
            specValue = Text(order.Dimension);
        }

        string metaText = ("1MSzwsaxfQ==" + Text(order.Client) +
                           "ZsTOsqanfQ==" + Text(order.Product) +
                           "ZNDKt7KmfQ==" + Text(customerName) +
                           "ZsizwsqxfQ==" + Text(order.Style) +
                           "ZsitvNKjfQ==" + Text(specValue)).Trim();
        Label title = new()
        {
            AutoEllipsis = false,
            Text = Text(order.SerialNumber),
            Font = CreateAccessibleFont(14.5f, FontStyle.Bold),
            ForeColor = CustomerStyle.NavyBlue,
            TextAlign = ContentAlignment.MiddleLeft,
            Height = 28
        };
        Label meta = new()
        {
            AutoEllipsis = true,
            Text = metaText,
            Font = CreateAccessibleFont(9f),
            ForeColor = CustomerStyle.TextSecondary,
            Height = 22
        };
        void Arrange()
        {
            // This is the width of all buttons plus 10px gaps between them. For example,
            // 78+78+78+92 plus 3×10 gives 356.
            int actionsWidth = actions.Sum(button => button.Width + 10) - 10;
            // The buttons drop to a second row when the card is narrower than actionsWidth plus
            // 650. With 356, any card under 1006px wide becomes 130 tall.
            bool actionsBelow = card.Width < actionsWidth + 650;
            int desiredHeight = actionsBelow ? 130 : 90;
            // Changing Height raises Resize, which calls Arrange again. That second pass finds the
            // height already correct and does not change it again.
            if (card.Height != desiredHeight)
            {
                card.Height = desiredHeight;
            }

            // The buttons are right-aligned with a 20px margin, but never start left of x 14.
            int actionX = Math.Max(14, card.Width - 20 - actionsWidth);
            foreach (Button button in actions)
            {
                button.Location = new Point(actionX, actionsBelow ? actionSecondRowY : actionRowY);
                actionX += button.Width + 10;
            }

            int textLeft = icon.Right + 16;
            // On a single row, the text stops 16px before the first button. With the buttons
            // below, the text extends to the card's right margin.
            int textRight = actionsBelow
                ? card.Width - 20
                : actions[0].Left - 16;
            int textWidth = Math.Max(0, textRight - textLeft);
            // The type pill is hidden unless the text area is more than 72px wider than the pill.
            type.Visible = textWidth > type.Width + 72;
            // The title takes its preferred width, capped by the space left after the pill and its
            // 12px gap, and never goes below zero.
            int divisionWidth = Math.Min(title.GetPreferredSize(Size.Empty).Width, Math.Max(0, textWidth - (type.Visible ? type.Width + 12 : 0)));
            title.SetBounds(textLeft, 17, divisionWidth, 28);
            type.Location = new Point(title.Right + 12, 19);
            meta.SetBounds(textLeft, 50, textWidth, 22);
        }
        card.Resize += (_, _) => Arrange();
        card.Controls.Add(icon);
        card.Controls.Add(title);
        card.Controls.Add(type);
        card.Controls.Add(meta);
        card.Controls.AddRange(actions.ToArray());
        Arrange();
        return card;
    }

    private void ArrangeCustomerDetailCard(Panel grid, ValueTuple<string, string>[] fields, Panel[] cells)
    {
        const int columnGap = 12;
        int columns = CustomerDetailColumnCount();
        // Two columns split the width minus one gap. For example, a 500px grid gives (500-12)/2 =
        // 244 per card.
        int cardWidth = columns == 1
            ? grid.Width
            : (grid.Width - columnGap) / 2;
        if (cardWidth <= 0 || grid.Width <= 0)
        {
            return;
        }

        int offset = columns == 1 ? 0 : (grid.Width - columns * cardWidth - (columns - 1) * columnGap) / 2;
        for (int index = 0; index < fields.Length; index++)
        {
            int row = index / columns;
            int column = index % columns;
            int x = offset + column * (cardWidth + columnGap);
            // Rows are 78px apart and cells are 62px tall, leaving a 16px gap. With two columns,
            // index 3 lands at row 1, column 1, y 78.
            Rectangle bounds = new(x, row * 78, cardWidth, 62);
            // Bounds are assigned only when they change, to avoid redundant layout work on each
            // resize.
            if (cells[index].Bounds != bounds)
            {
                cells[index].Bounds = bounds;
            }
        }
    }

    private void BuildCustomerDetailGrid(TableLayoutPanel grid, ValueTuple<string, string>[] fields)
    {
        grid.SuspendLayout();
        grid.Controls.Clear();
        grid.RowStyles.Clear();
        int currentColumns = CustomerDetailColumnCount();
        // The row and column given at creation use the column count at build time;
        // ArrangeCustomerDetailCard recomputes positions on each resize.
        Panel[] cells = fields.Select((field, index) => CustomerInfoCard(
            field.Item1,
            field.Item2,
            index / currentColumns,
            index % currentColumns,
            Font.Name,
            Color.FromArgb(226, 232, 240))).ToArray();
        EventHandler arrangeCells = delegate
        {
            ArrangeCustomerDetailCard(grid, fields, cells);
        };
        grid.Resize += arrangeCells;
        grid.Controls.AddRange(cells);
        // This is a ceiling division. For example, 5 fields in 2 columns give 3 absolute rows of
        // 78px.
        int rows = (fields.Length + currentColumns - 1) / currentColumns;
        for (int row = 0; row < rows; row++)
        {
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        }

        // The cells are placed once immediately, because no Resize may occur after building.
        arrangeCells(grid, EventArgs.Empty);
        grid.ResumeLayout();
    }
}
