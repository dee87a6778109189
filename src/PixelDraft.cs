/*
 * Holds a local copy of board pixels and a client-side pipeline of pixel edits. Set and Replace
 * paint locally and queue edits. Flush moves queued edits into a pending map keyed by request id
 * and hands each to the send callback. Acknowledge clears pending entries, and a rejection sets
 * Failed, which stops Flush until Retry rebuilds the queue. Observe rebases the pixels on an
 * authoritative image and re-applies the edits not yet confirmed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimWhiteboard;

public sealed class PixelDraft
{
    public sealed class Edit
    {
        public int Request;
        public int Index;
        public byte Color;
        public float SentAt;
    }

    public byte[] Pixels { get; private set; }
    public bool Dirty => queued.Count > 0 || pending.Count > 0;
    public int PendingCount => pending.Count;
    public bool Closing;
    public bool Failed;
    private readonly Queue<Edit> queued = new Queue<Edit>();
    private readonly Dictionary<int, Edit> pending = new Dictionary<int, Edit>();

    public PixelDraft(byte[] pixels)
    {
        // Cloned so later edits never write into the caller's array.
        Pixels = (byte[])pixels.Clone();
    }

    public void Set(int x, int y, byte color)
    {
        // Out-of-range coordinates and colors are dropped silently, with no edit queued.
        if (x < 0 || y < 0 || x >= BoardData.Width || y >= BoardData.Height || color >= BoardData.Colors)
        {
            return;
        }

        // Painting a pixel its current color queues nothing, which keeps Dirty false for no-op
        // strokes.
        if (BoardData.Pixel(Pixels, x, y) == color)
        {
            return;
        }

        BoardData.SetPixel(Pixels, x, y, color);
        // Index is row-major, y * Width + x, and the other methods decode it with % and / Width.
        queued.Enqueue(new Edit { Index = y * BoardData.Width + x, Color = color });
    }

    public void Replace(byte[] image, bool all = false)
    {
        for (int y = 0; y < BoardData.Height; ++y)
        {
            for (int x = 0; x < BoardData.Width; ++x)
            {
                byte next = BoardData.Pixel(image, x, y);
                // With all false, every pixel goes through Set, so only changed pixels queue. With
                // all true, unchanged pixels are queued directly, so every pixel of the image is
                // sent.
                if (!all || BoardData.Pixel(Pixels, x, y) != next)
                {
                    Set(x, y, next);
                }
                else
                {
                    queued.Enqueue(new Edit { Index = y * BoardData.Width + x, Color = next });
                }
            }
        }
    }

    public void Flush(float now, Func<int> next, Action<Edit> send)
    {
        if (Failed)
        {
            return;
        }

        // At most 256 edits leave per call, and no more than 512 may await acknowledgement at
        // once.
        int frame = 256;
        while (!Failed && queued.Count > 0 && pending.Count < 512 && frame-- > 0)
        {
            Edit edit = queued.Dequeue();
            edit.Request = next();
            edit.SentAt = now;
            pending.Add(edit.Request, edit);
            send(edit);
        }
    }

    public void Acknowledge(int request, bool accepted)
    {
        if (!pending.TryGetValue(request, out Edit edit))
        {
            return;
        }

        // A stale or duplicate acknowledgement, even with accepted=false, must
        // never retransmit or fail the current editing session; only the
        // correlated rejection of the live request does.
        pending.Remove(request);
        if (!accepted)
        {
            // The rejected edit goes to the back of the queue unless a newer edit has repainted
            // its pixel since; Failed blocks Flush until Retry.
            if (BoardData.Pixel(Pixels, edit.Index % BoardData.Width, edit.Index / BoardData.Width) == edit.Color) queued.Enqueue(edit);
            Failed = true;
            Closing = false;
        }
    }

    public void Observe(byte[] authoritative)
    {
        // Pending edits are replayed in request order so a later request to the same pixel wins.
        // Queued edits go last because they are newer than anything already sent.
        Pixels = (byte[])authoritative.Clone();

        List<Edit> overlay = new List<Edit>(pending.Values);
        overlay.Sort((a, b) => a.Request.CompareTo(b.Request));
        foreach (Edit edit in overlay)
        {
            BoardData.SetPixel(Pixels, edit.Index % BoardData.Width, edit.Index / BoardData.Width, edit.Color);
        }

        foreach (Edit edit in queued)
        {
            BoardData.SetPixel(Pixels, edit.Index % BoardData.Width, edit.Index / BoardData.Width, edit.Color);
        }
    }

    public void CheckTimeout(float now)
    {
        foreach (Edit edit in pending.Values)
        {
            // now and SentAt must share a clock; any edit unanswered for over 10 units fails the
            // whole draft.
            if (now - edit.SentAt > 10f)
            {
                Failed = true;
                Closing = false;
                return;
            }
        }
    }

    public void Retry()
    {
        // The pending edits, sorted by request id, come before the queued ones, so the original
        // order survives. Their ids are replaced on the next Flush. Acknowledgements for the old
        // ids then find nothing in pending and are ignored.
        List<Edit> edits = new List<Edit>(pending.Values);
        edits.Sort((a, b) => a.Request.CompareTo(b.Request));
        edits.AddRange(queued);
        pending.Clear();
        queued.Clear();
        foreach (Edit edit in edits)
        {
            queued.Enqueue(edit);
        }
        Failed = false;
    }
}
