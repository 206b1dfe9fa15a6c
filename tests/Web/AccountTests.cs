using System.Text.RegularExpressions;
using MiraLin.Entity.Account;
using Xunit;

namespace Tests.Web
{
    [Collection("web")]
    public class AccountTests
    {
        private readonly WebApp _app;

        public AccountTests(WebApp app) { _app = app; }

        [Fact]
        public void TheFirstAdministratorIsStoredOnceWithItsPasswordHash()
        {
            AccountEntity admin = new AccountProxy().GetAccount(WebApp.Admin);
            Assert.Equal(AccountPriority.Administrator, admin.Priority);
            Assert.Equal(BelsaRix.Utils.Encrypt.MD5(BelsaRix.Utils.Encrypt.MD5(WebApp.Admin) + BelsaRix.Utils.Encrypt.MD5(WebApp.AdminPassword)), admin.Password);

            var second = _app.NewClient().Post("/en-US/Account/RegisterAdministrator", "UserName", "other", "PassWord", "secret9", "Email", "o@example.com");
            Assert.Equal(400, (int)second["StatusCode"]);
            Assert.Null(new AccountProxy().GetAccount("other"));
        }

        [Fact]
        public void SignInChecksThePasswordAndOpensTheSession()
        {
            var client = _app.NewClient();
            Assert.Equal(401, (int)client.Send("/en-US/Home/GetSystemInfo").StatusCode);

            var wrong = client.Post("/en-US/Account/RenviraLogin", "UserName", WebApp.Admin, "PassWord", "wrong99");
            Assert.Equal(400, (int)wrong["StatusCode"]);
            Assert.Equal(401, (int)client.Send("/en-US/Home/GetSystemInfo").StatusCode);

            client = _app.SignIn();
            Assert.Equal(200, (int)client.Post("/en-US/Home/GetSystemInfo")["StatusCode"]);
        }

        [Fact]
        public void ASecondSignInNeedsForceAndEndsTheFirstSession()
        {
            var first = _app.SignIn();
            var second = _app.NewClient();
            var refused = second.Post("/en-US/Account/RenviraLogin", "UserName", WebApp.Admin, "PassWord", WebApp.AdminPassword);
            Assert.Equal(409, (int)refused["StatusCode"]);

            second = _app.SignIn();
            Assert.Equal(401, (int)first.Send("/en-US/Home/GetSystemInfo").StatusCode);
            Assert.Equal(200, (int)second.Post("/en-US/Home/GetSystemInfo")["StatusCode"]);
        }

        [Fact]
        public void PasswordChangeNeedsTheOldPasswordAndSignOutEndsTheSession()
        {
            var client = _app.SignIn();
            Assert.Equal(400, (int)client.Post("/en-US/Account/ChangePassword", "OldPassword", "wrong99", "NewPassword", "secret2")["StatusCode"]);
            Assert.Equal(200, (int)client.Post("/en-US/Account/ChangePassword", "OldPassword", WebApp.AdminPassword, "NewPassword", "secret2")["StatusCode"]);
            client.Http.GetAsync("/en-US/Account/Logout").Wait();
            Assert.Equal(401, (int)client.Send("/en-US/Home/GetSystemInfo").StatusCode);

            client = _app.SignIn(WebApp.Admin, "secret2");
            Assert.Equal(200, (int)client.Post("/en-US/Account/ChangePassword", "OldPassword", "secret2", "NewPassword", WebApp.AdminPassword)["StatusCode"]);
        }

        [Fact]
        public void APasswordIsResetThroughTheMailedLink()
        {
            var client = _app.NewClient();
            Assert.Equal(400, (int)client.Post("/en-US/Account/ForgetPassword", "Email", "nobody@example.com")["StatusCode"]);
            Assert.Equal(200, (int)client.Post("/en-US/Account/ForgetPassword", "Email", WebApp.AdminEmail)["StatusCode"]);
            string mail = _app.Mail.WaitFor("ResetPassword?id=");
            Assert.NotNull(mail);
            Match link = Regex.Match(mail, @"ResetPassword\?id=(\w+)&(?:amp;)?value=(\w+)");
            Assert.True(link.Success);

            Assert.Equal(400, (int)client.Post("/en-US/Account/ResetPassword", "id", link.Groups[1].Value, "value", "forged", "PassWord", "secret3")["StatusCode"]);
            Assert.Equal(200, (int)client.Post("/en-US/Account/ResetPassword", "id", link.Groups[1].Value, "value", link.Groups[2].Value, "PassWord", "secret3")["StatusCode"]);
            Assert.Equal(400, (int)client.Post("/en-US/Account/ResetPassword", "id", link.Groups[1].Value, "value", link.Groups[2].Value, "PassWord", "secret4")["StatusCode"]);
            client = _app.SignIn(WebApp.Admin, "secret3");
            client.Post("/en-US/Account/ChangePassword", "OldPassword", "secret3", "NewPassword", WebApp.AdminPassword);
        }
    }
}
