using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace EasyCore
{
    // Receive ADSB Data via a UPD stream
    //
    public class ADSB
    {
        private Thread _listener;
        private UdpClient _udpReceiver;
        private GDL90ProtocolParser _gdl90ProtocolParser;
        private Dictionary<UInt32, ADSBTrafficReport> _traffic;
        const int TrafficReportMessageID = 20;
        const int TrafficReportLength = 32;

        private static ADSB _instance;

        private DateTime _lastFlushTime = DateTime.Now;

        protected ADSB()
        {
            _traffic = new Dictionary<UInt32, ADSBTrafficReport>();
            _gdl90ProtocolParser = new GDL90ProtocolParser();
            _listener = new Thread(new ThreadStart(RunADSBListner));
            _listener.Start();
        }

        public static ADSB Instance()
        {
            if (_instance == null)
            {
                _instance = new ADSB();
            }
            return _instance;
        }

        private void RunADSBListner()
        {
            try
            {
                // Create a UDP receiver to listen for incoming UDP packets
                _udpReceiver = new UdpClient(4000); // Port must match the port used by the ADSB transmitter

                // Send a dummy UDP packet, so Windows opens the Firewall Port
                SendDummyUDPPacket(4000);
            }
            catch
            {
                // If port 4000 cannot be bound, the thread ends and no traffic is ever reported.
                return;
            }

            byte[] parsedData;

            while (true)
            {
                try
                {
                    // Receive UDP packets in a loop
                    IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                    byte[] receivedBytes = _udpReceiver.Receive(ref remoteEndPoint);

                    // Check we are a traffic report
                    if (receivedBytes.Length >= TrafficReportLength && receivedBytes[1] == TrafficReportMessageID)
                    {

                        int curStart = 0;
                        int remainingLength = receivedBytes.Length;

                        while (remainingLength >= TrafficReportLength)
                        {

                            // Reports sit back to back, each from its flag byte to its closing
                            // one: 32 bytes, more when escaped bytes are in it.
                            int end = Array.IndexOf(receivedBytes, (byte)0x7E, curStart + 1);
                            int frameLength = (end < 0 ? receivedBytes.Length : end + 1) - curStart;
                            parsedData = receivedBytes[curStart..(curStart + frameLength)];

                            //
                            // Looks like we can recieve multipple reports in 1 packet, so we need to parse the bytes we received
                            //
                            curStart += frameLength;
                            remainingLength -= frameLength;

                            // Check we are a traffic report
                            if (parsedData[1] == TrafficReportMessageID)
                            {

                                ADSBTrafficReport tr = _gdl90ProtocolParser.ProcessTrafficReport(parsedData);

                                // A latitude or longitude of exactly zero is treated as no
                                // position.
                                if (tr != null && tr.Longitude != 0 && tr.Latitude != 0 && tr.Altitude != null)
                                {
                                    AddTrafficReport(tr);
                                    this.FlushOldTrafficReports();
                                }
                            } // Check Message ID
                        } // While More Messages
                    }
                }
                catch 
                {
                    // The pause keeps repeated receive failures from spinning the CPU.
                    Thread.Sleep(250);
                }
            }
        }

        private void SendDummyUDPPacket(int port)
        {
            // This is required before the Firewall Port gets through to us
            try
            {
                // Our own broadcast may come back on this port; at 5 bytes it is below the 32-byte
                // minimum and is dropped.
                byte[] dummyData = new byte[] { 0x00, 0x02, 0x03, 0x04, 0x05 }; // Dummy data
                _udpReceiver.Send(dummyData, dummyData.Length, new IPEndPoint(IPAddress.Broadcast, port));
            }
            catch (Exception)
            {
            }
        }

        private void AddTrafficReport(ADSBTrafficReport report)
        {
            // The address type goes in the top byte and the address in the low 24 bits, e.g. type
            // 1 with address 0xABCDEF gives 0x01ABCDEF.
            UInt32 AddressKey = ((UInt32)report.AddressType << 24) | report.Address;

            lock (_traffic)
            {
                // Keeps only the latest report per aircraft.
                _traffic[AddressKey] = report;
            }

        }

        public void FlushOldTrafficReports(bool forceFlush = false, int age = 30000 /* 30 Seconds */)
        {
            if (forceFlush == false)
            {
                // Flushes run at least age/2 (15 s by default) apart, so an expired report can
                // still be returned until the next flush is allowed.
                if ((DateTime.Now - _lastFlushTime).TotalMilliseconds < (age / 2))
                {
                    return;
                }
            }

            lock (_traffic)
            {
                DateTime curTime = DateTime.Now;

                // Reverse() buffers the keys into a copy before yielding any, so removing entries
                // inside the loop does not invalidate the enumeration.
                foreach (var Key in _traffic.Keys.Reverse())
                {
                    double LifeTime = (curTime - _traffic[Key].TimeStamp).TotalMilliseconds;
                    if (LifeTime >= age)
                    {
                        _traffic.Remove(Key);
                    }

                }
                _lastFlushTime = DateTime.Now;
            }
        }

        public List<ADSBTrafficReport> CurrentTrafficReports(bool forceFlush = false)
        {
            List<ADSBTrafficReport> Reports = new List<ADSBTrafficReport>();

            lock (_traffic)
            {
                // Monitor locks are re-entrant, so the nested lock inside the flush does not
                // block.
                FlushOldTrafficReports(forceFlush);

                foreach (KeyValuePair<UInt32, ADSBTrafficReport> Report in _traffic)
                {
                    Reports.Add(Report.Value);
                }
            }

            return Reports;
        }
    }
}
