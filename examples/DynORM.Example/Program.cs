/*
 * Demonstrates BLLAdaptiveMapper on a PostgreSQL database of its own. It declares an author class
 * owning a list of books and creates their tables. It then writes the graph deeply, reads it back
 * deeply, by a predicate and lazily, shows a stale write being refused, and deletes with cascade.
 * The database is created first and dropped in finally, so it is removed even when a step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynORM.BLLMapper;
using DynORM.Enums;
using DynORM.Interfaces;
using DynORM.Interfaces.BLLMapper.Attributes;
using DynORM.Interfaces.BLLMapper.Enum;
using DynORM.Mappers;
using DynORM.ReferenceObjects;

namespace DynORM.Example
{
    public class Author : BLLSuperType
    {
        [PrimaryKey(Ord = 0, Name = "Author_PK")]
        public Guid Id;
        [Field(60)]
        public string Name;
        /// <summary>
        /// The optimistic-lock field that makes the stale write below fail.
        /// </summary>
        [Field, OptimisticLock]
        public int Version;
        /// <summary>
        /// Not a mapped field. It holds the author's books, tied to Book by the declaration on
        /// Book.
        /// </summary>
        public List<Book> Books = new List<Book>();
    }

    /// <summary>
    /// Declares the many-to-one link from each book to an author, naming Author's Books list as its
    /// collection.
    /// </summary>
    [ForeignKeyDeclaration(typeof(Author), "Books", RelationQuantity.ManyToOne, 0)]
    public class Book : BLLSuperType
    {
        [PrimaryKey(Ord = 0, Name = "Book_PK")]
        public Guid Id;
        [Field(80)]
        public string Title;
        [Field(8, 2)]
        public decimal Price;
    }

    public static class Program
    {
        // The server comes from DYNORM_PG (as for the tests); the example makes its own database.
        public static void Main()
        {
            // Falls back to a local server when the variable isn't set.
            string server = Environment.GetEnvironmentVariable("DYNORM_PG") ?? "Host=localhost;Port=5432;Username=postgres;Password=postgres;Database=postgres";
            const string database = "dynorm_example";
            DatabaseMapper.CreateDatabase(server, DBMSTypes.PostgreSQL, new Database(database), true, false);
            // Rewrites the server string to point at the new database, so the mapper works inside
            // it.
            string cs = DatabaseMapper.ChooseDAL(DBMSTypes.PostgreSQL).ChangeDBInConnectionString(server, database);
            try
            {
                var mapper = new BLLAdaptiveMapper(cs, DBMSTypes.PostgreSQL);
                // Author's table is made before Book's, whose foreign key refers to it.
                mapper.UpdateStructure<Author>();
                mapper.UpdateStructure<Book>();

                // Create takes the new object's key value.
                var author = mapper.Create<Author>(Guid.NewGuid());
                author.Name = "Ursula";
                foreach (var title in new[] { "Earthsea", "The Dispossessed" })
                {
                    var book = mapper.Create<Book>(Guid.NewGuid());
                    book.Title = title;
                    book.Price = 9.5m;
                    author.Books.Add(book);
                }
                // Stores the author and every book in its list in one call.
                mapper.WriteDeep(author, false);
                Console.WriteLine("Stored {0} with {1} books.", author.Name, author.Books.Count);

                Author read = mapper.ReadDeep<Author>(author.Id);
                Console.WriteLine("Read back {0}: {1}.", read.Name, string.Join(", ", read.Books.Select(b => b.Title + " " + b.Price)));

                var byName = new List<BLLComparison> { new BLLComparison(typeof(Author).GetField("Name"), BLLComparisonOperator.Equal, "Ursula") };
                Console.WriteLine("Authors named Ursula: {0}.", mapper.Read<Author>(byName).Count());

                // A lazy read gives a ghost whose book list is still empty. UploadLazy then fills
                // it.
                Author lazy = mapper.ReadLazy<Author>(author.Id);
                Console.WriteLine("Lazy read: ghost {0}, books {1}.", lazy.IsGhost, lazy.Books.Count);
                mapper.UploadLazy(lazy);
                Console.WriteLine("After UploadLazy: loaded {0}, books {1}.", lazy.IsLoaded, lazy.Books.Count);

                // Read before the rename, so it still holds the old version. Writing it after read
                // has been written is refused.
                Author stale = mapper.Read<Author>(author.Id);
                read.Name = "Ursula K.";
                mapper.Write(read, false);
                try
                {
                    mapper.Write(stale, false);
                }
                catch (Exception e)
                {
                    Console.WriteLine("A stale write is refused: {0}", e.Message);
                }

                // Read deeply first so the cascade reaches the books and removes them along with
                // the author.
                mapper.DeleteCascade(mapper.ReadDeep<Author>(author.Id));
                Console.WriteLine("After DeleteCascade: {0} authors, {1} books.", mapper.Read<Author>().Count(), mapper.Read<Book>().Count());
            }
            finally
            {
                // Runs even after a failure, so the example database doesn't outlive the run.
                DatabaseMapper.DropDatabase(server, DBMSTypes.PostgreSQL, database);
            }
        }
    }
}
