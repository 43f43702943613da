/*
 * Plain profile record with four string properties, each settable and null by default.
 */
namespace CalviDor.Firebase
{
    public class UserProfile
    {
        public string email { get; set; }
        public string photoURL { get; set; }
        public string phoneNumber { get; set; }
        public string creationTime { get; set; }
    }
}
