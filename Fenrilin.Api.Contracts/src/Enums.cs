namespace Fenrilin.Api.Contracts;

public enum MessageDirection { Incoming, Outgoing }

public enum MessageStatus { Sent, Delivered, NotDelivered, DeliveryNotConfirmed }

public enum ConversationType { Support, ExternalNumber, User }

/// <summary>
/// Declared in rising severity: UserState's >= checks rely on this order.
/// </summary>
public enum UserSuspensionType { Disabled, Manual, DeviceBan, Locked, Closed }

public enum UserRole { User, Admin }

public enum LoggedOutReason { User, AccessRevoked, UserAccountDisabled }
