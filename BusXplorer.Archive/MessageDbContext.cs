using BusXplorer.Archive.Entities;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;

namespace BusXplorer.Archive
{
    /// <summary>
    /// Each instance is bound to one SQLite file, whose path is fixed when the instance is built.
    /// </summary>
    public class MessageDbContext : DbContext
    {
        public string FileName { get; private set; }

        public DbSet<MessageEntity> Messages => Set<MessageEntity>();

        /// <summary>
        /// Private so callers must go through LoadFile, which creates the schema before any query.
        /// </summary>
        private MessageDbContext(string fileName)
        {
            FileName = fileName;
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task. EnsureCreated does not change
        /// an existing schema.
        /// </summary>
        public static Task<MessageDbContext> LoadFile(string fileName)
        {
            var instance = new MessageDbContext(fileName);
            // CRITICAL : Ensure table exists before any reads occur
            instance.Database.EnsureCreated();
            return Task.FromResult(instance);
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // FileName is set in the constructor, before EF Core first calls this. Without pooling
            // the connection closes after each operation, so the write-ahead log is folded into the
            // file and a copy of it holds every saved frame.
            optionsBuilder.UseSqlite($"Data Source={FileName};Pooling=False");
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
            modelBuilder.Entity<MessageEntity>(entity =>
            {
                entity.ToTable("messages");
                entity.Property(e => e.RawData).HasColumnType("BLOB");
            });
        }
    }
}
