/*
 * Plain record of one authority; Source and GroupName can be set only within this assembly.
 */
namespace CysaRio.Authorities.Entities
{
	public class Authority
	{
		public int AuthorityId { get; set; }
		public string Name { get; set; }
		public string Description { get; set; }
		public int GroupId { get; set; }
		public string Source { get; internal set; }
		public string GroupName { get; internal set; }
	}
}
