/*
 * Holds a user's identity and contact fields as plain, settable strings, with no checks or logic.
 */
namespace Quadabex.Library
{
    public class UserInformationModel
    {
        public string Id { get; set; }

        public string DisplayName { get; set; }

        public string GivenName { get; set; }

        public string Surname { get; set; }

        public string UserPrincipalName { get; set; }

        public string MobileNumber { get; set; }
    }
}
