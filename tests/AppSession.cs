/*
 * Starts the tests' external dotnet programs and gathers their stdout and stderr lines, stderr
 * prefixed, into one list that waiters poll. BingServer fills a temp folder with sized files,
 * starts the BingSearch program on it and reads the port it prints. PhoneApp points the app's
 * http_proxy at that port and its data at a temp PHONE_DATA folder. It then sends console
 * commands, each followed by a marker command, and cuts out the output between their echoes.
 * Dispose kills a running process and deletes its folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Images.Tests
{
    // The programs the tests start: the Bing stand-in on a folder of pictures that the test writes,
    // and the app on the stand-in phone's console, driven by its commands.
    abstract class ConsoleProgram : IDisposable
    {
        protected readonly Process m_process;
        readonly List<string> m_output = new List<string>();

        protected ConsoleProgram(string dll, string arguments, Dictionary<string, string> environment)
        {
            var info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, dll) + "\" " + arguments)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            // An inherited proxy is dropped so that only the entries given below, PhoneApp's own,
            // can route the program's traffic.
            info.Environment.Remove("http_proxy");
            foreach (var pair in environment)
                info.Environment[pair.Key] = pair.Value;
            m_process = Process.Start(info);
            m_process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (m_output) m_output.Add(e.Data); };
            m_process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (m_output) m_output.Add("stderr: " + e.Data); };
            m_process.BeginOutputReadLine();
            m_process.BeginErrorReadLine();
        }

        public string[] Output
        {
            get { lock (m_output) return m_output.ToArray(); }
        }

        // Waits for an output line that matches, and returns its index
        protected int WaitForLine(Func<string, bool> match, int from, int seconds = 30)
        {
            // Polls every 20 ms from index from. It stops early once the process has exited and no
            // line arrived during the last scan, then throws with the whole output.
            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                var output = Output;
                for (int i = from; i < output.Length; i++)
                    if (match(output[i]))
                        return i;
                if (m_process.HasExited && Output.Length == output.Length)
                    break;
                Thread.Sleep(20);
            }
            throw new Xunit.Sdk.XunitException("no such line; output:\n" + string.Join("\n", Output));
        }

        public virtual void Dispose()
        {
            // Kill(true) ends the whole process tree; WaitForExit then also lets the output
            // readers finish.
            if (!m_process.HasExited)
                m_process.Kill(true);
            m_process.WaitForExit();
        }

        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "paintings-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    sealed class BingServer : ConsoleProgram
    {
        public readonly string Folder;
        public readonly int Port;

        BingServer(string folder) : base("BingSearch.dll", "\"" + folder + "\" 0", new Dictionary<string, string>())
        {
            Folder = folder;
            int index = WaitForLine(l => l.StartsWith("listening on"), 0);
            string line = Output[index];
            Port = int.Parse(line.Substring(line.LastIndexOf(':') + 1));
        }

        // Serves `count` pictures named `paintings_NN.jpg` and the other files, each of its own size (`size` bytes and more)
        public static BingServer Serving(int count, params string[] others)
        {
            return Serving(count, 300, others);
        }

        public static BingServer Serving(int count, int size, params string[] others)
        {
            var folder = NewFolder();
            var files = Enumerable.Range(1, count).Select(i => "paintings_" + i.ToString("00") + ".jpg").Concat(others).ToList();
            // File i, counting from 0, holds size + i bytes, all equal to i. With count 2, size
            // 300 and one other name, the three files have 300, 301 and 302 bytes, filled with 0,
            // 1 and 2.
            for (int i = 0; i < files.Count; i++)
            {
                var path = Path.Combine(folder, files[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, Enumerable.Repeat((byte)i, size + i).ToArray());
            }
            return new BingServer(folder);
        }

        public override void Dispose()
        {
            base.Dispose();
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
        }

        // The request lines it got
        public string[] Requests
        {
            get { return Output.Where(l => l.StartsWith("GET ")).ToArray(); }
        }
    }

    sealed class PhoneApp : ConsoleProgram
    {
        public readonly string PhoneData;
        int m_marks;

        public PhoneApp(BingServer bing, string phoneData = null)
            : this(bing.Port, phoneData ?? NewFolder())
        {
        }

        PhoneApp(int port, string phoneData)
            : base("Phone.dll", "\"" + Path.Combine(AppContext.BaseDirectory, "Images.dll") + "\"", new Dictionary<string, string>
            {
                { "PHONE_DATA", phoneData },
                { "http_proxy", "http://127.0.0.1:" + port }
            })
        {
            PhoneData = phoneData;
        }

        // Runs a command; returns what it printed
        public string Run(string command)
        {
            // The marker is a wait with a tiny unique delay; the third call sends "wait
            // 0.00000003". The app echoes each command as "> " plus the command, so the lines
            // between the two echoes are this command's output, even when the same command
            // repeats.
            var mark = "wait 0.00" + (++m_marks).ToString("000000");
            int from = Output.Length;
            m_process.StandardInput.WriteLine(command);
            m_process.StandardInput.WriteLine(mark);
            m_process.StandardInput.Flush();
            int start = WaitForLine(l => l == "> " + command, from);
            int end = WaitForLine(l => l == "> " + mark, start);
            return string.Join("\n", Output.Skip(start + 1).Take(end - start - 1));
        }

        public string Show()
        {
            return Run("show");
        }

        // Looks at the screen until it shows the text
        public string ShowsSoon(string text, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            string screen;
            // Runs show at least once, even with seconds 0, then every 100 ms, and on timeout
            // reports the last screen it saw.
            do
            {
                screen = Show();
                if (screen.Contains(text))
                    return screen;
                Thread.Sleep(100);
            } while (DateTime.Now < end);
            throw new Xunit.Sdk.XunitException("\"" + text + "\" not shown; the screen:\n" + screen);
        }

        // Gives the last commands and ends the input: the app closes
        public string Close(params string[] commands)
        {
            foreach (var command in commands)
                m_process.StandardInput.WriteLine(command);
            // Closing stdin ends the app's input, and the app gets 30 seconds to exit. The second,
            // untimed WaitForExit waits for the redirected output to be read to its end, so the
            // returned text is complete.
            m_process.StandardInput.Close();
            if (!m_process.WaitForExit(30000))
                throw new Xunit.Sdk.XunitException("the app did not close");
            m_process.WaitForExit();
            return string.Join("\n", Output);
        }

        public override void Dispose()
        {
            base.Dispose();
            if (Directory.Exists(PhoneData))
                Directory.Delete(PhoneData, true);
        }

        public string StoreFile(string path)
        {
            // Maps a store path written with backslashes to the file under PhoneData's
            // IsolatedStore folder; on Linux, "a\b.xml" becomes IsolatedStore/a/b.xml.
            return Path.Combine(PhoneData, "IsolatedStore", path.Replace('\\', Path.DirectorySeparatorChar));
        }
    }
}
