/*
 * Enumerates SqlClient, OleDb and Odbc, which take default values 0, 1 and 2.
 */
namespace PRINODOR.ExceptionManagement.Processing
{
	public enum DbProviderType
	{
		SqlClient,
		OleDb,
		Odbc
	}
}
