// Stand-in for the sign-in service, written for this project: nobody is signed in. The silent
// login fails, the login has expired, there is no current user, the login window cannot sign in
// and LoginValid refuses with 登录无效：未登录 (the login is not valid: nobody is signed in).
using System;
using System.Windows;

namespace ZalvaTia.Login
{
    public class UserInfo
    {
        public int days;
        public string phone;
        public string username { get; set; }
    }

    public static class LoginHelper
    {
        public static UserInfo CurrentUser => null;

        public static bool LoginHasExpired()
        {
            return true;
        }

        public static void Logout()
        {
        }

        public static bool LoginBySilent(Window owner)
        {
            return false;
        }

        /// <summary>Callers go on unless this throws, so it refuses by throwing.</summary>
        public static void LoginValid(Window owner)
        {
            throw new UnauthorizedAccessException("登录无效：未登录");
        }
    }

    /// <summary>The sign-in window: it cannot sign in, so ShowDialog answers false.</summary>
    public class LoginWindow : Window
    {
        public LoginWindow()
        {
            Title = "登录";
            Loaded += (sender, e) => DialogResult = false;
        }
    }
}
