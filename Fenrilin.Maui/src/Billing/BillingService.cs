using Fenrilin.Stubs;

namespace Fenrilin.Maui.Billing;

/// <summary>
/// The store's billing is a service these machines lack, so the Android app takes the billing
/// stand-in of stubs/ under the name it registers: every purchase and query answers unpaid.
/// </summary>
public class BillingService : BillingStandIn
{
}
