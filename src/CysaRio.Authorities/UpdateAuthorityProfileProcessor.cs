/*
 * Forwards a grant or revoke of one authority on one profile to AuthorityPersistence.
 */
using CysaRio.Authorities.Persistence;

namespace CysaRio.Authorities.Processors
{
	public class UpdateAuthorityProfileProcessor
	{
		public void SetAuthority(int authorityId, int profileId, bool allowed)
		{
			var p = new AuthorityPersistence();
			p.SetAuthorityPersistence(authorityId, profileId, allowed);
		}
	}
}
