using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace MySqlRequester
{
	/// <summary>
	/// Maps a class marked with SqlNames to a table and its SqlNames properties to columns. Each
	/// call opens its own connection, and a failing command is reported through GetError instead of
	/// being thrown.
	/// </summary>
	public class MySqlEngine
	{

		#region Fields

		private readonly string _connectionString;

		#endregion

		#region Events

		/// <summary>
		/// Receives the exception message. Select, Count and Delete then return an empty list or 0.
		/// </summary>
		public event EventHandler<string> GetError;

		#endregion

		#region Constructors

		public MySqlEngine(string connectionString)
		{
			_connectionString = connectionString;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Инициализирует новый запрос к базе данных
		/// </summary>
		/// <param name="obj">Тип - таблица базы данных</param>
		public SqlQuery OpenQuery(Type obj)
		{
			return new SqlQuery(obj);
		}

		/// <summary>
		/// Собирает запрос к базе данных
		/// </summary>
		/// <param name="q">SqlQuery - запрос к базе</param>
		/// <param name="fields">DataBase output field name, Class field name</param>
		private static string QueryString(SqlQuery q, out Dictionary<string, string> fields)
		{
			var tableProperties = q.Table.GetProperties();

			//Получение данных о полях таблицы, в виде название из базы данных и название в классе
			fields = new Dictionary<string, string>();
			foreach (var tableProperty in tableProperties)
			{
				var attribute = (SqlNames)Attribute.GetCustomAttribute(tableProperty, typeof(SqlNames));
				if (attribute != null)
				{
					// Two properties with the same column name make Add throw.
					fields.Add(attribute.GetName(), tableProperty.Name);
				}
			}

			//Формирование левого условия запроса
			q.CondAnd = q.CondAnd.Distinct().ToList();

			//Замена полей класса на названия полей таблицы в таблице
			for (var i = 0; i < q.CondAnd.Count; i++)
				foreach (var field in fields)
				{
					// A property name is rewritten only when it is followed by a space or '=' and
					// its first occurrence starts the condition or follows '('. "Year > 1970"
					// becomes "year > 1970", but "1970 < Year" stays as it is.
					if (q.CondAnd[i].Contains(field.Value + " ") || q.CondAnd[i].Contains(field.Value + "="))
					{
						var index = q.CondAnd[i].IndexOf(field.Value);
						if (index == 0 || (index > 0 && q.CondAnd[i][index - 1] == '('))
							q.CondAnd[i] = ReplaceWord(q.CondAnd[i], field.Value, field.Key);
					}
				}

			q.CondOr = q.CondOr.Distinct().ToList();
			//Замена полей класса на названия полей таблицы в таблице
			for (var i = 0; i < q.CondOr.Count; i++)
				foreach (var field in fields)
				{
					// Or conditions use a looser test: the first occurrence must be at position 0
					// or just after a leading '('.
					if (q.CondOr[i].Contains(field.Value))
					{
						var index = q.CondOr[i].IndexOf(field.Value);
						if (index == 0 || (index == 1 && q.CondOr[i][0] == '('))
							q.CondOr[i] = ReplaceWord(q.CondOr[i], field.Value, field.Key);
					}
				}

			var qs = new StringBuilder();

			StringBuilder left = null;
			if (q.CondAnd.Count > 0)
			{
				left = new StringBuilder();
				left.Append("(");
				foreach (var cond in q.CondAnd)
				{
					left.Append(cond);
					// This compares strings, so only the true last condition matches once the
					// Distinct above has run.
					if (q.CondAnd.Last() != cond)
						left.Append(" AND ");
				}
				left.Append(")");
			}

			//Формирование правого условия запроса
			StringBuilder right = null;
			if (q.CondOr.Count > 0)
			{
				right = new StringBuilder();
				right.Append("(");
				foreach (var cond in q.CondOr)
				{
					right.Append(cond);
					if (q.CondOr.Last() != cond)
						right.Append(" OR ");
				}
				right.Append(")");
			}

			//Добавление условий в запрос
			if (left != null || right != null)
				qs.Append(" WHERE ");
			if (left != null)
			{
				qs.Append(left);
				if (right != null)
					qs.Append(" AND ");
			}
			if (right != null)
				qs.Append(right);

			//Замена полей класса на названия полей таблицы в сортировке, иное название остаётся как есть
			q.Descending = fields.FirstOrDefault(f => f.Value == q.Descending).Key ?? q.Descending;
			q.Order = fields.FirstOrDefault(f => f.Value == q.Order).Key ?? q.Order;

			//Добавление отрицательного сортировка в запрос
			if (q.Descending != "")
				qs.Append($" ORDER BY {q.Descending} DESC");

			//Добавление положительной сортировки в запрос
			if (q.Order != "")
				qs.Append($" ORDER BY {q.Order}");

			//Добавление условия по ограничению выборки данных
			if (q.Taked > 0)
				qs.Append($" LIMIT {q.Taked} OFFSET {q.Skiped}");

			//Получение данных о конечных полей выборки
			fields.Clear();
			foreach (var tableProperty in tableProperties)
			{
				if (q.Fields.Count <= 0 || q.Fields.Contains(tableProperty.Name))
				{
					var attribute = (SqlNames)Attribute.GetCustomAttribute(tableProperty, typeof(SqlNames));
					if (attribute != null)
					{
						fields.Add(attribute.GetName(), tableProperty.Name);
					}
				}
			}

			//Возвращение готового запроса
			return ReplaceWord(ReplaceWord(qs.ToString(), "true", "1"), "false", "0");
		}

		/// <summary>
		/// Reverse lookup from property name to column name. Returns "" when no property matches.
		/// </summary>
		private string GetKey(Dictionary<string, string> dic, string value)
		{
			foreach (var keyValuePair in dic)
			{
				if (keyValuePair.Value == value)
					return keyValuePair.Key;
			}
			return "";
		}

		/// <summary>
		/// Заменяет слово целиком, кроме вхождений внутри строк в кавычках
		/// </summary>
		private static string ReplaceWord(string s, string word, string replacement)
		{
			// Quoted strings are matched first and returned unchanged. \b keeps "Year" from
			// touching "YearRead". ("Title = 'The Title'", "Title", "book_title") gives
			// "book_title = 'The Title'".
			return Regex.Replace(s, $@"'[^']*'|\b{Regex.Escape(word)}\b", m => m.Value[0] == '\'' ? m.Value : replacement);
		}

		/// <summary>
		/// A null query selects every row. Exactly one chosen field goes to SelectOne, where T is
		/// that column's type instead of the table class.
		/// </summary>
		public List<T> Select<T>(SqlQuery q = null)
		{
			if (q == null)
				q = new SqlQuery(typeof(T));

			if (q.Fields.Count == 1)
				return SelectOne<T>(q);

			var items = new List<T>();

			//Получение названия таблицы
			var attr = (SqlNames)Attribute.GetCustomAttributes(q.Table)[0];

			//Инициализация запроса
			var qs = new StringBuilder();
			qs.Append($"SET NAMES utf8; SELECT * FROM {attr.GetName()}");

			//Сборка условий запроса
			var res = qs.Append(QueryString(q, out var fields)).ToString();

			//Сборка полей в запросе
			if (q.Fields.Count > 0)
			{
				var fieldsQ = new StringBuilder();
				foreach (var field in q.Fields)
				{
					fieldsQ.Append(GetKey(fields, field));
					fieldsQ.Append(", ");
				}

				fieldsQ.Remove(fieldsQ.Length - 1, 1);
				res.Replace("*", fieldsQ.ToString());
			}

			try
			{
				using (var con = new MySqlConnection(_connectionString))
				{
					//Формирование запроса
					var cmd = new MySqlCommand(res, con);
					con.Open();
					var reader = cmd.ExecuteReader();

					//Выборка данных по запросу
					while (reader.Read())
					{
						//Создание нового объекта
						var item = q.Table.GetConstructors().FirstOrDefault().Invoke(null);

						foreach (var field in fields.Keys)
						{
							object value = reader[field];
							// NULL columns (DBNull prints as "") and empty strings are skipped, so
							// the property keeps its default, e.g. null for Author.
							if (value.ToString() == "")
								continue;
							var classProperty = item.GetType().GetProperty(fields[field]);

							//В случае несовподении типов данных происходит их приведение
							if (classProperty.GetValue(item) != null)
							{
								if (classProperty.GetValue(item).GetType() == typeof(bool) &&
								    value.GetType() == typeof(sbyte))
								{
									classProperty.SetValue(item, (sbyte)value == 1);
									continue;
								}
								if (classProperty.GetValue(item).GetType() == typeof(Int32) &&
								    value.GetType() == typeof(sbyte))
								{
									classProperty.SetValue(item, value);
									continue;
								}
							}

							classProperty.SetValue(item, value);
						}

						//Добавление данных в возвращаемый объект
						items.Add((T)item);
					}
					reader.Close();
					con.Close();
				}
			}
			catch (Exception e)
			{
				GetError?.Invoke(this, e.Message);
			}

			//Возвращение результатов запроса в виде списка объектов
			return items;
		}

		/// <summary>
		/// Returns the single chosen column as a list of T.
		/// </summary>
		private List<T> SelectOne<T>(SqlQuery q)
		{
			var items = new List<T>();

			//Получение названия таблицы
			var attr = (SqlNames)Attribute.GetCustomAttributes(q.Table)[0];

			//Инициализация запроса
			var qs = new StringBuilder();
			qs.Append($"SET NAMES utf8; SELECT * FROM {attr.GetName()}");

			//Сборка условий запроса
			var res = qs.Append(QueryString(q, out var fields)).ToString();

			// Only the first '*' is replaced, so a condition such as "year * 2 > 3950" keeps its
			// '*'.
			res = new Regex(@"\*").Replace(res, GetKey(fields, q.Fields[0]), 1);

			try
			{
				using (var con = new MySqlConnection(_connectionString))
				{
					//Формирование запроса
					var cmd = new MySqlCommand(res, con);
					con.Open();
					var reader = cmd.ExecuteReader();

					while (reader.Read())
					{
						object value = reader[0];
						// NULL becomes default(T). Any other value is cast directly, so T must
						// match the type the reader returns.
						items.Add(value is DBNull ? default : (T)value);
					}

					reader.Close();
					con.Close();
				}
			}
			catch (Exception e)
			{
				GetError?.Invoke(this, e.Message);
			}

			//Возвращение результатов запроса в виде списка полей
			return items;
		}

		/// <summary>
		/// Подсчитывает количество элементов по запросу
		/// </summary>
		/// <param name="q">Запрос к базе данных</param>
		public int Count(SqlQuery q)
		{
			try
			{
				//Получение названия таблицы
				var attr = (SqlNames)Attribute.GetCustomAttributes(q.Table)[0];

				//Инициализация запроса
				var qs = new StringBuilder();
				qs.Append($"SELECT COUNT(*) FROM {attr.GetName()}");

				//Сборка условий запроса, без ограничения выборки: считаются все записи по условиям
				var taked = q.Taked;
				q.Taked = 0;
				var res = qs.Append(QueryString(q, out _)).ToString();
				q.Taked = taked;

				int result;
				using (var con = new MySqlConnection(_connectionString))
				{
					//Формирование запроса
					var cmd = new MySqlCommand(res, con);
					con.Open();
					//Получения результата выполнения запроса
					result = Convert.ToInt32(cmd.ExecuteScalar());
					con.Close();
				}
				return result;
			}
			catch (Exception e)
			{
				GetError?.Invoke(this, e.Message);
			}

			return 0;
		}

		/// <summary>
		/// Изменяет сущесвующий объект в базе данных
		/// </summary>
		/// <param name="obj">Объект для изменения</param>
		public void Update<T>(T obj)
		{
			try
			{
				var tableProperties = obj.GetType().GetProperties();
				var fields = new Dictionary<string, string>();

				//Получения названия полей и классификация их по именам полей в базе данных
				foreach (var tableProperty in tableProperties)
				{
					var attribute = (SqlNames)Attribute.GetCustomAttribute(tableProperty, typeof(SqlNames));
					if (attribute != null)
					{
						fields.Add(attribute.GetName(), tableProperty.Name);
					}
				}

				//Получения названия таблицы
				var attr = (SqlNames)Attribute.GetCustomAttributes(obj.GetType())[0];
				Console.WriteLine(attr.GetName());

				//Инициализация запроса
				var qs = new StringBuilder();
				qs.Append($"SET NAMES utf8; UPDATE {attr.GetName()} SET");

				// The row is found through the column "id", using the value of the property named
				// exactly "Id". It stays 0 if that property is absent.
				int id = 0;
				var parameters = new List<object>();
				foreach (var keyValuePair in fields)
				{
					object value = obj.GetType().GetProperty(keyValuePair.Value).GetValue(obj);

					// Null properties are left out of SET, so Update never writes NULL. Value
					// types are always written, e.g. IsRead false as 0.
					if (value != null)
					{
						if (keyValuePair.Value.Equals("Id"))
							id = (int)value;

						// '~' separates the assignments. The last one is cut off below, and the
						// rest turn into commas: " book_title = @p0~ year = @p1" becomes "
						// book_title = @p0, year = @p1".
						qs.Append($" {keyValuePair.Key} = @p{parameters.Count}~");
						parameters.Add(value);
					}
				}

				qs.Remove(qs.Length - 1, 1);
				qs.Append($" WHERE id = {id}");

				using (var con = new MySqlConnection(_connectionString))
				{
					//Формирование запроса
					var cmd = new MySqlCommand(qs.ToString().Replace('~', ','), con);
					for (var i = 0; i < parameters.Count; i++)
						cmd.Parameters.AddWithValue($"@p{i}", parameters[i]);
					con.Open();
					cmd.ExecuteNonQuery();
					con.Close();
				}
			}
			catch (Exception e)
			{
				GetError?.Invoke(this, e.Message);
			}
		}

		/// <summary>
		/// Добавляет объект в базу данных
		/// </summary>
		/// <param name="obj">Объект для вставки</param>
		public void Insert<T>(T obj)
		{
			try
			{
				var tableProperties = obj.GetType().GetProperties();
				var fields = new Dictionary<string, string>();

				//Получения названия полей и классификация их по именам полей в базе данных
				foreach (var tableProperty in tableProperties)
				{
					var attribute = (SqlNames)Attribute.GetCustomAttribute(tableProperty, typeof(SqlNames));
					if (attribute != null)
					{
						fields.Add(attribute.GetName(), tableProperty.Name);
					}
				}

				//Получения названия таблицы
				var attr = (SqlNames)Attribute.GetCustomAttributes(obj.GetType())[0];

				//Инициализация запроса
				var qs = new StringBuilder();
				qs.Append($"SET NAMES utf8; INSERT INTO {attr.GetName()}  (");

				foreach (var keyValuePair in fields)
				{
					// Id is skipped so AUTO_INCREMENT assigns it, and a value set on the object is
					// ignored.
					if (!keyValuePair.Value.Equals("Id"))
					{
						qs.Append(keyValuePair.Key);
						qs.Append(", ");
					}
				}
				// Only the comma of the trailing ", " is removed. The leftover space before ')' is
				// harmless.
				qs.Remove(qs.Length - 2, 1);
				qs.Append(") VALUES(");

				var parameters = new List<object>();
				// This walks the same unmodified dictionary as the column list, so the values come
				// in the same order as the columns.
				foreach (var keyValuePair in fields)
				{
					if (!keyValuePair.Value.Equals("Id"))
					{
						object value = obj.GetType().GetProperty(keyValuePair.Value).GetValue(obj);

						qs.Append($"@p{parameters.Count}, ");
						// A null property is sent as NULL.
						parameters.Add(value ?? DBNull.Value);
					}
				}

				qs.Remove(qs.Length - 2, 1);
				qs.Append(")");

				using (var con = new MySqlConnection(_connectionString))
				{
					//Формирование запроса
					var cmd = new MySqlCommand(qs.ToString(), con);
					for (var i = 0; i < parameters.Count; i++)
						cmd.Parameters.AddWithValue($"@p{i}", parameters[i]);
					con.Open();
					cmd.ExecuteNonQuery();
					con.Close();
				}
			}
			catch (Exception e)
			{
				GetError?.Invoke(this, e.Message);
			}
		}

		/// <summary>
		/// Удаляет объекты из базе данных
		/// </summary>
		/// <param name="sqlQuery">Запрос для удаления объектов</param>
		public int Delete(SqlQuery sqlQuery)
		{
			var result = 0;

			//Получения названия таблицы
			var attr = (SqlNames)Attribute.GetCustomAttributes(sqlQuery.Table)[0];

			//Инициализация запроса
			var qs = new StringBuilder();
			qs.Append($"DELETE FROM {attr.GetName()}");

			//Сборка условий запроса
			var res = qs.Append(QueryString(sqlQuery, out _)).ToString();

			try
			{
				using (var con = new MySqlConnection(_connectionString))
				{
					//Формирование запроса
					var cmd = new MySqlCommand(res, con);
					con.Open();
					result = cmd.ExecuteNonQuery();
					con.Close();
				}
			}
			catch (Exception e)
			{
				GetError?.Invoke(this, e.Message);
			}

			return result;
		}

		#endregion

	}
}
