/*
 * Adds departments and roles only after a duplicate-name check. Each add first asks persistence
 * for an existing id with the same name under the same parent and throws if one comes back.
 * Otherwise it inserts the item together with its profile and returns the provider's result.
 */
using System;
using CysaRio.Authorities.Entities;
using CysaRio.Authorities.Persistence;

namespace CysaRio.Authorities.Processors
{
	public class NewDpartmentProcessor
	{

		public int AddDepartment(int locationId, string name)
		{
			if (CheckForDuplicateDepartment(locationId, name) != null)
				throw new Exception("Duplicate Department Name given.");

			var persistence = new AuthorityPersistence();
			return persistence.AddDepartmentAndProfile(locationId, name);
		}

		/// <summary>
		/// Returns the id of an existing department with this name under the location, or null when
		/// there is none.
		/// </summary>
		public int? CheckForDuplicateDepartment(int locationId, string name)
		{
			var persistence = new AuthorityPersistence();
			return persistence.CheckDepartmentExists(locationId, name);
		}

		public int? CheckForDuplicateRole(int departmentId, string name)
		{
			var persistence = new AuthorityPersistence();
			return persistence.CheckRoleExists(departmentId, name);
		}

		public int AddRole(int departmentId, string name)
		{
			if (CheckForDuplicateRole(departmentId, name) != null)
				throw new Exception("Duplicate Role Name given.");

			var persistence = new AuthorityPersistence();
			return persistence.AddRoleAndProfile(departmentId, name);
		}
	}
}
