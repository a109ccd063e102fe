/*
 * Checks that DesktopStatusFrames splits a byte stream into newline-terminated text lines under a
 * byte cap, and throws on the first broken expectation. A large serialized status object is fed in
 * 257-byte slices and must come back as one line that still parses to 200 sessions. It then splits
 * a UTF-8 character across two pushes, puts two frames in one buffer, and overflows a small framer
 * to check that it recovers. The large-frame framer is reused for the UTF-8 case, so its buffer
 * must be empty after the first line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Application = System.Windows.Application;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WpfCursors = System.Windows.Input.Cursors;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;

internal partial class WelvemexDesktop : Window {
  private void VerifyStatusFrames() {
    // 640 padding characters per session push the serialized line to roughly 135 KB, which passes
    // the 131072-byte bound checked below.
    var sessions = Enumerable.Range(0, 200).Select(index =>
      new Dictionary<string, object> { { "session", index + "-" + new string('s', 640) }, { "provider", "codex" } }).ToArray();
    var producerValue = new Dictionary<string, object> { { "type", "status" }, { "status", new Dictionary<string, object> {
      { "sessionSupervision", new Dictionary<string, object> { { "sessions", sessions } } }
    } } };
    string producerLine = json.Serialize(producerValue);
    byte[] producerBytes = Encoding.UTF8.GetBytes(producerLine + "\n");
    if (producerBytes.Length <= 131072 || producerBytes.Length >= DesktopStatusFrames.MaximumBytes) {
      throw new Exception("200-session frame fixture did not cross the old limit");
    }
    var received = new List<string>(); string valid = null;
    var framer = new DesktopStatusFrames(DesktopStatusFrames.MaximumBytes);
    // Odd 257-byte slices put slice edges at arbitrary points inside the JSON, so the framer must
    // join bytes across pushes.
    for (int offset = 0; offset < producerBytes.Length; offset += 257) {
      int count = Math.Min(257, producerBytes.Length - offset);
      var chunk = new byte[count];
      Array.Copy(producerBytes, offset, chunk, 0, count);
      // The rejection callback throws, so any oversize report for a valid frame fails the check.
      framer.Push(chunk, count, received.Add, () => { throw new Exception("Valid status was rejected"); });
    }
    if (received.Count != 1 || received[0] != producerLine) throw new Exception("Large status frame did not round-trip");
    var parsed = Obj(Get(json.Deserialize<Dictionary<string, object>>(received[0]), "status"));
    if (Rows(Get(Obj(Get(parsed, "sessionSupervision")), "sessions")).Length != 200) throw new Exception("Large session list was not parsed");

    byte[] unicode = Encoding.UTF8.GetBytes("{\"title\":\"日本語\"}\n");
    // Split is one past the first non-ASCII byte, so the first push ends inside a multi-byte
    // character.
    int split = Array.FindIndex(unicode, b => b > 127) + 1; received.Clear();
    framer.Push(unicode, split, received.Add, () => { throw new Exception("UTF-8 frame was rejected"); });
    var tail = new byte[unicode.Length - split]; Array.Copy(unicode, split, tail, 0, tail.Length);
    framer.Push(tail, tail.Length, received.Add, () => { throw new Exception("UTF-8 frame was rejected"); });
    // The expected line has no trailing newline, so delivered lines exclude the delimiter.
    if (received.Count != 1 || received[0] != "{\"title\":\"日本語\"}") throw new Exception("Fragmented UTF-8 frame was corrupted");

    var small = new DesktopStatusFrames(80);
    // Each line is 72 bytes, under the 80-byte cap.
    valid = "{\"value\":\"" + new string('x', 60) + "\"}"; received.Clear();
    byte[] pair = Encoding.UTF8.GetBytes(valid + "\n" + valid + "\n");
    small.Push(pair, pair.Length, received.Add, () => { throw new Exception("Coalesced valid frames were rejected"); });
    if (received.Count != 2 || received.Any(line => line != valid)) throw new Exception("Coalesced frames did not decode independently");

    int oversize = 0; received.Clear();
    byte[] overflow = Encoding.UTF8.GetBytes(new string('x', 81));
    // 81 bytes with no newline exceed the 80-byte cap before any line ends.
    small.Push(overflow, overflow.Length, received.Add, () => { oversize++; });
    byte[] recovery = Encoding.UTF8.GetBytes("tail\n{\"ok\":true}\n");
    small.Push(recovery, recovery.Length, received.Add, () => { oversize++; });
    // Exactly one rejection is expected across both pushes, and "tail" is dropped as the rest of
    // the oversized line.
    if (oversize != 1 || received.Count != 1 || received[0] != "{\"ok\":true}") throw new Exception("Oversized frame did not recover at the next newline");
  }
}
