/*
 * Checks MySqlEngine against a live server. Each test starts from a rebuilt test_books table,
 * drives the engine to insert, select, count, update or delete Book rows, and asserts the results
 * and, in most tests, that GetError collected nothing. Execute reads the table through its own
 * connection, so those checks do not go through the engine. Seed supplies three known rows, and
 * Query supplies a fresh query for the Book type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;
using Xunit;

namespace MySqlRequester.Tests
{
	[SqlNames("test_books")]
	public class Book
	{
		[SqlNames("id")]
		public int Id { get; set; }

		[SqlNames("book_title")]
		public string Title { get; set; }

		[SqlNames("author")]
		public string Author { get; set; }

		[SqlNames("year")]
		public int Year { get; set; }

		[SqlNames("is_read")]
		public bool IsRead { get; set; }

		[SqlNames("year_read")]
		public int? YearRead { get; set; }
	}

	/// <summary>
	/// Тесты MySqlEngine на настоящем сервере MariaDB. Все тесты в одном классе, поэтому xunit
	/// выполняет их по очереди, и каждый начинает с пустой таблицы
	/// </summary>
	public class MySqlEngineTests
	{
		private static readonly string ConnectionString =
			Environment.GetEnvironmentVariable("MYSQLREQUESTER_CONNECTION") ??
			"Server=127.0.0.1;Port=3306;Database=mysqlrequester_test;User ID=requester;Password=requester";

		private readonly MySqlEngine _engine = new MySqlEngine(ConnectionString);
		private readonly List<string> _errors = new List<string>();

		/// <summary>
		/// xunit builds a new instance for every test, so this runs before each one. Recreating the
		/// table, rather than deleting its rows, also resets AUTO_INCREMENT, which Seed's ids 1, 2,
		/// 3 rely on.
		/// </summary>
		public MySqlEngineTests()
		{
			_engine.GetError += (sender, message) => _errors.Add(message);
			Execute("DROP TABLE IF EXISTS test_books; CREATE TABLE test_books (id INT AUTO_INCREMENT PRIMARY KEY, " +
			        "book_title VARCHAR(100) NOT NULL, author VARCHAR(100) NULL, year INT NOT NULL, " +
			        "is_read TINYINT(1) NOT NULL, year_read INT NULL)");
		}

		/// <summary>
		/// Returns the first column of the first row. A COUNT(*) comes back as a long, hence 1L in
		/// the assertions.
		/// </summary>
		private static object Execute(string sql)
		{
			using (var con = new MySqlConnection(ConnectionString))
			{
				con.Open();
				return new MySqlCommand(sql, con).ExecuteScalar();
			}
		}

		//Три книги с id 1, 2, 3; у Hyperion автор не указан
		private void Seed()
		{
			_engine.Insert(new Book { Title = "Dune", Author = "Frank Herbert", Year = 1965, IsRead = true });
			_engine.Insert(new Book { Title = "Solaris", Author = "Stanislaw Lem", Year = 1961 });
			_engine.Insert(new Book { Title = "Hyperion", Year = 1989, IsRead = true, YearRead = 1990 });
		}

		private List<string> Titles(SqlQuery q)
		{
			return _engine.Select<Book>(q).Select(b => b.Title).ToList();
		}

		private SqlQuery Query()
		{
			return _engine.OpenQuery(typeof(Book));
		}

		[Fact]
		public void Insert_WritesRowWithAutoIncrementIdAndNull()
		{
			// Id is set to 42, yet the check expects id 1, so Insert must leave the key to
			// AUTO_INCREMENT. The unset Author must be stored as NULL.
			_engine.Insert(new Book { Id = 42, Title = "Dune", Year = 1965, IsRead = true });

			Assert.Empty(_errors);
			Assert.Equal(1, Convert.ToInt32(Execute("SELECT id FROM test_books WHERE book_title = 'Dune' AND year = 1965 AND is_read = 1")));
			Assert.Equal(1L, Execute("SELECT COUNT(*) FROM test_books WHERE author IS NULL"));
		}

		[Fact]
		public void Select_WithoutQuery_MapsColumnsToProperties()
		{
			Seed();

			var books = _engine.Select<Book>().OrderBy(b => b.Id).ToList();

			Assert.Empty(_errors);
			Assert.Equal(new[] { 1, 2, 3 }, books.Select(b => b.Id));
			Assert.Equal(new[] { "Dune", "Solaris", "Hyperion" }, books.Select(b => b.Title));
			Assert.Equal(new[] { true, false, true }, books.Select(b => b.IsRead));
			Assert.Equal(1961, books[1].Year);
			Assert.Equal("Frank Herbert", books[0].Author);
			Assert.Null(books[2].Author);
		}

		[Fact]
		public void Select_WithConditions()
		{
			Seed();
			_engine.Insert(new Book { Title = "The Title: a true story", Year = 2001 });

			var like = Query();
			// The ~ operator is expected to match substrings. Among the four titles, only Dune
			// contains un.
			like.And("Title ~ 'un'");
			Assert.Equal(new[] { "Dune" }, Titles(like));

			var and = Query();
			and.And("IsRead = true");
			and.And("Year > 1970");
			Assert.Equal(new[] { "Hyperion" }, Titles(and));

			var or = Query();
			// Each row matches a different branch: Solaris by 1961 < 1962, Dune by its title, and
			// Hyperion by YearRead 1990. Ordering by Id then gives 1, 2, 3.
			or.Or("Year < 1962");
			or.Or("Title = 'Dune'");
			or.Or("YearRead = 1990");
			or.OrderBy("Id");
			Assert.Equal(new[] { "Dune", "Solaris", "Hyperion" }, Titles(or));

			//Название свойства в строке и слово true в ней остаются как есть
			var literal = Query();
			literal.And("Title = 'The Title: a true story'");
			Assert.Equal(new[] { "The Title: a true story" }, Titles(literal));

			var both = Query();
			// Solaris and the 2001 book are unread and drop out. Dune passes by its 1965 year and
			// Hyperion by its title.
			both.And("IsRead = true");
			both.Or("Year < 1970");
			both.Or("Title = 'Hyperion'");
			both.OrderBy("Id");
			Assert.Equal(new[] { "Dune", "Hyperion" }, Titles(both));
			Assert.Empty(_errors);
		}

		[Fact]
		public void Select_OrderedAndPaged()
		{
			Seed();

			var ascending = Query();
			ascending.OrderBy("Title");
			Assert.Equal(new[] { "Dune", "Hyperion", "Solaris" }, Titles(ascending));

			var descending = Query();
			descending.OrderByDescending("Title");
			Assert.Equal(new[] { "Solaris", "Hyperion", "Dune" }, Titles(descending));

			var byColumn = Query();
			// The lower-case column name works here as well as the property name, sorting by 1961,
			// 1965, 1989.
			byColumn.OrderBy("year");
			Assert.Equal(new[] { "Solaris", "Dune", "Hyperion" }, Titles(byColumn));

			var page = Query();
			page.OrderBy("Title");
			// The sorted titles are Dune, Hyperion, Solaris, so skipping one and taking one leaves
			// Hyperion.
			page.Skip(1);
			page.Take(1);
			Assert.Equal(new[] { "Hyperion" }, Titles(page));

			var oneField = Query();
			oneField.Field("Title");
			oneField.OrderByDescending("Title");
			// With a single Field, Select<string> returns that column's values directly.
			Assert.Equal(new[] { "Solaris", "Hyperion", "Dune" }, _engine.Select<string>(oneField));

			oneField = Query();
			oneField.Field("Title");
			oneField.OrderBy("Title");
			Assert.Equal(new[] { "Dune", "Hyperion", "Solaris" }, _engine.Select<string>(oneField));
			Assert.Empty(_errors);
		}

		[Fact]
		public void Select_ChosenFields()
		{
			Seed();

			var two = Query();
			two.Field("Title");
			two.Field("Year");
			two.And("Id = 1");
			// Only Title and Year are read, so Id, Author and IsRead keep their defaults of 0,
			// null and false.
			var book = Assert.Single(_engine.Select<Book>(two));
			Assert.Equal("Dune", book.Title);
			Assert.Equal(1965, book.Year);
			Assert.Equal(0, book.Id);
			Assert.Null(book.Author);
			Assert.False(book.IsRead);

			var one = Query();
			one.Field("Author");
			one.And("Year < 1970");
			one.OrderBy("Year");
			Assert.Equal(new[] { "Stanislaw Lem", "Frank Herbert" }, _engine.Select<string>(one));

			//Умножение в условии и NULL в выбранном поле
			var product = Query();
			product.Field("Author");
			// 1989 * 2 = 3978 passes, while 1965 * 2 = 3930 and 1961 * 2 = 3922 do not. Only
			// Hyperion matches, and its missing author becomes a null entry.
			product.And("Year * 2 > 3950");
			Assert.Equal(new string[] { null }, _engine.Select<string>(product));
			Assert.Empty(_errors);
		}

		[Fact]
		public void Count_CountsMatchingRows()
		{
			Seed();

			var q = Query();
			q.And("IsRead = true");

			Assert.Equal(2, _engine.Count(q));
			Assert.Equal(3, _engine.Count(Query()));

			// Count is expected to ignore paging, so the result stays 2.
			q.Skip(1);
			q.Take(1);
			Assert.Equal(2, _engine.Count(q));
		}

		[Fact]
		public void Update_ChangesOnlyRowWithThatId()
		{
			Seed();

			// The whole object is written, so every mapped property is supplied. Only row 2
			// changes, which leaves all three books read.
			_engine.Update(new Book { Id = 2, Title = "Solaris (1961)", Author = "Stanislaw Lem", Year = 1961, IsRead = true });

			var books = _engine.Select<Book>().OrderBy(b => b.Id).ToList();
			Assert.Empty(_errors);
			Assert.Equal(new[] { "Dune", "Solaris (1961)", "Hyperion" }, books.Select(b => b.Title));
			Assert.Equal(new[] { true, true, true }, books.Select(b => b.IsRead));
		}

		[Fact]
		public void Delete_RemovesMatchingRowsAndReturnsTheirNumber()
		{
			Seed();

			var q = Query();
			q.And("Year < 1970");

			Assert.Equal(2, _engine.Delete(q));
			Assert.Equal(new[] { "Hyperion" }, _engine.Select<Book>().Select(b => b.Title));
		}

		[Fact]
		public void Errors_RaiseGetErrorAndReturnEmpty()
		{
			var q = Query();
			// Pages is not a Book property, and the server error is expected to name it unchanged.
			q.And("Pages > 100");
			Assert.Empty(_engine.Select<Book>(q));
			Assert.Equal(0, _engine.Count(q));
			Assert.Equal(0, _engine.Delete(q));
			// Each of the three failing calls raises GetError once and returns an empty list or 0
			// instead of throwing.
			Assert.Equal(3, _errors.Count);
			Assert.All(_errors, e => Assert.Contains("Unknown column 'Pages'", e));

			//Сервер, который не отвечает: тот же адрес, закрытый порт
			var down = new MySqlEngine(new MySqlConnectionStringBuilder(ConnectionString) { Port = 1 }.ConnectionString);
			string error = null;
			down.GetError += (sender, message) => error = message;
			Assert.Empty(down.Select<Book>());
			Assert.NotNull(error);
		}
	}
}
