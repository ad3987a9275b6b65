/*
 * Declares hashing a string and checking a string against a given hash.
 */
namespace Lannetra.Common.Update2X.Util
{
	#region using


	#endregion

	public interface IHash
	{
		string GetHash(string value);

		bool VerifyHash(string hash, string value);
	}
}
