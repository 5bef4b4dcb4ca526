/*
 * Passes selection requests for locations, departments, roles, authority groups and profiles
 * straight to AuthorityPersistence, building a fresh persistence object on each call. Results come
 * back unchanged, so the lists that persistence returns as null when no rows are found also reach
 * callers as null.
 */
using System.Collections.Generic;
using CysaRio.Authorities.Entities;
using CysaRio.Authorities.Persistence;

namespace CysaRio.Authorities.Processors
{
	public class AuthoritySelectorsProcessor
	{
		public List<AuthorityLocation> GetLocations()
		{
			var persistence = new AuthorityPersistence();
			return persistence.GetLocations();
		}

		public List<AuthorityDepartment> GetDepartments(int locationId)
		{
			return new AuthorityPersistence().GetDepartments(locationId);

		}

		public List<AuthorityGroup> GetAuthorityGroups()
		{
			var persistence = new AuthorityPersistence();
			return persistence.GetAuthorities();
		}

		/// <summary>
		/// Gets the profile id for one location, department and role combination; the lookup itself
		/// happens in the provider.
		/// </summary>
		public int GetProfileId(int locationId, int departmentId, int roleId)
		{
			var persistence = new AuthorityPersistence();
			return persistence.GetProfileId(locationId, departmentId, roleId);
		}

		public List<AuthorityRole> GetRoles(int departmentId)
		{
			var persistence = new AuthorityPersistence();
			return persistence.GetRoles(departmentId);
		}

		public List<AuthorityGroup> SelectProfile(int profileId)
		{
			var p = new AuthorityPersistence();
			return p.GetProfile(profileId);
		}
	}
}
