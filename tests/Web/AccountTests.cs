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
    }
}
