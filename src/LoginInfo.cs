/*
 * Sign-in credentials; both stay null when none are given.
 */
namespace CommonLib
{
    public class LoginInfo
    {
        public string Login { get; set; }
        public string Password { get; set; }
    }
}
