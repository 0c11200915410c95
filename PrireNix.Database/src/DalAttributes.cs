/*
 * Marker attributes read by reflection: marked writable properties are filled from reader columns
 * with the same name, and ColumnsSource makes a class use another type's column list.
 */
using System;

namespace PrireNix.Database
{
	[AttributeUsage(AttributeTargets.Property)]
	public class ColumnAttribute : Attribute
	{
		public ColumnAttribute()
		{
		}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public class ColumnsSource : Attribute
	{
		///<exception cref="ArgumentNullException">sourceType is null</exception>
		public ColumnsSource(Type sourceType)
		{
			if (sourceType == null) throw new ArgumentNullException("sourceType");
			SourceType = sourceType;
		}

		/// <summary>
		/// The public setter bypasses the constructor's null check.
		/// </summary>
		public Type SourceType { get; set; }
	}
}
