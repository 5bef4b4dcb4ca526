/*
 * Holds one department row, tied to its location by AuthorityLocationId, with its added and
 * modified times.
 */
using System;

namespace CysaRio.Authorities.Entities
{
    public class AuthorityDepartment
    {
        public int AuthorityDepartmentId { get; set; }
        public int AuthorityLocationId { get; set; }
        public string DepartmentName { get; set; }
        public DateTime DateAdded { get; set; }
        public DateTime LastModified { get; set; }
    }
}
