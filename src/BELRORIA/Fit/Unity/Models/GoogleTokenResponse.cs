/*
 * Plain data holder for token response fields, with an error string beside the tokens.
 */
namespace BELRORIA.Fit.Unity.Models
{
	class GoogleTokenResponse
	{
		public string error;
		public string access_token;
		public string token_type;
		public int expires_in;
		public string refresh_token;
		public string id_token;
	}
}
