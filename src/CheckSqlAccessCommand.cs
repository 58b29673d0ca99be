/*
 * Checks that the current Windows account can read a table: it connects with integrated security
 * and runs a select on the table, and any connection or permission error propagates as an
 * exception.
 */
using System.Data.SqlClient;
using System.Linq;
using System.Management.Automation;

namespace Enterprise.Automation
{
	[Cmdlet("Check", "SqlAccess")]
	public class CheckSqlAccessCommand : CommandBase
	{
		[Parameter(Mandatory = true)]
		public string ServerInstance { get; set; }

		[Parameter(Mandatory = true)]
		public string Database { get; set; }

		[Parameter(Mandatory = true)]
		public string TableName { get; set; }

		protected override void Process()
		{
			var connectionStringBuilder = new SqlConnectionStringBuilder
			{
				PersistSecurityInfo = false,
				IntegratedSecurity = true,
				InitialCatalog = Database,
				DataSource = ServerInstance
			};
			using (var conn = new SqlConnection(connectionStringBuilder.ConnectionString))
			{
				conn.Open();
				var sqlCommand = conn.CreateCommand();
				// ExecuteNonQuery runs the select and discards its rows; only success or failure
				// matters.
				sqlCommand.CommandText = "select * from " + QuoteTableName(TableName);
				sqlCommand.ExecuteNonQuery();
			}
		}

		private static string QuoteTableName(string tableName)
		{
			var quoter = new SqlCommandBuilder();
			// Each dot-separated part is stripped of brackets and quoted again, so "dbo.[Users]"
			// becomes "[dbo].[Users]".
			return string.Join(".", tableName.Split('.').Select(part => quoter.QuoteIdentifier(part.Trim('[', ']'))));
		}
	}
}
