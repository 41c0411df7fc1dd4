// The host: a stand-in for the Android device that runs the app, not part of the app itself.
// It makes a device folder, puts the app's sample map databases into the app's data folder when
// they are missing, creates the app's [Application] class, starts its launcher activity and runs
// the UI loop. It reads commands, one a line, and after each prints the screen as text.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Android.App;
using Bitmap = Android.Graphics.Bitmap;
using Canvas = Android.Graphics.Canvas;
using Intent = Android.Content.Intent;
using Android.StandIn;
using Android.Views;
using Android.Widget;
using Microsoft.Data.Sqlite;

namespace EasyCockpit.Host
{
    public static class Program
    {
        public const string Usage = "usage: Host [--device DIR] [--width PX] [--height PX] [--density D] [--server HOST:PORT]";

        public static int Main(string[] args)
        {
            TextWriter output = Console.Out;
            var session = new Session(args);
            output.Write(session.Screen());
            string line;
            while (!session.Ended && (line = Console.ReadLine()) != null)
            {
                output.Write(session.Execute(line));
            }
            session.Dispose();
            // The app's listener threads end with its process, as on a device.
            Environment.Exit(0);
            return 0;
        }
    }

    /// <summary>
    /// One run of the app on the device; Execute takes the commands that Help lists.
    /// </summary>
    public sealed class Session : IDisposable
    {
        public const string Help = @"commands:
  click ID|TEXT|ID ROW     longclick ID|TEXT         type [ID] TEXT (a dialog's field when no ID)
  row LIST N               longrow LIST N            item N|TEXT (dialog or menu item)
  press BUTTON             back                      screen
  tap X Y   doubletap X Y  longpress X Y  drag X1 Y1 X2 Y2  pinch X Y FROMSPAN TOSPAN (on the map)
  wait SECONDS             gps LAT LON [ALT_M SPEED_MS TRACK ACCURACY_M]
  adsb ADDRESS LAT LON ALT_FT GS_KT TRACK VS_FPM CALLSIGN (a GDL90 traffic report to UDP 127.0.0.1:4000)
  start CLASSNAME          open FILE                 png FILE (the map's drawing)
  sent (the intents sent to outside apps: browser, maps, mail)   sounds (the sounds played so far)
  quit";

        public bool Ended { get; private set; }

        public Session(string[] args)
        {
            string device = "device", server = null;
            int width = 1080, height = 1920;
            float density = 2.625f;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--device": device = value; break;
                    case "--width": width = int.Parse(value); break;
                    case "--height": height = int.Parse(value); break;
                    case "--density": density = float.Parse(value, CultureInfo.InvariantCulture); break;
                    case "--server": server = value; break;
                    default: throw new ArgumentException(Program.Usage);
                }
            }

            Device.Setup(Path.GetFullPath(device), width, height, density);
            // What the app writes to the console goes to the device's log, as on Android.
            Console.SetOut(new StreamWriter(Path.Combine(Device.DeviceFolder, "log.txt"), true) { AutoFlush = true });
            foreach (string sql in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Data"), "*.sql"))
            {
                string name = Path.GetFileNameWithoutExtension(sql);
                // One sample serves both the full and the free navigation database.
                foreach (string database in name == "NavData" ? new[] { "NavData.db", "NavDataFACT.db" } : new[] { name + ".db" })
                {
                    InstallDatabase(sql, Path.Combine(Device.DataDir, database));
                }
            }
            if (server != null)
            {
                // HttpWebRequest (the indemnity form check) keeps a proxy of its own.
                WebRequest.DefaultWebProxy = HttpClient.DefaultProxy = new WebProxy("http://" + server);
            }

            Device.LoadApp(Assembly.Load("EasyCockpitAndroid"));
            Device.CreateApplication();
            Device.Launch();
            // The screen is shown once the app's first timer tick (50 ms after its start) has run.
            Device.Wait(0.2);
        }

        /// <summary>
        /// Makes the database from its SQL text, unless it is already on the device.
        /// </summary>
        public static void InstallDatabase(string sqlFile, string databaseFile)
        {
            if (File.Exists(databaseFile))
            {
                return;
            }
            using (var connection = new SqliteConnection("Data Source=" + databaseFile))
            using (var command = new SqliteCommand(File.ReadAllText(sqlFile), connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
            SqliteConnection.ClearAllPools();
        }

        public string Screen()
        {
            return Device.DumpScreen();
        }

        public string Execute(string line)
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return Screen();
            }
            string rest = line.Trim().Substring(words[0].Length).Trim();
            float[] numbers = words.Skip(1).Select(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out float n) ? n : float.NaN).ToArray();
            View map = Device.FindView("MapViewWidget");

            switch (words[0])
            {
                case "click": Device.Click(ViewOf(rest)); break;
                case "longclick": Device.LongClick(ViewOf(rest)); break;
                case "type":
                    View field = words.Length > 2 ? Device.FindView(words[1]) : null;
                    if (field is TextView text)
                        Device.TypeText(text, rest.Substring(words[1].Length).Trim());
                    else
                        Device.TypeText(rest);
                    break;
                case "row": Device.PickRow((ListView)ViewOf(words[1]), int.Parse(words[2])); break;
                case "longrow": Device.LongPressRow((ListView)ViewOf(words[1]), int.Parse(words[2])); break;
                case "item":
                    if (int.TryParse(rest, out int index))
                        Device.PickItem(index);
                    else
                        Device.PickItem(rest);
                    break;
                case "press": Device.PressButton(rest); break;
                case "back": Device.Back(); break;
                case "tap": Device.Tap(map, numbers[0], numbers[1]); break;
                case "doubletap": Device.DoubleTap(map, numbers[0], numbers[1]); break;
                case "longpress": Device.LongPress(map, numbers[0], numbers[1]); break;
                case "drag": Device.Drag(map, numbers[0], numbers[1], numbers[2], numbers[3]); break;
                case "pinch": Device.Pinch(map, numbers[0], numbers[1], numbers[2], numbers[3]); break;
                case "wait": Device.Wait(numbers[0]); break;
                case "gps":
                    Device.DeliverLocation(numbers[0], numbers[1], numbers.Length > 2 ? numbers[2] : 0, numbers.Length > 3 ? numbers[3] : 0,
                                           numbers.Length > 4 ? numbers[4] : 0, numbers.Length > 5 ? numbers[5] : 5);
                    break;
                case "adsb":
                    using (var udp = new UdpClient())
                    {
                        byte[] frame = Gdl90.TrafficFrame(int.Parse(words[1], NumberStyles.HexNumber), numbers[1], numbers[2], (int)numbers[3], (int)numbers[4], numbers[5], (int)numbers[6], words[8]);
                        udp.Send(frame, frame.Length, "127.0.0.1", 4000);
                    }
                    Device.Wait(0.2);
                    break;
                case "start": Device.StartActivity(Device.AppAssembly.GetTypes().First(t => t.Name == rest)); break;
                case "open": Device.OpenWithApp(Path.GetFullPath(rest)); break;
                case "png": SaveDrawing(map, rest); break;
                case "screen": break;
                case "sent": return Sent();
                case "sounds": return "sounds: " + string.Join(" ", Device.SoundsPlayed) + "\n" + Screen();
                case "quit": Ended = true; return "";
                default: return Help + "\n";
            }
            Device.RunPending();
            return Screen();
        }

