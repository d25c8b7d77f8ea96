/*
 * Cycles power to a networked device by toggling a digital output line and checks by ping whether
 * it comes back online after each power-on, logging the results. Main reads config.ini for a
 * destination folder and the device address, powers the line on, waits a minute, and stops early
 * if the device gives no ping reply. It then alternates 30 s off with 120 s on, and during each
 * on-phase a one-second timer runs TimerCallback, which sets the shared StartupOK flag. Finally
 * the log is moved to the destination folder and the exit code reflects the last StartupOK.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.Remoting;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.DAQmx;
namespace TestOnOffPower
{
    class Program
    {
        static public IPAddress deviceAddress;
        static NationalInstruments.DAQmx.Task DAQTask;
        static DigitalSingleChannelWriter writer;
        /// <summary>
        /// Written by TimerCallback on timer threads and read by Main after each on-phase; it holds
        /// the result of the latest ping.
        /// </summary>
        static bool StartupOK;
        static void Main(string[] args)
        {
            byte[] ipaddressbytes = { 0, 0, 0, 0 };
            // configini[1] is read next as the destination folder, so the file needs at least two
            // lines.
            string[] configini = File.ReadAllLines(AppDomain.CurrentDomain.BaseDirectory + "config.ini");
            string IPAddress = "192.168.3.100";
            string destinationPath = configini[1];
            foreach (string line in configini)
            {
                if (line.Contains("deviceip"))
                {
                    // Keeps the text after the first colon, so "deviceip:a.b.c.d" gives "a.b.c.d";
                    // only the first matching line counts.
                    IPAddress = (line.Split(':'))[1];
                    break;
                }

            }
            // A part that fails to parse leaves 0 in that byte; fewer than four dot-separated
            // parts throws.
            Byte.TryParse(IPAddress.Split('.')[0], out ipaddressbytes[0]);
            Byte.TryParse(IPAddress.Split('.')[1], out ipaddressbytes[1]);
            Byte.TryParse(IPAddress.Split('.')[2], out ipaddressbytes[2]);
            Byte.TryParse(IPAddress.Split('.')[3], out ipaddressbytes[3]);

            deviceAddress = new System.Net.IPAddress(ipaddressbytes);

            DAQTask = new NationalInstruments.DAQmx.Task();
            DAQTask.DOChannels.CreateChannel("Dev2/port1/line0", "waveform", ChannelLineGrouping.OneChannelForAllLines);
            DAQTask.Start();
            bool isPowerOn = false;
            Ping newping = new Ping();
            // With count 60 and isPowerOn flipping on each pass, the loop runs 30 off-phases and
            // 30 on-phases; timeout is the on-phase length in seconds.
            int timeout = 120, count = 60;
            writer = new DigitalSingleChannelWriter(DAQTask.Stream);
            // Drives the line high so the device is powered before the first reachability check.
            writer.BeginWriteSingleSampleSingleLine(true, true, null, DAQTask);
            Thread.Sleep(60000);
            PingReply reply = newping.Send(deviceAddress, 500);
            System.IO.StreamWriter file = new System.IO.StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "Log.txt");
            if (reply.Status != IPStatus.Success)
            {
                file.WriteLine("Device is not online. Please power on device");
                file.Close();
                return;
            }
            while (count > 0)
            {

                // isPowerOn false writes low (power off); true writes high (power on).
                writer.BeginWriteSingleSampleSingleLine(true, isPowerOn, null, DAQTask);
                if (isPowerOn == false)
                {
                    Thread.Sleep(30000);
                }
                else
                {
                    // Pings every second while Main sleeps, and each reply overwrites StartupOK.
                    Timer checkingdevice = new Timer(TimerCallback,null,0,1000);
                    while (timeout > 0)
                    {
                        timeout--;
                        Thread.Sleep(1000);
                    }
                    checkingdevice.Dispose();
                    // Reset so the next on-phase also waits 120 s.
                    timeout = 120;
                    if (StartupOK)
                    {
                        file.WriteLine(DateTime.Now.ToString("dd/MM/yyyy-HH:mm:ss") + " OK: Device is online");
                    }
                    else
                    {
                        file.WriteLine(DateTime.Now.ToString("dd/MM/yyyy-HH:mm:ss") + " Error: Power on but can not see device online");
                    }
                }
                isPowerOn = !isPowerOn;
                count--;

            }
            file.Close();
            // An earlier run's log in the destination folder is replaced; in the exe's own folder the log is already in place.
            if (!string.Equals(Path.GetFullPath(destinationPath + "\\Log.txt"), Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "Log.txt"), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(destinationPath + "\\Log.txt");
            }
            File.Move(AppDomain.CurrentDomain.BaseDirectory + "Log.txt", destinationPath + "\\Log.txt");
            // Exit code is 1 if the device answered in the last on-phase, otherwise 0.
            System.Environment.ExitCode = Convert.ToInt16(StartupOK);
        }
        /// <summary>
        /// Runs on a thread-pool thread at each timer tick; the 500 ms ping timeout fits within the
        /// one-second period.
        /// </summary>
        private static void TimerCallback(Object o)
        {
            Ping newping = new Ping();

            PingReply pr = newping.Send(deviceAddress, 500);
            newping.Dispose();
            if (pr.Status == IPStatus.Success)
            {
                StartupOK = true;
            }
            if (pr.Status != IPStatus.Success)
            {
                StartupOK = false;
            }

        }


    }
}
