using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using MiraLin.Entity.Account;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Web
{
    /// <summary>Sub-accounts, roles and the licence pages.</summary>
    [Collection("web")]
    public class AccountManagementTests
    {
        private readonly WebApp _app;

        public AccountManagementTests(WebApp app) { _app = app; }

        private static JObject Account(string name, string password, string email)
        {
            return new JObject { ["Username"] = name, ["Password"] = password, ["Email"] = email };
        }

        [Fact]
        public void SubAccountsAreAddedListedResetAndDeleted()
        {
            var client = _app.SignIn();
            string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
            var role = client.Post("/en-US/RoleMgmt/AddPermission", "permission", "{\"RoleName\":\"ops" + tag + "\"}");
            string roleId = (string)JObject.Parse((string)role["Message"])["IdString"];

            Assert.Equal(200, (int)client.Post("/en-US/AccMgmt/AddSubAccount", "account", Account("sub" + tag, "secret7", "sub" + tag + "@example.com").ToString(), "roleId", roleId)["StatusCode"]);
            Assert.Equal(500, (int)client.Post("/en-US/AccMgmt/AddSubAccount", "account", Account("dup" + tag, "secret7", "sub" + tag + "@example.com").ToString(), "roleId", roleId)["StatusCode"]);
            Assert.Equal("Invalid password format", (string)client.Post("/en-US/AccMgmt/AddSubAccount", "account", Account("weak" + tag, "a b", "weak" + tag + "@example.com").ToString(), "roleId", roleId)["Message"]);

            JArray listed = (JArray)client.Post("/en-US/AccMgmt/GetSubAccByPage", "start", "0", "search", "sub" + tag)["data"];
            string subId = (string)listed.Single()["IdString"];

            var sub = _app.SignIn("sub" + tag, "secret7");
            Assert.Equal(200, (int)client.Post("/en-US/AccMgmt/ResetPassword4SubAccount", "accId", subId, "password", "secret8")["StatusCode"]);
            _app.SignIn("sub" + tag, "secret8");

            Assert.Equal(200, (int)client.Post("/en-US/AccMgmt/DeleteSubAccounts", "accountIds[]", subId)["StatusCode"]);
            Assert.Null(new AccountProxy().GetAccountById(subId));
            Assert.Equal(401, (int)sub.Send("/en-US/Home/GetSystemInfo").StatusCode);
        }

        [Fact]
        public void ASubAccountCannotResetAnotherOwnersAccount()
        {
            var client = _app.SignIn();
            string tag = Guid.NewGuid().ToString("N").Substring(0, 6);
            client.Post("/en-US/AccMgmt/AddSubAccount", "account", Account("own" + tag, "secret7", "own" + tag + "@example.com").ToString(), "roleId", "none");
            string adminId = new AccountProxy().GetAccount(WebApp.Admin).IdString;
            var sub = _app.SignIn("own" + tag, "secret7");
            Assert.Equal(400, (int)sub.Post("/en-US/AccMgmt/ResetPassword4SubAccount", "accId", adminId, "password", "secret9")["StatusCode"]);
            _app.SignIn();
        }

        [Fact]
        public void CustomLogoIsStoredAndReadBack()
        {
            var client = _app.SignIn();
            string png = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==";
            Assert.Equal(200, (int)client.Post("/en-US/AccMgmt/CustomLogo", "img", png)["StatusCode"]);
            JObject custom = JObject.Parse((string)client.Post("/en-US/AccMgmt/GetCustom")["Message"]);
            Assert.StartsWith("data:image/png;base64,", (string)custom["Logo"]);
        }

        [Fact]
        public void RolesAreAddedListedUpdatedAndDeleted()
        {
            var client = _app.SignIn();
            string name = "role" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string id = (string)JObject.Parse((string)client.Post("/en-US/RoleMgmt/AddPermission", "permission", "{\"RoleName\":\"" + name + "\"}")["Message"])["IdString"];
            Assert.Equal(500, (int)client.Post("/en-US/RoleMgmt/AddPermission", "permission", "{\"RoleName\":\"" + name + "\"}")["StatusCode"]);
            Assert.Single((JArray)client.Post("/en-US/RoleMgmt/GetRoleByPage", "start", "0", "search", name)["data"]);

            Assert.Equal(200, (int)client.Post("/en-US/RoleMgmt/UpdatePermission", "id", id, "permission", "{\"RoleName\":\"" + name + "x\",\"Permissions\":{\"F_RULE\":true}}")["StatusCode"]);
            Assert.True(new PermissionProxy().GetPermissionById(id).Permissions["F_RULE"]);

            Assert.Equal(200, (int)client.Post("/en-US/RoleMgmt/DeleteRoles", "roleIds[]", id)["StatusCode"]);
            Assert.Null(new PermissionProxy().GetPermissionById(id));
        }

        [Fact]
        public void LicenceStaysInForceAndVendorLicencesAreManaged()
        {
            var client = _app.SignIn();
            byte[] code = client.Http.GetAsync("/en-US/License/DownloadClientCodeFile").Result.Content.ReadAsByteArrayAsync().Result;
            // made from this machine's processor id (/proc here), not from a missing one
            string clientCode = System.Text.Encoding.UTF8.GetString(code.Select(b => (byte)~b).ToArray());
            var md5 = System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes("SylaraDeviceManage"));
            Assert.Equal(32, clientCode.Length);
            Assert.NotEqual(BitConverter.ToString(md5).Replace("-", "").ToLower(), clientCode.ToLower());
            var invalid = new MultipartFormDataContent { { new ByteArrayContent(System.Text.Encoding.ASCII.GetBytes("not a licence")), "file", "RenviraLicense.dat" } };
            Assert.Equal(400, (int)JObject.Parse(client.Http.PostAsync("/en-US/License/Activate", invalid).Result.Content.ReadAsStringAsync().Result)["StatusCode"]);

            // a customer's client code (another terminal's), never this server's
            string customer = "cust" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var create = new MultipartFormDataContent { { new ByteArrayContent(System.Text.Encoding.ASCII.GetBytes("0123456789abcdef0123456789abcdef")), "privateKeyFile", customer + ".dat" },
                { new StringContent(customer), "customName" }, { new StringContent("test customer"), "description" } };
            Assert.Equal(200, (int)JObject.Parse(client.Http.PostAsync("/en-US/License/CreateLicenseFile", create).Result.Content.ReadAsStringAsync().Result)["StatusCode"]);
            JArray licences = (JArray)client.Post("/en-US/License/GetCustomLicenses", "start", "0", "search", customer)["data"];
            Assert.Equal(200, (int)client.Http.GetAsync("/en-US/License/LicenseExcelExport").Result.StatusCode);
            Assert.Equal(200, (int)client.Post("/en-US/License/DeleteLicense", "licenseIds[]", (string)licences.Single()["IdString"])["StatusCode"]);
            Assert.Null(client.Post("/en-US/License/GetCustomLicenses", "start", "0", "search", customer)["data"] as JArray);
        }
    }
}
