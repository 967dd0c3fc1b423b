/*
 * Shows a paged, filterable knowledge-base list with per-row view, edit and delete actions, a side
 * panel of tools and a hit ranking, and four summary counters. Filter controls and the pager set
 * the page state and call LoadAsync, which builds the query route, fetches one server page and
 * refills the grid, pager, department list, ranking and counters. EditAsync opens a dialog for
 * creating, viewing or editing an entry, and UploadAsync sends a chosen document file. Both reload
 * the list afterwards through LoadAsync. A request counter lets only the newest LoadAsync call
 * apply its result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using SkiaSharp;
namespace IntegratedManagement.Client
{
	internal sealed class SystemKnowledgePage : SystemCatalogPage
	{
		private readonly DataGridView _grid;
		private readonly CustomerRoundedTextBox _keyword;
		private readonly ComboBox _source;
		private readonly ComboBox _department;
		private readonly Label[] _stats;
		private readonly ListBox _ranking;
		private readonly ReferencePager _pager;
		/// <summary>
		/// Set once from the user's role, and read only in the constructor to decide whether edit,
		/// delete and upload commands are created.
		/// </summary>
		private readonly bool _admin;
		private List<SystemWorkspace.WorkspaceOption> _departments = [];
		/// <summary>
		/// One-based page number, sent as the page query value and clamped by LoadAsync to the last
		/// page the server reports.
		/// </summary>
		private int _page = 1;
		/// <summary>
		/// Incremented by each LoadAsync call so that a response arriving after a newer request
		/// began is ignored.
		/// </summary>
		private int _request;

		protected override string ModulePath => AppPermissions.KnowledgeManage;

		public SystemKnowledgePage(ClientApi api, ClientUser user) : base(api)
		{
			_admin = user.RoleId == 1;
			_keyword = new CustomerRoundedTextBox { Width = 235, PlaceholderText = "输入知识关键词" };
			_source = ReferenceUi.Combo(125); _department = ReferenceUi.Combo(165);
			_stats = [new(), new(), new(), new()];
			_ranking = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None };
			_pager = new();
			_grid = MakeGrid(("Title", "标题", 160), ("SourceUrl", "原文链接", 180), ("SourceType", "来源", 75), ("Department", "所属部门", 75), ("ParentCategory", "所属分类", 82), ("Category", "二级分类", 60), ("SubCategory", "子分类", 85), ("Keywords", "关键词", 125));
			RowAction<SystemWorkspace.KnowledgeItem>(_grid, "查看", row => EditAsync(row, false));
			if (_admin)
			{
				RowAction<SystemWorkspace.KnowledgeItem>(_grid, "编辑", row => EditAsync(row, true));
				// The delete route is built from the row id, and LoadAsync is passed in so the
				// list refreshes after removal.
				RowAction<SystemWorkspace.KnowledgeItem>(_grid, "删除", row => RemoveAsync("/api/system/knowledge/" + row.Id, row.Title, LoadAsync), true);
			}
			// The item order must match the index switch in LoadAsync, where index 0 sends an
			// empty type and so means all sources.
			_source.Items.AddRange(["全部", "手动知识", "原文链接", "TXT", "DOCX"]); _source.SelectedIndex = 0;
			_department.Items.Add(new SystemWorkspace.WorkspaceOption(0, "全部部门")); _department.SelectedIndex = 0;
			var filters = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, WrapContents = true, AutoScroll = false };
			filters.Controls.AddRange([_keyword, _source, _department, Command("检索", () => { _page = 1; return LoadAsync(); }, true, 62), Command("清空", () =>
			{
				_keyword.Text = string.Empty; _source.SelectedIndex = _department.SelectedIndex = 0; _page = 1; return LoadAsync();
			}, false, 62)]);
			// The filter bar height is recomputed on resize, on wrap changes, and once here, so
			// wrapped controls are never clipped.
			filters.Resize += (_, _) => filters.Height = ReferenceUi.WrappedFlowHeight(filters, 38);
			ReferenceUi.ObserveWrappedFlow(filters, () => filters.Height = ReferenceUi.WrappedFlowHeight(filters, 38));
			filters.Height = ReferenceUi.WrappedFlowHeight(filters, 38);
			// Pager navigation only stores the page and reloads, and the page size stays fixed at
			// 20 because its selector is hidden.
			_pager.Changed += (page, _) => { _page = page; return RunAsync(LoadAsync); };
			_pager.SetPageSizeVisible(false);
			var list = new Panel(); list.Controls.Add(_grid); list.Controls.Add(_pager); list.Controls.Add(filters);
			var body = new TableLayoutPanel { ColumnCount = 2, RowCount = 1 };
			body.ColumnStyles.Add(new(SizeType.Percent, 100)); body.ColumnStyles.Add(new(SizeType.Absolute, 245));
			body.Controls.Add(SystemWorkspaceUi.Section("知识全量明细", list), 0, 0);
			var tools = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 112, FlowDirection = FlowDirection.TopDown, WrapContents = false };
			tools.Controls.Add(Command("刷新数据", LoadAsync, false, 105));
			if (_admin)
			{
				tools.Controls.Add(RolePermissionUi.Apply(Command("上传知识", () => EditAsync(null, true), true, 105), api.CanManage(AppPermissions.KnowledgeManage)));
				tools.Controls.Add(RolePermissionUi.Apply(Command("上传文档", UploadAsync, false, 105), api.CanManage(AppPermissions.KnowledgeManage)));
			}
			var side = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
			side.RowStyles.Add(new(SizeType.Absolute, 222)); side.RowStyles.Add(new(SizeType.Percent, 100));
			side.Controls.Add(SystemWorkspaceUi.Section("操作工具", tools), 0, 0); side.Controls.Add(SystemWorkspaceUi.Section("知识命中排行", _ranking), 0, 1);
			body.Controls.Add(side, 1, 0);
			var actions = new List<Button> { Command("刷新数据", LoadAsync, false, 114) };
			if (_admin)
			{ actions.Add(RolePermissionUi.Apply(Command("上传文档", UploadAsync, false, 105), api.CanManage(AppPermissions.KnowledgeManage))); actions.Add(RolePermissionUi.Apply(Command("上传知识", () => EditAsync(null, true), true, 105), api.CanManage(AppPermissions.KnowledgeManage))); }
			var hero = SystemWorkspaceUi.Hero("知识库", "维护知识条目、原文链接和教程文档，供 AI 问答检索引用。", "知识统计", [.. actions]);
			var stats = SystemWorkspaceUi.Stats(("知识总数", "查询范围内知识数", _stats[0]), ("手动知识", "当前页手动录入条目", _stats[1]), ("AI 扫描知识", "原文链接或文档导入", _stats[2]), ("可用分片", "可参与检索的分片数", _stats[3]));
			SystemWorkspaceUi.Mount(this, body, hero, stats); Load += async (_, _) => await RunAsync(LoadAsync);
		}

		private async Task LoadAsync()
		{
			// Taking the ticket before any await lets a later call make this one stale.
			var request = ++_request; var departmentId = Selection(_department);
			var type = _source.SelectedIndex switch { 1 => "MANUAL", 2 => "URL", 3 => "TXT", 4 => "DOCX", _ => string.Empty };
			var route = $"/api/system/knowledge?page={_page}&type={type}&keyword=" + Uri.EscapeDataString(_keyword.Text.Trim());
			// Only a positive id adds the department filter, so the "全部部门" option with id 0 lists
			// every department.
			if (departmentId is > 0) route += "&departmentId=" + departmentId;
			var result = await Api.GetSystemWorkspaceAsync<SystemWorkspace.KnowledgePage>(route);
			// Stops if the page was closed or a newer load started while this request was pending.
			if (IsDisposed || request != _request) return;
			// Page count is ceiling(Total/20), at least 1. With Total 45 the last page is 3, so a
			// request for page 5 is changed to page 3 and reloaded. With Total 0 the page becomes
			// 1.
			if (_page > Math.Max(1, (result.Total + 19) / 20)) { _page = (int)Math.Max(1, (result.Total + 19) / 20); await LoadAsync(); return; }
			_departments = result.Departments;
			// The department options are rebuilt from each response. The previous choice is
			// reselected by id, and the page falls back to all departments if that id is no longer
			// returned.
			_department.Items.Clear(); _department.Items.Add(new SystemWorkspace.WorkspaceOption(0, "全部部门")); _department.Items.AddRange([.. _departments]);
			_department.SelectedItem = _departments.FirstOrDefault(x => x.Id == departmentId) ?? _department.Items[0];
			_grid.DataSource = result.Rows; _pager.Update(result.Total, _page, 20); _ranking.Items.Clear();
			// Ranking lines are numbered from 1 in the order the server returns them.
			_ranking.Items.AddRange(result.Ranking.Select((row, index) => $"{index + 1}. {row.Name} · {row.Id} 个知识").ToArray());
			// Total, Shared, Entries and Chunks fill the four counters in order, formatted with
			// group separators, for example 12345 as "12,345" in an English culture.
			foreach (var pair in new[] { (result.Total, 0), (result.Shared, 1), (result.Entries, 2), (result.Chunks, 3) }) _stats[pair.Item2].Text = pair.Item1.ToString("N0");
		}

		private async Task EditAsync(SystemWorkspace.KnowledgeItem row, bool edit)
		{
			// Only manually entered items can be edited, while URL and document imports are
			// refused before any request is made.
			if (edit && row != null && row.SourceType != "MANUAL") { MessageBox.Show(this, "原文链接和文档导入条目不能直接编辑，请删除后重新导入。", "无法编辑"); return; }
			// A null row means a new entry with empty fields. Otherwise the full entry, including
			// its content, is fetched by id.
			var entry = row == null ? null : await Api.GetSystemWorkspaceAsync<SystemWorkspace.KnowledgeEntry>("/api/system/knowledge/" + row.Id);
			using var popup = new OrderActionDialog(row == null ? "上传知识" : edit ? "编辑知识" : "查看知识", edit ? "保存修改" : "查看", 760);
			var title = Input(entry?.Title, 255); var content = Input(entry?.Content, 500000, true); content.Height = 220;
			// Category defaults to "AI" when the entry has none or is new.
			var source = Input(entry?.SourceUrl, 500); var cat = Input(entry?.Category ?? "AI", 50);
			var parent = Input(entry?.ParentCategory, 50); var sub = Input(entry?.SubCategory, 50); var keywords = Input(entry?.Keywords, 255);
			var department = Options(_departments, entry?.DepartmentId, "全部部门");
			// View mode makes every text field read-only and disables the department choice.
			if (!edit) { foreach (var input in new[] { title, source, content, cat, parent, sub, keywords }) input.ReadOnly = true; department.Enabled = false; }
			popup.Field("标题", title, edit, true); popup.Field("原文链接", source, false, true); popup.Field("正文", content, edit, true);
			popup.Field("部门", department, false, true); popup.Field("分类", cat, false, true); popup.Field("父分类", parent, false, true); popup.Field("子分类", sub, false, true); popup.Field("关键词", keywords, false, true);
			popup.Submit = async () =>
			{
				// Only edit mode sends a save, with id 0 for a new entry. In view mode Submit
				// still returns true, which just closes the dialog.
				if (edit) await Api.SaveSystemWorkspaceAsync("/api/system/knowledge/save", new SystemWorkspace.KnowledgeEntry(row?.Id ?? 0, title.Text, content.Text, source.Text, cat.Text, parent.Text, sub.Text, keywords.Text, Selection(department)));
				return true;
			};
			// The list is reloaded only after a confirmed edit or create, not after viewing.
			if (popup.ShowDialog(this) == DialogResult.OK && edit) await LoadAsync();
		}

		private async Task UploadAsync()
		{
			using OpenFileDialog chooser = new() { Filter = "教程文档|*.txt;*.md;*.markdown;*.html;*.htm;*.docx", CheckFileExists = true };
			if (chooser.ShowDialog(this) != DialogResult.OK) return;
			// Files over 15,000,000 bytes are rejected before the dialog opens.
			if (new FileInfo(chooser.FileName).Length > 15000000) throw new ArgumentException("文档不能超过 15MB。");
			using var popup = new OrderActionDialog("上传教程文档", "上传并分片", 620);
			// The title defaults to the file name without its extension, and the category defaults
			// to "AI".
			var title = Input(Path.GetFileNameWithoutExtension(chooser.FileName), 255);
			var category = Input("AI", 50);
			var department = Options(_departments, null, "全部部门");
			popup.Field("文件", ReferenceUi.Text(Path.GetFileName(chooser.FileName), 9), false, true);
			popup.Field("标题", title, true, true);
			popup.Field("部门", department, false, true);
			popup.Field("分类", category, false, true);
			popup.Submit = async () => { await Api.UploadKnowledgeAsync(chooser.FileName, title.Text, Selection(department), category.Text); return true; };
			// After a successful upload the list returns to page 1 before reloading.
			if (popup.ShowDialog(this) == DialogResult.OK) { _page = 1; await LoadAsync(); }
		}
	}

}