        /// <summary>
        /// The intents the app sent to outside apps, one a line, each extra below it.
        /// </summary>
        private static string Sent()
        {
            static string Value(object value) => value is System.Collections.IEnumerable list && !(value is string) ? string.Join(", ", list.Cast<object>()) : value?.ToString();
            return string.Concat(Device.SentIntents.Select(i => i + string.Concat(i.Extras.KeySet.Select(k => "\n  " + k + "=" + Value(i.Extras.Get(k)))) + "\n"));
        }

        private static View ViewOf(string idOrText)
        {
            // "ID N": the view with this id in row N of the list, e.g. a row's checkbox.
            string[] words = idOrText.Split(' ');
            if (words.Length == 2 && int.TryParse(words[1], out int row) && Device.FindView(words[0]) != null)
            {
                return Device.Views().OfType<ListView>().Where(list => row < list.ChildCount).SelectMany(list => Tree(list.GetChildAt(row)))
                    .FirstOrDefault(v => Device.IdName(v) == words[0]) ?? throw new ArgumentException("no view " + idOrText);
            }
            return Device.FindView(idOrText) ?? Device.FindViewByText(idOrText) ?? throw new ArgumentException("no view " + idOrText);
        }

        private static IEnumerable<View> Tree(View view)
        {
            return new[] { view }.Concat(view is ViewGroup group ? Enumerable.Range(0, group.ChildCount).SelectMany(i => Tree(group.GetChildAt(i))) : Enumerable.Empty<View>());
        }

