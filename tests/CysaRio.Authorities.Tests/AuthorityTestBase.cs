/*
 * Test scaffolding for the authority tests. xUnit creates DatabaseFixture once for every class
 * marked with the "Database" collection and runs those classes one after another, so they share
 * one database. xUnit builds a new test class instance for each test, so the AuthorityTestBase
 * constructor runs once per test and adds fresh rows each time. The database is not cleared
 * between tests, so each test gets a location name of its own.
 */
using System.Configuration;
using System.Data.SqlClient;
using System.Threading;
using CysaRio.Authorities.Persistence;
using CysaRio.Authorities.Processors;
using CysaRio.Stubs.SqlServer;
using Xunit;

namespace CysaRio.Authorities.Tests
{
    // Starts the SQL Server stand-in once for the whole run, on the port that the "Db" connection string names.
    public class DatabaseFixture
    {
        public DatabaseFixture()
        {
            var source = new SqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["Db"].ConnectionString).DataSource;
            // The DataSource is read as "host,port", so "localhost,1433" starts the server on
            // 1433; a DataSource without a comma throws here.
            Server.Start(int.Parse(source.Split(',')[1]), "Database/Authorities.sql", "Catalogue.sql");
        }
    }

    /// <summary>
    /// This name must match the [Collection("Database")] attribute below, or the fixture is never
    /// shared with the test classes.
    /// </summary>
    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
    {
    }

    // Each test gets a location of its own, with the department Sales and the role Clerk, added as a host adds them.
    [Collection("Database")]
    public abstract class AuthorityTestBase
    {
        /// <summary>
        /// Authority ids that the tests expect in the loaded catalogue: JobsTests checks that
        /// Orders holds the first two and that Reports holds only ViewReports.
        /// </summary>
        protected const int CreateOrders = 1;
        protected const int CancelOrders = 2;
        protected const int ViewReports = 3;
        private static int sites;

        protected readonly AuthoritySelectorsProcessor Selectors = new AuthoritySelectorsProcessor();
        protected readonly NewDpartmentProcessor Departments = new NewDpartmentProcessor();
        protected readonly UpdateAuthorityProfileProcessor Updates = new UpdateAuthorityProfileProcessor();
        protected readonly AuthorityMonitor Monitor = new AuthorityMonitor();
        protected readonly AuthorityPersistence Persistence = new AuthorityPersistence();
        /// <summary>
        /// Interlocked.Increment on the static counter gives each instance a distinct name, "Site
        /// 1", "Site 2" and so on, even when instances are built at the same time.
        /// </summary>
        protected readonly string Name = "Site " + Interlocked.Increment(ref sites);
        protected readonly int LocationId, DepartmentId, RoleId, LocationProfile, DepartmentProfile, RoleProfile;

        protected AuthorityTestBase()
        {
            LocationId = Persistence.AddLocation(Name);
            DepartmentProfile = Departments.AddDepartment(LocationId, "Sales");
            // AddDepartment returns the new profile id, so the department id is read back through
            // the duplicate check; .Value throws if no department was found.
            DepartmentId = Departments.CheckForDuplicateDepartment(LocationId, "Sales").Value;
            RoleProfile = Departments.AddRole(DepartmentId, "Clerk");
            RoleId = Departments.CheckForDuplicateRole(DepartmentId, "Clerk").Value;
            // Zero for the department and the role asks for the location's own profile.
            LocationProfile = Selectors.GetProfileId(LocationId, 0, 0);
        }
    }
}
