/*
 * Holds a user's identity and tokens, built from one of three JSON response shapes. Each static
 * factory deserializes the JSON through the given IJsonSerializer into a private shape class and
 * copies its fields into a new UserAuth. It then stamps IdTokenExpiresAt as current Unix
 * milliseconds plus the reported lifetime, or one hour by default. If the JSON or a required token
 * is missing, it throws BelroriaApiAuthorizationException.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.IdentityModel.Tokens.Jwt;
using BELRORIA.Fit.Core.Exceptions;
using BELRORIA.Fit.Core.Interfaces;
using BELRORIA.Fit.Core.Utils;

namespace BELRORIA.Fit.Core.Models
{
	/// <summary>
	/// UserAuth model based on response from auth0 / firebase
	/// https://developers.google.com/identity/toolkit/web/reference/relyingparty/verifyAssertion
	/// </summary>
	[Serializable]
	public class UserAuth
	{
		public string LocalId { get; set; } = null;
		public string Email { get; set; } = null;
		public string DisplayName { get; set; } = null;
		public string IdToken { get; set; } = null;
		public string ProfilePicture { get; set; } = null;
		public string RefreshToken { get; set; } = null;
		public long? IdTokenExpiresAt { get; set; } = null;


		/// <summary>
		/// Copies this instance's fields onto auth. Email, LocalId and DisplayName are skipped when
		/// null or empty, while ProfilePicture, IdToken and expiry are skipped only when null or
		/// unset. As a result, an empty ProfilePicture or IdToken string does overwrite.
		/// </summary>
		public void MapTo (UserAuth auth)
		{
			if (this.Email != null && this.Email.Length > 0)
				auth.Email = this.Email;
			if (this.LocalId != null && this.LocalId.Length > 0)
				auth.LocalId = this.LocalId;
			if (this.DisplayName != null && this.DisplayName.Length > 0)
				auth.DisplayName = this.DisplayName;
			if (this.ProfilePicture != null)
				auth.ProfilePicture = this.ProfilePicture;
			if (this.IdToken != null)
				auth.IdToken = this.IdToken;
			if (this.IdTokenExpiresAt.HasValue)
				auth.IdTokenExpiresAt = this.IdTokenExpiresAt;
			auth.RefreshToken = this.RefreshToken; //Set to refreshtoken even if it's null
		}

		/// <summary>
		/// Shallow copy via MemberwiseClone. Every member is a string or a nullable long, so the
		/// copy shares no mutable state with the original.
		/// </summary>
		public UserAuth Clone ()
		{
			return (UserAuth)this.MemberwiseClone ();
		}

		class UserAuthWebDeserialization
		{
			public string LocalId { get; set; }
			public string Email { get; set; }
			public string DisplayName { get; set; }
			public string IdToken { get; set; }
			public string ProfilePicture { get; set; }
			public string PhotoURL { get; set; }
			public string RefreshToken { get; set; }
			public long ExpiresIn { get; set; }
		}

		/// <summary>
		/// Shape for the FromTokenJson response, whose property names use underscores. Only
		/// User_id, Id_token, Refresh_token and Expires_in are read.
		/// </summary>
		class TokenDeserialization
		{
			public string Access_token { get; set; }
			public long Expires_in { get; set; }
			public string Token_type { get; set; }
			public string Refresh_token { get; set; }
			public string Id_token { get; set; }
			public string User_id { get; set; }
			public string Project_id { get; set; }
		}

		public static UserAuth FromTokenJson (IJsonSerializer jsonSerializer, string json)
		{
			TokenDeserialization tokenDeserialization = jsonSerializer.DeserializeObject<TokenDeserialization>(json);
			if (tokenDeserialization == null)
				throw new BelroriaApiAuthorizationException ("Unabled to deserialize token auth info!");

			UserAuth auth = new UserAuth ();
			auth.LocalId = tokenDeserialization.User_id;
			auth.IdToken = tokenDeserialization.Id_token;
			auth.RefreshToken = tokenDeserialization.Refresh_token;
			// Lifetime is treated as seconds: an Expires_in of 3600 gives now plus 3,600,000 ms. A
			// zero or negative value falls back to one hour.
			if (tokenDeserialization.Expires_in > 0)
				auth.IdTokenExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds () + (tokenDeserialization.Expires_in * 1000);
			else
				auth.IdTokenExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds () + (60 * 60 * 1000);

			if (auth.RefreshToken == null
				|| auth.RefreshToken.Length < 1
				|| auth.IdToken == null
				|| auth.IdToken.Length < 1) {
				throw new BelroriaApiAuthorizationException ("Unable to get refresh or id token");
			}

			return auth;
		}

		/// <summary>
		/// Shape for the FromCustomTokenJson response. ExpiresIn arrives as a string and is parsed
		/// as an int.
		/// </summary>
		class CustomTokenDeserialization
		{
			public string Kind { get; set; }
			public string IdToken { get; set; }
			public string RefreshToken { get; set; } 
			public string ExpiresIn { get; set; }
			public string IsNewUser { get; set; }
		}

		/// <summary>
		/// Unlike the other factories, this one takes LocalId and Email from the user_id and email
		/// claims inside the id token, not from response fields.
		/// </summary>
		public static UserAuth FromCustomTokenJson (IJsonSerializer jsonSerializer, string json)
		{
			CustomTokenDeserialization tokenDeserialization = jsonSerializer.DeserializeObject<CustomTokenDeserialization>(json);
			if (tokenDeserialization == null)
				throw new BelroriaApiAuthorizationException ("Unable to deserialize user auth info!");

			UserAuth auth = new UserAuth ();
			auth.IdToken = tokenDeserialization.IdToken;
			auth.RefreshToken = tokenDeserialization.RefreshToken;

			try {
				// Any failure here is rethrown as an authorization exception without the inner
				// exception. This includes a null or malformed IdToken, a token that is not a
				// JwtSecurityToken, or a missing claim.
				var jwtToken = new JwtSecurityTokenHandler().ReadToken (tokenDeserialization.IdToken) as JwtSecurityToken;
				auth.LocalId = jwtToken.Payload["user_id"].ToString();
				auth.Email = jwtToken.Payload["email"].ToString();
			} catch (Exception) {
				throw new BelroriaApiAuthorizationException("Unable to deserialize jwt token!");
			}

			int expiresIn = 0;
			// An unparsable string such as "3600.5", or a non-positive value, falls back to one
			// hour. A value of "3600" gives now plus 3,600,000 ms.
			if (int.TryParse (tokenDeserialization.ExpiresIn, out expiresIn) && expiresIn > 0) {
				auth.IdTokenExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds () + (expiresIn * 1000);
			} else {
				auth.IdTokenExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds () + (60 * 60 * 1000);
			}

			if (auth.RefreshToken == null
				|| auth.RefreshToken.Length < 1
				|| auth.IdToken == null
				|| auth.IdToken.Length < 1) {
				throw new BelroriaApiAuthorizationException ("Unable to get refresh or id token");
			}

			return auth;
		}

		/// <summary>
		/// Only RefreshToken is required here; IdToken and LocalId may come back null without
		/// throwing.
		/// </summary>
		public static UserAuth FromWebJson(IJsonSerializer jsonSerializer, string json) {
			UserAuthWebDeserialization wUserAuth = jsonSerializer.DeserializeObject<UserAuthWebDeserialization> (json);
			if (wUserAuth == null)
				throw new BelroriaApiAuthorizationException ("Unable to deserialize user auth info!");

			UserAuth auth = new UserAuth ();
			auth.DisplayName = wUserAuth.DisplayName;
			auth.Email = wUserAuth.Email;
			auth.LocalId = wUserAuth.LocalId;
			auth.IdToken = wUserAuth.IdToken;
			auth.RefreshToken = wUserAuth.RefreshToken;

			// ProfilePicture takes precedence, and PhotoURL is used only when it is null or empty.
			// If both are empty, the field stays null.
			if (wUserAuth.ProfilePicture != null && wUserAuth.ProfilePicture.Length > 0)
				auth.ProfilePicture = wUserAuth.ProfilePicture;
			else if (wUserAuth.PhotoURL != null && wUserAuth.PhotoURL.Length > 0)
				auth.ProfilePicture = wUserAuth.PhotoURL;

			if (wUserAuth.ExpiresIn > 0)
				auth.IdTokenExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds () + (wUserAuth.ExpiresIn * 1000);
			else
				auth.IdTokenExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds () + (60 * 60 * 1000);

			if (
				auth.RefreshToken == null ||
				auth.RefreshToken.Length < 1) {
				throw new BelroriaApiAuthorizationException ("Unable to get refresh token");
			}
			return auth;
		}

	};
};
