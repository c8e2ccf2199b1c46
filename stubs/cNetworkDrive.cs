// Stand-in for aejw.cNetworkDrive, the outside class that maps network drives on Windows.
// It keeps the network in the folder named by WNET_ROOT: the files remembered and connected
// (one "Z: \\server\share" a line) and shares/<server>/<share>/ for each reachable share.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace aejw
{
    public class cNetworkDrive
    {
        public string LocalDrive { get; set; }
        public string ShareName { get; set; }
        public bool Persistent { get; set; }
        public bool SaveCredentials { get; set; }

        /// <summary>The drives mapped now, such as "Z:\".</summary>
        public string[] MappedDrives
        {
            get { return ReadLines("connected").Select(line => line.Split(' ')[0] + @"\").ToArray(); }
        }

        public void MapDrive()
        {
            if (!Directory.Exists(Path.Combine(Root, "shares", ShareName.TrimStart('\\').Replace('\\', Path.DirectorySeparatorChar))))
            {
                throw new IOException("The network path was not found: " + ShareName);
            }
            SetLine("connected");
            if (Persistent) SetLine("remembered");
        }

        static string Root
        {
            get { return Environment.GetEnvironmentVariable("WNET_ROOT") ?? "."; }
        }

        static List<string> ReadLines(string file)
        {
            string path = Path.Combine(Root, file);
            return File.Exists(path) ? File.ReadAllLines(path).Where(line => line.Trim() != "").ToList() : new List<string>();
        }

        void SetLine(string file)
        {
            List<string> lines = ReadLines(file);
            int index = lines.FindIndex(line => line.Split(' ')[0] == LocalDrive);
            if (index < 0) lines.Add(LocalDrive + " " + ShareName);
            else lines[index] = LocalDrive + " " + ShareName;
            File.WriteAllLines(Path.Combine(Root, file), lines);
        }
    }
}
