/*
 * Record carries one loaded row's ID, table name and compared values, and Column names each
 * compared field with its type.
 */
using System;
using System.Collections;

namespace DupRemove
{
	public class Record
	{
		public int ID;
		public bool Duplicate;
		public string Table;
		/// <summary>
		/// Values are stored in the order of the columns list, so index i lines up between any two
		/// records being compared.
		/// </summary>
		public ArrayList ColumnValues;

		public Record()
		{
			ColumnValues = new ArrayList();
		}
	}


	public class Column
	{
		public string Name;
		public Type DataType;
		public Column(string sName, Type type)
		{
			Name = sName;
			DataType = type;
		}
		public Column(string sName)
		{
			Name = sName;
		}
	}
}
