/*
 * Declares immutable positional records for subscription purchase data, which compare by value
 * rather than by reference.
 */
using System;

namespace Fenrilin.Api.Contracts;

/// <summary>
/// Only SuccessId and DeveloperPayload accept null; the other string members are declared
/// non-nullable.
/// </summary>
public record UserSubscriptionInfo
(
    string ProductName,
    string? SuccessId,
    string PurchaseToken,
    DateTime SubscriptionDate,
    DateTime ExpirationDate,
    string? DeveloperPayload,
    string Signature,
    string OriginalJson,
    string AppleStoreReceipt
);

public record ExpirationInfo
(
    string Number,
    DateTime ExpirationDate
);
