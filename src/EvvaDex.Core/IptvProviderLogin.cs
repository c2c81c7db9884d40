/*
 * A provider account; ToString shows the user and server, never the password.
 */
namespace EvvaDex.Core;

public sealed record IptvProviderLogin(string Server, string Username, string Password)
{
	public override string ToString() => Username + " @ " + Server;
}
