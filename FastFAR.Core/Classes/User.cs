/*
 * A plain user record with a nullable numeric Id, an email and names.
 */
namespace FastFAR.Core.Classes
{
    public class User
    {
        public long? Id { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }
}
