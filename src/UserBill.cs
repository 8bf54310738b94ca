/*
 * Positional record for one bill, compared by value across all eight fields.
 */
using System;
using System.Net.Http.Json;

namespace OaPlatform.Desktop;

public sealed record UserBill(
    string Id,
    string BillNumber,
    decimal Amount,
    string Currency,
    string Status,
    DateTimeOffset CreatedAt,
    string TransactionId,
    DateTimeOffset? ExpiresAt
);
