/*
 * Declares a login query carrying a LoginRequest and answering with a bool.
 */
using Fenrilin.Api;
using Fenrilin.Api.Contracts.Data;
using Fenrilin.Framework.Events;

namespace Fenrilin.Commands;

public record RequestLoginCommand(LoginRequest Request): IQuery<RequestLoginCommand, bool>;
