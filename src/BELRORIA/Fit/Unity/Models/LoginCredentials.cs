/*
 * Holds an email and password for a sign-in request; both constructors set returnSecureToken to
 * true, and the parameterless one starts both strings empty.
 */
namespace BELRORIA.Fit.Unity.Models
{
	public class LoginCredentials
	{
		public LoginCredentials(string Email, string Password)
		{
			email = Email;
			password = Password;
			returnSecureToken = true;
		}

		public LoginCredentials()
		{
			email = "";
			password = "";
			returnSecureToken = true;
		}

		public string email { get; set; }
		public string password { get; set; }
		public bool returnSecureToken { get; set; }
	}
}
