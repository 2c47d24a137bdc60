using System;

namespace MySqlRequester
{
	///<summary>
	///Добавляет в атрибуты класса название таблицы в базе данных 
	///</summary>
	///<param name="name">Название таблицы в БД</param>
	public class SqlNames : Attribute
	{
		/// <summary>
		/// Attribute holding the database table name for the decorated class; GetName returns it.
		/// </summary>
		public SqlNames(string name)
		{
			_sqlName = name;
		}

		//Получения названия таблицы в базе данных
		public string GetName()
		{
			return _sqlName;
		}

		private string _sqlName;
	}
}
