// Stand-in for Microsoft.Web.Administration (IIS sites and application pools), which is not
// served and has no IIS to drive here. It keeps each site's and pool's state in a small file
// under $IIS_STANDIN_ROOT (default: <temp>/iis-standin): sites/<name> and apppools/<name>, the
// first line holding the ObjectState, a site's further lines its bindings ("<protocol>
// <ip:port:host>"). A site or pool exists when its file exists; Start and Stop are real state
// changes that a later ServerManager (or another process) sees; binding changes are written by
// CommitChanges.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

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

        public ServerManager()
        {
            Sites = new SiteCollection();
        }

        public SiteCollection Sites { get; private set; }
        public ApplicationPoolCollection ApplicationPools { get; } = new ApplicationPoolCollection();

        public void CommitChanges()
        {
            foreach (Site site in Sites.Loaded)
                site.WriteBindings();
        }

        public void Dispose() { }
    }

    /// <summary>A site or pool whose state lives in one file.</summary>
    public abstract class StateObject
    {
        protected readonly string _file;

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
            return state;
        }

        internal static string Find(string kind, string name)
        {
            string file = Path.Combine(ServerManager.Root, kind, name);
            return File.Exists(file) ? file : null;
        }
    }

    public class Site : StateObject
    {
        internal Site(string file) : base(file)
        {
            Bindings = new BindingCollection();
            foreach (string line in File.ReadAllLines(file).Skip(1).Where(l => l.Contains(" ")))
                Bindings.Add(line.Substring(line.IndexOf(' ') + 1), line.Substring(0, line.IndexOf(' ')));
        }

        public BindingCollection Bindings { get; private set; }

        internal void WriteBindings()
        {
            string state = File.ReadAllLines(_file).FirstOrDefault() ?? "";
            File.WriteAllLines(_file, new[] { state }.Concat(Bindings.Select(b => b.Protocol + " " + b.BindingInformation)));
        }
    }

    /// <summary>A site binding, "ip:port:host" (ip "*" for all addresses).</summary>
    public class Binding
    {
        public string Protocol { get; set; }
        public string BindingInformation { get; set; }

        public string Host
        {
            get { return BindingInformation.Split(':').Last(); }
        }

        public IPEndPoint EndPoint
        {
            get
            {
                string[] parts = BindingInformation.Split(':');
                IPAddress ip;
                return new IPEndPoint(IPAddress.TryParse(parts[0], out ip) ? ip : IPAddress.Any, int.Parse(parts[1]));
            }
        }
    }

    public class BindingCollection : IEnumerable<Binding>
    {
        private readonly List<Binding> _bindings = new List<Binding>();

        public int Count { get { return _bindings.Count; } }

        public Binding this[int index] { get { return _bindings[index]; } }

        public Binding Add(string bindingInformation, string bindingProtocol)
        {
            var binding = new Binding { BindingInformation = bindingInformation, Protocol = bindingProtocol };
            _bindings.Add(binding);
            return binding;
        }

        public void RemoveAt(int index) { _bindings.RemoveAt(index); }

        public IEnumerator<Binding> GetEnumerator() { return _bindings.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class ApplicationPool : StateObject
    {
        internal ApplicationPool(string file) : base(file) { }
    }

    public class SiteCollection
    {
        internal readonly List<Site> Loaded = new List<Site>();

        public Site this[string name]
        {
            get
            {
                string file = StateObject.Find("sites", name);
                if (file == null)
                    return null;
                var site = new Site(file);
                Loaded.Add(site);
                return site;
            }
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
