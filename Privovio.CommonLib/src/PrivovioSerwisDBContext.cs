using System;
using System.Data.Entity;
using Privovio.Model;

namespace Privovio.CommonLib
{
    public class PrivovioSerwisDBContext : DbContext
    {
        /// <summary>
        /// Set to true only after StartConnection has written a log row successfully; it is never
        /// reset here.
        /// </summary>
        static public bool IsConnectionAvail = false;

        /// <summary>
        /// The parameterless constructor uses this value, so it must be assigned before any context
        /// is created that way.
        /// </summary>
        static public string PrivovioSerwisConnectionString = "";

        public DbSet<MainLog> dbMainLog { get; set; }

        public DbSet<EFDocumentsLog> dbDocumentsLog { get; set; }

        public DbSet<EFDocument> dbDocument { get; set; }
        public DbSet<EFDocumentItem> dbDocumentItem { get; set; }
        public DbSet<EFDocumentsCompletionHistory> dbDocumentsCompletionHistory { get; set; }

        public DbSet<EFConfiguration> dbConfiguration { get; set; }
        public DbSet<EFDevice> dbDevice { get; set; }
        public DbSet<EFRestriction> dbRestriction { get; set; }
        public DbSet<EFUser> dbUser { get; set; }

        public PrivovioSerwisDBContext()
            : this(PrivovioSerwisConnectionString)
        { 
            // Setting the initializer again repeats what the chained constructor has already done;
            // registering it again per instance does not change anything.
            Database.SetInitializer<PrivovioSerwisDBContext>(new PrivovioSerwisDBInitializer());
       }
    
        public PrivovioSerwisDBContext(string connectionString)
        : base(connectionString)
        { 
            // If the model changes, the initializer drops and recreates the whole database, and
            // every stored row is lost.
            Database.SetInitializer<PrivovioSerwisDBContext>(new PrivovioSerwisDBInitializer());
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);
        }

        public static string StartConnection()
        {
            // The first SaveChanges runs the initializer, so this call can also create or recreate
            // the database.
            using (PrivovioSerwisDBContext context = new PrivovioSerwisDBContext(PrivovioSerwisDBContext.PrivovioSerwisConnectionString))
            {
                try
                {
                    //Rejestruje start serwisu
                    context.dbMainLog.Add(new MainLog { Message = "Start PrivovioSerwis", DateStamp = DateTime.Now, DeviceId = 0, UserId = 0 });
                    context.SaveChanges();
                    PrivovioSerwisDBContext.IsConnectionAvail = true;
                }
                catch (Exception err)
                {
                    // Failures come back as message text, not as an exception, and
                    // IsConnectionAvail keeps its previous value.
                    return err.Message;
                }
            }

            // An empty string means the start entry was written.
            return string.Empty;
        }
    }

#if PRIVOVIO_EMPTY_SEED_INITIALIZER // budowana jest pełniejsza wersja z CommonLib.cs (z danymi domyślnymi)
    public class PrivovioSerwisDBInitializer : DropCreateDatabaseIfModelChanges<PrivovioSerwisDBContext>
    {
        /// <summary>
        /// The seed is empty, so a recreated database starts with no rows.
        /// </summary>
        protected override void Seed(PrivovioSerwisDBContext context)
        {
        }
    }
#endif
}
