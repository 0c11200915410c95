/*
 * Per-instance connection string and command timeout; an empty string falls back to dbConnection.
 */
using System;

namespace PrireNix.Database
{
	public class DalObjectsSettings : IDalObjectsSettings
	{
		public string ConnectionString { get; set; }

		public TimeSpan? CommandTimeout { get; set; }
	}
}
