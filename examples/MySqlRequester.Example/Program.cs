/*
 * Runs a full round trip through MySqlEngine against a books table. It creates the table with a
 * plain MySqlConnection, then uses the engine to insert three rows, select them with a filter and
 * an ordering, count read books, update one and delete the matching rows. Each query comes from
 * OpenQuery for the Book type, gets conditions added, and is then passed to Select, Count or
 * Delete. The GetError handler prints any failure message.
 */
using System;
using System.Linq;
using MySql.Data.MySqlClient;

namespace MySqlRequester.Example
{
	[SqlNames("books")]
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
	}

	public static class Program
	{
		public static void Main()
		{
			var connectionString = Environment.GetEnvironmentVariable("MYSQLREQUESTER_CONNECTION") ??
			                       "Server=127.0.0.1;Port=3306;Database=mysqlrequester_test;User ID=requester;Password=requester";

			//Создание таблицы, если её ещё нет
			using (var con = new MySqlConnection(connectionString))
			{
				con.Open();
				// IF NOT EXISTS lets the example run repeatedly. The final Delete removes every
				// row whose title contains Dune, so a rerun starts from the same contents.
				new MySqlCommand("CREATE TABLE IF NOT EXISTS books (id INT AUTO_INCREMENT PRIMARY KEY, " +
				                 "book_title VARCHAR(100) NOT NULL, author VARCHAR(100) NULL, year INT NOT NULL, " +
				                 "is_read TINYINT(1) NOT NULL)", con).ExecuteNonQuery();
			}

			var engine = new MySqlEngine(connectionString);
			engine.GetError += (sender, message) => Console.WriteLine($"GetError: {message}");

			engine.Insert(new Book { Title = "Dune", Author = "Frank Herbert", Year = 1965, IsRead = true });
			engine.Insert(new Book { Title = "Dune Messiah", Author = "Frank Herbert", Year = 1969 });
			engine.Insert(new Book { Title = "Children of Dune", Year = 1976 });
			Console.WriteLine("Insert: 3 books");

			var dune = engine.OpenQuery(typeof(Book));
			dune.And("Title ~ 'Dune'");
			dune.OrderByDescending("Year");
			// If the table was empty beforehand, this returns three books in year order 1976,
			// 1969, 1965.
			var books = engine.Select<Book>(dune);
			Console.WriteLine($"Select (Title ~ 'Dune', newest first): {books.Count} books");
			foreach (var book in books)
				Console.WriteLine($"  {book.Id}: {book.Title}, {book.Author ?? "(no author)"}, {book.Year}, read: {book.IsRead}");

			var read = engine.OpenQuery(typeof(Book));
			read.And("IsRead = true");
			Console.WriteLine($"Count (IsRead = true): {engine.Count(read)}");

			var messiah = books.First(b => b.Title == "Dune Messiah");
			messiah.IsRead = true;
			// Update depends on the Id that Select filled in. After it, the IsRead count goes from
			// 1 to 2.
			engine.Update(messiah);
			Console.WriteLine($"Update ({messiah.Title} read), then Count (IsRead = true): {engine.Count(read)}");

			var all = engine.OpenQuery(typeof(Book));
			all.And("Title ~ 'Dune'");
			Console.WriteLine($"Delete (Title ~ 'Dune'): {engine.Delete(all)} rows");
		}
	}
}
