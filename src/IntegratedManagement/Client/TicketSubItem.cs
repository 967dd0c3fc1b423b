using System;

namespace IntegratedManagement.Client;

/// <summary>
/// 工单子单条目
/// 这是一个记录类型，用于传输工单子单信息
/// </summary>
internal sealed record TicketSubItem
{
    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="Id">子工单ID</param>
    /// <param name="TicketId">主工单ID</param>
    /// <param name="Name">子工单名称</param>
    /// <param name="SubjectName">事项名称</param>
    /// <param name="TypeName">工单类型名称</param>
    /// <param name="Status">工单状态</param>
    /// <param name="AssigneeId">处理人ID</param>
    /// <param name="AssigneeName">处理人姓名</param>
    /// <param name="ApproverId">审批人ID</param>
    /// <param name="Deadline">截止时间</param>
    /// <param name="ProgressDescription">进度描述</param>
    /// <param name="AcceptStatus">受理状态</param>
    /// <param name="RejectReason">拒绝原因</param>
    /// <param name="RejectionReason">驳回原因</param>
    /// <param name="TrackingNumber">快递单号</param>
    /// <param name="TrackingPhoto">快递单照片URL</param>
    /// <param name="ActualCompletionTime">实际完成时间</param>
    public TicketSubItem(long Id, long TicketId, string Name, string SubjectName, string TypeName, string Status, long? AssigneeId, string AssigneeName, long? ApproverId, DateTime? Deadline, string ProgressDescription, int AcceptStatus, string RejectReason, string RejectionReason, string TrackingNumber, string TrackingPhoto, DateTime? ActualCompletionTime)
    {
        // Only these 17 values pass through the constructor. CostPrice, the later timestamps,
        // NeedMailing, the two IDs and every Can* flag stay at their defaults (0, null, false)
        // unless an object initializer sets them after the call. No null checks are made, so
        // string arguments are stored exactly as passed.
        this.Id = Id;
        this.TicketId = TicketId;
        this.Name = Name;
        this.SubjectName = SubjectName;
        this.TypeName = TypeName;
        this.Status = Status;
        this.AssigneeId = AssigneeId;
        this.AssigneeName = AssigneeName;
        this.ApproverId = ApproverId;
        this.Deadline = Deadline;
        this.ProgressDescription = ProgressDescription;
        this.AcceptStatus = AcceptStatus;
        // RejectReason and RejectionReason are stored separately. Neither is filled from the
        // other, so each must be passed on its own.
        this.RejectReason = RejectReason;
        this.RejectionReason = RejectionReason;
        this.TrackingNumber = TrackingNumber;
        this.TrackingPhoto = TrackingPhoto;
        this.ActualCompletionTime = ActualCompletionTime;
    }

    /// <summary>
    /// 子工单ID
    /// </summary>
    public long Id { get; init; }

    /// <summary>
    /// 主工单ID
    /// </summary>
    public long TicketId { get; init; }

    /// <summary>
    /// 子工单名称
    /// </summary>
    public string Name { get; init; }

    /// <summary>
    /// 事项名称
    /// </summary>
    public string SubjectName { get; init; }

    /// <summary>
    /// 工单类型名称
    /// </summary>
    public string TypeName { get; init; }

    /// <summary>
    /// 工单状态
    /// </summary>
    public string Status { get; init; }

    /// <summary>
    /// 处理人ID
    /// </summary>
    public long? AssigneeId { get; init; }

    /// <summary>
    /// 处理人姓名
    /// </summary>
    public string AssigneeName { get; init; }

    /// <summary>
    /// 审批人ID
    /// </summary>
    public long? ApproverId { get; init; }

    /// <summary>
    /// 截止时间
    /// </summary>
    public DateTime? Deadline { get; init; }

    /// <summary>
    /// 进度描述
    /// </summary>
    public string ProgressDescription { get; init; }

    /// <summary>
    /// 接受状态
    /// </summary>
    public int AcceptStatus { get; init; }

    /// <summary>
    /// 拒绝原因
    /// </summary>
    public string RejectReason { get; init; }

    /// <summary>
    /// 驳回原因
    /// </summary>
    public string RejectionReason { get; init; }

    /// <summary>
    /// 快递单号
    /// </summary>
    public string TrackingNumber { get; init; }

    /// <summary>
    /// 快递单照片URL
    /// </summary>
    public string TrackingPhoto { get; init; }

    /// <summary>
    /// 实际完成时间
    /// </summary>
    public DateTime? ActualCompletionTime { get; init; }