        private static void SaveDrawing(View view, string file)
        {
            using (var bitmap = Bitmap.CreateBitmap(view.Width, view.Height, Bitmap.Config.Argb8888))
            using (var stream = File.Create(file))
            {
                view.Draw(new Canvas(bitmap));
                bitmap.Compress(Bitmap.CompressFormat.Png, 100, stream);
            }
        }

        /// <summary>
        /// Ends the app as the device ends its process: its activities and its sockets go.
        /// </summary>
        public void Dispose()
        {
            Ended = true;
            var adsb = Type.GetType("EasyCore.ADSB, EasyCore");
            object instance = adsb?.GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
            (adsb?.GetField("_udpReceiver", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(instance) as IDisposable)?.Dispose();
            Device.Shutdown();
        }
    }

    /// <summary>
    /// GDL90 traffic report frames, as an ADS-B receiver sends them.
    /// </summary>
    public static class Gdl90
    {
        public static byte[] TrafficFrame(int address, double lat, double lon, int altitudeFeet, int groundSpeedKnots, double track, int verticalSpeedFpm, string callSign)
        {
            var frame = new byte[32];
            frame[0] = frame[31] = 0x7E;
            frame[1] = 20;
            int latitude = (int)Math.Round(lat / 180 * (1 << 23)), longitude = (int)Math.Round(lon / 180 * (1 << 23));
            int altitude = (altitudeFeet + 1000) / 25, vs = (verticalSpeedFpm / 64) & 0xFFF;
            byte[] fields = { (byte)(address >> 16), (byte)(address >> 8), (byte)address,
                              (byte)(latitude >> 16), (byte)(latitude >> 8), (byte)latitude,
                              (byte)(longitude >> 16), (byte)(longitude >> 8), (byte)longitude,
                              (byte)(altitude >> 4), (byte)((altitude & 0xF) << 4), 0,
                              (byte)(groundSpeedKnots >> 4), (byte)(((groundSpeedKnots & 0xF) << 4) | (vs >> 8)), (byte)vs,
                              (byte)(track * 256 / 360), 1 };
            fields.CopyTo(frame, 3);
            System.Text.Encoding.ASCII.GetBytes(callSign.PadRight(8)).CopyTo(frame, 20);
            ushort crc = 0;
            for (int i = 1; i < 29; i++)
            {
                // The GDL90 step: table[crc >> 8] ^ (crc << 8) ^ byte.
                int entry = (crc >> 8) << 8;
                for (int bit = 0; bit < 8; bit++)
                {
                    entry = (entry & 0x8000) != 0 ? (entry << 1) ^ 0x1021 : entry << 1;
                }
                crc = (ushort)(entry ^ (crc << 8) ^ frame[i]);
            }
            frame[29] = (byte)crc;
            frame[30] = (byte)(crc >> 8);
            // Between the flags, a flag or escape byte goes as 0x7D and the byte XOR 0x20.
            var sent = new List<byte> { 0x7E };
            foreach (byte b in frame[1..31])
            {
                sent.AddRange(b == 0x7E || b == 0x7D ? new[] { (byte)0x7D, (byte)(b ^ 0x20) } : new[] { b });
            }
            sent.Add(0x7E);
            return sent.ToArray();
        }
    }
}
