// Stand-in for the sign-in service's client, which can't be had here. It signs in the local
// Windows user with a token made for this run; nothing is sent anywhere.
using System;

namespace SmartHome
{
    public class IntegrateID
    {
        private static readonly IntegrateID instance = new IntegrateID();
        private string token = string.Empty;

        /// <summary>
        /// Raised with token, id, user name and user id.
        /// </summary>
        public event Action<string, string, string, string> OnLogin;
#pragma warning disable 67
        // The real client raises it when the user signs out in its own window, which this has not.
        public event Action OnLogout;
#pragma warning restore 67

        public IntPtr ParentWindow { get; set; }
        public bool IsGetUserInfoSuccess { get; set; }

        public static IntegrateID GetInstance()
        {
            return instance;
        }

        /// <summary>
        /// Raises OnLogin again only when Login has signed in earlier in this run.
        /// </summary>
        public void CheckLogin()
        {
            if (token != string.Empty)
            {
                RaiseLogin();
            }
        }

        public void Login()
        {
            token = Guid.NewGuid().ToString("N");
            RaiseLogin();
        }

        /// <summary>
        /// The current token, empty when not signed in.
        /// </summary>
        public string GetST()
        {
            return token;
        }

        public void Dispose()
        {
        }

        private void RaiseLogin()
        {
            if (OnLogin != null)
            {
                OnLogin(token, Environment.UserName, Environment.UserName, Environment.UserName);
            }
        }
    }
}
