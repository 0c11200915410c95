/*
 * Defines a serializable exception for database failures that, besides the message and inner
 * exception, can carry the SQL command text, its parameters and a type, and adds each of them to
 * ToString only when it is set.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.Serialization;

namespace PrireNix.Database {
	[Serializable]
	public class DatabaseException : ApplicationException {
		public String CommandText { get; set; }

		public SqlParameter[] ProcedureParameters { get; set; }

		public Type GenericType { get; set; }

		public DatabaseException() {}
		public DatabaseException(String message) : base(message) {}

		public DatabaseException(Exception inner)
			: base("", inner) {}

		public DatabaseException(String message, Exception inner) : base(message, inner) {}

		protected DatabaseException(SerializationInfo info, StreamingContext context)
			: base(info, context) {}

		public override string ToString() {
			var s = Message + "\n" + (InnerException != null ? InnerException.ToString() : "");
			if(CommandText != null) {
				s += "\n\nCommandText: " + CommandText;
			}
			if(ProcedureParameters != null && ProcedureParameters.Length > 0) {
				// Parameters print as name: value joined by commas, so @id with 5 and @name with x
				// give "@id: 5, @name: x".
				var parameters = string.Join(", ", ProcedureParameters.Select(p => string.Format("{0}: {1}", p.ParameterName, p.Value))); 
				s += "\n\nParameters: " + parameters; 
			}
			if(GenericType != null) {
				s += "\n\nGenericType: " + GenericType;
			}
			return s;
		}
	}
}
