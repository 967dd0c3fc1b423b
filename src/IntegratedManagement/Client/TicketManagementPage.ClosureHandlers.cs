/*
 * Wires the ticket page's per-control event handlers and the async steps they start. Sub-ticket
 * actions store the card's sub in the page's _referenceSelectedSub before calling the page method
 * that acts on it. Status cards, status tabs, search and reset change the status group or filters,
 * set _page back to 1 and then reload tickets. Other handlers size and position controls: card
 * expand and collapse heights, heading buttons, filter rows, the date pair, grid cell text, and
 * the sidebar avatar and category button. Each await follows one pattern: state 0 means resume
 * from pendingAwaiter, -1 means run from the start, and -2 means finished.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using static baa;

namespace IntegratedManagement.Client;

internal sealed partial class TicketManagementPage : UserControl
{
    private sealed partial class SubCardScope
    {
        internal partial struct ReceiveOrWithdrawMachine : IAsyncStateMachine
        {
            /// <summary>
            /// Resume protocol: state is -1 before the first run and after resuming, 0 while
            /// suspended on pendingAwaiter, and -2 once the task holds a result or an exception.
            /// </summary>
            void IAsyncStateMachine.MoveNext()
            {
                // The state is read into a local because the field is overwritten before
                // suspending, and only the value 0 means this call is a resume.
                int currentState = state;
                SubCardScope current = owner;
                try
                {
                    TaskAwaiter awaiter;
                    // Any state other than 0 takes the first-run branch, which is the -1 set by
                    // the starter.
                    if (currentState != 0)
                    {
                        // The selected sub is stored before ReceiveOrWithdrawAsync starts, so anything
                        // it reads from _referenceSelectedSub during its synchronous part already
                        // holds this sub.
                        current.pageScope.page._referenceSelectedSub = current.sub;
                        awaiter = current.pageScope.page.ReceiveOrWithdrawAsync(dvb.Bdg()).GetAwaiter();
                        // A task that is already complete skips suspension, and GetResult below
                        // runs in the same call.
                        if (!awaiter.IsCompleted)
                        {
                            // The struct moves to the heap on the first suspension, so the awaiter
                            // is kept in pendingAwaiter to survive until MoveNext runs again.
                            state = 0;
                            pendingAwaiter = awaiter;
                            // This registers MoveNext to run again when the task finishes.
                            // Returning here leaves the builder's task incomplete until then.
                            builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        // The awaiter is taken back and the field cleared, so the machine no
                        // longer holds the finished task. State goes back to -1 so it is not read
                        // as suspended.
                        awaiter = pendingAwaiter;
                        pendingAwaiter = default(TaskAwaiter);
                        state = -1;
                    }
                    // GetResult rethrows a fault or cancellation of the awaited task, which the
                    // catch turns into a faulted result.
                    awaiter.GetResult();
                }
                catch (System.Exception exception)
                {
                    // State is set to -2 before the result is published, so a finished machine is
                    // never read as resumable.
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                // This completes the task handed to the caller that started this machine.
                builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                // The builder is given the boxed copy so later resumptions run on that single
                // instance.
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Follows the same resume protocol, but stores the sub and awaits UpdateStatusAsync with
        /// the value from dvb.aFH().
        /// </summary>
        [CompilerGenerated]
        [StructLayout(LayoutKind.Auto)]
        internal struct ReferenceLookupMachine : IAsyncStateMachine
        {
            /// <summary>
            /// Holds -1 before running, 0 while suspended and -2 when done.
            /// </summary>
            public int state;

            public AsyncTaskMethodBuilder builder;

            /// <summary>
            /// This is the card scope whose sub is written to the page and whose page is called.
            /// </summary>
            public SubCardScope owner;

            /// <summary>
            /// Set only while state is 0; otherwise it holds the default value.
            /// </summary>
            private TaskAwaiter pendingAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                SubCardScope current = owner;
                try
                {
                    TaskAwaiter awaiter;
                    if (currentState != 0)
                    {
                        // Stored before UpdateStatusAsync starts, so anything it reads from
                        // _referenceSelectedSub already holds this sub.
                        current.pageScope.page._referenceSelectedSub = current.sub;
                        // Any exception thrown synchronously by UpdateStatusAsync is also caught
                        // below and faults this machine's task instead of reaching the caller.
                        awaiter = current.pageScope.page.UpdateStatusAsync(dvb.aFH()).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            state = 0;
                            pendingAwaiter = awaiter;
                            builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = pendingAwaiter;
                        pendingAwaiter = default(TaskAwaiter);
                        state = -1;
                    }
                    awaiter.GetResult();
                }
                catch (System.Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Same protocol again, driving OpenSelectedSubTicketAsync, which takes no argument and
        /// relies on the sub stored just before.
        /// </summary>
        [CompilerGenerated]
        [StructLayout(LayoutKind.Auto)]
        internal struct ReferenceReloadMachine : IAsyncStateMachine
        {
            public int state;

            public AsyncTaskMethodBuilder builder;

            public SubCardScope owner;

            private TaskAwaiter pendingAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                SubCardScope current = owner;
                try
                {
                    TaskAwaiter awaiter;
                    if (currentState != 0)
                    {
                        // Stored before OpenSelectedSubTicketAsync starts, so anything it reads from
                        // _referenceSelectedSub already holds this sub.
                        current.pageScope.page._referenceSelectedSub = current.sub;
                        // The selected sub has already been written, so the opened ticket matches
                        // this card.
                        awaiter = current.pageScope.page.OpenSelectedSubTicketAsync().GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            state = 0;
                            pendingAwaiter = awaiter;
                            builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = pendingAwaiter;
                        pendingAwaiter = default(TaskAwaiter);
                        state = -1;
                    }
                    awaiter.GetResult();
                }
                catch (System.Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }
    }

    /// <summary>
    /// Holds one sub card's expandable parts. It switches the card between four fixed heights,
    /// chosen by whether the card is expanded and whether it has confirm actions, and reports each
    /// new height to the owner.
    /// </summary>
    private sealed class TicketCardExpander
    {
        public Button expand;

        public TicketProgressControl progress;

        public FlowLayoutPanel confirmActions;

        /// <summary>
        /// Starts false, so the first toggle expands the card.
        /// </summary>
        public bool expanded;

        public Label result;

        /// <summary>
        /// Chooses the taller height pair so the confirm-action row fits below the content.
        /// </summary>
        public bool hasActions;

        public SubCardScope owner;

        public TicketCardExpander()
        {
        }

        internal void PositionExpandButton(object sender, System.EventArgs e)
        {
            // The button sits 18 px from the card's right edge at a fixed y of 76. For example, a
            // 400 px card with an 80 px button puts it at x = 302.
            expand.Location = new Point(owner.card.Width - expand.Width - 18, 76);
        }

        internal void ResizeProgress(object sender, System.EventArgs e)
        {
            // Leaves an 18 px margin on each side, so a 400 px card gives a 364 px bar.
            progress.Width = owner.card.Width - 36;
        }

        internal void LayoutConfirmActions()
        {
            // The width is capped at 320 and floored at 0, then right-aligned with an 18 px
            // margin. A client width of 500 gives width 320 and left 162. A width of 300 gives 264
            // and 18. A width of 20 gives 0 and 2.
            confirmActions.Width = Math.Min(320, Math.Max(0, owner.card.ClientSize.Width - 36));
            confirmActions.Left = owner.card.ClientSize.Width - confirmActions.Width - 18;
        }

        internal void OnCardResize(object sender, System.EventArgs e)
        {
            LayoutConfirmActions();
        }

        internal void ToggleExpanded()
        {
            // The flag flips first, and every size below is chosen from the new value.
            expanded = !expanded;
            expand.Text = (expanded ? dvb.BDn() : dvb.BDh());
            progress.Visible = expanded;
            result.Visible = expanded;
            // When expanded, the action row moves below the progress and result area, from 112 to
            // 269.
            confirmActions.Top = (expanded ? 269 : 112);
            // The card is 315 px expanded with actions, 276 expanded without, 158 collapsed with
            // actions and 108 collapsed without.
            owner.card.Height = (expanded ? (hasActions ? 315 : 276) : (hasActions ? 158 : 108));
            // The delegate is read once, so the null check and the call use the same value; with
            // no listener, no height is reported.
            Action<int>? heightChanged = owner.heightChanged;
            if (heightChanged != null)
            {
                heightChanged(owner.card.Height);
            }
        }

        /// <summary>
        /// The expand button, card body, header, summary and meta labels all call the same toggle,
        /// so any one click flips the state once.
        /// </summary>
        internal void OnExpandClick(object sender, System.EventArgs e)
        {
            ToggleExpanded();
        }

        internal void OnCardClick(object sender, System.EventArgs e)
        {
            ToggleExpanded();
        }

        internal void OnHeaderClick(object sender, System.EventArgs e)
        {
            ToggleExpanded();
        }

        internal void OnSummaryClick(object sender, System.EventArgs e)
        {
            ToggleExpanded();
        }

        internal void OnMetaClick(object sender, System.EventArgs e)
        {
            ToggleExpanded();
        }
    }

    /// <summary>
    /// Runs an arbitrary card action. It first marks the owner's sub as the page's selected sub, so
    /// the action reads the right ticket.
    /// </summary>
    private sealed class CardActionRunner
    {
        /// <summary>
        /// The action is invoked inside the machine's try block, so a null action or a synchronous
        /// throw faults the returned task rather than throwing from RunAsync.
        /// </summary>
        public System.Func<Task> action;

        public SubCardScope owner;

        public CardActionRunner()
        {
        }

        [AsyncStateMachine(typeof(RunMachine))]
        internal Task RunAsync()
        {
            // The machine starts at -1, and Start runs MoveNext on the calling thread until the
            // first await that is not complete.
            RunMachine stateMachine = new RunMachine
            {
                builder = AsyncTaskMethodBuilder.Create(),
                runner = this,
                state = -1
            };
            stateMachine.builder.Start(ref stateMachine);
            // This is already complete if the action finished synchronously; otherwise it
            // completes when MoveNext resumes.
            return stateMachine.builder.Task;
        }

        [CompilerGenerated]
        [StructLayout(LayoutKind.Auto)]
        internal struct RunMachine : IAsyncStateMachine
        {
            public int state;

            public AsyncTaskMethodBuilder builder;

            public CardActionRunner runner;

            private TaskAwaiter pendingAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                CardActionRunner current = runner;
                try
                {
                    TaskAwaiter awaiter;
                    if (currentState != 0)
                    {
                        // The sub is written before the action runs; if it were written after, the
                        // action would read the previous selection.
                        current.owner.pageScope.page._referenceSelectedSub = current.owner.sub;
                        awaiter = current.action().GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            state = 0;
                            pendingAwaiter = awaiter;
                            builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = pendingAwaiter;
                        pendingAwaiter = default(TaskAwaiter);
                        state = -1;
                    }
                    awaiter.GetResult();
                }
                catch (System.Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }
    }

    /// <summary>
    /// Keeps the heading's two buttons right-aligned on resize, and switches the heading and stats
    /// heights by the list view height.
    /// </summary>
    private sealed class HeadingLayout
    {
        public Button create;

        public Panel heading;

        public Button export;

        public TableLayoutPanel stats;

        public TicketManagementPage page;

        public HeadingLayout()
        {
        }

        internal void OnHeadingResize(object sender, System.EventArgs e)
        {
            // Create is placed first because export is positioned from create.Left. For example, a
            // 1000 px heading with a 100 px create button gives x = 896, and a 90 px export button
            // then sits at x = 796.
            create.Location = new Point(heading.ClientSize.Width - create.Width - 4, 8);
            export.Location = new Point(create.Left - export.Width - 10, 8);
        }

        internal void OnListViewResize(object sender, System.EventArgs e)
        {
            // At 650 px or taller the heading is 76 and the stats 132; below that they are 64 and
            // 122.
            heading.Height = ((page._listView.Height >= 650) ? 76 : 64);
            stats.Height = ((page._listView.Height >= 650) ? 132 : 122);
        }
    }

    private sealed class GridFormatter
    {
        public DataGridView grid;

        public GridFormatter()
        {
        }

        internal void OnCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Header cells report index -1 and are left as they are.
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }
            // Only the column bound to the dvb.Ka() property is translated. One value, dvb.Yc(),
            // maps to the fixed dvb.Ww(), and any other string goes through TranslateCode.
            // Non-string values are left unchanged.
            if (grid.Columns[e.ColumnIndex].DataPropertyName == dvb.Ka())
            {
                string? text = e.Value as string;
                if (text != null)
                {
                    e.Value = ((!(text == dvb.Yc())) ? TranslateCode(text) : dvb.Ww());
                }
            }
            // Runs for every column. A translated value is a string, so it never also gets date
            // formatting.
            object value = e.Value;
            if (value is System.DateTime)
            {
                System.DateTime dateTime = (System.DateTime)value;
                // Dates in any column are shown with the dvb.alo() format string.
                e.Value = dateTime.ToString(dvb.alo());
            }
        }
    }

    /// <summary>
    /// One status summary card. Its index selects both the accent colour and the status group that
    /// a click applies.
    /// </summary>
    private sealed class StatusCard
    {
        /// <summary>
        /// The index must be within this array, or painting throws.
        /// </summary>
        public System.Drawing.Color[] colors;

        public int index;

        public CustomerRoundedPanel card;

        public TicketManagementPage page;

        public System.EventHandler clickHandler;

        public StatusCard()
        {
        }

        internal void OnCardPaint(object sender, PaintEventArgs e)
        {
            using (Pen pen = new Pen(System.Drawing.Color.FromArgb(226, 233, 244)))
            {
                using (SolidBrush solidBrush = new SolidBrush(colors[index]))
                {
                    // Draws a 2 px accent bar along the bottom edge, inset 14 px at each side,
                    // with the width kept at 0 or more. For example, a 200×80 card gets the
                    // rectangle (14, 78, 172, 2).
                    e.Graphics.FillRectangle(solidBrush, 14, card.Height - 2, Math.Max(0, card.Width - 28), 2);
                }
            }
        }

        /// <summary>
        /// These void handlers do not return a task, so a failure in the reload goes through the
        /// void builder, not back to the control raising the event.
        /// </summary>
        [AsyncStateMachine(typeof(CardClickMachine))]
        internal void OnCardClick(object sender, System.EventArgs e)
        {
            CardClickMachine stateMachine = new CardClickMachine
            {
                builder = AsyncVoidMethodBuilder.Create(),
                owner = this,
                state = -1
            };
            stateMachine.builder.Start(ref stateMachine);
        }

        /// <summary>
        /// The label click repeats the card click exactly, so clicking the card's text acts like
        /// clicking the card.
        /// </summary>
        [AsyncStateMachine(typeof(LabelClickMachine))]
        internal void OnLabelClick(object sender, System.EventArgs e)
        {
            LabelClickMachine stateMachine = new LabelClickMachine
            {
                builder = AsyncVoidMethodBuilder.Create(),
                owner = this,
                state = -1
            };
            stateMachine.builder.Start(ref stateMachine);
        }

        [CompilerGenerated]
        [StructLayout(LayoutKind.Auto)]
        internal struct CardClickMachine : IAsyncStateMachine
        {
            public int state;

            public AsyncVoidMethodBuilder builder;

            public StatusCard owner;

            private TaskAwaiter pendingAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                StatusCard current = owner;
                try
                {
                    TaskAwaiter awaiter;
                    if (currentState != 0)
                    {
                        // Card index 4 selects status group 1, and every other index is used
                        // unchanged. For example, 4 becomes 1 and 2 stays 2.
                        int statusIndex = ((current.index == 4) ? 1 : current.index);
                        // The combo and the tab highlight are updated before paging is reset, and
                        // _page is set to 1 before the load, so the reload starts at the first
                        // page.
                        current.page._statusGroup.SelectedIndex = statusIndex;
                        current.page.SetGroupSelection(statusIndex);
                        current.page._page = 1;
                        awaiter = current.page.LoadTicketsAsync().GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            state = 0;
                            pendingAwaiter = awaiter;
                            builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = pendingAwaiter;
                        pendingAwaiter = default(TaskAwaiter);
                        state = -1;
                    }
                    awaiter.GetResult();
                }
                catch (System.Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        [CompilerGenerated]
        [StructLayout(LayoutKind.Auto)]
        internal struct LabelClickMachine : IAsyncStateMachine
        {
            public int state;

            public AsyncVoidMethodBuilder builder;

            public StatusCard owner;

            private TaskAwaiter pendingAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                StatusCard current = owner;
                try
                {
                    TaskAwaiter awaiter;
                    if (currentState != 0)
                    {
                        // Same mapping as the card click: index 4 goes to group 1.
                        int statusIndex = ((current.index == 4) ? 1 : current.index);
                        current.page._statusGroup.SelectedIndex = statusIndex;
                        current.page.SetGroupSelection(statusIndex);
                        current.page._page = 1;
                        awaiter = current.page.LoadTicketsAsync().GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            state = 0;
                            pendingAwaiter = awaiter;
                            builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = pendingAwaiter;
                        pendingAwaiter = default(TaskAwaiter);
                        state = -1;
                    }
                    awaiter.GetResult();
                }
                catch (System.Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }
    }

    /// <summary>
    /// Handles the filter area: search, reset, switching between table, card and category views,
    /// and sizing the date pair and the wrapped field rows.
    /// </summary>
    private sealed class FilterBar
    {
        public TicketManagementPage page;

        public FlowLayoutPanel dates;

        public Label separator;

        public Button switchView;

        public FlowLayoutPanel fields;

        public Panel filters;

        public FlowLayoutPanel tabs;

        public System.EventHandler searchHandler;

        public FilterBar()
        {
        }

        [AsyncStateMachine(typeof(SearchMachine))]
        internal void OnSearch(object sender, System.EventArgs e)
        {
            SearchMachine stateMachine = new SearchMachine
            {
                builder = AsyncVoidMethodBuilder.Create(),
                owner = this,
                state = -1
            };
            stateMachine.builder.Start(ref stateMachine);
        }

        [AsyncStateMachine(typeof(ResetMachine))]
        internal void OnReset(object sender, System.EventArgs e)
        {
            ResetMachine stateMachine = new ResetMachine
            {
                builder = AsyncVoidMethodBuilder.Create(),
                owner = this,
                state = -1
            };
            stateMachine.builder.Start(ref stateMachine);
        }

        internal void LayoutDates()
        {
            // The width sums both pickers, the separator and its horizontal margins. For example,
            // 120 + 10 + 6 + 120 gives 256. The height follows InputFieldHeight.Pixels.
            dates.Size = new Size(page._startDate.Width + separator.Width + separator.Margin.Horizontal + page._endDate.Width, InputFieldHeight.Pixels(dates));
        }

        internal void OnStartDateResize(object sender, System.EventArgs e)
        {
            LayoutDates();
        }

        internal void OnEndDateResize(object sender, System.EventArgs e)
        {
            LayoutDates();
        }

        internal void OnSwitchView(object sender, System.EventArgs e)
        {
            // The grid and the cards always show opposite states, and the category grid is hidden
            // whichever view is chosen.
            page._tableView = !page._tableView;
            page._grid.Visible = page._tableView;
            page._cards.Visible = !page._tableView;
            page._categoryGrid.Visible = false;
            switchView.Text = (page._tableView ? dvb.aLi() : dvb.agN());
            // Sizing runs after the visibility changes so it sees the view that is now shown.
            page.SizeListView();
        }

        [AsyncStateMachine(typeof(CategoryViewMachine))]
        internal void OnCategoryView(object sender, System.EventArgs e)
        {
            CategoryViewMachine stateMachine = new CategoryViewMachine
            {
                builder = AsyncVoidMethodBuilder.Create(),
                owner = this,
                state = -1
            };
            stateMachine.builder.Start(ref stateMachine);
        }

        internal void OnCategoryEnter(object sender, System.EventArgs e)
        {
            // The category mode control is shown only while focus is inside, and hidden again on
            // leave.
            page._categoryMode.Visible = true;
        }

        internal void OnCategoryLeave(object sender, System.EventArgs e)
        {
            page._categoryMode.Visible = false;
        }

        internal void LayoutFields()
        {
            // Fields are sized first because the filter panel height adds to them. For example,
            // fields at 80, tabs at 36 and vertical padding of 16 give 132.
            fields.Height = ReferenceUi.WrappedFlowHeight(fields, InputFieldHeight.Pixels(fields) + 8);
            filters.Height = fields.Height + tabs.Height + filters.Padding.Vertical;
        }

        [CompilerGenerated]
        [StructLayout(LayoutKind.Auto)]
        internal struct SearchMachine : IAsyncStateMachine
        {
            public int state;

            public AsyncVoidMethodBuilder builder;

            public FilterBar owner;

            private TaskAwaiter pendingAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                FilterBar current = owner;
                try
                {
                    TaskAwaiter awaiter;
                    if (currentState != 0)
                    {
                        // Search keeps every filter as it is and only goes back to the first page
                        // before reloading.
                        current.page._page = 1;
                        awaiter = current.page.LoadTicketsAsync().GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            state = 0;
                            pendingAwaiter = awaiter;
                            builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = pendingAwaiter;
                        pendingAwaiter = default(TaskAwaiter);
                        state = -1;
                    }
                    awaiter.GetResult();
                }
                catch (System.Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        [CompilerGenerated]
        [StructLayout(LayoutKind.Auto)]
        internal struct ResetMachine : IAsyncStateMachine
        {
            public int state;

            public AsyncVoidMethodBuilder builder;

            public FilterBar owner;

            private TaskAwaiter pendingAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                FilterBar current = owner;
                try
                {
                    TaskAwaiter awaiter;
                    if (currentState != 0)
                    {
                        // Every list filter goes back to its first entry, so each list needs at
                        // least one item; otherwise setting index 0 throws, and that faults the
                        // void builder.
                        current.page._keyword.Clear();
                        current.page._handlerFilter.SelectedIndex = 0;
                        current.page._creatorFilter.SelectedIndex = 0;
                        current.page._status.SelectedIndex = 0;
                        current.page._statusGroup.SelectedIndex = 0;
                        current.page._ticketTypeFilter.SelectedIndex = 0;
                        current.page._sort.SelectedIndex = 0;
                        // Unchecking both dates drops the date range from the filter before the
                        // reload.
                        current.page._startDate.Checked = false;
                        current.page._endDate.Checked = false;
                        // The tab highlight is reset to group 0, and the page to 1, before
                        // loading.
                        current.page.SetGroupSelection(0);
                        current.page._page = 1;
                        awaiter = current.page.LoadTicketsAsync().GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            state = 0;
                            pendingAwaiter = awaiter;
                            builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = pendingAwaiter;
                        pendingAwaiter = default(TaskAwaiter);
                        state = -1;
                    }
                    awaiter.GetResult();
                }
                catch (System.Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }

        [CompilerGenerated]
        [StructLayout(LayoutKind.Auto)]
        internal struct CategoryViewMachine : IAsyncStateMachine
        {
            public int state;

            public AsyncVoidMethodBuilder builder;

            public FilterBar owner;

            private TaskAwaiter pendingAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                FilterBar current = owner;
                try
                {
                    TaskAwaiter awaiter;
                    if (currentState != 0)
                    {
                        // The category grid replaces both other views. _tableView and the switch
                        // button text are left untouched.
                        current.page._grid.Visible = false;
                        current.page._cards.Visible = false;
                        current.page._categoryGrid.Visible = true;
                        // This loads through LoadDataAsync, not LoadTicketsAsync, and _page is not
                        // reset.
                        awaiter = current.page.LoadDataAsync().GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            state = 0;
                            pendingAwaiter = awaiter;
                            builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = pendingAwaiter;
                        pendingAwaiter = default(TaskAwaiter);
                        state = -1;
                    }
                    awaiter.GetResult();
                    // Sizing runs only after a successful load; if GetResult throws, it is
                    // skipped.
                    current.page.SizeListView();
                }
                catch (System.Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }
    }

    /// <summary>
    /// A status tab passes its index straight to the status group, without the 4-to-1 remap that
    /// status cards use.
    /// </summary>
    private sealed class StatusTab
    {
        public TicketManagementPage page;

        public int index;

        public StatusTab()
        {
        }

        [AsyncStateMachine(typeof(TabClickMachine))]
        internal void OnTabClick(object sender, System.EventArgs e)
        {
            TabClickMachine stateMachine = new TabClickMachine
            {
                builder = AsyncVoidMethodBuilder.Create(),
                owner = this,
                state = -1
            };
            stateMachine.builder.Start(ref stateMachine);
        }

        [CompilerGenerated]
        [StructLayout(LayoutKind.Auto)]
        internal struct TabClickMachine : IAsyncStateMachine
        {
            public int state;

            public AsyncVoidMethodBuilder builder;

            public StatusTab owner;

            private TaskAwaiter pendingAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int currentState = state;
                StatusTab current = owner;
                try
                {
                    TaskAwaiter awaiter;
                    if (currentState != 0)
                    {
                        // The combo, the highlight and the page are set in that order before the
                        // reload, as for status cards.
                        current.page._statusGroup.SelectedIndex = current.index;
                        current.page.SetGroupSelection(current.index);
                        current.page._page = 1;
                        awaiter = current.page.LoadTicketsAsync().GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            state = 0;
                            pendingAwaiter = awaiter;
                            builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = pendingAwaiter;
                        pendingAwaiter = default(TaskAwaiter);
                        state = -1;
                    }
                    awaiter.GetResult();
                }
                catch (System.Exception exception)
                {
                    state = -2;
                    builder.SetException(exception);
                    return;
                }
                state = -2;
                builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                builder.SetStateMachine(stateMachine);
            }
        }
    }

    private sealed partial class SidebarScope
    {
        public Label avatar;

        public Button category;

        public TicketManagementPage page;

        public FlowLayoutPanel side;

        public SidebarScope()
        {
        }

        /// <summary>
        /// Fills a fixed 53 px anti-aliased circle at the origin, whatever the control's size, then
        /// draws the avatar text centred in white on top.
        /// </summary>
        internal void OnAvatarPaint(object sender, PaintEventArgs e)
        {
            using SolidBrush brush = new SolidBrush(System.Drawing.Color.FromArgb(88, 126, 244));
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.FillEllipse(brush, 0, 0, 53, 53);
            TextRenderer.DrawText(e.Graphics, avatar.Text, avatar.Font, avatar.ClientRectangle, System.Drawing.Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Clips the category button to a pill shape whose corner radius is half its height; for
        /// example, a 32 px tall button uses radius 16.
        /// </summary>
        internal void RoundCategory()
        {
            using GraphicsPath graphicsPath = CustomerRoundedPanel.RoundedPath(new Rectangle(0, 0, category.Width, category.Height), category.Height / 2);
            // The old region is kept so it can be disposed only after the new one is in place.
            Region region = category.Region;
            category.Region = new Region(graphicsPath);
            // The region is null on the first call, so there is nothing to dispose then.
            if (region != null)
            {
                region.Dispose();
            }
        }

        internal void OnCategoryResize(object sender, System.EventArgs e)
        {
            // Resizing changes the height, and so the radius, so the shape is rebuilt from the new
            // size.
            RoundCategory();
        }
    }
}
