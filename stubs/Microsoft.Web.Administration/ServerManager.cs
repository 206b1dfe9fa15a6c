// Stand-in for Microsoft.Web.Administration (IIS sites and application pools), which is not
// served and has no IIS to drive here. It keeps each site's and pool's state in a small file
// under $IIS_STANDIN_ROOT (default: <temp>/iis-standin): sites/<name> and apppools/<name>, the
// first line holding the ObjectState. A site or pool exists when its file exists; Start and
// Stop are real state changes that a later ServerManager (or another process) sees.
using System;
using System.IO;

namespace Microsoft.Web.Administration
{
    public enum ObjectState { Starting, Started, Stopping, Stopped, Unknown }

    public class ServerManager : IDisposable
    {
        public static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("IIS_STANDIN_ROOT");
                return string.IsNullOrEmpty(root) ? Path.Combine(Path.GetTempPath(), "iis-standin") : root;
            }
        }

        public SiteCollection Sites { get; } = new SiteCollection();
        public ApplicationPoolCollection ApplicationPools { get; } = new ApplicationPoolCollection();

        public void Dispose() { }
    }

    /// <summary>A site or pool whose state lives in one file.</summary>
    public abstract class StateObject
    {
        private readonly string _file;

        protected StateObject(string file) { _file = file; }

        public string Name { get { return Path.GetFileName(_file); } }

        public ObjectState State
        {
            get
            {
                ObjectState state;
                string[] lines = File.ReadAllLines(_file);
                return lines.Length > 0 && Enum.TryParse(lines[0], out state) ? state : ObjectState.Unknown;
            }
        }

        public ObjectState Start() { return SetState(ObjectState.Started); }

        public ObjectState Stop() { return SetState(ObjectState.Stopped); }

        private ObjectState SetState(ObjectState state)
        {
            string[] lines = File.ReadAllLines(_file);
            if (lines.Length == 0)
                lines = new string[1];
            lines[0] = state.ToString();
            File.WriteAllLines(_file, lines);
            return State;
        }

        internal static string Find(string kind, string name)
        {
            string file = Path.Combine(ServerManager.Root, kind, name);
            return File.Exists(file) ? file : null;
        }
    }

    public class Site : StateObject
    {
        internal Site(string file) : base(file) { }
    }

    public class ApplicationPool : StateObject
    {
        internal ApplicationPool(string file) : base(file) { }
    }

    public class SiteCollection
    {
        public Site this[string name]
        {
            get { string file = StateObject.Find("sites", name); return file == null ? null : new Site(file); }
        }
    }

    public class ApplicationPoolCollection
    {
        public ApplicationPool this[string name]
        {
            get { string file = StateObject.Find("apppools", name); return file == null ? null : new ApplicationPool(file); }
        }
    }
}
