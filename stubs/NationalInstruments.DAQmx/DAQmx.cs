// Stand-in for NI-DAQmx (NationalInstruments.DAQmx), NI's driver assembly, which needs NI's device and
// is not to be had here. Only the members TestOnOffPower calls: a digital line whose every write sets
// its level and prints the time, the physical line and the level (high or low) to standard output.
using System;
using System.Threading.Tasks;

namespace NationalInstruments.DAQmx
{
    public enum ChannelLineGrouping { OneChannelForAllLines }

    public class Task
    {
        public DOChannelCollection DOChannels { get; }
        public DaqStream Stream { get; } = new DaqStream();
        public Task() { DOChannels = new DOChannelCollection(Stream); }
        // Nothing to start: the stand-in's line takes each write at once.
        public void Start() { }
    }

    public class DOChannelCollection
    {
        readonly DaqStream stream;
        internal DOChannelCollection(DaqStream stream) { this.stream = stream; }
        public void CreateChannel(string lines, string nameToAssignChannel, ChannelLineGrouping lineGrouping)
        {
            stream.Lines = lines;
        }
    }

    public class DaqStream
    {
        internal string Lines;
        internal bool Level;
    }

    public class DigitalSingleChannelWriter
    {
        readonly DaqStream stream;
        public DigitalSingleChannelWriter(DaqStream stream) { this.stream = stream; }
        public IAsyncResult BeginWriteSingleSampleSingleLine(bool autoStart, bool data, AsyncCallback callback, object stateObject)
        {
            stream.Level = data;
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + stream.Lines + (data ? " high" : " low"));
            var written = new TaskCompletionSource<bool>(stateObject);
            written.SetResult(true);
            callback?.Invoke(written.Task);
            return written.Task;
        }
    }
}
