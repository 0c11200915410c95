/*
 * Builds unopened SQL connections from the configured 'dbConnection' entry, which is looked up
 * once and cached, or from a given string; callers open and dispose them.
 */
using System;
using System.Configuration;
using System.Data.SqlClient;

namespace PrireNix.Database
{
	internal static class Database
	{
		public static ConnectionStringSettings ConnectionString
		{
			// A missing entry leaves the cache null, so every later call repeats the lookup.
			get { return _defaultConnectionString ?? (_defaultConnectionString = ConfigurationManager.ConnectionStrings["dbConnection"]); }
		}

		public static SqlConnection GetConnection()
		{
			if (ConnectionString == null)
				throw new ApplicationException("Cannot find default connection string with name 'dbConnection'");

			return new SqlConnection(ConnectionString.ConnectionString);
		}

		public static SqlConnection GetConnection(string connectionString)
		{
			if (string.IsNullOrEmpty(connectionString))
				throw new ArgumentException("connectionString is null or empty", "connectionString");

			return new SqlConnection(connectionString);
		}

		private static ConnectionStringSettings _defaultConnectionString;
	}
}
