/*
 * Tests of the selectors, the monitor, the update processor and the persistence calls against the
 * shared database. Each test works under its own location from AuthorityTestBase, so other tests'
 * rows can still appear in queries that span the whole database. Grants are made through
 * SetAuthority and read back through SelectProfile or IsGranted.
 */
using System;
using System.Configuration;
using System.Data;
using System.Linq;
using CysaRio.Authorities.DataAccess;
using Xunit;

namespace CysaRio.Authorities.Tests
{
    public class JobsTests : AuthorityTestBase
    {
        [Fact]
        public void GetLocationsListsTheLocationsByName()
        {
            Persistence.AddLocation("Zulu " + Name);
            Persistence.AddLocation("Alpha " + Name);

            var names = Selectors.GetLocations().Select(l => l.LocationName).ToList();

            // The range check passes only if both names are present and Alpha comes first: a
            // missing Alpha gives -1, which is below 0, and a missing Zulu gives an upper bound of
            // -2.
            Assert.InRange(names.IndexOf("Alpha " + Name), 0, names.IndexOf("Zulu " + Name) - 1);
        }

        [Fact]
        public void GetDepartmentsListsTheLocationsDepartments()
        {
            Departments.AddDepartment(LocationId, "Support");

            var departments = Selectors.GetDepartments(LocationId);

            // The names are sorted before comparing, so only the set is checked; Sales is the
            // department the base constructor added.
            Assert.Equal(new[] { "Sales", "Support" }, departments.Select(d => d.DepartmentName).OrderBy(n => n));
            Assert.All(departments, d => Assert.Equal(LocationId, d.AuthorityLocationId));
        }

        [Fact]
        public void GetRolesListsTheDepartmentsRoles()
        {
            Departments.AddRole(DepartmentId, "Manager");

            var roles = Selectors.GetRoles(DepartmentId);

            // The roles are not re-sorted, so this also expects Clerk before Manager, with the
            // base role Clerk first.
            Assert.Equal(new[] { "Clerk", "Manager" }, roles.Select(r => r.RoleName));
            Assert.Equal(RoleId, roles[0].AuthorityRoleId);
        }

        [Fact]
        public void GetAuthorityGroupsGroupsEveryAuthority()
        {
            var groups = Selectors.GetAuthorityGroups();

            // Nothing is added here, so the expected groups and names, which are in alphabetical
            // order, come entirely from the loaded catalogue.
            Assert.Equal(new[] { "Orders", "Reports" }, groups.Select(g => g.Name));
            Assert.Equal(new[] { "Cancel orders", "Create orders" }, groups[0].Authorities.Select(a => a.Name));
            Assert.Equal(ViewReports, groups[1].Authorities.Single().AuthorityId);
        }

        [Fact]
        public void GetProfileIdFindsTheProfileOfALocationADepartmentAndARole()
        {
            // The base class took LocationProfile from this same call, so the result is checked
            // through its source instead.
            Assert.Equal("Location", Persistence.SelectProfileSource(Selectors.GetProfileId(LocationId, 0, 0)));
            Assert.Equal(DepartmentProfile, Selectors.GetProfileId(LocationId, DepartmentId, 0));
            Assert.Equal(RoleProfile, Selectors.GetProfileId(LocationId, DepartmentId, RoleId));
        }

        [Fact]
        public void SelectProfileShowsARolesAuthoritiesWithThoseItInherits()
        {
            Updates.SetAuthority(CreateOrders, LocationProfile, true);
            Updates.SetAuthority(ViewReports, DepartmentProfile, true);
            Updates.SetAuthority(CancelOrders, RoleProfile, true);

            // Each shown authority is flattened to "group/name/source", so one sorted list checks
            // the grouping, the names and the profile each grant came from.
            var shown = Selectors.SelectProfile(RoleProfile).SelectMany(g => g.Authorities.Select(a => g.Name + "/" + a.Name + "/" + a.Source));

            Assert.Equal(new[] { "Orders/Cancel orders/Role", "Orders/Create orders/Location", "Reports/View reports/Department" }, shown.OrderBy(s => s));
        }

        [Fact]
        public void IsGrantedTellsWhetherAProfileHoldsAnAuthority()
        {
            Updates.SetAuthority(ViewReports, RoleProfile, true);

            Assert.True(Monitor.IsGranted(RoleProfile, ViewReports));
            Assert.False(Monitor.IsGranted(RoleProfile, CreateOrders));
        }

