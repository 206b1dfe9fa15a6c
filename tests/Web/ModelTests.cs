using System.IO;
using System.Linq;
using MiraLin.Entity.Device;
using Newtonsoft.Json.Linq;
using Xunit;
using static Tests.Web.LocationTests;

namespace Tests.Web
{
    /// <summary>The Models page: model files under RENVIRA_FILES/ProvisionUiTmps/Models.</summary>
    [Collection("web")]
    public class ModelTests
    {
        private readonly WebApp _app;

        public ModelTests(WebApp app) { _app = app; }

        private static string Model(string name, string description, bool door)
        {
            return new JObject { ["Model"] = name, ["Description"] = description, ["SipLine"] = 2, ["SupportDoorOpen"] = door, ["SupportVideo"] = true }.ToString();
        }

        [Fact]
        public void ModelsAreAddedPagedChangedAndDeleted()
        {
            var client = _app.SignIn();
            string tag = Tag();
            string[] names = { "MA" + tag, "MB" + tag };
            string dir = Path.Combine(WebApp.Root, "RENVIRA_FILES", "ProvisionUiTmps", "Models");
            try
            {
                foreach (string name in names)
                    Assert.Equal(200, (int)client.Post("/en-US/Model/AddModel", "model", Model(name, "first", false))["StatusCode"]);
                Assert.True(File.Exists(Path.Combine(dir, names[0] + ".xml")));
                Assert.Equal(500, (int)client.Post("/en-US/Model/AddModel", "model", "")["StatusCode"]);

                var page = client.Post("/en-US/Model/GetModelByPage", "start", "0", "search", tag);
                Assert.Equal(2, (int)page["recordsTotal"]);
                Assert.Equal(names, page["data"].Select(m => (string)m["Model"]).OrderBy(m => m));
                Assert.Equal(Directory.GetFiles(dir, "*.xml").Length, (int)client.Post("/en-US/Model/GetModelByPage", "start", "0")["recordsTotal"]);

                Assert.Equal(200, (int)client.Post("/en-US/Model/UpdateModel", "model", Model(names[1], "second", true))["StatusCode"]);
                JToken changed = Message(client.Post("/en-US/Model/GetModelByName", "model", names[1]));
                Assert.Equal("second", (string)changed["Description"]);
                Assert.True((bool)changed["SupportDoorOpen"]);
                Assert.Equal(2, (int)changed["SipLine"]);
                Assert.Equal(500, (int)client.Post("/en-US/Model/GetModelByName", "model", "none" + tag)["StatusCode"]);

                // a deleted model that still has devices is listed as unconfigured again
                AddDevices(client, names[0], 1);
                Assert.DoesNotContain(names[0], (string)client.Post("/en-US/Cpe/GetUnconfigedModels")["Message"] ?? "");
                Assert.Equal(200, (int)client.Post("/en-US/Model/DeleteModels", "modelName[]", string.Join(",", names))["StatusCode"]);
                Assert.False(File.Exists(Path.Combine(dir, names[0] + ".xml")));
                Assert.Null(client.Post("/en-US/Model/GetModelByPage", "start", "0", "search", tag)["data"] as JArray);
                Assert.Equal(new[] { names[0] }, Message(client.Post("/en-US/Cpe/GetUnconfigedModels")).Select(m => (string)m).Where(m => m.EndsWith(tag)));
                Assert.Equal(500, (int)client.Post("/en-US/Model/DeleteModels")["StatusCode"]);
            }
            finally
            {
                foreach (string name in names)
                    File.Delete(Path.Combine(dir, name + ".xml"));
                client.Post("/en-US/Cpe/DeleteDevices", "cpeIds[]", string.Join(",", new DeviceProxy().GetDeviceByModel(names[0])?.Select(d => d.IdString) ?? new string[0]));
            }
        }
    }
}
