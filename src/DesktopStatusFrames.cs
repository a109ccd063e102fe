/*
 * Splits incoming bytes into newline-terminated UTF-8 frames, keeping partial lines across Push
 * calls. A line over the limit triggers oversized once and is skipped through its newline; frames
 * failing strict decoding are dropped.
 */
using System;
using System.IO;
using System.Text;

sealed class DesktopStatusFrames {
  public const int MaximumBytes = 8388608;
  readonly UTF8Encoding utf8 = new UTF8Encoding(false, true);
  readonly MemoryStream pending = new MemoryStream();
  bool discarding;
  readonly int limit;
  public DesktopStatusFrames(int maximumBytes = MaximumBytes) {
    limit = maximumBytes;
  }
  public void Push(byte[] bytes, int count, Action<string> frame, Action oversized) {
    int start = 0;
    while (start < count) {
      int index = Array.IndexOf(bytes, (byte)10, start, count - start);
      int stop = index < 0 ? count : index;
      int part = stop - start;
      if (!discarding) {
        // Counts the buffered bytes too: with limit 10 and 6 pending, a 5-byte part is oversized.
        if (part > limit - pending.Length) {
          pending.SetLength(0);
          discarding = true;
          oversized();
        } else if (part > 0) {
          pending.Write(bytes, start, part);
        }
      }
      if (index < 0) break;
      if (!discarding) {
        try {
          frame(utf8.GetString(pending.GetBuffer(), 0, (int)pending.Length));
        } catch (DecoderFallbackException) {}
      }
      // Each newline ends discarding, so the next line starts fresh.
      pending.SetLength(0);
      discarding = false;
      start = index + 1;
    }
  }
}
