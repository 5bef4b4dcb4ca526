/*
 * Tests of how grants flow down the location, department and role chain. Grants made higher up are
 * expected at every profile below, while grants on a role stay on that role, and names need only
 * be unique within their parent.
 */
using System.Linq;
using Xunit;

namespace CysaRio.Authorities.Tests
{
    public class RulesTests : AuthorityTestBase
    {
        [Fact]
        public void ADepartmentInheritsItsLocationButNotItsRoles()
        {
            Updates.SetAuthority(CreateOrders, LocationProfile, true);
            Updates.SetAuthority(CancelOrders, RoleProfile, true);

            // Single also proves that the role's CancelOrders grant does not show on the
            // department.
            var department = Selectors.SelectProfile(DepartmentProfile).SelectMany(g => g.Authorities).Single();
            var location = Selectors.SelectProfile(LocationProfile).SelectMany(g => g.Authorities).Single();

            Assert.Equal("Create orders/Location", department.Name + "/" + department.Source);
            Assert.Equal("Create orders/Location", location.Name + "/" + location.Source);
        }

        [Fact]
        public void ChangesAboveReachTheCachedProfilesBelow()
        {
            Updates.SetAuthority(CreateOrders, LocationProfile, true);
            Updates.SetAuthority(CancelOrders, RoleProfile, true);
            // Asking before the revoke ensures that both profiles have already been queried, so
            // the false answers below show that the change at the location reaches them.
            Assert.True(Monitor.IsGranted(DepartmentProfile, CreateOrders));
            Assert.True(Monitor.IsGranted(RoleProfile, CreateOrders));

            Updates.SetAuthority(CreateOrders, LocationProfile, false);
            Assert.False(Monitor.IsGranted(DepartmentProfile, CreateOrders));
            Assert.False(Monitor.IsGranted(RoleProfile, CreateOrders));

            Updates.SetAuthority(ViewReports, DepartmentProfile, true);
            Assert.Equal("Department", Selectors.SelectProfile(RoleProfile).SelectMany(g => g.Authorities).Single(a => a.AuthorityId == ViewReports).Source);
        }

        [Fact]
        public void NamesAreRefusedOnlyWithinTheSameParent()
        {
            var otherLocation = Persistence.AddLocation("Other " + Name);
            Departments.AddDepartment(otherLocation, "Sales");
            var otherDepartment = Departments.CheckForDuplicateDepartment(otherLocation, "Sales").Value;
            Departments.AddRole(otherDepartment, "Clerk");

            Assert.NotEqual(DepartmentId, otherDepartment);
            // The same names under another location give new ids, so adding them did not throw and
            // did not reuse the first location's rows.
            Assert.NotEqual(RoleId, Departments.CheckForDuplicateRole(otherDepartment, "Clerk"));
        }

        [Fact]
        public void AProfileThatHoldsNothingOrDoesNotExistIsNotGranted()
        {
            Assert.False(Monitor.IsGranted(RoleProfile, CreateOrders));
            // int.MaxValue stands for a profile that does not exist; IsGranted answers false
            // instead of throwing.
            Assert.False(Monitor.IsGranted(int.MaxValue, CreateOrders));
        }
    }
}
