namespace Fenrilin.Api.Contracts.Enums;

/// <summary>
/// Sent as a number in InitializeAppRequest, so keep existing positions and append new values.
/// </summary>
public enum DevicePlatform { Android, iOS, Desktop }

public enum PrefferedTier { NotSelected, Premium, AdFree, Anonymous }
