/*
 * Sets out the members that sync code needs from an entity: identifiers, a status, a dictionary
 * form, deletion and a login check.
 */
using System.Collections.Specialized;

namespace Paprika.Data
{
	public interface ISyncItemBase
	{
		int Id { get; set; }
		string Uid { get; set; }
		string Status { get; set; }
		OrderedDictionary ToDictionary();
		void DeleteObject();
		void DeleteObjectFromSync();
		bool IsLoggedIn();
	}
}
