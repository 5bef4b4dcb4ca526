/*
 * Checks whether a profile holds an authority by asking AuthorityPersistence to search that
 * profile's authority groups.
 */
using CysaRio.Authorities.Entities;
using CysaRio.Authorities.Persistence;

namespace CysaRio.Authorities.Processors
{
	public class AuthorityMonitor
	{
		public bool IsGranted(int profileId, int authorityId)
		{
			var p = new AuthorityPersistence();
			return p.CheckAuthority(profileId, authorityId);
		}		
	}
}
