/*
 * Reads and writes authority data through AuthoritiesProvider, maps DataTable rows into entity
 * objects, and keeps results in a CacheContainer. Profile data is stored under the bare profile
 * id, and other entries sit under keys with the prefixes profileSource_, profileInformation_ and
 * authority_. GetProfile groups authority rows into AuthorityGroup lists, and the CheckAuthority
 * overloads answer permission questions from those lists. SetAuthorityPersistence writes a grant
 * or revoke to the database, patches the cached list for that profile, then evicts the cached
 * lists of child profiles found through the location and department hierarchy. Lookups of profile
 * source, profile information and single authorities check the cache first, fall back to the
 * database, and store what they find.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using CysaRio.Authorities.DataAccess;
using CysaRio.Authorities.Entities;
using CysaRio.Helpers;

namespace CysaRio.Authorities.Persistence
{
    public class AuthorityPersistence
    {
        #region Caching Parameters
        /// <summary>
        /// Set in the constructor; every cache read and write in this class goes through this one
        /// container.
        /// </summary>
        protected CacheContainer cache;
        public bool BypassCache = false;

        /// <summary>
        /// Fixed identifier handed to the CacheContainer constructor.
        /// </summary>
        public string CacheKey
        {
            get
            {
                return "{629D6B66-5F6E-40D2-94AE-A1CF05E958D1}";
            }
        }
        #endregion

        /// <summary>
        /// Each instance builds its own provider from the configuration connection string named Db,
        /// so construction throws if that entry is absent.
        /// </summary>
        protected readonly AuthoritiesProvider Layer =
            new AuthoritiesProvider(ConfigurationManager.ConnectionStrings["Db"].ConnectionString);

        public AuthorityPersistence()
        {
            cache = new CacheContainer(CacheKey, 10);
        }

        /// <summary>
        /// Opens the provider's shared connection only when it is not already open, so a second
        /// call does not try to open it again; the data methods below use NewConnection scopes
        /// instead.
        /// </summary>
        public void Connect()
        {
            if (Layer.Connection.State != ConnectionState.Open)
                Layer.Connection.Open();
        }

        public void Disconnect()
        {
            if (Layer.Connection.State == ConnectionState.Open)
                Layer.Connection.Close();
        }


        /// <summary>
        /// True when any group in the profile contains an authority with this id. For example,
        /// groups A:[5,7] and B:[9] give true for id 7 and false for id 8; a profile with no rows
        /// makes GetProfile return null, so the answer is false.
        /// </summary>
        internal bool CheckAuthority(int profileId, int authorityId)
        {
            var authorityGroups = GetProfile(profileId);
            if (authorityGroups == null) return false;

            return authorityGroups.Count(G => G.Authorities.Count(A => A.AuthorityId == authorityId) > 0) > 0;
        }

        /// <summary>
        /// Same search by authority name, using C# string equality, which is ordinal and
        /// case-sensitive.
        /// </summary>
        internal bool CheckAuthority(int profileId, string authorityName)
        {
            var authorityGroups = GetProfile(profileId);
            if (authorityGroups == null) return false;
            return authorityGroups.Count(G => G.Authorities.Count(A => A.Name == authorityName) > 0) > 0;
        }

        /// <summary>
        /// Within each group, keeps only authorities whose GroupName equals authorityGroup, then
        /// looks for the name, so a match needs both the group name and the authority name to
        /// agree.
        /// </summary>
        internal bool CheckAuthority(int profileId, string authorityGroup, string authorityName)
        {
            var authorityGroups = GetProfile(profileId);
            if (authorityGroups == null) return false;
            return authorityGroups.Count(G => G.Authorities.FindAll(au => au.GroupName == authorityGroup).Count(A => A.Name == authorityName) > 0) > 0;
        }

        /// <summary>
        /// The scope returned by NewConnection is disposed as soon as the provider call returns.
        /// </summary>
        public int AddLocation(string locationName)
        {
            using (Layer.NewConnection())
                return Layer.InsertLocation(locationName);
        }

        /// <summary>
        /// Inserts the department and its profile in one provider call; the duplicate-name check
        /// happens beforehand in NewDpartmentProcessor.
        /// </summary>
        public int AddDepartmentAndProfile(int locationId, string name)
        {
            using (Layer.NewConnection())
                return Layer.AddDepartmentAndProfile(locationId, name);
        }

        public int AddRoleAndProfile(int departmentId, string name)
        {
            using (Layer.NewConnection())
                return Layer.AddRoleAndProfile(departmentId, name);
        }

        /// <summary>
        /// Maps one row into an Authority, reading each column only when the IsNullOrMissing guard
        /// passes, so skipped columns keep their defaults of 0 or null. The column named Authority
        /// supplies Name, and CategoryName supplies GroupName.
        /// </summary>
        private Authority BuildAuthority(DataRow row)
        {
            Authority result = new Authority();

            if (!row.IsNullOrMissing("Description"))
                result.Description = row.Field<string>("Description");

            if (!row.IsNullOrMissing("AuthorityId"))
                result.AuthorityId = row.Field<int>("AuthorityId");

            if (!row.IsNullOrMissing("Authority"))
                result.Name = row.Field<string>("Authority");

            if (!row.IsNullOrMissing("Source"))
                result.Source = row.Field<string>("Source");

            if (!row.IsNullOrMissing("AuthorityGroupId"))
                result.GroupId = row.Field<int>("AuthorityGroupId");

            if (!row.IsNullOrMissing("CategoryName"))
                result.GroupName = row.Field<string>("CategoryName");

            return result;
        }

        /// <summary>
        /// Same guarded mapping for departments; DateAdded and LastModified must hold DateTime
        /// values when they are read.
        /// </summary>
        private AuthorityDepartment BuildAuthorityDepartment(DataRow row)
        {
            var result = new AuthorityDepartment();

            if (!row.IsNullOrMissing("AuthorityDepartmentId"))
                result.AuthorityDepartmentId = row.Field<int>("AuthorityDepartmentId");

            if (!row.IsNullOrMissing("AuthorityLocationId"))
                result.AuthorityLocationId = row.Field<int>("AuthorityLocationId");

            if (!row.IsNullOrMissing("DepartmentName"))
                result.DepartmentName = row.Field<string>("DepartmentName");

            if (!row.IsNullOrMissing("DateAdded"))
                result.DateAdded = row.Field<DateTime>("DateAdded");

            if (!row.IsNullOrMissing("LastModified"))
                result.LastModified = row.Field<DateTime>("LastModified");

            return result;
        }

        /// <summary>
        /// Builds only the group header; the callers that group rows append the authorities.
        /// </summary>
        private AuthorityGroup BuildAuthorityGroup(DataRow row)
        {
            var result = new AuthorityGroup();

            if (!row.IsNullOrMissing("AuthorityGroupId"))
                result.AuthorityGroupId = row.Field<int>("AuthorityGroupId");

            if (!row.IsNullOrMissing("CategoryName"))
                result.Name = row.Field<string>("CategoryName");



            return result;
        }

        private AuthorityRole BuildAuthorityRole(DataRow row)
        {
            var result = new AuthorityRole();

            if (!row.IsNullOrMissing("AuthorityRoleId"))
                result.AuthorityRoleId = row.Field<int>("AuthorityRoleId");

            if (!row.IsNullOrMissing("AuthorityDepartmentId"))
                result.AuthorityDepartmentId = row.Field<int>("AuthorityDepartmentId");

            if (!row.IsNullOrMissing("RoleName"))
                result.RoleName = row.Field<string>("RoleName");

            if (!row.IsNullOrMissing("LastModified"))
                result.LastModified = row.Field<DateTime>("LastModified");

            if (!row.IsNullOrMissing("DateAdded"))
                result.DateAdded = row.Field<DateTime>("DateAdded");

            return result;
        }

        /// <summary>
        /// This builder calls DataRow.IsNull, which throws when the column is absent, so location
        /// result tables must include both AuthorityLocationId and LocationName.
        /// </summary>
        private AuthorityLocation BuildAuthorityLocation(DataRow row)
        {
            var result = new AuthorityLocation();

            if (!row.IsNull("AuthorityLocationId"))
                result.AuthorityLocationId = row.Field<int>("AuthorityLocationId");

            if (!row.IsNull("LocationName"))
                result.LocationName = row.Field<string>("LocationName");

            return result;
        }

        /// <summary>
        /// Returns the id of a department with this name under the location, or null;
        /// NewDpartmentProcessor uses it as its duplicate check.
        /// </summary>
        public int? CheckDepartmentExists(int locationId, string name)
        {
            using (Layer.NewConnection())
                return Layer.GetDepartmentId(locationId, name);
        }

        internal int? CheckRoleExists(int departmentId, string name)
        {
            using (Layer.NewConnection())
                return Layer.GetRoleId(departmentId, name);
        }

        /// <summary>
        /// Groups all authority rows by AuthorityGroupId in first-seen order: rows (g1,a1),
        /// (g2,a2), (g1,a3) give [g1:{a1,a3}, g2:{a2}]. Returns null rather than an empty list when
        /// the query yields no rows.
        /// </summary>
        public List<AuthorityGroup> GetAuthorities()
        {
            DataTable results = null;
            using (Layer.NewConnection())
                results = Layer.SelectAllAuthorities();
            if (results.IsNullOrEmpty()) return null;

            var authorityGroups = new List<AuthorityGroup>();
            foreach (DataRow row in results.Rows)
            {
                // Field<int> throws on DBNull, so every row needs a group id. The FirstOrDefault
                // scan makes grouping cost about rows times groups.
                var agid = row.Field<int>("AuthorityGroupId");
                var ag = authorityGroups.FirstOrDefault(X => X.AuthorityGroupId == agid);
                if (ag == null)
                {
                    ag = BuildAuthorityGroup(row);
                    authorityGroups.Add(ag);
                }
                var au = BuildAuthority(row);
                ag.Authorities.Add(au);
            }
            return authorityGroups;
        }

        public virtual List<AuthorityDepartment> GetDepartments(int locationId)
        {
            DataTable results = null;
            using (Layer.NewConnection())
                results = Layer.GetDepartments(locationId);
            if (results.IsNullOrEmpty()) return null;

            var list = new List<AuthorityDepartment>();
            foreach (DataRow row in results.Rows)
            {
                var department = BuildAuthorityDepartment(row);
                if (department != null)
                    list.Add(department);
            }
            return list;
        }

        public List<AuthorityLocation> GetLocations()
        {
            DataTable results = null;
            using (Layer.NewConnection())
                results = Layer.GetLocations();
            if (results.IsNullOrEmpty()) return null;

            var list = new List<AuthorityLocation>();
            foreach (DataRow row in results.Rows)
            {
                var location = BuildAuthorityLocation(row);
                if (location != null)
                    list.Add(location);
            }
            return list;
        }

        /// <summary>
        /// A cache hit returns the stored list at once. On a miss, rows are loaded, grouped as in
        /// GetAuthorities, and stored under the profile id. An empty result returns null and is
        /// never cached, so such profiles go to the database on every call.
        /// </summary>
        public List<AuthorityGroup> GetProfile(int profileId)
        {
            var cached = cache.FromCache<List<AuthorityGroup>>(profileId.ToString());
            if (cached != null) return cached;

            DataTable results = null;
            using (Layer.NewConnection())
                results = Layer.GetProfile(profileId);
            if (results.IsNullOrEmpty()) return null;

            var authorityGroups = new List<AuthorityGroup>();
            foreach (DataRow row in results.Rows)
            {
                var agid = row.Field<int>("AuthorityGroupId");
                var ag = authorityGroups.FirstOrDefault(X => X.AuthorityGroupId == agid);
                if (ag == null)
                {
                    ag = BuildAuthorityGroup(row);
                    authorityGroups.Add(ag);
                }
                var au = BuildAuthority(row);
                ag.Authorities.Add(au);
            }
            // SetAuthorityPersistence rewrites this same key and ClearChildrenCache evicts it, so
            // those methods stay in step with this read.
            cache.ToCache(profileId.ToString(), authorityGroups, 0);

            return authorityGroups;
        }

        public int GetProfileId(int locationId, int departmentId, int roleId)
        {
            using (Layer.NewConnection())
                return Layer.GetProfileId(locationId, departmentId, roleId);
        }

        internal List<AuthorityRole> GetRoles(int departmentId)
        {
            DataTable results = null;
            using (Layer.NewConnection())
                results = Layer.GetRoles(departmentId);
            if (results.IsNullOrEmpty()) return null;

            var list = new List<AuthorityRole>();
            foreach (DataRow row in results.Rows)
            {
                var role = BuildAuthorityRole(row);
                if (role != null)
                    list.Add(role);
            }
            return list;
        }

        /// <summary>
        /// Collects AuthorityProfileId values and skips rows that fail the IsNullOrMissing guard.
        /// An empty table gives null, which is why both callers check before AddRange.
        /// </summary>
        internal List<int> GetProfileIdsFromTable(DataTable table)
        {
            if (table.IsNullOrEmpty()) return null;
            var list = new List<int>();
            foreach (DataRow row in table.Rows)
                if (!row.IsNullOrMissing("AuthorityProfileId"))
                {
                    var profileId = row.Field<int>("AuthorityProfileId");
                    list.Add(profileId);
                }
            return list;

        }

        /// <summary>
        /// The authority must exist before anything is written, or an exception is thrown. The
        /// cached list is patched only after the SetAuthority call succeeds, and child caches are
        /// cleared last. If the provider call throws, the bare rethrow passes the exception on, the
        /// cache is left as it was, and ClearChildrenCache is skipped.
        /// </summary>
        internal void SetAuthorityPersistence(int authorityId, int profileId, bool allowed)
        {
            var profile = GetProfile(profileId);
            // A profile with no rows starts from an empty list, so a grant can still create its
            // first group.
            if (profile == null) profile = new List<AuthorityGroup>();
            var authority = SelectAuthority(authorityId);
            if (authority == null) throw new Exception(string.Format("Authority {0} not found", authorityId));

            // Stamps the authority with the profile's source string before it goes into the cached
            // list.
            authority.Source = SelectProfileSource(profileId);

            try
            {
                using (Layer.NewConnection())
                    Layer.SetAuthority(authorityId, profileId, allowed);

                var grp = profile.FirstOrDefault(G => G.AuthorityGroupId == authority.GroupId);

                // Revoke: drops every matching authority from its group and removes the group once
                // it is empty; revoking 9 from a group B:[9] removes group B entirely.
                if (!allowed)
                {
                    if (grp != null)
                    {
                        grp.Authorities.RemoveAll(A => A.AuthorityId == authority.AuthorityId);

                        if (grp.Authorities.Count < 1)
                            profile.Remove(grp);
                    }
                }
                else
                {
                    // Grant: creates the group from the authority's GroupId and GroupName if the
                    // profile lacks it, then adds the authority unless it is already present, so a
                    // repeated grant adds no duplicate.
                    if (grp == null)
                    {
                        grp = new AuthorityGroup()
                        {
                            AuthorityGroupId = authority.GroupId,
                            Name = authority.GroupName
                        };
                        profile.Add(grp);
                    }

                    if (!grp.Authorities.Exists(X => X.AuthorityId == authority.AuthorityId))
                        grp.Authorities.Add(authority);
                }

                // Writes the patched list back under the profile id, so later GetProfile calls see
                // the change without reloading.
                cache.ToCache(profileId.ToString(), profile, 0);
            }
            catch
            {
                throw;
            }

            // Reached only when the try block completed without an exception.
            ClearChildrenCache(profileId);
        }

        /// <summary>
        /// Evicts the cached group lists of profiles below this one. A Department profile clears
        /// its role profiles; a Location profile clears its department profiles and the role
        /// profiles under each of them. Any other source string, including null, clears nothing,
        /// and the comparison is case-sensitive.
        /// </summary>
        internal void ClearChildrenCache(int profileId)
        {

            var source = SelectProfileSource(profileId);

            var children = new List<int>();
            if ("Department".Equals(source))
                PopulateDepartmentChildrenProfileIds(profileId
                , children);
            if ("Location".Equals(source))
            {
                PopulateLocationChildrenProfileIds(profileId, children);
                // Role profile ids are gathered in a separate list because adding to children
                // while the foreach enumerates it would throw.
                var departmentChildren = new List<int>();
                foreach (var child in children)
                    PopulateDepartmentChildrenProfileIds(child, departmentChildren);
                children.AddRange(departmentChildren);
            }
            foreach (var child in children)
                cache.ClearCache(child.ToString());
        }

        /// <summary>
        /// Appends the department profile ids under this profile's location to the caller's list;
        /// if profile information has no location, 0 is passed to the provider.
        /// </summary>
        private void PopulateLocationChildrenProfileIds(int profileId, List<int> children)
        {
            var locationId = GetLocationIdFromProfile(profileId);
            using (Layer.NewConnection())
            {
                var profileIds = Layer.GetChildDepartmentProfileIds(locationId);
                var childProfileIds = GetProfileIdsFromTable(profileIds);
                if (childProfileIds != null)
                    children.AddRange(childProfileIds);

            }
        }

        /// <summary>
        /// Appends the role profile ids under this profile's department to the caller's list in the
        /// same way.
        /// </summary>
        private void PopulateDepartmentChildrenProfileIds(int profileId, List<int> children)
        {
            var departmentId = GetDepartmentIdFromProfile(profileId);
            using (Layer.NewConnection())
            {
                var profileIds = Layer.GetChildRoleProfileIds(departmentId);
                var childProfileIds = GetProfileIdsFromTable(profileIds);
                if (childProfileIds != null)
                    children.AddRange(childProfileIds);

            }
        }

        /// <summary>
        /// Shares the profileInformation_ cache entry with the other getters ending in FromProfile.
        /// Whichever runs first stores the first information row, and later calls read their own
        /// column from it. Returns 0 when no row exists or the column fails the guard, and nothing
        /// is cached when no row exists.
        /// </summary>
        public virtual int GetLocationIdFromProfile(int profileId)
        {
            var cachedInfo = cache.FromCache<DataRow>(string.Format("profileInformation_{0}", profileId));
            if (cachedInfo != null)
                return cachedInfo.IsNullOrMissing("LocationId") ? 0 : cachedInfo.Field<int>("LocationId");

            var result = 0;
            using (Layer.NewConnection())
            {
                var profileInformation = Layer.GetProfileInformation(profileId);
                if (profileInformation != null && profileInformation.Rows.Count > 0)
                {
                    var info = profileInformation.Rows[0];
                    if (!info.IsNullOrMissing("LocationId"))
                        result = info.Field<int>("LocationId");
                    cache.ToCache(string.Format("profileInformation_{0}", profileId), info, 60);
                }
            }
            return result;

        }





        /// <summary>
        /// On a cache hit the column is read straight from the stored row; on a miss, null comes
        /// back when there is no profile information.
        /// </summary>
        public virtual string GetLocationNameFromProfile(int profileId)
        {
            var columnName = "LocationName";
            var cachedInfo = cache.FromCache<DataRow>(string.Format("profileInformation_{0}", profileId));
            if (cachedInfo != null)
                return cachedInfo.Field<string>(columnName);

            string result = null;
            using (Layer.NewConnection())
            {
                var profileInformation = Layer.GetProfileInformation(profileId);
                if (profileInformation != null && profileInformation.Rows.Count > 0)
                {
                    var info = profileInformation.Rows[0];
                    if (!info.IsNullOrMissing(columnName))
                        result = info.Field<string>(columnName);
                    cache.ToCache(string.Format("profileInformation_{0}", profileId), info, 60);
                }
            }
            return result;
        }

        /// <summary>
        /// Same shared-row pattern, reading DepartmentName.
        /// </summary>
        public virtual string GetDepartmentNameFromProfile(int profileId)
        {
            var columnName = "DepartmentName";

            var cachedInfo = cache.FromCache<DataRow>(string.Format("profileInformation_{0}", profileId));
            if (cachedInfo != null)
                return cachedInfo.Field<string>(columnName);

            string result = null;
            using (Layer.NewConnection())
            {
                var profileInformation = Layer.GetProfileInformation(profileId);
                if (profileInformation != null && profileInformation.Rows.Count > 0)
                {
                    var info = profileInformation.Rows[0];
                    if (!info.IsNullOrMissing(columnName))
                        result = info.Field<string>(columnName);
                    cache.ToCache(string.Format("profileInformation_{0}", profileId), info, 60);
                }
            }
            return result;
        }

        /// <summary>
        /// Same shared-row pattern, reading RoleName.
        /// </summary>
        public virtual string GetRoleNameFromProfile(int profileId)
        {
            var columnName = "RoleName";

            var cachedInfo = cache.FromCache<DataRow>(string.Format("profileInformation_{0}", profileId));
            if (cachedInfo != null)
                return cachedInfo.Field<string>(columnName);

            string result = null;
            using (Layer.NewConnection())
            {
                var profileInformation = Layer.GetProfileInformation(profileId);
                if (profileInformation != null && profileInformation.Rows.Count > 0)
                {
                    var info = profileInformation.Rows[0];
                    if (!info.IsNullOrMissing(columnName))
                        result = info.Field<string>(columnName);
                    cache.ToCache(string.Format("profileInformation_{0}", profileId), info, 60);
                }
            }
            return result;
        }

        /// <summary>
        /// Department id from the shared row, or 0 when unavailable;
        /// PopulateDepartmentChildrenProfileIds passes it on to the provider as is.
        /// </summary>
        public virtual int GetDepartmentIdFromProfile(int profileId)
        {
            var cachedInfo = cache.FromCache<DataRow>(string.Format("profileInformation_{0}", profileId));
            if (cachedInfo != null)
                return cachedInfo.IsNullOrMissing("DepartmentId") ? 0 : cachedInfo.Field<int>("DepartmentId");

            var result = 0;
            using (Layer.NewConnection())
            {
                var profileInformation = Layer.GetProfileInformation(profileId);
                if (profileInformation != null && profileInformation.Rows.Count > 0)
                {
                    var info = profileInformation.Rows[0];
                    if (!info.IsNullOrMissing("DepartmentId"))
                        result = info.Field<int>("DepartmentId");
                    cache.ToCache(string.Format("profileInformation_{0}", profileId), info, 60);
                }
            }
            return result;
        }

        /// <summary>
        /// Role id from the shared row, or 0 when unavailable.
        /// </summary>
        public virtual int GetRoleIdFromProfile(int profileId)
        {
            var cachedInfo = cache.FromCache<DataRow>(string.Format("profileInformation_{0}", profileId));
            if (cachedInfo != null)
                return cachedInfo.IsNullOrMissing("RoleId") ? 0 : cachedInfo.Field<int>("RoleId");

            var result = 0;
            using (Layer.NewConnection())
            {
                var profileInformation = Layer.GetProfileInformation(profileId);
                if (profileInformation != null && profileInformation.Rows.Count > 0)
                {
                    var info = profileInformation.Rows[0];
                    if (!info.IsNullOrMissing("RoleId"))
                        result = info.Field<int>("RoleId");
                    cache.ToCache(string.Format("profileInformation_{0}", profileId), info, 60);
                }
            }
            return result;
        }

        /// <summary>
        /// Caches only non-null results, so a profile with no source queries the database on every
        /// call. ClearChildrenCache chooses its branch from this value, and SetAuthorityPersistence
        /// stamps it onto the authority.
        /// </summary>
        public string SelectProfileSource(int profileId)
        {
            var cachedSource = cache.FromCache<string>(string.Format("profileSource_{0}", profileId));
            if (cachedSource != null)
                return cachedSource;

            string result = null;
            using (Layer.NewConnection())
            {
                result = Layer.SelectProfileSource(profileId);
            }

            if (result != null) cache.ToCache(string.Format("profileSource_{0}", profileId), result, 60);

            return result;
        }

        /// <summary>
        /// Builds the Authority from the first row only and caches it under authority_ plus the id.
        /// No rows gives null, which SetAuthorityPersistence turns into an exception.
        /// </summary>
        private Authority SelectAuthority(int authorityId)
        {
            var cachedAuthority = cache.FromCache<Authority>(string.Format("authority_{0}", authorityId));
            if (cachedAuthority != null)
                return cachedAuthority;

            DataTable result = null;
            using (Layer.NewConnection())
            {
                result = Layer.SelectAuthority(authorityId);
            }
            if (result.IsNullOrEmpty()) return null;
            var authority = BuildAuthority(result.Rows[0]);
            if (authority != null) cache.ToCache(string.Format("authority_{0}", authorityId), authority, 60);
            return authority;
        }
    }
}
