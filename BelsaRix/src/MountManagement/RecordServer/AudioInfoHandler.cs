using System.Collections.Generic;

namespace BelsaRix.MountManagement.RecordServer
{
    /// <summary>
    /// The recording server's command target: RecordRegister sends its name and these method
    /// names as Cmd.ClassName / Cmd.MethodName over the component pipe. Describes the replies
    /// RecordRegister expects; the recording server implements it.
    /// </summary>
    public interface AudioInfoHandler
    {
        /// <summary>
        /// One page of the device's recordings: CmdResponse JSON whose RespData is AudioData
        /// JSON; a null AudioList marks the end.
        /// </summary>
        string GetAudiosByPage(string mac, int page);

        /// <summary>
        /// One page of the MACs that have recordings: CmdResponse JSON whose RespData is
        /// AudioDeviceData JSON; a null MacList marks the end.
        /// </summary>
        string GetDeviceMacByPage(int page);

        /// <summary>
        /// Number of the device's recordings (the reply is the bare number).
        /// </summary>
        long CountAudio4Device(string mac);

        /// <summary>
        /// Deletes the recordings with these ids (ints, sent as one list argument).
        /// </summary>
        bool DeleteAudios(List<object> ids);
    }
}
