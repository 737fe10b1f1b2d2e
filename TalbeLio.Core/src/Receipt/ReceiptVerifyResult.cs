namespace TalbeLio.Core.Receipt;

/// <summary>
/// 回执校验结果。Ok=true为合规，Problems为人类可读的问题清单。
/// Signed=是否带有有效签名。
/// </summary>
public sealed record ReceiptVerifyResult(bool Ok, IReadOnlyList<string> Problems, bool Signed);
