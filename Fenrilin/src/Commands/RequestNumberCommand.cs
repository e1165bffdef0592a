using Fenrilin.Framework.Events;

namespace Fenrilin.Commands
{
	/// <summary>
	/// Requests a phone number to be allocated to the current user
	/// </summary>
	/// <param name="SpecificNumber">If specified the user will be allocated this exact number if it is available</param>
	/// <param name="AreaCode">If selected a number within this area code will be provided, ignored if SpecificNumber is specified</param>
	/// <param name="IsFree">Whether to request a free number or paid</param>
	public record RequestNumberCommand(string SpecificNumber, string AreaCode, bool IsFree = false) : ICommand;
}
