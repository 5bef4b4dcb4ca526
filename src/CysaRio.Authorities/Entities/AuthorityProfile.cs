/*
 * Holds one profile with its location, department and role ids and a readonly list of authorities
 * that starts empty.
 */
using System.Collections.Generic;

namespace CysaRio.Authorities.Entities
{
    public class AuthorityProfile
    {
        public int AuthorityProfileId { get; set; }
        public int LocationId { get; set; }
        public int DepartmentId { get; set; }
        public int RoleId { get; set; }
        public readonly List<Authority> Authorities=new List<Authority>();
    }
}
