/*
 * Returns a random login code from 100000 to 999998 as an already completed task.
 */
using System.Security.Cryptography;

namespace Fenrilin.User.Services;

public class MockExternalLoginService : IExternalLoginService
{
	public Task<string> GetLoginCodeAsync()
	{
		// random 6 digit code
		return Task.FromResult(RandomNumberGenerator.GetInt32(100000, 999999).ToString());
	}
}
