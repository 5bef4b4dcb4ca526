/*
 * Holds one location's id and name.
 */
namespace CysaRio.Authorities.Entities
{
    public class AuthorityLocation
    {
        public int AuthorityLocationId { get; set; }
        public string LocationName { get; set; }
    }
}
