using System.Data;
using System.Reflection;

namespace PrireNix.Database {
	/// <summary>
	/// Implemented by entities that fill some properties themselves; the bool result tells the
	/// filler whether this property was handled.
	/// </summary>
	public interface IDalEntity {
		/// <summary>
		/// Vyplní danou property daty z daneho db readeru
		/// </summary>
		bool FillColumn(PropertyInfo property, IDataReader reader);
	}
}
