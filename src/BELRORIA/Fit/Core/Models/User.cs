/*
 * Identifies a user by four string fields. Equality compares all four with string equality, and
 * validity depends only on a non-empty LocalId.
 */
using Newtonsoft.Json;
using System;
using System.Linq;

namespace BELRORIA.Fit.Core.Models
{
    /// <summary>
    /// User coming from Bio SDK
    /// </summary>
    public struct User
    {
        /// <summary>
        /// Empty fields make None invalid. A default(User) has null fields and is also invalid, yet
        /// it does not equal None, because null differs from an empty string.
        /// </summary>
        public static User None { get; private set; } = new User(string.Empty, string.Empty, string.Empty, string.Empty);
        public User(string LocalId, string DisplayName, string Email, string ProfileImage)
        {
            this.LocalId = LocalId;
            this.DisplayName = DisplayName;
            this.Email = Email;
            this.ProfileImage = ProfileImage;
        }

        public string LocalId;
        public string DisplayName;
        public string Email;
        public string ProfileImage;

        public bool IsValid => !string.IsNullOrEmpty(this.LocalId);
        /// <summary>
        /// Any argument that is not a User, including null, returns false.
        /// </summary>
        public override bool Equals(object u)
        {
            if (u is User obj_)
            {
                return obj_.LocalId == this.LocalId && obj_.Email == this.Email && obj_.ProfileImage == this.ProfileImage && obj_.DisplayName == this.DisplayName;
            }
            else
            {
                return false;
            }
        }

        public static bool operator ==(User u1, User u2)
        {
            return u1.Equals(u2);
        }

        public static bool operator !=(User u1, User u2)
        {
            return !u1.Equals(u2);
        }
    }
}