    /// <summary>
    /// 成本价
    /// </summary>
    public decimal CostPrice { get; init; }

    /// <summary>
    /// 创建时间
    /// </summary>
    public DateTime? CreatedAt { get; init; }

    /// <summary>
    /// 审核时间
    /// </summary>
    public DateTime? ReviewTime { get; init; }

    /// <summary>
    /// 确认时间
    /// </summary>
    public DateTime? ConfirmTime { get; init; }

    /// <summary>
    /// 关闭时间
    /// </summary>
    public DateTime? CloseTime { get; init; }

    /// <summary>
    /// 受理时间
    /// </summary>
    public DateTime? AcceptTime { get; init; }

    /// <summary>
    /// 开始处理时间
    /// </summary>
    public DateTime? StartTime { get; init; }

    /// <summary>
    /// 完成时间
    /// </summary>
    public DateTime? FinishTime { get; init; }

    /// <summary>
    /// 预计完成时间
    /// </summary>
    public DateTime? PlannedCompletionTime { get; init; }

    /// <summary>
    /// 是否需要邮寄
    /// </summary>
    public bool NeedMailing { get; init; }

    /// <summary>
    /// 工单类型ID
    /// </summary>
    public long? TicketTypeId { get; init; }

    /// <summary>
    /// 事项ID
    /// </summary>
    public long? SubjectId { get; init; }

    /// <summary>
    /// 是否可以拆分
    /// </summary>
    public bool CanSplit { get; init; }

    /// <summary>
    /// 是否可以审核
    /// </summary>
    public bool CanReview { get; init; }

    /// <summary>
    /// 是否可以删除
    /// </summary>
    public bool CanDelete { get; init; }

    /// <summary>
    /// 是否可以确认完成
    /// </summary>
    public bool CanConfirmCompletion { get; init; }

    /// <summary>
    /// 是否可以拒绝完成确认
    /// </summary>
    public bool CanRejectCompletion { get; init; }

    /// <summary>
    /// 是否可以关闭
    /// </summary>
    public bool CanClose { get; init; }

    /// <summary>
    /// 是否可以处理
    /// </summary>
    public bool CanHandle { get; init; }

    /// <summary>
    /// 是否可以受理
    /// </summary>
    public bool CanAccept { get; init; }

    /// <summary>
    /// 是否可以完成
    /// </summary>
    public bool CanComplete { get; init; }

    /// <summary>
    /// 是否可以上传附件
    /// </summary>
    public bool CanUploadAttachment { get; init; }

    /// <summary>
    /// 子工单表格的明细列
    /// </summary>
    public string SubCategory { get; init; }
    public string ManufacturerName { get; init; }
    public string ProcessName { get; init; }
    public string MaterialCode { get; init; }
    public string SerialNumber { get; init; }
    public string FixedAssetCost { get; init; }
    public string Unit { get; init; }
    public string UnitPriceText { get; init; }

    /// <summary>
    /// 解构
    /// </summary>
    public void Deconstruct(out long Id, out long TicketId, out string Name, out string SubjectName, out string TypeName, out string Status, out long? AssigneeId, out string AssigneeName, out long? ApproverId, out DateTime? Deadline, out string ProgressDescription, out int AcceptStatus, out string RejectReason, out string RejectionReason, out string TrackingNumber, out string TrackingPhoto, out DateTime? ActualCompletionTime)
    {
        // The out parameters follow the constructor's parameter order one for one. A positional
        // pattern such as var (id, ticketId, name, ...) = item relies on that order, so a
        // parameter added to or reordered in the constructor needs the same change here. Values
        // set only through initializers are not returned. Record equality and with-expressions
        // still include every property, so two items built from the same constructor arguments are
        // unequal if their flags or timestamps differ.
        Id = this.Id;
        TicketId = this.TicketId;
        Name = this.Name;
        SubjectName = this.SubjectName;
        TypeName = this.TypeName;
        Status = this.Status;
        AssigneeId = this.AssigneeId;
        AssigneeName = this.AssigneeName;
        ApproverId = this.ApproverId;
        Deadline = this.Deadline;
        ProgressDescription = this.ProgressDescription;
        AcceptStatus = this.AcceptStatus;
        RejectReason = this.RejectReason;
        RejectionReason = this.RejectionReason;
        TrackingNumber = this.TrackingNumber;
        TrackingPhoto = this.TrackingPhoto;
        ActualCompletionTime = this.ActualCompletionTime;
    }
}
