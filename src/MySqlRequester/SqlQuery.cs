using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MySqlRequester
{
	public class SqlQuery : IDisposable
	{
		/// <summary>
		/// Создает новый запрос к базе данных
		/// </summary>
		/// <param name="table">Таблица в БД</param>
		public SqlQuery(Type table)
		{
			Table = table;
			CondAnd = new List<string>();
			CondOr = new List<string>();
			Descending = "";
			Order = "";
			Fields = new List<string>();
		}

		/// <summary>
		/// Условия для левой части запроса
		/// </summary>
		public List<string> CondAnd { get; set; }

		/// <summary>
		/// Условия для правой части запроса
		/// </summary>
		public List<string> CondOr { get; set; }

		/// <summary>
		/// Таблица в БД
		/// </summary>
		public Type Table { get; set; }

		/// <summary>
		/// Поле для обратной сортировки
		/// </summary>
		public string Descending { get; set; }

		public void Dispose()
		{
			// After Dispose the condition lists are null, so And and Or throw.
			Table = null;
			CondAnd = null;
			CondOr = null;
		}

		public void And(string s)
		{
			CondAnd.Add(SetLike(s));
		}

		public void Or(string s)
		{
			CondOr.Add(SetLike(s));
		}

		private string SetLike(string s)
		{
			// Only conditions with a spaced tilde are rewritten, and every tilde becomes LIKE:
			// "name ~ 'ab'" gives "name LIKE '%ab%'".
			if (s.Contains(" ~ "))
			{
				s = s.Replace("~", "LIKE");
				Regex rg = new Regex("'");
				s = rg.Replace(s, "'%", 1);
				// The +1 starts the second search past the opening quote, so the closing quote
				// receives "%'". A string without quotes is left unchanged.
				var startIndex = s.IndexOf("'%", StringComparison.Ordinal) + 1;
				s = rg.Replace(s, "%'", 1, startIndex);
			}

			return s;
		}

		/// <summary>
		/// Обратная сортировка по полю
		/// </summary>
		/// <param name="field">Название поля</param>
		public void OrderByDescending(string field)
		{
			// The sort fields exclude each other, so the last OrderBy or OrderByDescending call
			// wins.
			Descending = field;
			Order = "";
		}

		/// <summary>
		/// Положительная сортировка по полю
		/// </summary>
		/// <param name="field">Названия поля</param>
		public void OrderBy(string field)
		{
			Order = field;
			Descending = "";
		}

		/// <summary>
		/// Поле для положительной сортировки
		/// </summary>
		public string Order { get; set; }

		/// <summary>
		/// Пропуск начала выборки
		/// </summary>
		/// <param name="sk">Количество пропущенных записей</param>
		public void Skip(int sk)
		{
			Skiped = sk;
		}

		/// <summary>
		/// Ограничение выборки
		/// </summary>
		/// <param name="t">Количество выбираемых записей</param>
		public void Take(int t)
		{
			Taked = t;
		}

		/// <summary>
		/// Количество выбираемых записей
		/// </summary>
		public int Taked { get; set; }

		/// <summary>
		/// Количество пропущенных записей
		/// </summary>
		public int Skiped { get; set; }

		/// <summary>
		/// Добавление поля для выборки
		/// </summary>
		/// <param name="name">Название поля</param>
		public void Field(string name)
		{
			Fields.Add(name);
		}

		/// <summary>
		/// Список полей для выборки
		/// </summary>
		public List<string> Fields { get; set; }
	}
}
