using System;
using System.Data;
using System.Data.SqlClient;

namespace PrireNix.Database
{
	/// <summary>
	/// Wraps a SqlTransaction. Disposing without Commit rolls back, so the usual pattern is to use
	/// it in a using block and call Commit as the last step.
	/// </summary>
	public class DalTransaction : IDisposable
	{
		public bool Disposed
		{
			get { return _disposed; }
		}

		/// <summary>
		/// State moves from Begin to Committed or Rollbacked only once; later Commit or Rollback
		/// calls do nothing.
		/// </summary>
		public enum TransactionState { Committed, Rollbacked, Begin }
		private TransactionState _transactionState;

		public TransactionState State
		{
			get { return _transactionState; }
		}

		private bool _disposed;
		/// <summary>
		/// True only when this instance opened the connection itself, and then disposing also
		/// disposes the connection.
		/// </summary>
		private readonly bool _closeConnection;

		public SqlConnection Connection
		{
			get { return _connection; }
		}

		public SqlTransaction Transaction
		{
			get { return _transaction; }
		}

		private readonly SqlConnection _connection;
		private readonly SqlTransaction _transaction;

		///<exception cref="ArgumentNullException">transaction is null</exception>
		protected DalTransaction(SqlTransaction transaction, bool closeConnection)
		{
			if (transaction == null) throw new ArgumentNullException("transaction");

			_transaction = transaction;
			_connection = transaction.Connection;
			_closeConnection = closeConnection;
			_transactionState = TransactionState.Begin;
		}

		///<summary>
		/// Spusti novou transakci na novem pripojeni do vychozi databaze.
		///</summary>
		public static DalTransaction Begin()
		{
			return Begin(IsolationLevel.ReadCommitted);
		}

		///<summary>
		/// Spusti novou transakci na novem pripojeni do vychozi databaze.
		///</summary>
		/// <param name="isolationLevel">Uroven izolace transakce.</param>
		public static DalTransaction Begin(IsolationLevel isolationLevel)
		{
			// Opens a new connection to the configured dbConnection, which this transaction owns
			// and closes on Dispose, or at once when the transaction cannot be started.
			var connection = Database.GetConnection();
			try
			{
				connection.Open();
				var transaction = connection.BeginTransaction(isolationLevel);
				return new DalTransaction(transaction, true);
			}
			catch
			{
				connection.Dispose();
				throw;
			}
		}

		///<summary>
		/// Spusti novou transakci z predaneho pripojeni.
		///</summary>
		/// <param name="connection">Pripojeni z ktereho chceme spustit novou transakci.</param>
		///<exception cref="DalTransactionException">connection is closed</exception>
		public static DalTransaction Begin(SqlConnection connection)
		{
			return Begin(connection, IsolationLevel.ReadCommitted);
		}

		///<summary>
		/// Spusti novou transakci z predaneho pripojeni.
		///</summary>
		/// <param name="connection">Pripojeni z ktereho chceme spustit novou transakci.</param>
		/// <param name="isolationLevel">Uroven izolace transakce.</param>
		///<exception cref="DalTransactionException">connection is closed</exception>
		public static DalTransaction Begin(SqlConnection connection, IsolationLevel isolationLevel)
		{
			// The caller keeps ownership of the connection, which must already be open.
			if (connection.State != ConnectionState.Open)
			{
				throw new DalTransactionException("Pripojeni do databaze neni otevrene!");
			}

			var transaction = connection.BeginTransaction(isolationLevel);
			return new DalTransaction(transaction, false);
		}

		///<summary>
		/// Vytvori se prikaz. (S naplnenou transakci).
		///</summary>
		public IDbCommand CreateCommand()
		{
			var cmd = _connection.CreateCommand();
			cmd.Transaction = _transaction;
			return cmd;
		}

		/// <summary>
		/// Potvrdí provedené změny transakce a uvolní prostředky, které transakce používala.
		/// </summary>
		/// <exception cref="SqlException">
		/// Transakci nelze potvrdit.Je při pokusu o potvrzení transakce nastane
		/// chyba na straně serveru nebo je transakce ve vnitřním stavu. Odkaz Metoda
		/// je nadbytečná a nedělá nic.
		/// </exception>
		public void Commit()
		{
			if (_transactionState == TransactionState.Begin)
			{
				_transaction.Commit();
				_transactionState = TransactionState.Committed;
			}
		}

		/// <summary>
		/// Vrátí transakci do dřívějšího stavu.
		/// </summary>
		/// <exception cref="InvalidOperationException">
		/// Transakce nelze vrátit zpět.
		/// </exception>
		public void Rollback()
		{
			if (_transactionState == TransactionState.Begin)
			{
				_transaction.Rollback();
				_transactionState = TransactionState.Rollbacked;
			}
		}

		/// <summary>
		/// Releases the resources used by this instance.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Releases the unmanaged resources used by the command and optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
		/// <exception cref="SqlException">
		/// Transakci nelze potvrdit. Obecna příčina: Při pokusu o potvrzení transakce je nastane
		/// chyba na straně serveru nebo je transakce ve vnitřním stavu. Odkaz Metoda je nadbytečná a nedělá nic.
		/// </exception>
		/// <exception cref="InvalidOperationException">
		/// Transakce nelze vrátit zpět.
		/// </exception>
		private void Dispose(bool disposing)
		{
			// The rollback is attempted only when disposing, never from the finalizer, since the
			// managed connection may already be finalized then.
			if (_disposed) return;

			if (disposing)
			{
				try
				{
					if (_transactionState == TransactionState.Begin)
					{
						_transaction.Rollback();
						_transactionState = TransactionState.Rollbacked;
					}
				}
				finally
				{
					// Runs even if the rollback throws, so an owned connection is not leaked.
					if (_closeConnection && _connection.State != ConnectionState.Closed)
					{
						_connection.Dispose();
					}
				}
			}

			_disposed = true;
		}

		~DalTransaction()
		{
			Dispose(false);
		}
	}

	///<summary>
	/// Transakce na databazi.
	///</summary>
	[Serializable]
	public class DalTransactionException : ApplicationException
	{
		///<summary>
		/// Vyvola se exception.
		///</summary>
		public DalTransactionException()
		{
		}

		///<summary>
		/// Vyvola se exception.
		///</summary>
		///<param name="message">Predana hlaska.</param>
		public DalTransactionException(string message)
			: base(message)
		{
		}

		protected DalTransactionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
		}
	}
}
