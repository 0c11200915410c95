using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace PrireNix.Database
{
	/// <summary>
	/// Provides various methods for data access layer using objects.
	/// </summary>
	public class DalObjects : IDalObjects
	{
		/// <summary>
		/// Null when the parameterless constructor is used; then the default configured connection
		/// is used and no timeout is set.
		/// </summary>
		private readonly IDalObjectsSettings _settings;

		private struct ColumnSetterPair
		{
			public readonly PropertyInfo PropertyInfo;
			public readonly GenericSetter Setter;

			public ColumnSetterPair(PropertyInfo propertyInfo, GenericSetter setter)
			{
				PropertyInfo = propertyInfo;
				Setter = setter;
			}
		}

		//ColumnsSource->Classes with column setters
		private readonly object _objectColumnsLocker = new object();
		/// <summary>
		/// Cache of column setters keyed by the resolved source type. Reads happen outside the
		/// lock, which a concurrent dictionary allows, and writes are double-checked inside it.
		/// </summary>
		private readonly IDictionary<Type, ColumnSetterPair[]> _objectColumns = new ConcurrentDictionary<Type, ColumnSetterPair[]>();

		/// <summary>
		/// Initializes a new instance of the <see cref="DalObjects"/> class.
		/// </summary>
		public DalObjects()
		{
		}

		public DalObjects(IDalObjectsSettings settings)
		{
			if (settings == null) throw new ArgumentNullException("settings");

			_settings = settings;
		}

		public void FillEntity<T>(IDataReader reader, T entity)
		{
			FillEntity(reader, entity, typeof(T));
		}

		/// <summary>
		/// An entity implementing IDalEntity may handle a column itself by returning true from
		/// FillColumn; otherwise the generic setter fills it.
		/// </summary>
		private void FillEntity<T>(IDataReader reader, T entity, Type entityType)
		{
			var dalEntity = entity as IDalEntity;
			foreach (var pair in GetEntityColumns(entityType))
			{
				if (dalEntity == null || !dalEntity.FillColumn(pair.PropertyInfo, reader))
				{
					FillColumn(entity, pair, reader);
				}
			}
		}

		/// <summary>
		/// Matches the column by property name. A missing column becomes
		/// PropertyResultNotFoundException, and a DBNull value leaves the property unchanged.
		/// </summary>
		private void FillColumn<T>(T entity, ColumnSetterPair column, IDataReader reader)
		{
			int ordinal;
			try
			{
				ordinal = reader.GetOrdinal(column.PropertyInfo.Name);
			}
			catch (IndexOutOfRangeException e)
			{
				throw new PropertyResultNotFoundException(e, typeof(T));
			}

			if (!reader.IsDBNull(ordinal))
			{
				var value = reader.GetValue(ordinal);

				// A Nullable enum needs the raw number converted with Enum.ToObject, because
				// unboxing an int to a Nullable enum would fail. A plain enum is not converted
				// here.
				if (column.PropertyInfo.PropertyType.IsGenericType)
				{
					var gta = column.PropertyInfo.PropertyType.GetGenericTypeDefinition();
					if (gta == typeof(Nullable<>))
					{
						var ga = column.PropertyInfo.PropertyType.GetGenericArguments();
						if (ga.Length > 0 && ga[0].IsEnum) value = Enum.ToObject(ga[0], value);
					}
				}

				column.Setter(entity, value);
			}
		}

		/// <summary>
		/// The ColumnsSource attribute is resolved before the cache lookup, so classes that share a
		/// source type share one cache entry.
		/// </summary>
		private ColumnSetterPair[] GetEntityColumns(Type columnsSourceType)
		{
			if (Attribute.IsDefined(columnsSourceType, typeof(ColumnsSource)))
			{
				var att = (ColumnsSource)Attribute.GetCustomAttribute(columnsSourceType, typeof(ColumnsSource));
				columnsSourceType = att.SourceType;
			}

			ColumnSetterPair[] columns;
			// Unlocked fast path. The second check under the lock stops a type from being built
			// twice, because Add throws on a duplicate key.
			if (_objectColumns.TryGetValue(columnsSourceType, out columns)) return columns;

			lock (_objectColumnsLocker)
			{
				if (_objectColumns.TryGetValue(columnsSourceType, out columns)) return columns;
				columns = GetColumnsWithSetters(columnsSourceType);
				_objectColumns.Add(columnsSourceType, columns);
				return columns;
			}
		}

		///<exception cref="ArgumentNullException"><paramref name="type"/> is <see langword="null" />.</exception>
		private static ColumnSetterPair[] GetColumnsWithSetters(Type type)
		{
			if (type == null) throw new ArgumentNullException("type");

			var columns = new List<ColumnSetterPair>();

			GetColumnsWithSetters(type, columns);
			return columns.ToArray();
		}

		/// <summary>
		/// Walks up the base types until BaseType is null. DeclaredOnly stops an inherited property
		/// from being listed twice.
		/// </summary>
		private static void GetColumnsWithSetters(Type type, List<ColumnSetterPair> columns)
		{
			if (type == null) return;

			var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly) 
				.Where(prop => Attribute.IsDefined(prop, typeof(ColumnAttribute)) && prop.CanWrite)
				.Select(prop => new ColumnSetterPair(prop, CreateSetMethod(prop)));

			columns.AddRange(props);

			GetColumnsWithSetters(type.BaseType, columns);
		}

		/// <summary>
		/// Emits a setter of the form (object target, object value) that casts the target to the
		/// declaring type and calls the property setter, avoiding reflection Invoke on each row.
		/// </summary>
		private static GenericSetter CreateSetMethod(PropertyInfo propertyInfo)
		{
			// A non-public set accessor is taken too, since the column filter keeps every writable
			// property.
			var setMethod = propertyInfo.GetSetMethod(true);
			if (setMethod == null) return null;

			var arguments = new[] { typeof(object), typeof(object) };
			// Passing DeclaringType as the owner lets the emitted method reach that type's
			// members.
			var setter = new DynamicMethod("_Set" + propertyInfo.Name + "_", typeof(void), arguments, propertyInfo.DeclaringType);
			var generator = setter.GetILGenerator();
			generator.Emit(OpCodes.Ldarg_0);
			generator.Emit(OpCodes.Castclass, propertyInfo.DeclaringType);
			generator.Emit(OpCodes.Ldarg_1);

			// Reference types are cast, and value types are unboxed. The reader value must
			// therefore already be the exact property type, for example Int32 for an int property.
			if (propertyInfo.PropertyType.IsClass)
			{
				generator.Emit(OpCodes.Castclass, propertyInfo.PropertyType);
			}
			else
			{
				generator.Emit(OpCodes.Unbox_Any, propertyInfo.PropertyType);
			}

			generator.EmitCall(OpCodes.Callvirt, setMethod, null);
			generator.Emit(OpCodes.Ret);

			return (GenericSetter)setter.CreateDelegate(typeof(GenericSetter));
		}

		/// <summary>
		/// Compiled away unless DEBUG is defined, and its body is empty.
		/// </summary>
		[Conditional("DEBUG")]
		private void CheckConnection(SqlConnection connection)
		{
		}

		/// <summary>
		/// Nastavi prikaz k provedeni do podoby SqlCommandu.
		/// </summary>
		/// <remarks>
		/// Pokud ma objekt <paramref name="procedureParameters">procedureParameters</paramref> hodnotu 
		/// <see langword="null" /> nebo je pole prazdne, neprida se do <see cref="SqlCommand.Parameters">SqlCommand.Parameters</see> 
		/// zadny SqlParameter.
		/// </remarks>
		/// <param name="connection">SqlConnection.</param>
		/// <param name="commandText">Jmeno prikazu spousteneho v databazi.</param>
		/// <param name="procedureParameters">Parametry urcene pro spusteny prikaz.</param>
		/// <exception cref="ArgumentNullException"><paramref name="connection">connection</paramref> or <paramref name="commandText" /> is <see langword="null" /></exception>
		private SqlCommand CreateProcedureCommand(SqlConnection connection, string commandText, SqlParameter[] procedureParameters)
		{
			if (connection == null) throw new ArgumentNullException("connection");
			if (commandText == null) throw new ArgumentNullException("commandText");

			var myCommand = connection.CreateCommand();
			myCommand.CommandText = commandText;
			myCommand.CommandType = CommandType.StoredProcedure;

			if (_settings != null)
			{
				if (_settings.CommandTimeout.HasValue)
				{
					// Fractions of a second are truncated; for example, 2.9 s becomes 2. Without a
					// setting, the ADO.NET default timeout stays in place.
					myCommand.CommandTimeout = (int)_settings.CommandTimeout.Value.TotalSeconds;
				}
			}

			if (procedureParameters == null) return myCommand;
			if (procedureParameters.Length > 0)
			{
				for (int i = 0; i < procedureParameters.Length; i++)
				{
					myCommand.Parameters.Add(procedureParameters[i]);
				}
			}

			return myCommand;
		}

		/// <summary>
		/// Vrati buď nove otevrene pripojeni nebo vrati pripojeni z <paramref name="transaction"/>.
		/// </summary>
		/// <param name="transaction">Transakce.</param>
		/// <param name="disposeConnection">Zda ma volajici pripojeni po pouziti uvolnit.</param>
		/// <returns></returns>
		private SqlConnection GetConnection(DalTransaction transaction, out bool disposeConnection)
		{
			SqlConnection conn;
			if (transaction == null)
			{
				if (_settings != null && !string.IsNullOrEmpty(_settings.ConnectionString))
				{
					// A non-empty ConnectionString from the settings overrides the configured
					// dbConnection entry.
					conn = Database.GetConnection(_settings.ConnectionString);
				}
				else
				{
					conn = Database.GetConnection();
				}

				disposeConnection = true;
			}
			else
			{
				conn = transaction.Connection;
				disposeConnection = false;
			}

			return conn;
		}

		/// <exception cref="DatabaseException">Occured exception during database operation.</exception>
		public T GetItem<T>(string commandText, SqlParameter[] procedureParameters, Func<T> typeFactory)
		{
			return GetItem(null, commandText, procedureParameters, typeFactory);
		}

		/// <exception cref="ArgumentNullException"><paramref name="typeFactory"/> is <c>null</c>.</exception>
		/// <exception cref="DatabaseException">Occured exception during database operation.</exception>
		public T GetItem<T>(DalTransaction transaction, string commandText, SqlParameter[] procedureParameters, Func<T> typeFactory)
		{
			if (typeFactory == null) throw new ArgumentNullException("typeFactory");

			SqlConnection conn = null;
			bool closeConn = true;

			try
			{
				conn = GetConnection(transaction, out closeConn);

				var myCommand = CreateProcedureCommand(conn, commandText, procedureParameters);
				if (transaction != null) myCommand.Transaction = transaction.Transaction;
				// Only a connection this method owns is opened; a transaction's connection is
				// already open.
				if (closeConn) conn.Open();

				using (var myReader = myCommand.ExecuteReader())
				{
					T item;
					if (GetItem(myReader, typeFactory, out item))
					{
						return item;
					}

					return default(T);
				}
			}
			catch (InvalidOperationException ex)
			{
				throw new DatabaseException("GetItem", ex)
				{
					CommandText = commandText,
					ProcedureParameters = procedureParameters,
					GenericType = typeof(T)
				};
			}
			catch (SqlException ex)
			{
				throw new DatabaseException("GetItem", ex)
				{
					CommandText = commandText,
					ProcedureParameters = procedureParameters,
					GenericType = typeof(T)
				};
			}
			finally
			{
				// Disposes only a connection this method owns, never the transaction's.
				if (closeConn && conn != null) conn.Dispose();
			}
		}

		/// <summary>
		/// Always returns true. A null reader or an empty result gives item = default(T).
		/// </summary>
		public bool GetItem<T>(IDataReader myReader, Func<T> typeFactory, out T item)
		{
			if (myReader == null || !myReader.Read())
			{
				item = default(T);
				return true;
			}

			item = typeFactory();
			FillEntity(myReader, item);
			return true;
		}

		/// <summary>
		/// Spusti prikaz pres databazi (pomoci ADO.NET).
		/// </summary>
		/// <param name="commandText">Prikaz, ktery chceme spustit na databazovem serveru.</param>
		/// <param name="typeFactory">Create a new instance of entity.</param>
		/// <param name="items"></param>
		/// <exception cref="DatabaseException">Occured exception during database operation.</exception>
		public object GetItems<T>(string commandText, Func<T> typeFactory, out IList<T> items)
		{
			return GetItems(null, commandText, null, typeFactory, out items);
		}

		/// <summary>
		/// Spusti prikaz pres databazi (pomoci ADO.NET).
		/// </summary>
		/// <param name="commandText">Prikaz, ktery chceme spustit na databazovem serveru.</param>
		/// <param name="procedureParameters">Parametry predavane prikazu pri spusteni.</param>
		/// <param name="typeFactory">Create a new instance of entity.</param>
		/// <param name="items"></param>
		/// <exception cref="DatabaseException">Occured exception during database operation.</exception>
		public object GetItems<T>(string commandText, SqlParameter[] procedureParameters, Func<T> typeFactory, out IList<T> items)
		{
			return GetItems(null, commandText, procedureParameters, typeFactory, out items);
		}

		/// <summary>
		/// Spusti prikaz pres databazi (pomoci ADO.NET).
		/// </summary>
		/// <param name="transaction">Transakce potrebna k tomu, aby se prikaz provedl ve stejné transakci jako ostatní prikazy, které ji používají.</param>
		/// <param name="commandText">Prikaz, ktery chceme spustit na databazovem serveru.</param>
		/// <param name="procedureParameters">Parametry predavane prikazu pri spusteni.</param>
		/// <param name="typeFactory">Create a new instance of entity.</param>
		/// <param name="items"></param>
		/// <exception cref="DatabaseException">Occured exception during database operation.</exception>
		public object GetItems<T>(DalTransaction transaction, string commandText, SqlParameter[] procedureParameters, Func<T> typeFactory, out IList<T> items)
		{
			if (typeFactory == null) throw new ArgumentNullException("typeFactory");

			items = null;
			SqlConnection conn = null;
			bool closeConn = true;

			try
			{
				conn = GetConnection(transaction, out closeConn);

				var myCommand = CreateProcedureCommand(conn, commandText, procedureParameters);
				var retVal = myCommand.CreateParameter();
				retVal.Direction = ParameterDirection.ReturnValue;
				myCommand.Parameters.Add(retVal);
				if (transaction != null) myCommand.Transaction = transaction.Transaction;
				if (closeConn) conn.Open();

				using (var myReader = myCommand.ExecuteReader())
				{
					items = GetItems(myReader, typeFactory);
					// The return value arrives after the rows, so the reader is closed before it is
					// read, with or without a transaction. The owned connection is closed early too;
					// the finally block still disposes it, which is harmless.
					myReader.Close();
					if (closeConn) conn.Close();
					return retVal.Value;
				}
			}
			catch (InvalidOperationException ex)
			{
				throw new DatabaseException("GetItem", ex)
				{
					CommandText = commandText,
					ProcedureParameters = procedureParameters,
					GenericType = typeof(T)
				};
			}
			catch (SqlException ex)
			{
				throw new DatabaseException("GetItems", ex)
				{
					CommandText = commandText,
					ProcedureParameters = procedureParameters,
					GenericType = typeof(T)
				};
			}
			finally
			{
				if (closeConn && conn != null) conn.Dispose();
			}
		}

		///<exception cref="ArgumentNullException"><paramref name="reader"/> is <see langword="null" />.</exception>
		///<exception cref="ArgumentNullException"><paramref name="typeFactory"/> is <see langword="null" />.</exception>
		public IList<T> GetItems<T>(SqlDataReader reader, Func<T> typeFactory)
		{
			if (reader == null) throw new ArgumentNullException("reader");
			if (typeFactory == null) throw new ArgumentNullException("typeFactory");

			var type = typeof(T);
			var list = new List<T>();

			while (reader.Read())
			{
				var item = typeFactory();
				FillEntity(reader, item, type);
				list.Add(item);
			}

			return list;
		}

		///<summary>
		/// Provede prikaz typu: create,update,delete a pokud je mozno i provadi return valuu.
		///</summary>
		/// <param name="commandText">Prikaz, ktery chceme spustit na databazovem serveru.</param>
		/// <param name="procedureParameters">Parametry predavane prikazu pri spusteni.</param>
		/// <returns>Vraci se navratova hodnota z prikazu.</returns>
		/// <exception cref="DatabaseException">Occured exception during database operation.</exception>
		public object CRUD(string commandText, SqlParameter[] procedureParameters)
		{
			return CRUD(null, commandText, procedureParameters);
		}

		/// <summary>
		/// Provede prikaz typu: create,update,delete a pokud je mozno i provadi return valuu.
		///</summary>
		/// <param name="transaction">Transakce potrebna k tomu, aby se prikaz provedl ve stejné transakci jako ostatní prikazy, které ji používají.</param>
		/// <param name="commandText">Prikaz, ktery chceme spustit na databazovem serveru.</param>
		/// <param name="procedureParameters">Parametry predavane prikazu pri spusteni.</param>
		/// <returns>Vraci se navratova hodnota z prikazu.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="commandText"/> is <c>null</c>.</exception>
		/// <exception cref="DatabaseException">Occured exception during database operation.</exception>
		public object CRUD(DalTransaction transaction, string commandText, SqlParameter[] procedureParameters)
		{
			SqlConnection conn = null;
			bool closeConnection = true;
			try
			{
				conn = GetConnection(transaction, out closeConnection);

				var myCommand = CreateProcedureCommand(conn, commandText, procedureParameters);
				var retVal = myCommand.CreateParameter();
				retVal.Direction = ParameterDirection.ReturnValue;
				myCommand.Parameters.Add(retVal);
				if (transaction != null) myCommand.Transaction = transaction.Transaction;
				if (closeConnection) conn.Open();
				myCommand.ExecuteNonQuery();
				return retVal.Value;
			}
			catch (InvalidOperationException ex)
			{
				throw new DatabaseException("CRUD", ex)
				{
					CommandText = commandText,
					ProcedureParameters = procedureParameters
				};
			}
			catch (SqlException ex)
			{
				throw new DatabaseException("CRUD", ex)
				{
					CommandText = commandText,
					ProcedureParameters = procedureParameters
				};
			}
			finally
			{
				if (closeConnection && conn != null) conn.Dispose();
			}
		}

		///<summary>
		/// Provede prikaz typu: create,update,delete a pokud je mozno i provadi return valuu.
		///</summary>
		/// <param name="commandText">Prikaz, ktery chceme spustit na databazovem serveru.</param>
		/// <returns>Vraci se navratova hodnota z prikazu.</returns>
		public object CRUD(string commandText)
		{
			return CRUD(null, commandText);
		}

		///<summary>
		/// Provede prikaz typu: create,update,delete a pokud je mozno i provadi return valuu.
		///</summary>
		/// <param name="transaction">Transakce potrebna k tomu, aby se prikaz provedl ve stejné transakci jako ostatní prikazy, které ji používají.</param>
		/// <param name="commandText">Prikaz, ktery chceme spustit na databazovem serveru.</param>
		/// <returns>Vraci se navratova hodnota z prikazu.</returns>
		/// <exception cref="DatabaseException">Occured exception during database operation.</exception>
		public object CRUD(DalTransaction transaction, string commandText)
		{
			SqlConnection conn = null;
			bool closeConnection = true;

			try
			{
				conn = GetConnection(transaction, out closeConnection);
				var cmd = conn.CreateCommand();
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.CommandText = commandText;
				var retVal = cmd.CreateParameter();
				retVal.Direction = ParameterDirection.ReturnValue;
				cmd.Parameters.Add(retVal);
				if (transaction != null) cmd.Transaction = transaction.Transaction;
				if (closeConnection) conn.Open();
				cmd.ExecuteNonQuery();
				return retVal.Value;
			}
			catch (InvalidOperationException ex)
			{
				throw new DatabaseException("CRUD", ex)
				{
					CommandText = commandText
				};
			}
			catch (SqlException ex)
			{
				throw new DatabaseException("CRUD", ex)
				{
					CommandText = commandText
				};
			}
			finally
			{
				if (closeConnection && conn != null) conn.Dispose();
			}
		}

		/// <exception cref="DatabaseException">Occured exception during database operation.</exception>
		public SqlDataReader GetReader(string commandText)
		{
			return GetReader(null, commandText);
		}

		/// <exception cref="DatabaseException">Occured exception during database operation.</exception>
		public SqlDataReader GetReader(DalTransaction transaction, string commandText)
		{
			SqlConnection conn = null;
			bool closeConn = true;

			try
			{
				conn = GetConnection(transaction, out closeConn);
				var cmd = conn.CreateCommand();
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.CommandText = commandText;
				if (transaction != null) cmd.Transaction = transaction.Transaction;
				if (closeConn)
				{
					conn.Open();
					return cmd.ExecuteReader(CommandBehavior.CloseConnection);
				}
				else
				{
					return cmd.ExecuteReader();
				}
			}
			catch (InvalidOperationException ex)
			{
				if (closeConn && conn != null) conn.Dispose();
				throw new DatabaseException("GetReader", ex)
				{
					CommandText = commandText
				};
			}
			catch (SqlException ex)
			{
				if (closeConn && conn != null) conn.Dispose();
				throw new DatabaseException("GetReader", ex)
				{
					CommandText = commandText
				};
			}
			catch
			{
				if (closeConn && conn != null) conn.Dispose();
				throw;
			}
		}

		///<exception cref="DatabaseException">Occured exception.</exception>
		public object ExecuteReader(string commandText, SqlParameter[] procedureParameters, Action<SqlDataReader> action)
		{
			return ExecuteReader(null, commandText, procedureParameters, action);
		}

		///<exception cref="DatabaseException">Occured exception.</exception>
		/// <exception cref="ArgumentNullException"><paramref name="commandText" /> is <see langword="null" />.</exception>
		public object ExecuteReader(DalTransaction transaction, string commandText, SqlParameter[] procedureParameters, Action<SqlDataReader> action)
		{
			SqlConnection conn = null;
			bool closeConn = true;
			try
			{
				conn = GetConnection(transaction, out closeConn);

				var myCommand = CreateProcedureCommand(conn, commandText, procedureParameters);
				var retVal = new SqlParameter("@ReturnValue", SqlDbType.Int) { Direction = ParameterDirection.ReturnValue };
				myCommand.Parameters.Add(retVal);

				if (transaction != null) myCommand.Transaction = transaction.Transaction;

				if (closeConn)
				{
					conn.Open();

					// CloseConnection closes the owned connection when the reader is disposed, so
					// success needs no finally block.
					using (var myReader = myCommand.ExecuteReader(CommandBehavior.CloseConnection))
					{
						action(myReader);
					}
				}
				else
				{
					using (var myReader = myCommand.ExecuteReader())
					{
						action(myReader);
					}
				}

				return retVal.Value;
			}
			catch (InvalidOperationException ex)
			{
				if (closeConn && conn != null) conn.Dispose();
				throw new DatabaseException("GetReader", ex)
				{
					CommandText = commandText,
					ProcedureParameters = procedureParameters
				};
			}
			catch (SqlException ex)
			{
				if (closeConn && conn != null) conn.Dispose();
				throw new DatabaseException("ExecuteReader", ex)
				{
					CommandText = commandText,
					ProcedureParameters = procedureParameters
				};
			}
			catch
			{
				if (closeConn && conn != null) conn.Dispose();
				throw;
			}
		}

		///<exception cref="DatabaseException">Occured exception.</exception>
		public object GetScalar(string commandText)
		{
			return GetScalar(null, commandText);
		}

		///<exception cref="DatabaseException">Occured exception.</exception>
		public object GetScalar(DalTransaction transaction, string commandText)
		{
			SqlConnection conn = null;
			bool closeConn = true;

			try
			{
				conn = GetConnection(transaction, out closeConn);

				SqlCommand myCommand = conn.CreateCommand();
				myCommand.CommandText = commandText;
				if (transaction != null) myCommand.Transaction = transaction.Transaction;
				if (closeConn) conn.Open();
				return myCommand.ExecuteScalar();
			}
			catch (InvalidOperationException ex)
			{
				throw new DatabaseException("GetScalar", ex)
				{
					CommandText = commandText
				};
			}
			catch (SqlException ex)
			{
				throw new DatabaseException("GetScalar", ex)
				{
					CommandText = commandText
				};
			}
			finally
			{
				if (closeConn && conn != null) conn.Dispose();
			}
		}

		///<exception cref="DatabaseException">Occured exception.</exception>
		public object GetScalar(string commandText, SqlParameter[] procedureParameters)
		{
			return GetScalar(null, commandText, procedureParameters);
		}

		///<exception cref="DatabaseException">Occured exception.</exception>
		public object GetScalar(DalTransaction transaction, string commandText, SqlParameter[] procedureParameters)
		{
			SqlConnection conn = null;
			bool closeConn = true;

			try
			{
				conn = GetConnection(transaction, out closeConn);

				var myCommand = CreateProcedureCommand(conn, commandText, procedureParameters);
				if (transaction != null) myCommand.Transaction = transaction.Transaction;
				if (closeConn) conn.Open();
				return myCommand.ExecuteScalar();
			}
			catch (InvalidOperationException ex)
			{
				throw new DatabaseException("GetScalar", ex)
				{
					CommandText = commandText,
					ProcedureParameters = procedureParameters
				};
			}
			catch (SqlException ex)
			{
				throw new DatabaseException("GetScalar", ex)
				{
					CommandText = commandText,
					ProcedureParameters = procedureParameters
				};
			}
			finally
			{
				if (closeConn && conn != null) conn.Dispose();
			}
		}

		/// <summary>
		/// Spusti prikaz pres databazi (pomoci ADO.NET).
		/// </summary>
		/// <param name="commandText">Prikaz, ktery chceme spustit na databazovem serveru.</param>
		/// <returns></returns>
		/// <exception cref="DatabaseException">Occured exception during database operation.</exception>
		public DataSet GetDataset(string commandText)
		{
			// Always uses the configured dbConnection, ignoring the settings. The adapter opens
			// and closes the connection itself.
			using (var conn = Database.GetConnection())
			{
				SqlCommand myCommand = conn.CreateCommand();
				myCommand.CommandType = CommandType.StoredProcedure;
				myCommand.CommandText = commandText;

				var adapter = new SqlDataAdapter(myCommand);
				var set = new DataSet();
				try
				{
					adapter.Fill(set);
					return set;
				}
				catch (InvalidOperationException ex)
				{
					throw new DatabaseException("GetDataset", ex)
					{
						CommandText = commandText
					};
				}
				catch (SqlException ex)
				{
					throw new DatabaseException("GetDataset", ex)
					{
						CommandText = commandText
					};
				}
			}
		}

		public DataSet GetDataset(string commandText, SqlParameter[] procedureParameters)
		{
			using (var conn = Database.GetConnection())
			{
				SqlCommand myCommand = CreateProcedureCommand(conn, commandText, procedureParameters);
				
				var adapter = new SqlDataAdapter(myCommand);

				var set = new DataSet();
				try
				{
					adapter.Fill(set);
					return set;
				}
				catch (InvalidOperationException ex)
				{
					throw new DatabaseException("GetReader", ex)
					{
						CommandText = commandText,
						ProcedureParameters = procedureParameters
					};
				}
				catch (SqlException ex)
				{
					throw new DatabaseException("GetDataset", ex)
					{
						CommandText = commandText,
						ProcedureParameters = procedureParameters
					};
				}
			}
		}

		///<exception cref="DatabaseException">Occured exception.</exception>
		public DataTable GetDatatable(string commandText)
		{
			using (var conn = Database.GetConnection())
			{
				var myCommand = conn.CreateCommand();
				myCommand.CommandType = CommandType.StoredProcedure;
				myCommand.CommandText = commandText;

				var adapter = new SqlDataAdapter(myCommand);
				var datatable = new DataTable();
				try
				{
					adapter.Fill(datatable);
					return datatable;
				}
				catch (InvalidOperationException ex)
				{
					throw new DatabaseException("GetDatatable", ex)
					{
						CommandText = commandText
					};
				}
				catch (SqlException ex)
				{
					throw new DatabaseException("GetDatatable", ex)
					{
						CommandText = commandText
					};
				}
			}
		}

		///<exception cref="DatabaseException">Occured exception.</exception>
		public DataTable GetDatatable(string commandText, SqlParameter[] procedureParameters)
		{
			return GetDatatable(null, commandText, procedureParameters);
		}

		///<exception cref="DatabaseException">Occured exception.</exception>
		///<exception cref="DatabaseException">Occured exception during database operation.</exception>
		public DataTable GetDatatable(DalTransaction transaction, string commandText, SqlParameter[] procedureParameters)
		{
			// The transaction is assigned before Fill because a command on a connection with an
			// open transaction must carry it.
			SqlConnection conn = null;
			bool closeConn = true;
			try
			{
				conn = GetConnection(transaction, out closeConn);

				var myCommand = CreateProcedureCommand(conn, commandText, procedureParameters);
				var adapter = new SqlDataAdapter(myCommand);
				var datatable = new DataTable();

				if (transaction != null) myCommand.Transaction = transaction.Transaction;
				if (closeConn) conn.Open();

				adapter.Fill(datatable);
				return datatable;
			}
			catch (InvalidOperationException ex)
			{
				throw new DatabaseException("GetReader", ex)
				{
					CommandText = commandText,
					ProcedureParameters = procedureParameters
				};
			}
			catch (SqlException ex)
			{
				throw new DatabaseException("GetDatatable", ex)
				{
					CommandText = commandText,
					ProcedureParameters = procedureParameters
				};
			}
			finally
			{
				if (closeConn && conn != null) conn.Dispose();
			}
		}

		/// <summary>
		/// Target and value are cast inside the emitted code, so a type mismatch throws
		/// InvalidCastException.
		/// </summary>
		public delegate void GenericSetter(Object target, Object value);
	}
}
