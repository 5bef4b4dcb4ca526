/*
 * Walks the library end to end: it adds a location with a Sales department and a Clerk role, gets
 * profile ids for the location and for the role, grants one authority on each, prints the role
 * profile's groups and authorities with their sources, checks two authorities and then adds Sales
 * again.
 */
using System;
using CysaRio.Authorities.Persistence;
using CysaRio.Authorities.Processors;

namespace AuthoritiesExample
{
    // A host's use of the library: the authority ids are those of Catalogue.sql.
    public class Program
    {
        public static void Main()
        {
            const int createOrders = 1, cancelOrders = 2, viewReports = 3;

            var locationId = new AuthorityPersistence().AddLocation("Head Office");
            var departments = new NewDpartmentProcessor();
            departments.AddDepartment(locationId, "Sales");
            // The id of the department just added is read back through the Value of
            // CheckForDuplicateDepartment's result, and the role's id is read the same way below.
            var departmentId = departments.CheckForDuplicateDepartment(locationId, "Sales").Value;
            departments.AddRole(departmentId, "Clerk");
            var roleId = departments.CheckForDuplicateRole(departmentId, "Clerk").Value;

            var selectors = new AuthoritySelectorsProcessor();
            var locationProfile = selectors.GetProfileId(locationId, 0, 0);
            var roleProfile = selectors.GetProfileId(locationId, departmentId, roleId);

            var update = new UpdateAuthorityProfileProcessor();
            update.SetAuthority(viewReports, locationProfile, true);
            update.SetAuthority(createOrders, roleProfile, true);

            Console.WriteLine("Profile {0} of the role Clerk (Sales, Head Office):", roleProfile);
            foreach (var group in selectors.SelectProfile(roleProfile))
            {
                Console.WriteLine("  {0}", group.Name);
                foreach (var authority in group.Authorities)
                    Console.WriteLine("    {0} (from {1})", authority.Name, authority.Source);
            }

            var monitor = new AuthorityMonitor();
            // cancelOrders is granted on neither profile, so this line shows the answer for an
            // authority never set.
            Console.WriteLine("Clerk may create orders: {0}", monitor.IsGranted(roleProfile, createOrders));
            Console.WriteLine("Clerk may cancel orders: {0}", monitor.IsGranted(roleProfile, cancelOrders));

            try
            {
                // This repeats the same location and name as before; any exception is caught and
                // only its message is printed.
                departments.AddDepartment(locationId, "Sales");
            }
            catch (Exception e)
            {
                Console.WriteLine("Adding Sales to Head Office again: {0}", e.Message);
            }
        }
    }
}
