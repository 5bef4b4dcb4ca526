/*
 * Holds one role row, tied to its department by AuthorityDepartmentId, with its added and modified
 * times.
 */
using System;

namespace CysaRio.Authorities.Entities
{
    public class AuthorityRole
    {
        public int AuthorityRoleId { get; set; }
        public int AuthorityDepartmentId { get; set; }
        public string RoleName { get; set; }
        public DateTime DateAdded { get; set; }
        public DateTime LastModified { get; set; }
    }
}
