/*
 * Names a group of authorities. The readonly list starts empty and cannot be replaced by another
 * list.
 */
using System.Collections.Generic;

namespace CysaRio.Authorities.Entities
{
    public class AuthorityGroup
    {
        public int AuthorityGroupId { get; set; }
        public string Name { get; set; }
        public readonly List<Authority> Authorities=new List<Authority>();
    }
}