        [Fact]
        public void SetAuthorityGrantsAndRevokes()
        {
            Updates.SetAuthority(CancelOrders, RoleProfile, true);
            Assert.Equal("Cancel orders", Selectors.SelectProfile(RoleProfile).Single().Authorities.Single().Name);

            Updates.SetAuthority(CancelOrders, RoleProfile, false);
            // After the revoke no group is returned at all, so groups are only listed when they
            // hold an authority.
            Assert.Empty(Selectors.SelectProfile(RoleProfile));
        }

        [Fact]
        public void AddLocationAddsItWithItsProfile()
        {
            var id = Persistence.AddLocation("New " + Name);

            Assert.Contains(Selectors.GetLocations(), l => l.AuthorityLocationId == id && l.LocationName == "New " + Name);
            Assert.Equal("Location", Persistence.SelectProfileSource(Selectors.GetProfileId(id, 0, 0)));
        }

        [Fact]
        public void AddDepartmentAddsItWithItsProfileAndRefusesAUsedName()
        {
            var profile = Departments.AddDepartment(LocationId, "Support");
            var id = Departments.CheckForDuplicateDepartment(LocationId, "Support");

            Assert.Equal(profile, Selectors.GetProfileId(LocationId, id.Value, 0));
            Assert.Equal("Department", Persistence.SelectProfileSource(profile));
            Assert.Null(Departments.CheckForDuplicateDepartment(LocationId, "Warehouse"));
            // Assert.Throws matches the exact type, so this passes only if System.Exception itself
            // is thrown, not a subclass.
            Assert.Throws<Exception>(() => Departments.AddDepartment(LocationId, "Support"));
        }

        [Fact]
        public void AddRoleAddsItWithItsProfileAndRefusesAUsedName()
        {
            var profile = Departments.AddRole(DepartmentId, "Manager");
            var id = Departments.CheckForDuplicateRole(DepartmentId, "Manager");

            Assert.Equal(profile, Selectors.GetProfileId(LocationId, DepartmentId, id.Value));
            Assert.Equal("Role", Persistence.SelectProfileSource(profile));
            Assert.Null(Departments.CheckForDuplicateRole(DepartmentId, "Driver"));
            Assert.Throws<Exception>(() => Departments.AddRole(DepartmentId, "Manager"));
        }

        [Fact]
        public void TheProfileGettersTellWhatAProfileBelongsTo()
        {
            Assert.Equal(RoleId, Persistence.GetRoleIdFromProfile(RoleProfile));
            Assert.Equal(DepartmentId, Persistence.GetDepartmentIdFromProfile(RoleProfile));
            Assert.Equal(LocationId, Persistence.GetLocationIdFromProfile(RoleProfile));
            Assert.Equal("Clerk", Persistence.GetRoleNameFromProfile(RoleProfile));
            Assert.Equal("Sales", Persistence.GetDepartmentNameFromProfile(RoleProfile));
            Assert.Equal(Name, Persistence.GetLocationNameFromProfile(RoleProfile));
            Assert.Equal("Role", Persistence.SelectProfileSource(RoleProfile));

            Assert.Equal(Name, Persistence.GetLocationNameFromProfile(LocationProfile));
            // A location profile has no department, so its department name comes back null.
            Assert.Null(Persistence.GetDepartmentNameFromProfile(LocationProfile));
            // int.MaxValue is used as a profile id that does not exist: name getters give null and
            // id getters give 0.
            Assert.Null(Persistence.GetRoleNameFromProfile(int.MaxValue));
            Assert.Equal(0, Persistence.GetRoleIdFromProfile(int.MaxValue));
            Assert.Equal(0, Persistence.GetDepartmentIdFromProfile(int.MaxValue));
            Assert.Equal(0, Persistence.GetLocationIdFromProfile(int.MaxValue));
        }

        [Fact]
        public void SelectProfilesByLocationListsTheLocationsProfiles()
        {
            var provider = new AuthoritiesProvider(ConfigurationManager.ConnectionStrings["Db"].ConnectionString);
            DataTable table;
            // The using block disposes the connection that NewConnection returns once the table
            // has been read.
            using (provider.NewConnection())
                table = provider.SelectProfilesByLocation(LocationId);

            var rows = table.Rows.Cast<DataRow>().ToList();
            // The location has one department and one role from the base constructor, so exactly
            // three profiles are expected, compared in id order.
            Assert.Equal(new[] { LocationProfile, DepartmentProfile, RoleProfile }, rows.Select(r => r.Field<int>("AuthorityProfileId")).OrderBy(id => id));
            // Every row, including the location's own profile, is expected to carry all three
            // names.
            Assert.All(rows, r => Assert.Equal(Name + "/Sales/Clerk", r.Field<string>("LocationName") + "/" + r.Field<string>("DepartmentName") + "/" + r.Field<string>("RoleName")));
        }
    }
}
