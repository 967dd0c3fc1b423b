namespace IntegratedManagement.Client;

using System.Collections.Generic;

/// <summary>
/// 结算票申请入参
/// </summary>
/// <param name="OrderId">订单Id</param>
/// <param name="PaymentTerm">期数（第N期）</param>
/// <param name="Amount">金额</param>
/// <param name="AccountId">账户ID</param>
/// <param name="Remark">备注</param>
/// <param name="PayDate">有效期至（截止到期日）</param>
internal sealed record PaymentApplicationInput(long OrderId, int PaymentTerm, decimal Amount, long AccountId, string Remark, string PayDate);

/// <summary>
/// 结算票单据操作入参（通过/发起/退回统一使用）
/// </summary>
/// <param name="Remarks">备注（退回理由 / 审批备注）</param>
/// <param name="AccountId">账户ID（可为空）</param>
/// <param name="PayDate">有效至</param>
/// <param name="AttachmentsJson">附件列表JSON</param>
internal sealed record PaymentActionInput(string Remarks, long? AccountId, string PayDate, string AttachmentsJson);

/// <summary>
/// 结算单审批结果（批量审批统一返回类型）
/// </summary>
/// <param name="ApprovedCount">实际审批成功的数量</param>
/// <param name="SkippedIds">被跳过的结算单 Id 列表</param>
internal sealed record PaymentBatchApprovalResult(int ApprovedCount, List<long> SkippedIds);
