/*
 * Finds a home computer on the local network over UDP, and moves mailbox envelopes to and from a
 * USB-connected Android phone by running a PowerShell script that drives the Windows Shell.
 * HomeLanFind.Probe sends a question by broadcast and to each other address in the local /24, then
 * gathers distinct replies into HomeFound records. MtpMailbox must be opened first: Open detects
 * the phone, clears the mirror folder and pulls both boxes into it. After that, List, Read, Write
 * and Delete act on a DirMailbox over that mirror while recording which names to push or delete,
 * and Commit replays those records on the phone. The last two classes only carry custody results.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using Buddies.Data;

namespace Buddies.Net
{
    public static class HomeLanFind
    {
        /// <summary>
        /// Waits max(500, waitMs) milliseconds in total, so a waitMs of 200 still listens for 500
        /// ms. Every error is swallowed, so an empty list can mean either no answer or a failure.
        /// </summary>
        public static List<HomeFound> Probe(int waitMs)
        {
            var found = new List<HomeFound>();
            try
            {
                using (var c = new UdpClient())
                {
                    c.EnableBroadcast = true;
                    // The 400 ms receive timeout makes Receive throw a SocketException, which is
                    // caught below, so the loop can recheck the deadline even when nothing
                    // arrives.
                    c.Client.ReceiveTimeout = 400;
                    byte[] ask = Encoding.ASCII.GetBytes("ARCHIVE-HOME?");
                    c.Send(ask, ask.Length, new IPEndPoint(IPAddress.Broadcast, HomeWire.DiscoveryPort));
                    IPAddress me = LocalAddress();
                    if (me != null)
                    {
                        byte[] b = me.GetAddressBytes();
                        for (int last = 1; last <= 255; last++)
                        {
                            if (last == b[3]) continue;
                            try
                            {
                                c.Send(ask, ask.Length,
                                    new IPEndPoint(new IPAddress(new byte[] { b[0], b[1], b[2], (byte)last }), HomeWire.DiscoveryPort));
                            }
                            catch (Exception) { }
                        }
                    }
                    DateTime until = DateTime.UtcNow.AddMilliseconds(Math.Max(500, waitMs));
                    while (DateTime.UtcNow < until)
                    {
                        try
                        {
                            IPEndPoint src = new IPEndPoint(IPAddress.Any, 0);
                            byte[] dg = c.Receive(ref src);
                            string[] p = Encoding.ASCII.GetString(dg).Split('|');
                            int port;
                            // A valid reply reads ARCHIVE-HOME!|port|name, with any extra fields
                            // ignored. The port must be 1 to 65535, and the name is clipped
                            // through SafeName to 24.
                            if (p.Length >= 3 && p[0] == "ARCHIVE-HOME!" && int.TryParse(p[1], out port) && port > 0 && port < 65536)
                            {
                                // The host comes from the datagram's source address, not from the
                                // payload. Repeated replies from one host keep only the first.
                                string host = src.Address.ToString();
                                bool dup = false;
                                foreach (var f in found) if (f.Host == host) dup = true;
                                if (!dup) found.Add(new HomeFound { Host = host, Port = port, Name = CapsuleKit.SafeName(p[2], 24) });
                            }
                        }
                        catch (SocketException) { }
                    }
                }
            }
            catch (Exception) { }
            return found;
        }

        /// <summary>
        /// Connecting a UDP socket sends no packet but makes the OS choose the outgoing interface,
        /// so LocalEndPoint shows the address that would be used. It returns null for loopback, Any
        /// or any error.
        /// </summary>
        static IPAddress LocalAddress()
        {
            try
            {
                using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    s.Connect(new IPEndPoint(IPAddress.Parse("10.255.255.255"), 9));
                    var e = s.LocalEndPoint as IPEndPoint;
                    return e != null && !IPAddress.IsLoopback(e.Address) && !e.Address.Equals(IPAddress.Any) ? e.Address : null;
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Lists this host's IPv4 non-loopback addresses as strings, and returns an empty list if
        /// the DNS lookup throws.
        /// </summary>
        public static List<string> LocalAddresses()
        {
            var a = new List<string>();
            try
            {
                foreach (IPAddress x in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                    if (x.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(x)) a.Add(x.ToString());
            }
            catch (Exception) { }
            return a;
        }
    }

    /// <summary>The home computer to phone cable road. An Android phone shows as a Windows
    /// shell namespace, never an ordinary folder, so every file is reached through Shell verbs.
    ///   - Open pulls both boxes off the phone into a working folder once.
    ///   - Listing, reading, writing and deleting go through a DirMailbox on that working folder.
    ///   - Commit copies the written envelopes back and deletes the emptied ones on the phone.
    /// </summary>
    public sealed class MtpMailbox : IMailbox
    {
        /// <summary>
        /// The script finds the first device storage, skipping drive-letter paths, where one of the
        /// ';'-separated Rel paths exists segment by segment, and prints DEVICE|name or NODEVICE.
        /// In pull mode it copies the files of to-home and to-phone into Local, skipping a box that
        /// is missing. Wait-File counts a copy as done once its length holds steady across 250 ms,
        /// giving up after secs*4 polls. In push mode it waits up to 360 polls of 250 ms for each
        /// name to appear, then deletes each Del name through the delete verb.
        /// </summary>
        const string Script =
"param([string]$Mode,[string]$Rel,[string]$Local,[string]$Push,[string]$Del)\n"
+ "$ErrorActionPreference = 'Stop'\n"
+ "$sh = New-Object -ComObject Shell.Application\n"
+ "$pc = $sh.Namespace(17)\n"
+ "function Child($folder, $name) { foreach ($i in $folder.Items()) { if ($i.Name -ieq $name) { return $i } } return $null }\n"
+ "function Find-Box($rel) {\n"
+ "  foreach ($dev in $pc.Items()) {\n"
+ "    if (-not $dev.IsFolder) { continue }\n"
+ "    if ($dev.Path -match '^[A-Za-z]:\\\\') { continue }\n"
+ "    $stores = @(); try { $stores = $dev.GetFolder.Items() } catch { continue }\n"
+ "    foreach ($st in $stores) {\n"
+ "      $f = $st.GetFolder; $ok = $true\n"
+ "      foreach ($seg in ($rel -split '/')) { $c = Child $f $seg; if ($c -eq $null -or -not $c.IsFolder) { $ok = $false; break }; $f = $c.GetFolder }\n"
+ "      if ($ok) { return @{ dev = $dev.Name; folder = $f } }\n"
+ "    }\n"
+ "  }\n"
+ "  return $null\n"
+ "}\n"
+ "function Wait-File($path, $secs) { for ($t = 0; $t -lt $secs * 4; $t++) { if (Test-Path -LiteralPath $path) { $a = (Get-Item -LiteralPath $path).Length; Start-Sleep -Milliseconds 250; if ((Get-Item -LiteralPath $path).Length -eq $a) { return $true } } else { Start-Sleep -Milliseconds 250 } } return $false }\n"
+ "$hit = $null\n"
+ "foreach ($r in ($Rel -split ';')) { if ($r) { $hit = Find-Box $r; if ($hit) { break } } }\n"
+ "if (-not $hit) { Write-Output 'NODEVICE'; exit 0 }\n"
+ "Write-Output ('DEVICE|' + $hit.dev)\n"
+ "if ($Mode -eq 'detect') { exit 0 }\n"
+ "foreach ($box in @('to-home', 'to-phone')) {\n"
+ "  $bi = Child $hit.folder $box\n"
+ "  if ($bi -eq $null) { continue }\n"
+ "  $bf = $bi.GetFolder\n"
+ "  if ($Mode -eq 'pull') {\n"
+ "    $dst = Join-Path $Local $box; New-Item -ItemType Directory -Force -Path $dst | Out-Null\n"
+ "    $d = $sh.Namespace($dst)\n"
+ "    foreach ($i in $bf.Items()) { if (-not $i.IsFolder) { $d.CopyHere($i, 20); if (-not (Wait-File (Join-Path $dst $i.Name) 90)) { Write-Output ('FAILED|' + $box + '/' + $i.Name) } else { Write-Output ('PULLED|' + $box + '/' + $i.Name) } } }\n"
+ "  }\n"
+ "}\n"
+ "if ($Mode -eq 'push') {\n"
+ "  foreach ($e in ($Push -split ';')) { if (-not $e) { continue }\n"
+ "    $parts = $e -split '/'; $bi = Child $hit.folder $parts[0]; if ($bi -eq $null) { Write-Output ('FAILED|' + $e); continue }\n"
+ "    $src = $sh.Namespace((Join-Path $Local $parts[0])).ParseName($parts[1]); $bi.GetFolder.CopyHere($src, 20)\n"
+ "    $ok = $false; for ($t = 0; $t -lt 360; $t++) { if (Child $bi.GetFolder $parts[1]) { $ok = $true; break }; Start-Sleep -Milliseconds 250 }\n"
+ "    if ($ok) { Write-Output ('PUSHED|' + $e) } else { Write-Output ('FAILED|' + $e) } }\n"
+ "  foreach ($e in ($Del -split ';')) { if (-not $e) { continue }\n"
+ "    $parts = $e -split '/'; $bi = Child $hit.folder $parts[0]; if ($bi -eq $null) { continue }\n"
+ "    $it = Child $bi.GetFolder $parts[1]; if ($it -ne $null) { $it.InvokeVerb('delete') }\n"
+ "    Write-Output ('DELETED|' + $e) }\n"
+ "}\n";

        /// <summary>
        /// Joined with ';' before being passed as -Rel, so the script tries them in order.
        /// </summary>
        public static readonly string[] Candidates = new string[] { "Android/data/com.archive.pixels/files/home" };

        public string Label { get { return _device.Length > 0 ? "the phone over the cable (" + _device + ")" : "the phone over the cable"; } }
        public string Error { get { return _error; } }
        public string Device { get { return _device; } }

        readonly string _mirror;
        string _error = "";
        string _device = "";
        string _rel = "";
        readonly List<string> _push = new List<string>();   // box/name staged here, copied out at commit
        readonly List<string> _del = new List<string>();    // box/name emptied here, deleted off the phone at commit
        readonly List<string> _pulled = new List<string>(); // what came off the phone, so a later Delete knows what to unpin
        /// <summary>
        /// Stays null until Open succeeds, and every IMailbox member checks it before use.
        /// </summary>
        DirMailbox _m;

        public MtpMailbox(string mirrorDir) { _mirror = mirrorDir; }

        public static bool Supported { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

        // Every PowerShell round trip here has a ceiling and a pipe that is drained WHILE the
        // process runs, so a hung Shell call cannot wedge the cable manager or show an old answer.
        static string Run(string args, out bool ok)
        {
            // ok is true only when the process exits with code 0. A run past 180 seconds is killed
            // and returns the text "timeout" with ok false.
            ok = false;
            try
            {
                var psi = new ProcessStartInfo("powershell.exe", args);
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                using (var p = Process.Start(psi))
                {
                    var outp = new StringBuilder();
                    p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (outp) outp.AppendLine(e.Data); };
                    p.BeginOutputReadLine();
                    if (!p.WaitForExit(180000)) { try { p.Kill(); } catch (Exception) { } return "timeout"; }
                    // The parameterless WaitForExit also waits for the asynchronous output
                    // handlers to finish, so the text returned below includes the last lines.
                    p.WaitForExit();
                    ok = p.ExitCode == 0;
                    lock (outp) return outp.ToString();
                }
            }
            catch (Exception e) { return "could not start PowerShell (" + e.GetType().Name + ")"; }
        }

        string ScriptPath()
        {
            // The script is rewritten only when missing or different. It is written with a byte
            // order mark so that PowerShell reads it as UTF-8.
            Directory.CreateDirectory(_mirror);
            string p = Path.Combine(_mirror, "home-cable.ps1");
            if (!File.Exists(p) || File.ReadAllText(p) != Script)
                File.WriteAllText(p, Script, new UTF8Encoding(true));
            return p;
        }

        // Quotes one command-line argument so that quotes and backslashes in it stay part of the value.
        static string Arg(string v)
        {
            // Backslashes are held until the next character: before a quote they are doubled plus
            // one, and at the end they are doubled before the closing quote. For example, a\"b
            // becomes "a\\\"b" and C:\dir\ becomes "C:\dir\\". A null value becomes "".
            var sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char ch in v ?? "")
            {
                if (ch == '\\') { slashes++; continue; }
                sb.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes);
                slashes = 0;
                sb.Append(ch);
            }
            sb.Append('\\', slashes * 2);
            return sb.Append('"').ToString();
        }

        string Call(string mode, string rel, string push, string del, out bool ok)
        {
            // Mode is passed without quoting; the callers here pass only detect, pull or push.
            return Run("-NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + Arg(ScriptPath()) +
                       " -Mode " + mode + " -Rel " + Arg(rel) + " -Local " + Arg(_mirror) + " -Push " + Arg(push) + " -Del " + Arg(del), out ok);
        }

        /// <summary>
        /// Returns true at the first DEVICE| line, storing the name clipped to 40. The exit code is
        /// ignored here, and empty output is reported as no phone.
        /// </summary>
        public bool Detect(out string why)
        {
            why = null;
            if (!Supported) { why = "THE CABLE ROAD NEEDS WINDOWS"; return false; }
            bool ok; string o = Call("detect", String.Join(";", Candidates), "", "", out ok);
            foreach (string raw in o.Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("DEVICE|", StringComparison.Ordinal)) { _device = CapsuleKit.SafeName(line.Substring(7), 40); return true; }
            }
            why = o.Contains("NODEVICE") || o.Length == 0
                ? "NO PHONE FOUND - UNLOCK YOUR PHONE, PLUG IT IN, AND CHOOSE FILE TRANSFER WHEN ANDROID ASKS (OPEN THE HOME SCREEN ON THE PHONE ONCE)"
                : "THE CABLE ROAD FAILED (" + J.Ascii(o.Trim(), 80) + ")";
            return false;
        }

        public bool Open()
        {
            // Clearing all three lists means a reopen never carries pending pushes or deletions
            // over from an earlier session.
            _error = ""; _push.Clear(); _del.Clear(); _pulled.Clear();
            string why;
            if (!Detect(out why)) { _error = why; return false; }
            bool ok;
            // CLEARED BEFORE PULLING: the mirror is a COPY of the phone, not a mailbox of its own,
            // so files left over from an earlier cable MUST NOT come back.
            try
            {
                if (Directory.Exists(_mirror))
                    foreach (string old in new string[] { "to-home", "to-phone" })
                    {
                        string d = Path.Combine(_mirror, old);
                        if (Directory.Exists(d)) Directory.Delete(d, true);
                    }
                Directory.CreateDirectory(_mirror);
            }
            catch (Exception e) { _error = "THE WORKING FOLDER COULD NOT BE CLEARED (" + e.GetType().Name + ")"; return false; }
            // Any FAILED line makes the whole Open fail, even if other files were pulled.
            string o = Call("pull", String.Join(";", Candidates), "", "", out ok);
            if (!ok) { _error = "THE CABLE ROAD FAILED (" + J.Ascii(o.Trim(), 80) + ")"; return false; }
            foreach (string raw in o.Split('\n'))
            {
                string line = raw.Trim();
                // Keeps every box/name that was pulled, so Delete can tell envelopes that exist on
                // the phone from ones created in this session.
                if (line.StartsWith("PULLED|", StringComparison.Ordinal)) _pulled.Add(line.Substring(7));
                else if (line.StartsWith("FAILED|", StringComparison.Ordinal)) { _error = "A FILE DID NOT COME OFF THE PHONE (" + J.Ascii(line.Substring(7), 60) + ") - TRY AGAIN"; return false; }
            }
            // The DirMailbox is built only after the whole pull has succeeded.
            _m = new DirMailbox(_mirror, Label);
            return true;
        }

        public bool Commit()
        {
            // Returns false if Open never succeeded. With nothing staged it returns true without
            // starting PowerShell.
            if (_m == null) return false;
            if (_push.Count == 0 && _del.Count == 0) return true;
            bool ok;
            string o = Call("push", String.Join(";", Candidates), String.Join(";", _push), String.Join(";", _del), out ok);
            int pushed = 0;
            foreach (string raw in o.Split('\n'))
            {
                string line = raw.Trim();
                if (line.StartsWith("PUSHED|", StringComparison.Ordinal)) pushed++;
                else if (line.StartsWith("FAILED|", StringComparison.Ordinal)) { _error = "A FILE DID NOT REACH THE PHONE (" + J.Ascii(line.Substring(7), 60) + ") - IT WILL BE SENT AGAIN"; return false; }
            }
            // Success needs exit code 0 and one PUSHED line per staged name; deletions are not
            // counted. On any failure both lists are kept, so the next Commit sends the same names
            // again.
            if (!ok || pushed < _push.Count) { _error = "THE CABLE WAS PULLED BEFORE EVERYTHING WAS COPIED - PLUG IT IN AGAIN, IT FINISHES BY ITSELF"; return false; }
            _push.Clear(); _del.Clear();
            return true;
        }

        public List<string> List(string box) { return _m != null ? _m.List(box) : new List<string>(); }
        public byte[] Read(string box, string name) { return _m != null ? _m.Read(box, name) : null; }
        /// <summary>
        /// A name is staged only once, and writing it cancels any pending deletion of the same
        /// box/name.
        /// </summary>
        public bool Write(string box, string name, byte[] data)
        {
            if (_m == null || !_m.Write(box, name, data)) { _error = _m != null ? _m.Error : "the cable is not open"; return false; }
            if (!_push.Contains(box + "/" + name)) _push.Add(box + "/" + name);
            _del.Remove(box + "/" + name);
            return true;
        }
        /// <summary>
        /// Only names that came off the phone are queued for deletion. An envelope written and then
        /// deleted in the same session just drops out of the push list and never touches the phone.
        /// </summary>
        public bool Delete(string box, string name)
        {
            if (_m == null || !_m.Delete(box, name)) { _error = _m != null ? _m.Error : "the cable is not open"; return false; }
            string key = box + "/" + name;
            if (_pulled.Contains(key) && !_del.Contains(key)) _del.Add(key);
            _push.Remove(key);
            return true;
        }
    }

    /// <summary>
    /// A plain result holder whose fields start as false, zero or empty strings.
    /// </summary>
    public sealed class CustodyAnswer
    {
        public bool Ok, Already, HomeOnly;
        public int Holder, Moves;
        public long Weight;
        public string Why = "", Seed = "", MoveId = "";
    }

    /// <summary>
    /// The list fields cannot be reassigned, but their contents are filled by whoever builds the
    /// answer, and they start empty.
    /// </summary>
    public sealed class CustodySyncAnswer
    {
        public readonly List<CustodyLine> Lines = new List<CustodyLine>();
        public readonly List<string> Stale = new List<string>();
        public readonly List<string> Conflicts = new List<string>();
    }
}
