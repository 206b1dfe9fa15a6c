// Part of the RecordServer stand-in (see Program.cs): stands in for the maker's RecordServer.exe.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PhonebookServer.DataAPI.NamedPipesInterface;

namespace RecordServer
{
    /// <summary>
    /// A recording as the web app lists it (its AudioInfo). Path is relative to the program's
    /// folder, where the web app's download reads it.
    /// </summary>
    public class AudioInfo
    {
        public int Id { get; set; }
        public string Path { get; set; }
        public string Size { get; set; }
        public string Owner { get; set; }
        public string AudioID { get; set; }
        public string RemoteNumber { get; set; }
        public string RemoteName { get; set; }
        public string LocalNumber { get; set; }
        public string LocalName { get; set; }
        public string Dir { get; set; }
        public string CreateTime { get; set; }
    }

    /// <summary>
    /// The command target the web app calls (its AudioInfoHandler interface describes the
    /// replies). Pages hold PAGE_SIZE items; a page past the end has a null list, which ends the
    /// web app's paging.
    /// </summary>
    public class AudioInfoHandler
    {
        public const int PAGE_SIZE = 100;

        /// <summary>
        /// One page (from 0) of the device's recordings, newest first: CmdResponse JSON whose
        /// RespData is {TotalCount, AudioList}.
        /// </summary>
        public string GetAudiosByPage(string mac, int page)
        {
            List<AudioInfo> all = AudioStore.List().Where(x => x.Owner == mac).ToList();
            List<AudioInfo> list = all.Skip(page * PAGE_SIZE).Take(PAGE_SIZE).ToList();
            string data = JsonConvert.SerializeObject(new { TotalCount = all.Count, AudioList = page >= 0 && list.Count > 0 ? list : null });
            return JsonConvert.SerializeObject(new CmdResponse { StatusCode = 200, RespData = data });
        }

        /// <summary>
        /// One page (from 0) of the MACs that have recordings: CmdResponse JSON whose RespData is
        /// {TotalCount, MacList}.
        /// </summary>
        public string GetDeviceMacByPage(int page)
        {
            List<string> all = AudioStore.List().Select(x => x.Owner).Distinct().OrderBy(x => x, System.StringComparer.Ordinal).ToList();
            List<string> list = all.Skip(page * PAGE_SIZE).Take(PAGE_SIZE).ToList();
            string data = JsonConvert.SerializeObject(new { TotalCount = all.Count, MacList = page >= 0 && list.Count > 0 ? list : null });
            return JsonConvert.SerializeObject(new CmdResponse { StatusCode = 200, RespData = data });
        }

        public long CountAudio4Device(string mac)
        {
            return AudioStore.List().Count(x => x.Owner == mac);
        }

        /// <summary>
        /// Deletes the recordings with these ids; true when at least one was deleted.
        /// </summary>
        public bool DeleteAudios(List<object> ids)
        {
            HashSet<int> set = new HashSet<int>();
            foreach (object id in ids)
            {
                int value;
                if (id != null && int.TryParse(id.ToString(), out value))
                    set.Add(value);
            }
            return AudioStore.Delete(set) > 0;
        }
    }
}
