/*
 * Tests of the account, config and update calls that go over HTTP to a running service through the
 * program's own classes, plus the e-mail and number checks. Each account test makes a fresh
 * address with NewEmail so reruns never meet an earlier registration. Register asserts success and
 * returns the reply's data for later steps to compare against. UserModel's stored user and
 * AppSingleton.is_in_house are static state, so the tests that use them clear or reset it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Melrivik.Common;
using Melrivik.Constants;
using Melrivik.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Melrivik.Tests
{
    /// <summary>
    /// The account, config and update calls, through the program's classes, against the service
    /// stand-in that .ci/run starts at the ServiceAddress setting's default.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// Parses the raw reply text; an empty or non-JSON reply makes JObject.Parse throw, so the
        /// test fails there rather than at an assertion.
        /// </summary>
        internal static JObject Call(string url, string body)
        {
            return JObject.Parse(PGYHttpRequest.ProcessRequest(url, body));
        }

        /// <summary>
        /// Registers a new account as RegisterControl does and returns the reply's data.
        /// </summary>
        internal static JToken Register(string email, string password)
        {
            // Values are percent-encoded, so '@' becomes %40 and the name goes as UTF-8 escapes;
            // the API key is sent unescaped. Later tests compare against this fixed name.
            JObject reply = Call(PGYConstant.REGISTER, string.Format("email={0}&password={1}&name={2}&_api_key={3}", Uri.EscapeDataString(email), Uri.EscapeDataString(password), Uri.EscapeDataString("张三"), PGYConstant.API_KEY));
            Assert.Equal("0", reply["code"].ToString());
            return reply["data"];
        }

        internal static string NewEmail()
        {
            // Format "N" gives 32 hex digits with no hyphens, so the address holds only hex
            // digits, '@' and dots.
            return Guid.NewGuid().ToString("N") + "@example.com";
        }

        private static JObject Login(string email, string password)
        {
            return Call(PGYConstant.LOGIN, string.Format("email={0}&password={1}&_api_key={2}", Uri.EscapeDataString(email), Uri.EscapeDataString(password), PGYConstant.API_KEY));
        }

        [Fact]
        public void RegisteredUserSignsIn()
        {
            string email = NewEmail();
            JToken registered = Register(email, "secret1");

            JObject login = Login(email, "secret1");

            Assert.Equal("0", login["code"].ToString());
            Assert.Equal("张三", login["data"]["userName"].ToString());
            Assert.Equal(email, login["data"]["userEmail"].ToString());
            // The key from login must match the one handed out at registration, so both calls
            // refer to the same account.
            Assert.Equal(registered["userKey"].ToString(), login["data"]["userKey"].ToString());
        }

        [Fact]
        public void AReplyThatIsNotJsonIsAFailedCall()
        {
            // An error page sent with status 200, as a proxy may answer.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            // Binding to port 0 makes the OS pick a free port, which is read and then released for
            // HttpListener to take.
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                // Answers exactly one request; the status is left at its default of 200 while the
                // body is HTML.
                listener.BeginGetContext(ar =>
                {
                    HttpListenerContext context = listener.EndGetContext(ar);
                    byte[] page = Encoding.UTF8.GetBytes("<html><body>502 Bad Gateway</body></html>");
                    context.Response.OutputStream.Write(page, 0, page.Length);
                    context.Response.Close();
                }, null);

                // ProcessRequest must turn a reply that is not JSON into an empty string instead
                // of passing the page on.
                Assert.Equal(string.Empty, PGYHttpRequest.ProcessRequest(url, "email=a%40example.com&_api_key=" + PGYConstant.API_KEY));
            }
        }

        [Fact]
        public void WrongPasswordAndSecondRegistrationAreRefusedWithAMessage()
        {
            string email = NewEmail();
            Register(email, "secret1");

            JObject login = Login(email, "secret2");
            // Here the e-mail goes unescaped, unlike in Register; this is the second registration
            // of the same address.
            JObject again = Call(PGYConstant.REGISTER, string.Format("email={0}&password=secret1&name=x&_api_key={1}", email, PGYConstant.API_KEY));

            // Any code other than "0" counts as refused; the message must not be empty.
            Assert.NotEqual("0", login["code"].ToString());
            Assert.NotEmpty(login["message"].ToString());
            Assert.NotEqual("0", again["code"].ToString());
            Assert.NotEmpty(again["message"].ToString());
        }

        [Fact]
        public void PasswordResetIsSentOnlyForAKnownEmail()
        {
            string email = NewEmail();
            Register(email, "secret1");

            JObject known = Call(PGYConstant.FORGETPASSWORD, string.Format("email={0}&_api_key={1}", email, PGYConstant.API_KEY));
            // A new GUID address that was never registered.
            JObject unknown = Call(PGYConstant.FORGETPASSWORD, string.Format("email={0}&_api_key={1}", NewEmail(), PGYConstant.API_KEY));

            Assert.Equal("0", known["code"].ToString());
            Assert.NotEqual("0", unknown["code"].ToString());
            Assert.NotEmpty(unknown["message"].ToString());
        }

        [Fact]
        public void StoredUserIsKeptUntilSignOutAndPassesTheStartCheck()
        {
            string email = NewEmail();
            JToken data = Register(email, "secret1");
            // The plain password is kept in the model because the start check resends it.
            UserModel user = new UserModel { userName = data["userName"].ToString(), userEmail = email, userPassword = "secret1", userKey = data["userKey"].ToString() };

            // SetClientUsers stores the user, which GetCurentUser and isLogged then read back
            // statically.
            user.SetClientUsers(user);
            UserModel stored = UserModel.GetCurentUser();

            Assert.True(UserModel.isLogged());
            Assert.Equal(user.userKey, stored.userKey);
            Assert.Equal("张三", stored.userName);
            // MainWindow.validateLogin sends the stored e-mail and password.
            Assert.Equal("0", Login(stored.userEmail, stored.userPassword)["code"].ToString());

            // After clearing, both isLogged and GetCurentUser must report no user.
            UserModel.ClearCurrentUser();

            Assert.False(UserModel.isLogged());
            Assert.Null(UserModel.GetCurentUser());
        }

        [Fact]
        public void ConfigFromTheServiceSetsIsInHouse()
        {
            // Reset to null so the loop below can tell when the fetch has set the value.
            AppSingleton.is_in_house = null;

            new ServerConfigUtils().GetConfigFromApi();

            // Polls up to 100 times at 100 ms, about ten seconds, stopping early once a value
            // appears; if none does, the assertion sees null.
            for (int i = 0; i < 100 && AppSingleton.is_in_house == null; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal("1", AppSingleton.is_in_house);
        }

        [Fact]
        public void UpdateCheckFindsOnlyAHigherReleaseNumber()
        {
            UpdateCheckDlgUtils updateCheck = new UpdateCheckDlgUtils();

            // The service's release is version "1.0.0"; asking with 0 finds it, while asking with
            // 1 gets null because 1 is not lower than its number.
            JObject newer = updateCheck.GetNewerRelease(0);

            Assert.Equal("1.0.0", newer["version"].ToString());
            Assert.NotEmpty(newer["download_url"].ToString());
            Assert.Null(updateCheck.GetNewerRelease(1));
        }

        [Fact]
        public void EmailAndNumberRules()
        {
            // A plus sign and a subdomain pass; a domain without a dot, a missing '@' or a space
            // fail.
            Assert.True(ValidateUtils.isEmail("li.ming+dev@mail.example.cn"));
            Assert.False(ValidateUtils.isEmail("li.ming@example"));
            Assert.False(ValidateUtils.isEmail("li.ming.example.cn"));
            Assert.False(ValidateUtils.isEmail("li ming@example.cn"));
            // Only all-digit text passes; a letter or an empty string fails.
            Assert.True(ValidateUtils.isNumber("12"));
            Assert.False(ValidateUtils.isNumber("1a"));
            Assert.False(ValidateUtils.isNumber(""));
        }
    }
}
