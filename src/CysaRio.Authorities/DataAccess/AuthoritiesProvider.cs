/*
 * Reads and writes a SQL Server hierarchy of locations, departments and roles, and the authorities
 * assigned to their profiles. Each profile row created by the insert methods here sets one of its
 * three level ids and leaves the other two at zero, and the read queries depend on that by testing
 * each id for a value above zero. Every method builds its SQL text, passes values through
 * AddParameter, and runs the command with members inherited from SqlDataHelper inside a using
 * block. GetProfile and GetProfileInformation walk a profile up from role to department to
 * location within one batch.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using CysaRio.Helpers;
using CysaRio.Helpers.Data;

namespace CysaRio.Authorities.DataAccess
{
    public class AuthoritiesProvider : SqlDataHelper
    {
        /// <summary>
        /// Stores the string in the inherited ConnectionString property so that the parameterless
        /// NewConnection override can build connections from it.
        /// </summary>
        public AuthoritiesProvider(string connectionString)
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Creates a department under the location and then its profile row (0, departmentId, 0) in
        /// one batch, so each scope_identity picks up the id of the insert just before it. Returns
        /// the new profile id, not the department id; GetDepartmentId can find the department by
        /// name. A null or DBNull scalar comes back as 0.
        /// </summary>
        internal int AddDepartmentAndProfile(int locationId, string name)
        {
            var sql = new StringBuilder();
            sql.AppendLine("DECLARE @DepartmentId INT;");
            sql.AppendLine("INSERT INTO AuthorityDepartments (AuthorityLocationId, DepartmentName) VALUES (@LocationId, @name);");
            sql.AppendLine("SET @DepartmentId = scope_identity();");
            sql.AppendLine("DECLARE @ProfileId INT;");
            sql.AppendLine("INSERT INTO AuthorityProfiles (AuthorityLocationId, AuthorityDepartmentId, AuthorityRoleId) VALUES (0, @DepartmentId, 0);");
            sql.AppendLine("SET @ProfileId = scope_identity();");
            sql.AppendLine("SELECT @ProfileId as ProfileId");

            using (var cmd = NewQuery(sql.ToString()))
            {
                AddParameter(cmd, "@LocationId", SqlDbType.Int, locationId);
                AddParameter(cmd, "@name", SqlDbType.NVarChar, name);

                var result = ExecuteScalar(cmd);

                if (result == null || result == DBNull.Value)
                {
                    return 0;
                }

                return Convert.ToInt32(result);
            }
        }

        /// <summary>
        /// Grants or withdraws one authority on one profile: when allowed is true an assignment row
        /// is inserted, otherwise the matching row is deleted. Deleting a pair that is not assigned
        /// affects no rows and raises no error.
        /// </summary>
        internal void SetAuthority(int authorityId, int profileId, bool allowed)
        {
            var sql = allowed ? "INSERT INTO AuthorityProfileAssignments (AuthorityProfileId, AuthorityId) VALUES (@ProfileId, @AuthorityId);" : "DELETE FROM AuthorityProfileAssignments WHERE AuthorityProfileId = @ProfileId AND AuthorityId = @AuthorityId;";
            using (var cmd = NewQuery(sql))
            {
                AddParameter(cmd, "@AuthorityId", SqlDbType.Int, authorityId);
                AddParameter(cmd, "@ProfileId", SqlDbType.Int, profileId);
                ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Same pattern as AddDepartmentAndProfile, one level down: the role is linked to the
        /// department, its profile row is (0, 0, roleId), and the profile id is returned, or 0 when
        /// the batch yields null or DBNull.
        /// </summary>
        internal int AddRoleAndProfile(int departmentId, string name)
        {
            var sql = new StringBuilder();
            sql.AppendLine("DECLARE @RoleId INT;");
            sql.AppendLine("INSERT INTO AuthorityRoles (AuthorityDepartmentId, RoleName) VALUES (@DepartmentId, @name);");
            sql.AppendLine("SET @RoleId = scope_identity();");
            sql.AppendLine("DECLARE @ProfileId INT;");
            sql.AppendLine("INSERT INTO AuthorityProfiles (AuthorityLocationId, AuthorityDepartmentId, AuthorityRoleId) VALUES (0, 0, @RoleId);");
            sql.AppendLine("SET @ProfileId = scope_identity();");
            sql.AppendLine("SELECT @ProfileId as ProfileId");

            using (var cmd = NewQuery(sql.ToString()))
            {
                AddParameter(cmd, "@DepartmentId", SqlDbType.Int, departmentId);
                AddParameter(cmd, "@name", SqlDbType.NVarChar, name);

                var result = ExecuteScalar(cmd);

                if (result == null || result == DBNull.Value)
                {
                    return 0;
                }

                return Convert.ToInt32(result);
            }
        }

        public override SqlConnection NewConnection()
        {
            return NewConnection(ConnectionString);
        }

        /// <summary>
        /// Saves the given string as ConnectionString, so a later parameterless call reuses it. It
        /// then creates a new SqlConnection, stores it in the inherited Connection property and
        /// returns it. Each call replaces the stored reference with a new instance, and nothing is
        /// opened here.
        /// </summary>
        public override SqlConnection NewConnection(string connectionString)
        {
            if (ConnectionString != connectionString)
            {
                ConnectionString = connectionString;
            }
            Connection = new SqlConnection(connectionString);
            return Connection;
        }

        /// <summary>
        /// Returns the departments of one location. Unlike locations and roles, they are sorted by
        /// name in descending order.
        /// </summary>
        public DataTable GetDepartments(int locationId)
        {
            const string sql = "SELECT AuthorityDepartmentId, AuthorityLocationId, DepartmentName, DateAdded, LastModified FROM AuthorityDepartments WHERE AuthorityLocationId = @LocationId ORDER BY DepartmentName DESC";

            using (var cmd = NewQuery(sql))
            {
                AddParameter(cmd, "@LocationId", SqlDbType.Int, locationId);

                return FillTable(cmd);
            }
        }

        public DataTable GetLocations()
        {
            const string sql = "SELECT AuthorityLocationId, LocationName FROM AuthorityLocations ORDER BY LocationName;";
            
            using (var cmd = NewQuery(sql))
            {
                return FillTable(cmd);
            }
        }

        /// <summary>
        /// Resolves a profile to its full chain in one batch. The profile row supplies one nonzero
        /// level. If that level is a role, the role's department is looked up, and if a department
        /// is then known, its location is looked up. Example: profile (0, 0, 7), where role 7
        /// belongs to department 3 at location 2, yields RoleId 7, DepartmentId 3 and LocationId 2,
        /// plus the three names. Levels below the profile's own keep their zero id and get a null
        /// name. An unknown profile id leaves every variable NULL, so the single row is all nulls.
        /// </summary>
        internal DataTable GetProfileInformation(int profileId)
        {
            var sql = new StringBuilder();
            sql.AppendLine("DECLARE @LocationId INT, @DepartmentId INT, @RoleId INT;")
                .AppendLine("SELECT @LocationId = AuthorityLocationId, @DepartmentId = AuthorityDepartmentId, @RoleId = AuthorityRoleId")
                .AppendLine("FROM AuthorityProfiles")
                .AppendLine("WHERE AuthorityProfileId = @ProfileId;")
                .AppendLine()
                .AppendLine("IF @RoleId > 0")
                .AppendLine("SELECT @DepartmentId = AuthorityDepartmentId FROM AuthorityRoles WHERE AuthorityRoleId = @RoleId;")
                .AppendLine("")
                .AppendLine("IF @DepartmentId > 0")
                .AppendLine("SELECT @LocationId = AuthorityLocationId FROM AuthorityDepartments WHERE AuthorityDepartmentId = @DepartmentId;")
                .AppendLine()
                .AppendLine("select @roleId as 'RoleId', @departmentId as 'DepartmentId', @locationId as 'LocationId',")
                .AppendLine("(SELECT LocationName FROM AuthorityLocations WHERE AuthorityLocationId = @LocationId) as 'LocationName',")
                .AppendLine("(SELECT DepartmentName FROM AuthorityDepartments WHERE AuthorityDepartmentId = @DepartmentId) as 'DepartmentName',")
                .AppendLine("(SELECT RoleName FROM AuthorityRoles WHERE AuthorityRoleId = @RoleId) as 'RoleName';")
                .AppendLine("");

            using (var cmd = NewQuery(sql.ToString()))
            {
                AddParameter(cmd, "@ProfileId", SqlDbType.Int, profileId);

                return FillTable(cmd);
            }
        }

        public int GetProfileId(int locationId, int departmentId, int roleId)
        {
            const string sql = "SELECT AuthorityProfileId FROM AuthorityProfiles WHERE {0} = {1}";

            var pName = roleId > 0 ? "AuthorityRoleId" : (departmentId > 0 ? " AuthorityDepartmentId" : "AuthorityLocationId");
            var pKey = roleId > 0 ? "@RoleId" : (departmentId > 0 ? "@DepartmentId" : "@LocationId");
            var pValue = roleId > 0 ? roleId : (departmentId > 0 ? departmentId : locationId);

            using (var cmd = NewQuery(String.Format(sql, pName, pKey)))
            {
                AddParameter(cmd, pKey, SqlDbType.Int, pValue);

                return ExecuteScalar<int>(cmd);
            }
        }

        internal DataTable GetRoles(int departmentId)
        {
            const string sql = "SELECT * FROM AuthorityRoles WHERE AuthorityDepartmentId = @DepartmentId ORDER BY RoleName";

            using (var cmd = NewQuery(sql))
            {
                AddParameter(cmd, "@DepartmentId", SqlDbType.Int, departmentId);

                return FillTable(cmd);
            }
        }

        /// <summary>
        /// Looks up a role by exact name within its department. It returns null when no row
        /// matches, so callers can tell a missing role apart from an id.
        /// </summary>
        internal int? GetRoleId(int departmentId, string name)
        {
            const string sql = "SELECT AuthorityRoleId FROM AuthorityRoles WHERE AuthorityDepartmentId = @DepartmentId and RoleName = @name";

            using (var cmd = NewQuery(sql))
            {
                AddParameter(cmd, "@DepartmentId", SqlDbType.Int, departmentId);
                AddParameter(cmd, "@name", SqlDbType.NVarChar, name);
                var result = ExecuteScalar(cmd);

                return result == null || result == DBNull.Value ? (int?)null : Convert.ToInt32(result);
            }
        }

        /// <summary>
        /// Creates a location and its profile (locationId, 0, 0) in one batch. Unlike
        /// AddDepartmentAndProfile and AddRoleAndProfile, it returns the new location id rather
        /// than the profile id; GetProfileId(locationId, 0, 0) finds that profile.
        /// </summary>
        public int InsertLocation(string name)
        {
            // scope_identity returns a numeric value, so it is converted to INT before it is
            // stored and selected.
            const string sql = "DECLARE @LocationId INT; INSERT INTO AuthorityLocations(LocationName) VALUES(@LocationName);"
                               + "SELECT @LocationId = CONVERT(INT, scope_identity());"
                               + "INSERT INTO AuthorityProfiles(AuthorityLocationId, AuthorityDepartmentId, AuthorityRoleId) VALUES(@LocationId, 0, 0);"
                               + "SELECT @LocationId as AuthorityLocationId;";
            using (var cmd = NewQuery(sql))
            {
                AddParameter(cmd, "@LocationName", SqlDbType.NVarChar, name);

                return ExecuteScalar<int>(cmd);
            }
        }

        /// <summary>
        /// Department counterpart of GetRoleId: it matches the exact name within the location and
        /// returns null when nothing matches.
        /// </summary>
        internal int? GetDepartmentId(int locationId, string name)
        {
            const string sql = "SELECT AuthorityDepartmentId FROM AuthorityDepartments WHERE AuthorityLocationId = @LocationId and DepartmentName = @name";

            using (var cmd = NewQuery(sql))
            {
                AddParameter(cmd, "@LocationId", SqlDbType.Int, locationId);
                AddParameter(cmd, "@name", SqlDbType.NVarChar, name);
                var result = ExecuteScalar(cmd);

                return result == null || result == DBNull.Value ? (int?)null : Convert.ToInt32(result);
            }
        }

        /// <summary>
        /// The LEFT JOIN combined with the IS NOT NULL filter keeps only groups that have at least
        /// one authority. The result has one row per authority, ordered by category name and then
        /// by authority name.
        /// </summary>
        public DataTable SelectAllAuthorities()
        {
            string sql = "SELECT  AG.AuthorityGroupId, AG.CategoryName, A.AuthorityId, A.Authority, A.Description FROM AuthorityGroups AG LEFT JOIN Authorities A ";
            sql += " ON AG.AuthorityGroupId = A.AuthorityGroupId WHERE A.AuthorityId IS NOT NULL ORDER BY AG.CategoryName, A.Authority";

            using (var cmd = NewQuery(sql))
            {
                return FillTable(cmd);
            }
        }

        /// <summary>
        /// Builds the effective authority list of a profile. It first resolves location, department
        /// and role as GetProfileInformation does. It then collects, in that order, the authorities
        /// assigned to the location's profile, the department's profile and the role's profile,
        /// tagging each row with Source 'Location', 'Department' or 'Role'. A role profile
        /// therefore also returns what its department and location grant. An authority assigned at
        /// two levels appears once per level. The IS NOT NULL filters drop profiles that have no
        /// assignments, and a level whose id is zero or NULL adds nothing.
        /// </summary>
        internal DataTable GetProfile(int profileId)
        {
            var sql = new StringBuilder();
            sql.AppendLine("DECLARE @LocationId INT, @DepartmentId INT, @RoleId INT;")
                .AppendLine("SELECT @LocationId = AuthorityLocationId, @DepartmentId = AuthorityDepartmentId, @RoleId = AuthorityRoleId")
                .AppendLine("FROM AuthorityProfiles")
                .AppendLine("WHERE AuthorityProfileId = @ProfileId;")
                .AppendLine()
                .AppendLine("IF @RoleId > 0")
                .AppendLine("SELECT @DepartmentId = AuthorityDepartmentId FROM AuthorityRoles WHERE AuthorityRoleId = @RoleId;")
                .AppendLine("")
                .AppendLine("IF @DepartmentId > 0")
                .AppendLine("SELECT @LocationId = AuthorityLocationId FROM AuthorityDepartments WHERE AuthorityDepartmentId = @DepartmentId;")
                .AppendLine()
                .AppendLine("DECLARE @Auth TABLE(AuthorityId INT, AuthorityGroupId INT, CategoryName NVARCHAR(200),Authority NVARCHAR(100), [Description] NVARCHAR(MAX), DateAdded DATETIME, LastModified DATETIME, Source NVARCHAR(100));")
                .AppendLine("")
                .AppendLine("IF @LocationId > 0")
                .AppendLine("INSERT INTO @Auth SELECT A.AuthorityId, A.AuthorityGroupId, AGS.CategoryName,A.Authority, A.[Description], A.DateAdded, A.LastModified, 'Location'")
                .AppendLine("FROM AuthorityProfiles AP")
                .AppendLine("LEFT JOIN AuthorityProfileAssignments APS ON AP.AuthorityProfileId = APS.AuthorityProfileId")
                .AppendLine("LEFT JOIN Authorities A ON APS.AuthorityId = A.AuthorityId")
                .AppendLine("LEFT JOIN AuthorityGroups AGS ON A.AuthorityGroupId = AGS.AuthorityGroupId")
                .AppendLine("WHERE AuthorityLocationId = @LocationId")
                .AppendLine("AND A.AuthorityId IS NOT NULL;")
                .AppendLine()
                .AppendLine("IF @DepartmentId > 0")
                .AppendLine("INSERT INTO @Auth SELECT A.AuthorityId, A.AuthorityGroupId, AGS.CategoryName,A.Authority, A.[Description], A.DateAdded, A.LastModified, 'Department'")
                .AppendLine("FROM AuthorityProfiles AP")
                .AppendLine("LEFT JOIN AuthorityProfileAssignments APS ON AP.AuthorityProfileId = APS.AuthorityProfileId")
                .AppendLine("LEFT JOIN Authorities A ON APS.AuthorityId = A.AuthorityId")
                .AppendLine("LEFT JOIN AuthorityGroups AGS ON A.AuthorityGroupId = AGS.AuthorityGroupId")
                .AppendLine("WHERE AuthorityDepartmentId = @Departmentid")
                .AppendLine("AND A.AuthorityId IS NOT NULL;")
                .AppendLine()
                .AppendLine("IF @RoleId > 0")
                .AppendLine("INSERT INTO @Auth SELECT A.AuthorityId, A.AuthorityGroupId, AGS.CategoryName,A.Authority, A.[Description], A.DateAdded, A.LastModified, 'Role'")
                .AppendLine("FROM AuthorityProfiles AP")
                .AppendLine("LEFT JOIN AuthorityProfileAssignments APS ON AP.AuthorityProfileId = APS.AuthorityProfileId")
                .AppendLine("LEFT JOIN Authorities A ON APS.AuthorityId = A.AuthorityId")
                .AppendLine("LEFT JOIN AuthorityGroups AGS ON A.AuthorityGroupId = AGS.AuthorityGroupId")
                .AppendLine("WHERE AuthorityRoleId = @RoleId")
                .AppendLine("AND A.AuthorityId IS NOT NULL;")
                .AppendLine()
                .AppendLine("SELECT * FROM @Auth;");

            using (var cmd = NewQuery(sql.ToString()))
            {
                AddParameter(cmd, "@ProfileId", SqlDbType.Int, profileId);

                return FillTable(cmd);
            }
        }

        /// <summary>
        /// Returns the profile ids of every role in one department by joining roles to profiles on
        /// the role id. The department's own profile is not included.
        /// </summary>
        internal DataTable GetChildRoleProfileIds(int departmentId)
        {
            const string sql =
                "SELECT AP.AuthorityProfileId from AuthorityRoles AD join AuthorityProfiles AP on AD.AuthorityRoleID = AP.AuthorityRoleId WHERE AD.AuthorityDepartmentId = @AuthorityDepartmentId;";

            using (var cmd = NewQuery(sql))
            {
                AddParameter(cmd, "@AuthorityDepartmentId", SqlDbType.Int, departmentId);
                return FillTable(cmd);
            }
        }

        /// <summary>
        /// Returns the profile ids of every department at one location. The location's own profile
        /// and the profiles of roles under those departments are not included.
        /// </summary>
        internal DataTable GetChildDepartmentProfileIds(int locationId)
        {
            const string sql =
                "SELECT AP.AuthorityProfileId from AuthorityDepartments AD join AuthorityProfiles AP on AD.AuthorityDepartmentID = AP.AuthorityDepartmentId WHERE AD.AuthorityLocationId = @AuthorityLocationId;";

            using (var cmd = NewQuery(sql))
            {
                AddParameter(cmd, "@AuthorityLocationId", SqlDbType.Int, locationId);
                return FillTable(cmd);
            }
        }

        /// <summary>
        /// Returns one authority together with its group's category name. The LEFT JOIN keeps the
        /// authority even when its group row is missing, in which case CategoryName is null.
        /// </summary>
        public DataTable SelectAuthority(int authorityId)
        {
            const string sql =
                "SELECT AG.CategoryName, A.AuthorityId, A.AuthorityGroupId, A.Authority, A.Description, A.LastModified, A.DateAdded FROM Authorities A LEFT JOIN AuthorityGroups AG ON A.AuthorityGroupId = AG.AuthorityGroupId WHERE AuthorityId = @AuthorityId;";

            using (var cmd = NewQuery(sql))
            {
                AddParameter(cmd, "@AuthorityId", SqlDbType.Int, authorityId);
                return FillTable(cmd);
            }
        }

        /// <summary>
        /// Names the level a profile belongs to by testing its ids in the order location,
        /// department, role and returning the first one above zero; for example, (0, 3, 0) gives
        /// "Department". Returns null when no row is found or no id is positive.
        /// </summary>
        public string SelectProfileSource(int profileId)
        {
            const string sql =
                "SELECT AP.AuthorityLocationId, AP.AuthorityDepartmentId, AP.AuthorityRoleId FROM AuthorityProfiles AP WHERE AuthorityProfileId = @ProfileId;";

            using (var cmd = NewQuery(sql))
            {
                AddParameter(cmd, "@ProfileId", SqlDbType.Int, profileId);
                var table = FillTable(cmd);

                if (table.IsNullOrEmpty())
                {
                    return null;
                }

                foreach (var row in table.Rows.Cast<DataRow>())
                {
                    // Each column is read with Field<int> only after IsNullOrMissing returns false
                    // for it, and the first qualifying id ends the loop.
                    if (!row.IsNullOrMissing("AuthorityLocationId") && row.Field<int>("AuthorityLocationId") > 0)
                    {
                        return "Location";
                    }
                    if (!row.IsNullOrMissing("AuthorityDepartmentId") && row.Field<int>("AuthorityDepartmentId") > 0)
                    {
                        return "Department";
                    }
                    if (!row.IsNullOrMissing("AuthorityRoleId") && row.Field<int>("AuthorityRoleId") > 0)
                    {
                        return "Role";
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Lists a location's tree together with every profile attached at any level. Departments
        /// and roles are left joined, and each row is then joined to every profile whose location,
        /// department or role id matches it, so a row repeats once per matching profile. Example:
        /// one department with two roles gives two base rows. Each is matched by the location
        /// profile, the department profile and that role's profile, for six rows. A department with
        /// no roles still yields its location and department profile rows.
        /// </summary>
        public DataTable SelectProfilesByLocation(int locationId)
        {
            var sql  = new StringBuilder();

            sql.AppendLine("SELECT L.AuthorityLocationId, L.LocationName, D.AuthorityDepartmentId, D.DepartmentName, R.AuthorityRoleId, R.RoleName, P.AuthorityProfileId ")
                .AppendLine("FROM AuthorityLocations L LEFT JOIN AuthorityDepartments D ON L.AuthorityLocationId = D.AuthorityLocationId ")
                .AppendLine("LEFT JOIN AuthorityRoles R ON D.AuthorityDepartmentId = R.AuthorityDepartmentId")
                .AppendLine("LEFT JOIN AuthorityProfiles P ON L.AuthorityLocationId = P.AuthorityLocationId")
                .AppendLine("OR D.AuthorityDepartmentId = P.AuthorityDepartmentId OR R.AuthorityRoleId = P.AuthorityRoleId")
                .AppendLine("WHERE L.AuthorityLocationId = @LocationId");

            using (var cmd = NewQuery(sql.ToString()))
            {
                AddParameter(cmd, "@LocationId", SqlDbType.Int, locationId);
                return FillTable(cmd);
            }
        }
    }
}
