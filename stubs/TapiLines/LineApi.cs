// TAPI stand-in (replaces the Windows telephony device: tapi32/TapiSrv and the phone system's lines).
// Lines (name, own number) come from a plain text file, one "<name>;<number>" a line. A loopback control port
// takes one-line text commands: "ring <line number> <caller number> [redirecting number]", "answer <id>",
// "hold <id>", "hangup <id>", "refuse <id>" (a dialled call rings busy), "list". Every call state change is
// also written to each open control connection, so the calls TapiSdk dials show there too.
// Settings: HKLM\SOFTWARE\TapiLines, values LinesFile (path) and ControlEndPoint ("127.0.0.1:4590").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;

namespace TapiLines
{
    public enum CallState { Offering, Dialing, Connected, OnHold, Busy, Disconnected }

    public class Line
    {
        public string Name;
        public string Number;
    }

    public class Call
    {
        public int Id;
        public Line Line;
        public bool Outgoing;
        public string CallerNumber;
        public string CalledNumber;
        public string ConnectedNumber;
        public string RedirectingNumber;
        public CallState State;

        public override string ToString()
        {
            return Id + " " + State + " line=" + Line.Name + " caller=" + CallerNumber + " called=" + CalledNumber;
        }
    }

    public class LineApi : IDisposable
    {
        public readonly List<Line> Lines = new List<Line>();
        public event Action<Call> CallStateChanged;

        private readonly Dictionary<int, Call> _calls = new Dictionary<int, Call>();
        private readonly List<StreamWriter> _clients = new List<StreamWriter>();
        private readonly TcpListener _listener;
        private int _nextId;

        public LineApi()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\TapiLines");
            if (key == null)
                throw new InvalidOperationException(@"HKLM\SOFTWARE\TapiLines is missing");
            foreach (string text in File.ReadAllLines((string)key.GetValue("LinesFile")))
            {
                string[] parts = text.Split(';');
                if (parts.Length == 2 && !text.StartsWith("#"))
                    Lines.Add(new Line { Name = parts[0].Trim(), Number = parts[1].Trim() });
            }
            string[] endPoint = ((string)key.GetValue("ControlEndPoint")).Split(':');
            _listener = new TcpListener(IPAddress.Parse(endPoint[0]), int.Parse(endPoint[1]));
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>Places an outgoing call; an empty or non-dialable number throws ArgumentException.</summary>
        public Call Dial(string lineName, string number)
        {
            Line line = Lines.FirstOrDefault(l => l.Name == lineName);
            if (line == null)
                throw new InvalidOperationException("Unknown line " + lineName);
            if (string.IsNullOrEmpty(number) || !number.TrimStart('+').All(char.IsDigit))
                throw new ArgumentException("Not a dialable number: " + number);
            return NewCall(line, true, line.Number, number, null, CallState.Dialing);
        }

        /// <summary>The call on the line that is not yet disconnected, or null.</summary>
        public Call FindCall(string lineName)
        {
            lock (_calls)
                return _calls.Values.FirstOrDefault(c => c.Line.Name == lineName);
        }

        public void Drop(Call call)
        {
            SetState(call, CallState.Disconnected);
        }

        private Call NewCall(Line line, bool outgoing, string caller, string called, string redirecting, CallState state)
        {
            Call call;
            lock (_calls)
            {
                call = new Call { Id = ++_nextId, Line = line, Outgoing = outgoing, CallerNumber = caller, CalledNumber = called, RedirectingNumber = redirecting };
                _calls.Add(call.Id, call);
            }
            SetState(call, state);
            return call;
        }

        private void SetState(Call call, CallState state)
        {
            lock (_calls)
            {
                call.State = state;
                if (state == CallState.Connected)
                    call.ConnectedNumber = call.Outgoing ? call.CalledNumber : call.CallerNumber;
                if (state == CallState.Disconnected)
                    _calls.Remove(call.Id);
                Notify("call " + call);
            }
            CallStateChanged?.Invoke(call);
        }

        private void Notify(string text)
        {
            lock (_clients)
                foreach (StreamWriter client in _clients.ToList())
                {
                    try { client.WriteLine(text); }
                    catch (Exception) { _clients.Remove(client); }
                }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var reader = new StreamReader(client.GetStream()))
            using (var writer = new StreamWriter(client.GetStream()) { AutoFlush = true })
            {
                lock (_clients)
                    _clients.Add(writer);
                try
                {
                    string command;
                    while ((command = reader.ReadLine()) != null)
                    {
                        string answer;
                        try { answer = Execute(command.Trim().Split(' ')); }
                        catch (Exception e) { answer = "error " + e.Message; }
                        lock (_clients)
                            writer.WriteLine(answer);
                    }
                }
                catch (IOException)
                {
                    // The control connection was dropped.
                }
                finally
                {
                    lock (_clients)
                        _clients.Remove(writer);
                }
            }
        }

        private string Execute(string[] args)
        {
            if (args[0] == "list")
                lock (_calls)
                    return string.Join(Environment.NewLine, _calls.Values.Select(c => "call " + c).Concat(new[] { "ok" }));
            if (args[0] == "ring")
            {
                Line line = Lines.First(l => l.Number == args[1]);
                return "ok " + NewCall(line, false, args[2], line.Number, args.Length > 3 ? args[3] : null, CallState.Offering).Id;
            }
            Call call;
            lock (_calls)
                call = _calls[int.Parse(args[1])];
            switch (args[0])
            {
                case "answer": SetState(call, CallState.Connected); break;
                case "hold": SetState(call, CallState.OnHold); break;
                case "hangup": SetState(call, CallState.Disconnected); break;
                case "refuse":
                    if (!call.Outgoing || call.State != CallState.Dialing)
                        return "error only a dialled call that is not answered can be refused";
                    SetState(call, CallState.Busy);
                    SetState(call, CallState.Disconnected);
                    break;
                default: return "error unknown command " + args[0];
            }
            return "ok";
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_clients)
                foreach (StreamWriter client in _clients)
                    client.BaseStream.Close();
        }
    }
}
