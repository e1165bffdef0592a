/*
 * Pairs a result with whether permission was granted. The private constructor leaves Granted and
 * Denied as the only ways to build one, and Denied leaves Result at its default.
 */
namespace Fenrilin.UI.Infrastructure;

public class PermissionGuardedResult<T>
{
    private PermissionGuardedResult(bool permissionGranted, T result)
    {
        this.PermissionGranted = permissionGranted;
        this.Result = result;
    }

    public static PermissionGuardedResult<T> Granted(T result)
        => new PermissionGuardedResult<T>(true, result);

    public static PermissionGuardedResult<T> Denied()
        => new PermissionGuardedResult<T>(false, default(T)!);

    public bool PermissionGranted { get; }
    public T Result { get; }
}
