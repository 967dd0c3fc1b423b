/*
 * Shows a modal customer record form used both to create a customer and, when given an existing
 * CustomerDetail, to edit one. The constructor lays labelled inputs out in a two-column grid
 * through Section, Row and FileRow, fills them from the customer, and then enables each group
 * according to the customer's edit permissions. The Load handler later fetches industries and
 * assignment choices from ClientApi. Attachments chosen locally are kept as pending paths in
 * _fileUrls until UploadPendingFilesAsync sends them under a customer id given by the caller, and
 * Value reads the controls back into a CustomerCreateRequest.
 */
namespace IntegratedManagement.Client;

internal class CustomerCreateDialog : Form
{
    /// <summary>
    /// _fileUrls maps an attachment kind such as business_license to either a stored server URL or
    /// "pending:" plus a local file path; UploadPendingFilesAsync and the view button both test
    /// that prefix. _fieldY, _fieldColumn and _fieldRowHeight are the layout cursor shared by
    /// Section, Row and FileRow: the next top edge, the column being filled (0 or 1), and the
    /// tallest cell height in the current row.
    /// </summary>
    private readonly ClientApi _api; private readonly long _customerId; private readonly CustomerRoundedTextBox _name = new(), _contact = new(), _contactName = new(), _source = new(), _address = new(), _wechatQq = new(), _legalPerson = new(), _creditCode = new(), _email = new(), _registrationStatus = new(), _registeredCapital = new(), _taxBureauPassword = new() { UseSystemPasswordChar = true }; private readonly DateTimePicker _contactBirthday = new() { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false }, _establishmentDate = new() { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false }; private readonly CheckBox _isHosted = new() { Text = "地址是否托管", AutoSize = true }, _isEnabled = new() { Text = "是否启用", AutoSize = true, Checked = true }; private readonly Dictionary<string, string> _fileUrls = new(StringComparer.Ordinal); private readonly bool _canEditAttachments; private readonly ComboBox _level = new(), _taxLevel = new(), _industry = new() { DropDownStyle = ComboBoxStyle.DropDownList }, _managerAssignment = new() { DropDownStyle = ComboBoxStyle.DropDownList }, _agentAssignment = new() { DropDownStyle = ComboBoxStyle.DropDownList }, _accountantAssignment = new() { DropDownStyle = ComboBoxStyle.DropDownList }; private readonly Panel _fields = new() { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(18, 8, 18, 8), BackColor = Color.White }; private int _fieldY = 8, _fieldColumn, _fieldRowHeight = 48;
    public CustomerCreateDialog(ClientApi api, CustomerDetail? customer = null)
    {
        // _customerId is 0 for a new customer. Attachments can be chosen when creating, or when
        // editing only if the customer allows basic-info edits.
        _api=api;_customerId=customer?.Id??0;_canEditAttachments=customer is null||customer.CanEditBasicInfo;Text=customer is null?"新增客户":"编辑客户";StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.Sizable;MaximizeBox=false;MinimizeBox=false;ClientSize=new Size(1040,780);MinimumSize=new Size(900,620);Font=new Font("微软雅黑",9);BackColor=Color.FromArgb(246,248,252);
        var header=new Label{Text="客户档案",Font=new Font("微软雅黑",14,FontStyle.Bold),Dock=DockStyle.Top,Height=52,Padding=new Padding(22,12,0,0)};
        Section("基础信息");Row("客户名称",_name);Row("联系电话",_contact);Row("联系人姓名",_contactName);Row("联系人生日",_contactBirthday);
        // The level text doubles as its code: Value sends only the first character, so each entry
        // must start with a one-letter code followed by '-'.
        _level.DropDownStyle=ComboBoxStyle.DropDownList;_level.Items.AddRange(["A-重点客户","B-普通客户","C-潜在客户","D-新客户"]);_level.SelectedIndex=0;
        _taxLevel.DropDownStyle=ComboBoxStyle.DropDownList;_taxLevel.Items.AddRange(["一般纳税人","小规模纳税人","未知"]);_taxLevel.SelectedIndex=0;
        Row("客户来源",_source);Row("实际经营地址",_address);
        // Index 0 is a placeholder with Id 0, which Value turns into a null industry; the real
        // industries are appended by the Load handler.
        _industry.Items.Add(new IndustryItem(0,"请选择",0,0));_industry.DisplayMember=nameof(IndustryItem.Name);_industry.SelectedIndex=0;Row("行业分类",_industry);Row("微信/QQ",_wechatQq);Row("法定代表人",_legalPerson);Row("统一社会信用代码",_creditCode);Row("注册资本",_registeredCapital);Row("成立日期",_establishmentDate);Row("工商登记状态",_registrationStatus);
        Section("服务");
        // Each assignment box starts with a "保持不变" entry whose Id is 0. In edit mode the current
        // holder is inserted at index 1 and selected, so an untouched box reports the existing id.
        _managerAssignment.DisplayMember=nameof(CustomerManagerOption.DisplayName);_managerAssignment.Items.Add(new CustomerManagerOption(0,"保持不变"));_managerAssignment.SelectedIndex=0;Row("客户经理",_managerAssignment);
        _agentAssignment.DisplayMember=nameof(CustomerManagerOption.DisplayName);_agentAssignment.Items.Add(new CustomerManagerOption(0,"保持不变"));_agentAssignment.SelectedIndex=0;Row("代理商",_agentAssignment);
        _accountantAssignment.DisplayMember=nameof(CustomerManagerOption.DisplayName);_accountantAssignment.Items.Add(new CustomerManagerOption(0,"保持不变"));_accountantAssignment.SelectedIndex=0;Row("财务专员",_accountantAssignment);
        Row("邮箱",_email);Row("纳税人身份",_taxLevel);Row("客户星级",_level);Row("税务局密码",_taxBureauPassword);Row("地址是否托管",_isHosted);Row("是否启用",_isEnabled);
        Section("附件");FileRow("营业执照","business_license",customer?.BusinessLicenseUrl);FileRow("身份证正面","id_front",customer?.IdCardFrontUrl);FileRow("身份证反面","id_back",customer?.IdCardBackUrl);
        // The level lookup matches the stored code against each item's prefix, e.g. Level "C"
        // selects "C-潜在客户"; an unknown code leaves index 0 selected. A date that fails
        // DateOnly.TryParse leaves its picker unchecked, so Value sends null for it.
        if (customer is not null) { _name.Text=customer.Name;_contact.Text=customer.Contact;_contactName.Text=customer.ContactName;if (DateOnly.TryParse(customer.ContactBirthday, out var birthday)) { _contactBirthday.Value=birthday.ToDateTime(TimeOnly.MinValue);_contactBirthday.Checked=true; }_level.SelectedItem=_level.Items.Cast<string>().FirstOrDefault(item=>item.StartsWith($"{customer.Level}-",StringComparison.Ordinal))??_level.SelectedItem;_taxLevel.SelectedItem=customer.TaxLevel;_source.Text=customer.Source;_address.Text=customer.Address;_wechatQq.Text=customer.WechatQq;_legalPerson.Text=customer.LegalPerson;_creditCode.Text=customer.CreditCode;_email.Text=customer.Email;_registrationStatus.Text=customer.RegistrationStatus;_registeredCapital.Text=customer.RegisteredCapital;if (DateOnly.TryParse(customer.EstablishmentDate, out var established)) { _establishmentDate.Value=established.ToDateTime(TimeOnly.MinValue);_establishmentDate.Checked=true; }_taxBureauPassword.Text=customer.TaxBureauPassword;_isHosted.Checked=customer.IsAddressHosted;_isEnabled.Checked=customer.Status==1;
            // The manager is added whatever the id, using "用户 #id" when no name is given. Agent
            // and accountant are added only when their id is positive; otherwise the placeholder
            // stays selected.
            _managerAssignment.Items.Add(new CustomerManagerOption(customer.ManagerId, string.IsNullOrWhiteSpace(customer.ManagerName) ? $"用户 #{customer.ManagerId}" : customer.ManagerName));_managerAssignment.SelectedIndex=1;
            if (customer.AgentUserId>0) { _agentAssignment.Items.Add(new CustomerManagerOption(customer.AgentUserId, string.IsNullOrWhiteSpace(customer.AgentCompanyName) ? $"用户 #{customer.AgentUserId}" : customer.AgentCompanyName));_agentAssignment.SelectedIndex=1; }
            if (customer.ServiceAccountantId>0) { _accountantAssignment.Items.Add(new CustomerManagerOption(customer.ServiceAccountantId, $"用户 #{customer.ServiceAccountantId}"));_accountantAssignment.SelectedIndex=1; }
        }
        var footer=new Panel{Dock=DockStyle.Bottom,Height=58,BackColor=Color.White,Padding=new Padding(12,0,12,0)};
        var cancel=new Button{Text="取消",DialogResult=DialogResult.Cancel,Size=new Size(86,34),Anchor=AnchorStyles.Top|AnchorStyles.Right};
        var save=new Button{Text="确定",DialogResult=DialogResult.OK,Size=new Size(92,34),Anchor=AnchorStyles.Top|AnchorStyles.Right,BackColor=Color.FromArgb(78,115,219),ForeColor=Color.White,FlatStyle=FlatStyle.Flat};
        cancel.FlatStyle=FlatStyle.Flat;cancel.FlatAppearance.BorderColor=Color.FromArgb(222,229,240);
        // Save is allowed when any one permission is granted. The basic-info controls and each
        // assignment box are then enabled separately, so a user limited to reassignment sees the
        // other fields locked.
        bool canSave = customer is null || customer.CanEditBasicInfo || customer.CanEditManagerAssignment || customer.CanEditAgentAssignment || customer.CanEditServiceAccountantAssignment;
        if (customer is not null) { foreach (var control in new Control[]{ _name,_contact,_contactName,_contactBirthday,_level,_taxLevel,_source,_address,_industry,_wechatQq,_legalPerson,_creditCode,_email,_registrationStatus,_registeredCapital,_establishmentDate,_taxBureauPassword,_isHosted,_isEnabled }) control.Enabled=customer.CanEditBasicInfo;if (!customer.CanEditBasicInfo) foreach(var panel in _fields.Controls.OfType<FlowLayoutPanel>()) panel.Enabled=false;_managerAssignment.Enabled=customer.CanEditManagerAssignment;_agentAssignment.Enabled=customer.CanEditAgentAssignment;_accountantAssignment.Enabled=customer.CanEditServiceAccountantAssignment;save.Enabled=canSave;if(!customer.CanEditBasicInfo)header.Text+="（分配管理员未编辑基础信息）"; }
        // Buttons are placed from the footer's right edge and moved again on every resize; with
        // the footer 1040 wide, Cancel sits at x 836 and OK at x 932.
        footer.Resize+=(_,_)=>{cancel.Location=new Point(footer.ClientSize.Width-204,12);save.Location=new Point(footer.ClientSize.Width-108,12);};cancel.Location=new Point(footer.Width-204,12);save.Location=new Point(footer.Width-108,12);save.FlatAppearance.BorderSize=0;
        // Clicking the OK button sets the form's DialogResult to OK before Click runs, so
        // resetting it to None here keeps the dialog open when the name or phone is blank. _fields
        // is added before footer and header because docking lays out the last-added controls
        // first, leaving the fill panel the remaining space.
        save.Click+=(_,_)=>{if(string.IsNullOrWhiteSpace(_name.Text)||string.IsNullOrWhiteSpace(_contact.Text)){DialogResult=DialogResult.None;MessageBox.Show(this,"请填写客户名称和联系人电话","提示",MessageBoxButtons.OK,MessageBoxIcon.Information);}};footer.Controls.AddRange([cancel,save]);Controls.Add(_fields);Controls.Add(footer);Controls.Add(header);AcceptButton=save;CancelButton=cancel;
        // Only level-2 industries are offered, ordered by ParentId then Name; a stored IndustryId
        // not in that list falls back to the placeholder. All fetches share this one try, so a
        // failure here stops the later option lists from loading and is reported through
        // MainForm.Message.
        Load+=async(_,_)=>{try{var industries=await _api.GetIndustriesAsync();var items=industries.Where(item=>item.Level==2).OrderBy(item=>item.ParentId).ThenBy(item=>item.Name).ToList();_industry.Items.AddRange(items.Cast<object>().ToArray());if(customer is not null)_industry.SelectedItem=items.FirstOrDefault(item=>item.Id==customer.IndustryId)??_industry.Items[0];
                // The current holder is skipped because it already sits at index 1.
                if(customer is not null&&customer.CanEditManagerAssignment){foreach(var option in await _api.GetCustomerTransferManagerOptionsAsync()){if(option.Id!=customer.ManagerId)_managerAssignment.Items.Add(option);}}
                // Agent options have their own catch: on any failure the box is disabled, which
                // keeps the current agent selected, and the reason goes into
                // AccessibleDescription. Labels prefer the company name, then the real name, then
                // the username.
                if(customer is not null&&customer.CanEditAgentAssignment)try{foreach(var option in await _api.GetCustomerAgentOptionsAsync()){if(option.Id!=customer.AgentUserId)_agentAssignment.Items.Add(new CustomerManagerOption(option.Id,string.IsNullOrWhiteSpace(option.CompanyName)?string.IsNullOrWhiteSpace(option.RealName)?option.Username:option.RealName:option.CompanyName));}}catch(Exception){_agentAssignment.Enabled=false;_agentAssignment.AccessibleDescription="您没有代理商管理权限，选项已保持原代理商";}
                if(customer is not null&&customer.CanEditServiceAccountantAssignment){foreach(var option in await _api.GetCustomerAccountantAssignmentOptionsAsync()){if(option.Id!=customer.ServiceAccountantId)_accountantAssignment.Items.Add(option);}}}
            catch(Exception ex){MainForm.Message("客户档案",ex.Message);}};
    }
    /// <summary>
    /// Only entries still marked pending are uploaded, each with its kind and the local path after
    /// the prefix; stored URLs are left alone. The list is copied first and uploads run one after
    /// another, so an exception stops the ones after it.
    /// </summary>
    public async Task UploadPendingFilesAsync(long customerId) { foreach (var pending in _fileUrls.Where(pair => pair.Value.StartsWith("pending:", StringComparison.Ordinal)).ToList()) await _api.UploadCustomerFileAsync(customerId, pending.Key, pending.Value["pending:".Length..]); }
    /// <summary>
    /// Text fields are trimmed except the tax bureau password. Level falls back to "B" and tax
    /// level to "一般纳税人" when nothing is selected. Dates go out as yyyy-MM-dd only when their box is
    /// ticked, status as 1 or 0, and each assignment as the selected option's Id, which is 0 for
    /// the placeholder.
    /// </summary>
    public CustomerCreateRequest Value => new(_name.Text.Trim(),_contact.Text.Trim(),_contactName.Text.Trim(),_level.SelectedItem?.ToString()?[..1]??"B",_taxLevel.SelectedItem?.ToString()??"一般纳税人",_address.Text.Trim(),_source.Text.Trim(),_legalPerson.Text.Trim(),_creditCode.Text.Trim(),_wechatQq.Text.Trim(),(_industry.SelectedItem is IndustryItem industry&&industry.Id>0)?industry.Id:null,_email.Text.Trim(),_registrationStatus.Text.Trim(),_registeredCapital.Text.Trim(),_establishmentDate.Checked?_establishmentDate.Value.ToString("yyyy-MM-dd"):null,_isEnabled.Checked?1:0,_isHosted.Checked,_taxBureauPassword.Text,(_managerAssignment.SelectedItem as CustomerManagerOption)?.Id,(_agentAssignment.SelectedItem as CustomerManagerOption)?.Id,(_accountantAssignment.SelectedItem as CustomerManagerOption)?.Id,_contactBirthday.Checked?_contactBirthday.Value.ToString("yyyy-MM-dd"):null);
    /// <summary>
    /// Adds an attachment cell made of a thumbnail over a placeholder label, a pick button and a
    /// view button, then advances the grid by a 116-pixel row.
    /// </summary>
    private void FileRow(string title,string kind,string? existingUrl)
    {
        int x=_fieldColumn*490,y=_fieldY;var panel=new Panel{Location=new Point(x+152,y),Size=new Size(310,106)};
        var label=new Label{Text="未选择图片",Location=new Point(4,6),Size=new Size(134,94),TextAlign=ContentAlignment.MiddleCenter};
        var upload=new Button{Text="选择图片",Location=new Point(150,18),Width=90,Height=30,Enabled=_canEditAttachments};var view=new Button{Text="查看图片",Location=new Point(150,56),Width=90,Height=30,Enabled=!string.IsNullOrWhiteSpace(existingUrl)};
        var preview=new CustomerImageThumbnail{Location=label.Location,Size=label.Size};
        // The thumbnail for an existing file is fetched only once the form is shown. Both before
        // and after the await it checks that _fileUrls still holds this URL, so a file picked in
        // the meantime is not overwritten. The label stays visible only when the image could not
        // be shown.
        if(!string.IsNullOrWhiteSpace(existingUrl)){_fileUrls[kind]=existingUrl;label.Text="已存在附件";Shown+=async(_,_)=>{if(_fileUrls[kind]!=existingUrl)return;var visible=await preview.LoadImageAsync(()=>_api.ReadCustomerImageAsync(_customerId,existingUrl));if(IsDisposed||_fileUrls[kind]!=existingUrl)return;label.Text="无法显示图片";label.Visible=!visible;};}
        // Picking a file records it as pending without uploading it. The value comparison after
        // loading means that when the user picks twice in quick succession, only the latest pick
        // updates the label.
        upload.Click+=async(_,_)=>{using OpenFileDialog dialog = new(){Filter="图片或 PDF|*.jpg;*.png;*.webp;*.pdf;*.bmp",Title=$"选择{title}"};if(dialog.ShowDialog(this)!=DialogResult.OK)return;var path=dialog.FileName;var value="pending:"+path;_fileUrls[kind]=value;label.Visible=true;label.Text="已存在附件";view.Enabled=true;var visible=await preview.LoadFileAsync(path);if(IsDisposed||_fileUrls[kind]!=value)return;label.Text="无法显示图片";label.Visible=!visible;};
        // A pending file opens straight from its local path. A stored one is first downloaded
        // through the API, and the returned path is opened with the shell's default handler.
        view.Click+=async(_,_)=>{try{var url=_fileUrls.TryGetValue(kind,out var value)?value:null;if(url is null)return;string path=url.StartsWith("pending:",StringComparison.Ordinal)?url["pending:".Length..]:await _api.DownloadCustomerFileAsync(_customerId,url);System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path){UseShellExecute=true});}catch(Exception ex){MainForm.Message("客户附件",ex.Message);}};
        // The thumbnail is brought above the label so a loaded image covers the placeholder text.
        panel.Controls.AddRange([label, upload, view, preview]);preview.BringToFront();
        var lbl=new Label{Text=title,AutoSize=true,Location=new Point(x+4,y+8),ForeColor=Color.FromArgb(66,77,96)};_fields.Controls.AddRange([lbl,panel]);Row(116);
    }
    /// <summary>
    /// Places a label and a 310-by-34 control in the current column, at 490 pixels per column with
    /// the control 152 pixels in, then advances with the default 48-pixel height.
    /// </summary>
    private void Row(string label,Control control) { int x=_fieldColumn*490,y=_fieldY; var lbl=new Label{Text=label,AutoSize=true,Location=new Point(x+4,y+8),ForeColor=Color.FromArgb(66,77,96)};control.SetBounds(x+152,y,310,34);if(control is ComboBox combo){combo.FlatStyle=FlatStyle.Flat;combo.BackColor=Color.White;combo.ForeColor=Color.FromArgb(43,55,77);}if(control is DateTimePicker picker)picker.CalendarMonthBackground=Color.White;control.Anchor=AnchorStyles.Left|AnchorStyles.Top;_fields.Controls.AddRange([lbl,control]);Row(); }
    private void Section(string title) {
        // A half-filled row is closed first so the heading starts on a full-width line, and the
        // heading then takes 50 pixels. For example, from _fieldY 8 the first heading sits at 8
        // and its fields start at 58.
        if (_fieldColumn != 0) Row(); var border = new Panel { Location = new Point(0, _fieldY), Width = 960, Height = 40, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, BackColor = Color.FromArgb(237, 242, 247), Padding = new Padding(12, 7, 8, 4) };
        border.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, Font = new Font("微软雅黑", 10, FontStyle.Bold), ForeColor = Color.FromArgb(39, 49, 68) });
        _fields.Controls.Add(border); _fieldY += 50;
    }
    /// <summary>
    /// Moving into column 1 only records the height. Leaving column 1 advances _fieldY by the
    /// taller of the two cells and resets to 48. For example, two file rows starting at y 300 fill
    /// columns 0 and 1, and the next row starts at 416.
    /// </summary>
    private void Row(int height = 48) { if (_fieldColumn == 0) { _fieldColumn = 1; _fieldRowHeight = height; return; } _fieldColumn = 0; _fieldY += Math.Max(_fieldRowHeight, height); _fieldRowHeight = 48; }
}
