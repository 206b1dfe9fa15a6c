/*
 * Pairs one event code with its command key. The one-argument constructor sets CommandKey to an
 * empty string, and ToString formats both for display.
 */
namespace BelsaRix.AcsServer.Struct
{
    public class EventStruct
    {
        public string EvenCode { get; set; }
        public string CommandKey { get; set; }

        public EventStruct(string evenCode, string commandKey)
        {
            this.EvenCode = evenCode;
            this.CommandKey = commandKey;
        }

        public EventStruct(string evenCode) : this(evenCode,""){ }

        public override string ToString()
        {
            return "EventCode:" + EvenCode + " CommandKey:" + CommandKey;
        }
    }
}
