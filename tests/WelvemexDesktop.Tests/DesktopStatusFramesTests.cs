/*
 * Tests DesktopStatusFrames through Feed, which reads each input array into one shared 16 KiB
 * buffer and calls Push with the count read, a callback collecting decoded frames and an overflow
 * counter. Each test then checks the newline-separated frames in received and the number of
 * overflows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// The host's stdout decoded as StartStatusReader decodes it: an 8 MiB limit and reads of 16 KiB into one reused buffer.
public class DesktopStatusFramesTests {
  readonly DesktopStatusFrames frames = new DesktopStatusFrames(DesktopStatusFrames.MaximumBytes);
  readonly List<string> received = new List<string>();
  int overflows;

  void Feed(params byte[][] reads) {
    // One buffer serves every read, so Push must keep its own copy of any bytes it holds before
    // the next read overwrites them.
    var buffer = new byte[16384];
    foreach (byte[] bytes in reads) {
      var stream = new MemoryStream(bytes);
      int read;
      while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) frames.Push(buffer, read, received.Add, () => overflows++);
    }
  }

  static byte[] Bytes(string text) { return Encoding.UTF8.GetBytes(text); }

  [Fact]
  public void FrameLargerThanOneReadIsJoinedFromItsPieces() {
    // About 100,000 bytes take seven 16 KiB reads, so the frame arrives in pieces.
    string frame = "{\"type\":\"status\",\"status\":{\"version\":\"" + new string('v', 100000) + "\"}}";
    Feed(Bytes(frame + "\n"));
    Assert.Equal(new[] { frame }, received);
    Assert.Equal(0, overflows);
  }

  [Fact]
  public void CharacterSplitAcrossTwoReadsIsDecodedWhole() {
    byte[] bytes = Bytes("{\"title\":\"日本語\"}\n");
    // split is one past the first non-ASCII byte, so the first read ends inside a three-byte UTF-8
    // character.
    int split = Array.FindIndex(bytes, b => b > 127) + 1;
    Feed(bytes.Take(split).ToArray(), bytes.Skip(split).ToArray());
    Assert.Equal(new[] { "{\"title\":\"日本語\"}" }, received);
  }

  [Fact]
  public void TwoFramesInOneReadAreDecodedApart() {
    Feed(Bytes("{\"type\":\"result\",\"id\":\"a\"}\n{\"type\":\"result\",\"id\":\"b\"}\n"));
    Assert.Equal(new[] { "{\"type\":\"result\",\"id\":\"a\"}", "{\"type\":\"result\",\"id\":\"b\"}" }, received);
  }

  [Fact]
  public void OversizedFrameIsDroppedOnceAndTheNextFrameIsDecoded() {
    // The x run is MaximumBytes + 1 bytes, one over the limit, and it counts as a single overflow
    // rather than one per read.
    Feed(Bytes(new string('x', DesktopStatusFrames.MaximumBytes + 1) + "\n{\"ok\":true}\n"));
    Assert.Equal(1, overflows);
    Assert.Equal(new[] { "{\"ok\":true}" }, received);
  }

  [Fact]
  public void FrameOfInvalidUtf8IsDropped() {
    // 0xC3 followed by 0x28 is not a valid UTF-8 sequence, so that line is dropped without
    // counting as an overflow and the next frame still decodes.
    Feed(new byte[] { 0x7B, 0xC3, 0x28, 0x7D, 0x0A }, Bytes("{}\n"));
    Assert.Equal(new[] { "{}" }, received);
    Assert.Equal(0, overflows);
  }
}
