#region

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

#endregion

namespace PrireNix.Database {
	/// <summary>
	/// Abstract representation of an DAL object manager.
	/// </summary>
	public interface IDalObjects {
		/// <summary>
		/// Plní předaný objekt daty z předaného reader-u
		/// </summary>
		void FillEntity<T>(IDataReader reader, T entity);

		/// <summary>
		/// Execute a SqlCommand (that returns a resultset) against the database.
		/// 
		/// </summary>
		/// <returns>NULL if nenajde item</returns>
		T GetItem<T>(string commandText, SqlParameter[] procedureParameters, Func<T> typeFactory);

		/// <summary>
		/// Execute a SqlCommand (that returns a resultset) against the database.
		/// </summary>
		/// <returns>NULL if nenajde item</returns>
		T GetItem<T>(DalTransaction transaction, string commandText, SqlParameter[] procedureParameters, Func<T> typeFactory);

		/// <summary>
		/// Napluní předaný item pokud může z předané reader-u. Pokud ne, jde dále.
		/// </summary>
		/// <returns>True in case item was filled out with data</returns>
		bool GetItem<T>(IDataReader myReader, Func<T> typeFactory, out T item);

		/// <summary>
		/// Execute a SqlCommand (that returns a resultset) against the database.
		/// </summary>
		object GetItems<T>(string commandText, Func<T> typeFactory, out IList<T> items);

		/// <summary>
		/// Execute a SqlCommand (that returns a resultset) against the database.
		/// </summary>
		object GetItems<T>(string commandText, SqlParameter[] procedureParameters, Func<T> typeFactory,
						out IList<T> items);

		/// <summary>
		/// Execute a SqlCommand (that returns a resultset) against the database.
		/// </summary>
		object GetItems<T>(DalTransaction transaction, string commandText, SqlParameter[] procedureParameters,
						Func<T> typeFactory, out IList<T> items);

		/// <summary>
		/// Maps every row of an already open reader using typeFactory for each new item; the caller
		/// keeps ownership of the reader.
		/// </summary>
		IList<T> GetItems<T>(SqlDataReader reader, Func<T> typeFactory);

		/// <summary>
		/// Execute a SqlCommand that doesn't return a resultset against the database
		/// </summary>
		object CRUD(string commandText, SqlParameter[] procedureParameters);

		/// <summary>
		/// Execute a SqlCommand that doesn't return a resultset against the database
		/// </summary>
		object CRUD(DalTransaction transaction, string commandText, SqlParameter[] procedureParameters);

		/// <summary>
		/// Execute a SqlCommand that doesn't return a resultset against the database
		/// </summary>
		object CRUD(string commandText);

		/// <summary>
		/// Execute a SqlCommand that doesn't return a resultset against the database
		/// </summary>
		object CRUD(DalTransaction transaction, string commandText);

		/// <summary>
		/// Vrací DataReader pro daný 
		/// ! DataReader nemá otevřený connection, a pokud se přeruší např. kvuli chybě,
		/// tak by se mohl connection ztratit a způsobit tím nemalé problémy
		/// ! řešení bylo, že se po celým operaci reader.Close()
		/// </summary>
		/// <param name="commandText"></param>
		/// <returns></returns>
		SqlDataReader GetReader(string commandText);

		/// <summary>
		/// Vrací DataReader pro daný 
		/// ! DataReader nemá otevřený connection, a pokud se přeruší např. kvuli chybě,
		/// tak by se mohl connection ztratit a způsobit tím nemalé problémy
		/// ! řešení bylo, že se po celým operaci reader.Close()
		/// </summary>
		/// <param name="commandText"></param>
		/// <returns></returns>
		SqlDataReader GetReader(DalTransaction transaction, string commandText);

		/// <summary>
		/// Executes a reader with a action - the caller doesn't have to care about closing db connection etc.
		/// </summary>
		object ExecuteReader(string commandText, SqlParameter[] procedureParameters, Action<SqlDataReader> action);

		/// <summary>
		/// Executes a reader with a action - the caller doesn't have to care about closing db connection etc.
		/// </summary>
		object ExecuteReader(DalTransaction transaction, string commandText, SqlParameter[] procedureParameters,
						   Action<SqlDataReader> action);

		/// <summary>
		/// Execute a SqlCommand (that returns a resultset) against the database.
		/// 
		/// </summary>
		object GetScalar(string commandText);

		/// <summary>
		/// Execute a SqlCommand (that returns a resultset) against the database.
		/// 
		/// </summary>
		object GetScalar(DalTransaction transaction, string commandText);

		/// <summary>
		/// Execute a SqlCommand (that returns a resultset) against the database.
		/// 
		/// </summary>
		object GetScalar(string commandText, SqlParameter[] procedureParameters);

		/// <summary>
		/// Execute a SqlCommand (that returns a resultset) against the database.
		/// 
		/// </summary>
		object GetScalar(DalTransaction transaction, string commandText, SqlParameter[] procedureParameters);

		/// <summary>
		/// Execute a SqlCommand (that returns a resultset) against the database.
		/// 
		/// </summary>
		DataSet GetDataset(string commandText);

		/// <summary>
		/// Execute a SqlCommand (that returns a resultset) against the database.
		/// 
		/// </summary>
		DataSet GetDataset(string commandText, SqlParameter[] procedureParameters);

		/// <summary>
		/// Get the first DataTable from a query that returs a DataSet
		/// Execute a SqlCommand (that returns a resultset) against the database.
		/// 
		/// </summary>
		DataTable GetDatatable(string commandText);

		/// <summary>
		/// Get the first DataTable from a query that returs a DataSet
		/// Execute a SqlCommand (that returns a resultset) against the database.
		/// 
		/// </summary>
		DataTable GetDatatable(string commandText, SqlParameter[] procedureParameters);

		/// <summary>
		/// Get the first DataTable from a query that returs a DataSet
		/// Execute a SqlCommand (that returns a resultset) against the database.
		/// 
		/// </summary>
		DataTable GetDatatable(DalTransaction transaction, string commandText, SqlParameter[] procedureParameters);
	}

	/// <summary>
	/// Settings consumed by the DAL; a null CommandTimeout means no timeout is set here.
	/// </summary>
	public interface IDalObjectsSettings {
		string ConnectionString { get; }

		/// <summary>
		/// Nullable so an unset value can be told apart from an explicit TimeSpan.
		/// </summary>
		TimeSpan? CommandTimeout { get; }
	}
}
