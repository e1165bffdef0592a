/*
 * Holds one phone contact: a name, an email and several phone numbers.
 */
namespace Fenrilin.Contacts;

public record PhoneContact(string Name, string[] PhoneNumbers, string Email);
