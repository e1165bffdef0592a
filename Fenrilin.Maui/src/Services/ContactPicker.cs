/*
 * Reads device contacts through MAUI Essentials behind a read-contacts permission check and wraps
 * the outcome in a PermissionGuardedResult. Both public methods call RequestContactPermission
 * first and return Denied if permission is still missing. That helper prompts the user only when
 * the current status is neither Granted nor Limited. Each contact is reduced to a PhoneContact
 * holding the display name, all phone numbers and the first email.
 */
using Fenrilin.Contacts;
using Fenrilin.UI.Infrastructure;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.Communication;

namespace Fenrilin.Maui.Services;

public class ContactPicker : IContactPickerService
{
    public async Task<PermissionGuardedResult<PhoneContact>> PickContactAsync()
    {
        var contactsReadPermission = await RequestContactPermission();
        if (!HasPermission(contactsReadPermission))
        {
            return PermissionGuardedResult<PhoneContact>.Denied();
        }

        var contact = await Microsoft.Maui.ApplicationModel.Communication.Contacts.PickContactAsync();

        // A cancelled pick yields Granted with a null value, so callers can tell "nothing chosen"
        // apart from "permission denied".
        return contact != null
            ? PermissionGuardedResult<PhoneContact>.Granted(PhoneContactFromAndroidContact(contact))
            : PermissionGuardedResult<PhoneContact>.Granted(null);
    }

    public async Task<PermissionGuardedResult<PhoneContact[]>> GetAllAsync()
    {
        var contactsReadPermission = await RequestContactPermission();
        if (!HasPermission(contactsReadPermission))
        {
            return PermissionGuardedResult<PhoneContact[]>.Denied();
        }


        var allContacts = await Microsoft.Maui.ApplicationModel.Communication.Contacts.GetAllAsync();

        var simplifiedContacts = allContacts.Select(PhoneContactFromAndroidContact).ToArray();
        return PermissionGuardedResult<PhoneContact[]>.Granted(simplifiedContacts);
    }

    /// <summary>
    /// The status is read again after RequestAsync instead of using its return value. A
    /// PermissionException is reported as Denied.
    /// </summary>
    private static async Task<PermissionStatus> RequestContactPermission()
    {
        try
        {
            // Check if permission is already granted
            var status = await Permissions.CheckStatusAsync<Permissions.ContactsRead>();

            if (!HasPermission(status))
            {
                // Request permission
                await Permissions.RequestAsync<Permissions.ContactsRead>();
                // Check status again
                status = await Permissions.CheckStatusAsync<Permissions.ContactsRead>();
            }

            return status;
        }
        catch (PermissionException)
        {
            // Handle exception, e.g., user denied permission
            return PermissionStatus.Denied;
        }
    }

    /// <summary>
    /// Limited access counts as permission, just as Granted does.
    /// </summary>
    private static bool HasPermission(PermissionStatus contactsReadPermission)
    {
        return contactsReadPermission == PermissionStatus.Granted ||
               contactsReadPermission == PermissionStatus.Limited;
    }

    /// <summary>
    /// The email is the first address, or null when the contact has none. Phone numbers keep their
    /// source order.
    /// </summary>
    private static PhoneContact PhoneContactFromAndroidContact(Contact contact)
        => new(
            contact.DisplayName,
            [.. contact.Phones.Select(p => p.PhoneNumber)],
            contact.Emails.Select(e => e.EmailAddress).FirstOrDefault()
        );
}
