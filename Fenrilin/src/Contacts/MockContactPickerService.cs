/*
 * Stands in for the contact picker by serving one fixed sample contact, and reports every request
 * as granted without asking for permission.
 */
using System.Linq;
using System.Threading.Tasks;

using Fenrilin.UI.Infrastructure;

namespace Fenrilin.Contacts;

public class MockContactPickerService : IContactPickerService
{
    public Task<PermissionGuardedResult<PhoneContact>> PickContactAsync()
    {
        // First() throws if the sample array is empty, so it needs at least one entry.
        return Task.FromResult(PermissionGuardedResult<PhoneContact>.Granted(GetSampleContacts().First()));
    }

    public Task<PermissionGuardedResult<PhoneContact[]>> GetAllAsync()
    {
        return Task.FromResult(PermissionGuardedResult<PhoneContact[]>.Granted(GetSampleContacts()));
    }

    /// <summary>
    /// Builds a new array on each call.
    /// </summary>
    private static PhoneContact[] GetSampleContacts() =>
    [
        new PhoneContact("John Doe", ["555-555-5555", "555-555-5556", "555-555-5557"], ""),
    ];
}
