using Fenrilin.UI.Infrastructure;

namespace Fenrilin.Contacts;

/// <summary>
/// Picks one contact or reads all of them, and both results come wrapped in
/// PermissionGuardedResult.
/// </summary>
public interface IContactPickerService
{
    Task<PermissionGuardedResult<PhoneContact>> PickContactAsync();
    Task<PermissionGuardedResult<PhoneContact[]>> GetAllAsync();
}
