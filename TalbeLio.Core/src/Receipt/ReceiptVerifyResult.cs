namespace TalbeLio.Core.Receipt;

/// <summary>
/// Receipt verification result. Ok=true means compliant; Problems is a human-readable list of problems.
/// Signed = whether the receipt carries a valid signature.
/// </summary>
public sealed record ReceiptVerifyResult(bool Ok, IReadOnlyList<string> Problems, bool Signed);
