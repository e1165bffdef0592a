/*
 * Immutable record tying a user id and email to one UserRole.
 */
namespace Fenrilin.Api.Contracts;

public record UserInfo(string UserId, string Email, UserRole Role);
