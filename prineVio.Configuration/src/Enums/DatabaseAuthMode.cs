/*
 * Lists the ways a collector can authenticate to a database server, and for each mode says whether
 * a username and password must be supplied and what helper text to show.
 */
namespace prineVio.Configuration.Enums;

public enum DatabaseAuthMode
{
	SqlLogin,
	WindowsIntegrated,
	AzureAdManagedIdentity,
	AzureAdPassword
}

public static class DatabaseAuthModes
{
	/// <summary>
	/// True only for SqlLogin and AzureAdPassword. The other two modes rely on the collector's own
	/// identity, so nothing needs to be stored.
	/// </summary>
	public static bool NeedsCredentials(DatabaseAuthMode mode)
	{
		return mode == DatabaseAuthMode.SqlLogin || mode == DatabaseAuthMode.AzureAdPassword;
	}

	public static string HelperText(DatabaseAuthMode mode)
	{
		// A value outside the four named members, such as a cast integer, falls to the empty
		// string.
		return mode switch
		{
			DatabaseAuthMode.SqlLogin =>
				"Username + password are encrypted client-side against the assigned collector's public key.",

			DatabaseAuthMode.WindowsIntegrated =>
				"Uses the collector's own Windows service account — no credentials stored. " +
				"The collector service must run as an account with access to this SQL Server " +
				"(set via --service-user at install: domain user, gMSA, or Virtual Account).",

			DatabaseAuthMode.AzureAdManagedIdentity =>
				"Uses the host's Azure managed identity. The collector must be running in Azure for this to work. No credentials stored.",

			DatabaseAuthMode.AzureAdPassword =>
				"Azure AD username + password. Encrypted client-side; adds Authentication=Active Directory Password to the connection string.",

			_ => string.Empty
		};
	}
}
